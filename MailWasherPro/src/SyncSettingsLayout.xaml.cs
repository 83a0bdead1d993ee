/*
 * Hosts the sync settings tab. A list selects either the account page or the mobile page, and the
 * chosen page is swapped into GrdLayoutSettings between a shared help box and a save bar. Both
 * pages work on one static XmlDocument, loaded once per process from SyncSettings.xml. Each page's
 * SettingsChanged event enables Save and marks its own list item unsaved, and UpdateHelpInfo
 * events drive the help text. Saving pushes the chosen pages into the document and then writes the
 * whole document to disk. BindToLanguageFile relies on the list items and pages that the
 * constructor creates.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Settings tab contents for syncing: the sync account and the mobile pages.
    /// </summary>
    public partial class SyncSettingsLayout : UserControl
    {
        /// <summary>
        /// The sync settings file sits in the user app-data directory beside the other settings
        /// files. The pages read and write the shared document, and it is written to disk here.
        /// </summary>
        public static readonly string SyncSettingsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "SyncSettings.xml";
        private const string RootElementName = "SyncSettings";
        private const string LanguageXMLSection = "Language/SettingsTab/SyncSettings";

        /// <summary>
        /// It is static, so every instance of the tab and the static SaveSyncSettingsXML share one
        /// document. It is null until the first constructor runs.
        /// </summary>
        private static XmlDocument syncSettingsXML = null;
        /// <summary>
        /// It is static and set only by BindToLanguageFile. Before that it is null, so the reminder
        /// shows empty text.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// Both pages are created once with the layout and then kept. Selecting a list item only
        /// swaps which page is shown, so each page keeps its values across switches.
        /// </summary>
        private SyncAccountSettings MWPSyncAccountSettings = new SyncAccountSettings();
        private MobileSettings MWPMobileSettings = new MobileSettings();
        private MWPListBoxItem LstBxItmAccount;
        private MWPListBoxItem LstBxItmMobile;
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;

        public SyncSettingsLayout()
        {
            // The document is static and read once per process. A missing or unreadable file
            // gives an empty document with the root the pages expect.
            if (syncSettingsXML == null)
            {
                syncSettingsXML = App.GetDocumentFromFile(SyncSettingsFile);
                // SelectSingleNode with the bare name tests the document element, so a loaded file
                // whose root has another name is replaced in memory too.
                if (syncSettingsXML == null || syncSettingsXML.SelectSingleNode(RootElementName) == null)
                {
                    syncSettingsXML = new XmlDocument();
                    syncSettingsXML.AppendChild(syncSettingsXML.CreateElement(RootElementName));
                }
            }
            // The save bar and list items are wired after InitializeComponent because they use the
            // named XAML elements it creates.
            this.InitializeComponent();
            AttachSaveSettingsControls();
            InitListBoxItems();

            MWPSyncAccountSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPMobileSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPSyncAccountSettings.SettingsChanged += MWPSyncAccountSettings_SettingsChanged;
            MWPMobileSettings.SettingsChanged += MWPMobileSettings_SettingsChanged;
        }

        /// <summary>
        /// Gets or sets the sync settings xml document.
        /// </summary>
        public static XmlDocument SyncSettingsXML
        {
            get { return syncSettingsXML; }
            // Setting a non-null document bypasses the one-time load in the constructor, because a
            // non-null document is never reloaded.
            set { syncSettingsXML = value; }
        }

        /// <summary>
        /// Writes the sync settings document to SyncSettings.xml. A failed write is logged.
        /// </summary>
        public static void SaveSyncSettingsXML()
        {
            // While no layout has been built the document is null, and nothing is written.
            if (syncSettingsXML != null)
            {
                try
                {
                    syncSettingsXML.Save(SyncSettingsFile);
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    App.LogInfo($"SyncSettings: Access denied. Check file permissions or Read-only attribute ({uaEx.Message}).");
                }
                catch (IOException ioEx)
                {
                    App.LogInfo($"SyncSettings: File is in use by another process or path is a directory ({ioEx.Message}).");
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            }
        }

        private void AttachSaveSettingsControls()
        {
            // The save bar's button and feedback text are cached so the change and save handlers
            // can reach them directly.
            BtnSave = SaveSettingsSync.SaveButton;
            BtnSave.Click += BtnSave_Click;
            TxtBlkFeedback = SaveSettingsSync.Feedback;
            // Stopping belongs to the account page, so the save bar shows no stop button.
            SaveSettingsSync.StopButton.Visibility = Visibility.Collapsed;
        }

        private void InitListBoxItems()
        {
            // The order matches the shortcut indexes: 0 is the account page, 1 the mobile page.
            LstBxItmAccount = new MWPListBoxItem();
            LstBxItmAccount.Selected += LstBxItmAccount_Selected;
            LstBxItmMobile = new MWPListBoxItem();
            LstBxItmMobile.Selected += LstBxItmMobile_Selected;
            if (App.MWPMainWindow != null)
            {
                LstBxItmAccount.Style = this.FindResource("ListBoxItemSettings1") as Style;
                LstBxItmMobile.Style = this.FindResource("ListBoxItemSettings1") as Style;
            }
            LstBxSettings.Items.Add(LstBxItmAccount);
            LstBxSettings.Items.Add(LstBxItmMobile);
        }

        public void BindToLanguageFile()
        {
            string unsavedText = App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedIconTooltip");
            unsavedReminder = App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedReminder");

            string caption = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text");
            // ToUpper is skipped for null or empty text, so a missing language string does not
            // throw.
            TxtBlkCapHelpInfo.Text = string.IsNullOrEmpty(caption) ? caption : caption.ToUpper();
            // The default help message is read again from the language file, so binding a new
            // language also replaces the stored default.
            ResetHelpInfoDefault(null, null);

            LstBxItmAccount.Content = App.FindLanguageString(LanguageXMLSection, "Account", "@ListText");
            LstBxItmMobile.Content = App.FindLanguageString(LanguageXMLSection, "Mobile", "@ListText");
            LstBxItmAccount.UnsavedTooltip = LstBxItmMobile.UnsavedTooltip = unsavedText;

            MWPSyncAccountSettings.BindToLanguageFile();
            MWPMobileSettings.BindToLanguageFile();
            SaveSettingsSync.BindToLanguageFile();
        }

        /// <summary>
        /// True while either page still carries its unsaved mark.
        /// </summary>
        public bool IsUnsaved
        {
            get { return LstBxItmAccount.IsUnsaved || LstBxItmMobile.IsUnsaved; }
        }

        private void UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs args)
        {
            // Default restores the text kept in Tag. Reset reloads Tag from the language file.
            // Update shows the page's trimmed text, and with SetAsDefault also stores it in Tag so
            // a later Default returns to it. Update with null text changes nothing.
            switch (args.ModType)
            {
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default:
                    DefaultHelpInfo(null, null);
                    break;

                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset:
                    ResetHelpInfoDefault(null, null);
                    break;

                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update:
                    if (args.Text != null)
                    {
                        TxtBlkHelpInfo.Text = args.Text.Trim();
                        if (args.SetAsDefault)
                        {
                            TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
                        }
                    }
                    break;
            }
        }

        private void DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            // Tag holds the current default help text. A null Tag gives empty help.
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag?.ToString();
        }

        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag?.ToString();
        }

        private void MWPSyncAccountSettings_SettingsChanged(object sender, EventArgs e)
        {
            // Each page's change event marks only its own list item. Save and DiscardAllChanges
            // then use those marks to choose which pages to handle.
            BtnSave.IsEnabled = true;
            DisplayUnsavedReminder();
            LstBxItmAccount.IsUnsaved = true;
        }

        private void MWPMobileSettings_SettingsChanged(object sender, EventArgs e)
        {
            BtnSave.IsEnabled = true;
            DisplayUnsavedReminder();
            LstBxItmMobile.IsUnsaved = true;
        }

        private void DisplayUnsavedReminder()
        {
            TxtBlkFeedback.Text = unsavedReminder;
            TxtBlkFeedback.Foreground = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        public void SaveAllSettings()
        {
            // Save(true) also covers pages that are not shown but still marked unsaved. Afterwards
            // the feedback is cleared rather than showing the saved message.
            Save(true);
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        /// <summary>
        /// The account is read again from the document. The mobile page keeps its ticks, as it
        /// loads them only once; its unsaved mark is cleared.
        /// </summary>
        public void DiscardAllChanges()
        {
            // Only pages marked unsaved are reset. Save then stays disabled until a page raises
            // SettingsChanged again.
            if (LstBxItmAccount.IsUnsaved)
            {
                SyncAccountSettings.LoadSettings();
                MWPSyncAccountSettings.Changed = false;
                LstBxItmAccount.IsUnsaved = false;
            }
            if (LstBxItmMobile.IsUnsaved)
            {
                MWPMobileSettings.Changed = false;
                LstBxItmMobile.IsUnsaved = false;
            }
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        /// <summary>
        /// Saves the shown page (or, with saveAll, every page with unsaved changes) into the
        /// document and writes it. A page that was never shown holds no values, so it is not
        /// written over what the file holds.
        /// </summary>
        private void Save(bool saveAll)
        {
            // A selected page is saved even when it has no changes. With saveAll false, as from
            // the Save button, a page that is not shown keeps its unsaved mark. For example: edit
            // the mobile page, switch to the account page and click Save. Only the account page is
            // saved, and the mobile item stays marked until SaveAllSettings.
            if (LstBxItmAccount.IsSelected || (saveAll && LstBxItmAccount.IsUnsaved))
            {
                SyncAccountSettings.UpdateSettings();
                MWPSyncAccountSettings.Changed = false;
                LstBxItmAccount.IsUnsaved = false;
            }
            if (LstBxItmMobile.IsSelected || (saveAll && LstBxItmMobile.IsUnsaved))
            {
                MWPMobileSettings.UpdateSettings();
                MWPMobileSettings.Changed = false;
                LstBxItmMobile.IsUnsaved = false;
            }
            // The whole document is written even when neither branch ran, for example when no item
            // is selected.
            SaveSyncSettingsXML();
        }

        public void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The saved text is set before saving. A failed write is only logged by
            // SaveSyncSettingsXML, so the green text still shows.
            TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            TxtBlkFeedback.Foreground = Brushes.Green;
            Save(false);
            BtnSave.IsEnabled = false;
        }

        /// <summary>
        /// Stops syncing with the signed-in account: the account is forgotten, the Account
        /// element leaves the file and the page goes back to its signed-out view.
        /// </summary>
        public void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // The static account values are cleared first, so UpdateSettings writes the signed-out
            // state into the document before it is saved.
            SyncAccountSettings.MailWasherId = null;
            SyncAccountSettings.SyncAuth = "";
            SyncAccountSettings.NewCloud = false;
            SyncAccountSettings.UpdateSettings();
            SaveSyncSettingsXML();
            MWPMobileSettings.ClearAllStates();
            SetLoggedInState(false);
        }

        /// <summary>
        /// Opens the sync sign-in window (or, in create mode, the account creation form) and
        /// returns true when it closed with a stored sign-in.
        /// </summary>
        public bool ShowSyncLoginWindow(bool createMode)
        {
            SyncLogin login = new SyncLogin();
            if (createMode)
            {
                login.SetCreateMode();
            }
            // When the control is not in a window yet, the main window becomes the owner. With
            // neither, the dialog has no owner.
            login.Owner = Window.GetWindow(this) ?? App.MWPMainWindow;
            // ShowDialog returns bool?, so a window closed without a true DialogResult counts as
            // false.
            return login.ShowDialog() == true;
        }

        public void SetLoggedInState(bool loggedIn)
        {
            MWPSyncAccountSettings.SetLoggedInState(loggedIn);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The account page is chosen only when nothing is selected yet, so an earlier
            // selection survives reloading.
            if (LstBxSettings.SelectedItem == null)
            {
                LstBxItmAccount.IsSelected = true;
            }
        }

        private void LstBxItmAccount_Selected(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps a single page in the grid. The page objects are reused, so
            // removing one keeps its values.
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPSyncAccountSettings);
            TxtBlkFeedback.Text = "";
            // Save reflects only the shown item's unsaved mark, matching Save(false), which acts
            // on the shown page.
            BtnSave.IsEnabled = LstBxItmAccount.IsUnsaved;
        }

        private void LstBxItmMobile_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPMobileSettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = LstBxItmMobile.IsUnsaved;
        }

        public int GetSettingIndex()
        {
            // The list index is the page index used for shortcuts: 0 is the account page, 1 the
            // mobile page, and -1 means nothing is selected.
            return LstBxSettings.SelectedIndex;
        }

        public void UpdateShortcutsButtonState()
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                int sectionIntegerId = App.MWPSettings.GetSectionIndex();
                int selectedItemIndex = GetSettingIndex();
                // The button reads "remove" when a shortcut already exists for this section and
                // page, and "add" otherwise.
                string key = App.MWPMainWindow.ShortcutExists(sectionIntegerId, selectedItemIndex) ? "ShortcutsButtonRemove" : "ShortcutsButtonAdd";
                string text = App.FindLanguageString("Language/SettingsSep", key, "@Text");
                TxtBlcShortcutsButton.Text = string.IsNullOrEmpty(text) ? text : text.ToUpper();
            }
        }

        private void ShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                int sectionIntegerId = App.MWPSettings.GetSectionIndex();
                int selectedItemIndex = GetSettingIndex();
                // Toggles the shortcut for the current section and page, then refreshes the button
                // text to match.
                if (App.MWPMainWindow.ShortcutExists(sectionIntegerId, selectedItemIndex))
                {
                    App.MWPMainWindow.RemoveShortcut(sectionIntegerId, selectedItemIndex);
                }
                else
                {
                    App.MWPMainWindow.AddShortcut(sectionIntegerId, selectedItemIndex);
                }
                UpdateShortcutsButtonState();
            }
        }

        public void UpdateScale(double scale)
        {
            // Each size is computed from this control's own FontSize, which these lines never
            // change, so repeated calls do not compound. For example, 12 at scale 1.5 gives 18.
            LstBxSettings.FontSize = this.FontSize * scale;
            TxtBlkCapHelpInfo.FontSize = this.FontSize * scale;
            TxtBlkHelpInfo.FontSize = this.FontSize * scale;
            ShortcutsButton.FontSize = this.FontSize * scale;
            SaveSettingsSync.FontSize = this.FontSize * scale;
            MWPSyncAccountSettings.UpdateScale(scale);
            MWPMobileSettings.UpdateScale(scale);
        }
    }
}
