/*
 * Lets the user choose which email accounts, and whether the friends list and blacklist, are
 * synced to a mobile device, and keeps those choices in the shared sync-settings XML document.
 * When the control loads it builds one row per account from the main window, then reads saved
 * choices from SyncSettingsLayout.SyncSettingsXML once, with SettingsChanged muted so that loading
 * does not count as a user edit. GetSyncParameters hands the current choices to a caller, and
 * UpdateSettings writes them back as a fresh Mobile node. The Set*State methods show a busy
 * animation or a coloured result icon for each synced item. The control also gathers visible text
 * for search suggestions and scales its layout.
 */
using System;
using System.Xml;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Collections;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Annotations;
using System.Collections.Generic;

namespace MailWasherPro
{
    public partial class MobileSettings : UserControl
    {
        /// <summary>
        /// One row per account. Enabled is a dependency property, so WPF bindings to it get change
        /// notification. The row's account UID is the key used to carry ticks across rebuilds and
        /// to save them in XML.
        /// </summary>
        private class AccountSync : DependencyObject
        {
            public static readonly DependencyProperty EnabledProperty = DependencyProperty.Register("Enabled", typeof(bool), typeof(AccountSync), new UIPropertyMetadata(false));
            public bool Enabled { get { return (bool)GetValue(EnabledProperty); } set { SetValue(EnabledProperty, value); } }

            public EmailAccount Account { get; set; }
        }

        /// <summary>
        /// Snapshot returned by GetSyncParameters. accounts holds only the ticked accounts, in list
        /// order.
        /// </summary>
        public struct MobileSyncParams
        {
            public bool friends;
            public bool blacklist;
            public List<EmailAccount> accounts;
        }

        /// <summary>
        /// None hides both indicators. Syncing shows only the animation. Complete and Error show
        /// the icon, painted with the Valid or Error brush.
        /// </summary>
        public enum SyncingState { None, Syncing, Complete, Error };

        public event EventHandler SettingsChanged;
        /// <summary>
        /// Cleared while settings are loaded so that setting the checkboxes and ticks from code
        /// does not report a user change.
        /// </summary>
        private bool enableSettingsChangedEvent = true;

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// Scratch list that EnumVisual fills. It is emptied at the start of each
        /// UpdateSearchSuggestions call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        /// <summary>
        /// Set only by SettingsModified, and only when the event is unmuted and has a subscriber.
        /// Nothing here resets it except the Changed setter.
        /// </summary>
        private bool changed = false;
        private const string LanguageXMLSection = "Language/SettingsTab/SyncSettings/Mobile";

        private Brush validBrush = null;
        private Brush errorBrush = null;

        private List<AccountSync> accountsList = null;
        /// <summary>
        /// Guards LoadSettings so it runs once. Loaded can fire again whenever the control
        /// re-enters the visual tree, and a second load would re-tick accounts from the saved XML.
        /// </summary>
        private bool settingsLoaded;

        public MobileSettings()
        {
            InitializeComponent();

            this.accountsList = new List<AccountSync>();
        }

        /// <summary>
        /// Each lookup asks App.FindLanguageString for an entry under the Mobile section. The
        /// accounts header is only set when the main window exists.
        /// </summary>
        public void BindToLanguageFile()
        {
            string text = "";
            text = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            txtblkTitle.Text = text;
            // Only a non-empty result is upper-cased. An empty or null lookup is left as first
            // assigned.
            if (!string.IsNullOrEmpty(text)) {
                txtblkTitle.Text = text.ToUpper();
            }
            if (App.MWPMainWindow != null) {
                TxtBlkAccountsHeader.Text = App.FindLanguageString(LanguageXMLSection, "Accounts", "@Text");
            }
            TxtBlkBlacklist.Text = App.FindLanguageString(LanguageXMLSection, "Blacklist", "@Text");
            TxtBlkFriends.Text = App.FindLanguageString(LanguageXMLSection, "Friends", "@Text");
        }

        /// <summary>
        /// Looked up lazily from resources. If "Valid" is not found the field stays null and the
        /// lookup is repeated on the next read.
        /// </summary>
        private Brush ValidBrush
        {
            get
            {
                if (this.validBrush == null)
                    this.validBrush = this.TryFindResource("Valid") as Brush;

                return this.validBrush;
            }
        }

        private Brush ErrorBrush
        {
            get
            {
                if (this.errorBrush == null)
                    this.errorBrush = this.TryFindResource("Error") as Brush;

                return this.errorBrush;
            }
        }

        /// <summary>
        /// The list is rebuilt only when the account count differs from the current rows, so
        /// reloading with the same number of accounts keeps the existing rows and their ticks. A
        /// rebuild keeps the ticks of accounts that were already listed.
        /// </summary>
        private void LoadAccounts()
        {
            IList<EmailAccount> accounts = MWPMainWindow.GetAccounts();

            // A null account list leaves the current rows untouched. For example, with 3 rows and
            // 4 accounts returned, the rows are rebuilt and ticks are matched by UID.
            if (accounts != null && accounts.Count != this.accountsList.Count)
            {
                // ItemsSource is detached before the list is cleared. Assigning the same List
                // instance again later then makes the ListBox re-read it, since List<T> raises no
                // change notifications.
                LstBxAccounts.ItemsSource = null;

                // Ticked UIDs are captured before the Clear below; duplicate UIDs collapse into
                // one entry.
                HashSet<string> tickedAccounts = new HashSet<string>(accountsList.Where(a => a.Enabled).Select(a => a.Account.UID));
                accountsList.Clear();
                AccountSync accountSync;
                foreach (EmailAccount account in accounts)
                {
                    accountSync = new AccountSync();
                    accountSync.Account = account;
                    accountSync.Enabled = tickedAccounts.Contains(account.UID);
                    accountsList.Add(accountSync);
                }

                LstBxAccounts.ItemsSource = accountsList;
            }
        }

        public bool Changed
        {
            get { return this.changed; }
            set { this.changed = value; }
        }

        /// <summary>
        /// Raises UpdateHelpInfo only when it has a subscriber. The other help handlers here funnel
        /// through this with no text.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (this.UpdateHelpInfo != null)
                this.UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Shared handler for user edits. It marks the control changed and forwards the original
        /// sender, but does nothing while loading or when no one listens.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            if (enableSettingsChangedEvent && this.SettingsChanged != null)
            {
                changed = true;
                this.SettingsChanged(sender, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Events are muted around the account and settings load so that programmatic ticks are not
        /// reported. LoadSettings is skipped entirely when there is no main window.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            enableSettingsChangedEvent = false;
            LoadAccounts();
            if (App.MWPMainWindow != null)
            {
                if (!this.settingsLoaded)
                    LoadSettings();
            }
            enableSettingsChangedEvent = true;

            if (App.MWPSettings != null && App.MWPMainWindow != null)
            {
                // Lets the sync settings refresh their shortcuts button once this control's state
                // is in place.
                App.MWPSettings.MWPSyncSettings.UpdateShortcutsButtonState();
            }
        }

        /// <summary>
        /// Clearing the selection raises SelectionChanged again. On that pass SelectedItem is
        /// already null, so it does not loop.
        /// </summary>
        private void LstBxAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // Always make sure the selected item is always null
            if (LstBxAccounts.SelectedItem != null)
                LstBxAccounts.SelectedItem = null;
        }

        /// <summary>
        /// Collects ticked rows in display order. It returns an empty list when none are ticked.
        /// </summary>
        private List<EmailAccount> GetSyncAccounts()
        {
            List<EmailAccount> accounts = new List<EmailAccount>();
            foreach (AccountSync acc in accountsList)
            {
                if (acc.Enabled)
                    accounts.Add(acc.Account);
            }
            return accounts;
        }

        /// <summary>
        /// Both checkboxes must hold true or false. Reading .Value on a null IsChecked throws
        /// InvalidOperationException.
        /// </summary>
        public MobileSyncParams GetSyncParameters()
        {
            return new MobileSyncParams()
            {
                accounts = GetSyncAccounts(),
                blacklist = ChkBxBlacklist.IsChecked.Value,
                friends = ChkBxFriends.IsChecked.Value
            };
        }

        public void SetAccountState(SyncingState state)
        {   
            SetSyncState(state, WaitAnimAccounts, RectAccountsComplete);
        }

        public void SetFriendsState(SyncingState state)
        {
            SetSyncState(state, WaitAnimFriends, RectFriendsComplete);
        }

        public void SetBlacklistState(SyncingState state)
        {
            SetSyncState(state, WaitAnimBlacklist, RectBlacklistComplete);
        }

        public void ClearAllStates()
        {
            SetSyncState(SyncingState.None, WaitAnimAccounts, RectAccountsComplete);
            SetSyncState(SyncingState.None, WaitAnimFriends, RectFriendsComplete);
            SetSyncState(SyncingState.None, WaitAnimBlacklist, RectBlacklistComplete);
        }

        /// <summary>
        /// Drives one pair of indicators: the busy animation and a single rectangle that shows both
        /// success and failure. Hidden, not Collapsed, keeps their layout space reserved.
        /// </summary>
        private void SetSyncState(SyncingState state, WaitAnimation busyAnim, Rectangle completeIcon)
        {
            switch (state)
            {
                case SyncingState.None:
                    busyAnim.Visibility = Visibility.Hidden;
                    completeIcon.Visibility = Visibility.Hidden;
                    break;
                case SyncingState.Syncing:
                    busyAnim.Visibility = Visibility.Visible;
                    completeIcon.Visibility = Visibility.Hidden;
                    break;
                case SyncingState.Complete:
                    busyAnim.Visibility = Visibility.Hidden;
                    // Fill is set on every Complete or Error because the same rectangle serves
                    // both outcomes.
                    completeIcon.Fill = ValidBrush;
                    completeIcon.Visibility = Visibility.Visible;
                    break;
                case SyncingState.Error:
                    busyAnim.Visibility = Visibility.Hidden;
                    completeIcon.Fill = ErrorBrush;
                    completeIcon.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Saved choices only turn accounts on; rows not named in the XML keep their current tick.
        /// A missing FriendsList or Blacklist node leaves its checkbox unchanged.
        /// </summary>
        private void LoadSettings()
        {
            this.enableSettingsChangedEvent = false;
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;
            if (doc != null)
            {
                XmlNode mobile = doc.SelectSingleNode("SyncSettings/Mobile");
                if (mobile != null)
                {
                    HashSet<string> enabledAccounts = new HashSet<string>();
                    // Each Account element holds one UID as its text. The set makes repeated UIDs
                    // harmless.
                    foreach (XmlNode node in mobile.SelectNodes("AccountsToSync/Account"))
                    {
                        if (!enabledAccounts.Contains(node.InnerText))
                            enabledAccounts.Add(node.InnerText);
                    }
                    foreach (AccountSync acc in accountsList)
                    {
                        if (enabledAccounts.Contains(acc.Account.UID))
                            acc.Enabled = true;
                    }

                    XmlNode friends = mobile.SelectSingleNode("FriendsList");
                    if (friends != null)
                    {
                        ChkBxFriends.IsChecked = App.StringToBool(friends.InnerText);
                    }

                    XmlNode blacklist = mobile.SelectSingleNode("Blacklist");
                    if (blacklist != null) {
                        ChkBxBlacklist.IsChecked = App.StringToBool(blacklist.InnerText);
                    }
                }
            }
            // Unmutes events here as well, because this method also mutes them itself.
            this.enableSettingsChangedEvent = true;
            this.settingsLoaded = true;
        }

        /// <summary>
        /// Replaces the whole Mobile node with a freshly built one, so any child element not
        /// produced by CreateMobileNode is dropped. When the document exists, it is expected to
        /// have a SyncSettings root.
        /// </summary>
        public void UpdateSettings()
        {
            XmlDocument doc = SyncSettingsLayout.SyncSettingsXML;

            if (doc != null)
            {
                XmlNode settingsNode = doc.SelectSingleNode("SyncSettings");
                XmlNode mobile = settingsNode.SelectSingleNode("Mobile");
                XmlNode node = CreateMobileNode(doc);
                if (mobile == null)
                    settingsNode.AppendChild(node);
                else
                    settingsNode.ReplaceChild(node, mobile);
            }
        }

        /// <summary>
        /// AccountsToSync is always written, even when empty. The booleans are written with
        /// bool.ToString, which gives "True" or "False", and are read back through
        /// App.StringToBool.
        /// </summary>
        private XmlNode CreateMobileNode(XmlDocument doc)
        {
            XmlElement mobile = doc.CreateElement("Mobile");

            XmlElement accounts = doc.CreateElement("AccountsToSync");
            XmlElement element;

            foreach (AccountSync acc in accountsList)
            {
                if (acc.Enabled)
                {
                    element = doc.CreateElement("Account");
                    element.InnerText = acc.Account.UID;
                    accounts.AppendChild(element);
                }
            }
            mobile.AppendChild(accounts);

            element = doc.CreateElement("FriendsList");
            element.InnerText = ChkBxFriends.IsChecked.Value.ToString();
            mobile.AppendChild(element);

            element = doc.CreateElement("Blacklist");
            element.InnerText = ChkBxBlacklist.IsChecked.Value.ToString();
            mobile.AppendChild(element);

            return mobile;
        }

        /// <summary>
        /// Walks the visual tree depth-first, adding each child before its descendants. An
        /// exception ends the walk of the current element's remaining children, but the caller's
        /// loop at the parent level continues.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    visualList.Add(childVisual);
                    EnumVisual(childVisual);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds SearchSuggestions from the text of labels, checkboxes, group boxes, text
        /// blocks, buttons, text boxes and the items of combo and list boxes. A null Content,
        /// Header or item raises an exception that ends the scan, keeping the suggestions gathered
        /// so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);
            string boundText = "";
            try
            {
                foreach (Visual visual in visualList)
                {
                    // The type checks are independent ifs. When a visual matches more than one,
                    // the later assignment wins.
                    if (visual is Label)
                    {
                        boundText =  (visual as Label).Content.ToString();
                    }
                    if (visual is CheckBox)
                    {
                        boundText = (visual as CheckBox).Content.ToString();
                    }
                    if (visual is GroupBox)
                    {
                        boundText = (visual as GroupBox).Header.ToString();
                    }
                    if (visual is TextBlock)
                    {
                        boundText = (visual as TextBlock).Text.ToString();
                    }
                    if (visual is RadioButton)
                    {
                        boundText = (visual as RadioButton).Content.ToString();
                    }
                    if (visual is Button)
                    {
                        boundText = (visual as Button).Content.ToString();
                    }
                    if (visual is TextBox)
                    {
                        boundText = (visual as TextBox).Text.ToString();
                    }
                    if (visual is ComboBox)
                    {
                        if ((visual as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (visual as ComboBox).Items.Count; i++)
                            {
                                if ((visual as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)(visual as ComboBox).Items[i];
                                    if (item != null)
                                    {
                                        boundText = item.Content.ToString();
                                    }
                                }
                                else if ((visual as ComboBox).Items[i] is string)
                                    boundText = (visual as ComboBox).Items[i].ToString();
                                // Combo box items are added one by one inside the loop. boundText
                                // is then cleared so that the check at the end of the visual loop
                                // does not add the last item a second time.
                                if (!string.IsNullOrEmpty(boundText))
                                    SearchSuggestions.Add(boundText);
                            }
                        }
                        boundText = "";

                    }
                    if (visual is ListBox)
                    {
                        if ((visual as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (visual as ListBox).Items.Count; i++)
                            {
                                if ((visual as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)(visual as ListBox).Items[i];
                                    if (item != null)
                                    {
                                        boundText = item.Content.ToString();
                                    }
                                }
                                else if ((visual as ListBox).Items[i] is string)
                                    boundText = (visual as ListBox).Items[i].ToString();
                                // List box items that are neither ListBoxItem nor string, such as
                                // data-bound rows, leave boundText as it was before this check.
                                if (!string.IsNullOrEmpty(boundText))
                                    SearchSuggestions.Add(boundText);
                            }
                            boundText = "";
                        }
                    }
                    if (!string.IsNullOrEmpty(boundText))
                        SearchSuggestions.Add(boundText);
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses LayoutTransform rather than RenderTransform, so layout reflows to the scaled size.
        /// For example, scale 1.25 makes 100 px of content take 125 px. Each call replaces the
        /// previous transform, so repeated calls do not compound.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform myScaleTransform = new ScaleTransform();
            myScaleTransform.ScaleX = scale;
            myScaleTransform.ScaleY = scale;

            TransformGroup myTransGroup = new TransformGroup();
            myTransGroup.Children.Add(myScaleTransform);

            this.LayoutRoot.LayoutTransform = myTransGroup;
        }
    }
}
