/*
 * Runs the display section of the settings tab. A list on the left picks one of five settings
 * panels (general, inbox, recycle bin, event log, warnings/popup), and the chosen panel is swapped
 * into a grid. A help pane on the right shows text that those panels send through their
 * UpdateHelpInfo events. Each panel's SettingsChanged event enables the shared Save button, shows
 * an unsaved reminder and marks that panel's list item. Save commits either the selected panel or
 * all of them, then writes the static XmlDocument to Display.xml once. The help pane can be
 * collapsed and expanded, and the shortcut button toggles a shortcut for the current item.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;

namespace MailWasherPro
{
    /// <summary>
    /// Settings tab contents relating to how mail and related items are displayed.
    /// </summary>
    public partial class DisplaySettingsLayout : UserControl
    {
        //The path to the xml settings file. The first part gets the user's local application data directory
        public static readonly string DisplayFile = MailWasherPro.App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Display.xml";

        //Only save changes to xml file once all changed, use XmlDocument for multiple edits, smaller file
        private static System.Xml.XmlDocument displaySettingsXML = null;

        /// <summary>
        /// These two panels are static, so every instance of this control shares them and
        /// subscribes to their events. DisplaySettings gives outside code read access to the
        /// general panel.
        /// </summary>
        public static GeneralDisplaySettings MWPGeneralDisplaySettings = new GeneralDisplaySettings();
        public static EventLogDisplaySettings MWPEventLogDisplaySettings = new EventLogDisplaySettings();
        public static GeneralDisplaySettings DisplaySettings
        {
            get { return MWPGeneralDisplaySettings; }
        }
        /// <summary>
        /// Static and filled only by BindToLanguageFile. Until that runs it is null, so the unsaved
        /// reminder would show no text.
        /// </summary>
        private static string unsavedReminder;
        /// <summary>
        /// Both are taken from the SaveSettingsDisplay child by AttachSaveSettingsControls and stay
        /// null until the constructor has run it.
        /// </summary>
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        private InboxDisplaySettings MWPInboxDisplaySettings = new InboxDisplaySettings();
        private RecycleBinDisplaySettings MWPRecycleBinDisplaySettings = new RecycleBinDisplaySettings();
        private PopupDisplaySettings MWPPopupSettings = new PopupDisplaySettings();
        private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings";

        /// <summary>
        /// -1 means no width has been recorded. CollapseHelp stores the help column's width here,
        /// and ExpandHelp reuses it only if it is at least 150.
        /// </summary>
        private double storeHelpWidth = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DisplaySettingsLayout"/> class.
        /// </summary>
        public DisplaySettingsLayout()
        {
            // The document is static, so it is read only by the first instance whose constructor
            // finds the file. If the file is missing it stays null, and SaveDisplaySettingsXML
            // then writes nothing.
            if (displaySettingsXML == null)
            {
                if (System.IO.File.Exists(DisplayFile))
                {
                    displaySettingsXML = MailWasherPro.App.GetDocumentFromFile(DisplayFile);
                }
            }
            // Must come before AttachSaveSettingsControls and InitListIcons, which read named
            // children that InitializeComponent creates.
            this.InitializeComponent();
            AttachSaveSettingsControls();
            InitListIcons();
            // Every panel reports help text to the same handler, so the single help TextBlock
            // shows whichever panel last raised it.
            MWPInboxDisplaySettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPRecycleBinDisplaySettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPEventLogDisplaySettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPPopupSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPGeneralDisplaySettings.UpdateHelpInfo += UpdateHelpInfo;
            // Only inbox, recycle bin and popup load their values here, and only when the main
            // window exists. The general and event log panels are not loaded by this constructor.
            if (App.MWPMainWindow != null)
            {
                MWPInboxDisplaySettings.LoadSettings();
                MWPRecycleBinDisplaySettings.LoadSettings();
                MWPPopupSettings.LoadSettings();
            }
        }

        /// <summary>
        /// Gets or sets the display settings xml document.
        /// </summary>
        /// <value>
        /// The display settings xml document.
        /// </value>
        public static System.Xml.XmlDocument DisplaySettingsXML
        {
            get { return displaySettingsXML; }
            set { displaySettingsXML = value; }
        }

        /// <summary>
        /// Skipped when there is no main window. FindResource throws if a key is missing, and the
        /// as-cast hands null to SetDefaultIconBrush if the resource is not a Brush.
        /// </summary>
        private void InitListIcons()
        {
            if (MailWasherPro.App.MWPMainWindow != null)
            {
                LstBxItmGeneral.SetDefaultIconBrush(this.FindResource("SettingsIconDark") as Brush);
                LstBxItmInbox.SetDefaultIconBrush(this.FindResource("InboxIconDark") as Brush);
                LstBxItmRecycleBin.SetDefaultIconBrush(this.FindResource("RecycleBinIconDark") as Brush);
                LstBxItmEventLog.SetDefaultIconBrush(this.FindResource("EmptyLog") as Brush);
                LstBxItmWarnings.SetDefaultIconBrush(this.FindResource("Invalid") as Brush);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user control settings panel has unsaved changes.
        /// </summary>
        public bool IsUnsaved
        {
            get
            {
                // True if any of the five list items still carries an unsaved mark set by a
                // SettingsChanged handler and not yet cleared by Save or DiscardAllChanges.
                return LstBxItmGeneral.IsUnsaved || LstBxItmInbox.IsUnsaved || LstBxItmRecycleBin.IsUnsaved || LstBxItmEventLog.IsUnsaved || LstBxItmWarnings.IsUnsaved;
            }
        }

        /// <summary>
        /// The help TextBlock's Tag holds the current default text and Text holds what is shown.
        /// Default copies Tag back to Text, Reset reloads the language default into both, and
        /// Update shows trimmed text. For example, Update with " Hint " and SetAsDefault true shows
        /// "Hint" and stores it in Tag, so a later Default restores "Hint" rather than the language
        /// default. Update with null Text changes nothing.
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

        /// <summary>
        /// Its signature fits a mouse event handler. Code calls it with nulls to restore the stored
        /// default; a null Tag gives null text.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            // Replaces any default set by an Update with SetAsDefault, so panel-specific defaults
            // are lost.
            TxtBlkHelpInfo.Tag = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        // Set up controls to deal with the saving of settings in the SaveSettings user control
        private void AttachSaveSettingsControls()
        {
            this.BtnSave = this.SaveSettingsDisplay.SaveButton;
            this.BtnSave.Click += BtnSave_Click;
            this.TxtBlkFeedback = this.SaveSettingsDisplay.Feedback;
        }

        #region BINDINGS

        public void BindToLanguageFile()
        {
            // Must run before any SettingsChanged handler fires, or the reminder text is null.
            unsavedReminder = MailWasherPro.App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedReminder");

            // A missing caption entry makes ToUpper throw here.
            TxtBlkCapHelpInfo.Text = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text").ToUpper();
            ResetHelpInfoDefault(null, null);

            // Setting the selection to null and back makes the current item's Selected handler run
            // again, which re-adds its panel and clears the feedback after the language change.
            object selectedItem = LstBxSettings.SelectedItem;
            LstBxSettings.SelectedItem = null;
            LstBxSettings.SelectedItem = selectedItem;
            
            LstBxItmInbox.Content = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "InboxDisplay", "@ListText");
            LstBxItmRecycleBin.Content = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "RecycleBinDisplay", "@ListText");
            LstBxItmEventLog.Content = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "EventLogDisplay", "@ListText");
            LstBxItmWarnings.Content = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "PopupDisplay", "@ListText");
            LstBxItmGeneral.Content = MailWasherPro.App.FindLanguageString(LanguageXMLSection, "GeneralDisplay", "@ListText");

            // Each panel binds its own text. Hidden panels are included, so they are already
            // translated when they are selected later.
            MWPInboxDisplaySettings.BindToLanguageFile();
            MWPRecycleBinDisplaySettings.BindToLanguageFile();
            MWPEventLogDisplaySettings.BindToLanguageFile();
            MWPPopupSettings.BindToLanguageFile();
            MWPGeneralDisplaySettings.BindToLanguageFile();

            SaveSettingsDisplay.BindToLanguageFile();
        }
        #endregion

        /// <summary>
        /// Handles the Initialized event of the UserControl control.
        /// </summary>
        private void UserControl_Initialized(object sender, EventArgs e)
        {
            // These handlers use BtnSave and assume AttachSaveSettingsControls has already
            // assigned it by the time a panel raises SettingsChanged.
            MWPInboxDisplaySettings.SettingsChanged += new EventHandler(MWPInboxDisplaySettings_SettingsChanged);
            MWPRecycleBinDisplaySettings.SettingsChanged += new EventHandler(MWPRecycleBinDisplaySettings_SettingsChanged);
            MWPEventLogDisplaySettings.SettingsChanged += new EventHandler(MWPEventLogDisplaySettings_SettingsChanged);
            MWPPopupSettings.SettingsChanged += new EventHandler(MWPPopupSettings_SettingsChanged);
            MWPGeneralDisplaySettings.SettingsChanged += new EventHandler(MWPGeneralDisplaySettings_SettingsChanged);
        }

        /// <summary>
        /// The five SettingsChanged handlers follow the same pattern. Note the pairing of
        /// MWPPopupSettings with the Warnings list item.
        /// </summary>
        private void MWPEventLogDisplaySettings_SettingsChanged(object sender, EventArgs e)
        {
            // Save stays enabled and the item's mark stays set until Save, DiscardAllChanges or a
            // list selection change resets them. A selection change resets only the button, not
            // the mark.
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null)
            {
                DisplayUnsavedReminder();
            }
            LstBxItmEventLog.IsUnsaved = true;
        }

        private void MWPRecycleBinDisplaySettings_SettingsChanged(object sender, EventArgs e)
        {
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null)
            {
                DisplayUnsavedReminder();
            }
            LstBxItmRecycleBin.IsUnsaved = true;
        }

        void MWPPopupSettings_SettingsChanged(object sender, EventArgs e)
        {
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null)
            {
                DisplayUnsavedReminder();
            }
            LstBxItmWarnings.IsUnsaved = true;
        }

        void MWPInboxDisplaySettings_SettingsChanged(object sender, EventArgs e)
        {
            BtnSave.IsEnabled=true;
            if (TxtBlkFeedback != null)
            {
                DisplayUnsavedReminder();
            }
            LstBxItmInbox.IsUnsaved = true;
        }

        private void MWPGeneralDisplaySettings_SettingsChanged(object sender, EventArgs e)
        {
            BtnSave.IsEnabled = true;
            if (TxtBlkFeedback != null)
            {
                DisplayUnsavedReminder();
            }
            LstBxItmGeneral.IsUnsaved = true;
        }

        /// <summary>
        /// Sets the reminder text and the colour shared with the email account settings tab.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            TxtBlkFeedback.Text = unsavedReminder;
            TxtBlkFeedback.Foreground = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        /// <summary>
        /// Saves all the settings in the display settings tab regardless of whether they have been changed.
        /// </summary>
        public void SaveAllSettings()
        {
            // Save(true) writes all five groups, whichever item is selected. Feedback is cleared
            // rather than set to the saved message shown by the button path.
            Save(true);
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        /// <summary>
        /// Clears every unsaved mark and Changed flag. Inbox and warnings reload their values from
        /// storage here, and general from the state it shows when loaded.
        /// </summary>
        public void DiscardAllChanges()
        {
            // Only groups whose list item is marked unsaved are touched, and each group's Changed
            // flag and mark are reset together.
            if (LstBxItmInbox.IsUnsaved)
            {
                MWPInboxDisplaySettings.LoadSettings();
                MWPInboxDisplaySettings.Changed = false;
                LstBxItmInbox.IsUnsaved = false;
            }
            if (LstBxItmRecycleBin.IsUnsaved)
            {
                MWPRecycleBinDisplaySettings.Changed = false;
                LstBxItmRecycleBin.IsUnsaved = false;
            }
            if (LstBxItmEventLog.IsUnsaved)
            {
                MWPEventLogDisplaySettings.Changed = false;
                LstBxItmEventLog.IsUnsaved = false;
            }
            if (LstBxItmWarnings.IsUnsaved)
            {
                MWPPopupSettings.LoadSettings();
                MWPPopupSettings.Changed = false;
                LstBxItmWarnings.IsUnsaved = false;
            }
            if (LstBxItmGeneral.IsUnsaved)
            {
                // Calls the panel's Loaded handler directly with null arguments to rerun its load
                // logic and overwrite the edited values.
                MWPGeneralDisplaySettings.UserControl_Loaded(null, null);
                MWPGeneralDisplaySettings.Changed = false;
                LstBxItmGeneral.IsUnsaved = false;
            }
            // Runs even when nothing was marked, so the save bar always ends in its idle state.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = "";
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The success message is set before Save runs. Save logs write failures instead of
            // throwing, so this text stays even if the file could not be written.
            TxtBlkFeedback.Text = MailWasherPro.App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            TxtBlkFeedback.Foreground = System.Windows.Media.Brushes.Green;
            // Passing false saves only the group whose list item is selected, because changing the
            // selection disables Save.
            Save(false);
            BtnSave.IsEnabled = false;

            // Runs the main window's inbox tab handler only when both windows exist and the
            // settings window is visible.
            if (App.MWPMainWindow != null)
            {
                if (App.MWPMainWindow.SettingsWnd != null)
                {
                    if (App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
                    {
                        App.MWPMainWindow.TabItmInbox_Selected(null, null);
                    }
                }
            }
        }

        // !!!!!If saveAll=true for each Changed flag should be set back to false appropriately in the settings groups
        private void Save(bool saveAll)
        {
            // Inbox, warnings and general are written whenever they are in scope, even if
            // unchanged; inbox columns are rebuilt only when Changed is set. Recycle bin and event
            // log are skipped unless Changed. Example: with Event Log selected and unchanged, no
            // group is written, but SaveDisplaySettingsXML still writes the file.
            if (LstBxItmInbox.IsSelected || saveAll)
            {
                if (MWPInboxDisplaySettings.Changed)
                {
                    MWPInboxDisplaySettings.UpdateInboxColumns();
                }
                MWPInboxDisplaySettings.UpdateSettingsXML();
                MWPInboxDisplaySettings.Changed = false;

                // Immediately change mark as read delay if settings changed
                if (App.MWPMainWindow != null)
                {
                    // Copies the static delay into the grid's static value, so it takes effect
                    // without a restart.
                    MailGridAndPreview.MarkAsReadDelay = InboxDisplaySettings.MarkAsReadDelay;
                }
                LstBxItmInbox.IsUnsaved = false;
            }

            if ((LstBxItmRecycleBin.IsSelected || saveAll) && MWPRecycleBinDisplaySettings.Changed == true)
            {
                MWPRecycleBinDisplaySettings.UpdateRecycleBinSettings();
                MWPRecycleBinDisplaySettings.Changed = false;
                LstBxItmRecycleBin.IsUnsaved = false;
            }

            if ((LstBxItmEventLog.IsSelected || saveAll) && MWPEventLogDisplaySettings.Changed == true)
            {
                MWPEventLogDisplaySettings.UpdateSettings();
                MWPEventLogDisplaySettings.Changed = false;
                LstBxItmEventLog.IsUnsaved = false;
            }

            if (LstBxItmWarnings.IsSelected || saveAll)
            {
                MWPPopupSettings.UpdateSettingsXML();
                MWPPopupSettings.Changed = false;
                LstBxItmWarnings.IsUnsaved = false;
            }

            if (LstBxItmGeneral.IsSelected || saveAll)
            {
                MWPGeneralDisplaySettings.UpdateSettings();
                MWPGeneralDisplaySettings.Changed = false;
                LstBxItmGeneral.IsUnsaved = false;
            } 
            // A single file write after all groups have updated, as the field comment on
            // displaySettingsXML describes.
            SaveDisplaySettingsXML();
        }

        /// <summary>
        /// Saves display settings xml document to Display.xml.
        /// </summary>
        public static void SaveDisplaySettingsXML()
        {
            // With no loaded document nothing is written, and the Display.xml file is never
            // created here.
            if (displaySettingsXML != null)
            {
                // Write errors are logged and swallowed, so callers carry on as if the save
                // worked. The two specific catches must come before the general one, which C#
                // requires.
                try
                {
                    displaySettingsXML.Save(DisplayFile);
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    App.LogInfo($"DisplaySettings: Access denied. Check file permissions or Read-only attribute ({uaEx.Message}).");
                }
                catch (IOException ioEx)
                {
                    App.LogInfo($"DisplaySettings: File is in use by another process or path is a directory ({ioEx.Message}).");
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // On first load General is selected, which fires its Selected handler and places the
            // general panel in the grid.
            if (LstBxSettings.SelectedItem == null)
            {
                LstBxItmGeneral.IsSelected = true;
            }
            // The semibold face is applied to the help caption only when the main window uses
            // exactly this font source string.
            FontFamily interSemiBold = new FontFamily(new System.Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

            if (App.MWPMainWindow != null)
            {
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlkCapHelpInfo.FontFamily = interSemiBold;
                }
            }
        }

        /// <summary>
        /// The grid holds exactly one panel at a time. Switching clears the feedback and disables
        /// Save, but the previous item's unsaved mark stays until Save(true) or DiscardAllChanges
        /// clears it.
        /// </summary>
        private void LstBxItmInbox_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPInboxDisplaySettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        private void LstBxItmWarnings_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPPopupSettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        private void LstBxItmRecycleBin_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPRecycleBinDisplaySettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        private void LstBxItmEventLog_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPEventLogDisplaySettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        private void LstBxItmGeneral_Selected(object sender, RoutedEventArgs e)
        {
            GrdLayoutSettings.Children.Clear();
            GrdLayoutSettings.Children.Add(MWPGeneralDisplaySettings);
            TxtBlkFeedback.Text = "";
            BtnSave.IsEnabled = false;
        }

        /// <summary>
        /// Returns -1 when nothing is selected. Shortcuts are keyed by this index together with the
        /// section index.
        /// </summary>
        public int GetSettingIndex()
        {
            return LstBxSettings.SelectedIndex;
        }

        public void UpdateShortcutsButtonState()
        {
            if (MailWasherPro.App.MWPMainWindow != null && MailWasherPro.App.MWPSettings != null)
            {
                // The pair of section index and item index identifies a shortcut in the main
                // window.
                int sectionIntegerId = MailWasherPro.App.MWPSettings.GetSectionIndex(); // Master section id
                int selectedItemIndex = GetSettingIndex(); // This item's index in the section

                string addShortcutText = MailWasherPro.App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonAdd", "@Text");
                // Null or empty language strings are left as they are, so the button can show
                // empty text but ToUpper never throws.
                if (!string.IsNullOrEmpty(addShortcutText)) { addShortcutText = addShortcutText.ToUpper(); };

                string removeShortcutText = MailWasherPro.App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonRemove", "@Text");
                if (!string.IsNullOrEmpty(removeShortcutText)) { removeShortcutText = removeShortcutText.ToUpper(); };

                if (MailWasherPro.App.MWPMainWindow.ShortcutExists(sectionIntegerId, selectedItemIndex))
                {
                    TxtBlcShortcutsButton.Text = removeShortcutText;
                }
                else
                {
                    TxtBlcShortcutsButton.Text = addShortcutText;
                }
            }            
        }

        private void ShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            if (MailWasherPro.App.MWPMainWindow != null && MailWasherPro.App.MWPSettings != null)
            {
                int sectionIntegerId = MailWasherPro.App.MWPSettings.GetSectionIndex(); // Master section id
                // The item index comes from the MWPDisplaySettings instance held by MWPSettings,
                // not from this control's own list.
                int selectedItemIndex = MailWasherPro.App.MWPSettings.MWPDisplaySettings.GetSettingIndex(); // This item's index

                if (MailWasherPro.App.MWPMainWindow.ShortcutExists(sectionIntegerId, selectedItemIndex))
                {
                    MailWasherPro.App.MWPMainWindow.RemoveShortcut(sectionIntegerId, selectedItemIndex);
                }
                else
                {
                    MailWasherPro.App.MWPMainWindow.AddShortcut(sectionIntegerId, selectedItemIndex);
                }
                // Refreshes the button so it reads remove after an add and add after a remove.
                UpdateShortcutsButtonState();
            }            
        }

        /// <summary>
        /// Every size derives from this control's own FontSize; for example, 12 at scale 1.5 gives
        /// 18. Each panel is scaled even when it is not in the grid.
        /// </summary>
        public void UpdateScale(double scale)
        {
            LstBxSettings.FontSize = this.FontSize * scale;
            TxtBlkCapHelpInfo.FontSize = this.FontSize * scale;
            TxtBlkHelpInfo.FontSize = this.FontSize * scale;
            ShortcutsButton.FontSize = this.FontSize * scale;
            SaveSettingsDisplay.FontSize = this.FontSize * scale;
            MWPGeneralDisplaySettings.UpdateScale(scale);
            MWPEventLogDisplaySettings.UpdateScale(scale);
            MWPInboxDisplaySettings.UpdateScale(scale);
            MWPPopupSettings.UpdateScale(scale);
            MWPRecycleBinDisplaySettings.UpdateScale(scale);
        }

        public void CollapseHelp()
        {
            // Tag "1" marks the pane as collapsed, which BtnLPOpenClose_Click reads.
            rectLPOpenClose.Tag = "1";
            // Records the width before the column is fixed to 45, so ExpandHelp can restore it.
            // Disabling the splitter stops the 45 limit from being dragged open.
            storeHelpWidth = GrdShortcuts.ActualWidth;
            grddefHelp.MinWidth = 45;
            grddefHelp.MaxWidth = 45;
            grddefHelp.Width = new GridLength(45);
            DisplaySettingsSplitterVertical.IsEnabled = false;
            TxtBlkLastAutomaticCheck.Visibility = Visibility.Collapsed;
            ShortcutsButton.Visibility = Visibility.Collapsed;
            TxtBlkHelpInfo.Visibility = Visibility.Collapsed;
            TxtBlkCapHelpInfo.Visibility = Visibility.Collapsed;
            rectLPOpenClose.Fill = this.FindResource("OpenHelp") as Brush;
        }

        public void ExpandHelp()
        {
            rectLPOpenClose.Tag = "0";
            DisplaySettingsSplitterVertical.IsEnabled = true;
            ShortcutsButton.Visibility = Visibility.Visible;
            TxtBlkHelpInfo.Visibility = Visibility.Visible;
            TxtBlkCapHelpInfo.Visibility = Visibility.Visible;
            rectLPOpenClose.Fill = this.FindResource("CloseHelp") as Brush;
            // A recorded width of at least 150 is reused; for example, 300 restores 300. An unset
            // -1 or a narrower value falls back to 250. MaxWidth 350 clamps a larger record, so
            // 400 lays out at 350.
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

        private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when Tag is "0" (expanded) or "1" (collapsed), set in markup or by a
            // previous collapse or expand. Any other value makes the click do nothing.
            if (rectLPOpenClose.Tag != null)
            {
                string stateAsText = rectLPOpenClose.Tag.ToString();
                if (!string.IsNullOrEmpty(stateAsText))
                {
                    if (stateAsText == "0")
                    {
                        CollapseHelp();
                    }
                    else
                    {
                        if (stateAsText == "1")
                        {
                            ExpandHelp();
                        }
                    }
                }
            }
        }
    }
}
