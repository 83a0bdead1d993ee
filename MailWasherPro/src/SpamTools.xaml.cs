/*
 * Hosts the spam tool settings pages and shows one at a time. Selecting a list item clears
 * GrdContent and puts that item's page into it. Six pages are static and shared by every SpamTools
 * instance, so static accessors can reach them. SpamRatings, FirstAlert and Learning belong to
 * each instance. The constructor wires all nine pages to one help-text box and four of them to
 * unsaved-change markers on their list items. IsUnsaved, SaveAllSettings and DiscardAllChanges
 * read those markers. They recompile the filter when the Learning page was saved or discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using MailWasherPro.SettingsControls.SpamTools;

/**
*@namespace MailWasherPro
*@brief This namespace implements everything MailWasherPro
*/
namespace MailWasherPro
{
    /**
    *@class SpamTools
    *@brief Shows the interface where the user can change the Spam Tool settings
    */
    public partial class SpamTools : UserControl
    {
        #region Variables

        /// <summary>
        /// Backing flags for the four visibility properties below; each setter also sets the
        /// matching element's Visibility.
        /// </summary>
        private bool importVisible, exportVisible, filterSettingsVisible, spamReportingVisible;
        /// <summary>
        /// Backing flag for IsFilterSettingsVisible, whose setter swaps GrdExtra with the normal
        /// layout through ShowExtraGrid.
        /// </summary>
        private bool isFilterSettingsVisible;

        public bool ImportVisible
        {
            get { return importVisible; }
            set
            {
                importVisible = value;
                // Collapsed rather than Hidden, so a hidden panel also gives up its layout space.
                if (value == true)
                    MWPImportFilters.Visibility = System.Windows.Visibility.Visible;
                else
                    MWPImportFilters.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        public bool ExportVisible
        {
            get { return exportVisible; }
            set
            {
                exportVisible = value;
                if (value == true)
                    MWPExportFilters.Visibility = System.Windows.Visibility.Visible;
                else
                    MWPExportFilters.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        public bool FilterSettingsVisible
        {
            get { return filterSettingsVisible; }
            set
            {
                filterSettingsVisible = value;
                if (value == true)
                    MWPFilterSettings.Visibility = System.Windows.Visibility.Visible;
                else
                    MWPFilterSettings.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        public bool SpamReportingVisible
        {
            get { return spamReportingVisible; }
            set
            {
                spamReportingVisible = value;
                if(value == true)
                    MWPSpamReportSettings.Visibility = System.Windows.Visibility.Visible;
                else
                    MWPSpamReportSettings.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Built once, when the type is first used, from App.MWPUserAppDataDirectory and the
        /// platform separator, so both paths sit in that directory.
        /// </summary>
        public static readonly String SpamToolSettingsFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + @"SpamToolSettings.xml";
        public static readonly String ProfanityFilterSettingsFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + @"ProfanityFilterSettings.xml";

        /// <summary>
        /// These static pages outlive any one SpamTools instance and are reached from elsewhere
        /// through the static properties further down.
        /// </summary>
        private static FriendAndBlackLists MWPFriendsSettings = new FriendAndBlackLists(FriendAndBlackLists.ListType.FriendsList);
        private static FriendAndBlackLists MWPBlacklistSettings = new FriendAndBlackLists(FriendAndBlackLists.ListType.Blacklist);
        private static OriginOfSpam MWPOriginOfSpam = new OriginOfSpam();
        private static Filters MWPFilters = new Filters();
        private static SpamReporting MWPSpamReporting = new SpamReporting();
        private static ProfanityFilter MWPProfanityFilter = new ProfanityFilter();
        /// <summary>
        /// These three pages are created per instance, so they are not reachable through the static
        /// accessors.
        /// </summary>
        private SpamRatings MWPSpamRatings = new SpamRatings();
        private FirstAlert MWPFirstAlert = new FirstAlert();
        private LearningSettings MWPLearningSettings = new LearningSettings();

        /// <summary>
        /// XPath-like section prefix passed to App.FindLanguageString for most texts on this
        /// control.
        /// </summary>
        private const String LanguageXMLSection = "Language/SettingsTab/SpamTools";

        #endregion


        #region initialization methods

        /**
        *@brief Constructor
        *
        */
        public SpamTools()
        {
            InitializeComponent();

            // Clearing the control's own resource dictionary makes later resource lookups fall
            // back to ancestor and application resources.
            if (App.IsHighContrastDark)
            {
                Resources.Clear();
            }

            // Every page reports help text through one handler, so hovering or acting on any page
            // updates the same help box.
            MWPFriendsSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPBlacklistSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPLearningSettings.UpdateHelpInfo += UpdateHelpInfo;
            MWPSpamRatings.UpdateHelpInfo += UpdateHelpInfo;
            MWPOriginOfSpam.UpdateHelpInfo += UpdateHelpInfo;
            MWPFilters.UpdateHelpInfo += UpdateHelpInfo;
            MWPFirstAlert.UpdateHelpInfo += UpdateHelpInfo;
            MWPSpamReporting.UpdateHelpInfo += UpdateHelpInfo;
            MWPProfanityFilter.UpdateHelpInfo += UpdateHelpInfo;

            // Only these four pages report save state. Their handlers turn the page's flag into
            // the list item's unsaved marker.
            MWPSpamRatings.SaveStateChanged += MWPSpamRatings_SaveStateChanged;
            MWPLearningSettings.SaveStateChanged += MWPLearningSettings_SaveStateChanged;
            MWPFirstAlert.SaveStateChanged += MWPFirstAlert_SaveStateChanged;
            MWPOriginOfSpam.SaveStateChanged += MWPOriginOfSpam_SaveStateChanged;
        }

        /// <summary>
        /// Gives each list item its default icon brush. Eight brushes come from resources and the
        /// profanity icon comes from an embedded PNG. Nothing happens while App.MWPMainWindow is
        /// null.
        /// </summary>
        private void InitListIcons()
        {
            if (App.MWPMainWindow is not null)
            {
                LstBxItmBlacklist.SetDefaultIconBrush(FindResource("BlackList") as Brush);
                LstBxItmFirstAlert.SetDefaultIconBrush(FindResource("FirstAlert") as Brush);
                LstBxItmFriendsList.SetDefaultIconBrush(FindResource("FriendsList") as Brush);
                LstBxItmFilters.SetDefaultIconBrush(FindResource("Filter") as Brush);
                LstBxItmLearning.SetDefaultIconBrush(FindResource("Learning") as Brush);
                LstBxItmOriginOfSpam.SetDefaultIconBrush(FindResource("DNSBL") as Brush);
                LstBxItmSpamRatings.SetDefaultIconBrush(FindResource("SpamGaugeIcon") as Brush);
                LstBxItmSpamReporting.SetDefaultIconBrush(FindResource("SpamReporting") as Brush);

                // The PNG is read through GDI+ and turned into an HBITMAP. WPF then builds a
                // BitmapSource from it, and that source backs an ImageBrush.
                var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/MWPResources/Images/profanity.png"))!.Stream;
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(stream));
                BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // The GDI+ bitmap is disposed only after CreateBitmapSourceFromHBitmap has
                // produced the BitmapSource.
                bitmap.Dispose();
                ImageBrush bitmapBrush = new ImageBrush(bitmapSource);

                LstBxItmProfanityFilter.SetDefaultIconBrush(bitmapBrush);
            }
        }

        /**
        *@brief Loads all settings of the interface (SpamTools Settings)
        *
        */
        public void LoadAppSettings() //load settings from XMLData
        {
            MWPFriendsSettings.LoadSettings();
            MWPBlacklistSettings.LoadSettings();
            MWPFilters.LoadSettings();

            // The named constant documents the boolean argument; LoadSettings on these three pages
            // takes this flag.
            const bool onlyData = true;
            MWPFirstAlert.LoadSettings(onlyData);
            MWPOriginOfSpam.LoadSettings(onlyData);
            MWPLearningSettings.LoadSettings(onlyData);
            // SpamReporting and ProfanityFilter expose LoadSettings without the flag.
            MWPSpamReporting.LoadSettings(); //always only data
            MWPProfanityFilter.LoadSettings();
        }

        /// <summary>
        /// True when any of the four tracked pages has unsaved changes. The friends list,
        /// blacklist, filters, spam reporting and profanity pages do not feed this value.
        /// </summary>
        public bool IsUnsaved
        {
            get
            {
                return LstBxItmSpamRatings.IsUnsaved
                    || LstBxItmOriginOfSpam.IsUnsaved
                    || LstBxItmLearning.IsUnsaved
                    || LstBxItmFirstAlert.IsUnsaved;
            }
        }

        /// <summary>
        /// Saves only the pages whose list item is marked unsaved. A Learning save alone triggers a
        /// filter recompile, run once at the end.
        /// </summary>
        public void SaveAllSettings()
        {
            bool filterchanged = false;

            if (LstBxItmFirstAlert.IsUnsaved)
                MWPFirstAlert.Save();

            if (LstBxItmLearning.IsUnsaved)
            {
                MWPLearningSettings.Save();
                filterchanged = true;
            }

            if (LstBxItmOriginOfSpam.IsUnsaved)
                MWPOriginOfSpam.Save();

            if (LstBxItmSpamRatings.IsUnsaved)
                MWPSpamRatings.Save();

            if (filterchanged)
            {
                App.CompileFilterAsync(true);
            }
        }

        /// <summary>
        /// Reloads each unsaved page from its settings, passing false for the flag LoadAppSettings
        /// passes as true. It then clears the unsaved marker by hand. Learning again triggers a
        /// filter recompile.
        /// </summary>
        public void DiscardAllChanges()
        {
            bool filterchanged = false;

            if (LstBxItmFirstAlert.IsUnsaved)
            {
                MWPFirstAlert.LoadSettings(false);
                LstBxItmFirstAlert.IsUnsaved = false;
            }

            if (LstBxItmLearning.IsUnsaved)
            {
                MWPLearningSettings.LoadSettings(false);
                LstBxItmLearning.IsUnsaved = false;
                filterchanged = true;
            }

            if (LstBxItmOriginOfSpam.IsUnsaved)
            {
                MWPOriginOfSpam.LoadSettings(false);
                LstBxItmOriginOfSpam.IsUnsaved = false;
            }

            if (LstBxItmSpamRatings.IsUnsaved)
            {
                MWPSpamRatings.LoadSettings();
                LstBxItmSpamRatings.IsUnsaved = false;
            }

            if (filterchanged)
                App.CompileFilterAsync(true);
        }

        /// <summary>
        /// The page raises true for a saved state, so the marker is its inverse: flag false means
        /// the item shows as unsaved.
        /// </summary>
        private void MWPOriginOfSpam_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmOriginOfSpam.IsUnsaved = !flag;
        }

        private void MWPFirstAlert_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmFirstAlert.IsUnsaved = !flag;
        }

        private void MWPLearningSettings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmLearning.IsUnsaved = !flag;
        }

        private void MWPSpamRatings_SaveStateChanged(object sender, bool flag)
        {
            LstBxItmSpamRatings.IsUnsaved = !flag;
        }

        /**
        *@brief Changes the language to the one given on the language file
        *
        */
        public void BindToLanguageFile()
        {
            // The caption is shown upper-cased; the help default message is kept in Tag so
            // DefaultHelpInfo can restore it later.
            TxtBlkCapHelpInfo.Text = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text").ToUpper();

            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();

            // Chained assignment gives seven list items the same unsaved-icon tooltip from the
            // shared SettingsTab warnings section.
            LstBxItmSpamRatings.UnsavedTooltip = LstBxItmOriginOfSpam.UnsavedTooltip =
            LstBxItmLearning.UnsavedTooltip = LstBxItmFirstAlert.UnsavedTooltip =
            LstBxItmFriendsList.UnsavedTooltip = LstBxItmBlacklist.UnsavedTooltip =
            LstBxItmFilters.UnsavedTooltip =
            App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedIconTooltip");

            LstBxItmBlacklist.Content = App.FindLanguageString(LanguageXMLSection, "FriendsAndBlacklist", "@BlacklistText");
            // The blacklist item gets its text but stays collapsed, so it is not offered in the
            // list.
            LstBxItmBlacklist.Visibility = Visibility.Collapsed;

            LstBxItmFriendsList.Content = App.FindLanguageString(LanguageXMLSection, "FriendsAndBlacklist", "@FriendsText");
            LstBxItmFilters.Content = App.FindLanguageString(LanguageXMLSection, "Filters", "@Text");
            LstBxItmOriginOfSpam.Content = App.FindLanguageString(LanguageXMLSection, "RBL", "@Text");
            LstBxItmFirstAlert.Content = App.FindLanguageString(LanguageXMLSection, "FirstAlert", "@Text");
            LstBxItmSpamRatings.Content = App.FindLanguageString(LanguageXMLSection, "SpamRatings", "@Text");
            LstBxItmLearning.Content = App.FindLanguageString(LanguageXMLSection, "Learning", "@Text");
            LstBxItmSpamReporting.Content = App.FindLanguageString(LanguageXMLSection, "SpamReporting", "@Text");
            LstBxItmProfanityFilter.Content = App.FindLanguageString(LanguageXMLSection, "Profanitylist", "@ProfanityText");

            // After the list texts are set, each page applies its own language strings.
            MWPBlacklistSettings.BindToLanguageFile();
            MWPFriendsSettings.BindToLanguageFile();
            MWPFirstAlert.BindToLanguageFile();
            MWPLearningSettings.BindToLanguageFile();
            MWPOriginOfSpam.BindToLanguageFile();
            MWPSpamRatings.BindToLanguageFile();
            MWPFilters.BindToLanguageFile();
            MWPSpamReporting.BindToLanguageFile();
            MWPProfanityFilter.BindToLanguageFile();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Names the pages for DisplaySubSetting, numbered from FriendsList = 0 up to Profanity =
        /// 8.
        /// </summary>
        public enum SubSetting
        {
            FriendsList = 0,
            Blacklist,
            Filters,
            RBL,
            FirstAlert,
            Learning,
            SpamRatings,
            SpamReporting,
            Profanity
        }

        /// <summary>
        /// Selecting a list item raises that item's Selected handler, which swaps the page into
        /// GrdContent. Values without a case do nothing.
        /// </summary>
        public void DisplaySubSetting(SubSetting sub)
        {
            switch (sub)
            {
                case SubSetting.Blacklist:
                    LstBxItmBlacklist.IsSelected = true;
                    break;
                case SubSetting.FirstAlert:
                    LstBxItmFirstAlert.IsSelected = true;
                    break;
                case SubSetting.FriendsList:
                    LstBxItmFriendsList.IsSelected = true;
                    break;
                case SubSetting.Filters:
                    LstBxItmFilters.IsSelected = true;
                    break;
                case SubSetting.Learning:
                    LstBxItmLearning.IsSelected = true;
                    break;
                case SubSetting.RBL:
                    LstBxItmOriginOfSpam.IsSelected = true;
                    break;
                case SubSetting.SpamRatings:
                    LstBxItmSpamRatings.IsSelected = true;
                    break;
                case SubSetting.SpamReporting:
                    LstBxItmSpamReporting.IsSelected = true;
                    break;
                case SubSetting.Profanity:
                    LstBxItmProfanityFilter.IsSelected = true;
                    break;
                default:
                    break;
            }
        }

        /**
        *@brief Whitelist settings page
        *
        */
        public static FriendAndBlackLists FriendsListSettings
        {
            get { return MWPFriendsSettings; }
        }

        /**
        *@brief Blacklist settings page
        *
        */
        public static FriendAndBlackLists BlacklistSettings
        {
            get { return MWPBlacklistSettings; }
        }

        /**
                *@brief Filter settings page
                *
                */
        public static Filters FilterSettings
        {
            get { return MWPFilters; }
        }

        /**
        *@brief DNSBL settings page
        *
        */
        public static OriginOfSpam RBLSettings
        {
            get { return MWPOriginOfSpam; }
        }

        public static SpamReporting SpamReportingSettings
        {
            get { return MWPSpamReporting; }
        }

        public static ProfanityFilter ProfanityFilterSettings
        {
            get { return MWPProfanityFilter; }
        }
        #endregion

        #region help info

        /**
            * @brief updates the help info box
            *
            * @param args [in] the info message that shall be shown or an action to perform (eg.: reset)
            *
            * @returns [none]
            */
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
                        if (args.SetAsDefault == true)
                            TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
                    }
                    break;
                default:
                    break;
            }
        }

        /**
        * @brief sets the info box to default
        *
        * @param sender 	[in] the sender object of the event
        * @param e 		[in] further arguments of the event
        *
        * @returns [none]
        */

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        /**
        * @brief resets the default info of the info box
        *
        * @param sender 	[in] the sender object of the event
        * @param e 		[in] further arguments of the event
        *
        * @returns [none]
        */
        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        #endregion

        /// <summary>
        /// Called when the user control is initialized
        /// Sets initial selection to Spam Tools
        /// </summary>
        private void UserControl_Initialized(object sender, EventArgs e)
        {
            if (App.MWPMainWindow is not null)
            {
                // Sometimes every item of the list is unselected.
                if (LstBxTools.SelectedItem is null) LstBxItmFriendsList.IsSelected = true;
            }
        }

        /// <summary>
        /// If we should display the selection or not
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }
        #region List selection
        /// <summary>
        /// SpamRatings selection event
        /// </summary>
        private void LstBxItmSpamRatings_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPSpamRatings);
        }

        /// <summary>
        /// Learning selection event
        /// </summary>
        private void LstBxItmLearning_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPLearningSettings);
        }

        /// <summary>
        /// FirstAlert selection event
        /// </summary>
        private void LstBxItmFirstAlert_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPFirstAlert);
        }

        /// <summary>
        /// OriginOfSpam selection event
        /// </summary>
        private void LstBxItmOriginOfSpam_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPOriginOfSpam);
        }

        /// <summary>
        /// Blacklist selection event
        /// </summary>
        private void LstBxItmBlacklist_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPBlacklistSettings);
        }

        /// <summary>
        /// FriendsList selection event
        /// </summary>
        private void LstBxItmFriendsList_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPFriendsSettings);
        }

        /// <summary>
        /// Filters selection event
        /// </summary>
        private void LstBxItmFilters_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPFilters);
        }

        /// <summary>
        /// Control initialization
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var fontSemiBold = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

            if (App.MWPMainWindow is not null)
            {
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlkCapHelpInfo.FontFamily = fontSemiBold;
                }
            }
        }

        private void LstBxItmSpamReporting_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPSpamReporting);
        }

        private void LstBxItmProfanityFilter_Selected(object sender, RoutedEventArgs e)
        {
            GrdContent.Children.Clear();
            GrdContent.Children.Add(MWPProfanityFilter);
        }
        #endregion

        /// <summary>
        /// Returns the list box's selected index, or -1 when nothing is selected. The shortcut
        /// methods pair it with the settings section index.
        /// </summary>
        public int GetSettingIndex()
        {
            return LstBxTools.SelectedIndex;
        }

        /**
        * @brief Updates the text or icon on the shortcuts button according to whether this setting has a shortcut already or not.
        *
        * @param none
        *
        * @returns none
        */
        public void UpdateShortcutsButtonState()
        {
            if (App.MWPMainWindow is not null && App.MWPSettings is not null)
            {
                int currentSection = App.MWPSettings.GetSectionIndex();
                int currentSetting = GetSettingIndex();

                string text_title_add = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonAdd", "@Text");
                text_title_add = (string.IsNullOrEmpty(text_title_add)) ? text_title_add : text_title_add.ToUpper();
                string text_title_remove = App.FindLanguageString("Language/SettingsSep", "ShortcutsButtonRemove", "@Text");
                text_title_remove = (string.IsNullOrEmpty(text_title_remove)) ? text_title_remove : text_title_remove.ToUpper();

                if (App.MWPMainWindow.ShortcutExists(currentSection, currentSetting))
                {
                    TxtBlcShortcutsButton.Text = text_title_remove;
                }
                else
                {
                    TxtBlcShortcutsButton.Text = text_title_add;
                }
            }
        }

        /**
            * @brief Action to perform when the user clicks the shortcuts button
            *
            * @param sender [in] data of the event from the invoking control
            * @param e [in] additional info from the invoking control
            *
            * @returns none
            */
        private void ShortcutsButton_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow is not null && App.MWPSettings is not null)
            {
                int currentSection = App.MWPSettings.GetSectionIndex();
                int currentSetting = App.MWPSettings.MWPSpamTools.GetSettingIndex();

                if (App.MWPMainWindow.ShortcutExists(currentSection, currentSetting))
                {
                    App.MWPMainWindow.RemoveShortcut(currentSection, currentSetting);
                }
                else
                {
                    App.MWPMainWindow.AddShortcut(currentSection, currentSetting);
                }

                UpdateShortcutsButtonState();
            }
        }

        /**
            * @brief Import filters from the XML file after its loaded or dragged in
            *
            * @param none
            *
            * @returns none
            */
        public void ImportFilters(String xml)
        {
            if (string.IsNullOrEmpty(xml) == false)
            {
                MWPFilters.ImportFilters(xml);
            }
        }

        /**
            * @brief Updates scaling factor for all UI elements in the control group
            *
            * @param none
            *
            * @returns none
            */
        public void UpdateScale(double scale)
        {
            LstBxTools.FontSize = this.FontSize * scale;
            TxtBlkCapHelpInfo.FontSize = this.FontSize * scale;
            TxtBlkHelpInfo.FontSize = this.FontSize * scale;
            ShortcutsButton.FontSize = this.FontSize * scale;

            // Each page then scales its own elements with the same factor.
            MWPFirstAlert.UpdateScale(scale);
            MWPFriendsSettings.UpdateScale(scale);
            MWPBlacklistSettings.UpdateScale(scale);
            MWPLearningSettings.UpdateScale(scale);
            MWPOriginOfSpam.UpdateScale(scale);
            MWPProfanityFilter.UpdateScale(scale);
            MWPFilters.UpdateScale(scale);
            MWPSpamReporting.UpdateScale(scale);
            MWPSpamRatings.UpdateScale(scale);
        }

        public bool IsFilterSettingsVisible
        {
            get { return isFilterSettingsVisible; }
            set
            {
                isFilterSettingsVisible = value;
                ShowExtraGrid(isFilterSettingsVisible);
            }
        }

        /// <summary>
        /// Shows either the extra grid alone or the normal layout of content border, shortcuts
        /// panel and splitter, never both at once.
        /// </summary>
        public void ShowExtraGrid(bool show)
        {
            if (show)
            {
                GrdExtra.Visibility = Visibility.Visible;
                brdContent.Visibility = Visibility.Collapsed;
                GrdShortcuts.Visibility = Visibility.Collapsed;
                SpamToolsSettingsSplitterVertical.Visibility = Visibility.Collapsed;
            }
            else
            {
                GrdExtra.Visibility = Visibility.Collapsed;
                brdContent.Visibility = Visibility.Visible;
                GrdShortcuts.Visibility = Visibility.Visible;
                SpamToolsSettingsSplitterVertical.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Help panel width saved by CollapseHelp. The initial -1 makes ExpandHelp fall back to 250
        /// when nothing was saved.
        /// </summary>
        private double storeHelpWidth = -1;
        /// <summary>
        /// Tag "1" marks the panel collapsed for BtnLPOpenClose_Click. The current width is saved
        /// before the column is pinned to 45 pixels, the splitter is disabled and the panel texts
        /// are hidden.
        /// </summary>
        public void CollapseHelp()
        {
            // collapse help panel
            rectLPOpenClose.Tag = "1";
            storeHelpWidth = GrdShortcuts.ActualWidth;

            grddefHelp.MinWidth = 45;
            grddefHelp.MaxWidth = 45;
            grddefHelp.Width = new GridLength(45);

            SpamToolsSettingsSplitterVertical.IsEnabled = false;

            TxtBlkLastAutomaticCheck.Visibility = Visibility.Collapsed;
            ShortcutsButton.Visibility = Visibility.Collapsed;
            TxtBlkHelpInfo.Visibility = Visibility.Collapsed;
            TxtBlkCapHelpInfo.Visibility = Visibility.Collapsed;

            rectLPOpenClose.Fill = FindResource("OpenHelp") as Brush;
        }

        /// <summary>
        /// Sets Tag "0" and shows the help texts again. It restores the saved width when that width
        /// is at least 150, else uses 250. Collapsing at 200 restores 200, and collapsing at 120
        /// gives 250. The column is limited to 150 through 350.
        /// </summary>
        public void ExpandHelp()
        {
            rectLPOpenClose.Tag = "0";
            // expand help panel
            SpamToolsSettingsSplitterVertical.IsEnabled = false;

            ShortcutsButton.Visibility = Visibility.Visible;
            TxtBlkHelpInfo.Visibility = Visibility.Visible;
            TxtBlkCapHelpInfo.Visibility = Visibility.Visible;

            rectLPOpenClose.Fill = FindResource("CloseHelp") as Brush;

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
        /// Reads the tag once into a local. After CollapseHelp sets the tag to "1", the second
        /// check still sees "0", so one click never collapses and re-expands. Missing or empty tags
        /// do nothing.
        /// </summary>
        private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
        {
            if (rectLPOpenClose.Tag is not null)
            {
                String tag = rectLPOpenClose.Tag.ToString();

                if (string.IsNullOrEmpty(tag) == false)
                {
                    if (tag == "0")
                    {
                        CollapseHelp();
                    }

                    if (tag == "1")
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

        public void UpdatePFList()
        {
            MWPProfanityFilter.UpdateProfanityList();
        }

        /// <summary>
        /// Queues the category refresh on the application dispatcher at Background priority and
        /// returns at once. The update runs on the UI thread after higher-priority work such as
        /// layout and rendering.
        /// </summary>
        public void UpdateFriendsListCategories()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SpamTools.FriendsListSettings.UpdateCategories();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
