/*
 * Runs a dialog that mails an invitation to chosen recipients. On load a thread-pool worker
 * imports contacts, marshals each one onto the UI thread into the sorted friends list, and then
 * refreshes the list and clears the wait cursor. Recipients come from the friends list (button or
 * double-click) or typed addresses, are kept in an observable list without duplicates, and that
 * list's visibility follows its count. Typing in the search box restarts a one-shot timer whose
 * callback is marshalled back to the dispatcher. Send builds the message from language-file parts
 * and the recipients, then either hands the account's UID to the main window's OAuth sender on a
 * worker thread or calls the mail API directly with login type, credentials and SSL mode taken
 * from the account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Collections.ObjectModel;
using System.Collections;
using System.Windows.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for TellAFriend.xaml
    /// </summary>
    public partial class TellAFriend : Window
    {
        #region Publics
        /// <summary>
        /// Root path inside the language document under which every label, tooltip and template of
        /// this window is looked up.
        /// </summary>
        private static string LanguageXMLSection = "Language/TellAFriend";
        #endregion
        #region Privates
        /// <summary>
        /// One imported contact; it derives from DependencyObject so it can be bound as a list item
        /// and is ordered by Sort through CompareTo.
        /// </summary>
        private class Friend : DependencyObject, IComparable<Friend>
        {

            public string Name { set; get; }
            public string Email { set; get; }
            /// <summary>
            /// Name followed by email, built once in the constructor, so ContainsString matches
            /// either part, without regard to case.
            /// </summary>
            private string searchString = "";
            public Friend() { }
            public Friend(string name, string email)
            {
                // An empty name is stored as null, which CompareTo uses to put unnamed contacts in
                // their own group ordered by email.
                this.Name = string.IsNullOrEmpty(name) ? null : name;
                this.Email = email;
                this.searchString += name + email;
            }

            public override string ToString()
            {
                return this.Email;
            }
            public bool ContainsString(string str)
            {
                return this.searchString.IndexOf(str, StringComparison.OrdinalIgnoreCase) > -1;
            }

            /// <summary>
            /// With a name, ordering is ordinal-culture string comparison of the names; a null
            /// other name yields 1. Without a name, email decides only if the other also has no
            /// name; every remaining case returns -1.
            /// </summary>
            public int CompareTo(Friend other)
            {
                int result = -1;

                if (other != null)
                {
                    if (Name != null)
                    {
                        result = Name.CompareTo(other.Name);
                    }
                    else if (other.Name == null && Email != null)
                    {
                        result = Email.CompareTo(other.Email);
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Bound directly as the friends list source; List raises no change events, so the view
        /// only updates on an explicit Items.Refresh.
        /// </summary>
        List<Friend> friendsList = new List<Friend>();
        private List<Friend> friendsListSearch = new List<Friend>();
        /// <summary>
        /// Lower-cased or typed recipient addresses; its change event drives the To list's
        /// visibility and BuildEmail joins it into the recipient line.
        /// </summary>
        ObservableCollection<string> toList = new ObservableCollection<string>();

        /// <summary>
        /// Milliseconds of typing quiet before the search callback fires.
        /// </summary>
        private const int searchDelay = 300;
        /// <summary>
        /// Created with no due time, so it stays idle until TxtBxSearch_TextChanged arms it.
        /// </summary>
        System.Threading.Timer searchDelayTimer;
        /// <summary>
        /// Set around the search callback; while true, PreviewTextInput swallows keystrokes.
        /// </summary>
        bool searchingInProgress = false;
        #endregion
        #region ConstructStuff

        public TellAFriend()
        {
            this.InitializeComponent();

            // Dropping the window's local resources lets the dark high-contrast theme apply
            // instead of the window's own styles.
            if (App.IsHighContrastDark)
                this.Resources.Clear();
                        
            LstBxFriends.ItemsSource = friendsList;            
            LstBxTo.ItemsSource = toList;
            toList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(ToList_CollectionChanged);
                        
            // Wait cursor stays until ImportDoneUpdateUI clears it after contact import.
            this.Cursor = Cursors.Wait;
            this.searchDelayTimer = new System.Threading.Timer(new TimerCallback(this.SearchDelayTimerCallback));            
            this.BindToLanguageFile();
        }

        private void ToList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            LstBxTo.Visibility = toList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void BindToLanguageFile()
        {
            LblTitle.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Header");

            TxtBlkTo.Text = App.FindLanguageString(LanguageXMLSection, "To", "@Text");            
            TxtBlkAddEmailOverlay.Text = App.FindLanguageString(LanguageXMLSection,"AddEmail","Overlay");
            TxtBlkAdd.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "AddButton", "@Text");
            BtnAdd.ToolTip = App.FindLanguageString(LanguageXMLSection, "AddButton", "ToolTip");

            TxtBlkMessage.Text = App.FindLanguageString(LanguageXMLSection, "Message", "@Text");
            TxtBlkSubjectLabel.Text = App.FindLanguageString(LanguageXMLSection, "Message/Subject", "@Text");
            TxtBxSubject.Text = App.FindLanguageString(LanguageXMLSection, "Message/Subject", "TextTemplate");
            TxtBlkBodyLabel.Text = App.FindLanguageString(LanguageXMLSection, "Message/Body", "@Text");                        
            TxtBxBody.Text = App.FindLanguageString(LanguageXMLSection, "Message/Body", "TextTemplate");

            TxtBlkSendAccount.Text = App.FindLanguageString(LanguageXMLSection, "SendAccount", "@Text");
            BtnSend.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "SendButton", "@Text");
            BtnSend.ToolTip = App.FindLanguageString(LanguageXMLSection, "SendButton", "ToolTip");
            BtnCancel.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "CancelButton", "@Text");
            BtnCancel.ToolTip = App.FindLanguageString(LanguageXMLSection, "CancelButton", "ToolTip");
            
            TxtBlkFriendsListHeader.Text = App.FindLanguageString(LanguageXMLSection, "FriendsList", "@Text");
            // Shared static text used by the name converter for contacts whose Name is null.
            TellAFriendNameConverter.NoNameString = App.FindLanguageString(LanguageXMLSection,"FriendsList","NoNameText");
            
        }

        public void FillAccountsComboBox(IList<EmailAccount> accounts)
        {
            var cbItems = CmbBxSendAccount.Items;
            cbItems.Clear();
            foreach (var acct in accounts)
            {
                // Only accounts able to send mail are offered, so the selected item in
                // BtnSend_Click always has CanSendMail true.
                if (acct.CanSendMail) cbItems.Add(acct);
            }
            cbItems.Refresh();
        }

        public EmailAccount SelectedAccount { set { CmbBxSendAccount.SelectedItem = value; } }
        
        #endregion

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Focus();
            // Contact import may be slow, so it runs on a pool thread and reports back through the
            // XThread helpers.
            System.Threading.ThreadPool.QueueUserWorkItem(this.ImportFriends);
            if (App.MWPMainWindow != null)
            {
                this.borderCaption.Background = App.MWPMainWindow.CustomBackground;
                this.borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
                if (App.MWPMainWindow.InterUIUsed)
                {
                    this.LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }

            if (App.WinDisplayScale > 1)
            {
                // Example: at scale 1.25 the window becomes 520 by 576.
                Width = 650 / App.WinDisplayScale;
                Height = 720 / App.WinDisplayScale;
            }

        }

        private void ImportFriends(object o)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // The dictionary is filled keyed by address with the display name as value, hence
            // Value is passed as name and Key as email below.
            Utils.ContactImporter.ImportContactsFromEXE(dict);
            foreach (KeyValuePair<string,string> kvp in dict)
            {
                this.XThreadAddToFriendsList(kvp.Value, kvp.Key);
            }
            // Sorting happens after all adds so the single refresh in ImportDoneUpdateUI shows the
            // final order.
            friendsList.Sort();
            XThreadImportDoneUpdateUI();
        }

        private void XThreadAddToFriendsList(string name, string email)
        {
            if (!App.IsMainThread)
            {
                // Dispatcher.Invoke blocks the worker until the add has run on the UI thread,
                // keeping adds in import order.
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadTwoArgsDelegate(this.AddToFriendsList), name, email);
            }
            else
            {
                this.AddToFriendsList(name, email);
            }
        }

        void AddToFriendsList(object o1, object o2)
        {
            Friend friend = new Friend((string)o1, (string)o2);
            friendsList.Add(friend);
        }


        private void XThreadImportDoneUpdateUI()
        {
            if (!App.IsMainThread)
            {
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(this.ImportDoneUpdateUI));
            }
            else
            {
                this.ImportDoneUpdateUI();
            }
        }

        void ImportDoneUpdateUI()
        {
            this.Cursor = null;
            // Needed because friendsList is a plain List whose additions the ListBox cannot
            // observe.
            this.LstBxFriends.Items.Refresh();
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnAddContact_Initialized(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                btn.ToolTip = App.FindLanguageString(LanguageXMLSection, "FriendsList/Add", "ToolTip");
            }
        }
        private void BtnAddContact_Click(object sender, RoutedEventArgs e)
        {
            AddDataContextItem(sender as Button);            
        }

        private void GrdFriendContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click on a contact row adds it; single clicks just select.
            if (e.ClickCount == 2)
            {
                AddDataContextItem(sender as Grid);
            }
        }

        private void AddDataContextItem(FrameworkElement element)
        {
            if (element != null)
            {
                Friend friend = element.DataContext as Friend;
                if (friend != null)
                {
                    // Addresses from the friends list are lower-cased before the duplicate check,
                    // so the same contact added twice in different case is kept once.
                    string email = friend.Email.ToLower();
                    if (!this.toList.Contains(email))
                    {
                        this.toList.Add(email);
                    }
                }
            }
        }

        private void BtnDelete_Initialized(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                btn.Content = App.FindLanguageString(LanguageXMLSection, "DeleteButton", "@Text");
                btn.ToolTip = App.FindLanguageString(LanguageXMLSection, "DeleteButton", "ToolTip");
            }
        }
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement feSender = sender as FrameworkElement;
            if (feSender != null && feSender.DataContext!=null)
            {
                // Each To item's DataContext is the address string itself, so ToString yields the
                // exact entry to remove.
                this.toList.Remove(feSender.DataContext.ToString());
            }
        }

        private void TxtBxAddEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Add is enabled by any non-empty text; the format check happens in BtnAdd_Click.
            this.BtnAdd.IsEnabled = !string.IsNullOrEmpty(this.TxtBxAddEmail.Text);
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string email = this.TxtBxAddEmail.Text;
            // A typed address is added as entered, only if it passes ValidateEmail and is not
            // already listed by exact string match.
            if (EmailAccount.ValidateEmail(email) && !this.toList.Contains(email))
            {                
                this.toList.Add(email);                
            }
            

        }
        #region Search
        private void TxtBxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void TxtBxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
        }
        private void TxtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (friendsList.Count > 0)
            {
                // Each keystroke resets the one-shot due time, so the callback fires once, 300 ms
                // after the last change; Infinite stops it repeating.
                searchDelayTimer.Change(searchDelay, System.Threading.Timeout.Infinite);
            }
        }

        private void SearchDelayTimerCallback(object o)
        {
            // The flag lets an overlapping callback return at once instead of running a second
            // search.
            if (!searchingInProgress)
            {
                searchingInProgress = true;
                this.XThreadExecuteSearch();
                searchingInProgress = false;
            }
        }

        private void XThreadExecuteSearch()
        {
            if (!App.IsMainThread)
            {
                // Timer callbacks arrive on a pool thread, so the search is pushed onto the
                // dispatcher and this call waits for it.
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(this.ExecuteSearch));
            }
            else
            {
                this.ExecuteSearch();
            }
        }

        private void ExecuteSearch()
        {
            
            
        }

        private void TxtBxSearch_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled drops keystrokes typed while a search callback is running.
            if (searchingInProgress) e.Handled = true;
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            
        }
        #endregion

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // With no account selected nothing is sent, but the dialog still closes with a true
            // result below.
            EmailAccount account = this.CmbBxSendAccount.SelectedItem as EmailAccount;
            if (account != null)
            {
                MWP_API.MWPapi api = App.MailAPI;
                string msg = this.BuildEmail();
                // Clearing first leaves only this one message, under the TellAFriend identifiers,
                // in the API's send list.
                api.ClearMessageToSendMailList();
                api.AddMessageToSendMailList("TellAFriend", "TellAFriend", msg);
                
                string username = "";
                string pwd1 = "";
                MWP_API.eLoginType ltType;
                // Explicit outgoing auth uses the outgoing credentials, UseIncoming reuses the
                // incoming ones, and any other type sends without login as SMTP only.
                switch (account.OutgoingAuthType)
                {
                    case EmailAccount.ServerDetail.AuthType.Auth:
                        // The security switch below can override these login types.
                        ltType = MWP_API.eLoginType.cncPop3Smtp;
                        username = account.OutgoingUsername;
                        pwd1 = account.OutgoingPassword;
                        break;
                    case EmailAccount.ServerDetail.AuthType.UseIncoming:
                        ltType = MWP_API.eLoginType.cncPop3Smtp;
                        username = account.Username;
                        pwd1 = account.Password;
                        break;
                    default:
                        ltType = MWP_API.eLoginType.cncSmtpOnly;
                        break;
                }

                // OAuth accounts are exempt from the prompt; for the rest an empty stored password
                // triggers a modal prompt that may fill it in.
                if (account.OutgoingAuthType == EmailAccount.ServerDetail.AuthType.Auth
                    && string.IsNullOrEmpty(account.OutgoingPassword)
                    && !account.UseOAUTH)
                {
                    PasswordPrompt pwPrompt = new PasswordPrompt(account, true);
                    pwPrompt.Owner = this;
                    // A minimized owner cannot anchor the prompt, so it is centred on screen and
                    // kept on top; otherwise it opens offset 100 units from this window.
                    if (this.WindowState == System.Windows.WindowState.Minimized)
                    {
                        pwPrompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        pwPrompt.Topmost = true;
                    }
                    else
                    {
                        pwPrompt.WindowStartupLocation = WindowStartupLocation.Manual;
                        pwPrompt.Left = this.Left + 100;
                        pwPrompt.Top = this.Top + 100;
                    }
                    pwPrompt.ShowDialog();
                    // If the prompt left the password empty, sending is abandoned without setting
                    // DialogResult.
                    if (string.IsNullOrEmpty(account.OutgoingPassword)) return;                    
                    pwd1 = account.OutgoingPassword;
                }

                // CRAM-MD5, NTLM and TLS replace the login type chosen above; SSL and other values
                // leave it, SSL being handled by the implicit-SSL mode instead.
                switch (account.OutgoingSecurity)
                {
                    case EmailAccount.SecurityType.CRAM5:
                        ltType = MWP_API.eLoginType.eCramMD5;
                        break;
                    case EmailAccount.SecurityType.NTLM:
                        ltType = MWP_API.eLoginType.eNTLM;
                        break;
                    case EmailAccount.SecurityType.TLS:
                        ltType = MWP_API.eLoginType.eTLS;
                        break;
                }

                bool isOauth = account.UseOAUTH;
                MWP_API.eSSLmode sslmode = (account.OutgoingSecurity==EmailAccount.SecurityType.SSL)? MWP_API.eSSLmode.eImplicitSSL: MWP_API.eSSLmode.eNoSSL;

                // OAuth sends are delegated to the main window by account UID on a pool thread;
                // without a main window nothing is sent.
                if (account.UseOAUTH)
                {                    
                    if (App.MWPMainWindow != null)
                    {
                        string uid = account.UID;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(App.MWPMainWindow.SendTellAFriendEmailThread), uid);
                    }
                }
                else
                {
                    // Sends the message queued above for the TellAFriend identifiers using the
                    // account's outgoing server, port, credentials, login type and SSL mode.
                    api.SendMailList("TellAFriend", "TellAFriend",
                    account.OutgoingAddress,
                    account.OutgoingPort,
                    username,
                    pwd1,
                    ltType,
                    sslmode, isOauth, 100);
                }


            }
            this.DialogResult = true;
        }

        private string BuildEmail()
        {
            MWP_API.MWPemails api = new MWP_API.MWPemails();
            string subjectPart = "";
            string bodyPart = "";
            // Subject and body templates are read from the language file as well as the parts
            // fetched below.
            string subjectTemplate = App.FindLanguageString(LanguageXMLSection, "Message/Subject", "Template");
            string bodyTemplate = App.FindLanguageString(LanguageXMLSection, "Message/Body", "Template");

            // Subject and body are filled by reference from the language document section for this
            // message.
            api.GetMessageParts(App.GetLanguageDocument(), "Language/TellAFriend/Message", ref subjectPart, ref bodyPart);

            #region Replace line-break characters between DIV tags with <BR>
            int prevLocation = 0;
            // The search continues while a '聃' marker is found after index 0.
            int lnBrIndex = bodyPart.IndexOf('聃');
            while (lnBrIndex > 0)
            {
                string beg;
                // Bounds keep both substrings inside the string; example: in "ab<DIV>聃</DIV>x"
                // (length 15) the marker at 7 passes because 6 < 7 < 8.
                if (lnBrIndex > 6 && lnBrIndex < bodyPart.Length - 7)
                {
                    beg = "";
                    string end = "";

                    try
                    {
                        // Five characters before and six after the marker are compared with the
                        // opening and closing DIV tags, ignoring case.
                        beg = bodyPart.Substring(lnBrIndex - 5, 5);
                        end = bodyPart.Substring(lnBrIndex + 1, 6);
                        if (beg.Equals("<DIV>", StringComparison.OrdinalIgnoreCase)
                            && end.Equals("</DIV>", StringComparison.OrdinalIgnoreCase))
                        {
                            // The single marker becomes the four-character "<BR>", growing the
                            // body by three characters.
                            bodyPart = bodyPart.Remove(lnBrIndex, 1);
                            bodyPart = bodyPart.Insert(lnBrIndex, "<BR>");
                        }
                    }
                    catch { }
                }
                // Searching resumes just past the marker's position; after a replacement that
                // lands inside "<BR>", which holds no marker.
                prevLocation = lnBrIndex + 1;
                lnBrIndex = bodyPart.IndexOf('聃', prevLocation);
            } // Replacement of '聃' to '<BR>' completed
            #endregion

            // The selected account supplies its default address for both sender arguments of the
            // message builder.
            string from = ((EmailAccount)this.CmbBxSendAccount.SelectedItem).GetDefaultEmailAddress();
            StringBuilder sb = new StringBuilder();            
            // Recipients are joined with ", " and no trailing separator: ["a@x", "b@y"] gives
            // "a@x, b@y"; an empty list gives "".
            if (toList.Count > 0)
            {
                for (int i = 0; i < toList.Count - 1; i++)
                {
                    sb.Append(toList[i] + ", ");
                }
                sb.Append(toList[toList.Count - 1]);
            }

            return api.BuildMessageForSendMailList(from, from, subjectPart, "", sb.ToString(), bodyPart);

        }

        private void Btn_Min_Window_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void Btn_Max_Window_Click(object sender, RoutedEventArgs e)
        {
            // Toggles only between Normal and Maximized; from any other state it returns to
            // Normal.
            this.WindowState = this.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        private void Btn_Close_Window_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TxtBxAddEmail_GotFocus(object sender, RoutedEventArgs e)
        {
            // The hint overlay hides while the box has focus and returns on leaving only if
            // nothing was typed.
            this.TxtBlkAddEmailOverlay.Visibility = Visibility.Collapsed;
        }

        private void TxtBxAddEmail_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.TxtBxAddEmail.Text))
            {
                this.TxtBlkAddEmailOverlay.Visibility = Visibility.Visible;
            }
        }







    }
}
