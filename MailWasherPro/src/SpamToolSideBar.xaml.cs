/*
 * Drives a WPF sidebar that shows how each spam tool scored the email row currently selected, and
 * which friends list, blacklist and filter entries that row matched. A caller hands in a row
 * through LoadEmailDataRow, which keeps it in loadedRow and fills only the tab that is showing;
 * selecting the other tab fills that view from the same stored row. The display mode (hidden,
 * compact button column, or expanded tabs) is held in control visibilities and mirrored on a
 * three-state toggle, and ClassificationInfoState raises a changing and a changed event around
 * each switch. Preview "go to settings" clicks and the nested EmailClassificationInfo's requests
 * are passed outward as DisplaySpamToolEvent, carrying the SubSetting to open. BindToLanguageFile
 * should run before rows are loaded, because it supplies the default DNSBL tooltip and the RBL
 * text template.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamToolSideBar.xaml
    /// </summary>
    public partial class SpamToolSideBar : UserControl
    {
        #region variables
        /// <summary>
        /// Static, so it is shared by every sidebar instance: it holds the learning button's width
        /// from the first nonzero size seen, and stays 0 until then.
        /// </summary>
        private static int sidebarWidth = 0;
        /// <summary>
        /// One mirror transform shared by all instances; it is frozen in the constructor so that
        /// sharing it cannot lead to a change in one place moving every tab.
        /// </summary>
        private static ScaleTransform sidebarTabFlipHorz = new ScaleTransform(-1,1);
        /// <summary>
        /// Lets UserControl_Loaded run ClearInfo only on the first Loaded, because Loaded can fire
        /// again each time the control re-enters the visual tree.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Static switch read by all four list-event handlers; while it is false, friends and
        /// blacklist change or purge notifications leave every instance's preview as it is.
        /// </summary>
        private static bool allowListRefresh = true;
        private SidebarTabPosition currentTabPosition = SidebarTabPosition.Right;
        /// <summary>
        /// The row last given to LoadEmailDataRow, or null after ClearInfo; the add buttons and the
        /// tab Selected handlers read it.
        /// </summary>
        private EmailDataSet.EmailTableRow loadedRow = null;
        /// <summary>
        /// Negative margins push the toggle tab out past the sidebar edge, by 23 units for the
        /// normal style and 19 for the mini style.
        /// </summary>
        private const double tabMargin = -23.0;
        private const double tabMarginMini = -19.0;
        private bool usingMiniTab = false;
        /// <summary>
        /// Filled by BindToLanguageFile; ClearInfo and LoadEmailDataRow fall back to it when there
        /// is no RBL hit to describe.
        /// </summary>
        private String defaultDNSBLTooltip;
        /// <summary>
        /// Localized text with [$IP] and [$Server] placeholders; while it is still null,
        /// ParseRBLInfo returns null and the default tooltip is used.
        /// </summary>
        private String rblTextTemplate;
        #endregion
        #region events
        /// <summary>
        /// Carries the settings page to open when a sidebar link or the nested classification
        /// control asks for it.
        /// </summary>
        public class DisplaySpamToolEventArgs : System.EventArgs
        {
            private SpamTools.SubSetting sub;
            public DisplaySpamToolEventArgs(SpamTools.SubSetting sub)
                : base()
            {
                this.sub = sub;
            }
            public SpamTools.SubSetting Sub
            {
                get { return sub; }
            }
        }
        public delegate void DisplaySpamToolDelegate(object sender, SpamToolSideBar.DisplaySpamToolEventArgs args);
        public event DisplaySpamToolDelegate DisplaySpamToolEvent;
        #endregion

        public enum SidebarTabPosition : int { Left, Right }

        public SpamToolSideBar()
        {
            this.InitializeComponent();
            InitSidebarIcons();
            // The static transform is created once per process but this line runs for every new
            // instance, so CanFreeze is checked before calling Freeze.
            if (sidebarTabFlipHorz.CanFreeze)
                sidebarTabFlipHorz.Freeze();
            
            FBLPreviewFriends.SetListType(FriendAndBlackLists.ListType.FriendsList);
            FBLPreviewBlacklist.SetListType(FriendAndBlackLists.ListType.Blacklist);

            // Requests raised by the nested classification control are funnelled through this
            // control's own events, so the host only needs to subscribe here.
            ECI.DisplaySpamToolEvent += new SpamToolSideBar.DisplaySpamToolDelegate(ECI_DisplaySpamToolEvent);
            ECI.ExpandedStateChanged += new MWPEventDelegates.BooleanEventDelegate(ECI_ExpandedStateChanged);
            ECI.ShowSidebarRequest += new MWPEventDelegates.NoArgEventDelegate(ECI_ShowSidebarRequest);
            FBLPreviewFriends.TxtBlkGoToSettings.MouseLeftButtonDown += new MouseButtonEventHandler(GoToFriends_MouseLeftButtonDown);
            FBLPreviewFriends.BtnAdd.Click += new RoutedEventHandler(AddFriend_Click);
            FBLPreviewBlacklist.TxtBlkGoToSettings.MouseLeftButtonDown += new MouseButtonEventHandler(GoToBlacklist_MouseLeftButtonDown);
            FBLPreviewBlacklist.BtnAdd.Click += new RoutedEventHandler(AddBlacklist_Click);
            MWPFiltersPreview.TxtBlkGoToSettings.MouseLeftButtonDown += new MouseButtonEventHandler(GoToFilters_MouseLeftButtonDown);

            // subscribe to changed-list events so we can refresh the preview when lists are edited elsewhere
            SpamTools.FriendsListSettings.FBLChanged += new FBLEventDelegate(FriendsListSettings_FBLChanged);
            // These handlers attach to static SpamTools settings objects, so each constructed
            // sidebar receives their notifications from then on.
            SpamTools.FriendsListSettings.FBLPurged += new MWPEventDelegates.NoArgEventDelegate(FriendsListSettings_FBLPurged);
            SpamTools.BlacklistSettings.FBLChanged += new FBLEventDelegate(BlacklistSettings_FBLChanged);
            SpamTools.BlacklistSettings.FBLPurged += new MWPEventDelegates.NoArgEventDelegate(BlacklistSettings_FBLPurged);
        }

        /// <summary>
        /// Write-only and static: one assignment affects every sidebar instance.
        /// </summary>
        public static bool AllowListRefresh
        {
            set { allowListRefresh = value; }
        }

        void BlacklistSettings_FBLPurged(object sender)
        {
            if (allowListRefresh)
                FBLPreviewBlacklist.RefreshList();
        }

        void FriendsListSettings_FBLPurged(object sender)
        {
            if (allowListRefresh)
                FBLPreviewFriends.RefreshList();
        }

        void BlacklistSettings_FBLChanged(FBLEventArgs args)
        {
            if (allowListRefresh)
                FBLPreviewBlacklist.RefreshList();
        }

        void FriendsListSettings_FBLChanged(FBLEventArgs args)
        {
            if (allowListRefresh)
                FBLPreviewFriends.RefreshList();
        }

        /// <summary>
        /// Adds the loaded row's sender to the blacklist; nothing happens when no row is loaded or
        /// when ExtractSenderEmail yields null or an empty string.
        /// </summary>
        private void AddBlacklist_Click(object sender, RoutedEventArgs e)
        {
            if (loadedRow != null)
            {
                string senderEmail = EmailDataSet.ExtractSenderEmail(loadedRow.From);
                if (!string.IsNullOrEmpty(senderEmail))
                    SpamTools.BlacklistSettings.AddEmail(senderEmail);
            }
        }

        /// <summary>
        /// Same as AddBlacklist_Click but for the friends list, using the same sender extraction
        /// and the same empty checks.
        /// </summary>
        private void AddFriend_Click(object sender, RoutedEventArgs e)
        {
            if (loadedRow != null)
            {
                string senderEmail = EmailDataSet.ExtractSenderEmail(loadedRow.From);
                if (!string.IsNullOrEmpty(senderEmail))
                    SpamTools.FriendsListSettings.AddEmail(senderEmail);
            }
        }

        /// <summary>
        /// Outer edge of the tab in whole units: the sidebar width plus the toggle width, rounded,
        /// so 180.4 + 23.3 = 203.7 gives 204.
        /// </summary>
        public int GetTabEdge()
        {
            return (int)Math.Round(this.ActualWidth + ChkBxSidebarToggle.ActualWidth);
        }

        /// <summary>
        /// Moving the tab to the Left mirrors both the toggle and the outer border horizontally and
        /// pins the toggle to the right edge; Right undoes both.
        /// </summary>
        public SidebarTabPosition TabPosition
        {
            get { return currentTabPosition; }
            set
            {
                // The field starts at Right, so assigning the current value does nothing, not even
                // a margin update.
                if (value != currentTabPosition)
                {
                    currentTabPosition = value;
                    switch (value)
                    {
                        case SidebarTabPosition.Left:
                            ChkBxSidebarToggle.HorizontalAlignment = HorizontalAlignment.Right;
                            ChkBxSidebarToggle.RenderTransform = sidebarTabFlipHorz;
                            BdrOuterBorder.RenderTransform = sidebarTabFlipHorz;
                            break;
                        case SidebarTabPosition.Right:
                            ChkBxSidebarToggle.HorizontalAlignment = HorizontalAlignment.Left;
                            ChkBxSidebarToggle.RenderTransform = null;
                            BdrOuterBorder.RenderTransform = null;
                            break;
                    }
                    // The margin must be recomputed after a side change because the negative
                    // offset goes on the left edge for Right and on the right edge for Left.
                    UpdateTabMargin();
                }
            }
        }

        /// <summary>
        /// Picks the offset from usingMiniTab and applies it to the side the tab sits on; both
        /// TabPosition and UseMiniTab call this after changing their field.
        /// </summary>
        private void UpdateTabMargin()
        {
            if (currentTabPosition == SidebarTabPosition.Left)
                ChkBxSidebarToggle.Margin = new Thickness(0.0, 0.0, usingMiniTab ? tabMarginMini : tabMargin, 0.0);
            else
                ChkBxSidebarToggle.Margin = new Thickness(usingMiniTab ? tabMarginMini : tabMargin, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Swaps the toggle style by resource key and then reapplies the margin, since the mini tab
        /// uses a smaller offset; FindResource throws if a key cannot be found.
        /// </summary>
        public bool UseMiniTab
        {
            set
            {
                if (value != usingMiniTab)
                {
                    usingMiniTab = value;
                    if (value)
                        ChkBxSidebarToggle.Style = FindResource("CheckBoxSideBarTabMini") as Style;
                    else
                        ChkBxSidebarToggle.Style = FindResource("CheckBoxSideBarTab") as Style;
                    UpdateTabMargin();
                }
            }
        }

        /// <summary>
        /// The classification control's show request always lands in the compact Sidebar mode,
        /// which the state setter turns into Expanded when the Lists tab is selected.
        /// </summary>
        void ECI_ShowSidebarRequest(object sender)
        {
            this.ClassificationInfoState = InfoState.Sidebar;
        }

        public enum Section : int { Lists, Evaluation };
        public delegate void SectionChangedDelegate(object sender, Section newSection);
        public event SectionChangedDelegate SidebarSectionChanged;

        /// <summary>
        /// The getter reports Evaluation whenever the Lists tab is not selected, so a state with
        /// neither tab selected also reads as Evaluation.
        /// </summary>
        public Section SelectedSection
        {
            get
            {
                if (TabItmLists.IsSelected)
                    return Section.Lists;
                else
                    return Section.Evaluation;
            }
            set
            {
                switch (value)
                {
                    case Section.Lists:
                        this.TabItmLists.IsSelected = true;
                        break;
                    case Section.Evaluation:
                        this.TabItmEvaluation.IsSelected = true;
                        break;
                } 
            }
        }

        /// <summary>
        /// Returns 0 until BtnContentLearning_SizeChanged has stored a nonzero width.
        /// </summary>
        public static int SidebarWidth
        {
            get { return sidebarWidth; }
        }
        /// <summary>
        /// Re-raises the nested control's request with the original sender, so listeners see which
        /// control started it.
        /// </summary>
        private void ECI_DisplaySpamToolEvent(object sender, SpamToolSideBar.DisplaySpamToolEventArgs args)
        {
            if (DisplaySpamToolEvent != null)
                DisplaySpamToolEvent(sender, args);
        }

        /// <summary>
        /// Loads every caption and tooltip from the language file and keeps two strings for later
        /// use: the default DNSBL tooltip and the RBL template that ParseRBLInfo fills in.
        /// </summary>
        public void BindToLanguageFile()
        {
            string location = "Language/InboxTab/EmailClassificationInfo";
            this.TxtBlkEvalHeader.Text = App.FindLanguageString(location, "@Header");
            this.BtnSideBarFriends.ToolTip = App.FindLanguageString(location, "FriendsList/Icon", "ToolTip");
            this.BtnSideBarBlacklist.ToolTip = App.FindLanguageString(location, "Blacklist/Icon", "ToolTip");
            this.BtnSideBarLearning.ToolTip = App.FindLanguageString(location, "Learning/Icon", "ToolTip");
            // Chained assignment: the tooltip is shown now and also kept for ClearInfo and for
            // rows with no usable RBL hit.
            this.BtnSideBarDNSBL.ToolTip = defaultDNSBLTooltip = App.FindLanguageString(location, "RBL/Icon", "ToolTip");
            this.BtnSideBarFilters.ToolTip = App.FindLanguageString(location, "Filters/Icon", "ToolTip");
            this.BtnSideBarFirstAlert.ToolTip = App.FindLanguageString(location, "FirstAlert/Icon", "ToolTip");
            this.rblTextTemplate = App.FindLanguageString(location, "RBL", "DisplayText");
            LblHeaderText.Content = App.FindLanguageString("Language/InboxTab/Sidebar/@Text");

            location = "Language/InboxTab/Sidebar/ListsView";
            this.TxtBlkListsHeader.Text = App.FindLanguageString(location, "@Header");
            this.FBLPreviewFriends.HeaderText = App.FindLanguageString(location, "FriendsList", "@Header");
            this.FBLPreviewFriends.SettingsText = App.FindLanguageString(location, "FriendsList/EditSettingsButton", "@Text");
            this.FBLPreviewFriends.AddButtonText = App.FindLanguageString(location, "FriendsList/AddButton", "@Text");
            this.FBLPreviewBlacklist.HeaderText = App.FindLanguageString(location, "Blacklist", "@Header");
            this.FBLPreviewBlacklist.SettingsText = App.FindLanguageString(location, "Blacklist/EditSettingsButton", "@Text");
            this.FBLPreviewBlacklist.AddButtonText = App.FindLanguageString(location, "Blacklist/AddButton", "@Text");
            this.MWPFiltersPreview.HeaderText = App.FindLanguageString(location, "Filters", "@Header");
            this.MWPFiltersPreview.SettingsText = App.FindLanguageString(location, "Filters/EditSettingsButton", "@Text");
            // The nested classification control loads its own strings after this control's strings
            // are set.
            ECI.BindToLanguageFile();
        }

        public EmailClassificationInfo ECIInstance{
            get { return ECI; }
        }

        public CheckBox SidebarToggleControl
        {
            get { return this.ChkBxSidebarToggle; }
        }

        /// <summary>
        /// Mirrors the nested control's expanded flag onto the toggle, with null meaning expanded
        /// and true meaning the button column; setting IsChecked from code does not raise Click, so
        /// this does not re-enter ClassificationInfoState.
        /// </summary>
        void ECI_ExpandedStateChanged(object sender, bool flag)
        {
            if (flag)
                this.ChkBxSidebarToggle.IsChecked = null;
            else
                this.ChkBxSidebarToggle.IsChecked = true;
        }

        /// <summary>
        /// Hidden collapses everything, Sidebar shows only the compact button column, and Expanded
        /// shows the header and tab content.
        /// </summary>
        public enum InfoState : int { Hidden, Sidebar, Expanded }
        /// <summary>
        /// The getter reads state back from visibilities in priority order: visible tab content
        /// means Expanded, then a visible button column means Sidebar, and anything else means
        /// Hidden.
        /// </summary>
        public InfoState ClassificationInfoState
        {
            get 
            {
                if (this.TabCtrlContent.Visibility == Visibility.Visible)
                    return InfoState.Expanded;
                else if (this.StkPnlSideBarButtons.Visibility == Visibility.Visible)
                    return InfoState.Sidebar;
                else
                    return InfoState.Hidden;
            }
            set
            {
                // SidebarStateChanging fires before any visibility changes and SidebarStateChanged
                // after all of them, so listeners can compare layout before and after.
                if (SidebarStateChanging != null)
                    SidebarStateChanging(this);
                if (value == InfoState.Hidden)
                {
                    // One chained assignment collapses the button column, the classification
                    // control, the tab content and the header together.
                    this.StkPnlSideBarButtons.Visibility = this.ECI.Visibility = this.TabCtrlContent.Visibility = this.StkPnlHeaderPanel.Visibility = Visibility.Collapsed;
                    this.ChkBxSidebarToggle.IsChecked = false;
                }
                else
                {
                    this.ECI.Visibility = System.Windows.Visibility.Visible;
                    // A Sidebar request while the Lists tab is selected still opens the expanded
                    // view; the compact button column is used only when the Evaluation tab is the
                    // selected one.
                    if (value == InfoState.Expanded || (value == InfoState.Sidebar && !TabItmEvaluation.IsSelected))
                    {
                        this.StkPnlHeaderPanel.Visibility = this.TabCtrlContent.Visibility = Visibility.Visible;
                        this.ECI.IsExpanded = true;
                        // Null is the toggle's expanded state, so the tab keeps matching the
                        // layout that was just chosen.
                        this.ChkBxSidebarToggle.IsChecked = null;
                        this.StkPnlSideBarButtons.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.StkPnlHeaderPanel.Visibility = this.TabCtrlContent.Visibility = Visibility.Collapsed;
                        this.ECI.IsExpanded = false;
                        this.ChkBxSidebarToggle.IsChecked = true;
                        this.StkPnlSideBarButtons.Visibility = Visibility.Visible;
                    }
                }
                if (SidebarStateChanged != null)
                    SidebarStateChanged(this);
            }
        }
        public event MWPEventDelegates.NoArgEventDelegate SidebarStateChanging;
        public event MWPEventDelegates.NoArgEventDelegate SidebarStateChanged;
        

        /// <summary>
        /// Resets every rating button, the total and all previews to their empty state and forgets
        /// the loaded row, so the add buttons do nothing until a new row is loaded.
        /// </summary>
        public void ClearInfo()
        {
            BtnContentBlacklist.ClearRatingValue();
            BtnContentDNSBL.ClearRatingValue();
            BtnContentFilters.ClearRatingValue();
            BtnContentFirstAlert.ClearRatingValue();
            BtnContentFriends.ClearRatingValue();
            BtnContentLearning.ClearRatingValue();
            // Restores the default tooltip, replacing any RBL description left from the previous
            // row.
            BtnSideBarDNSBL.ToolTip = defaultDNSBLTooltip;

            TxtBlkTotalValue.Text = null;
            ECI.ClearInfo();
            FBLPreviewBlacklist.ResetList();
            FBLPreviewFriends.ResetList();
            MWPFiltersPreview.ResetList();

            loadedRow = null;
        }

        private void ChkBxSidebarToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's three states come from the CheckBox style. Null opens the expanded
            // view, true shows the compact button column, and only false hides the sidebar.
            bool? toggleState = (sender as CheckBox).IsChecked; 
            if (toggleState == null)
            {
                this.ClassificationInfoState = InfoState.Expanded;
                this.LayoutRoot.Margin = new Thickness(0.0, 0, 0, 0);
            }
            else if (toggleState.Value)
            {
                this.ClassificationInfoState = InfoState.Sidebar;
                this.LayoutRoot.Margin = new Thickness(0.0, 0, 0, 0);
            }
            else
            {
                this.ClassificationInfoState = InfoState.Hidden;
                this.LayoutRoot.Margin = new Thickness(0.0, 0, 0, 0); 
            }
        }
        /// <summary>
        /// Raises the event only when someone has subscribed, with this control as the sender.
        /// </summary>
        private void TriggerDisplaySpamToolEvent(SpamTools.SubSetting sub)
        {
            if (DisplaySpamToolEvent != null)
                this.DisplaySpamToolEvent(this, new DisplaySpamToolEventArgs(sub));
        }

        /// <summary>
        /// Marking the mouse event handled keeps the click from bubbling further once the settings
        /// request has been raised.
        /// </summary>
        private void GoToFilters_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.Filters);
            e.Handled = true;
        }

        private void GoToBlacklist_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.Blacklist);
            e.Handled = true;
        }

        private void GoToFriends_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.FriendsList);
            e.Handled = true;
        }

        private void InitSidebarIcons()
        {
        }


        private void BtnSideBarLearning_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoLearning);
        }

        private void BtnSideBarFriends_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoFriendsList);
        }

        private void BtnSideBarBlacklist_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoBlacklist);
        }

        private void BtnSideBarFilters_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoFilters);
        }

        private void BtnSideBarDNSBL_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoDNSBL);
        }

        private void BtnSideBarFirstAlert_Click(object sender, RoutedEventArgs e)
        {
            ExpandEvaluation(ECI.SpamToolInfoFirstAlert);
        }

        /// <summary>
        /// Switches to the expanded layout first and then selects the Evaluation tab; the
        /// Sidebar-to-Expanded rule in ClassificationInfoState therefore does not matter here,
        /// since Expanded is requested directly.
        /// </summary>
        private void ExpandEvaluation(SpamToolInfo toExpand)
        {
            ClassificationInfoState = InfoState.Expanded;
            TabItmEvaluation.IsSelected = true;
        }

        /// <summary>
        /// Each of these write-only flags collapses its button when false, so the button column
        /// closes up instead of leaving a gap.
        /// </summary>
        public bool BayesianEnabled
        {
            set
            {
                BtnSideBarLearning.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        public bool FriendsListEnabled
        {
            set
            {
                BtnSideBarFriends.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        public bool BlacklistEnabled
        {
            set
            {
                BtnSideBarBlacklist.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        public bool DNSBLEnabled
        {
            set
            {
                BtnSideBarDNSBL.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        public bool FirstAlertEnabled
        {
            set
            {
                BtnSideBarFirstAlert.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        public bool FiltersEnabled
        {
            set
            {
                BtnSideBarFilters.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        #region row data
        /// <summary>
        /// The four flags below are read from current settings on every Loaded; the blacklist
        /// button shows only when at least one blacklist entry exists, and the DNSBL button only
        /// when at least one RBL is checked.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstLoad)
            {
                ClearInfo();
                firstLoad = false;
            }
            BayesianEnabled = LearningSettings.LearningEnabled;
            BlacklistEnabled = (FriendAndBlackLists.BlacklistCount > 0);
            DNSBLEnabled = OriginOfSpam.NumRBLsChecked > 0;
            FirstAlertEnabled = FirstAlert.FAEnabled;
        }

        /// <summary>
        /// Null or detached rows are ignored and the previously loaded row stays in place;
        /// otherwise the row is stored and only the visible tab is filled, leaving the other tab to
        /// load when it is selected.
        /// </summary>
        public void LoadEmailDataRow(EmailDataSet.EmailTableRow row)
        {
            if (row == null || row.RowState == DataRowState.Detached)
                return;
            this.loadedRow = row;
            
            // Starts from the default tooltip and keeps it when the row has no RBL hit or
            // ParseRBLInfo cannot build a description.
            string tip = defaultDNSBLTooltip;
            if (!row.IsRBLHitNull())
            {
                tip = ParseRBLInfo(row.RBLHit);
                if (tip == null)
                    tip = defaultDNSBLTooltip;
            }
            BtnSideBarDNSBL.ToolTip = tip;

            if (TabItmEvaluation.IsSelected)
                LoadEvalData(row);
            else if (TabItmLists.IsSelected)
                LoadListData(row);
        }

        /// <summary>
        /// Splits the RBL hit on the delimiter into address, RBL server, and an optional flag; with
        /// at least two parts, the server is mapped to a display name when one is known and
        /// otherwise shown as stored.
        /// </summary>
        private string ParseRBLInfo(string str)
        {
            if (string.IsNullOrEmpty(str) || rblTextTemplate == null)
                return null;
            string[] infoSegment = str.Split(EmailClassificationInfo.RBLDelimiter);
            // With fewer than two segments there is no server to name, so the caller keeps the
            // default tooltip.
            if (infoSegment.Length < 2)
                return null;
            string ip = infoSegment[0];
            string rbl = OriginOfSpam.FindNameFromAddress(infoSegment[1]);
            if (rbl == null)
                rbl = infoSegment[1];
            // A third segment equal to "1" adds " - cache" to the server name, so ip/server/1 is
            // shown with "server - cache" in place of [$Server].
            if (infoSegment.Length > 2 && infoSegment[2].Equals("1"))
                rbl += " - cache";
            if (infoSegment.Length >= 2)
                return rblTextTemplate.Replace("[$IP]", ip).Replace("[$Server]", rbl);

            return null;
        }
        /// <summary>
        /// Each preview either loads the row's stored match or resets when that column is DBNull,
        /// so no entry from an earlier row is left showing.
        /// </summary>
        private void LoadListData(EmailDataSet.EmailTableRow row)
        {
            if (!row.IsFriendMatchNull())
            {
                FBLPreviewFriends.LoadList(row.FriendMatch);
            }
            else
                FBLPreviewFriends.ResetList();
   
            if (!row.IsBlacklistMatchNull())
            {
                FBLPreviewBlacklist.LoadList(row.BlacklistMatch);
            }
            else
                FBLPreviewBlacklist.ResetList();

            if (!row.IsFilterMatchNull())
            {
                MWPFiltersPreview.LoadList(row.FilterMatch);
            }
            else
                MWPFiltersPreview.ResetList();
        }

        /// <summary>
        /// Fills the Evaluation tab: the learning score, the colored total, the friend or blacklist
        /// weight picked by row status, and the DNSBL, First Alert and filter weights, then passes
        /// the row to the nested control.
        /// </summary>
        private void LoadEvalData(EmailDataSet.EmailTableRow row)
        {
            int bayesian = row.BayesianValue;
            int total = row.TotalValue;

            BtnContentLearning.SetIntValue(bayesian, false);


            // Positive totals get an explicit plus sign, so 5 becomes "+5", while 0 stays "0" and
            // -3 stays "-3".
            string displayValue = total > 0 ? "+" + total : total+"";

            // The total is green at or above the good threshold, red at or below the spam
            // threshold, and shown in the undetermined brush between the two.
            if (total >= FilterWeights.GoodThreshold)
            {
                TxtBlkTotalValue.Foreground = Brushes.Green;
                // A learning value of 999 on a good total, or -999 on a spam total, is shown as
                // plus or minus the infinity sign instead of the number.
                if (bayesian == 999)
                    displayValue = "+\x221E";
            }
            else if (total <= FilterWeights.SpamThreshold)
            {
                TxtBlkTotalValue.Foreground = Brushes.Red;
                if (bayesian == -999)
                    displayValue = "-\x221E";
            }
            else
                TxtBlkTotalValue.Foreground = MailGridAndPreview.ClassificationUndeterminedBrush; 

            TxtBlkTotalValue.Text = displayValue;

            string rowStatus = EmailDataSet.GetRowStatus(row);
            if (!string.IsNullOrEmpty(rowStatus))
            {
                // A status equal to the friend tag shows the friends weight; any other non-empty
                // status is treated as a blacklist hit, and one of the two buttons is always
                // cleared.
                if (rowStatus.Equals(EmailClassificationText.FriendTag))
                {
                    int weight = FilterWeights.FriendsListWeight;
                    BtnContentBlacklist.ClearRatingValue(0);
                    BtnContentFriends.SetIntValue(weight, false);
                }
                else
                {
                    int weight = FilterWeights.BlacklistWeight;
                    BtnContentFriends.ClearRatingValue(0);
                    BtnContentBlacklist.SetIntValue(weight, false);
                }
            }
            else
            {
                BtnContentBlacklist.ClearRatingValue(0);
                BtnContentFriends.ClearRatingValue(0);
            }

            // The RBL column must be non-null and non-empty before the fixed RBL weight is shown.
            if (!row.IsRBLHitNull() && !string.IsNullOrEmpty(row.RBLHit))
            {
                BtnContentDNSBL.SetIntValue(FilterWeights.RBLWeight, false);
            }
            else
                BtnContentDNSBL.ClearRatingValue(0);

            if (row.FirstAlertHit)
            {
                BtnContentFirstAlert.SetIntValue(FilterWeights.FirstAlertWeight, false);
            }
            else
                BtnContentFirstAlert.ClearRatingValue(0);
                        
            // The stored filter match is looked up by Filters.GetFilter, and the rating shown is
            // the one taken from the returned filter; when the lookup returns null, the button is
            // cleared.
            if (!row.IsFilterMatchNull() &&  !string.IsNullOrEmpty(row.FilterMatch))
            {
                int checkWeight;
                Filter match = Filters.GetFilter(row.FilterMatch, out checkWeight);
                if (match != null)
                {
                    BtnContentFilters.SetIntValue(match.Rating, false);
                }
                else
                    BtnContentFilters.ClearRatingValue(0);
            }
            else
                BtnContentFilters.ClearRatingValue(0);
            
            ECI.LoadEmailRowData(row);
        }
        #endregion

        /// <summary>
        /// Stores the width once, on the first size change that reports a nonzero width; later
        /// sizes, from this or any other instance, are ignored.
        /// </summary>
        private void BtnContentLearning_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sidebarWidth == 0)
                sidebarWidth = (int)((sender as FrameworkElement).ActualWidth);
        }

        /// <summary>
        /// Loads the lists view from the stored row, because LoadEmailDataRow fills only the tab
        /// that was visible at the time, then reports the new section.
        /// </summary>
        private void TabItmLists_Selected(object sender, RoutedEventArgs e)
        {
            if (this.loadedRow != null)
                LoadListData(this.loadedRow);
            if (this.SidebarSectionChanged != null)
                this.SidebarSectionChanged(this, Section.Lists);
        }

        /// <summary>
        /// Does the same for the Evaluation view, so switching tabs always shows data for the
        /// current row.
        /// </summary>
        private void TabItmEvaluation_Selected(object sender, RoutedEventArgs e)
        {
            if (this.loadedRow != null)
                LoadEvalData(this.loadedRow);
            if (this.SidebarSectionChanged != null)
                this.SidebarSectionChanged(this, Section.Evaluation);
        }
    }
}
