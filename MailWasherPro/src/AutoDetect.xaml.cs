using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    /// <summary>
    /// First page of the account wizard. It looks for the accounts of the mail programs it can
    /// import from on a worker thread, lists them with a check box each, and raises AutoDetectDone
    /// when the search ends. BeginImportingFriends then gathers the contact addresses of the
    /// programs whose accounts were chosen.
    /// </summary>
    public partial class AutoDetect : UserControl
    {
        private const string LanguageXMLSection = "Language/AccountWizard/AutoDetect";

        public event MWPEventDelegates.NoArgEventDelegate ImportingListsStarted;
        public event MWPEventDelegates.NoArgEventDelegate ImportingListsDone;
        public event MWPEventDelegates.NoArgEventDelegate AutoDetectDone;

        private readonly bool initialSetup;
        private readonly List<EmailAccount> detectedAccounts = new List<EmailAccount>();
        private volatile bool stopImporting;

        public AutoDetect(bool initialSetup)
        {
            InitializeComponent();
            this.initialSetup = initialSetup;
            ImportedFriends = new List<string>();
            ThreadPool.QueueUserWorkItem(DetectAccounts);
        }

        /// <summary>
        /// The contact addresses gathered by BeginImportingFriends, for the friends list.
        /// </summary>
        public List<string> ImportedFriends { get; private set; }

        public bool AccountsDetected
        {
            get { return detectedAccounts.Count > 0; }
        }

        public bool ImportSettings
        {
            get { return AccountsDetected && ChkBxImportSettings.IsChecked == true; }
        }

        public void BindToLanguageFile()
        {
            TxtBlkInfo.Text = App.FindLanguageString(LanguageXMLSection, "Searching");
            TxtBlkImportFriends.Text = App.FindLanguageString(LanguageXMLSection, "ImportFriends", "@Text");
            TxtBlkImportSettings.Text = App.FindLanguageString(LanguageXMLSection, "ImportSettings", "@Text");
        }

        private void DetectAccounts(object state)
        {
            List<EmailAccount> found = new List<EmailAccount>();
            try
            {
                eMClientAccountsImporter importer = new eMClientAccountsImporter();
                importer.LoadAccounts();
                foreach (string entry in importer.Accounts)
                {
                    EmailAccount account = AccountFromImportEntry(entry);
                    if (account != null)
                    {
                        found.Add(account);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            Dispatcher.BeginInvoke(new Action(() => ShowDetectedAccounts(found)));
        }

        /// <summary>
        /// Builds an account from one importer entry. Its comma-separated columns are: name,
        /// login, program, address, incoming type, incoming server, incoming user name, (unused),
        /// incoming SSL flag, incoming port, "No", outgoing server, outgoing user name, (unused),
        /// outgoing SSL flag, outgoing port, "No", outgoing authentication flag.
        /// </summary>
        private static EmailAccount AccountFromImportEntry(string entry)
        {
            string[] fields = entry.Split(',');
            if (fields.Length < 18)
            {
                return null;
            }

            EmailAccount account = new EmailAccount();
            account.AccountName = fields[0];
            account.SetDefaultEmailAddress(fields[3]);
            account.IncomingType = fields[4] == "IMAP" ? EmailAccount.ServerType.IMAP : EmailAccount.ServerType.POP3;
            account.IncomingAddress = fields[5];
            account.Username = fields[6];
            account.IncomingSSL = fields[8] == "1";
            int port;
            account.IncomingPort = int.TryParse(fields[9], out port) ? port : (int)account.IncomingType;

            bool outgoingSSL = fields[14] == "1";
            account.OutgoingType = outgoingSSL ? EmailAccount.ServerType.SMTP_SSL : EmailAccount.ServerType.SMTP;
            account.OutgoingAddress = fields[11];
            account.OutgoingSecurity = outgoingSSL ? EmailAccount.SecurityType.SSL : EmailAccount.SecurityType.None;
            account.OutgoingPort = int.TryParse(fields[15], out port) ? port : (int)account.OutgoingType;
            if (fields[17] != "1")
            {
                account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.None;
            }
            else if (fields[12] == fields[6])
            {
                account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.UseIncoming;
            }
            else
            {
                account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.Auth;
                account.OutgoingUsername = fields[12];
            }
            account.ImportedFrom = fields[2];
            account.ResetChanged();
            return account;
        }

        private void ShowDetectedAccounts(List<EmailAccount> found)
        {
            detectedAccounts.AddRange(found);
            foreach (EmailAccount account in detectedAccounts)
            {
                CheckBox item = new CheckBox();
                item.Content = account.AccountName + " (" + account.GetDefaultEmailAddress() + ", " + account.ImportedFrom + ")";
                item.IsChecked = true;
                item.Tag = account;
                StkPnlAccounts.Children.Add(item);
            }

            if (AccountsDetected)
            {
                TxtBlkInfo.Text = App.FindLanguageString(LanguageXMLSection, "AccountsFound");
                StkPnlOptions.Visibility = Visibility.Visible;
            }
            else
            {
                // In the initial setup the user goes on to enter an account by hand.
                TxtBlkInfo.Text = App.FindLanguageString(LanguageXMLSection, initialSetup ? "NoAccountsSetup" : "NoAccountsFound");
            }

            if (AutoDetectDone != null)
            {
                AutoDetectDone(this);
            }
        }

        /// <summary>
        /// The checked accounts.
        /// </summary>
        public List<EmailAccount> ImportAccounts()
        {
            List<EmailAccount> accounts = new List<EmailAccount>();
            foreach (CheckBox item in StkPnlAccounts.Children)
            {
                if (item.IsChecked == true)
                {
                    accounts.Add((EmailAccount)item.Tag);
                }
            }
            return accounts;
        }

        /// <summary>
        /// Gathers on a worker thread the contacts of the programs whose accounts were chosen,
        /// when the friends option is checked, and raises ImportingListsDone at the end unless
        /// StopImporting was called.
        /// </summary>
        public void BeginImportingFriends()
        {
            HashSet<string> programs = new HashSet<string>();
            if (ChkBxImportFriends.IsChecked == true)
            {
                foreach (EmailAccount account in ImportAccounts())
                {
                    programs.Add(account.ImportedFrom);
                }
            }

            stopImporting = false;
            if (ImportingListsStarted != null)
            {
                ImportingListsStarted(this);
            }

            Thread importThread = new Thread(() =>
            {
                List<string> friends = new List<string>();
                try
                {
                    if (programs.Count > 0)
                    {
                        eMClientContactsImporter contacts = new eMClientContactsImporter();
                        contacts.LoadEmails();
                        friends.AddRange(contacts.Emails);
                    }
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
                ImportedFriends = friends;

                if (!stopImporting && ImportingListsDone != null)
                {
                    ImportingListsDone(this);
                }
            });
            importThread.IsBackground = true;
            importThread.Start();
        }

        public void StopImporting()
        {
            stopImporting = true;
        }
    }
}
