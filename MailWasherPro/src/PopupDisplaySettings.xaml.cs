/*
 * A WPF user control that edits four on/off popup and warning flags and stores them under
 * DisplaySettings/PopupDisplay in the shared XmlDocument held by DisplaySettingsLayout. The flags
 * live in static fields, so every instance and every caller of the static properties sees the same
 * values. LoadSettings copies stored values into the checkboxes and statics. UpdateSettingsXML
 * rebuilds the PopupDisplay element from the checkboxes. Each static property setter writes one
 * element and saves the file straight away. The control also fills its text from the language
 * file, raises help-text events when the mouse enters a checkbox, gathers visible text for search
 * suggestions, and scales its layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Diagnostics;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for PopupDisplaySettings.xaml
    /// </summary>
    public partial class PopupDisplaySettings : UserControl
    {
        /// <summary>
        /// LoadSettings clears this while it assigns checkbox states, so SettingsModified raises
        /// nothing in that window; it is set back to true when loading ends.
        /// </summary>
        private bool enableSettingsChangedEvent = true;
        /// <summary>
        /// Filled by UpdateSearchSuggestions from the text of the controls under LayoutRoot, and
        /// cleared at the start of each call.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills with every descendant visual of LayoutRoot;
        /// UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        /// <summary>
        /// Set to true only inside SettingsModified, and only when SettingsChanged has a
        /// subscriber; otherwise it changes only through the Changed setter.
        /// </summary>
        private bool changed = false;

        // Guard default settings so we know what the file settings really are
        private static bool showHyperlinkWarning = true;
        /// <summary>
        /// All four flags start as true and keep that value until LoadSettings reads a parsable
        /// stored value, a static property setter assigns them, or CreatePopupDisplayNode copies
        /// them from the checkboxes.
        /// </summary>
        private static bool showMailPrefsWarning = true;
        private static bool showHiddenEmailPopup = true;
        private static bool showDeletedEmailPopup = true;

        /// <summary>
        /// Raised by SettingsModified, passing on the sender of the UI event that caused it.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// The two node-name constants below serve twice: as element names in the settings XML and
        /// as child keys under this language section.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings/PopupDisplay";
        private const string HiddenEmailNode = "HiddenEmailPopup";
        private const string DeletedEmailNode = "DeletedEmailPopup";

        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent when the mouse enters a checkbox or help is
        /// reset or restored to its default.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate
            UpdateHelpInfo;

        public PopupDisplaySettings()
        {
            this.InitializeComponent();
        }


        /// <summary>
        /// Access the language file to get the text strings needed for the
        /// popup display page
        /// </summary>
        public void BindToLanguageFile()
        {
            string langStringVal = "";

            // HeaderText:
            langStringVal = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            // The raw string is assigned first, so a null or empty lookup still sets the title;
            // only a non-empty value is then replaced by its upper-case form, which uses the
            // current culture.
            this.txtblkTitle.Text = langStringVal;
            if (!String.IsNullOrEmpty(langStringVal))
                this.txtblkTitle.Text = langStringVal.ToUpper();

            // PhraseText: Hyperlink warning
            this.TxtBlkHyperlinkWarning.Text = App.FindLanguageString(LanguageXMLSection, "HyperlinkWarning", "@Text");
            // PhraseText: MailPrefs warning
            this.TxtBlkMailPrefsWarning.Text = App.FindLanguageString(LanguageXMLSection, "MailPrefsWarning", "@Text");

            // PhraseText: Show Delete status
            this.TxtBlkDeletedStatus.Text = App.FindLanguageString(LanguageXMLSection, DeletedEmailNode, "@Text");
            // PhraseText: Show Hidden status
            this.TxtBlkHiddenEmailStatus.Text = App.FindLanguageString(LanguageXMLSection, HiddenEmailNode, "@Text");


        }

        /// <summary>
        /// Should the mailprefs warning be displayed?
        /// </summary>
        public static bool ShowMailPrefsWarning
        {
            // Returns the cached static value and does not read the file; it reflects the file
            // only after LoadSettings has run or a setter has written it.
            get { return showMailPrefsWarning; }
            set
            {
                // Assigning the value it already has does nothing, so no write occurs; each real
                // change saves the whole document to disk at once.
                if (showMailPrefsWarning != value)
                {
                    showMailPrefsWarning = value;
                    XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;
                    // If no settings document exists yet, only the static field changes and
                    // nothing is saved; unlike UpdateSettingsXML, this setter does not create a
                    // document.
                    if (doc != null)
                    {
                        // Missing DisplaySettings, PopupDisplay and MailPrefsWarning elements are
                        // created in turn, so the value ends up on the path LoadSettings reads,
                        // DisplaySettings/PopupDisplay/MailPrefsWarning.
                        XmlNode root = doc.SelectSingleNode("DisplaySettings");
                        if (root == null)
                        {
                            // create a node if it is missing
                            root = doc.CreateElement("DisplaySettings");
                            doc.AppendChild(root);
                        }

                        // See if the main node is present.
                        XmlNode outerNode = root.SelectSingleNode("PopupDisplay");
                        if (outerNode == null)
                        {
                            // create a node if it is missing
                            outerNode = doc.CreateElement("PopupDisplay");
                            root.AppendChild(outerNode);
                        }

                        XmlNode documentNode = outerNode.SelectSingleNode("MailPrefsWarning");
                        if (documentNode == null)
                        {
                            // create a node if it is missing
                            documentNode = doc.CreateElement("MailPrefsWarning");
                            outerNode.AppendChild(documentNode);
                        }

                        //  Set iner text to whatever it should really be.
                        documentNode.InnerText = showMailPrefsWarning.ToString();

                        // Save writes the whole shared document, so any unsaved edits that other
                        // code has made to it are written as well.
                        doc.Save(DisplaySettingsLayout.DisplayFile);
                    }
                }
            }
        }

        /// <summary>
        /// Should the Hyperlink warning be displayed?
        /// </summary>
        public static bool ShowHyperlinkWarning
        {
            // Returns the cached static value; it reflects the file only after LoadSettings has
            // run or a setter has written it.
            get { return showHyperlinkWarning; }
            set
            {
                // Same walk as ShowMailPrefsWarning, ending at the HyperlinkWarning element, and
                // it also saves only when the value really changes.
                if (showHyperlinkWarning != value)
                {
                    showHyperlinkWarning = value;
                    XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;
                    if (doc != null)
                    {
                        XmlNode root = doc.SelectSingleNode("DisplaySettings");
                        if (root == null)
                        {
                            // create a node if it is missing
                            root = doc.CreateElement("DisplaySettings");
                            doc.AppendChild(root);
                        }

                        // See if the main node is present.
                        XmlNode outerNode = root.SelectSingleNode("PopupDisplay");
                        if (outerNode == null)
                        {
                            // create a node if it is missing
                            outerNode = doc.CreateElement("PopupDisplay");
                            root.AppendChild(outerNode);
                        }

                        XmlNode documentNode = outerNode.SelectSingleNode("HyperlinkWarning");
                        if (documentNode == null)
                        {
                            // create a node if it is missing
                            documentNode = doc.CreateElement("HyperlinkWarning");
                            outerNode.AppendChild(documentNode);
                        }

                        //  Set iner text to whatever it should really be.
                        documentNode.InnerText = showHyperlinkWarning.ToString();

                        doc.Save(DisplaySettingsLayout.DisplayFile);
                    }
                }
            }
        }

        /// <summary>
        /// Should the Hidden email popup be displayed (Preview tab)?
        /// </summary>
        public static bool ShowHiddenEmailPopup
        {
            get { return showHiddenEmailPopup; }
            set
            {
                if (showHiddenEmailPopup != value)
                {
                    showHiddenEmailPopup = value;
                    // The static field is updated before the write, so the getter already returns
                    // the new value even when no document exists and nothing is saved.
                    UpdateAndSaveFlag(HiddenEmailNode, value);
                }
            }
        }

        /// <summary>
        /// Should the Deleted email popup be displayed (Preview tab)?
        /// </summary>
        public static bool ShowDeletedEmailPopup
        {
            get { return showDeletedEmailPopup; }
            set
            {
                if (showDeletedEmailPopup != value)
                {
                    showDeletedEmailPopup = value;
                    // Shares UpdateAndSaveFlag with ShowHiddenEmailPopup; only the leaf element
                    // name differs.
                    UpdateAndSaveFlag(DeletedEmailNode, value);
                }
            }
        }

        /// <summary>
        /// Update the flag for the node in controls in display settings tab.
        /// Reuse for the hidden and deleted email popup flags.
        /// </summary>
        /// <param name="nodeText">Text inside the main node for the preview tab controls</param>
        /// <param name="updatedFlag">Updated flag for the specific node</param>
        private static void UpdateAndSaveFlag(string nodeText, bool updatedFlag)
        {
            // nodeText is used both as an XPath expression for SelectSingleNode and as a new
            // element name, so it must be a plain element name such as HiddenEmailNode or
            // DeletedEmailNode.
            XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;
            if (doc != null)
            {
                XmlNode root = doc.SelectSingleNode("DisplaySettings");
                if (root == null)
                {
                    // create a node if it is missing
                    root = doc.CreateElement("DisplaySettings");
                    doc.AppendChild(root);
                }

                // See if the main node is present.
                XmlNode outerNode = root.SelectSingleNode("PopupDisplay");
                if (outerNode == null)
                {
                    // create a node if it is missing
                    outerNode = doc.CreateElement("PopupDisplay");
                    root.AppendChild(outerNode);
                }

                // For example, nodeText "HiddenEmailPopup" with false gives
                // DisplaySettings/PopupDisplay/HiddenEmailPopup with the text "False";
                // bool.TryParse reads this back case-insensitively in LoadSettings.
                XmlNode documentNode = outerNode.SelectSingleNode(nodeText);
                if (documentNode == null)
                {
                    // create a node if it is missing
                    documentNode = doc.CreateElement(nodeText);
                    outerNode.AppendChild(documentNode);
                }

                //  Set iner text to whatever it should really be.
                documentNode.InnerText = updatedFlag.ToString();

                // Does nothing when the document is null, matching the inline setters above.
                doc.Save(DisplaySettingsLayout.DisplayFile);
            }
        }

        /// <summary>
        /// Load the settings from the XML file.
        /// </summary>
        public void LoadSettings()
        {

            // Checkbox assignments below would otherwise look like user edits if their change
            // events reach SettingsModified.
            enableSettingsChangedEvent = false;

            XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;

            if (doc != null)
            {
                // If PopupDisplay is missing, the checkboxes and statics keep their current
                // values, which on first use are the true defaults.
                XmlNode outerNode = doc.SelectSingleNode("DisplaySettings/PopupDisplay");
                if (outerNode != null)
                {
                    // Hyperlink Warning value -----------
                    XmlNode node = outerNode.SelectSingleNode("HyperlinkWarning");
                    if (node != null)
                    {
                        bool result;
                        // Text that is not a boolean, for example "yes", leaves both the checkbox
                        // and the static flag unchanged instead of failing.
                        if (bool.TryParse(node.InnerText, out result))
                        {
                            // The field is set directly, not through the property, so loading
                            // never triggers a save.
                            this.ChkBxHyperlinkWarning.IsChecked = result;
                            showHyperlinkWarning = result;
                        }
                    }

                    // MailPrefs Warning value -----------
                    node = outerNode.SelectSingleNode("MailPrefsWarning");
                    if (node != null)
                    {
                        bool result;
                        if (bool.TryParse(node.InnerText, out result))
                        {
                            this.ChkBxMailPrefsWarning.IsChecked = result;
                            showMailPrefsWarning = result;
                        }
                    }

                    // Hidden email popup: ------
                    node = outerNode.SelectSingleNode(HiddenEmailNode);
                    if (node != null)
                    {
                        bool result;
                        if (bool.TryParse(node.InnerText, out result))
                        {
                            this.ChkBxHiddenEmailStatus.IsChecked = result;
                            showHiddenEmailPopup = result;
                        }
                    }

                    // Show Deleted status: ----
                    node = outerNode.SelectSingleNode(DeletedEmailNode);
                    if (node != null)
                    {
                        bool result;
                        if (bool.TryParse(node.InnerText, out result))
                        {
                            this.ChkBxDeletedStatus.IsChecked = result;
                            showDeletedEmailPopup = result;
                        }
                    }
                }
            }
            // Re-enabled only after all four flags have been applied.
            enableSettingsChangedEvent = true;
        }

        /// <summary>
        /// Update the XML settings document from the UI values
        /// </summary>
        public void UpdateSettingsXML()
        {
            // Changes stay in the in-memory document only; something must later save it or call
            // the overload with true.
            UpdateSettingsXML(false);
        }

        /// <summary>
        /// Update the XML settings document from the UI values
        /// </summary>
        /// <param name="save">Save the document when everything is done</param>
        public void UpdateSettingsXML(bool save)
        {
            // Unlike the static setters, this path replaces the whole PopupDisplay element in one
            // step instead of editing single children.
            XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;

            if (doc != null)
            {
                XmlNode root = doc.SelectSingleNode("DisplaySettings");
                if (root == null)
                {
                    root = doc.CreateElement("DisplaySettings");
                    doc.AppendChild(root);
                }

                // See if the main node is present.
                XmlNode outerNode = root.SelectSingleNode("PopupDisplay");
                // Built before the presence check because both branches use it; building it also
                // copies the checkbox states into the static flags, so the statics change even
                // when save is false.
                XmlNode replacementNode = CreatePopupDisplayNode(doc);

                if (outerNode == null)
                {
                    root.AppendChild(replacementNode);
                }
                else
                {
                    // Any children of the old PopupDisplay element other than the four written by
                    // CreatePopupDisplayNode are dropped by the swap.
                    root.ReplaceChild(replacementNode, outerNode);
                }

            }
            else
            {
                // Document did not exist so create it here

                doc = new XmlDocument();
                // With no document at all, a fresh one holding only DisplaySettings/PopupDisplay
                // is built.
                XmlNode root = doc.CreateElement("DisplaySettings");
                doc.AppendChild(root);

                root.AppendChild(CreatePopupDisplayNode(doc));

                // Stored back on DisplaySettingsLayout so later setters, LoadSettings and saves
                // work on this same document.
                DisplaySettingsLayout.DisplaySettingsXML = doc;
            }

            if (save)
            {
                // When save is true this writes the file; the document is then always non-null
                // here because the else branch created one.
                doc.Save(DisplaySettingsLayout.DisplayFile);
            }
        }

        /// <summary>
        /// The casts from bool? need a definite checked state; a checkbox whose IsChecked is null
        /// would throw InvalidOperationException. The fields are assigned directly, so none of the
        /// per-flag saves in the property setters run.
        /// </summary>
        private XmlNode CreatePopupDisplayNode(XmlDocument
            doc)
        {
            // Set the static values from the UI
            showHyperlinkWarning = (bool)this.ChkBxHyperlinkWarning.IsChecked;
            showMailPrefsWarning = (bool)this.ChkBxMailPrefsWarning.IsChecked;
            showDeletedEmailPopup = (bool)this.ChkBxDeletedStatus.IsChecked;
            showHiddenEmailPopup = (bool)this.ChkBxHiddenEmailStatus.IsChecked;

            // PopupDisplay
            XmlElement outerElement = doc.CreateElement("PopupDisplay");

            // HyperlinkWarning
            XmlElement element = doc.CreateElement("HyperlinkWarning");
            // Elements are written in the order HyperlinkWarning, MailPrefsWarning,
            // HiddenEmailPopup, DeletedEmailPopup; LoadSettings finds each one by name, so the
            // order does not matter when reading.
            element.InnerText = showHyperlinkWarning.ToString();
            outerElement.AppendChild(element);

            // MailPrefsWarning
            element = doc.CreateElement("MailPrefsWarning");
            element.InnerText = showMailPrefsWarning.ToString();
            outerElement.AppendChild(element);

            // HiddenEmailPopup
            element = doc.CreateElement(HiddenEmailNode);
            element.InnerText = showHiddenEmailPopup.ToString();
            outerElement.AppendChild(element);

            // DeletedEmailPopup
            element = doc.CreateElement(DeletedEmailNode);
            element.InnerText = showDeletedEmailPopup.ToString();
            outerElement.AppendChild(element);

            // The element belongs to doc but is not yet attached; the caller appends it or swaps
            // it in.
            return outerElement;
        }

        /// <summary>
        /// Plain flag with no side effects; SettingsModified sets it and code outside this file may
        /// read or clear it.
        /// </summary>
        public bool Changed
        {
            get
            {
                return changed;
            }
            set
            {
                changed = value;
            }
        }

        /// <summary>
        /// The null check means nothing is raised when no handler is attached.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (this.UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        /// <summary>
        /// Asks the help area to show its default content; no text is supplied.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        /// <summary>
        /// Asks the help area to reset when focus leaves; no text is supplied.
        /// </summary>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Does nothing while LoadSettings runs, and Changed is set only when a SettingsChanged
        /// subscriber exists, so with no subscriber the edit is not recorded.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {

            if (enableSettingsChangedEvent)
            {
                if (SettingsChanged != null)
                {
                    changed = true;
                    SettingsChanged(sender, EventArgs.Empty);
                }
            }
        }

        private void ChkBxHyperlinkWarning_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                            App.FindLanguageString(LanguageXMLSection, "HyperlinkWarning", "Help"), false);
        }

        /// <summary>
        /// When the user control is loaded, make sure that the chk box states are valid.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // Hyperlink warning:
            if (ChkBxHyperlinkWarning.IsChecked.Value != showHyperlinkWarning)
            {
                // On load the checkboxes are brought in line with the static flags, which the
                // static setters may have changed while this control was not shown.
                // IsChecked.Value needs a non-null state. Unlike LoadSettings, these assignments
                // run with enableSettingsChangedEvent still true.
                this.ChkBxHyperlinkWarning.IsChecked = showHyperlinkWarning;
            }

            // Mailprefs warning:
            if (ChkBxMailPrefsWarning.IsChecked.Value != showMailPrefsWarning)
            {
                this.ChkBxMailPrefsWarning.IsChecked = showMailPrefsWarning;
            }

            // Deleted email popup:
            if (ChkBxDeletedStatus.IsChecked.Value != showDeletedEmailPopup)
            {
                this.ChkBxDeletedStatus.IsChecked = showDeletedEmailPopup;
            }

            // Hidden email popup:
            if (ChkBxHiddenEmailStatus.IsChecked.Value != showHiddenEmailPopup)
            {
                this.ChkBxHiddenEmailStatus.IsChecked = showHiddenEmailPopup;
            }

            // Hide the MWP Main Window Quick tips button incase the user has collapsed the shortcut section.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
                App.MWPSettings.MWPDisplaySettings.UpdateShortcutsButtonState();
        }

        /// <summary>
        /// Same help lookup pattern as the hyperlink checkbox, under the MailPrefsWarning node.
        /// </summary>
        private void ChkBxMailPrefsWarning_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                        App.FindLanguageString(LanguageXMLSection, "MailPrefsWarning", "Help"), false);
        }

        /// <summary>
        /// Same help lookup pattern, under the HiddenEmailPopup node.
        /// </summary>
        private void ChkBxHiddenEmailStatus_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                        App.FindLanguageString(LanguageXMLSection, HiddenEmailNode, "Help"), false);
        }

        /// <summary>
        /// Same help lookup pattern, under the DeletedEmailPopup node.
        /// </summary>
        private void ChkBxDeletedStatus_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                        App.FindLanguageString(LanguageXMLSection, DeletedEmailNode, "Help"), false);
        }


        #region UI Search Suggestions

        /// <summary>
        /// Walks the visual tree depth first and adds every descendant, but not the starting
        /// visual, to visualList in pre-order. An exception stops the remaining children at that
        /// level of recursion and is only written to debug output.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    // Do processing of the child visual object.
                    visualList.Add(childVisual);

                    // Enumerate children of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Both lists are cleared first, so repeated calls rebuild the suggestions instead of
        /// adding to them.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(this.LayoutRoot);

            string strText = "";

            try
            {
                // Each type test is applied in turn; the text from a matching control is added by
                // the check at the end of the loop.
                foreach (Visual v in visualList)
                {
                    if (v is Label)
                    {
                        strText = (v as Label).Content.ToString();
                    }
                    if (v is CheckBox)
                    {
                        strText = (v as CheckBox).Content.ToString();
                    }
                    if (v is GroupBox)
                    {
                        strText = (v as GroupBox).Header.ToString();
                    }
                    if (v is TextBlock)
                    {
                        strText = (v as TextBlock).Text.ToString();
                    }
                    if (v is RadioButton)
                    {
                        strText = (v as RadioButton).Content.ToString();
                    }
                    if (v is Button)
                    {
                        strText = (v as Button).Content.ToString();
                    }
                    if (v is TextBox)
                    {
                        strText = (v as TextBox).Text.ToString();
                    }
                    if (v is ComboBox)
                    {
                        // Each combo box item is added inside the loop. strText is then cleared so
                        // the final check adds nothing more for this control.
                        if ((v as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ComboBox).Items.Count; i++)
                            {
                                var cbi = (v as ComboBox).Items[i] as ComboBoxItem;

                                if (cbi != null)
                                {
                                    // Content.ToString() on null content throws; the outer catch
                                    // then ends the whole scan, keeping the suggestions gathered
                                    // so far.
                                    strText = cbi.Content.ToString();
                                }
                                else if ((v as ComboBox).Items[i] is string)
                                    strText = (v as ComboBox).Items[i].ToString();

                                if (!string.IsNullOrEmpty(strText))
                                    SearchSuggestions.Add(strText);
                            }
                        }
                        strText = "";
                    }
                    if (v is ListBox && (v as ListBox).Items.Count > 0)
                    {
                        // List box items are handled like combo box items: each is added here, and
                        // strText is cleared afterwards.
                        for (int i = 0; i < (v as ListBox).Items.Count; i++)
                        {
                            var lbi = (v as ListBox).Items[i] as ListBoxItem;

                            if (lbi != null)
                            {
                                strText = lbi.Content.ToString();
                            }
                            else if ((v as ListBox).Items[i] is string)
                                strText = (v as ListBox).Items[i].ToString();


                            if (!string.IsNullOrEmpty(strText))
                                SearchSuggestions.Add(strText);
                        }
                        strText = "";
                    }
                    // Adds the single text taken from a label, checkbox, group box, text block,
                    // radio button, button or text box.
                    if (!string.IsNullOrEmpty(strText))
                        SearchSuggestions.Add(strText);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }
        }

        #endregion

        #region Resize

        /// <summary>
        /// Applies a uniform scale as a LayoutTransform, so layout measures the scaled size; for
        /// example, scale 1.25 makes 100-pixel-wide content take 125 pixels. Each call replaces the
        /// previous transform instead of adding to it.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform sTransform = new ScaleTransform();
            sTransform.ScaleX = scale;
            sTransform.ScaleY = scale;

            // Setup transform group
            TransformGroup myTransformGroup = new TransformGroup();
            myTransformGroup.Children.Add(sTransform);

            // Apply the transform to the layout root
            LayoutRoot.LayoutTransform = myTransformGroup;
        }

        #endregion


    }
}
