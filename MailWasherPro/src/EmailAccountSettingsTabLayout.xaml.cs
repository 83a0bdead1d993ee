/*
 * Lets the user edit the email accounts held in a list shared with the caller, shown as list box
 * items, with the selected account loaded into four child pages. The pages' events for help text,
 * validity, server type and folders are routed back to the help pane, the save button and the list
 * icons, and each account's AccountChanged marks its item unsaved. Saving validates the general,
 * incoming and outgoing pages in turn, rewrites the accounts file and asks the main window to
 * refresh its accounts. The control also reads default server settings for an address from the
 * shipped server list or from a local bridge's prefs file, and lists IMAP folders on a worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using MWP_API;
using Newtonsoft.Json.Linq;

namespace MailWasherPro
{
    /// <summary>
    /// Settings tab for the email accounts: the account list on the left, and the general,
    /// incoming, outgoing and IMAP folder pages of the selected account.
    /// </summary>
    public partial class EmailAccountSettingsTabLayout : UserControl
    {
        #region Nested types

        public delegate void HelpInfoEventDelegate(HelpInfoEventArgs args);

        /// <summary>
        /// Sent by the settings pages to the help pane: Default restores the stored default text,
        /// Reset reloads it from the language file, and Update shows Text.
        /// </summary>
        public class HelpInfoEventArgs : EventArgs
        {
            public enum ModifyType
            {
                Default,
                Reset,
                Update
            }

            private ModifyType modType;
            private string text;
            private bool setAsDefault;

            public HelpInfoEventArgs(ModifyType modType, string text, bool setAsDefault)
            {
                this.modType = modType;
                this.text = text;
                this.setAsDefault = setAsDefault;
            }

            public ModifyType ModType
            {
                get { return modType; }
            }

            public string Text
            {
                get { return text; }
            }

            public bool SetAsDefault
            {
                get { return setAsDefault; }
            }
        }

        public delegate void IsValidChangedEventDelegate(IsValidChangedEventArgs args);

        public class IsValidChangedEventArgs : EventArgs
        {
            private bool isValid;

            public IsValidChangedEventArgs(bool isValid)
            {
                this.isValid = isValid;
            }

            public bool IsValid
            {
                get { return isValid; }
            }
        }

        /// <summary>
        /// The pages of one account, in tab order.
        /// </summary>
        public enum SubSetting
        {
            General,
            Incoming,
            Outgoing,
            IMAPFolders
        }

        /// <summary>
        /// Default server settings for an address. Loaded is set once the source was read;
        /// settings then holds one entry per protocol found for the address's domain.
        /// </summary>
        public class EmailSettings
        {
            /// <summary>
            /// Loaded true with an empty settings list means the source was read but held nothing
            /// usable for the address.
            /// </summary>
            public bool Loaded;
            public IList<EmailProtocol> settings = new List<EmailProtocol>();
        }

        /// <summary>
        /// One server of the default settings. protocol is "POP3", "IMAP" or "SMTP", secure is
        /// "SSL" for an encrypted connection, and username is the login pattern: it contains '@'
        /// when the full address is the login.
        /// </summary>
        public class EmailProtocol
        {
            public string protocol;
            public string address;
            public int port;
            public string secure;
            public string username;
        }

        #endregion

        /// <summary>
        /// Rewritten whole by SaveAccountsToXML, under the user's application-data directory.
        /// </summary>
        private static readonly string AccountsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Accounts.xml";

        /// <summary>
        /// The server list shipped beside the program: Server[@Domain] elements holding one
        /// Incoming and one or more Outgoing elements.
        /// </summary>
        public static readonly string ServerListFile = AppDomain.CurrentDomain.BaseDirectory + "serverlist.xml";

        public static readonly Brush UnsavedColour = Brushes.DarkOrange;

        private const string LanguageXMLSection = "Language/SettingsTab/EmailAccountSettings";

        /// <summary>
        /// LoadAccounts replaces this with the caller's list, so accounts added or removed here
        /// change that same list.
        /// </summary>
        private List<EmailAccount> accounts = new List<EmailAccount>();
        /// <summary>
        /// The account loaded into the pages, or null; the folder refresh compares against it to
        /// drop results for an account no longer shown.
        /// </summary>
        private EmailAccount selectedAccount;
        /// <summary>
        /// Read in BindToLanguageFile and null until that runs.
        /// </summary>
        private string unsavedReminder;
        /// <summary>
        /// Both taken from the save panel in the constructor, so the rest of the class uses the
        /// panel's button and feedback text as its own.
        /// </summary>
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;

        public EmailAccountSettingsTabLayout()
        {
            InitializeComponent();
            this.BtnSave = SaveSettingsAccounts.SaveButton;
            this.BtnSave.Click += BtnSave_Click;
            // Save starts disabled; it is enabled only while the shown account has changes and
            // valid incoming settings.
            this.BtnSave.IsEnabled = false;
            this.TxtBlkFeedback = SaveSettingsAccounts.Feedback;

            // All four pages share the one help pane, so their help requests go to the same
            // handler.
            MWPGeneralAccountSettings.UpdateHelpInfo += new HelpInfoEventDelegate(UpdateHelpInfo);
            MWPIncomingSettings.UpdateHelpInfo += new HelpInfoEventDelegate(UpdateHelpInfo);
            MWPOutgoingSettings.UpdateHelpInfo += new HelpInfoEventDelegate(UpdateHelpInfo);
            MWPImapFolders.UpdateHelpInfo += new HelpInfoEventDelegate(UpdateHelpInfo);
            MWPIncomingSettings.IsValidChanged += new IsValidChangedEventDelegate(MWPIncomingSettings_IsValidChanged);
            MWPIncomingSettings.ServerTypeChanged += new IncomingSettings.ServerTypeChangedDelegate(MWPIncomingSettings_ServerTypeChanged);
            MWPImapFolders.FoldersChanged += MWPImapFolders_FoldersChanged;
            MWPImapFolders.RefreshFoldersRequest += new MWPEventDelegates.NoArgEventDelegate(MWPImapFolders_RefreshFoldersRequest);

            MWPGeneralAccountSettings.SetWizardState(false);
            MWPIncomingSettings.SetWizardState(false);
            // Starts with no account shown: pages unloaded, tab control and remove button
            // disabled, folder tab hidden.
            ShowAccount(null);
        }

        #region Language and scale

        public void BindToLanguageFile()
        {
            unsavedReminder = App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedReminder");

            string caption = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "@Text");
            // Upper-cased here since this caption comes from the plain lookup; a missing caption
            // leaves the text null instead of throwing.
            TxtBlkCapHelpInfo.Text = caption == null ? null : caption.ToUpper();
            // Also resets the Tag that a later Default request restores.
            ResetHelpInfoDefault();

            TabItmGeneral.Header = App.FindLanguageString(LanguageXMLSection, "GeneralAccountSettings", "@ListText");
            TabItmIncoming.Header = App.FindLanguageString(LanguageXMLSection, "IncomingSettings", "@ListText");
            TabItmOutgoing.Header = App.FindLanguageString(LanguageXMLSection, "OutgoingSettings", "@ListText");
            TabItmIMAPFolders.Header = App.FindLanguageString(LanguageXMLSection, "IMAPSettings", "@ListText");
            TxtBlkAddAccount.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "AddAccount", "@Text");
            TxtBlkRemoveAccount.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "RemoveAccount", "@Text");

            MWPGeneralAccountSettings.BindToLanguageFile();
            MWPIncomingSettings.BindToLanguageFile();
            MWPOutgoingSettings.BindToLanguageFile();
            MWPImapFolders.BindToLanguageFile();
            SaveSettingsAccounts.BindToLanguageFile();
        }

        public void UpdateScale(double scale)
        {
            // Sizes come from this control's own FontSize, so repeated calls do not compound.
            LstBxAccounts.FontSize = this.FontSize * scale;
            TabCtrlAccount.FontSize = this.FontSize * scale;
            TxtBlkCapHelpInfo.FontSize = this.FontSize * scale;
            TxtBlkHelpInfo.FontSize = this.FontSize * scale;
            BtnAddAccount.FontSize = this.FontSize * scale;
            BtnRemoveAccount.FontSize = this.FontSize * scale;
            SaveSettingsAccounts.FontSize = this.FontSize * scale;
        }

        #endregion

        #region Help pane

        private void UpdateHelpInfo(HelpInfoEventArgs args)
        {
            switch (args.ModType)
            {
                case HelpInfoEventArgs.ModifyType.Default:
                    // Tag holds the default help text, set by ResetHelpInfoDefault or by an Update
                    // with SetAsDefault.
                    TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
                    break;

                case HelpInfoEventArgs.ModifyType.Reset:
                    ResetHelpInfoDefault();
                    break;

                case HelpInfoEventArgs.ModifyType.Update:
                    // An Update with null text changes nothing; otherwise the trimmed text is
                    // shown and, with SetAsDefault, also becomes the text Default returns to.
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

        private void ResetHelpInfoDefault()
        {
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        #endregion

        #region Account list

        /// <summary>
        /// Shows the given list, which stays shared with the caller: accounts added or removed
        /// here are added to or removed from it. The selection stays on the same account when it
        /// is still in the list.
        /// </summary>
        public void LoadAccounts(List<EmailAccount> accounts)
        {
            // Kept before the list is replaced so the same account can be selected again.
            EmailAccount previous = selectedAccount;
            // A null list becomes an empty list held by this control alone.
            this.accounts = accounts ?? new List<EmailAccount>();

            // The handler is off while the items are rebuilt, so clearing and refilling do not
            // load accounts one by one; ShowAccount runs once at the end instead.
            LstBxAccounts.SelectionChanged -= LstBxAccounts_SelectionChanged;
            LstBxAccounts.Items.Clear();
            foreach (EmailAccount account in this.accounts)
            {
                AddAccountItem(account);
            }

            // The previous selection wins when it is still in the list, else the first account,
            // else -1 for an empty list; for example a previous account gone from a list of 3
            // selects 0.
            int index = previous == null ? -1 : this.accounts.IndexOf(previous);
            if (index == -1 && this.accounts.Count > 0)
            {
                index = 0;
            }
            LstBxAccounts.SelectedIndex = index;
            LstBxAccounts.SelectionChanged += LstBxAccounts_SelectionChanged;
            // Called directly because SelectedIndex was set while the handler was off.
            ShowAccount(index == -1 ? null : this.accounts[index]);
        }

        /// <summary>
        /// Accounts are equal when their UIDs match. The first account of each UID stays, and the
        /// file is rewritten only when one was removed.
        /// </summary>
        public void RemoveDuplicateAccounts()
        {
            HashSet<string> uids = new HashSet<string>();
            bool removed = false;
            // i steps back after each removal so the item that slid into place is checked too; for
            // UIDs A, B, A, A the loop removes position 2 twice and leaves A, B.
            for (int i = 0; i < accounts.Count; i++)
            {
                if (!uids.Add(accounts[i].UID))
                {
                    // Unhooked so the removed account no longer marks list items unsaved.
                    accounts[i].AccountChanged -= Account_AccountChanged;
                    accounts.RemoveAt(i);
                    LstBxAccounts.Items.RemoveAt(i);
                    i--;
                    removed = true;
                }
            }
            if (removed)
            {
                // With no changed account given, every account with unsaved edits is written as
                // its backup, so removing duplicates does not also save pending edits.
                SaveAccountsToXML(accounts, false, null);
                if (selectedAccount != null && !accounts.Contains(selectedAccount))
                {
                    // Moves the selection to the first account, or to none, when the shown account
                    // was one of the removed duplicates.
                    LstBxAccounts.SelectedIndex = accounts.Count > 0 ? 0 : -1;
                }
            }
        }

        /// <summary>
        /// Drops the stored icon of each account, so every list entry falls back to the default
        /// account icon until a new icon is set.
        /// </summary>
        public void InvalidateFavIcons()
        {
            foreach (MWPListBoxItem item in LstBxAccounts.Items)
            {
                item.Account.FavIconPath = null;
                // With FavIconPath null, SetAccountIcon goes straight to its fallback icon.
                SetAccountIcon(item);
            }
        }

        public void SelectAccount(EmailAccount account, SubSetting subSetting)
        {
            // An account not in the shared list is ignored, leaving the selection and page as they
            // are.
            int index = accounts.IndexOf(account);
            if (index == -1)
            {
                return;
            }
            // The account is selected before a tab because the folder tab's visibility, checked
            // below, follows the account shown.
            LstBxAccounts.SelectedIndex = index;

            switch (subSetting)
            {
                case SubSetting.General:
                    TabItmGeneral.IsSelected = true;
                    break;
                case SubSetting.Incoming:
                    TabItmIncoming.IsSelected = true;
                    break;
                case SubSetting.Outgoing:
                    TabItmOutgoing.IsSelected = true;
                    break;
                case SubSetting.IMAPFolders:
                    // The folder page exists only for IMAP accounts.
                    if (TabItmIMAPFolders.Visibility == Visibility.Visible)
                    {
                        TabItmIMAPFolders.IsSelected = true;
                    }
                    break;
            }
        }

        private MWPListBoxItem AddAccountItem(EmailAccount account)
        {
            MWPListBoxItem item = new MWPListBoxItem();
            item.Account = account;
            item.TextContent = account.AccountName;
            item.UnsavedTooltip = App.FindLanguageString("Language/SettingsTab/Feedback", "Warnings", "UnsavedIconTooltip");
            // An account whose settings are not valid shows the invalid icon state.
            item.ItemState = account.IsValid() ? MWPListBoxItem.IconState.None : MWPListBoxItem.IconState.Invalid;
            SetAccountIcon(item);
            // An account with edits not yet saved from an earlier visit keeps its unsaved mark.
            item.IsUnsaved = account.HasChanged;
            // Removing first keeps a reload from attaching the handler twice.
            account.AccountChanged -= Account_AccountChanged;
            account.AccountChanged += Account_AccountChanged;
            LstBxAccounts.Items.Add(item);
            return item;
        }

        private void SetAccountIcon(MWPListBoxItem item)
        {
            string favIcon = item.Account.FavIconPath;
            // A path that failed before (FavIconUnavailable) is not tried again; a failure here
            // marks the account so later calls go straight to the fallback.
            if (!item.Account.FavIconUnavailable && !string.IsNullOrEmpty(favIcon) && File.Exists(favIcon))
            {
                try
                {
                    item.SetDefaultImage(new BitmapImage(new Uri(favIcon)));
                    return;
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                    item.Account.SetFavIconUnavailable();
                }
            }
            // Fallback: no image, plus the default icon brush from resources when the main window
            // exists; a missing resource key gives a null brush.
            item.SetDefaultImage(null);
            if (App.MWPMainWindow != null)
            {
                item.SetDefaultIconBrush(this.TryFindResource("SettingsSpamToolsFriendsList") as Brush);
            }
        }

        private MWPListBoxItem FindAccountItem(EmailAccount account)
        {
            foreach (MWPListBoxItem item in LstBxAccounts.Items)
            {
                // Matched by object identity, so two accounts with equal fields still map to their
                // own items.
                if (ReferenceEquals(item.Account, account))
                {
                    return item;
                }
            }
            return null;
        }

        private void LstBxAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MWPListBoxItem item = LstBxAccounts.SelectedItem as MWPListBoxItem;
            ShowAccount(item == null ? null : item.Account);
        }

        /// <summary>
        /// Loads the account into the pages. A null account empties and disables them.
        /// </summary>
        private void ShowAccount(EmailAccount account)
        {
            selectedAccount = account;
            // The tabs and the remove button are usable only while an account is shown.
            TabCtrlAccount.IsEnabled = account != null;
            BtnRemoveAccount.IsEnabled = account != null;
            // Clears any folder error left from the previous account.
            MWPImapFolders.SetErrorMessageState(false);

            if (account == null)
            {
                MWPGeneralAccountSettings.UnloadAccount();
                MWPIncomingSettings.UnloadAccount();
                MWPImapFolders.ClearFolderList();
                TabItmIMAPFolders.Visibility = Visibility.Collapsed;
                BtnSave.IsEnabled = false;
                TxtBlkFeedback.Text = "";
                return;
            }

            MWPGeneralAccountSettings.LoadAccount(account, accounts);
            MWPIncomingSettings.LoadAccount(account);
            MWPOutgoingSettings.LoadAccount(account);
            // Runs before the folders load, so the folder tab shows only for IMAP and IMAP_SSL
            // accounts.
            SetFolderPageState(account.IncomingType);
            // When loading the account's folders returns false the page is cleared, so the
            // previous account's folders are not left on screen.
            if (!MWPImapFolders.LoadFoldersFromAccount(account))
            {
                MWPImapFolders.ClearFolderList();
            }

            // Save needs pending changes and valid incoming settings; the reminder shows whenever
            // there are changes, even while invalid settings keep Save disabled.
            BtnSave.IsEnabled = account.HasChanged && MWPIncomingSettings.IsValid;
            TxtBlkFeedback.Text = account.HasChanged ? unsavedReminder : "";
            TxtBlkFeedback.Foreground = UnsavedColour;
        }

        private void SetFolderPageState(EmailAccount.ServerType type)
        {
            // Any other server type hides the folder tab, and if that tab was showing, Incoming is
            // selected so a hidden tab is not left selected.
            bool imap = type == EmailAccount.ServerType.IMAP || type == EmailAccount.ServerType.IMAP_SSL;
            TabItmIMAPFolders.Visibility = imap ? Visibility.Visible : Visibility.Collapsed;
            if (!imap && TabItmIMAPFolders.IsSelected)
            {
                TabItmIncoming.IsSelected = true;
            }
        }

        /// <summary>
        /// A new account starts blank on the general page. It is written to the file only once it
        /// has been saved from here.
        /// </summary>
        private void BtnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            EmailAccount account = new EmailAccount();
            account.AccountName = App.FindLanguageString(LanguageXMLSection, "AddAccount", "NewAccountName");
            // Added to the shared list at once, so the caller's list holds the new account before
            // any save.
            accounts.Add(account);
            MWPListBoxItem item = AddAccountItem(account);
            // Set by hand rather than from HasChanged, so a blank new account always shows as
            // unsaved.
            item.IsUnsaved = true;
            // Selecting the item loads the blank account into the pages before the name box takes
            // focus.
            LstBxAccounts.SelectedItem = item;
            TabItmGeneral.IsSelected = true;
            MWPGeneralAccountSettings.FocusAccountName();
        }

        private void BtnRemoveAccount_Click(object sender, RoutedEventArgs e)
        {
            EmailAccount account = selectedAccount;
            if (account == null)
            {
                return;
            }
            // The confirmation text is followed by the account name; Trim removes the leading
            // space when the language text is missing.
            string question = App.FindLanguageString(LanguageXMLSection, "RemoveAccount", "Confirm") + " " + account.AccountName;
            if (MessageBox.Show(question.Trim(), "", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Kept before removal so the selection can stay at the same position.
            int index = LstBxAccounts.SelectedIndex;
            account.AccountChanged -= Account_AccountChanged;
            accounts.Remove(account);
            LstBxAccounts.Items.Remove(FindAccountItem(account));
            // The file is rewritten at once without the account; other accounts with unsaved edits
            // are written as their backups.
            SaveAccountsToXML(accounts, false, null);

            // Selects the account that moved into the removed one's place, or the new last one:
            // removing position 2 of 3 selects 1; removing the only account gives -1.
            LstBxAccounts.SelectedIndex = Math.Min(index, accounts.Count - 1);
            if (LstBxAccounts.SelectedIndex == -1)
            {
                // Called directly since the selection may already be -1 after the item was
                // removed, so no SelectionChanged is raised to empty the pages.
                ShowAccount(null);
            }
            UpdateMainWindowAccounts();
        }

        private void Account_AccountChanged(object sender, EmailAccount.AccountChangedEventArgs args)
        {
            // Accounts can change from the pages' worker threads; the list belongs to the UI
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new EmailAccount.AccountChangedEventDelegate(Account_AccountChanged), sender, args);
                return;
            }

            // Items are found by object, so an event from an account already removed from the list
            // finds no item and is dropped.
            EmailAccount account = sender as EmailAccount;
            MWPListBoxItem item = FindAccountItem(account);
            if (item == null)
            {
                return;
            }
            // Any change marks the item unsaved; only a name change also relabels it.
            item.IsUnsaved = true;
            if (args.Changed == EmailAccount.AccountChangedEventArgs.FieldChanged.AccountName)
            {
                item.TextContent = account.AccountName;
            }
            // Only the shown account drives the save button and reminder; other accounts just keep
            // their unsaved mark.
            if (ReferenceEquals(account, selectedAccount))
            {
                BtnSave.IsEnabled = MWPIncomingSettings.IsValid;
                TxtBlkFeedback.Text = unsavedReminder;
                TxtBlkFeedback.Foreground = UnsavedColour;
            }
        }

        #endregion

        #region Page events

        private void MWPIncomingSettings_IsValidChanged(IsValidChangedEventArgs args)
        {
            // Validity comes from the incoming page, which holds the selected account, so that
            // account's icon is updated.
            MWPListBoxItem item = FindAccountItem(selectedAccount);
            if (item != null)
            {
                item.ItemState = args.IsValid ? MWPListBoxItem.IconState.None : MWPListBoxItem.IconState.Invalid;
            }
            BtnSave.IsEnabled = args.IsValid && selectedAccount != null && selectedAccount.HasChanged;
        }

        private void MWPIncomingSettings_ServerTypeChanged(IncomingSettings.ServerTypeChangedEventArgs args)
        {
            SetFolderPageState(args.NewType);
        }

        /// <summary>
        /// The folder choice is kept in the account as the folder page's XML.
        /// </summary>
        private void MWPImapFolders_FoldersChanged(object sender, EventArgs e)
        {
            if (selectedAccount != null)
            {
                // Also called after a server refresh, so the freshly loaded folders reach the
                // account as a user edit would.
                selectedAccount.IMAPFolders = MWPImapFolders.GetFoldersXML().DocumentElement;
                selectedAccount.SetFoldersChanged();
            }
        }

        /// <summary>
        /// Lists the folders on the server on a worker thread and loads them into the folder page,
        /// keeping the folders that were checked.
        /// </summary>
        private void MWPImapFolders_RefreshFoldersRequest(object sender)
        {
            // Captured so the callback can tell whether another account was selected while the
            // worker ran.
            EmailAccount account = selectedAccount;
            if (account == null || App.MailAPI == null)
            {
                return;
            }
            MWPImapFolders.SetErrorMessageState(false);
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;

            // The server call blocks, so it runs on a pool thread; only the dispatcher callback
            // touches controls.
            ThreadPool.QueueUserWorkItem(delegate
            {
                XmlDocument doc = null;
                try
                {
                    // With OAuth the stored Base64 access token is sent in place of the password.
                    string password = account.UseOAUTH && !string.IsNullOrEmpty(account.AccessToken) ? account.AccessToken : account.Password;
                    eSSLmode sslmode = account.IncomingSSL ? eSSLmode.eImplicitSSL : eSSLmode.eNoSSL;
                    string xmlFolders = App.MailAPI.GetIMAPfolders(account.AccountNameSimple, account.UID, account.IncomingAddress,
                        account.IncomingPort, account.Username, password, eLoginType.eLogin, sslmode, account.UseOAUTH, "");
                    doc = new XmlDocument();
                    doc.LoadXml(xmlFolders);
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                    // Any failure, including text the XML parser rejects, ends as null and shows
                    // the folder error once back on the UI thread.
                    doc = null;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The progress bar is reset even when the result is then dropped.
                    progressBar.IsIndeterminate = false;
                    progressBar.Visibility = Visibility.Collapsed;
                    // A result for an account no longer shown is discarded, so it cannot replace
                    // the current account's folders.
                    if (!ReferenceEquals(account, selectedAccount))
                    {
                        return;
                    }
                    // A root element with no children counts as a failure, the same as an
                    // exception.
                    if (doc == null || doc.DocumentElement == null || !doc.DocumentElement.HasChildNodes)
                    {
                        MWPImapFolders.SetErrorMessageState(true);
                        return;
                    }
                    MWPImapFolders.LoadFoldersFromServer(doc);
                    MWPImapFolders_FoldersChanged(this, EventArgs.Empty);
                }));
            });
        }

        #endregion

        #region Saving

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (selectedAccount == null)
            {
                return;
            }
            // Pages are checked in order general, incoming, outgoing; the first error stops the
            // save and is shown, and later pages are not checked.
            string error = MWPGeneralAccountSettings.ValidateSettings();
            if (error == null)
            {
                error = MWPIncomingSettings.ValidateSettings();
            }
            if (error == null)
            {
                error = MWPOutgoingSettings.ValidateSettings();
            }
            if (error != null)
            {
                SaveSettingsAccounts.DisplaySaveFailure(error);
                return;
            }

            SaveAccount(selectedAccount);
            SaveSettingsAccounts.DisplaySaveSuccess();
        }

        /// <summary>
        /// Saves the account shown after its incoming sign-in changed, for example once an OAuth
        /// token was obtained.
        /// </summary>
        public void SaveIncomingOAuth()
        {
            if (selectedAccount != null)
            {
                SaveAccount(selectedAccount);
            }
        }

        private void SaveAccount(EmailAccount account)
        {
            // Only this account's unsaved edits are written; other changed accounts go out as
            // their backups, so saving one account never commits another's pending edits.
            SaveAccountsToXML(accounts, false, account);
            // Clearing the changed state means later saves of other accounts write this one as it
            // stands rather than from its backup.
            account.ResetChanged();

            MWPListBoxItem item = FindAccountItem(account);
            if (item != null)
            {
                item.IsUnsaved = false;
                item.TextContent = account.AccountName;
                item.ItemState = account.IsValid() ? MWPListBoxItem.IconState.None : MWPListBoxItem.IconState.Invalid;
            }
            if (ReferenceEquals(account, selectedAccount))
            {
                BtnSave.IsEnabled = false;
                TxtBlkFeedback.Text = "";
            }
            UpdateMainWindowAccounts();
        }

        private void UpdateMainWindowAccounts()
        {
            if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.UpdateLeftPanelAccounts();
            }
        }

        /// <summary>
        /// Writes the accounts file. With saveChanges every account is written as it stands.
        /// Otherwise only changedAccount is written with its unsaved changes; other changed
        /// accounts are written as they were last saved (their backup). Accounts without valid
        /// settings (a new account not yet filled in) are left out.
        /// </summary>
        public static void SaveAccountsToXML(IList<EmailAccount> accounts, bool saveChanges, EmailAccount changedAccount)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Accounts");
            doc.AppendChild(root);

            foreach (EmailAccount account in accounts)
            {
                EmailAccount toSave = account;
                // Worked case with saveChanges false: A changed and being saved, B changed, C
                // unchanged gives A's current fields, B's backup and C as it stands.
                if (!saveChanges && account.HasChanged && !ReferenceEquals(account, changedAccount))
                {
                    toSave = account.Backup;
                }
                // A missing backup, as for an account never saved, or one without valid settings
                // is skipped.
                if (toSave != null && toSave.IsValid())
                {
                    root.AppendChild(toSave.ToXmlElement(doc));
                }
            }

            try
            {
                // A failure to write is logged and not rethrown.
                doc.Save(AccountsFile);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        #endregion

        #region Default server settings

        /// <summary>
        /// Default server settings for the address's domain from the server list. Loaded stays
        /// false when the list cannot be read.
        /// </summary>
        public EmailSettings GetDefaultEmailSettings(string email)
        {
            EmailSettings emailSettings = new EmailSettings();
            // at < 1 rejects a null address, one without '@' and one starting with '@'.
            int at = email == null ? -1 : email.IndexOf('@');
            if (at < 1 || !File.Exists(ServerListFile))
            {
                return emailSettings;
            }
            // Everything after the first '@', trimmed; with '@' at index 4 the domain starts at
            // index 5.
            string domain = email.Substring(at + 1).Trim();

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver the parser fetches no external resources named by the file.
                doc.XmlResolver = null;
                doc.Load(ServerListFile);
                // Set once the file parses and before any domain matches, so Loaded with no
                // entries means the domain is not listed.
                emailSettings.Loaded = true;

                foreach (XmlElement server in doc.GetElementsByTagName("Server"))
                {
                    // Case-insensitive domain match; only the first matching Server element is
                    // used, through the break below.
                    if (!server.GetAttribute("Domain").Equals(domain, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (XmlNode node in server.ChildNodes)
                    {
                        XmlElement element = node as XmlElement;
                        // Incoming and Outgoing children become entries in document order; other
                        // nodes are skipped.
                        if (element != null && (element.Name == "Incoming" || element.Name == "Outgoing"))
                        {
                            emailSettings.settings.Add(ReadServerEntry(element, email, at));
                        }
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            return emailSettings;
        }

        private static EmailProtocol ReadServerEntry(XmlElement element, string email, int at)
        {
            EmailProtocol protocol = new EmailProtocol();
            // Outgoing is always SMTP; Incoming takes its Type attribute upper-cased, so a missing
            // Type gives an empty protocol.
            protocol.protocol = element.Name == "Outgoing" ? "SMTP" : element.GetAttribute("Type").ToUpper();
            protocol.address = element.GetAttribute("Address");

            bool ssl;
            // A missing or unparsable SSL attribute reads as false; a SecurityType of SSL turns
            // encryption on either way.
            bool.TryParse(element.GetAttribute("SSL"), out ssl);
            ssl = ssl || "SSL".Equals(element.GetAttribute("SecurityType"), StringComparison.OrdinalIgnoreCase);
            protocol.secure = ssl ? "SSL" : "";

            // Without a port the protocol's standard one is used, as the account's server types
            // number them.
            if (!int.TryParse(element.GetAttribute("Port"), out protocol.port))
            {
                EmailAccount.ServerType type;
                // The lookup name is the protocol plus _SSL when encrypted, so IMAP with SSL looks
                // up IMAP_SSL; a name with no matching member leaves the port 0 from the failed
                // parse.
                if (Enum.TryParse(protocol.protocol + (ssl ? "_SSL" : ""), out type))
                {
                    protocol.port = (int)type;
                }
            }

            bool fullUsername;
            bool.TryParse(element.GetAttribute("FullUsername"), out fullUsername);
            // FullUsername true gives the whole address as login, otherwise the part before '@':
            // with '@' at index 4, the first four characters.
            protocol.username = fullUsername ? email : email.Substring(0, at);
            return protocol;
        }

        /// <summary>
        /// The local ports of Proton Mail Bridge, read from the bridge's settings file. Loaded
        /// stays false when the bridge has no settings file.
        /// </summary>
        public EmailSettings GetProtonMailBridgeSettings(string email)
        {
            EmailSettings bridge = new EmailSettings();
            // The prefs file is looked for under the roaming application-data folder.
            string prefsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "protonmail", "bridge", "prefs.json");
            if (!File.Exists(prefsFile))
            {
                return bridge;
            }

            try
            {
                // A key missing from the file gives a null port, which AddBridgeEntry skips, so
                // Loaded can be true with fewer than two entries.
                JObject prefs = JObject.Parse(File.ReadAllText(prefsFile));
                // IMAP is added without SSL; only SMTP takes its SSL flag from the file.
                AddBridgeEntry(bridge, "IMAP", (string)prefs["user_port_imap"], false, email);
                AddBridgeEntry(bridge, "SMTP", (string)prefs["user_port_smtp"], "true".Equals((string)prefs["user_ssl_smtp"], StringComparison.OrdinalIgnoreCase), email);
                bridge.Loaded = true;
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            return bridge;
        }

        private static void AddBridgeEntry(EmailSettings bridge, string protocolName, string port, bool ssl, string email)
        {
            EmailProtocol protocol = new EmailProtocol();
            // A missing or non-numeric port adds no entry.
            if (!int.TryParse(port, out protocol.port))
            {
                return;
            }
            protocol.protocol = protocolName;
            // The bridge listens on this machine only.
            protocol.address = "127.0.0.1";
            protocol.secure = ssl ? "SSL" : "";
            // The login is always the full address.
            protocol.username = email;
            bridge.settings.Add(protocol);
        }

        #endregion
    }
}
