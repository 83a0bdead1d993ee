using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml;
using MailWasherPro.Data;
using MailWasherPro.SettingsControls.Accounts.OAuth;
using MailWasherPro.SettingsControls.SpamTools;
using MailWasherPro.Utils;
using MWP_API;

namespace MailWasherPro
{
    /// <summary>
    /// The main window and the engine (App.MailAPI): checking and washing the accounts, the
    /// fetched messages as inbox rows, washed ones moved to the recycle bin, learning from the
    /// user's marks, re-evaluation after the spam tools changed, and the engine's results and
    /// errors in the event log and the status bar.
    /// </summary>
    public partial class MWPMainWindow
    {
        /// <summary>The accounts being checked, with the messages the check has seen so far.</summary>
        private readonly Dictionary<string, HashSet<string>> checkingAccounts = new Dictionary<string, HashSet<string>>();
        private readonly HashSet<string> washingAccounts = new HashSet<string>();
        private readonly List<TrayNotificationMessage> newMail = new List<TrayNotificationMessage>();
        private bool stopRequested;
        private volatile bool stopReEvaluating;

        /// <summary>
        /// A wash is running; the grid leaves the message cache alone meanwhile.
        /// </summary>
        public bool IsWashingMail
        {
            get { return washingAccounts.Count > 0; }
        }

        private bool IsMailWorkRunning
        {
            get { return checkingAccounts.Count > 0 || washingAccounts.Count > 0; }
        }

        private void AttachEngineEvents()
        {
            APIEvents events = App.MailAPIEvents;
            if (events == null)
            {
                return;
            }
            events.APIFetch += MailAPIEvents_APIFetch;
            events.APIFetchDone += MailAPIEvents_APIFetchDone;
            events.APIDelete += MailAPIEvents_APIDelete;
            events.APIDeleteDone += MailAPIEvents_APIDeleteDone;
            events.APIWashed += MailAPIEvents_APIWashed;
            events.APIWashDone += MailAPIEvents_APIWashDone;
            events.APISent += MailAPIEvents_APISent;
            events.APISentDone += MailAPIEvents_APISentDone;
            events.APIRBLCheck += MailAPIEvents_APIRBLCheck;
            events.APIFirstAlertCheck += MailAPIEvents_APIFirstAlertCheck;
            events.APIRegExFilter += MailAPIEvents_APIRegExFilter;
            events.APIServerReady += MailAPIEvents_APIServerReady;
            events.APIWatchDogTick += MailAPIEvents_APIWatchDogTick;
            events.APIWatchDogTimeout += MailAPIEvents_APIWatchDogTimeout;
            events.APIException += MailAPIEvents_APIException;
            events.APIMessage += MailAPIEvents_APIMessage;
        }

        /// <summary>Runs on the window's thread; the engine raises most events on its own.</summary>
        private void OnUIThread(Action action)
        {
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        #region Checking

        private static bool IsImap(EmailAccount account)
        {
            return account.IncomingType == EmailAccount.ServerType.IMAP || account.IncomingType == EmailAccount.ServerType.IMAP_SSL;
        }

        /// <summary>
        /// Checks the accounts set to be checked by default.
        /// </summary>
        public void CheckAllAccounts()
        {
            foreach (EmailAccount account in accounts)
            {
                if (account.DefaultCheck)
                {
                    CheckAccount(account);
                }
            }
        }

        /// <summary>
        /// Checks one account, unless it is being checked or washed already.
        /// </summary>
        public void CheckAccount(EmailAccount account)
        {
            if (App.MailAPI == null || !account.IsValid() || checkingAccounts.ContainsKey(account.UID) || washingAccounts.Contains(account.UID)
                || TrialEnded())
            {
                return;
            }
            if (!IsMailWorkRunning)
            {
                newMail.Clear();
                stopRequested = false;
            }
            checkingAccounts[account.UID] = new HashSet<string>();
            SetMailWorkState();
            SetStatus(App.FindLanguageString(LanguageXMLSection, "Status", "Checking").Replace("[$Account]", account.AccountName));
            WithLogin(account, password => App.MailAPI.CheckMail(account.AccountName, account.UID, account.IncomingAddress, account.IncomingPort, account.Username,
                password, eLoginType.eLogin,
                account.IncomingSSL ? eSSLmode.eImplicitSSL : eSSLmode.eNoSSL, account.UseOAUTH, IsImap(account),
                CheckingMail.FetchLines, account.IMAPFolders != null ? account.IMAPFolders.OuterXml : ""));
        }

        /// <summary>
        /// Runs the engine call with the account's password, or for an OAuth account with its
        /// cached token, which is read on a pool thread since renewing it blocks.
        /// </summary>
        private static void WithLogin(EmailAccount account, Action<string> call)
        {
            if (!account.UseOAUTH)
            {
                call(account.Password);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoadCachedToken(account);
                call(account.AccessToken);
            });
        }

        /// <summary>
        /// Reads the token cached for an OAuth account (renewed when about to expire) as its
        /// incoming settings page does: Microsoft by the default address, Yahoo and Google by the
        /// incoming server. The account keeps it in Base64, the form the engine takes as the
        /// password; with no token cached the account keeps the one it has.
        /// </summary>
        private static void LoadCachedToken(EmailAccount account)
        {
            string address = account.GetDefaultEmailAddress();
            string token = null;
            if (App.IsMicrosoftDomain(address) || App.IsMicrosoftDomainForOrg(address))
            {
                OAuth_OutlookOrganizations outlook = new OAuth_OutlookOrganizations { Email = address };
                outlook.LoadToken();
                token = outlook.AccessToken;
            }
            else if (App.IsYahooDomain(account.IncomingAddress) || App.IsYahooDomainForOrg(account.IncomingAddress))
            {
                OAuth_Yahoo yahoo = new OAuth_Yahoo { Email = address };
                yahoo.LoadToken();
                token = yahoo.AccessToken;
            }
            else if (App.GmailOAuthEnabled && (App.IsGoogleDomain(account.IncomingAddress) || App.IsGoogleDomainForOrg(account.IncomingAddress)))
            {
                OAuth_Google google = new OAuth_Google { Email = address };
                google.LoadToken();
                token = google.AccessToken;
            }
            if (!string.IsNullOrEmpty(token))
            {
                account.AccessToken = App.Base64Encode(token);
            }
        }

        private void MailAPIEvents_APIFetch(object sender, FetchMailEventArgs e)
        {
            OnUIThread(() => AddFetchedMessage(e));
        }

        /// <summary>
        /// A fetched message becomes an inbox row, rated; a message already in the inbox keeps
        /// its row and the user's marks and takes the new ratings.
        /// </summary>
        private void AddFetchedMessage(FetchMailEventArgs e)
        {
            HashSet<string> seen;
            if (!checkingAccounts.TryGetValue(e.AccountID, out seen))
            {
                // The check was stopped.
                return;
            }
            seen.Add(e.Uid);
            EmailDataSet.EmailTableDataTable table = inboxData.EmailTable;
            EmailDataSet.EmailTableRow row = table.FindMessage(e.AccountID, e.Uid);
            bool added = row == null;
            if (added)
            {
                row = (EmailDataSet.EmailTableRow)table.NewRow();
                EmailDataSet.FillRow(row, e);
            }
            RateRow(row, e);
            if (added)
            {
                table.Rows.Add(row);
                if (!row.IsRead && row.SpamFlag != "Spam")
                {
                    newMail.Add(new TrayNotificationMessage { Uid = row.Uid, Text = (row.IsFromNull() ? "" : row.From) + ": " + (row.IsSubjectNull() ? "" : row.Subject) });
                }
            }
        }

        /// <summary>
        /// Rates a row with the engine's findings and the matched filter's rating, applies what
        /// the spam tools do with it, and names the friends list category of its sender.
        /// </summary>
        private void RateRow(EmailDataSet.EmailTableRow row, FetchMailEventArgs findings, string listMark = null)
        {
            MatchLanguageFilter(findings);
            ratingRow = true;
            EmailDataSet.RateRow(row, findings, FilterRating(findings.FilterMatch), listMark);
            ratingRow = false;
            // The profanity filter's mark in the status column; totals redone without the
            // message's text keep it.
            if (findings.Body != null)
            {
                row["Profanity"] = ProfanityFilter.EnablePF && ProfanityFilter.StatusColumn && ProfanityFilter.FindProfanity(MessageText(row, findings)).Count > 0;
            }
            ApplySpamToolActions(row);
            string category = row.IsFriendMatchNull() ? null : FriendCategory(row.FriendMatch);
            row["CategoryName"] = (object)category ?? DBNull.Value;
        }

        /// <summary>The category of a friends list entry, null for none.</summary>
        private static string FriendCategory(string entry)
        {
            try
            {
                foreach (XmlElement item in App.MailAPI.FriendsListGet(0, 0, entry).SelectNodes("LIST/ITEM"))
                {
                    if (item["ENTRY"].InnerText == entry)
                    {
                        return item["CATEGORY"].InnerText.Length > 0 ? item["CATEGORY"].InnerText : null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            return null;
        }

        /// <summary>
        /// The subject and the decoded text of the fetched lines (of the HTML body when there is
        /// no plain one), as the profanity filter reads a message.
        /// </summary>
        private static string MessageText(EmailDataSet.EmailTableRow row, FetchMailEventArgs findings)
        {
            string text = findings.Body;
            try
            {
                EAGetMail.Mail mail = new EAGetMail.Mail(App.EAGetMailKey);
                mail.Load(Encoding.Default.GetBytes((findings.Headers ?? "").TrimEnd() + "\r\n\r\n" + findings.Body));
                text = mail.TextBody ?? HTMLToText.ConvertHtml(mail.HtmlBody);
            }
            catch (FormatException)
            {
                // Headers that cannot be read leave the fetched lines as they are.
            }
            return (row.IsSubjectNull() ? "" : row.Subject) + "\n" + text;
        }

        private static readonly Regex charsetRegex = new Regex(@"charset\s*=\s*""?([\w.:-]+)|=\?([^?*]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The engine leaves the language filters to the program: the first one matching the
        /// character sets of the message's headers and fetched lines ("windows-1251" is matched as
        /// WINDOWS_1251) becomes the matched filter when it comes before the engine's match in the
        /// filter list.
        /// </summary>
        private static void MatchLanguageFilter(FetchMailEventArgs findings)
        {
            string charsets = string.Join(",", charsetRegex.Matches(findings.Headers + "\n" + findings.Body).Cast<Match>()
                .Select(m => (m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant().Replace('-', '_')));
            List<int> matching = Filters.GetAllMatchingLanguageFilterIndices(charsets);
            int index;
            if (string.IsNullOrEmpty(findings.FilterMatch) || Filters.GetFilter(findings.FilterMatch, out index) == null)
            {
                index = Filters.FilterList.Count;
            }
            if (matching.Count > 0 && matching[0] < index)
            {
                findings.FilterMatch = Filters.GetFilter(matching[0]).Name;
            }
        }

        /// <summary>The spam rating of the filter that matched, 0 when none did.</summary>
        private static int FilterRating(string filterName)
        {
            int index;
            Filter filter = string.IsNullOrEmpty(filterName) ? null : Filters.GetFilter(filterName, out index);
            return filter != null ? filter.Rating : 0;
        }

        /// <summary>
        /// What the spam tools do beyond the rating: marking for deletion without asking (the
        /// auto delete total, a filter's own choice, the blacklist services and First Alert) and
        /// hiding the mail their hide options name. Auto-deleted mail is hidden too when asked.
        /// </summary>
        private void ApplySpamToolActions(EmailDataSet.EmailTableRow row)
        {
            bool autoDelete = FilterWeights.AutoDeleteValue != 0 && row.TotalValue <= FilterWeights.AutoDeleteValue;
            int index;
            Filter filter = row.IsFilterMatchNull() ? null : Filters.GetFilter(row.FilterMatch, out index);
            bool rblHit = !row.IsRBLHitNull();
            autoDelete |= filter != null && filter.AutoDelete;
            autoDelete |= rblHit && OriginOfSpam.AutoDelete;
            autoDelete |= row.FirstAlertHit && FirstAlert.AutoDelete;
            if (!row.UserDelete && !row.UserActioned && !row.IMAPDeleted)
            {
                if (filter != null && filter.OverrideDelete.HasValue)
                {
                    row.DeleteFlag = filter.OverrideDelete.Value;
                }
                if (autoDelete)
                {
                    row.DeleteFlag = true;
                }
            }
            bool hide = autoDelete && ChkBxHideAutodeletedEmails.IsChecked == true;
            hide |= filter != null && filter.HideEmail && HidesRow(filter.HideEmailOption, row.DeleteFlag);
            hide |= rblHit && OriginOfSpam.HideEmails && HidesRow(OriginOfSpam.HideEmailOptions, row.DeleteFlag);
            hide |= row.FirstAlertHit && FirstAlert.HideEmails && HidesRow(FirstAlert.HideEmailOptions, row.DeleteFlag);
            row.Hide = hide;
        }

        private static bool HidesRow(MailGridAndPreview.HideEmailOptions option, bool deleteFlag)
        {
            switch (option)
            {
                case MailGridAndPreview.HideEmailOptions.MarkedForDelete:
                    return deleteFlag;
                case MailGridAndPreview.HideEmailOptions.NotMarkedForDelete:
                    return !deleteFlag;
                default:
                    return true;
            }
        }

        /// <summary>
        /// An account checked: the messages no longer on its server leave the inbox, the result
        /// goes to the event log; when the last check ends the new mail is announced.
        /// </summary>
        private void MailAPIEvents_APIFetchDone(object sender, MWPfetchDoneEventArgs e)
        {
            OnUIThread(() =>
            {
                HashSet<string> seen;
                if (checkingAccounts.TryGetValue(e.AccountID, out seen))
                {
                    checkingAccounts.Remove(e.AccountID);
                    if (e.Success && !stopRequested)
                    {
                        foreach (EmailDataSet.EmailTableRow row in inboxData.EmailTable.ToList())
                        {
                            if (EmailDataSet.RowValid(row) && row.AccountID == e.AccountID && !seen.Contains(row.Uid))
                            {
                                inboxData.EmailTable.Rows.Remove(row);
                            }
                        }
                    }
                }
                if (e.Success)
                {
                    RecordLoginSuccess(e.AccountID);
                    AddEventLogEntry(EventClassification.Information, EventPriority.Low,
                        App.FindLanguageString(LanguageXMLSection, "Events", "Checked").Replace("[$Count]", e.MessageCount.ToString()), e.AccountID, null);
                }
                else
                {
                    AddEventLogEntry(EventClassification.Error, EventPriority.High,
                        App.FindLanguageString(LanguageXMLSection, "Events", "CheckFailed"), e.AccountID, e.Error);
                }
                MailWorkFinished();
            });
        }

        /// <summary>
        /// A successful check records the account's login; Accounts.xml keeps the account's
        /// IMAP folders only with it, so it is saved when the login is new or changed.
        /// </summary>
        private void RecordLoginSuccess(string accountId)
        {
            EmailAccount account = FindAccountByUID(accountId);
            if (account != null && (account.LastSuccessfulLogin == null || account.CompareLastSuccessfulLogin().Count > 0))
            {
                account.UpdateLoginSuccess();
                EmailAccountSettingsTabLayout.SaveAccountsToXML(accounts, false, null);
            }
        }

        #endregion

        #region Washing

        /// <summary>
        /// Washes every account with messages marked for deletion.
        /// </summary>
        public void WashAllAccounts()
        {
            foreach (EmailAccount account in accounts)
            {
                WashAccount(account);
            }
        }

        /// <summary>
        /// Deletes the account's messages marked for deletion from its server (or moves them to
        /// the account's folder on IMAP), unless the account is busy.
        /// </summary>
        public void WashAccount(EmailAccount account)
        {
            if (App.MailAPI == null || checkingAccounts.ContainsKey(account.UID) || washingAccounts.Contains(account.UID) || TrialEnded())
            {
                return;
            }
            string[] uids = inboxData.EmailTable
                .Where(row => EmailDataSet.RowValid(row) && row.AccountID == account.UID && row.DeleteFlag && !row.IMAPDeleted)
                .Select(row => row.Uid).ToArray();
            if (uids.Length == 0)
            {
                return;
            }
            if (!IsMailWorkRunning)
            {
                stopRequested = false;
            }
            washingAccounts.Add(account.UID);
            SetMailWorkState();
            SetStatus(App.FindLanguageString(LanguageXMLSection, "Status", "Washing").Replace("[$Account]", account.AccountName));
            WithLogin(account, password => App.MailAPI.WashMail(account.AccountName, account.UID, account.IncomingAddress, account.IncomingPort, account.Username,
                password, eLoginType.eLogin,
                account.IncomingSSL ? eSSLmode.eImplicitSSL : eSSLmode.eNoSSL, account.UseOAUTH, IsImap(account),
                uids, account.RemoveToFolder ? account.FolderToRemove : ""));
        }

        /// <summary>
        /// Raised on the window's thread for each message gone from the server; the row itself
        /// moves when its washed notice comes.
        /// </summary>
        private void MailAPIEvents_APIDelete(object sender, DeleteMailEventArgs e)
        {
            if (!e.Success)
            {
                AddEventLogEntry(EventClassification.Warning, EventPriority.Low,
                    App.FindLanguageString(LanguageXMLSection, "Events", "NotOnServer"), e.AccountID, e.Error);
            }
        }

        private void MailAPIEvents_APIDeleteDone(object sender, MWPdeleteDoneEventArgs e)
        {
            OnUIThread(() =>
            {
                if (!e.Success)
                {
                    AddEventLogEntry(EventClassification.Error, EventPriority.High,
                        App.FindLanguageString(LanguageXMLSection, "Events", "WashFailed"), e.AccountID, e.Error);
                }
            });
        }

        /// <summary>
        /// Raised on the window's thread: a washed message moves to the recycle bin; one that was
        /// no longer on the server only leaves the inbox.
        /// </summary>
        private void MailAPIEvents_APIWashed(object sender, WashedMailEventArgs e)
        {
            EmailDataSet.EmailTableRow row = inboxData.EmailTable.FindMessage(e.AccountID, e.Uid);
            if (row == null)
            {
                return;
            }
            if (e.Success)
            {
                recycleBinData.EmailTable.MoveFrom(row, DateTime.Now);
            }
            else
            {
                inboxData.EmailTable.Rows.Remove(row);
            }
        }

        private void MailAPIEvents_APIWashDone(object sender, MWPwashDoneEventArgs e)
        {
            OnUIThread(() =>
            {
                washingAccounts.Remove(e.AccountID);
                if (e.Success)
                {
                    AddEventLogEntry(EventClassification.Information, EventPriority.Low,
                        App.FindLanguageString(LanguageXMLSection, "Events", "Washed").Replace("[$Count]", e.WashedCount.ToString()), e.AccountID, null);
                }
                MailWorkFinished();
            });
        }

        #endregion

        #region Sending

        /// <summary>
        /// Sends the tell-a-friend message of an account that signs in with OAuth, with its cached
        /// token; the send list holds it already (TellAFriend). Runs on a pool thread.
        /// </summary>
        public void SendTellAFriendEmailThread(object uid)
        {
            EmailAccount account = FindAccountByUID(uid as string);
            if (account == null || App.MailAPI == null)
            {
                return;
            }
            LoadCachedToken(account);
            App.MailAPI.SendMailList("TellAFriend", "TellAFriend", account.OutgoingAddress, account.OutgoingPort, account.Username,
                account.AccessToken, eLoginType.eLogin,
                account.OutgoingSecurity == EmailAccount.SecurityType.SSL ? eSSLmode.eImplicitSSL : eSSLmode.eNoSSL, true, 100);
        }

        private void MailAPIEvents_APISent(object sender, MWPsentMailEventArgs e)
        {
            if (!e.Success)
            {
                OnUIThread(() => AddEventLogEntry(EventClassification.Error, EventPriority.Medium,
                    App.FindLanguageString(LanguageXMLSection, "Events", "SendFailed"), null, e.ListName + ": " + e.Error));
            }
        }

        private void MailAPIEvents_APISentDone(object sender, MWPsendDoneEventArgs e)
        {
            OnUIThread(() =>
            {
                string text = App.FindLanguageString(LanguageXMLSection, "Events", "Sent").Replace("[$Count]", e.SentCount.ToString());
                AddEventLogEntry(e.Success ? EventClassification.Information : EventClassification.Error,
                    e.Success ? EventPriority.Low : EventPriority.Medium, text, null, e.Success ? e.ListName : e.ListName + ": " + e.Error);
                SetStatus(text);
            });
        }

        #endregion

        #region Spam tool hits, engine state and errors

        private void MailAPIEvents_APIRBLCheck(object sender, RBL_EventArgs e)
        {
            OnUIThread(() => SetStatus(App.FindLanguageString("Language/InboxTab/EmailClassificationInfo/RBL", "DisplayText")
                .Replace("[$IP]", e.IP).Replace("[$Server]", e.Server)));
        }

        private void MailAPIEvents_APIFirstAlertCheck(object sender, FirstAlertEventArgs e)
        {
            OnUIThread(() => SetStatus(App.FindLanguageString("Language/InboxTab/EmailClassificationInfo/FirstAlert", "DisplayText") + ": " + e.Rule));
        }

        private void MailAPIEvents_APIRegExFilter(object sender, RegExEventArgs e)
        {
            OnUIThread(() =>
            {
                SetStatus(App.FindLanguageString("Language/InboxTab/EmailClassificationInfo/Filters", "@Header") + ": " + e.FilterName);
                UpdateFilterCounts();
            });
        }

        private void MailAPIEvents_APIServerReady(object sender, TimeSpan readyTimeSpan)
        {
            App.LogInfo("Engine ready in " + (int)readyTimeSpan.TotalMilliseconds + " ms");
            OnUIThread(() => MnuItmCheckMail.IsEnabled = MnuItmWash.IsEnabled = true);
        }

        /// <summary>Each second: whether mail work is running.</summary>
        private void MailAPIEvents_APIWatchDogTick(object sender, bool running)
        {
            OnUIThread(() =>
            {
                MnuItmStop.IsEnabled = running || IsMailWorkRunning;
                PrgBrMailWork.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        /// <summary>The watchdog stopped mail work that made no progress.</summary>
        private void MailAPIEvents_APIWatchDogTimeout(object sender, int seconds)
        {
            OnUIThread(() => AddEventLogEntry(EventClassification.Warning, EventPriority.Medium,
                App.FindLanguageString(LanguageXMLSection, "Events", "TimedOut").Replace("[$Seconds]", seconds.ToString()), null, null));
        }

        private void MailAPIEvents_APIException(object sender, MWPexceptionEventArgs e)
        {
            if (e.Exception != null)
            {
                App.LogExceptionError(e.Exception);
            }
            OnUIThread(() =>
            {
                AddEventLogEntry(EventClassification.Error, EventPriority.High, e.Message, e.AccountID,
                    e.Exception != null ? e.Exception.ToString() : null);
                if (Notifications.ErrorSound)
                {
                    System.Media.SystemSounds.Hand.Play();
                }
            });
        }

        private void MailAPIEvents_APIMessage(object sender, MWPmessageEventArgs e)
        {
            OnUIThread(() => AddEventLogEntry(EventClassification.Information, EventPriority.Low, e.Message, e.AccountID, null));
        }

        #endregion

        #region Status and event log

        private enum EventClassification { Error = 0, Information = 1, Warning = 2 }

        private enum EventPriority { High = 0, Medium = 1, Low = 2 }

        /// <summary>
        /// An entry of the event log, with the account's name; it shows in the status bar too.
        /// </summary>
        private void AddEventLogEntry(EventClassification classification, EventPriority priority, string subject, string accountId, string details)
        {
            EventLogDataSet.EventLogTableDataTable table = eventLogData.EventLogTable;
            EventLogDataSet.EventLogTableRow row = (EventLogDataSet.EventLogTableRow)table.NewRow();
            row.Classification = (int)classification;
            row.Priority = (int)priority;
            row.Subject = subject;
            EmailAccount account = accountId != null ? FindAccountByUID(accountId) : null;
            row["Account"] = account != null ? account.AccountName : (object)DBNull.Value;
            row["LogDate"] = DateTime.Now;
            row["Details"] = (object)details ?? DBNull.Value;
            table.Rows.Add(row);
            SetStatus(account != null ? account.AccountName + ": " + subject : subject);
            if (classification == EventClassification.Error && !MnuItmEventLog.IsChecked)
            {
                SetEventLogVisible(true);
            }
        }

        private void SetStatus(string text)
        {
            TxtBlkStatus.Text = text;
        }

        private void SetMailWorkState()
        {
            bool running = IsMailWorkRunning;
            MnuItmStop.IsEnabled = running;
            PrgBrMailWork.IsIndeterminate = running;
            PrgBrMailWork.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// After each check or wash; once none is left the lists are brought up to date and the
        /// new mail is announced.
        /// </summary>
        private void MailWorkFinished()
        {
            SetMailWorkState();
            if (IsMailWorkRunning)
            {
                return;
            }
            UpdateLeftPanelAccounts();
            UpdateFilterCounts();
            ApplyViewFilter();
            UpdateDeleteCount();
            SetStatus(App.FindLanguageString(LanguageXMLSection, "Status", "Done"));
            if (newMail.Count > 0)
            {
                ShowNewMailNotification(new List<TrayNotificationMessage>(newMail));
                newMail.Clear();
            }
            try
            {
                recycleBinData.EmailTable.Save(RecycleBinFile);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        /// <summary>
        /// Stops starting mail work and drops the results of the running checks; the engine
        /// ends what runs when its watchdog gives up on it.
        /// </summary>
        public void StopMailWork()
        {
            stopRequested = true;
            checkingAccounts.Clear();
            washingAccounts.Clear();
            SetMailWorkState();
            SetStatus(App.FindLanguageString(LanguageXMLSection, "Status", "Stopped"));
        }

        #endregion

        #region Learning and re-evaluation

        /// <summary>True while RateRow sets a row's classification from the engine's findings.</summary>
        private bool ratingRow;

        /// <summary>
        /// A message the user marks as spam or good is learned as such; taking the mark back
        /// (undetermined) forgets it. The word counts are compiled again after. The grid sets the
        /// mark before UserActioned, so any change but RateRow's is the user's.
        /// </summary>
        private void InboxTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            if (e.Column.ColumnName != "SpamFlag" || ratingRow || App.MailAPI == null || !LearningSettings.LearningEnabled)
            {
                return;
            }
            EmailDataSet.EmailTableRow row = e.Row as EmailDataSet.EmailTableRow;
            if (row == null)
            {
                return;
            }
            string accountId = row.AccountID;
            string uid = row.Uid;
            string flag = e.ProposedValue as string;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (flag == "Spam" || flag == "Good")
                    {
                        App.MailAPI.LearnEmail(accountId, uid, flag == "Spam");
                    }
                    else
                    {
                        App.MailAPI.ForgetEmail(accountId, uid);
                    }
                    App.CompileFilterAsync(false);
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            });
        }

        /// <summary>
        /// Rates the inbox again after the spam tools changed, on a pool thread, with the
        /// progress window; the user's marks stay.
        /// </summary>
        public void ReEvaluateInbox()
        {
            if (App.MailAPI == null || reEvaluateProgress != null)
            {
                return;
            }
            SpamTools.FilterSettings.NeedsReEvaluating = false;
            List<EmailDataSet.EmailTableRow> rows = inboxData.EmailTable.Where(EmailDataSet.RowValid).ToList();
            if (rows.Count == 0)
            {
                return;
            }
            var messages = rows.Select(row => new { Row = row, row.AccountID, Name = row["Account"] as string, row.Uid }).ToList();
            reEvaluateProgress = new ReEvaluateProgress { Owner = this, Total = rows.Count };
            reEvaluateProgress.StopRequested += delegate { stopReEvaluating = true; };
            stopReEvaluating = false;
            reEvaluateProgress.Show();
            ThreadPool.QueueUserWorkItem(delegate
            {
                int count = 0;
                foreach (var message in messages)
                {
                    if (stopReEvaluating)
                    {
                        break;
                    }
                    FetchMailEventArgs rated = null;
                    try
                    {
                        rated = App.MailAPI.ReEvaluateEmail(message.AccountID, message.Name, message.Uid);
                    }
                    catch (Exception ex)
                    {
                        App.LogExceptionError(ex);
                    }
                    int done = ++count;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (rated != null && EmailDataSet.RowValid(message.Row))
                        {
                            RateRow(message.Row, rated);
                        }
                        if (reEvaluateProgress != null)
                        {
                            reEvaluateProgress.Count = done;
                        }
                    }));
                }
                OnUIThread(() =>
                {
                    reEvaluateProgress.Close();
                    reEvaluateProgress = null;
                    UpdateFilterCounts();
                    ApplyViewFilter();
                    UpdateDeleteCount();
                    InboxGridAndPreview.RefreshPreview();
                });
            });
        }

        private ReEvaluateProgress reEvaluateProgress;

        /// <summary>
        /// The inbox is totalled again with the spam ratings page's new points, from the findings
        /// each row keeps.
        /// </summary>
        public void UpdateInboxTableRows()
        {
            foreach (EmailDataSet.EmailTableRow row in inboxData.EmailTable)
            {
                if (!EmailDataSet.RowValid(row))
                {
                    continue;
                }
                FetchMailEventArgs findings = new FetchMailEventArgs
                {
                    FriendMatch = row.IsFriendMatchNull() ? null : row.FriendMatch,
                    BlacklistMatch = row.IsBlacklistMatchNull() ? null : row.BlacklistMatch,
                    FilterMatch = row.IsFilterMatchNull() ? null : row.FilterMatch,
                    RBLHit = row.IsRBLHitNull() ? null : row.RBLHit,
                    FirstAlertHit = row.FirstAlertHit,
                    BayesianValue = row.BayesianValue,
                    BayesianDebug = row.IsBayesianDebugNull() ? null : row.BayesianDebug
                };
                RateRow(row, findings);
            }
            RefreshInboxGrid();
            UpdateDeleteCount();
        }

        #endregion
    }
}
