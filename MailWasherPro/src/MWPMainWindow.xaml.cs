using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using MailWasherPro.Data;
using Xceed.Wpf.DataGrid;

namespace MailWasherPro
{
    /// <summary>
    /// The main window (App.MWPMainWindow): the inbox, recycle bin and settings tabs, the left
    /// panel beside them, the event log and the status bar. It holds the accounts, fills the
    /// grids from the engine (MWPMainWindow.Engine.cs) and answers the commands and the events of
    /// the controls it hosts (MWPMainWindow.Commands.cs, MWPMainWindow.LeftPanel.cs).
    /// </summary>
    public partial class MWPMainWindow : Window
    {
        #region Nested types

        /// <summary>
        /// The settings sections in the order of the settings tabs.
        /// </summary>
        public enum ESection
        {
            General = 0,
            Accounts = 1,
            SpamTools = 2,
            Display = 3,
            RecycleBin = 4,
            Sync = 5
        }

        /// <summary>
        /// One server of a mail domain's settings, as the account pages found them on line.
        /// </summary>
        public class MailServerProtocol
        {
            public string Protocol;
            public string Address;
            public string Secure;
            public string Username;
            public int Port;
        }

        /// <summary>
        /// The servers of a mail domain, kept so the account pages look a domain up only once.
        /// </summary>
        public class MailServerSettings
        {
            public string Domain;
            public string Password;
            public MailServerProtocol POP3;
            public MailServerProtocol IMAP;
            public MailServerProtocol SMTP;
        }

        #endregion

        private const string LanguageXMLSection = "Language/MainWindow";
        private static readonly string AccountsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Accounts.xml";
        private static readonly string RecycleBinFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "RecycleBin.xml";
        private const string MainWindowSettingsPath = "GeneralSettings/MainWindow";

        private static List<EmailAccount> accounts = new List<EmailAccount>();
        private static bool minimiseToTaskbar = true;

        private readonly EmailDataSet inboxData = new EmailDataSet();
        private readonly EmailDataSet recycleBinData = new EmailDataSet();
        private readonly EventLogDataSet eventLogData = new EventLogDataSet();
        private readonly List<MailServerSettings> mailSettingsList = new List<MailServerSettings>();

        private PreviewPopup previewPopup;
        private WhoisPopup whoisPopup;
        private bool hasUILoaded = false;
        private Brush customBackground;

        public MWPMainWindow()
        {
            InitializeComponent();
            customBackground = TryFindResource("MainWindowBackground") as Brush ?? Brushes.SteelBlue;
            // Other windows read the colour from this window's own dictionary.
            Resources["MainWindowBackground"] = customBackground;

            FSList = new FilterListBox();
            FSList.SelectionChanged += LeftPanelMail_SelectionChanged;
            StkPnlLPFilters.Children.Add(FSList);

            InboxGridAndPreview.AttachEmailDataSource(inboxData.EmailTable);
            RecycleBinGridAndPreview.AttachEmailDataSource(recycleBinData.EmailTable);
            EventLogGridAndPreview.AttachEventLogDataSource(eventLogData.EventLogTable);
            inboxData.EmailTable.ColumnChanged += InboxTable_ColumnChanged;

            AttachEngineEvents();
            AttachControlEvents();
        }

        #region Statics

        /// <summary>
        /// The accounts of Accounts.xml; the accounts tab edits this same list.
        /// </summary>
        public static List<EmailAccount> GetAccounts()
        {
            return accounts;
        }

        public static EmailAccount FindAccountByUID(string accountID)
        {
            foreach (EmailAccount account in accounts)
            {
                if (account.UID == accountID)
                {
                    return account;
                }
            }
            return null;
        }

        /// <summary>
        /// Minimised, the window stays on the task bar; otherwise it goes to the tray.
        /// </summary>
        public static bool MinimiseToTaskbar
        {
            get { return minimiseToTaskbar; }
            set { minimiseToTaskbar = value; }
        }

        #endregion

        #region Properties

        public IList<EmailAccount> Accounts
        {
            get { return accounts; }
        }

        /// <summary>
        /// The settings pages (App.MWPSettings), shown in the settings tab or in SettingsWnd.
        /// </summary>
        public SettingsNavigation MWPSettingsNav
        {
            get { return App.MWPSettings; }
        }

        /// <summary>
        /// The settings pages in a window of their own, while that window is open.
        /// </summary>
        public Settings SettingsWnd { get; private set; }

        public FilterListBox FSList { get; private set; }

        public Brush CustomBackground
        {
            get { return customBackground; }
        }

        public FontFamily InterSemiBoldFontFamily { get; } =
            new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

        public bool InterUIUsed
        {
            get { return FontFamily != null && FontFamily.Source == InterUIFontSource; }
        }

        public bool HasUILoaded
        {
            get { return hasUILoaded; }
        }

        /// <summary>
        /// The hidden mail (spam tools' hide options) is shown.
        /// </summary>
        public bool ShowHiddenEmails
        {
            get { return ChkBxShowAllMail.IsChecked == true; }
        }

        public ColumnCollection InboxColumns
        {
            get { return InboxGridAndPreview.DataGrid.Columns; }
        }

        public ColumnCollection RecycleBinColumns
        {
            get { return RecycleBinGridAndPreview.DataGrid.Columns; }
        }

        public ColumnCollection EventLogColumns
        {
            get { return EventLogGridAndPreview.DataGrid.Columns; }
        }

        public bool InboxClassificationInfoVisible
        {
            get { return InboxGridAndPreview.ClassificationInfoState != SpamToolSideBar.InfoState.Hidden; }
            set { InboxGridAndPreview.ClassificationInfoState = value ? SpamToolSideBar.InfoState.Sidebar : SpamToolSideBar.InfoState.Hidden; }
        }

        public bool RecycleBinClassificationInfoVisible
        {
            get { return RecycleBinGridAndPreview.ClassificationInfoState != SpamToolSideBar.InfoState.Hidden; }
            set { RecycleBinGridAndPreview.ClassificationInfoState = value ? SpamToolSideBar.InfoState.Sidebar : SpamToolSideBar.InfoState.Hidden; }
        }

        /// <summary>
        /// Set by the display pages when the row colours changed; UpdateGridColourChange redraws
        /// the grids then.
        /// </summary>
        public bool CheckDataGridColoursChange { get; set; }

        /// <summary>
        /// Set by the display pages when the accounts shown may have changed: the account
        /// selection of the left panel is checked when the tab is shown next.
        /// </summary>
        public bool CheckInboxAccountsSelection { get; set; }

        public bool CheckRecycleBinAccountsSelection { get; set; }

        public double CurrentSettingsLeftPanelWidth
        {
            get { return Settings.currentSettingsLeftPanelWidth; }
        }

        public List<MailServerSettings> MailSettingsList
        {
            get { return mailSettingsList; }
        }

        /// <summary>
        /// Pirate mode (SetPirateModeMini), or a registration certificate with the pirate flag.
        /// </summary>
        public bool IsPirate
        {
            get { return pirateMode || App.PirateFlagCheck(App.CertificateFlags); }
        }

        #endregion

        #region Window

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAccounts();
            if (App.MWPSettings != null)
            {
                CtlSettingsHost.Content = App.MWPSettings;
                App.MWPSettings.LoadAccountSettings(accounts);
            }
            try
            {
                recycleBinData.EmailTable.Load(RecycleBinFile, DateTime.Now.AddDays(-GeneralRecycleBinSettings.GetMaxCacheDays()));
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            LoadMainWindowSettings();
            BindToLanguageFile();
            FillSettingsLists();
            showEmptyInboxAccounts = showEmptyFilters = !InboxDisplaySettings.HideEmptyAccounts;
            showEmptyRecycleBinAccounts = !RecycleBinDisplaySettings.HideEmptyAccounts;
            UpdateLeftPanelAccounts();
            UpdateLeftPanelFilters();
            UpdateShortcutsList();
            UpdateRegistrationStatus();
            SetAlwaysShowEventLog(MnuItmEventLog.IsChecked);
            SetWindowColour(GeneralDisplaySettings.CustomBorderColour);
            InitTrayIconMain(GeneralDisplaySettings.TrayIconNum);
            InitTrayNewMailIcon(Notifications.NewMailIconNum);
            if (ApplicationSettings.MinimiseOnClose)
            {
                AddExitSysMenuItem();
            }
            if (Update.AutomaticUpdateEnabled)
            {
                AutoUpdateCheck();
            }
            UpdateDisplaySettings();
            ApplyViewFilter();
            hasUILoaded = true;
            SetStatus(App.FindLanguageString(LanguageXMLSection, "Status", "Ready"));
            if (ApplicationSettings.StartMinimised)
            {
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Reads Accounts.xml into the shared list.
        /// </summary>
        private void LoadAccounts()
        {
            foreach (EmailAccount account in accounts)
            {
                account.AccountChanged -= Account_AccountChanged;
            }
            accounts.Clear();
            try
            {
                if (File.Exists(AccountsFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(AccountsFile);
                    foreach (XmlNode node in doc.SelectNodes("Accounts/Account"))
                    {
                        accounts.Add(new EmailAccount(node));
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        /// <summary>
        /// A renamed account, or one checked or no longer checked by default, shows so in the
        /// left panel and the check menu.
        /// </summary>
        private void Account_AccountChanged(object sender, EmailAccount.AccountChangedEventArgs args)
        {
            if (args.Changed == EmailAccount.AccountChangedEventArgs.FieldChanged.AccountName
                || args.Changed == EmailAccount.AccountChangedEventArgs.FieldChanged.DefaultCheck)
            {
                Dispatcher.BeginInvoke(new Action(UpdateLeftPanelAccounts));
            }
        }

        /// <summary>
        /// The updated token of an account signed in again (OAuth) goes to the account in the
        /// shared list, which the next check uses.
        /// </summary>
        public void UpdateAccountTokenGlobal(EmailAccount account)
        {
            if (account == null)
            {
                return;
            }
            EmailAccount global = FindAccountByUID(account.UID);
            if (global != null && !ReferenceEquals(global, account))
            {
                global.AccessToken = account.AccessToken;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ApplicationSettings.MinimiseOnClose && !exitRequested)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }
            StopTimers();
            try
            {
                recycleBinData.EmailTable.Save(RecycleBinFile);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            SaveMainWindowSettings();
            if (SettingsWnd != null)
            {
                SettingsWnd.Close();
            }
            DisposeTrayIcon();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && !MinimiseToTaskbar)
            {
                Hide();
            }
        }

        /// <summary>
        /// Shows the window again from the tray, the hot key or a notification.
        /// </summary>
        public void RestoreWindow()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        #endregion

        #region Language

        /// <summary>
        /// Puts the texts of the current language on the window and the controls it hosts.
        /// </summary>
        public void BindToLanguageFile()
        {
            Title = App.FindLanguageString(LanguageXMLSection, "@Title");
            MnuItmCheckMail.Header = App.FindLanguageString(LanguageXMLSection, "Menu/CheckMail", "@Text");
            MnuItmCheckAll.Header = App.FindLanguageString(LanguageXMLSection, "Menu/CheckAll", "@Text");
            MnuItmWash.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Wash", "@Text");
            MnuItmStop.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Stop", "@Text");
            MnuItmSettings.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Settings", "@Text");
            MnuItmTools.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Tools", "@Text");
            MnuItmAddAccount.Header = App.FindLanguageString(LanguageXMLSection, "Menu/AddAccount", "@Text");
            MnuItmReEvaluate.Header = App.FindLanguageString(LanguageXMLSection, "Menu/ReEvaluate", "@Text");
            MnuItmExport.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Export", "@Text");
            MnuItmEventLog.Header = App.FindLanguageString(LanguageXMLSection, "Menu/EventLog", "@Text");
            MnuItmHelp.Header = App.FindLanguageString(LanguageXMLSection, "Menu/Help", "@Text");
            MnuItmHowTo.Header = App.FindLanguageString(LanguageXMLSection, "Menu/HowTo", "@Text");
            MnuItmAbout.Header = App.FindLanguageString(LanguageXMLSection, "Menu/About", "@Text");
            TabItmInbox.Header = App.FindLanguageStringUppercase(LanguageXMLSection, "Tabs/Inbox", "@Text");
            TabItmRecycleBin.Header = App.FindLanguageStringUppercase(LanguageXMLSection, "Tabs/RecycleBin", "@Text");
            TabItmSettings.Header = App.FindLanguageStringUppercase(LanguageXMLSection, "Tabs/Settings", "@Text");
            BtnSettingsWindow.Content = App.FindLanguageString(LanguageXMLSection, "SettingsWindow", "@Text");
            ChkBxShowAllMail.Content = App.FindLanguageString(LanguageXMLSection, "ShowAllMail", "@Text");
            ChkBxHideAutodeletedEmails.Content = App.FindLanguageString(LanguageXMLSection, "HideAutodeleted", "@Text");
            txtblcSearch.Text = txtblcSearchRecycleBin.Text = App.FindLanguageString(LanguageXMLSection, "SearchResults", "@Text");
            TxtBlkLPAccounts.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "LeftPanel/Accounts", "@Text");
            TxtBlkLPFilters.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "LeftPanel/Filters", "@Text");
            TxtBlkLPCategories.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "LeftPanel/Categories", "@Text");
            TxtBlkLPShortcuts.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "LeftPanel/Shortcuts", "@Text");
            txtblcSettingsGeneral.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "GeneralSettings", "@IconText");
            txtblcSettingsAccounts.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "EmailAccountSettings", "@IconText");
            txtblcSettingsSpamTools.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "SpamTools", "@IconText");
            txtblcSettingsDisplay.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "DisplaySettings", "@IconText");
            txtblcSettingsRecycleBin.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "RecycleBinSettings", "@IconText");
            txtblcSettingsSync.Text = App.FindLanguageStringUppercase("Language/SettingsTab", "SyncSettings", "@IconText");

            InboxGridAndPreview.BindToLanguageFile();
            RecycleBinGridAndPreview.BindToLanguageFile();
            EventLogGridAndPreview.BindToLanguageFile();
            MWPQuickDisplay.BindToLanguageFile();
            MWPToolBarSubMenu.BindToLanguageFile();
            MWPFreeRegistration.BindToLanguageFile();
            MWPTrialCountDown.BindToLanguageFile();
            MWPFirstDayRegister.BindToLanguageFile();
            if (App.MWPSettings != null)
            {
                App.MWPSettings.BindToLanguageFile();
            }
            if (hasUILoaded)
            {
                FillSettingsLists();
                UpdateLeftPanelAccounts();
                UpdateRegistrationStatus();
            }
        }

        #endregion

        #region Fonts and colours

        private const string InterUIFontSource = "./MWPResources/Fonts/#Inter UI";

        /// <summary>
        /// The name of the interface font as the application settings list it.
        /// </summary>
        public string GetUIFontFamily()
        {
            return InterUIUsed ? "Inter UI" : FontFamily.Source;
        }

        /// <summary>
        /// Inter UI comes with the program; the other fonts are the system's. The choice is kept
        /// with the window's settings.
        /// </summary>
        public void SetUIFontFamily(string fontFamily)
        {
            if (string.IsNullOrEmpty(fontFamily))
            {
                return;
            }
            FontFamily = fontFamily == "Inter UI" ? new FontFamily(new Uri("pack://application:,,,/"), InterUIFontSource) : new FontFamily(fontFamily);
            if (SettingsWnd != null)
            {
                SettingsWnd.FontFamily = FontFamily;
            }
            InboxGridAndPreview.UpdateSemiboldControls();
            RecycleBinGridAndPreview.UpdateSemiboldControls();
            EventLogGridAndPreview.UpdateSemiboldControls();
            if (hasUILoaded)
            {
                SaveMainWindowSettings();
            }
        }

        /// <summary>
        /// The window colour of the tool bar, the settings window and the windows that take it
        /// from here (CustomBackground, Resources["MainWindowBackground"]).
        /// </summary>
        public void SetWindowColour(Brush brush)
        {
            if (brush == null)
            {
                return;
            }
            customBackground = brush;
            Resources["MainWindowBackground"] = brush;
            BrdToolBar.Background = brush;
        }

        private void SetWindowColour(string colour)
        {
            if (string.IsNullOrEmpty(colour))
            {
                return;
            }
            try
            {
                SetWindowColour(new BrushConverter().ConvertFromString(colour) as Brush);
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// With the custom border the window draws its own frame in the window colour, without it
        /// the system frame is used.
        /// </summary>
        public void SetAeroBorder(bool aero, bool refresh)
        {
            BorderBrush = aero ? null : customBackground;
            BorderThickness = aero ? new Thickness(0) : new Thickness(1);
            if (refresh)
            {
                UpdateLayout();
            }
        }

        /// <summary>
        /// The grids are drawn again with the row colours when the display pages changed them.
        /// </summary>
        public void UpdateGridColourChange()
        {
            if (!CheckDataGridColoursChange)
            {
                return;
            }
            CheckDataGridColoursChange = false;
            InboxGridAndPreview.DataGrid.Items.Refresh();
            RecycleBinGridAndPreview.DataGrid.Items.Refresh();
        }

        /// <summary>
        /// The height of the grid rows: large, or the normal or condensed padding of the display
        /// settings.
        /// </summary>
        public void UpdateRowPadding(bool large)
        {
            double height = large ? GeneralDisplaySettings.LargeRowPadding
                : GeneralDisplaySettings.GridRowPadding == 2 ? GeneralDisplaySettings.CondensedRowPadding : GeneralDisplaySettings.NormalRowPadding;
            foreach (MailGridAndPreview grid in new[] { InboxGridAndPreview, RecycleBinGridAndPreview })
            {
                if (grid.DataGrid.View is Xceed.Wpf.DataGrid.Views.TableflowView view)
                {
                    view.ContainerHeight = height;
                }
            }
            UpdateInboxDataGridLastColumnWidth();
        }

        /// <summary>
        /// The last visible inbox column takes the width the others leave.
        /// </summary>
        public void UpdateInboxDataGridLastColumnWidth()
        {
            DataGridControl grid = InboxGridAndPreview.DataGrid;
            ColumnBase last = null;
            double used = 0;
            foreach (ColumnBase column in grid.VisibleColumns)
            {
                if (last != null)
                {
                    used += last.ActualWidth;
                }
                last = column;
            }
            if (last != null && grid.ActualWidth - used > last.MinWidth)
            {
                last.Width = grid.ActualWidth - used - SystemParameters.VerticalScrollBarWidth;
            }
        }

        /// <summary>
        /// Fast scrolling: the grids draw their rows once scrolling stops.
        /// </summary>
        public void SetDeferredLoading(bool deferred)
        {
            ScrollViewer.SetIsDeferredScrollingEnabled(InboxGridAndPreview.DataGrid, deferred);
            ScrollViewer.SetIsDeferredScrollingEnabled(RecycleBinGridAndPreview.DataGrid, deferred);
        }

        public void SetDeleteIcon(bool useTrashCanIcon)
        {
            InboxGridAndPreview.SetDeleteStyle(useTrashCanIcon);
            RecycleBinGridAndPreview.SetDeleteStyle(useTrashCanIcon);
        }

        public void ShowActionButtons(bool show)
        {
            InboxGridAndPreview.ShowActionButtons = show;
            RecycleBinGridAndPreview.ShowActionButtons = show;
        }

        public void ShowEmailHeader(bool show)
        {
            InboxGridAndPreview.ShowEmailHeader = show;
            RecycleBinGridAndPreview.ShowEmailHeader = show;
        }

        /// <summary>
        /// The display settings as they stand: the column headers and group bar of the quick
        /// display, the event log's always-show choice.
        /// </summary>
        public void UpdateDisplaySettings()
        {
            foreach (MailGridAndPreview grid in new[] { InboxGridAndPreview, RecycleBinGridAndPreview })
            {
                grid.IsColumnHeaderVisible = GeneralDisplaySettings.showColumnHeader;
                grid.IsGroupBarVisible = GeneralDisplaySettings.showGroupingBar;
            }
            ShowActionButtons(GeneralDisplaySettings.ShowActionButtons);
            ShowEmailHeader(GeneralDisplaySettings.ShowEmailHeader);
            SetDeleteIcon(InboxDisplaySettings.UseTrashCanIcon);
            UpdateRowPadding(GeneralDisplaySettings.GridRowPadding == 0);
        }

        /// <summary>
        /// The settings pages follow the display scale of the quick display.
        /// </summary>
        public void UpdateSettingsScale()
        {
            if (App.MWPSettings == null)
            {
                return;
            }
            double scale = MWPQuickDisplay.DisplayScaleSlider.Value;
            if (scale <= 0)
            {
                scale = 1;
            }
            App.MWPSettings.LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// The grids are bound to their tables again, as after the language or the data changed
        /// under them.
        /// </summary>
        public void RebindGrids()
        {
            InboxGridAndPreview.ReBindDataSource();
            RecycleBinGridAndPreview.ReBindDataSource();
        }

        public void RefreshInboxGrid()
        {
            InboxGridAndPreview.DataGrid.Items.Refresh();
            InboxGridAndPreview.RefreshPreview();
        }

        public Point GetCoordRelativeToWindowContent(FrameworkElement element)
        {
            UIElement content = Content as UIElement;
            return element.TranslatePoint(new Point(0, 0), content ?? this);
        }

        public double GetWindowContentWidth()
        {
            FrameworkElement content = Content as FrameworkElement;
            return content != null ? content.ActualWidth : ActualWidth;
        }

        #endregion

        #region Popups

        /// <summary>
        /// The preview window the filter test grid shows messages in, and the whois window of the
        /// preview; one of each until closed.
        /// </summary>
        public PreviewPopup GetPreviewPopup()
        {
            if (previewPopup == null)
            {
                previewPopup = new PreviewPopup();
                previewPopup.Closed += delegate { previewPopup = null; };
            }
            return previewPopup;
        }

        public WhoisPopup GetWhoisPopup()
        {
            if (whoisPopup == null)
            {
                whoisPopup = new WhoisPopup();
                whoisPopup.Closed += delegate { whoisPopup = null; };
            }
            return whoisPopup;
        }

        #endregion

        #region Mail server settings

        /// <summary>
        /// The index of a domain's settings in MailSettingsList, -1 when not looked up yet.
        /// </summary>
        public int GetMailServerSettingsIndex(string domain)
        {
            for (int i = 0; i < mailSettingsList.Count; i++)
            {
                if (string.Equals(mailSettingsList[i].Domain, domain, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gives an item empty servers, so the fields a look-up leaves out read as empty.
        /// </summary>
        public void FillMailServerSettingsItem(MailServerSettings item)
        {
            item.Domain = "";
            item.Password = "";
            item.POP3 = new MailServerProtocol { Protocol = "", Address = "", Secure = "", Username = "" };
            item.IMAP = new MailServerProtocol { Protocol = "", Address = "", Secure = "", Username = "" };
            item.SMTP = new MailServerProtocol { Protocol = "", Address = "", Secure = "", Username = "" };
        }

        public void AddMailServerSettings(MailServerSettings item)
        {
            if (item != null && GetMailServerSettingsIndex(item.Domain) == -1)
            {
                mailSettingsList.Add(item);
            }
        }

        #endregion

        #region Window settings

        /// <summary>
        /// The interface font and the settings shortcuts are kept in the general settings file
        /// under MainWindow.
        /// </summary>
        private void LoadMainWindowSettings()
        {
            XmlDocument doc = GeneralSettings.GeneralSettingsXML;
            XmlNode node = doc?.SelectSingleNode(MainWindowSettingsPath);
            if (node == null)
            {
                return;
            }
            XmlNode font = node.SelectSingleNode("FontFamily");
            if (font != null)
            {
                SetUIFontFamily(font.InnerText);
            }
            shortcuts.Clear();
            foreach (XmlElement shortcut in node.SelectNodes("Shortcuts/Shortcut"))
            {
                shortcuts.Add(new KeyValuePair<int, int>(App.StringToInt(shortcut.GetAttribute("Section")), App.StringToInt(shortcut.GetAttribute("Setting"))));
            }
        }

        private void SaveMainWindowSettings()
        {
            XmlDocument doc = GeneralSettings.GeneralSettingsXML;
            if (doc == null || doc.DocumentElement == null)
            {
                return;
            }
            XmlNode old = doc.SelectSingleNode(MainWindowSettingsPath);
            if (old != null)
            {
                old.ParentNode.RemoveChild(old);
            }
            XmlElement node = doc.CreateElement("MainWindow");
            XmlElement font = doc.CreateElement("FontFamily");
            font.InnerText = GetUIFontFamily();
            node.AppendChild(font);
            XmlElement list = doc.CreateElement("Shortcuts");
            foreach (KeyValuePair<int, int> shortcut in shortcuts)
            {
                XmlElement item = doc.CreateElement("Shortcut");
                item.SetAttribute("Section", shortcut.Key.ToString());
                item.SetAttribute("Setting", shortcut.Value.ToString());
                list.AppendChild(item);
            }
            node.AppendChild(list);
            doc.DocumentElement.AppendChild(node);
            try
            {
                doc.Save(GeneralSettings.GeneralSettingsFile);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        #endregion
    }
}
