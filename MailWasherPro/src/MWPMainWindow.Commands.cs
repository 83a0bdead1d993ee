using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// The main window's commands, the events of the controls it hosts, the windows it opens,
    /// the tray icon and new mail notice, the timers, the restore hot key, the system menu's exit
    /// item and the registration panels.
    /// </summary>
    public partial class MWPMainWindow
    {
        private readonly DispatcherTimer tabSwitchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private readonly DispatcherTimer updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        private readonly DispatcherTimer newMailTimer = new DispatcherTimer();
        private readonly DispatcherTimer trayAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Notifications.AnimationInterval) };
        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Drawing.Icon trayIconMain;
        private System.Drawing.Icon[] trayIconNewMail;
        private int trayIconNewMailFrame;
        private bool exitRequested;
        private bool offerClosed;
        private IntPtr windowHandle;

        /// <summary>
        /// The events of the hosted controls; the engine's are in MWPMainWindow.Engine.cs.
        /// </summary>
        private void AttachControlEvents()
        {
            foreach (MailGridAndPreview grid in new[] { InboxGridAndPreview, RecycleBinGridAndPreview })
            {
                grid.PreviewClosed += Grid_PreviewClosed;
                grid.SpecialColumnSorted += Grid_SpecialColumnSorted;
                grid.IncompleteSettings += Grid_IncompleteSettings;
                grid.DisplaySpamToolEvent += Grid_DisplaySpamTool;
                grid.AddRemoveFriend += Grid_AddRemoveFriend;
                grid.AddRemoveBlacklist += Grid_AddRemoveBlacklist;
                grid.SidebarLeftSizeChanged += Grid_SidebarLeftSizeChanged;
                grid.RequireDeleteCountUpdate += Grid_RequireDeleteCountUpdate;
                grid.BounceChanged += Grid_RequireDeleteCountUpdate;
                grid.AttachSearchHandler(Search_SearchRequest);
                grid.MWPSearchMailGrid.CloseRequest += Search_CloseRequest;
                grid.MWPSearchMailGrid.PeriodChanged += Search_PeriodChanged;
                grid.MWPSearchMailGrid.StopRequest += Search_StopRequest;
                grid.MWPPreviewSplash.WatchVideoRequest += PreviewSplash_WatchVideoRequest;
            }
            RecycleBinGridAndPreview.MWPSearchMailGrid.Domain = SearchMailGrid.SearchDomain.RecycleBin;

            MWPQuickDisplay.SpamColourChanged += QuickDisplay_SpamColourChanged;
            MWPQuickDisplay.GoodColourChanged += QuickDisplay_GoodColourChanged;
            MWPQuickDisplay.UndeterminedColourChanged += QuickDisplay_UndeterminedColourChanged;
            MWPQuickDisplay.DisplayLayoutChanged += QuickDisplay_DisplayLayoutChanged;
            MWPQuickDisplay.PreviewLayoutChanged += QuickDisplay_PreviewLayoutChanged;
            MWPQuickDisplay.SidebarPositionChanged += QuickDisplay_SidebarPositionChanged;
            MWPQuickDisplay.GridSeparatorChanged += QuickDisplay_GridSeparatorChanged;

            MWPToolBarSubMenu.SearchCheckChanged += ToolBar_SearchCheckChanged;
            MWPToolBarSubMenu.QuickDisplayClicked += ToolBar_QuickDisplayClicked;
            MWPToolBarSubMenu.TellAFriendClicked += ToolBar_TellAFriendClicked;

            EventLogGridAndPreview.GoToAccountSettings += EventLog_GoToAccountSettings;

            MWPRegistrationStatus.BuyClicked += Registration_BuyClicked;
            MWPRegistrationStatus.RenewClicked += Registration_RenewClicked;
            MWPFirstDayRegister.CloseRequest += FirstDayRegister_CloseRequest;
            foreach (ActivateKey activateKey in new[] { MWPFreeRegistration.MWPActivateKey, MWPTrialCountDown.MWPActivateKey, MWPSubscriptionCountDown.MWPActivateKey })
            {
                activateKey.CloseRequest += ActivateKey_CloseRequest;
                activateKey.UserInfoRequest += ActivateKey_UserInfoRequest;
            }

            MWPNewMailNotification.EmailItemClicked += NewMailNotification_EmailItemClicked;
            MWPNewMailNotification.CloseRequest += NewMailNotification_CloseRequest;

            DisplaySettingsLayout.MWPGeneralDisplaySettings.EditColourRequest += GeneralDisplaySettings_EditColourRequest;

            tabSwitchTimer.Tick += TabSwitchTimer_Tick;
            updateTimer.Tick += UpdateTimer_Tick;
            newMailTimer.Tick += NewMailNotification_CloseRequest;
            trayAnimationTimer.Tick += delegate { trayIcon.Icon = trayIconNewMail[trayIconNewMailFrame = (trayIconNewMailFrame + 1) % trayIconNewMail.Length]; };
        }


        private void StopTimers()
        {
            tabSwitchTimer.Stop();
            updateTimer.Stop();
            newMailTimer.Stop();
        }

        #region Menu commands

        private void MnuItmCheckAll_Click(object sender, RoutedEventArgs e)
        {
            CheckAllAccounts();
            e.Handled = true;
        }

        /// <summary>
        /// The check menu lists each account after "all accounts".
        /// </summary>
        private void FillCheckMenu()
        {
            while (MnuItmCheckMail.Items.Count > 1)
            {
                MnuItmCheckMail.Items.RemoveAt(1);
            }
            foreach (EmailAccount account in accounts)
            {
                MenuItem item = new MenuItem { Header = account.AccountName, Tag = account };
                item.Click += delegate (object s, RoutedEventArgs args)
                {
                    CheckAccount((EmailAccount)((MenuItem)s).Tag);
                    args.Handled = true;
                };
                MnuItmCheckMail.Items.Add(item);
            }
        }

        private void MnuItmCheckMail_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            foreach (object item in MnuItmCheckMail.Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null && menuItem.Tag is EmailAccount account)
                {
                    menuItem.IsEnabled = !checkingAccounts.ContainsKey(account.UID) && !washingAccounts.Contains(account.UID);
                }
            }
        }

        private void MnuItmWash_Click(object sender, RoutedEventArgs e)
        {
            WashAllAccounts();
        }

        private void MnuItmStop_Click(object sender, RoutedEventArgs e)
        {
            StopMailWork();
        }

        private void MnuItmReEvaluate_Click(object sender, RoutedEventArgs e)
        {
            ReEvaluateInbox();
        }

        private void MnuItmAddAccount_Click(object sender, RoutedEventArgs e)
        {
            AccountWizard wizard = new AccountWizard(AccountWizard.WizardMode.AUTO_DETECT);
            wizard.Owner = this;
            wizard.BindToLanguageFile();
            if (wizard.ShowDialog() == true)
            {
                foreach (EmailAccount account in wizard.GetAccounts())
                {
                    if (FindAccountByUID(account.UID) == null)
                    {
                        accounts.Add(account);
                    }
                }
                EmailAccountSettingsTabLayout.SaveAccountsToXML(accounts, false, null);
                if (App.MWPSettings != null)
                {
                    App.MWPSettings.ReloadEmailAccounts();
                }
                UpdateLeftPanelAccounts();
            }
        }

        private void MnuItmExport_Click(object sender, RoutedEventArgs e)
        {
            Export export = new Export();
            export.Owner = this;
            export.ShowDialog();
        }

        /// <summary>
        /// The settings window's export panel hands the export of the filters on here: the
        /// settings open at the filters page, where the export panel is.
        /// </summary>
        public void BtnExportFilters_Click(object sender, RoutedEventArgs e)
        {
            ShowSettings((int)ESection.SpamTools, (int)SpamTools.SubSetting.Filters);
        }

        private void MnuItmEventLog_Click(object sender, RoutedEventArgs e)
        {
            SetEventLogVisible(MnuItmEventLog.IsChecked);
        }

        private void MnuItmAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.Owner = this;
            about.BindToLanguageFile();
            about.ShowDialog();
        }

        private void MnuItmHowTo_Click(object sender, RoutedEventArgs e)
        {
            ShowHowTo();
        }

        private void ShowHowTo()
        {
            HowToWindow howTo = new HowToWindow();
            howTo.Owner = this;
            howTo.Show();
        }

        /// <summary>
        /// The about window's hidden switch shows the debugging aids: the event log, and the
        /// engine's learning report on the selected message in the report viewer.
        /// </summary>
        public void ShowDebugControls(object sender, RoutedEventArgs e)
        {
            MnuItmEventLog.IsChecked = true;
            SetEventLogVisible(true);
            EmailDataSet.EmailTableRow row = InboxGridAndPreview.GetSelectedRow();
            if (row != null && !row.IsBayesianDebugNull())
            {
                ReportViewer viewer = new ReportViewer(this, row.BayesianDebug);
                viewer.Show();
            }
        }

        #endregion

        #region Event log

        /// <summary>
        /// The display settings' choice to show the event log always.
        /// </summary>
        public void SetAlwaysShowEventLog(bool show)
        {
            MnuItmEventLog.IsChecked = show;
            SetEventLogVisible(show);
        }

        private void SetEventLogVisible(bool visible)
        {
            RowDefEventLogSplitter.Height = new GridLength(visible ? 3 : 0);
            RowDefEventLog.Height = visible ? new GridLength(180) : new GridLength(0);
            EventLogGridAndPreview.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void EventLog_GoToAccountSettings(object sender, EventLogGridAndPreview.GoToAccountSettingsEventArgs args)
        {
            ShowSettings((int)ESection.Accounts, 0);
            if (App.MWPSettings != null)
            {
                App.MWPSettings.SwitchToAccountSettings(args.Account, args.SubSetting);
            }
        }

        #endregion

        #region Mail grids

        private void Grid_PreviewClosed(object sender)
        {
            ((MailGridAndPreview)sender).ClearPreview();
        }

        /// <summary>
        /// Sorted by a status column, the grid sorts again once the marks change.
        /// </summary>
        private void Grid_SpecialColumnSorted(object sender)
        {
            ((MailGridAndPreview)sender).UseManualSortColumns = true;
        }

        /// <summary>
        /// An account whose settings do not allow what was asked (bouncing needs the outgoing
        /// server) opens at its outgoing settings.
        /// </summary>
        private void Grid_IncompleteSettings(object sender, EmailAccount account)
        {
            ShowSettings((int)ESection.Accounts, 0);
            if (App.MWPSettings != null)
            {
                App.MWPSettings.SwitchToAccountSettings(account, EmailAccountSettingsTabLayout.SubSetting.Outgoing);
            }
        }

        /// <summary>
        /// The "edit settings" links of the spam tools sidebar and its classification info open
        /// that spam tool's settings page.
        /// </summary>
        private void Grid_DisplaySpamTool(object sender, SpamToolSideBar.DisplaySpamToolEventArgs args)
        {
            ShowSettings(-1, -1);
            if (App.MWPSettings != null)
            {
                App.MWPSettings.SwitchToSpamToolSettings(args.Sub);
            }
        }

        /// <summary>
        /// The senders of the selected messages go on or come off the friends list, and the
        /// messages are rated again.
        /// </summary>
        private void Grid_AddRemoveFriend(object sender, bool add)
        {
            ChangeListEntry(GridOf(sender), true, add);
        }

        private void Grid_AddRemoveBlacklist(object sender, bool add)
        {
            ChangeListEntry(GridOf(sender), false, add);
        }

        /// <summary>
        /// The grid an event came from; the header of a preview passes its own events on, so
        /// for those it is the grid shown.
        /// </summary>
        private MailGridAndPreview GridOf(object sender)
        {
            return sender as MailGridAndPreview ?? (TabItmRecycleBin.IsSelected ? RecycleBinGridAndPreview : InboxGridAndPreview);
        }

        /// <summary>
        /// The change goes to every selected row, through the friends and blacklist page, which
        /// then shows the entries and can edit or delete them.
        /// </summary>
        private void ChangeListEntry(MailGridAndPreview grid, bool friends, bool add)
        {
            foreach (DataRowView rowView in new System.Collections.ArrayList(grid.dataGrid.SelectedItems))
            {
                ChangeListEntry(grid, rowView.Row as EmailDataSet.EmailTableRow, friends, add);
            }
            UpdateDeleteCount();
        }

        private void ChangeListEntry(MailGridAndPreview grid, EmailDataSet.EmailTableRow row, bool friends, bool add)
        {
            if (row == null || App.MailAPI == null || row.IsNull("Sender"))
            {
                return;
            }
            string sender = (string)row["Sender"];
            if (friends)
            {
                if (add)
                {
                    SpamTools.FriendsListSettings.AddEmail(sender);
                }
                else
                {
                    SpamTools.FriendsListSettings.RemoveEmail(row.IsFriendMatchNull() ? sender : row.FriendMatch);
                }
            }
            else
            {
                if (add)
                {
                    SpamTools.BlacklistSettings.AddEmail(sender);
                }
                else
                {
                    SpamTools.BlacklistSettings.RemoveEmail(row.IsBlacklistMatchNull() ? sender : row.BlacklistMatch);
                }
            }
            MWP_API.FetchMailEventArgs rated = App.MailAPI.ReEvaluateEmail(row.AccountID, row["Account"] as string, row.Uid);
            if (rated != null)
            {
                // The user's mark, as the grid's single-row tick sets it, so a later check keeps it.
                row.UserActioned = true;
                RateRow(row, rated, add ? (friends ? "Good" : "Spam") : "");
                grid.UpdateRowClassification(row);
            }
        }

        private void Grid_SidebarLeftSizeChanged(object sender)
        {
            UpdateInboxDataGridLastColumnWidth();
        }

        private void Grid_RequireDeleteCountUpdate(object sender)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateDeleteCount));
                return;
            }
            UpdateDeleteCount();
        }

        /// <summary>
        /// The wash command shows how many messages it will delete.
        /// </summary>
        private void UpdateDeleteCount()
        {
            int count = 0;
            foreach (EmailDataSet.EmailTableRow row in inboxData.EmailTable)
            {
                if (EmailDataSet.RowValid(row) && row.DeleteFlag && !row.IMAPDeleted)
                {
                    count++;
                }
            }
            string wash = App.FindLanguageString(LanguageXMLSection, "Menu/Wash", "@Text");
            MnuItmWash.Header = count > 0 ? wash + " (" + count + ")" : wash;
        }

        #endregion

        #region Search

        private void ToolBar_SearchCheckChanged(object sender, bool value)
        {
            MailGridAndPreview grid = TabItmRecycleBin.IsSelected ? RecycleBinGridAndPreview : InboxGridAndPreview;
            grid.IsSearchBarVisible = value;
            if (!value)
            {
                searchText = null;
                searchSince = null;
                ApplyViewFilter();
            }
        }

        private void Search_SearchRequest(object sender, SearchMailGrid.SearchRequestEventArgs args)
        {
            searchText = args.Reset ? null : args.Text;
            ApplyViewFilter();
        }

        private void Search_PeriodChanged(object sender, SearchMailGrid.Period newPeriod)
        {
            DateTime today = DateTime.Today;
            switch (newPeriod)
            {
                case SearchMailGrid.Period.Today:
                    searchSince = today;
                    break;
                case SearchMailGrid.Period.Week:
                    searchSince = today.AddDays(-7);
                    break;
                case SearchMailGrid.Period.Month:
                    searchSince = today.AddMonths(-1);
                    break;
                case SearchMailGrid.Period.ThisYear:
                    searchSince = new DateTime(today.Year, 1, 1);
                    break;
                default:
                    searchSince = null;
                    break;
            }
            ApplyViewFilter();
        }

        private void Search_CloseRequest(object sender)
        {
            MWPToolBarSubMenu.IsSearchChecked = false;
            ToolBar_SearchCheckChanged(sender, false);
        }

        private void Search_StopRequest(object sender)
        {
            searchText = null;
            searchSince = null;
            ApplyViewFilter();
        }

        #endregion

        #region Quick display

        private void ToolBar_QuickDisplayClicked(object sender)
        {
            PopupQuickDisplay.IsOpen = !PopupQuickDisplay.IsOpen;
        }

        private void PopupQuickDisplay_Closed(object sender, EventArgs e)
        {
            MWPToolBarSubMenu.UnToggleQuickDisplay();
        }

        private void QuickDisplay_SpamColourChanged(object sender, Color colour)
        {
            GridColours.SetSpamColour(colour);
            CheckDataGridColoursChange = true;
            UpdateGridColourChange();
        }

        private void QuickDisplay_GoodColourChanged(object sender, Color colour)
        {
            GridColours.SetGoodColour(colour);
            CheckDataGridColoursChange = true;
            UpdateGridColourChange();
        }

        private void QuickDisplay_UndeterminedColourChanged(object sender, Color colour, bool isDefault)
        {
            GridColours.SetUndeterminedColour(colour, isDefault);
            CheckDataGridColoursChange = true;
            UpdateGridColourChange();
        }

        /// <summary>
        /// Layout A has the tool bar on top, layout B at the side.
        /// </summary>
        private void QuickDisplay_DisplayLayoutChanged(object sender, QuickDisplay.LayoutTypes type)
        {
            DockPanel.SetDock(BrdToolBar, type == QuickDisplay.LayoutTypes.LayoutA ? Dock.Top : Dock.Left);
        }

        private void QuickDisplay_PreviewLayoutChanged(object sender, MailGridAndPreview.PreviewLayoutTypes type)
        {
            InboxGridAndPreview.CurrentLayout = type;
            RecycleBinGridAndPreview.CurrentLayout = type;
        }

        private void QuickDisplay_SidebarPositionChanged(object sender, MailGridAndPreview.SidbarPosition position)
        {
            InboxGridAndPreview.CurrentSidebarPosition = position;
            RecycleBinGridAndPreview.CurrentSidebarPosition = position;
        }

        private void QuickDisplay_GridSeparatorChanged(object sender, MailGridAndPreview.GridSeparator separator)
        {
            bool columns = separator == MailGridAndPreview.GridSeparator.Column;
            InboxGridAndPreview.ShowColumnSeparator(columns);
            RecycleBinGridAndPreview.ShowColumnSeparator(columns);
            EventLogGridAndPreview.ShowColumnSeparator(columns);
        }

        /// <summary>
        /// The general display page's colour buttons open the border colour picker of the
        /// settings window.
        /// </summary>
        private void GeneralDisplaySettings_EditColourRequest(object sender)
        {
            if (SettingsWnd == null)
            {
                BtnSettingsWindow_Click(sender, null);
            }
            if (SettingsWnd != null)
            {
                SettingsWnd.ScrlVwrColorPicker.Visibility = Visibility.Visible;
                SettingsWnd.Activate();
            }
        }

        #endregion

        #region Other windows

        private void ToolBar_TellAFriendClicked(object sender)
        {
            TellAFriend tellAFriend = new TellAFriend();
            tellAFriend.Owner = this;
            tellAFriend.FillAccountsComboBox(accounts);
            tellAFriend.ShowDialog();
        }

        private void PreviewSplash_WatchVideoRequest(object sender)
        {
            ShowHowTo();
        }

        #endregion

        #region Tray and new mail notice

        /// <summary>
        /// The tray icon; the icon number of the display settings picks the program's own icon
        /// (the only one it has).
        /// </summary>
        public void InitTrayIconMain(int iconNum)
        {
            if (trayIcon == null)
            {
                trayIcon = new System.Windows.Forms.NotifyIcon();
                trayIcon.MouseClick += delegate { RestoreWindow(); };
                trayIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[]
                {
                    new System.Windows.Forms.MenuItem(App.FindLanguageString(LanguageXMLSection, "Menu/CheckAll", "@Text"), delegate { CheckAllAccounts(); }),
                    new System.Windows.Forms.MenuItem(App.FindLanguageString(LanguageXMLSection, "Menu/Exit", "@Text"), delegate { ExitProgram(); })
                });
            }
            try
            {
                trayIconMain = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            trayIcon.Icon = trayIconMain;
            trayIcon.Text = Title;
            trayIcon.Visible = trayIconMain != null;
        }

        /// <summary>
        /// The icons of the Notifications page's new mail choices, in its order: none, small,
        /// large, animate (the three frames the page cycles), bubbles, icon, animated icon (eight
        /// frames); {0} is the frame number. The page shows no icon of its own for small, large,
        /// bubbles and icon: theirs are blank placeholders.
        /// </summary>
        private static readonly string[] newMailIcons = { null, "NewMailSmall.ico", "NewMailLarge.ico", "NewMailAnimation1/dark/frame{0}.ico",
            "NewMailBubbles.ico", "NewMailIcon.ico", "NewMailAnimation/frame{0}.ico" };
        private static readonly int[] newMailIconFrames = { 0, 1, 1, 3, 1, 1, 8 };

        /// <summary>
        /// The icon the tray shows while there is new mail, as the Notifications page's choice
        /// (0 none); an animated one cycles its frames.
        /// </summary>
        public void InitTrayNewMailIcon(int iconNum)
        {
            trayAnimationTimer.Stop();
            trayIconNewMail = null;
            if (iconNum <= 0 || iconNum >= newMailIcons.Length)
            {
                return;
            }
            try
            {
                System.Drawing.Icon[] frames = new System.Drawing.Icon[newMailIconFrames[iconNum]];
                for (int i = 0; i < frames.Length; i++)
                {
                    using (System.IO.Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/MWPResources/Images/" + string.Format(newMailIcons[iconNum], i + 1))).Stream)
                    {
                        frames[i] = new System.Drawing.Icon(stream);
                    }
                }
                trayIconNewMail = frames;
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        private void DisposeTrayIcon()
        {
            trayAnimationTimer.Stop();
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        /// <summary>
        /// New mail after a check: the notice over the tray for the notification settings'
        /// time, the sound, and the new mail icon until the window is shown.
        /// </summary>
        private void ShowNewMailNotification(List<TrayNotificationMessage> messages)
        {
            if (Notifications.NewMailSound)
            {
                try
                {
                    Notifications.NewMailSoundPlayer?.Play();
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            }
            if (trayIcon != null && trayIconNewMail != null && !IsActive)
            {
                trayIcon.Icon = trayIconNewMail[trayIconNewMailFrame = 0];
                trayAnimationTimer.IsEnabled = trayIconNewMail.Length > 1;
            }
            if (!Notifications.NewMailPopup)
            {
                return;
            }
            MWPNewMailNotification.Background = customBackground;
            MWPNewMailNotification.Items = messages;
            MWPNewMailNotification.NewMailCount = messages.Count;
            Rect workArea = SystemParameters.WorkArea;
            MWPNewMailNotification.Width = 320;
            MWPNewMailNotification.MaxHeight = 300;
            PopupNewMail.HorizontalOffset = workArea.Right - 330;
            PopupNewMail.VerticalOffset = workArea.Bottom - 310;
            PopupNewMail.IsOpen = true;
            newMailTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, Notifications.PopupDuration));
            newMailTimer.Start();
        }

        private void NewMailNotification_CloseRequest(object sender)
        {
            newMailTimer.Stop();
            PopupNewMail.IsOpen = false;
        }

        private void NewMailNotification_CloseRequest(object sender, EventArgs e)
        {
            NewMailNotification_CloseRequest(sender);
        }

        /// <summary>
        /// A message of the notice opens the inbox at it; the header opens the inbox.
        /// </summary>
        private void NewMailNotification_EmailItemClicked(object sender, string uid)
        {
            NewMailNotification_CloseRequest(sender);
            RestoreWindow();
            TabItmInbox.IsSelected = true;
            if (uid == null)
            {
                return;
            }
            foreach (DataRowView view in inboxData.EmailTable.DefaultView)
            {
                if (((EmailDataSet.EmailTableRow)view.Row).Uid == uid)
                {
                    InboxGridAndPreview.DataGrid.SelectedItem = view;
                    InboxGridAndPreview.DataGrid.BringItemIntoView(view);
                    break;
                }
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            trayAnimationTimer.Stop();
            if (trayIcon != null && trayIconMain != null)
            {
                trayIcon.Icon = trayIconMain;
            }
        }

        #endregion

        #region Timers

        /// <summary>
        /// The filters changed while the settings window is open: a moment later the inbox takes
        /// them, as when its tab is shown.
        /// </summary>
        public void RestartTabSwitchTimer()
        {
            tabSwitchTimer.Stop();
            tabSwitchTimer.Start();
        }

        private void TabSwitchTimer_Tick(object sender, EventArgs e)
        {
            tabSwitchTimer.Stop();
            if (TabItmInbox.IsSelected)
            {
                TabItmInbox_Selected(null, null);
            }
        }

        /// <summary>
        /// Looks for updates when the update settings' next check is due, every hour.
        /// </summary>
        public void AutoUpdateCheck()
        {
            updateTimer.Start();
            UpdateTimer_Tick(this, EventArgs.Empty);
        }

        public void DisableAutoUpdate()
        {
            updateTimer.Stop();
        }

        /// <summary>
        /// The check frequency changed: the next check is counted from now.
        /// </summary>
        public void ResetUpdateTimer()
        {
            if (updateTimer.IsEnabled)
            {
                updateTimer.Stop();
                updateTimer.Start();
            }
        }

        /// <summary>
        /// A due check writes the updater's settings with the update list and sets the next one.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            if (!Update.AutomaticUpdateEnabled || DateTime.Now < Update.NextUpdateCheck)
            {
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Update.UpdateConfigINI();
                Dispatcher.BeginInvoke(new Action(Update.UpdateNextUpdateCheck));
            });
        }

        #endregion

        #region Restore hot key and system menu

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, UIntPtr uIDNewItem, string lpNewItem);

        [DllImport("user32.dll")]
        private static extern bool DeleteMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        private const int WM_HOTKEY = 0x0312;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int RestoreHotKeyId = 0x4D57;
        private const uint ExitSysMenuId = 0x4D50;
        private const uint MF_STRING = 0x0;
        private const uint MF_BYCOMMAND = 0x0;
        private bool exitMenuItemAdded;
        private KeyCombination restoreKeyComb;

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            windowHandle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(windowHandle).AddHook(WindowProc);
            if (restoreKeyComb != null)
            {
                SetRestoreKeyComb(restoreKeyComb);
            }
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == RestoreHotKeyId)
            {
                RestoreWindow();
                handled = true;
            }
            else if (msg == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == ExitSysMenuId)
            {
                ExitProgram();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The application settings' hot key brings the window back from anywhere.
        /// </summary>
        public void SetRestoreKeyComb(KeyCombination keyComb)
        {
            restoreKeyComb = keyComb;
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }
            UnregisterHotKey(windowHandle, RestoreHotKeyId);
            if (keyComb == null || keyComb.keys.Count == 0)
            {
                return;
            }
            uint modifiers = 0;
            foreach (ModifierKeys modifier in keyComb.modifiers)
            {
                modifiers |= (uint)(modifier == ModifierKeys.Alt ? 1 : modifier == ModifierKeys.Control ? 2 : modifier == ModifierKeys.Shift ? 4 : modifier == ModifierKeys.Windows ? 8 : 0);
            }
            uint key = (uint)KeyInterop.VirtualKeyFromKey(keyComb.keys[keyComb.keys.Count - 1]);
            if (!RegisterHotKey(windowHandle, RestoreHotKeyId, modifiers, key))
            {
                App.LogError("The restore hot key could not be registered");
            }
        }

        /// <summary>
        /// With "minimise on close" the window's close button minimises, so the system menu gets
        /// an item that ends the program.
        /// </summary>
        public void AddExitSysMenuItem()
        {
            if (exitMenuItemAdded || windowHandle == IntPtr.Zero)
            {
                return;
            }
            AppendMenu(GetSystemMenu(windowHandle, false), MF_STRING, new UIntPtr(ExitSysMenuId), App.FindLanguageString(LanguageXMLSection, "Menu/Exit", "@Text"));
            exitMenuItemAdded = true;
        }

        public void RemoveExitSysMenuItem()
        {
            if (!exitMenuItemAdded)
            {
                return;
            }
            DeleteMenu(GetSystemMenu(windowHandle, false), ExitSysMenuId, MF_BYCOMMAND);
            exitMenuItemAdded = false;
        }

        private void ExitProgram()
        {
            exitRequested = true;
            Close();
        }

        #endregion

        #region Registration

        /// <summary>
        /// The status bar shows the edition or registration; a running trial counts down, and the
        /// first day and last chance offers show over the mail until closed.
        /// </summary>
        private void UpdateRegistrationStatus()
        {
            DateTime installed = App.InstalledDate ?? DateTime.Today;
            bool registered = App.Registered;
            if (App.IsFreeVersion)
            {
                MWPRegistrationStatus.SetFreeMode();
            }
            else if (registered)
            {
                MWPRegistrationStatus.SetRegisteredMode();
                if (App.CancelledFlagCheck(App.CertificateFlags) || App.ExpirationDate != null && App.ExpirationDate < DateTime.Today)
                {
                    ShowExpiryStatus();
                }
            }
            else
            {
                int daysLeft = App.ExpirationDate != null ? (App.ExpirationDate.Value - DateTime.Today).Days : 0;
                MWPRegistrationStatus.SetTrialMode(daysLeft);
                MWPTrialCountDown.InstalledDate = installed;
                MWPTrialCountDown.BindToLanguageFile();
                MWPTrialCountDown.Visibility = daysLeft > 0 ? Visibility.Collapsed : Visibility.Visible;
                FirstDayRegister.OfferSection offer = FirstDayRegister.GetOffer((DateTime.Now - installed).TotalDays);
                if (offer != FirstDayRegister.OfferSection.None && !offerClosed)
                {
                    MWPFirstDayRegister.SetOfferType(offer);
                    MWPFirstDayRegister.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Pirate mode goes with the pirate language (the application settings switch it with the
        /// language); a certificate with the pirate flag keeps it on whatever the language.
        /// </summary>
        public void SetPirateModeMini(bool pirate, bool showStatus)
        {
            pirateMode = pirate;
            if (showStatus)
            {
                UpdateRegistrationStatus();
            }
        }

        private bool pirateMode;

        /// <summary>
        /// The trial ended without a key: mail is neither checked nor washed, and the panel to
        /// buy or activate one shows instead.
        /// </summary>
        private bool TrialEnded()
        {
            if (App.Registered || App.ExpirationDate == null || App.ExpirationDate.Value >= DateTime.Today)
            {
                return false;
            }
            MWPTrialCountDown.Visibility = Visibility.Visible;
            SetStatus(App.FindLanguageString("Language/Registration/StatusBar/Trial/Text", "@Expired"));
            return true;
        }

        public DateTime? GetInstalledDate()
        {
            return App.InstalledDate;
        }

        /// <summary>
        /// A cancelled or ended subscription: the renewal panel shows, with a warning.
        /// </summary>
        public void ShowExpiryStatus()
        {
            MWPSubscriptionCountDown.SetWarningState(true);
            MWPSubscriptionCountDown.Visibility = Visibility.Visible;
        }

        public void HideExpiryStatus()
        {
            MWPSubscriptionCountDown.SetWarningState(false);
            MWPSubscriptionCountDown.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// After the buy page opened, the panel to activate the bought key shows.
        /// </summary>
        private void Registration_BuyClicked(object sender)
        {
            if (App.IsFreeVersion)
            {
                MWPFreeRegistration.Visibility = Visibility.Visible;
            }
            else
            {
                MWPTrialCountDown.Visibility = Visibility.Visible;
            }
        }

        private void Registration_RenewClicked(object sender)
        {
            MWPSubscriptionCountDown.Visibility = Visibility.Visible;
            MWPSubscriptionCountDown.RetrieveRegistrationInfo(Encryption.DecryptRegKey(App.RegKey));
        }

        private void FirstDayRegister_CloseRequest(object sender)
        {
            offerClosed = true;
            MWPFirstDayRegister.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A key was activated: its panel closes and the status shows the registration.
        /// </summary>
        private void ActivateKey_CloseRequest(object sender)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MWPFreeRegistration.Visibility = Visibility.Collapsed;
                MWPTrialCountDown.Visibility = Visibility.Collapsed;
                if (!App.CancelledFlagCheck(App.CertificateFlags))
                {
                    MWPSubscriptionCountDown.Visibility = Visibility.Collapsed;
                }
                UpdateRegistrationStatus();
            }));
        }

        /// <summary>
        /// The licence server wants the buyer's details before it activates the key: they are
        /// given on the buy page.
        /// </summary>
        private void ActivateKey_UserInfoRequest(object sender, string key)
        {
            App.LogRegInfo("The licence server asks for the user's details for a key");
            RegistrationStatus.OpenBuyLink();
        }

        #endregion
    }
}
