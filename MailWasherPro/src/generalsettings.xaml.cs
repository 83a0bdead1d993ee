/*
 * Hosts a settings page that puts six sub-pages (application, checking mail, washing mail,
 * performance, notifications and update) behind a category list, and swaps the selected sub-page
 * into a content panel. It loads a shared XML settings document from the user data directory, or
 * creates one with an empty root. Each sub-page raises save-state events that mark its list item
 * as unsaved, and SaveAllSettings or DiscardAllChanges then save or reload only the marked
 * sub-pages. Sub-pages also raise help events that drive a help panel, which keeps its default
 * text in its Tag. The rest handles language strings, font scaling, search suggestions gathered
 * from the visual tree, a shortcut toggle button and a collapsible help column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;
using System.Xml;
using System.Windows.Documents;
using System.Windows.Shapes;

using MailWasherPro;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for GeneralSettings.xaml
    /// </summary>
    public partial class GeneralSettings : UserControl
    {
        #region Private Data Member

        /// <summary>
        /// The path is the user data directory plus the file name. It is static, so GetSpamThrottle
        /// and other code can use it without an instance.
        /// </summary>
        public static readonly string GeneralSettingsFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "GeneralSettings.xml";
        /// <summary>
        /// The constructor loads or creates this document and GeneralSettingsXML exposes it.
        /// Because it is static, each new GeneralSettings replaces the document every caller sees.
        /// </summary>
        private static XmlDocument generalSettingsXML;

        /// <summary>
        /// The sub-page fields are static and every constructor call reassigns them. The static
        /// properties below therefore return the sub-pages of the most recently constructed
        /// instance.
        /// </summary>
        private static ApplicationSettings MWPApplicationSettings;
        private static CheckingMail MWPCheckMailSettings;
        /// <summary>
        /// This field is public and is also reachable through the MWPWashMail and WashMailSettings
        /// properties, so all three point to the same object.
        /// </summary>
        public static WashingMail MWPWashMailSettings;
        private static Performance MWPPerformaceSettings;
        private static Notifications MWPNotificationSettings;
        private static Update MWPUpdate;


        /// <summary>
        /// Holds the last factor passed to UpdateScale, starting at 1.0.
        /// </summary>
        double Scale = 1.0;
        /// <summary>
        /// The value -1 means no width has been recorded. CollapseHelp stores a width here before
        /// shrinking the help column, and ExpandHelp reads it back.
        /// </summary>
        double storeHelpWidth = -1;

        /// <summary>
        /// This is the section prefix passed to App.FindLanguageString for this page's own strings.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings";

        /// <summary>
        /// These instance properties read and write the static fields. Setting one on any instance
        /// therefore changes what every instance and the static accessors return.
        /// </summary>
        public CheckingMail MWPCheckMail
        {
            get { return MWPCheckMailSettings; }
            set { MWPCheckMailSettings = value; }
        }

        public ApplicationSettings MWPAppSettings
        {
            get { return MWPApplicationSettings; }
            set { MWPApplicationSettings = value; }
        }

        public WashingMail MWPWashMail
        {
            get { return MWPWashMailSettings; }
            set { MWPWashMailSettings = value; }
        }

        /// <summary>
        /// Reads ThrottleValue straight from the file on disk, not from the in-memory document, so
        /// edits that are not yet saved are not seen. For example,
        /// &lt;ThrottleValue&gt;5&lt;/ThrottleValue&gt; returns 5. A missing file, a missing node,
        /// or text like "abc" (TryParse then sets 0) all return 0.
        /// </summary>
        public int GetSpamThrottle()
        {
            int throttle = 0;
            #region Smart Spam Check Throttle

            // Any exception while reading is swallowed, so the caller gets 0 instead of an error.
            try
            {
                if (System.IO.File.Exists(GeneralSettingsFile))
                {
                    XmlDocument doc = App.GetDocumentFromFile(GeneralSettingsFile);
                    if (doc != null)
                    {
                        XmlNode node = doc.SelectSingleNode("GeneralSettings/CheckMail/ThrottleValue");
                        // A failed parse leaves throttle at 0 because TryParse writes 0 to its out
                        // argument on failure.
                        if (node != null)
                            int.TryParse(node.InnerText, out throttle);
                    }
                }
            }
            catch (Exception) { }

            #endregion
            return throttle;
        }

        // Store the built list for search suggestions
        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// EnumVisual fills this flat list, and UpdateSearchSuggestions clears it before each use.
        /// </summary>
        List<System.Windows.Media.Visual> visualList = new List<System.Windows.Media.Visual>();

        #endregion

        #region Constructor
        /// <summary>
        /// Loads the shared settings document, creates the six sub-pages, and wires their
        /// save-state and help events to this page.
        /// </summary>
        public GeneralSettings()
        {
            InitializeComponent();

            // A null result means the file could not be loaded. In that case a new document with
            // just a root element is built and written to disk.
            generalSettingsXML = App.GetDocumentFromFile(GeneralSettingsFile);

            if (generalSettingsXML == null)
            {
                generalSettingsXML = new XmlDocument();
                // The root name matches the leading segment of paths such as
                // "GeneralSettings/CheckMail/ThrottleValue" read in GetSpamThrottle.
                generalSettingsXML.AppendChild(generalSettingsXML.CreateElement("GeneralSettings"));
                // A failed save is only logged and construction continues with the in-memory
                // document. The specific exception types must be caught before the general
                // Exception, or the code would not compile.
                try
                {
                    generalSettingsXML.Save(GeneralSettingsFile);
                }
                catch (UnauthorizedAccessException e)
                {
                    App.LogInfo("GeneralSettings: Access denied. Check file permissions or Read-only attribute (" + e.Message + ").");
                }
                catch (System.IO.IOException e)
                {
                    App.LogInfo("GeneralSettings: File is in use by another process or path is a directory (" + e.Message + ").");
                }
                catch (Exception e)
                {
                    App.LogInfo("GeneralSettings: Critical save error  (" + e.Message + ").");
                }
            }

            //Preload the tab
            MWPApplicationSettings = new ApplicationSettings();
            // These sub-page instances live as long as the static fields hold them. The selection
            // handlers re-add the same objects instead of creating new ones.
            MWPCheckMailSettings = new CheckingMail();
            MWPWashMailSettings = new WashingMail();
            MWPPerformaceSettings = new Performance();
            MWPNotificationSettings = new Notifications();
            MWPUpdate = new Update();

            InitializeComponent();

            InitListIcons();

            // Each sub-page reports its save state, and the matching handler below inverts that
            // flag onto the list item's IsUnsaved marker.
            MWPApplicationSettings.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPApplicationSettings_SaveStateChanged);
            MWPCheckMailSettings.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPCheckMailSettings_SaveStateChanged);
            MWPWashMailSettings.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPWashMailSettings_SaveStateChanged);
            MWPPerformaceSettings.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPPerformaceSettings_SaveStateChanged);
            MWPNotificationSettings.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPNotificationSettings_SaveStateChanged);
            MWPUpdate.SaveStateChanged += new MWPEventDelegates.BooleanEventDelegate(MWPUpdate_SaveStateChanged);
            // All six sub-pages send help requests to the single UpdateHelpInfo, so they share one
            // help text block.
            MWPApplicationSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            MWPCheckMailSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            MWPWashMailSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            MWPPerformaceSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            MWPNotificationSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            MWPUpdate.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
        }
        #endregion

        #region Properties
        public static CheckingMail CheckingMailSettings
        {
            get
            {
                return MWPCheckMailSettings;
            }
        }
        /// <summary>
        /// Returns null until the first instance has been constructed, because the static field
        /// starts unassigned.
        /// </summary>
        public static XmlDocument GeneralSettingsXML
        {
            get
            {
                return generalSettingsXML;
            }
        }
        public static WashingMail WashMailSettings
        {
            get
            {
                return MWPWashMailSettings;
            }
        }
        public static ApplicationSettings ApplicationSettings
        {
            get
            {
                return MWPApplicationSettings;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Update is loaded with its updater.ini too, so that saving the page keeps its keys.
        /// </summary>
        public void LoadSettings()
        {
            App.LogInfo("Loading general settings");

            // Each sub-page reloads its own values. The update page is passed true, as its summary
            // describes.
            MWPApplicationSettings.LoadSettings();
            MWPCheckMail.LoadSettings();
            MWPWashMailSettings.LoadSettings();
            MWPPerformaceSettings.LoadSettings();
            MWPNotificationSettings.LoadSettings();
            MWPUpdate.LoadSettings(true);
        }
        private void InitListIcons()
        {
        }
        /// <summary>
        /// Saves only the sections whose list item is marked unsaved. Nothing here resets the
        /// flags; within this class they change only through the SaveStateChanged handlers and
        /// DiscardAllChanges.
        /// </summary>
        public void SaveAllSettings()
        {
            #region Save each section, but only if there are unsaved settings on that section
            if (LstBxItmApplication.IsUnsaved)
                MWPApplicationSettings.Save();
            if (LstBxItmCheckMail.IsUnsaved)
                MWPCheckMailSettings.Save();
            if (LstBxItmWashMail.IsUnsaved)
                MWPWashMailSettings.Save();
            if (LstBxItmPerformance.IsUnsaved)
                MWPPerformaceSettings.Save();
            if (LstBxItmNotifications.IsUnsaved)
                MWPNotificationSettings.Save();
            if (LstBxItmUpdate.IsUnsaved)
                MWPUpdate.Save();
            #endregion
        }

        /// <summary>
        /// Reverts each marked section by calling its LoadSettings again, then clears that item's
        /// marker. Unmarked sections are left alone.
        /// </summary>
        public void DiscardAllChanges()
        {
            #region Resets the sections back to their settings from what they last loaded
            if (LstBxItmApplication.IsUnsaved)
            {
                MWPApplicationSettings.LoadSettings();
                // The flag is cleared after the reload, so the item ends up unmarked whatever
                // events the reload raised.
                LstBxItmApplication.IsUnsaved = false;
            }
            if (LstBxItmCheckMail.IsUnsaved)
            {
                MWPCheckMailSettings.LoadSettings();
                LstBxItmCheckMail.IsUnsaved = false;
            }
            if (LstBxItmWashMail.IsUnsaved)
            {
                MWPWashMailSettings.LoadSettings();
                LstBxItmWashMail.IsUnsaved = false;
            }
            if (LstBxItmPerformance.IsUnsaved)
            {
                MWPPerformaceSettings.LoadSettings();
                LstBxItmPerformance.IsUnsaved = false;
            }
            if (LstBxItmNotifications.IsUnsaved)
            {
                MWPNotificationSettings.LoadSettings();
                LstBxItmNotifications.IsUnsaved = false;
            }
            if (LstBxItmUpdate.IsUnsaved)
            {
                MWPUpdate.LoadSettings(true);
                LstBxItmUpdate.IsUnsaved = false;
            }
            #endregion
        }

        /// <summary>
        /// The sub-page passes true when its state is saved. For example, flag true sets IsUnsaved
        /// to false, and flag false marks the item with the unsaved icon.
        /// </summary>
        private void MWPWashMailSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmWashMail.IsUnsaved = !flag;
        }

        private void MWPCheckMailSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmCheckMail.IsUnsaved = !flag;
        }

        private void MWPApplicationSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmApplication.IsUnsaved = !flag;
        }

        private void MWPPerformaceSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmPerformance.IsUnsaved = !flag;
        }

        private void MWPNotificationSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmNotifications.IsUnsaved = !flag;
        }

        private void MWPUpdate_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmUpdate.IsUnsaved = !flag;
        }

        /// <summary>
        /// True when at least one of the six list items is marked unsaved, and false only when none
        /// are.
        /// </summary>
        public bool IsUnsaved
        {
            get
            {
                if (LstBxItmCheckMail.IsUnsaved || LstBxItmWashMail.IsUnsaved || LstBxItmApplication.IsUnsaved || LstBxItmPerformance.IsUnsaved || LstBxItmNotifications.IsUnsaved || LstBxItmUpdate.IsUnsaved)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Fills the page's captions, help default and list labels from the language file, and asks
        /// every sub-page to bind its own strings.
        /// </summary>
        public void BindToLanguageFile()
        {
            // Tooltip for the littleYellow pencil icon.
            String pencilTooltip = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedIconTooltip");
            // The chained assignment gives the same tooltip string to the CheckMail, Application
            // and WashMail items.
            LstBxItmCheckMail.UnsavedTooltip = LstBxItmApplication.UnsavedTooltip = LstBxItmWashMail.UnsavedTooltip = pencilTooltip;

            TxtBlkCapHelpInfo.Text = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text").ToUpper();

            #region Help Text Bindings
            // The Tag holds the current default help message. DefaultHelpInfo copies it back into
            // Text, and UpdateHelpInfo with SetAsDefault replaces it.
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            // If the Tag is null, the null-conditional leaves Text null instead of throwing.
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag?.ToString();
            #endregion

            MWPApplicationSettings.BindToLanguageFile();
            MWPCheckMailSettings.BindToLanguageFile();
            MWPWashMailSettings.BindToLanguageFile();
            MWPPerformaceSettings.BindToLanguageFile();
            MWPNotificationSettings.BindToLanguageFile();
            MWPUpdate.BindToLanguageFile();

            // Each list item's label comes from its own section under LanguageXMLSection, read
            // from the "@Label" attribute.
            LstBxItmApplication.Content = App.FindLanguageString(LanguageXMLSection, "ApplicationSettings", "@Label");
            LstBxItmCheckMail.Content = App.FindLanguageString(LanguageXMLSection, "CheckMailSettings", "@Label");
            LstBxItmWashMail.Content = App.FindLanguageString(LanguageXMLSection, "WashMailSettings", "@Label");
            LstBxItmPerformance.Content = App.FindLanguageString(LanguageXMLSection, "PerformanceSettings", "@Label");
            LstBxItmNotifications.Content = App.FindLanguageString(LanguageXMLSection, "NotificationSettings", "@Label");
            LstBxItmUpdate.Content = App.FindLanguageString(LanguageXMLSection, "UpdateSettings", "@Label");
        }

        /// <summary>
        /// Handles three request types. Default restores the stored default text. Reset reloads the
        /// default from the language file. Update shows new text and can also make it the default.
        /// For example, Update with " Hint " and SetAsDefault shows "Hint", and a later Default
        /// request shows "Hint" again.
        /// </summary>
        private void UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs args)
        {
            switch (args.ModType)
            {
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default:
                    DefaultHelpInfo(null, null);
                    break;
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset:
                    ResetHelpInfoDefault(null, null);
                    break;
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update:
                    // An Update request with null text changes nothing. Otherwise the text is
                    // trimmed before it is shown and before it is optionally stored as the
                    // default.
                    if (args.Text != null)
                    {
                        TxtBlkHelpInfo.Text = args.Text.Trim();
                        if (args.SetAsDefault)
                            TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
                    }
                    break;
            }
        }

        /// <summary>
        /// The sender and event arguments are not used; UpdateHelpInfo calls this with nulls.
        /// </summary>
        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag?.ToString();
        }

        /// <summary>
        /// Unlike DefaultHelpInfo, this re-reads the language string and so drops any default set
        /// through SetAsDefault.
        /// </summary>
        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag?.ToString();
        }

        #endregion

        #region GenEvents

        /// <summary>
        /// Clearing first leaves only one sub-page in the panel. It also detaches the previous one,
        /// so that sub-page can later be added again without already having a parent.
        /// </summary>
        private void LstBxItmApplication_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPApplicationSettings);
        }

        private void LstBxItmCheckMail_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPCheckMailSettings);
        }

        private void LstBxItmWashMail_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPWashMailSettings);
        }

        private void LstBxItmPerformance_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPPerformaceSettings);
        }

        /// <summary>
        /// On load, selects the first category if nothing is selected, which runs its Selected
        /// handler and shows the application page. It then adjusts the caption font and refreshes
        /// the shortcut button text.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected.
            if (LstBxCategories.SelectedIndex < 0)
                LstBxItmApplication.IsSelected = true;

            #region Font Stuff

            // Set Bold fonts for headers
            FontFamily InterSemiBold = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            // The semi-bold face is applied to the help caption only when the main window exists
            // and uses exactly that font source.
            if (App.MWPMainWindow != null)
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                    TxtBlkCapHelpInfo.FontFamily = InterSemiBold;

            // Update the shortcuts state
            if (App.MWPSettings != null)
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();

            #endregion

        }
        private void LstBxItmNotifications_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPNotificationSettings);
        }

        private void LstBxItmUpdate_Selected(object sender, RoutedEventArgs e)
        {
            GrpBxContent.Children.Clear();
            GrpBxContent.Children.Add(MWPUpdate);

        }
        /// <summary>
        /// Returns -1 when no category is selected. Together with the settings section index, this
        /// value is the key used for shortcuts.
        /// </summary>
        public int GetSettingIndex()
        {
            return LstBxCategories.SelectedIndex;
        }

        /// <summary>
        /// Updates the state of the "New Shortcuts" button depending on whether or not
        /// the General Settings tab is currently added to the shortcuts.
        /// </summary>
        public void UpdateShortcutsButtonState()
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                //Update the text of the button according to the opposite state (add or remove shortcut)
                int section = App.MWPSettings.GetSectionIndex();
                int item = this.GetSettingIndex();
                // Each string is uppercased only when it is not null or empty, which avoids
                // calling ToUpper on a missing string.
                string addText = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonAdd", "@Text");
                if (!String.IsNullOrEmpty(addText))
                    addText = addText.ToUpper();
                string removeText = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonRemove", "@Text");
                if (!String.IsNullOrEmpty(removeText))
                    removeText = removeText.ToUpper();

                // The button offers the opposite of the current state: remove when a shortcut for
                // this section and item exists, add otherwise.
                if (App.MWPMainWindow.ShortcutExists(section, item))
                    TxtBlcShortcutsButton.Text = removeText;
                else
                    TxtBlcShortcutsButton.Text = addText;
            }
        }

        /// <summary>
        /// Add or remove a shortcut from the state of the button.
        /// </summary>
        private void ShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless both the main window and the settings window exist. The item
            // index is read through App.MWPSettings.MWPGeneralSettings.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                int section = App.MWPSettings.GetSectionIndex();
                int item = App.MWPSettings.MWPGeneralSettings.GetSettingIndex();

                // Depending on the button state either add or remove the shortcut
                if (App.MWPMainWindow.ShortcutExists(section, item))
                    App.MWPMainWindow.RemoveShortcut(section, item);
                else
                    App.MWPMainWindow.AddShortcut(section, item);

                // Toggle the button state.
                UpdateShortcutsButtonState();
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and adds each parent before its descendants. For
        /// example, a Grid holding a Border with a TextBlock, then a Button, yields Border,
        /// TextBlock, Button. An exception at one level, such as a child that is not a Visual
        /// failing the cast, ends only that level's loop; the parent level keeps going.
        /// </summary>
        void EnumVisual(Visual myVisual)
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
            catch { }
        }

        /// <summary>
        /// Rebuilds SearchSuggestions from the display text of the controls found under GrdRoot.
        /// Labels, check boxes, group boxes, text blocks, radio buttons, buttons and text boxes
        /// give one entry each, while combo boxes and list boxes give one entry per item.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(GrdRoot);


            // The text variable is shared across loop iterations and holds the text found for the
            // current control before it is added at the bottom.
            string text = "";
            try
            {
                foreach (System.Windows.Media.Visual child in visualList)
                {
                    // Deal with the complex UIElements, like ComboBox and ListBox (goes one level deeper)

                    if (child is Label)
                    {
                        text = (child as Label).Content.ToString();
                    }
                    if (child is CheckBox)
                    {
                        text = (child as CheckBox).Content.ToString();
                    }
                    if (child is GroupBox)
                    {
                        text = (child as GroupBox).Header.ToString();
                    }
                    if (child is TextBlock)
                    {
                        text = (child as TextBlock).Text.ToString();
                    }
                    if (child is RadioButton)
                    {
                        text = (child as RadioButton).Content.ToString();
                    }
                    if (child is Button)
                    {
                        text = (child as Button).Content.ToString();
                    }
                    if (child is TextBox)
                    {
                        text = (child as TextBox).Text.ToString();
                    }
                    // Adds each combo box item that is a ComboBoxItem (its Content) or a plain
                    // string, skipping empty text.
                    if (child is ComboBox)
                    {
                        if ((child as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (child as ComboBox).Items.Count; i++)
                            {
                                if ((child as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem cmbItem = (ComboBoxItem)(child as ComboBox).Items[i];
                                    if (cmbItem != null)
                                        text = cmbItem.Content.ToString();
                                }
                                else if ((child as ComboBox).Items[i] is string)
                                {
                                    text = (child as ComboBox).Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(text))
                                    SearchSuggestions.Add(text);
                            }
                        }
                        // Resetting here stops the general add at the bottom from repeating the
                        // last item.
                        text = "";
                    }
                    // Works the same way as the combo box branch, for ListBoxItem or string items.
                    if ((child is ListBox) && ((child as ListBox).Items.Count > 0))
                    {
                        for (int i = 0; i < (child as ListBox).Items.Count; i++)
                        {
                            if ((child as ListBox).Items[i] is ListBoxItem)
                            {
                                ListBoxItem lstItem = (ListBoxItem)(child as ListBox).Items[i];
                                if (lstItem != null)
                                    text = lstItem.Content.ToString();
                            }
                            else if ((child as ListBox).Items[i] is string)
                            {
                                text = (child as ListBox).Items[i].ToString();
                            }
                            if (!string.IsNullOrEmpty(text))
                                SearchSuggestions.Add(text);
                        }


                        // As with combo boxes, this reset stops the last list item from being
                        // added a second time.
                        text = "";
                    }
                    // Controls with a single text are added here, and empty strings are skipped.
                    if (!string.IsNullOrEmpty(text))
                        SearchSuggestions.Add(text);
                }

            }
            catch { }
        }


        /// <summary>
        /// Each size is the control's own FontSize multiplied by the factor, not the previous
        /// scaled size, so repeated calls do not compound. For example, FontSize 12 with scale 1.25
        /// gives 15 each time.
        /// </summary>
        public void UpdateScale(double scale)
        {
            // adjust the LeftPane categories
            LstBxCategories.FontSize = this.FontSize * scale;

            // group box caption Help Infos
            TxtBlkCapHelpInfo.FontSize = this.FontSize * scale; ;
            // Help infos
            TxtBlkHelpInfo.FontSize = this.FontSize * scale;

            ShortcutsButton.FontSize = this.FontSize * scale;

            // The factor is stored and then passed to all six sub-pages, which scale their own
            // controls.
            Scale = scale;
            // Notify non-primary controls which are not always part of this.Grid
            MWPApplicationSettings.UpdateScale(scale);
            MWPCheckMailSettings.UpdateScale(scale);
            MWPNotificationSettings.UpdateScale(scale);
            MWPPerformaceSettings.UpdateScale(scale);
            MWPUpdate.UpdateScale(scale);
            MWPWashMailSettings.UpdateScale(scale);

        }

        /// <summary>
        /// Setting the Tag to "1" records the collapsed state that BtnLPOpenClose_Click reads. The
        /// width of GrdShortcuts is saved before the help column is narrowed.
        /// </summary>
        public void CollapseHelp()
        {
            rectLPOpenClose.Tag = "1";
            storeHelpWidth = GrdShortcuts.ActualWidth;
            // Setting MinWidth and MaxWidth both to 45 fixes the column at 45, and disabling the
            // splitter stops the user from dragging it.
            this.grddefHelp.MinWidth = 45;
            this.grddefHelp.MaxWidth = 45;
            this.grddefHelp.Width = new GridLength(45);
            this.GeneralSettingsSplitterVertical.IsEnabled = false;
            this.TxtBlkLastAutomaticCheck.Visibility = Visibility.Collapsed;
            this.ShortcutsButton.Visibility = Visibility.Collapsed;
            this.TxtBlkHelpInfo.Visibility = Visibility.Collapsed;
            this.TxtBlkCapHelpInfo.Visibility = Visibility.Collapsed;
            // Swaps the toggle graphic to the open-help brush; FindResource throws if the resource
            // key is not found.
            rectLPOpenClose.Fill = this.FindResource("OpenHelp") as Brush;
        }

        /// <summary>
        /// Setting the Tag to "0" marks the help column as expanded, and the splitter and help
        /// texts are shown again.
        /// </summary>
        public void ExpandHelp()
        {
            rectLPOpenClose.Tag = "0";
            this.GeneralSettingsSplitterVertical.IsEnabled = true;
            this.ShortcutsButton.Visibility = Visibility.Visible;
            this.TxtBlkHelpInfo.Visibility = Visibility.Visible;
            this.TxtBlkCapHelpInfo.Visibility = Visibility.Visible;
            rectLPOpenClose.Fill = this.FindResource("CloseHelp") as Brush;
            // A stored width of at least 150 is restored. Otherwise the column uses 250. For
            // example, 200 restores 200, while -1 (never collapsed) or 120 gives 250. A stored 400
            // is set as the width, but MaxWidth limits the shown column to 350.
            if (storeHelpWidth > 0 && storeHelpWidth >= 150)
            {
                this.grddefHelp.MinWidth = 150;
                this.grddefHelp.MaxWidth = 350;
                this.grddefHelp.Width = new GridLength(storeHelpWidth);
            }
            else
            {
                this.grddefHelp.MinWidth = 150;
                this.grddefHelp.MaxWidth = 350;
                this.grddefHelp.Width = new GridLength(250);
            }
        }
        /// <summary>
        /// Toggles the help column based on the Tag: "0" collapses it and "1" expands it. A null
        /// Tag or any other value does nothing.
        /// </summary>
        private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
        {
            if (rectLPOpenClose.Tag != null)
            {
                string sTag = rectLPOpenClose.Tag.ToString();
                if (!string.IsNullOrEmpty(sTag))
                {
                    if (sTag == "0")
                    {
                        CollapseHelp();
                    }
                    else if (sTag == "1")
                    {
                        ExpandHelp();
                    }
                }
            }
        }
        public void UpdateLastAutomaticCheckText(string text)
        {
        }

        public void SetLastAutomaticCheckTextVisibility(Visibility visibility)
        {
        }

        #endregion
    }
}
