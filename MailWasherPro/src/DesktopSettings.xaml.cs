/*
 * A WPF user control that lets the user pick which desktop data groups (accounts, friends list,
 * blacklist, RBL, general) take part in syncing. It reads those choices and two last-sync times
 * from the shared XmlDocument in SyncSettingsLayout.SyncSettingsXML, and writes them back by
 * rebuilding its "Desktop" element. The constructor runs InitializeComponent, then LoadLastSync,
 * then LoadSettings, and a flag keeps SettingsChanged quiet while checkboxes are set from code.
 * Static fields hold the loaded flags and times, so every instance and every caller sees the same
 * values. The control also shows per-group sync progress icons and walks its own visual tree to
 * gather text for search suggestions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for DesktopSettings.xaml
    /// </summary>
    public partial class DesktopSettings : UserControl
    {
        /// <summary>
        /// Snapshot of the five checkboxes, filled field by field by the SyncParams getter.
        /// </summary>
        public struct DesktopSyncParams
        {
            public bool general;
            public bool accounts;
            public bool rbl;
            public bool friends;
            public bool blacklist;
        }

        /// <summary>
        /// While false, SettingsModified neither sets changed nor raises SettingsChanged, so
        /// loading values into the checkboxes from code is not counted as a user edit.
        /// </summary>
        private bool enableSettingsChangedEvent = true;
        /// <summary>
        /// Rebuilt from scratch by each call to UpdateSearchSuggestions and may hold duplicates.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills; UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        private const string LanguageXMLSection = "Language/SettingsTab/SyncSettings/Desktop";

        private bool changed;
        /// <summary>
        /// Set to true by SettingsModified; no code in this control sets it back to false, so only
        /// callers of the setter can reset it.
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

        public event EventHandler SettingsChanged;

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Does nothing when no handler is attached to UpdateHelpInfo.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// The changed flag is set only when a SettingsChanged handler exists, so with no
        /// subscriber an edit leaves Changed false.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            if (enableSettingsChangedEvent && SettingsChanged != null)
            {
                changed = true;
                SettingsChanged(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// InitializeComponent must run first because both loaders touch the named checkboxes.
        /// LoadSettings also sets settingsLoaded, so UserControl_Loaded does not reload afterwards.
        /// </summary>
        public DesktopSettings()
        {
            InitializeComponent();
            LoadLastSync();
            LoadSettings();
        }

        /// <summary>
        /// Reads IsChecked.Value, which throws InvalidOperationException if a checkbox is in its
        /// indeterminate (null) state. The checkboxes must therefore be two-state for this getter
        /// to work.
        /// </summary>
        public DesktopSyncParams SyncParams
        {
            get
            {
                DesktopSyncParams ret;
                ret.accounts = this.ChkBxAccounts.IsChecked.Value;
                ret.blacklist = this.ChkBxBlacklist.IsChecked.Value;
                ret.friends = this.ChkBxFriends.IsChecked.Value;
                ret.general = this.ChkBxGeneral.IsChecked.Value;
                ret.rbl = this.ChkBxRbl.IsChecked.Value;
                return ret;
            }
        }

        /// <summary>
        /// The strings returned by App.FindLanguageString are used as they are.
        /// </summary>
        public void BindToLanguageFile()
        {
            TxtBlkAccounts.Text = App.FindLanguageString(LanguageXMLSection, "Accounts", "@Text");
            TxtBlkBlacklist.Text = App.FindLanguageString(LanguageXMLSection, "Blacklist", "@Text");
            TxtBlkFriends.Text = App.FindLanguageString(LanguageXMLSection, "Friends", "@Text");
            TxtBlkGeneral.Text = App.FindLanguageString(LanguageXMLSection, "General", "@Text");
            TxtBlkRbl.Text = App.FindLanguageString(LanguageXMLSection, "Rbl", "@Text");
        }
        /// <summary>
        /// Suppresses change notifications around the reload and re-enables them afterwards. The
        /// reload only happens if a main window exists and LoadSettings has not yet run.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            enableSettingsChangedEvent = false;
            if (App.MWPMainWindow != null && !settingsLoaded)
            {
                LoadSettings();
            }
            enableSettingsChangedEvent = true;
        }

        #region sync states
        #region states definition
        /// <summary>
        /// Resolved lazily from resources on first use. If the "Valid" resource is missing, the
        /// field stays null and the lookup is retried on every later access.
        /// </summary>
        private Brush validBrush = null;
        private Brush ValidBrush
        {
            get
            {
                if (validBrush == null)
                {
                    validBrush = TryFindResource("Valid") as Brush;
                }
                return validBrush;
            }
        }

        private Brush errorBrush = null;
        private Brush ErrorBrush
        {
            get
            {
                if (errorBrush == null)
                {
                    errorBrush = TryFindResource("Error") as Brush;
                }
                return errorBrush;
            }
        }

        /// <summary>
        /// Each group has a busy animation and one rectangle. The rectangle serves both Complete
        /// and Error states, and only its fill (the Valid or Error brush) differs between them. An
        /// unlisted state leaves both elements as they were.
        /// </summary>
        private void SetSyncState(MobileSettings.SyncingState state,
            WaitAnimation busyAnim, System.Windows.Shapes.Rectangle completeIcon)
        {
            switch (state)
            {
                case MobileSettings.SyncingState.None:
                    busyAnim.Visibility = System.Windows.Visibility.Hidden;
                    completeIcon.Visibility = System.Windows.Visibility.Hidden;
                    break;

                case MobileSettings.SyncingState.Syncing:
                    busyAnim.Visibility = System.Windows.Visibility.Visible;
                    completeIcon.Visibility = System.Windows.Visibility.Hidden;
                    break;

                case MobileSettings.SyncingState.Complete:
                    busyAnim.Visibility = System.Windows.Visibility.Hidden;
                    completeIcon.Fill = ValidBrush;
                    completeIcon.Visibility = System.Windows.Visibility.Visible;
                    break;

                case MobileSettings.SyncingState.Error:
                    busyAnim.Visibility = System.Windows.Visibility.Hidden;
                    completeIcon.Fill = ErrorBrush;
                    completeIcon.Visibility = System.Windows.Visibility.Visible;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Hides the animation and the result icon for all five groups.
        /// </summary>
        public void ClearAllStates()
        {
            SetSyncState(MobileSettings.SyncingState.None, WaitAnimAccounts, RectAccountsComplete);
            SetSyncState(MobileSettings.SyncingState.None, WaitAnimBlacklist, RectBlacklistComplete);
            SetSyncState(MobileSettings.SyncingState.None, WaitAnimFriends, RectFriendsComplete);
            SetSyncState(MobileSettings.SyncingState.None, WaitAnimGeneral, RectGeneralComplete);
            SetSyncState(MobileSettings.SyncingState.None, WaitAnimRbl, RectRblComplete);
        }

        /// <summary>
        /// This and the next four wrappers bind one group's animation and rectangle to
        /// SetSyncState, so callers only pass the state.
        /// </summary>
        public void SetRblState(MobileSettings.SyncingState state)
        {
            SetSyncState(state, WaitAnimRbl, RectRblComplete);
        }

        public void SetGeneralState(MobileSettings.SyncingState state)
        {
            SetSyncState(state, WaitAnimGeneral, RectGeneralComplete);
        }

        public void SetAccountState(MobileSettings.SyncingState state)
        {
            SetSyncState(state, WaitAnimAccounts, RectAccountsComplete);
        }

        public void SetFriendsState(MobileSettings.SyncingState state)
        {
            SetSyncState(state, WaitAnimFriends, RectFriendsComplete);
        }

        public void SetBlacklistState(MobileSettings.SyncingState state)
        {
            SetSyncState(state, WaitAnimBlacklist, RectBlacklistComplete);
        }
        #endregion

        #region save settings

        /// <summary>
        /// These static flags change only in LoadSettings, not when the user toggles a checkbox.
        /// They therefore reflect the stored XML until it is loaded again, and no static flag
        /// exists for the General group.
        /// </summary>
        private static bool syncAccounts = false;
        public static bool SyncAccounts
        {
            get
            {
                return syncAccounts;
            }
        }

        private static bool syncFriends = false;
        public static bool SyncFriends
        {
            get
            {
                return syncFriends;
            }
        }

        private static bool syncBlacklist = false;
        public static bool SyncBlacklist
        {
            get
            {
                return syncBlacklist;
            }
        }

        private static bool syncRbl = false;
        public static bool SyncRbl
        {
            get
            {
                return syncRbl;
            }
        }

        /// <summary>
        /// Filled by LoadLastSync or by outside code through the setter, and written back by
        /// CreateDesktopNode only when it has a value.
        /// </summary>
        private static DateTime? lastFriendsSync = null;
        public static DateTime? LastFriendsSync
        {
            get
            {
                return lastFriendsSync;
            }
            set
            {
                lastFriendsSync = value;
            }
        }

        private static DateTime? lastBlacklistSync = null;
        public static DateTime? LastBlacklistSync
        {
            get
            {
                return lastBlacklistSync;
            }
            set
            {
                lastBlacklistSync = value;
            }
        }


        /// <summary>
        /// Both times are stored as decimal Windows file times (100-nanosecond ticks, UTC), so
        /// 10000000 is one second past the file-time epoch. A missing or unparsable element leaves
        /// the static value as it was. A negative number parses but makes FromFileTimeUtc throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void LoadLastSync()
        {
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode root = doc.SelectSingleNode("SyncSettings/Desktop");
                if (root != null)
                {
                    XmlNode node = root.SelectSingleNode("LastFriendsListSync");
                    long value;
                    if (node != null && long.TryParse(node.InnerText, out value))
                    {
                        lastFriendsSync = DateTime.FromFileTimeUtc(value);
                    }

                    node = root.SelectSingleNode("LastBlacklistSync");
                    if (node != null && long.TryParse(node.InnerText, out value))
                    {
                        lastBlacklistSync = DateTime.FromFileTimeUtc(value);
                    }
                }
            }
        }
        /// <summary>
        /// Set at the end of LoadSettings even when the document or the Desktop element is missing.
        /// </summary>
        private bool settingsLoaded = false;
        /// <summary>
        /// Load the settings for syncing desktop stuff
        /// </summary>
        private void LoadSettings()
        {
            // A missing element leaves both the checkbox (at its XAML default) and the static flag
            // unchanged. Each present element sets both of them, except General, which only sets
            // its checkbox.
            enableSettingsChangedEvent = false;
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode root = doc.SelectSingleNode("SyncSettings/Desktop");
                if (root!=null)
                {
                    XmlNode node = root.SelectSingleNode("Accounts");
                    if (node != null)
                    {
                        // Read back from the text CreateDesktopNode writes, which is
                        // bool.ToString(): "True" or "False".
                        syncAccounts = App.StringToBool(node.InnerText);
                        ChkBxAccounts.IsChecked = syncAccounts;
                    }

                    node = root.SelectSingleNode("FriendsList");
                    if (node != null)
                    {
                        syncFriends = App.StringToBool(node.InnerText);
                        ChkBxFriends.IsChecked = syncFriends;
                    }

                    node = root.SelectSingleNode("Blacklist");
                    if (node != null)
                    {
                        syncBlacklist = App.StringToBool(node.InnerText);
                        ChkBxBlacklist.IsChecked = syncBlacklist;
                    }

                    node = root.SelectSingleNode("Rbl");
                    if (node != null)
                    {
                        syncRbl = App.StringToBool(node.InnerText);
                        ChkBxRbl.IsChecked = syncRbl;
                    }

                    node = root.SelectSingleNode("General");
                    if (node != null)
                    {
                        ChkBxGeneral.IsChecked = App.StringToBool(node.InnerText);
                    }

                   
                }
            }
            enableSettingsChangedEvent = true;
            settingsLoaded = true;
        }

        /// <summary>
        /// Replaces the whole Desktop element with one built from the current checkboxes, so any
        /// other children that were under Desktop are dropped. The document must have a
        /// SyncSettings root, or r is null and the next line throws. This method only edits the
        /// XmlDocument and does not write it anywhere.
        /// </summary>
        public void UpdateSettings()
        {
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode r = doc.SelectSingleNode("SyncSettings");
                XmlNode n = r.SelectSingleNode("Desktop");
                XmlNode newNode = CreateDesktopNode(doc);
                if (n != null)
                {
                    r.ReplaceChild(newNode, n);
                }
                else
                {
                    r.AppendChild(newNode);
                }
            }

        }

        /// <summary>
        /// Element order is Accounts, FriendsList, optional LastFriendsListSync, Blacklist,
        /// optional LastBlacklistSync, Rbl, General. LoadSettings and LoadLastSync look each one up
        /// by name, so the order does not matter for reading.
        /// </summary>
        private XmlNode CreateDesktopNode(XmlDocument doc)
        {
            XmlElement desk = doc.CreateElement("Desktop");

            XmlElement child = doc.CreateElement("Accounts");
            child.InnerText = ChkBxAccounts.IsChecked.Value.ToString();
            desk.AppendChild(child);

            child = doc.CreateElement("FriendsList");
            child.InnerText = ChkBxFriends.IsChecked.Value.ToString();
            desk.AppendChild(child);
            if (LastFriendsSync.HasValue)
            {
                child = doc.CreateElement("LastFriendsListSync");
                // Stored as file-time ticks so LoadLastSync can parse it with long.TryParse. For
                // example, a time one second past the file-time epoch is written as "10000000".
                child.InnerText = LastFriendsSync.Value.ToFileTimeUtc().ToString();
                desk.AppendChild(child);
            }

            child = doc.CreateElement("Blacklist");
            child.InnerText = ChkBxBlacklist.IsChecked.Value.ToString();
            desk.AppendChild(child);
            if (LastBlacklistSync.HasValue)
            {
                child = doc.CreateElement("LastBlacklistSync");
                child.InnerText = LastBlacklistSync.Value.ToFileTimeUtc().ToString();
                desk.AppendChild(child);
            }

            child = doc.CreateElement("Rbl");
            child.InnerText = ChkBxRbl.IsChecked.Value.ToString();
            desk.AppendChild(child);

            child = doc.CreateElement("General");
            child.InnerText = ChkBxGeneral.IsChecked.Value.ToString();
            desk.AppendChild(child);

            return desk;
        }
        #endregion
        #endregion

        #region search
        /// <summary>
        /// Depth-first, pre-order walk that appends every descendant to visualList without clearing
        /// it first. Any exception stops that branch silently while keeping what was already added.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    EnumVisual(childVisual);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each Label, CheckBox, GroupBox, TextBlock, RadioButton, Button or TextBox adds its text.
        /// Each ComboBox or ListBox adds one entry per ComboBoxItem, ListBoxItem or string item. A
        /// null Content, Header or item content throws inside the loop, and the outer catch then
        /// ends the scan with only the entries gathered so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);
            String content = "";

            try
            {
                foreach (Visual v in visualList)
                {
                    if (v is Label)
                    {
                        content = (v as Label).Content.ToString();
                    }

                    if (v is CheckBox)
                    {
                        content = (v as CheckBox).Content.ToString();
                    }

                    if (v is GroupBox)
                    {
                        content = (v as GroupBox).Header.ToString();
                    }

                    if (v is TextBlock)
                    {
                        content = (v as TextBlock).Text.ToString();
                    }

                    if (v is RadioButton)
                    {
                        content = (v as RadioButton).Content.ToString();
                    }

                    if (v is Button)
                    {
                        content = (v as Button).Content.ToString();
                    }

                    if (v is TextBox)
                    {
                        content = (v as TextBox).Text.ToString();
                    }

                    if (v is ComboBox)
                    {

                        if ((v as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ComboBox).Items.Count; i++)
                            {
                                if ((v as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)(v as ComboBox).Items[i];
                                    if (item != null)
                                    {
                                        content = item.Content.ToString();
                                    }
                                }
                                else if ((v as ComboBox).Items[i] is string)
                                {
                                    content = (v as ComboBox).Items[i].ToString();
                                }

                                // Items that are neither ComboBoxItem nor string leave content as
                                // it was.
                                if (!string.IsNullOrEmpty(content))
                                {
                                    SearchSuggestions.Add(content);
                                }
                            }
                        }

                        // Clearing here stops the last item's text from being added again by the
                        // shared check at the end of the loop.
                        content = "";
                    }

                    if (v is ListBox)
                    {
                        if ((v as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ListBox).Items.Count; i++)
                            {

                                if ((v as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)(v as ListBox).Items[i];
                                    if (item != null)
                                    {
                                        content = item.Content.ToString();
                                    }
                                }
                                else if ((v as ListBox).Items[i] is string)
                                {
                                    content = (v as ListBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(content))
                                {
                                    SearchSuggestions.Add(content);
                                }
                            }

                            // Same reset as for ComboBox, but it runs only when the list had
                            // items.
                            content = "";
                        }
                    }

                    // Shared add for the single-text controls above; empty or null text is
                    // skipped.
                    if (!string.IsNullOrEmpty(content))
                    {
                        SearchSuggestions.Add(content);
                    }
                }
            }
            catch { }
        }
        #endregion


        /// <summary>
        /// Uses LayoutTransform rather than RenderTransform, so layout is measured again at the new
        /// size. For example, a scale of 1.25 turns a 100-pixel-wide root into 125 pixels. Any
        /// earlier transform on LayoutRoot is replaced, not combined.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform Overallscale = new ScaleTransform();
            Overallscale.ScaleX = scale;
            Overallscale.ScaleY = scale;
            TransformGroup newscale = new TransformGroup();
            newscale.Children.Add(Overallscale);
            this.LayoutRoot.LayoutTransform = newscale;
        }
    }
}
