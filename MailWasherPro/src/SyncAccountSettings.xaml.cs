/*
 * Shows the sync account panel of the settings dialog, switching between a not-logged-in view with
 * create and login prompts and a logged-in view that shows the account id. The account id, sync
 * auth token and NewCloud flag live in static fields, so every instance shares one account.
 * LoadSettings fills them by decrypting the Account node of the shared sync settings XML, and
 * UpdateSettings writes them back encrypted, or removes the node when no id is set. A static flag
 * is switched off while loading so that SettingsModified does not report those programmatic
 * changes as user edits. Texts come from the language file, and search suggestions are built by
 * walking the visual tree for readable control text, while save, stop and login actions are handed
 * to the app's sync settings object.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SyncAccountSettings.xaml
    /// </summary>
    public partial class SyncAccountSettings : UserControl
    {
        /// <summary>
        /// Language file section under which every string for this panel is looked up.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/SyncSettings/Account";
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Set to true only by SettingsModified, and only when a listener exists; callers clear it
        /// through the Changed property.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// Static and shared by all instances; the SyncAuth getter turns a null value into an empty
        /// string.
        /// </summary>
        static private string syncAuth = "";
        /// <summary>
        /// A null or empty id means no account: UpdateSettings then removes the Account node, and
        /// the visibility handler will not switch to the logged-in view.
        /// </summary>
        static private string mailwasherId;
        static private bool newCloud;

        #region SettingsChanged Event

        /// <summary>
        /// Static, so switching it off during LoadSettings silences SettingsModified on every
        /// instance at once.
        /// </summary>
        static private bool enableSettingsChangedEvent = true;
        /// <summary>
        /// Once true, UserControl_Loaded no longer reloads, although LoadSettings can still be
        /// called directly.
        /// </summary>
        static private bool settingsLoaded = false;

        public event EventHandler SettingsChanged;
        public List<string> SearchSuggestions = new List<string>();
        private List<Visual> visualList = new List<Visual>();

        public SyncAccountSettings()
        {
            InitializeComponent();
        }

        #endregion

        /// <summary>
        /// Loops through the languages file and binds all the text found there to the settings dialog
        /// </summary>
        public void BindToLanguageFile()
        {
            string headerText = "";
            headerText = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            txtblkTitle.Text = headerText;
            // Upper-casing is done only for a non-empty result; a null or empty string is left
            // exactly as assigned above.
            if (!String.IsNullOrEmpty(headerText))
            {
                txtblkTitle.Text = headerText.ToUpper();
            }

            TxtBlkCreateHeader.Text = App.FindLanguageString(LanguageXMLSection, "NotLoggedIn/Create", "Header");
            TxtBlkLoginHeader.Text = App.FindLanguageString(LanguageXMLSection, "NotLoggedIn/Login", "Header");
            TxtBlkLoginBody.Text = App.FindLanguageString(LanguageXMLSection, "NotLoggedIn/Login", "Body");
            TxtBlkLoggedInHeader.Text = App.FindLanguageString(LanguageXMLSection, "LoggedIn", "Header");

            // The body text and the link text are passed together so that the placeholder in the
            // body can be swapped for a clickable link.
            InitCreateBody(App.FindLanguageString(LanguageXMLSection, "NotLoggedIn/Create", "Body"),
                           App.FindLanguageString(LanguageXMLSection, "NotLoggedIn/Create", "Body/@LinkText"));
        }

        /// <summary>
        /// Splits bodyText around the first "[$LinkText]". For example, body "Go [$LinkText] now"
        /// with link "here" gives index 3 and bodyTextEnd 14 in a string of length 18, so the
        /// inlines become "Go ", a hyperlink "here", and " now". If either text is empty or the
        /// placeholder is absent, TxtBlkCreateBody keeps its existing content.
        /// </summary>
        private void InitCreateBody(string bodyText, string linkText)
        {
            if (!String.IsNullOrEmpty(bodyText) && !String.IsNullOrEmpty(linkText))
            {
                string findText = "[$LinkText]";
                int index = bodyText.IndexOf(findText);
                int bodyTextEnd = index + findText.Length;
                // Proceeds only when the placeholder was found in the body.
                if ((index > -1) && (bodyTextEnd <= bodyText.Length))
                {
                    InlineCollection inlines = this.TxtBlkCreateBody.Inlines;
                    // Clearing first keeps the inlines from piling up when the language binding is
                    // run again.
                    inlines.Clear();
                    Run beforeText = new Run(bodyText.Substring(0, index));
                    inlines.Add(beforeText);

                    Hyperlink link = new Hyperlink(new Run(linkText));
                    inlines.Add(link);
                    link.Click += Hyperlink_Click;
                    
                    // When the placeholder ends the body, no trailing run is added.
                    if (bodyTextEnd < bodyText.Length)
                    {
                        inlines.Add(new Run(bodyText.Substring(bodyTextEnd)));
                    }
                }
            }
        }

        #region Properties

        public bool Changed
        {
            get
            {
                return this.changed;
            }
            set
            {
                this.changed = value;
            }
        }

        /// <summary>
        /// The getter never returns null, so callers such as CreateAccountNode always receive a
        /// string.
        /// </summary>
        static public string SyncAuth
        {
            get
            {
                if (syncAuth != null) return syncAuth;

                return "";
            }
            set
            {
                syncAuth = value;
            }
        }

        static public string MailWasherId
        {
            get
            {
                return mailwasherId;
            }
            set
            {
                mailwasherId = value;
            }
        }

        static public bool NewCloud
        {
            get
            {
                return newCloud;
            }
            set
            {
                newCloud = value;
            }
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Suppresses change reports while controls are filled. LoadSettings also re-enables
            // the flag at its end, and it is enabled once more below.
            enableSettingsChangedEvent = false;

            // Main Window must not be null. If it is, settings shouldn't even be loaded
            // (this typically happens when the settings are unavailable)
            if (App.MWPMainWindow != null)
            {
                if (!settingsLoaded)
                {
                    LoadSettings();
                }
            }

            enableSettingsChangedEvent = true;

            // Refreshes the sync shortcuts button whether or not settings were loaded on this
            // call.
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSyncSettings.UpdateShortcutsButtonState();
            }
        }

        /// <summary>
        /// Loads the text in the settings dialog to the controls
        /// </summary>
        static public void LoadSettings()
        {
            enableSettingsChangedEvent = false;

            // Reads the XML document held by SyncSettingsLayout; if it is null or has no Account
            // node, the static values keep whatever they held before.
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("SyncSettings/Account");
                if (node != null)
                {
                    try
                    {
                        XmlNode childNode = node.SelectSingleNode("Id");
                        if (childNode != null)
                        {
                            // Values are stored encrypted; Decrypt is the counterpart of the
                            // Encrypt calls in CreateAccountNode.
                            MailWasherId = Encryption.Decrypt(childNode.InnerText);
                        }
                        childNode = node.SelectSingleNode("SyncAuth");
                        if (childNode != null)
                        {
                            SyncAuth = Encryption.Decrypt(childNode.InnerText);
                            if (childNode is XmlElement)
                            {
                                XmlElement element = (XmlElement)childNode;
                                if (element.HasAttribute("NewCloud"))
                                {
                                    // bool.Parse accepts "True" or "False" in any case and throws
                                    // on anything else, which sends control to the catch block.
                                    NewCloud = bool.Parse(element.GetAttribute("NewCloud"));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while decrypting or parsing resets the account to a
                        // logged-out state, with null id, empty auth and NewCloud false, and logs
                        // the error.
                        MailWasherId = null;
                        SyncAuth = "";
                        NewCloud = false;
                        App.LogError("Error loading sync account details");
                        App.LogExceptionError(e);
                    }
                }
            }

            enableSettingsChangedEvent = true;

            // Set even when the document or node is missing or loading failed, so the Loaded
            // handler does not try again.
            settingsLoaded = true;
        }

        /// <summary>
        /// Raises UpdateHelpInfo only when it has subscribers; the Default and Reset callers pass
        /// no text and do not set a default.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Handles the SettingsModified event of all settings controls, simply passing them up a level
        /// to EmailAccountSettings_Layout
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            // Changed is set only when events are enabled and a listener is attached, so edits
            // made with no subscriber leave it false.
            if (enableSettingsChangedEvent)
            {
                if (SettingsChanged != null)
                {
                    changed = true;
                    SettingsChanged(sender, EventArgs.Empty);
                }
            }
        }

        static public void UpdateSettings()
        {
            // Writes the static account values into the in-memory XML document; saving that
            // document is not done in this method.
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("SyncSettings");
                // Requires a SyncSettings element in the document, because node is dereferenced
                // without a null check.
                XmlNode childNode = node.SelectSingleNode("Account");
                if (String.IsNullOrEmpty(MailWasherId))
                {
                    if (childNode != null)
                    {
                        node.RemoveChild(childNode);
                    }
                }
                else
                {
                    // A fresh Account node replaces the old one as a whole, so no children left
                    // over from an earlier write remain.
                    XmlNode accountNode = CreateAccountNode(doc);
                    if (childNode != null)
                    {
                        node.ReplaceChild(accountNode, childNode);
                    }
                    else
                    {
                        node.AppendChild(accountNode);
                    }
                }
            }
        }

        private static XmlNode CreateAccountNode(XmlDocument doc)
        {
            XmlElement accountElement = doc.CreateElement("Account");
            XmlElement childElement = doc.CreateElement("Id");
            // MailWasherId is non-empty on this path; SyncAuth may be empty and is encrypted as it
            // is.
            childElement.InnerText = Encryption.Encrypt(MailWasherId);
            accountElement.AppendChild(childElement);
            childElement = doc.CreateElement("SyncAuth");
            childElement.InnerText = Encryption.Encrypt(SyncAuth);
            // bool.ToString yields "True" or "False", which is what bool.Parse in LoadSettings
            // expects.
            childElement.SetAttribute("NewCloud", NewCloud.ToString());
            accountElement.AppendChild(childElement);
            return accountElement;
        }

        /// <summary>
        /// Switches which panel is shown; the logged-out branch also clears the displayed id.
        /// </summary>
        public void SetLoggedInState(bool loggedIn)
        {
            if (loggedIn)
            {
                StkPnlNotLoggedIn.Visibility = Visibility.Collapsed;
                StkPnlLoggedIn.Visibility = Visibility.Visible;
                TxtBlkLoggedInId.Text = MailWasherId;
            }
            else
            {
                StkPnlNotLoggedIn.Visibility = Visibility.Visible;
                StkPnlLoggedIn.Visibility = Visibility.Collapsed;
                TxtBlkLoggedInId.Text = "";
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Opens a fixed product web page through the app helper.
            App.OpenWebLink("https://www.fenrorex.com/en/products/mailwasher-pro");
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool, and Object.Equals compares values, so this is true only
            // when the control has become visible.
            if (Object.Equals(e.NewValue, true))
            {
                // Only switches to the logged-in view; moving back to the logged-out view is left
                // to callers of SetLoggedInState.
                if ((StkPnlLoggedIn.Visibility != Visibility.Visible) && !String.IsNullOrEmpty(MailWasherId))
                {
                    SetLoggedInState(true);
                }
            }
        }

        #region Layout Animation

        /// <summary>
        /// Adds every descendant to visualList in depth-first pre-order. An exception at one level
        /// ends the scan of that level's remaining children, while parent levels carry on.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);

                    EnumVisual(childVisual);
                }
            }
            catch
            {
                // Label Visual error : System.NotSupportedException Probably some scroll content 0x800736B1
            }
        }

        /// <summary>
        /// Rebuilds both lists from scratch on each call, so suggestions follow the current text of
        /// the controls.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();

            visualList.Clear();
            EnumVisual(this.LayoutRoot);

            string suggestion = "";
            // A single exception ends the whole scan and keeps only the suggestions gathered so
            // far.
            try
            {
                foreach (Visual item in this.visualList)
                {
                    // ToString on null Content throws, which is caught by the outer catch.
                    if (item is Label) { suggestion = ((Label)item).Content.ToString(); }
                    if (item is CheckBox) { suggestion = ((CheckBox)item).Content.ToString(); }
                    if (item is GroupBox) { suggestion = ((GroupBox)item).Header.ToString(); }
                    if (item is TextBlock) { suggestion = ((TextBlock)item).Text.ToString(); }
                    if (item is RadioButton) { suggestion = ((RadioButton)item).Content.ToString(); }
                    if (item is Button) { suggestion = ((Button)item).Content.ToString(); }
                    if (item is TextBox) { suggestion = ((TextBox)item).Text.ToString(); }
                    // ComboBox entries are added one by one inside the loop; suggestion is then
                    // cleared so the final check does not add the last entry again.
                    if (item is ComboBox)
                    {
                        // A bit complicated because there are sub items in Combobox when the content of control is set in design
                        if (((ComboBox)item).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ComboBox)item).Items.Count; i++)
                            {
                                if (((ComboBox)item).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem itm = (ComboBoxItem)((ComboBox)item).Items[i];
                                    if (itm != null) { suggestion = itm.Content.ToString(); }
                                }
                                else if (((ComboBox)item).Items[i] is string)
                                {
                                    suggestion = ((ComboBox)item).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(suggestion)) { SearchSuggestions.Add(suggestion); }
                            }
                        }
                        suggestion = "";
                    }
                    if (item is ListBox)
                    {
                        // A bit complicated because there are sub items in Listbox when list of control is set in design (Eg. EmailServerDetailsControl Sending Settings)
                        if (((ListBox)item).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ListBox)item).Items.Count; i++)
                            {
                                if (((ListBox)item).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem itm = (ListBoxItem)((ListBox)item).Items[i];
                                    if (itm != null) { suggestion = itm.Content.ToString(); }
                                }
                                else if (((ListBox)item).Items[i] is string)
                                {
                                    suggestion = ((ListBox)item).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(suggestion)) { SearchSuggestions.Add(suggestion); }
                            }
                            // Cleared after the items so the final check does not add the last
                            // list entry a second time.
                            suggestion = "";
                        }
                    }
                    if (!String.IsNullOrEmpty(suggestion)) { SearchSuggestions.Add(suggestion); }
                }
            }
            catch
            {
                //Some has problem parsing item ... ignore and continue
                System.Diagnostics.Debug.WriteLine("SearchSuggestions:ERROR " + suggestion);
            }
        }

        /// <summary>
        /// Scales both axes by the same factor, so 1.25 draws the panel at 125%. Using
        /// LayoutTransform makes layout reserve the scaled size rather than only the scaled
        /// drawing.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);

            LayoutRoot.LayoutTransform = transformGroup;
        }

        #endregion Layout Animation

        private void TxtblkLogin_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ShowSyncLoginWindow returns true on a successful login, and only then is the
            // logged-in state set, through the sync settings object rather than on this control.
            // App.MWPSettings must be non-null here.
            if (App.MWPSettings.MWPSyncSettings.ShowSyncLoginWindow(false))
            {
                App.MWPSettings.MWPSyncSettings.SetLoggedInState(true);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Save and stop are handled entirely by the sync settings object; this control only
            // passes the click and its arguments along.
            App.MWPSettings.MWPSyncSettings.BtnSave_Click(sender, e);
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            App.MWPSettings.MWPSyncSettings.BtnStop_Click(sender, e);
        }
    }
}
