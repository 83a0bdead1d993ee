/*
 * Recycle bin settings page with two panes, General and Restoring, chosen from a list that swaps
 * the matching child control into GrdLayoutSettings. The Restoring values (an add-to-friends flag
 * and a fallback account UID) are kept in an XML file in the user app-data directory. The
 * constructor loads that file into a static XmlDocument, or builds an empty skeleton in memory
 * when the file is missing or unreadable. The Loaded handler fills the restore pane first and only
 * then subscribes to its SettingsChanged event, so loading does not count as an edit. Later edits
 * mark a list item unsaved and enable Save, which validates and writes to disk. The page also
 * drives a shared help-text panel, shortcut toggling, font scaling and a search-suggestion list
 * built by walking the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Xceed.Wpf.DataGrid;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for RecycleBinSettings.xaml
	/// </summary>
    public partial class RecycleBinSettings : UserControl
	{
        /// <summary>
        /// Members are turned into XML element names through ToString() under RestoringEmails;
        /// their numeric values are not used here. Renaming a member changes the element name, so
        /// values saved under the old name would no longer be found.
        /// </summary>
        public enum RestoreEmailProperties
        {
            FallbackAccount = 0,
            AddToFriendsList = 1,
        }

		#region Public Constants 
		/// <summary>
		/// Computed once for the type from App.MWPUserAppDataDirectory. Every load, save and
		/// discard in this class uses this one path.
		/// </summary>
		private static readonly string RecycleBinSettingsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "RecycleBinSettings.xml";
		/// <summary>
		/// Joined with RestoringEmailsElementName as "RecycleBinSettings/RestoringEmails", the
		/// XPath from the document node to the restore values.
		/// </summary>
		public const string RootElementName = "RecycleBinSettings";
		public const string RestoringEmailsElementName = "RestoringEmails";
        #endregion 

        #region Personal Variables
        /// <summary>
        /// Child control for the Restoring pane. It holds AddToFriendsList, FallbackAccount and
        /// Changed, and raises SettingsChanged and UpdateHelpInfo.
        /// </summary>
        SMTPSettings SMTPRestoreSettings = new SMTPSettings();
        /// <summary>
        /// Child control for the General pane. Its values are saved and reloaded through its own
        /// Save and LoadFromServerApp, not through this class's XML file.
        /// </summary>
        GeneralRecycleBinSettings generalRecycleBinSettings = new GeneralRecycleBinSettings();
        /// <summary>
        /// Static, so it is shared by every instance and by the static DefaultFallbackRestore and
        /// FindRecycleBinSetting; each constructor call replaces it.
        /// </summary>
        private static XmlDocument recycleBinDocument;
        /// <summary>
        /// Limits the fill-from-document step in UserControl_Loaded to the first Loaded event,
        /// because Loaded can fire again when the control re-enters the tree.
        /// </summary>
        bool initialLoad = true;
        private const string LanguageXMLSection = "Language/SettingsTab/RecycleBinSettings";
        private MWPListBoxItem LstBxItmGeneral;
        private MWPListBoxItem LstBxItmRestoring;
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        /// <summary>
        /// Set by BindToLanguageFile; DisplayUnsavedReminder shows whatever it holds, so language
        /// binding should happen before any edit is reported.
        /// </summary>
        private static string unsavedReminder;
        /// <summary>
        /// Rebuilt from scratch by UpdateSearchSuggestions on each call.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills and UpdateSearchSuggestions clears before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        #endregion

        /// <summary>
        /// InitializeComponent must run first because the next two calls read named XAML elements.
        /// The document is set up before the help handlers are wired, and the restore pane is not
        /// filled here; that waits for UserControl_Loaded.
        /// </summary>
        public RecycleBinSettings()
        {
            this.InitializeComponent();
            AttachSaveSettingsControls();
            InitListBoxItems();
            recycleBinDocument = new XmlDocument();
            try
            {
                if (File.Exists(RecycleBinSettingsFile))
                {
                    // XmlDocument.Load throws on malformed XML, which the catch below handles by
                    // falling back to the skeleton.
                    recycleBinDocument.Load(RecycleBinSettingsFile);
                }
                else
                {
                    App.LogInfo("No valid recycle bin settings found");
                    // The skeleton exists only in memory; the file is first written by
                    // SaveSettingsToXML or by DefaultFallbackRestore.
                    CreateNewRecycleBinDocument();
                }
            }
            catch (Exception e)
            {
                App.LogInfo("No valid recycle bin settings found");
                App.LogExceptionError(e);
                CreateNewRecycleBinDocument();
            }
           

            // Both child panes send their help-text requests here so that they share one help
            // panel.
            SMTPRestoreSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);
            generalRecycleBinSettings.UpdateHelpInfo += new EmailAccountSettingsTabLayout.HelpInfoEventDelegate(UpdateHelpInfo);


            InitListIcons();
        }

        private void InitListIcons()
        {

        }

        /// <summary>
        /// Setting IsSelected raises the item's Selected event, which runs
        /// LstBxItmRestoring_Selected and swaps in the restore pane.
        /// </summary>
        public void SwitchToRestoreSettings()
        {
           LstBxItmRestoring.IsSelected = true;
        }

        private void AttachSaveSettingsControls()
        {
            // The Save button and the feedback text block belong to the SaveSettingsRecycleBin
            // child; keeping references lets every save, discard and reminder path update them
            // directly.
            BtnSave = SaveSettingsRecycleBin.SaveButton;
            BtnSave.Click += new RoutedEventHandler(BtnSave_Click);

            TxtBlkFeedback = SaveSettingsRecycleBin.Feedback;
        }

        /// <summary>
        /// Item order fixes the SelectedIndex used for shortcuts: with a main window General is 0
        /// and Restoring is 1, without one Restoring is the only item at 0.
        /// </summary>
        private void InitListBoxItems()
        {
            //general settings
            LstBxItmGeneral = new MWPListBoxItem();
            LstBxItmGeneral.Selected += new RoutedEventHandler(LstBxItmGeneral_Selected);
            LstBxItmGeneral.IsUnsaved = false;
            // FindResource throws if the key is not found in the resource lookup chain.
            LstBxItmGeneral.Style = this.FindResource("ListBoxItemSettings1") as Style;
            // The General item is added to the list only when a main window exists. The Restoring
            // item below is always added.
            if (App.MWPMainWindow != null)
            {
                LstBxSettings.Items.Add(LstBxItmGeneral);
            }

            LstBxItmRestoring = new MWPListBoxItem();
            LstBxItmRestoring.Selected += new RoutedEventHandler(LstBxItmRestoring_Selected);
            LstBxItmRestoring.IsUnsaved = false;
            if (App.MWPMainWindow != null)
            {
                LstBxItmRestoring.Style = this.FindResource("ListBoxItemSettings1") as Style;
            }

            LstBxSettings.Items.Add(LstBxItmRestoring);
        }


        public void BindToLanguageFile()
        {
            //btn save changes
            String saveText = "";
            BtnSave.Content = App.FindLanguageString(LanguageXMLSection, "SaveButton", "@Text");
            saveText = App.FindLanguageString(LanguageXMLSection, "SaveButton", "@Text");
            // Upper-cased only when text was found, so a missing language string leaves the button
            // content null or empty instead of calling ToUpper on null.
            if (!String.IsNullOrEmpty(saveText))
            {
                saveText = saveText.ToUpper();
            }
            BtnSave.Content = saveText;

            //help info
            TxtBlkCapHelpInfo.Text = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text").ToUpper();
            // Tag keeps the default help message; DefaultHelpInfo copies it back into Text after a
            // temporary message has been shown.
            TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");


            //lists
            LstBxItmGeneral.Content = App.FindLanguageString(LanguageXMLSection, "CategoriesGroupBox", "General/@Text");
            LstBxItmRestoring.Content = App.FindLanguageString(LanguageXMLSection, "CategoriesGroupBox", "Restoring/@Text");
            // The same unsaved-icon tooltip is shared by both list items.
            String unsavedText = App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedIconTooltip");
            LstBxItmGeneral.UnsavedTooltip = unsavedText;
            LstBxItmRestoring.UnsavedTooltip = unsavedText;
            unsavedReminder = App.FindLanguageString(LanguageXMLSection, "Feedback/Warnings", "UnsavedReminder");
            // Child panes bind their own text after this page's text is set.
            generalRecycleBinSettings.BindToLanguageFile();
            SMTPRestoreSettings.BindToLanguageFile();
            SaveSettingsRecycleBin.BindToLanguageFile();
        }

        private void UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs args)
        {
            // Default restores Text from the stored default, Reset reloads the default from the
            // language file, and Update shows the given text. A null text in Update leaves the
            // panel as it is.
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
                        // With SetAsDefault the new text also becomes the stored default, so a
                        // later Default request returns to it instead of the language-file
                        // message.
                        if (args.SetAsDefault) TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
                    }
                    break;

                default:
                    break;
            }
        }


        //get/set
        public bool IsUnsaved
        {
            get 
            {
                // True when either pane holds edits that have not been saved or discarded.
                return (LstBxItmGeneral.IsUnsaved || LstBxItmRestoring.IsUnsaved);
            }
        }

        //base methods
        
        private void CreateNewRecycleBinDocument()
        {
            // Builds RecycleBinSettings > RestoringEmails > FallbackAccount and AddToFriendsList,
            // with both leaves empty. Because the leaves exist but are empty, AddToFriendsList
            // reads as "", which parses to false, and the empty FallbackAccount makes the fill
            // step pick a default account.
            XmlElement recycleBinElement = recycleBinDocument.CreateElement(RootElementName);
            recycleBinDocument.AppendChild(recycleBinElement);
            XmlElement restoreElement = recycleBinDocument.CreateElement(RestoringEmailsElementName);
			recycleBinElement.AppendChild(restoreElement);
            restoreElement.AppendChild(recycleBinDocument.CreateElement(RestoreEmailProperties.FallbackAccount.ToString()));
            restoreElement.AppendChild(recycleBinDocument.CreateElement(RestoreEmailProperties.AddToFriendsList.ToString()));
        }

        
        //helpers
        private void FillRestoreEmailSettings()
        {
            // Reads both restore values from the document and pushes them into the restore pane;
            // UserControl_Loaded and DiscardChanges call it while the pane's SettingsChanged
            // handler is detached.
            String xpathExpression = RootElementName + "/" + RestoringEmailsElementName;
            bool friends;
            // The TryParse result is ignored and friends is false on failure. Traced: element
            // missing gives default "True" and true; element "False" gives false; empty element
            // from a fresh skeleton gives "" and false.
            bool.TryParse(FindRecycleBinSetting(xpathExpression, RestoreEmailProperties.AddToFriendsList.ToString(), true.ToString()), out friends);
            SMTPRestoreSettings.AddToFriendsList = friends;
            // A null default lets a missing element and an empty element both reach the
            // default-account branch.
            String restoreAccountUID = FindRecycleBinSetting(xpathExpression, RestoreEmailProperties.FallbackAccount.ToString(), null);
            if (String.IsNullOrEmpty(restoreAccountUID))
            {
                SMTPRestoreSettings.FallbackAccount = DefaultFallbackRestore();
            }
            else
            {
                // A UID that no longer matches an account also falls back to
                // DefaultFallbackRestore.
                EmailAccount foundAccount = MWPMainWindow.FindAccountByUID(restoreAccountUID);
                if (foundAccount == null)
                {
                    SMTPRestoreSettings.FallbackAccount = DefaultFallbackRestore();
                }
                else
                {
                    SMTPRestoreSettings.FallbackAccount = foundAccount;
                }
            }
        }

        public void FillAccountsComboBox()
        {
            // Repopulates the pane's account choices from the current account list;
            // UserControl_Loaded calls this on every Loaded event.
            SMTPRestoreSettings.FillAccountsComboBox(MWPMainWindow.GetAccounts());
        }

        public static EmailAccount DefaultFallbackRestore()
        {
            // Picks the first account in GetAccounts order with a non-empty OutgoingAddress and
            // returns null if none has one. When the FallbackAccount element exists, its UID is
            // written there and the whole document is saved to disk at once, including any other
            // in-memory changes.
            EmailAccount defaultAccount = null;
            foreach (EmailAccount account in MWPMainWindow.GetAccounts())
            {
                if (!String.IsNullOrEmpty(account.OutgoingAddress))
                {
					XmlNode node = recycleBinDocument.SelectSingleNode(RootElementName + "/" + RestoringEmailsElementName + "/" + RestoreEmailProperties.FallbackAccount.ToString());
					if (node != null)
					{
						node.InnerText = account.UID;
						recycleBinDocument.Save(RecycleBinSettingsFile);
					}
                    defaultAccount = account;
                    break;
                }
            }
            return defaultAccount;
        }

        public static String FindRecycleBinSetting(String section, String relativePath, String defaultString)
        {
            // The XPath is evaluated from the document node, so section must begin at the root
            // element. For example, ("RecycleBinSettings/RestoringEmails", "AddToFriendsList",
            // "True") with the element text " False " returns "False".
            String xPathString = section + "/" + relativePath;
            String result = defaultString;
			if (recycleBinDocument != null)
			{
				XmlNode results = recycleBinDocument.SelectSingleNode(xPathString);
				if (results != null)
				{
					// An attribute path such as "x/@y" returns the attribute value, while an
					// element path returns its trimmed inner text. A node that is found but empty
					// returns "", not the default.
					result = results.NodeType == XmlNodeType.Attribute ? results.Value.Trim() : results.InnerText.Trim();
				}
			}
            return result;
        }

        public void SaveSettingsToXML()
        {
            // Copies the restore pane's values into the document before writing, so the file
            // reflects the pane, not just earlier loads.
            UpdateRestoringEmailsSettings();
            recycleBinDocument.Save(RecycleBinSettingsFile);
        }

        private void UpdateRestoringEmailsSettings()
        {
            // Expects the RestoringEmails element to exist; the leaf elements are appended if they
            // are missing.
            String xPathString = RootElementName + "/" + RestoringEmailsElementName;
            XmlNode RootNode = recycleBinDocument.SelectSingleNode(xPathString);
            XmlNode temp = recycleBinDocument.SelectSingleNode(xPathString + "/" + RestoreEmailProperties.AddToFriendsList.ToString());
            if (temp == null)
            {
                temp = RootNode.AppendChild(recycleBinDocument.CreateElement(RestoreEmailProperties.AddToFriendsList.ToString()));
            }
            // bool.ToString writes "True" or "False", which bool.TryParse reads back in
            // FillRestoreEmailSettings.
            temp.InnerText = SMTPRestoreSettings.AddToFriendsList.ToString();

            temp = recycleBinDocument.SelectSingleNode(xPathString + "/" + RestoreEmailProperties.FallbackAccount.ToString());
            if (temp == null)
            {
                temp = RootNode.AppendChild(recycleBinDocument.CreateElement(RestoreEmailProperties.FallbackAccount.ToString()));
            }
            // With no fallback account the stored UID is cleared, so the next fill chooses an
            // account through DefaultFallbackRestore.
            temp.InnerText = ((SMTPRestoreSettings.FallbackAccount == null) ? null : SMTPRestoreSettings.FallbackAccount.UID);
        }
       
		//events
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            //do the save functionality
            if (LstBxItmRestoring.IsSelected)
            {
                // Only the pane selected at click time is saved. For Restoring, a non-empty
                // validation message is shown in red and nothing is written. General is saved
                // without validation, and if neither item is selected the click does nothing.
                String result = SMTPRestoreSettings.ValidateSettings();
                if (String.IsNullOrEmpty(result))
                {
                    // SaveRestoringSettings clears the feedback text, so the success message has
                    // to be set after this call.
                    SaveRestoringSettings();
                    TxtBlkFeedback.Text = App.FindLanguageString(LanguageXMLSection, "Feedback", "ChangeSaved");
                    TxtBlkFeedback.Foreground = Brushes.Green;
                }
                else
                {
                    TxtBlkFeedback.Text = result;
                    TxtBlkFeedback.Foreground = Brushes.Red;
                }
            }
            else if (LstBxItmGeneral.IsSelected)
            {
                SaveGeneralSettings();
                TxtBlkFeedback.Text = App.FindLanguageString(LanguageXMLSection, "Feedback", "ChangeSaved");
                TxtBlkFeedback.Foreground = Brushes.Green;
            }
        }

        public void SaveRestoringSettings()
        {
            // Disk is written only when there are unsaved edits, but Save is disabled and feedback
            // cleared either way.
            if (LstBxItmRestoring.IsUnsaved)
            {
                SaveSettingsToXML();
                SMTPRestoreSettings.Changed = false;
                LstBxItmRestoring.IsUnsaved = false;
            }
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        public void SaveGeneralSettings()
        {
            if (LstBxItmGeneral.IsUnsaved)
            {
                // General settings are persisted by generalRecycleBinSettings itself, not through this XML file.
                generalRecycleBinSettings.Save();
                generalRecycleBinSettings.Changed = false;
                LstBxItmGeneral.IsUnsaved = false;
            }
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        public void DiscardChanges()
        {
            // Reloads from disk, discarding in-memory edits, then refills the pane with its change
            // handler detached so that the refill is not reported as a new edit.
            if (LstBxItmRestoring.IsUnsaved)
            {
                try
                {
                    recycleBinDocument.Load(RecycleBinSettingsFile);
                }
                catch (Exception e)
                {
                    App.LogInfo("No valid recycle bin settings found");
                    App.LogExceptionError(e);
                    // A new XmlDocument is needed because CreateNewRecycleBinDocument appends a
                    // root element, and a document can have only one.
                    recycleBinDocument = new XmlDocument();
                    CreateNewRecycleBinDocument();
                }
                // Removing before adding keeps exactly one subscription of this handler after the
                // refill.
                SMTPRestoreSettings.SettingsChanged -= SMTPRestoreSettings_SettingsChanged;
                FillRestoreEmailSettings();
                SMTPRestoreSettings.SettingsChanged += SMTPRestoreSettings_SettingsChanged;
                SMTPRestoreSettings.Changed = false;
                LstBxItmRestoring.IsUnsaved = false;
            }
            if (LstBxItmGeneral.IsUnsaved)
            {
                // General settings are restored by reloading them through generalRecycleBinSettings rather than from
                // this file.
                generalRecycleBinSettings.LoadFromServerApp(null);
                generalRecycleBinSettings.Changed = false;
                LstBxItmGeneral.IsUnsaved = false;
            }
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        private void SMTPRestoreSettings_SettingsChanged(object sender, EventArgs e)
        {   
            // Any edit in the restore pane enables Save, shows the unsaved reminder and flags the
            // Restoring item; only a save or discard clears the flag.
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null) DisplayUnsavedReminder();
            LstBxItmRestoring.IsUnsaved = true;
        }

        private void DisplayUnsavedReminder()
        {
            TxtBlkFeedback.Text = unsavedReminder;
            // The reminder colour comes from EmailAccountSettingsTabLayout so it matches the other
            // settings pages.
            TxtBlkFeedback.Foreground = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached first so that filling the combo box and the settings is not taken as an
            // edit, and so the add at the end does not stack a second subscription on repeated
            // Loaded events.
            SMTPRestoreSettings.SettingsChanged -= SMTPRestoreSettings_SettingsChanged;
            FillAccountsComboBox();
            if (initialLoad)
            {
                FillRestoreEmailSettings();
                TxtBlkFeedback.Text = "";
                // If nothing is selected yet, the General pane is selected, which also puts generalRecycleBinSettings
                // into the layout grid.
                if (LstBxSettings.SelectedItem == null) this.LstBxItmGeneral.IsSelected = true;
                SMTPRestoreSettings.ValidateSettings();
                initialLoad = false;

            }
            // Subscribed only after the fill, so only later user edits mark the pane unsaved.
            SMTPRestoreSettings.SettingsChanged += new EventHandler(SMTPRestoreSettings_SettingsChanged);
            generalRecycleBinSettings.SettingsChanged += new EventHandler(GeneralRecycleBinSettings_SettingsChanged);
            FontFamily InterUI = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            // The semibold Inter face is used for the help caption only when the main window's
            // font source is the Inter UI family path.
            if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                TxtBlkCapHelpInfo.FontFamily = InterUI;
            }
        }

        private void GeneralRecycleBinSettings_SettingsChanged(object sender, EventArgs e)
        {
            // Same as the restore handler, but it flags the General item instead.
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null) DisplayUnsavedReminder();
            LstBxItmGeneral.IsUnsaved = true;
        }


        private void ChangeHelpInfo(String elementName, bool updateDefault)
        {
            // Reads the "Help" child of the named language element; if it is not found (null), the
            // panel is left as it is.
            String text = App.FindLanguageString(LanguageXMLSection, elementName, "Help");
            if (text != null)
            {
                TxtBlkHelpInfo.Text = text.Trim();
                if (updateDefault) TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
            }
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            // UpdateHelpInfo calls this with null arguments, so it must not use sender or e.
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            // Reloads the default message from the language file, replacing any default that was
            // set through SetAsDefault.
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        private void BtnSave_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void BtnSave_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void BtnSave_LostFocus(object sender, RoutedEventArgs e)
        {

        }

      

        private void LstBxItmGeneral_Selected(object sender, RoutedEventArgs e)
        {
            // The grid holds one pane at a time. Selecting General clears feedback and disables
            // Save without checking that pane's Changed flag.
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(generalRecycleBinSettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        private void LstBxItmRestoring_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(SMTPRestoreSettings);
           
            // Changed is checked so that coming back to Restoring with pending edits brings back
            // the reminder and re-enables Save.
            if (SMTPRestoreSettings.Changed)
            {
                DisplayUnsavedReminder();
                BtnSave.IsEnabled = true;
            }
            else
            {
                BtnSave.IsEnabled = false;
                TxtBlkFeedback.Text = "";
            }
        }
         
        
         
        #region Shortcuts Methods/Events

            /// <summary>
            /// Return the user's selected tab index value, which is used in the shortcuts method
            /// </summary>
        public int GetSettingIndex()
        {
            // Returns -1 when nothing is selected; the value depends on which list items
            // InitListBoxItems added.
            return this.LstBxSettings.SelectedIndex;
        }


        /// <summary>
        /// Updates the shortcuts button text
        /// </summary>
        public void UpdateShortcutsButtonState()
        {
            // Needs both the main window and App.MWPSettings; otherwise the button text is left as
            // it is. The text says remove when a shortcut exists for the (section, setting) pair
            // and add otherwise.
            if (App.MWPMainWindow!=null && App.MWPSettings!=null)
            {
               int sectionIndex = App.MWPSettings.GetSectionIndex();
			   int settingIndex = this.GetSettingIndex();

                // Both labels are upper-cased only when found, like the Save button text.
                String buttonAddText = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonAdd", "@Text");
                if (!String.IsNullOrEmpty(buttonAddText))
                {
                    buttonAddText = buttonAddText.ToUpper();
                }
                String buttonRemoveText = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonRemove", "@Text");
                if (!String.IsNullOrEmpty(buttonRemoveText))
                {
                    buttonRemoveText = buttonRemoveText.ToUpper();
                }

                //set button text
                if (App.MWPMainWindow.ShortcutExists(sectionIndex,settingIndex))
                {
                    TxtBlcShortcutsButton.Text = buttonRemoveText;
                }
                else
                {
                    TxtBlcShortcutsButton.Text = buttonAddText;
                }
                

            }
        }

        /// <summary>
        /// Calls the method to add or remove a shortcut from the list
        /// </summary>
        private void ShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the shortcut for the current (section, setting) pair, then refreshes the
            // button text to match.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                int sectionIndex = App.MWPSettings.GetSectionIndex();
                // The setting index is taken from App.MWPSettings.MWPRecycleBinSettings, not from
                // this instance; the two match when that property refers to this control.
                int settingIndex = App.MWPSettings.MWPRecycleBinSettings.GetSettingIndex();

                if (App.MWPMainWindow.ShortcutExists(sectionIndex, settingIndex))
                {
                    App.MWPMainWindow.RemoveShortcut(sectionIndex, settingIndex);
                }
                else
                {
                    App.MWPMainWindow.AddShortcut(sectionIndex, settingIndex);
                }
                UpdateShortcutsButtonState();
            }
        }

        #endregion

        /// <summary>
        /// Loads and lists all the different UI content
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            // Depth-first walk: each child is added before its own descendants. Any exception ends
            // the walk and keeps what was collected up to then.
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.  
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    // Do processing of the child visual object. 
                    EnumVisual(childVisual);
                }
            }
            catch
            {
                // do nothing
            }
        }


        /// <summary>
        /// Updates the searchable pool of suggestions based on the current value of the ItemsSource
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            // Flattens the visual tree under LayoutRoot, then takes display text from each visual
            // by type. ComboBox and ListBox items are each added separately, and only non-empty
            // text is added. Any exception ends the scan with the suggestions gathered so far.
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);
            string SearchSuggestion = "";

            try
            {
                foreach (Visual vis in visualList)
                {
                    // These are separate if checks, not else-if, so a visual matching more than
                    // one type keeps the text from the last match.
                    if (vis is Label) SearchSuggestion = (vis as Label).Content.ToString();
                    if (vis is CheckBox) SearchSuggestion = (vis as CheckBox).Content.ToString();
                    if (vis is GroupBox) SearchSuggestion = (vis as GroupBox).Header.ToString();
                    if (vis is TextBlock) SearchSuggestion = (vis as TextBlock).Text.ToString();
                    if (vis is RadioButton) SearchSuggestion = (vis as RadioButton).Content.ToString();
                    if (vis is Button) SearchSuggestion = (vis as Button).Content.ToString();
                    if (vis is TextBox) SearchSuggestion = (vis as TextBox).Text.ToString();
                    if (vis is ComboBox)
                    {
                        if ((vis as ComboBox).Items.Count > 0)
                        {
                            for (int vs = 0; vs < (vis as ComboBox).Items.Count; vs++)
                            {
                                if ((vis as ComboBox).Items[vs] is System.Windows.Controls.ComboBoxItem)
                                {
                                    System.Windows.Controls.ComboBoxItem CBI = (System.Windows.Controls.ComboBoxItem)(vis as ComboBox).Items[vs];
                                    if (CBI != null)
                                    {
                                        SearchSuggestion = CBI.Content.ToString();
                                    }
                                }
                                else if ((vis as ComboBox).Items[vs] is string)
                                {
                                    SearchSuggestion = (vis as ComboBox).Items[vs].ToString();
                                }
                                if (!string.IsNullOrEmpty(SearchSuggestion)) SearchSuggestions.Add(SearchSuggestion);
                            }
                        }
                        // Reset after a ComboBox so its last item is not added a second time by
                        // the general add at the end of the loop.
                        SearchSuggestion = "";
                    }
                    if (vis is ListBox)
                    {
                        if (((vis as ListBox).Items.Count > 0))
                        {
                            for (int vs = 0; vs < (vis as ListBox).Items.Count; vs++)
                            {
                                if ((vis as ListBox).Items[vs] is System.Windows.Controls.ListBoxItem)
                                {
                                    System.Windows.Controls.ListBoxItem listBoxItem = (System.Windows.Controls.ListBoxItem)(vis as ListBox).Items[vs];
                                    if (listBoxItem != null)
                                    {
                                        SearchSuggestion = listBoxItem.Content.ToString();
                                    }
                                }
                                else if ((vis as ListBox).Items[vs] is string)
                                {
                                    SearchSuggestion = (vis as ListBox).Items[vs].ToString();
                                }
                                if (!string.IsNullOrEmpty(SearchSuggestion)) SearchSuggestions.Add(SearchSuggestion);
                            }
                            // Reset only when the list had items, so that the last item text is
                            // not added again below.
                            SearchSuggestion = "";
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(SearchSuggestion)) SearchSuggestions.Add(SearchSuggestion);
                }
            }
            catch
            {
                //do nothing
            }
        }



        /// <summary>
        /// Updates the sizes of the UI elements
        /// </summary>
        /// <param name="scale"></param>
        public void UpdateScale(double scale)
        {
            // Sizes come from this control's own FontSize times scale; for example FontSize 12 at
            // scale 1.25 gives 15. The scale is then passed on to both child panes.
            this.LstBxSettings.FontSize = (this.FontSize * scale);
            this.TxtBlkCapHelpInfo.FontSize = (this.FontSize * scale);
            this.TxtBlkHelpInfo.FontSize = (this.FontSize * scale);
            this.ShortcutsButton.FontSize = (this.FontSize * scale);

            SMTPRestoreSettings.UpdateScale(scale);
            generalRecycleBinSettings.UpdateScale(scale);
        }

        /// <summary>
        /// Holds -1 until CollapseHelp records a width; ExpandHelp uses 250 while nothing usable is
        /// stored.
        /// </summary>
        double storeHelpWidth = -1;

        /// <summary>
        /// Collapse the info help panel on the right hand side
        /// </summary>
        public void CollapseHelp()
        {
            // Tag "1" marks the panel as collapsed for BtnLPOpenClose_Click. The column is pinned
            // at exactly 45 by setting MinWidth, MaxWidth and Width together, and the splitter is
            // disabled so it cannot be dragged wider.
            rectLPOpenClose.Tag = "1";
            // The width is read from GrdShortcuts before shrinking, so ExpandHelp can return to
            // it.
            storeHelpWidth = GrdShortcuts.ActualWidth;
            grddefHelp.MinWidth = 45;
            grddefHelp.MaxWidth = 45;
            grddefHelp.Width = new GridLength(45);
            RecycleBinSettingsSplitterVertical.IsEnabled = false;
            TxtBlkLastAutomaticCheck.Visibility = Visibility.Hidden;

            ShortcutsButton.Visibility = Visibility.Hidden;
            TxtBlkHelpInfo.Visibility = Visibility.Hidden;
            TxtBlkCapHelpInfo.Visibility = Visibility.Hidden;

            rectLPOpenClose.Fill = this.FindResource("OpenHelp") as System.Windows.Media.Brush;
        }

        /// <summary>
        /// Expand the info help panel on the right hand side
        /// </summary>
        public void ExpandHelp()
        {
            // Tag "0" marks the panel as expanded. The column is limited to 150–350; a stored
            // width of at least 150 is restored, otherwise 250 is used. For example a stored 120
            // gives 250, 300 gives 300, and 400 is held to 350 by MaxWidth.
            rectLPOpenClose.Tag = "0";
            RecycleBinSettingsSplitterVertical.IsEnabled = true;
            ShortcutsButton.Visibility = Visibility.Visible;
            TxtBlkHelpInfo.Visibility = Visibility.Visible;
            TxtBlkCapHelpInfo.Visibility = Visibility.Visible;
            rectLPOpenClose.Fill = this.FindResource("CloseHelp") as System.Windows.Media.Brush;



            if (storeHelpWidth > 0 && storeHelpWidth >= 150)
            {
                grddefHelp.MinWidth = 150;
                grddefHelp.MaxWidth = 350;
                grddefHelp.Width = new GridLength(storeHelpWidth);
            }
            else
            {
                grddefHelp.MinWidth = 150;
                grddefHelp.MaxWidth = 350;
                grddefHelp.Width = new GridLength(250);
            }

        }

        /// <summary>
        /// Switch between the expand and collapse. Push button left hand side
        /// Checks the cell/rectangle tag value
        /// 0 = expand
        /// 1 = collapse
        /// </summary>
        private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the current state set by CollapseHelp and ExpandHelp, so "0" (expanded)
            // collapses the panel and "1" expands it. A null or other value does nothing.
            if (rectLPOpenClose.Tag != null)
            {
                string tagval = rectLPOpenClose.Tag.ToString();
                if (!string.IsNullOrEmpty(tagval))
                {
                    if (tagval == "0")
                    {
                        CollapseHelp();
                    }
                    else if (tagval == "1")
                    {
                        ExpandHelp();
                    }
                }
            }
        }

        public void UpdateLastAutomaticCheckText(string text)
        {
            // not for recycle bin
        }


        public void SetLastAutomaticCheckTextVisibility(Visibility visibility)
        {
            // not for recycle bin
        }


    }
}
