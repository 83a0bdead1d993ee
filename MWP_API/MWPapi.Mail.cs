/*
 * Connects to mail servers through MailKit to read messages, to delete or move them and to send
 * queued messages, and reports each result through the events object. CheckMail, WashMail and
 * SendMailList hand their work to RunMailOperation. Each logs in through Login with the
 * operation's cancellation token, raises one event per message and then a closing event; errors
 * are caught, passed to OnException and carried into that closing event rather than thrown.
 * GetIMAPfolders works on the caller's thread between BeginMailOperation and EndMailOperation, and
 * lets errors propagate. Sending takes two calls: AddMessageToSendMailList queues messages in the
 * shared send list under a lock, and SendMailList removes one list id's messages and sends them.
 * Folder names move between the settings text and MailKit through EncodeFolderName and
 * DecodeFolderName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using UniqueId = MailKit.UniqueId;

namespace MWP_API
{
    /// <summary>
    /// Checking, washing and sending mail over POP3, IMAP and SMTP. A message's uid is its POP3
    /// UIDL, or on IMAP the folder's name as the server lists it, ':' and the message's IMAP UID.
    /// Folder names are kept as the server lists them (modified UTF-7), as the settings pages
    /// store them.
    /// </summary>
    public partial class MWPapi
    {
        /// <summary>
        /// Every read or change of sendList happens inside a lock on this object, because callers
        /// add messages while SendMailList removes them.
        /// </summary>
        private readonly object sendListLock = new object();
        /// <summary>
        /// Each item is {listId, listName, message text}. SendMailList selects items by index 0 and
        /// sends the text at index 2.
        /// </summary>
        private readonly List<string[]> sendList = new List<string[]>();

        /// <summary>
        /// Checks one account on an engine thread: raises OnFetchEmail for each message (its
        /// headers and the first fetchLines lines, kept in the message cache and rated) and then
        /// OnFetchDone. imapFoldersXml is the account's IMAPFolders XML ("" for the inbox only).
        /// A failure raises OnException and an unsuccessful OnFetchDone.
        /// </summary>
        public void CheckMail(string accountName, string accountId, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, bool imap, int fetchLines, string imapFoldersXml)
        {
            // The lambda receives the operation. Its Token goes to every MailKit call, and its
            // Progress is called after each login and each reported message.
            RunMailOperation("MWP check " + accountName, WatchDogSeconds, operation =>
            {
                // count holds the messages already reported, so after a failure OnFetchDone still
                // gives the partial number. error stays null only when no exception occurred.
                int count = 0;
                string error = null;
                try
                {
                    if (imap)
                    {
                        using (ImapClient client = new ImapClient())
                        {
                            Login(client, operation, accountId, host, port, user, passwordOrToken, loginType, sslMode, useOAuth);
                            foreach (string folderName in CheckedFolders(imapFoldersXml))
                            {
                                IMailFolder folder = GetImapFolder(client, folderName, operation);
                                // The folder is opened read-only (IMAP EXAMINE), so this check
                                // does not change the state of the folder on the server.
                                folder.Open(FolderAccess.ReadOnly, operation.Token);
                                // An empty folder gets an empty list without a fetch. Otherwise
                                // indexes 0 to -1 cover every message. The UID builds the uid,
                                // Size and InternalDate go into the event, and the Seen flag gives
                                // IsRead.
                                IList<IMessageSummary> summaries = folder.Count == 0 ? new IMessageSummary[0] : folder.Fetch(0, -1,
                                    MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate,
                                    operation.Token);
                                foreach (IMessageSummary summary in summaries)
                                {
                                    // raw receives the HEADER section, which ends with its empty
                                    // line, and then the start of the body. ReportFetched splits
                                    // the two at that empty line.
                                    MemoryStream raw = new MemoryStream();
                                    using (Stream header = folder.GetStream(summary.UniqueId, "HEADER", operation.Token))
                                    {
                                        header.CopyTo(raw);
                                    }
                                    if (fetchLines > 0)
                                    {
                                        // A line is at most 1000 bytes (RFC 5322), so this holds the first fetchLines lines.
                                        using (Stream text = folder.GetStream(summary.UniqueId, "TEXT", 0, fetchLines * 1000, operation.Token))
                                        {
                                            // With fetchLines 20, at most 20000 body bytes arrive.
                                            // ReportFetched then keeps only the first 20 lines of
                                            // them.
                                            text.CopyTo(raw);
                                        }
                                    }
                                    // The uid is the raw folder name, ':' and the UID, e.g.
                                    // "INBOX:42". WashMail splits it again at the last ':'. A
                                    // missing size counts as 0, and a missing internal date
                                    // becomes the time of the check.
                                    ReportFetched(operation, accountName, accountId, folderName + ":" + summary.UniqueId.Id,
                                        raw.ToArray(), fetchLines, (int)(summary.Size ?? 0), summary.Flags.HasValue && summary.Flags.Value.HasFlag(MessageFlags.Seen),
                                        summary.InternalDate.HasValue ? summary.InternalDate.Value.LocalDateTime : DateTime.Now);
                                    count++;
                                }
                                // Closes without expunging; this check flagged nothing.
                                folder.Close(false, operation.Token);
                            }
                            client.Disconnect(true, operation.Token);
                        }
                    }
                    else
                    {
                        using (Pop3Client client = new Pop3Client())
                        {
                            Login(client, operation, accountId, host, port, user, passwordOrToken, loginType, sslMode, useOAuth);
                            // uids and sizes are both listed by message position from 0, and the
                            // loop pairs them through the same index i.
                            IList<string> uids = client.GetMessageUids(operation.Token);
                            IList<int> sizes = client.GetMessageSizes(operation.Token);
                            for (int i = 0; i < uids.Count; i++)
                            {
                                MemoryStream raw = new MemoryStream();
                                // POP3 gives the whole message or its headers alone; the lines wanted are cut from it.
                                using (Stream message = client.GetStream(i, fetchLines == 0, operation.Token))
                                {
                                    // When fetchLines is 0 only the headers arrive. Otherwise the
                                    // whole message is held in memory until ReportFetched cuts it
                                    // down.
                                    message.CopyTo(raw);
                                }
                                // POP3 gives no seen flag and no arrival date, so IsRead is false
                                // and Received is the time of the check.
                                ReportFetched(operation, accountName, accountId, uids[i], raw.ToArray(), fetchLines, sizes[i], false, DateTime.Now);
                                count++;
                            }
                            client.Disconnect(true, operation.Token);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Messages reported before the failure stay reported; the exception goes to
                    // listeners and is not rethrown.
                    error = ex.Message;
                    events.OnException(this, new MWPexceptionEventArgs(ex) { AccountID = accountId });
                }
                // Raised after success and after failure alike, so every check ends with exactly
                // one OnFetchDone.
                events.OnFetchDone(this, new MWPfetchDoneEventArgs
                {
                    AccountID = accountId, MessageCount = count, Success = error == null, Error = error
                });
            });
        }

        /// <summary>
        /// Washes the messages uids of one account on an engine thread: deletes them, or on IMAP
        /// moves them to moveToFolder when one is given. Once the server has taken the change it
        /// raises OnDeleteEmail (gone from the box) and OnWashedEmail for each uid, unsuccessful
        /// for those no longer there, then OnDeleteDone and OnWashDone. After a failure only the
        /// uids it washed are reported: the others may still be on the server.
        /// </summary>
        public void WashMail(string accountName, string accountId, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, bool imap, string[] uids, string moveToFolder)
        {
            RunMailOperation("MWP wash " + accountName, WatchDogSeconds, operation =>
            {
                // washed holds only the uids the server accepted. It decides each uid's Success
                // and gives WashedCount.
                List<string> washed = new List<string>();
                string error = null;
                // Moving applies to IMAP only and needs a folder name. POP3, or an empty
                // moveToFolder, means deleting.
                string movedTo = imap && !string.IsNullOrEmpty(moveToFolder) ? moveToFolder : null;
                try
                {
                    if (imap)
                    {
                        using (ImapClient client = new ImapClient())
                        {
                            Login(client, operation, accountId, host, port, user, passwordOrToken, loginType, sslMode, useOAuth);
                            // The destination folder is looked up once, before any source folder
                            // is opened.
                            IMailFolder destination = movedTo == null ? null : GetImapFolder(client, movedTo, operation);
                            // Uids are grouped by the text before their last ':', so a folder name
                            // that contains ':' stays whole; e.g. "Work:Old:17" falls in group
                            // "Work:Old" with UID 17.
                            foreach (IGrouping<string, string> group in uids.GroupBy(uid => uid.Substring(0, uid.LastIndexOf(':'))))
                            {
                                IMailFolder folder = GetImapFolder(client, group.Key, operation);
                                // Read-write access is needed to move messages or set their
                                // \Deleted flag.
                                folder.Open(FolderAccess.ReadWrite, operation.Token);
                                // The UID search returns only the messages still in the folder.
                                // Requested uids missing from it are later reported as no longer
                                // on the server.
                                IList<UniqueId> present = folder.Search(SearchQuery.Uids(
                                    group.Select(uid => new UniqueId(uint.Parse(uid.Substring(uid.LastIndexOf(':') + 1)))).ToList()), operation.Token);
                                if (present.Count > 0)
                                {
                                    if (destination != null)
                                    {
                                        folder.MoveTo(present, destination, operation.Token);
                                    }
                                    else
                                    {
                                        // Sets \Deleted without asking the server for the new
                                        // flags. The messages disappear when the folder is closed
                                        // with expunge.
                                        folder.AddFlags(present, MessageFlags.Deleted, true, operation.Token);
                                    }
                                }
                                // Expunges only when messages were flagged for deletion; after a
                                // move nothing is expunged here.
                                folder.Close(destination == null, operation.Token);
                                // A group's uids count as washed only after its folder has closed,
                                // so a failure before that point reports none of that group.
                                washed.AddRange(present.Select(id => group.Key + ":" + id.Id));
                                operation.Progress();
                            }
                            client.Disconnect(true, operation.Token);
                        }
                    }
                    else
                    {
                        using (Pop3Client client = new Pop3Client())
                        {
                            Login(client, operation, accountId, host, port, user, passwordOrToken, loginType, sslMode, useOAuth);
                            // The uid list is fetched again because POP3 deletes by position in
                            // the current session, and this maps each wanted uid to its position.
                            IList<string> serverUids = client.GetMessageUids(operation.Token);
                            List<string> marked = new List<string>();
                            for (int i = 0; i < serverUids.Count; i++)
                            {
                                if (uids.Contains(serverUids[i]))
                                {
                                    client.DeleteMessage(i, operation.Token);
                                    marked.Add(serverUids[i]);
                                    operation.Progress();
                                }
                            }
                            // The server deletes them when the session ends.
                            client.Disconnect(true, operation.Token);
                            // Marked uids count as washed only after Disconnect, because POP3
                            // removes them when the session quits. If the quit fails, none are
                            // reported.
                            washed.AddRange(marked);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    events.OnException(this, new MWPexceptionEventArgs(ex) { AccountID = accountId });
                }
                // After success every requested uid is reported, those not washed as failed. After
                // a failure only the washed ones are reported.
                foreach (string uid in uids.Where(uid => error == null || washed.Contains(uid)))
                {
                    bool done = washed.Contains(uid);
                    string uidError = done ? null : "The message is no longer on the server.";
                    events.OnDeleteEmail(this, new DeleteMailEventArgs { AccountID = accountId, Uid = uid, Success = done, Error = uidError });
                    events.OnWashedEmail(this, new WashedMailEventArgs { AccountID = accountId, Uid = uid, Success = done });
                }
                // OnDeleteDone and OnWashDone are both raised whether or not the wash failed, and
                // both carry the same Success.
                events.OnDeleteDone(this, new MWPdeleteDoneEventArgs
                {
                    AccountID = accountId, Success = error == null, Error = error
                });
                events.OnWashDone(this, new MWPwashDoneEventArgs
                {
                    AccountID = accountId, WashedCount = washed.Count, Success = error == null
                });
            });
        }

        /// <summary>
        /// Returns the account's folders as XML, one child of the root each holding the raw IMAP
        /// LIST line, e.g. <c>* LIST (\HasNoChildren) "/" "INBOX"</c>. Runs on the caller's thread;
        /// a failure is thrown.
        /// </summary>
        public string GetIMAPfolders(string accountName, string accountUid, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, string extra)
        {
            // BeginMailOperation is paired with EndMailOperation in the finally block below, so an
            // exception cannot leave the operation open.
            MailOperation operation = BeginMailOperation(WatchDogSeconds);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("IMAPFOLDERS"));
                using (ImapClient client = new ImapClient())
                {
                    Login(client, operation, accountUid, host, port, user, passwordOrToken, loginType, sslMode, useOAuth);
                    // Lists the folders of the first personal namespace only. false asks for every
                    // folder, not just the subscribed ones.
                    foreach (IMailFolder folder in client.GetFolders(client.PersonalNamespaces[0], false, operation.Token))
                    {
                        // Rebuilds the LIST attributes from the set flags, e.g. HasNoChildren
                        // becomes "\HasNoChildren". None and Inbox are left out.
                        string attributes = string.Join(" ", Enum.GetValues(typeof(FolderAttributes)).Cast<FolderAttributes>()
                            .Where(a => a != FolderAttributes.None && a != FolderAttributes.Inbox && folder.Attributes.HasFlag(a))
                            .Select(a => "\\" + a));
                        // A '\0' separator means the folder has no hierarchy delimiter, which IMAP
                        // writes as NIL.
                        string delimiter = folder.DirectorySeparator == '\0' ? "NIL" : "\"" + folder.DirectorySeparator + "\"";
                        // FullName is re-encoded to modified UTF-7 to match the stored form, then
                        // '\' and '"' are escaped for the quoted name; e.g. "A&B" becomes "A&-B".
                        string name = EncodeFolderName(folder.FullName).Replace("\\", "\\\\").Replace("\"", "\\\"");
                        doc.DocumentElement.AppendChild(doc.CreateElement("FOLDER")).InnerText =
                            "* LIST (" + attributes + ") " + delimiter + " \"" + name + "\"";
                    }
                    client.Disconnect(true, operation.Token);
                }
                return doc.OuterXml;
            }
            finally
            {
                EndMailOperation(operation);
            }
        }

        public void ClearMessageToSendMailList()
        {
            lock (sendListLock)
            {
                // Empties the queue for every list id, not only one.
                sendList.Clear();
            }
        }

        /// <summary>Adds an RFC 822 message (MWPemails.BuildMessageForSendMailList) to the send list listId.</summary>
        public void AddMessageToSendMailList(string listId, string listName, string message)
        {
            lock (sendListLock)
            {
                // No check for duplicates: adding the same message twice sends it twice.
                sendList.Add(new[] { listId, listName, message });
            }
        }

        /// <summary>
        /// Takes the messages of send list listId and sends them over SMTP on an engine thread,
        /// raising OnSentEmail for each and then OnSendDone. timeout is in seconds.
        /// </summary>
        public void SendMailList(string listId, string listName, string host, int port, string user, string password,
            eLoginType loginType, eSSLmode sslMode, bool isOAuth, int timeout)
        {
            List<string> messages;
            lock (sendListLock)
            {
                // Selecting and removing happen under one lock, so each queued message is taken by
                // only one SendMailList call. Messages added afterwards wait for a later call.
                messages = sendList.Where(item => item[0] == listId).Select(item => item[2]).ToList();
                sendList.RemoveAll(item => item[0] == listId);
            }
            RunMailOperation("MWP send " + listName, timeout, operation =>
            {
                int sent = 0;
                string error = null;
                try
                {
                    using (SmtpClient client = new SmtpClient())
                    {
                        // timeout arrives in seconds; MailKit's Timeout takes milliseconds, e.g.
                        // 30 becomes 30000.
                        client.Timeout = timeout * 1000;
                        // accountId is null here, so the "Logged in" message has no AccountID.
                        Login(client, operation, null, host, port, user, password, loginType, sslMode, isOAuth);
                        for (int i = 0; i < messages.Count; i++)
                        {
                            string messageError = null;
                            try
                            {
                                // The message text is read back as UTF-8. A failure on one message
                                // is caught here and does not stop the rest.
                                client.Send(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(messages[i]))), operation.Token);
                                sent++;
                            }
                            catch (Exception ex)
                            {
                                messageError = ex.Message;
                            }
                            events.OnSentEmail(this, new MWPsentMailEventArgs
                            {
                                ListName = listName, Success = messageError == null, Error = messageError
                            });
                            operation.Progress();
                        }
                        client.Disconnect(true, operation.Token);
                    }
                }
                catch (Exception ex)
                {
                    // Only connect, login and disconnect failures reach this catch, since each
                    // send catches its own errors.
                    error = ex.Message;
                    events.OnException(this, new MWPexceptionEventArgs(ex));
                }
                // Success needs both no connection error and every message sent; e.g. 3 queued and
                // 2 sent gives Success false with Error null.
                events.OnSendDone(this, new MWPsendDoneEventArgs
                {
                    ListName = listName, SentCount = sent,
                    Success = error == null && sent == messages.Count, Error = error
                });
            });
        }

        /// <summary>
        /// Connects and logs in: implicit SSL, STARTTLS for eTLS, else plain; XOAUTH2 with the
        /// Base64 access token when useOAuth, CRAM-MD5 or NTLM when asked, else the best the
        /// server offers. SMTP without credentials (cncSmtpOnly) only connects.
        /// </summary>
        private void Login(MailService client, MailOperation operation, string accountId, string host, int port, string user,
            string passwordOrToken, eLoginType loginType, eSSLmode sslMode, bool useOAuth)
        {
            // The SSL mode is checked first, so eImplicitSSL with eTLS still connects with SSL.
            // Otherwise eTLS chooses STARTTLS, and any other login type chooses none.
            SecureSocketOptions security = sslMode == eSSLmode.eImplicitSSL ? SecureSocketOptions.SslOnConnect
                : loginType == eLoginType.eTLS ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
            client.Connect(host, port, security, operation.Token);
            // Only SMTP may skip login, either when asked (cncSmtpOnly) or when no user is given.
            // POP3 and IMAP always authenticate.
            if (client is SmtpClient && (loginType == eLoginType.cncSmtpOnly || string.IsNullOrEmpty(user)))
            {
                return;
            }
            if (useOAuth)
            {
                // The token is stored Base64 encoded and is decoded to UTF-8 text before XOAUTH2
                // uses it.
                client.Authenticate(new SaslMechanismOAuth2(user, Encoding.UTF8.GetString(Convert.FromBase64String(passwordOrToken))), operation.Token);
            }
            else if (loginType == eLoginType.eCramMD5)
            {
                client.Authenticate(new SaslMechanismCramMd5(user, passwordOrToken), operation.Token);
            }
            else if (loginType == eLoginType.eNTLM)
            {
                client.Authenticate(new SaslMechanismNtlm(user, passwordOrToken), operation.Token);
            }
            else
            {
                // Leaves the choice of mechanism to MailKit, from those the server offers.
                client.Authenticate(user, passwordOrToken, operation.Token);
            }
            events.OnMessage(this, new MWPmessageEventArgs("Logged in to " + host + ":" + port + " as " + user) { AccountID = accountId });
            operation.Progress();
        }

        /// <summary>
        /// Keeps a fetched message (its header block and first lines) in the message cache, rates
        /// it and raises OnFetchEmail.
        /// </summary>
        private void ReportFetched(MailOperation operation, string accountName, string accountId, string uid, byte[] raw, int fetchLines, int size, bool isRead, DateTime received)
        {
            // The header block ends at the first empty line; the body lines follow it.
            int headerLength = raw.Length;
            // Finds the first "\n\n" or "\n\r\n". For "A: b\r\n\r\nx", the '\n' at 5 with "\r\n"
            // after it gives headerLength 8, so the body starts at 'x'. Without an empty line,
            // everything counts as headers.
            for (int i = 0; i < raw.Length; i++)
            {
                int next = i + 1;
                if (raw[i] == '\n' && next < raw.Length && raw[next] == '\r')
                {
                    next++;
                }
                if (raw[i] == '\n' && next < raw.Length && raw[next] == '\n')
                {
                    headerLength = next + 1;
                    break;
                }
            }
            int length = headerLength;
            // Counts fetchLines newlines after the headers and stops just past the last one; with
            // fetchLines 2 and body "a\nb\nc" the body kept is "a\nb\n". fetchLines 0 keeps no
            // body.
            for (int lines = 0; length < raw.Length && lines < fetchLines; length++)
            {
                if (raw[length] == '\n')
                {
                    lines++;
                }
            }
            string headers = Encoding.UTF8.GetString(raw, 0, headerLength);
            string body = Encoding.UTF8.GetString(raw, headerLength, length - headerLength);
            // The full size on the server goes to the cache, not the length of the cut text.
            CacheEmail(accountId, uid, headers + body, size);

            // MimeKit parses only the kept bytes, so Body and the attachment test see the cut
            // message.
            MimeMessage message = MimeMessage.Load(new MemoryStream(raw, 0, length));
            FetchMailEventArgs e = new FetchMailEventArgs
            {
                AccountID = accountId,
                AccountName = accountName,
                Uid = uid,
                From = message.From.ToString(),
                To = message.To.ToString(),
                Subject = message.Subject ?? "",
                Sent = message.Headers.Contains(HeaderId.Date) ? message.Date.LocalDateTime : (DateTime?)null,
                Received = received,
                Size = size,
                // A message with attachments is multipart/mixed.
                Attachment = message.Body != null && message.Body.ContentType.IsMimeType("multipart", "mixed"),
                IsRead = isRead,
                Headers = headers,
                Body = body
            };
            // Rate receives the same args object before the event is raised, so any change it
            // makes is seen by listeners.
            Rate(e, true);
            events.OnFetchEmail(this, e);
            operation.Progress();
        }

        /// <summary>The checked folders of an account's IMAPFolders XML as full raw names; the inbox when none.</summary>
        private static List<string> CheckedFolders(string imapFoldersXml)
        {
            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(imapFoldersXml))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(imapFoldersXml);
                // A missing Delimiter attribute gives "", which falls back to "/".
                string delimiter = doc.DocumentElement.GetAttribute("Delimiter");
                AddCheckedFolders(doc.DocumentElement, "", delimiter == "" ? "/" : delimiter, names);
            }
            if (names.Count == 0)
            {
                // With no XML, or no folder checked, only the inbox is checked.
                names.Add("INBOX");
            }
            return names;
        }

        private static void AddCheckedFolders(XmlNode parent, string path, string delimiter, List<string> names)
        {
            foreach (XmlElement folder in parent.SelectNodes("Folder"))
            {
                // Full names join the ancestors' names with the delimiter, e.g. Folder "Work"
                // holding "Old" gives "Work/Old". Children are walked even when their parent is
                // not checked.
                string name = path + folder.GetAttribute("Name");
                if (string.Equals(folder.GetAttribute("Checked"), "True", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
                AddCheckedFolders(folder, name + delimiter, delimiter, names);
            }
        }

        private static IMailFolder GetImapFolder(ImapClient client, string rawName, MailOperation operation)
        {
            // INBOX is matched ignoring case. Other names are decoded from modified UTF-7 before
            // the lookup, the reverse of EncodeFolderName in GetIMAPfolders.
            return string.Equals(rawName, "INBOX", StringComparison.OrdinalIgnoreCase)
                ? client.Inbox : client.GetFolder(DecodeFolderName(rawName), operation.Token);
        }

        /// <summary>A folder name in IMAP's modified UTF-7 (RFC 3501 5.1.3).</summary>
        internal static string EncodeFolderName(string name)
        {
            StringBuilder encoded = new StringBuilder();
            for (int i = 0; i < name.Length;)
            {
                // Printable ASCII (0x20 to 0x7e) stays as it is, except '&', which becomes "&-".
                if (name[i] >= 0x20 && name[i] <= 0x7e)
                {
                    encoded.Append(name[i] == '&' ? "&-" : name[i].ToString());
                    i++;
                    continue;
                }
                // A run of other characters is collected so that it is encoded as one block.
                int end = i;
                while (end < name.Length && (name[end] < 0x20 || name[end] > 0x7e))
                {
                    end++;
                }
                // The run is encoded as UTF-16 big endian and then Base64, padding dropped and '/'
                // turned into ','; e.g. "ä" (00 E4) gives "AOQ=", written as "&AOQ-".
                string base64 = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(name.Substring(i, end - i)));
                encoded.Append('&').Append(base64.TrimEnd('=').Replace('/', ',')).Append('-');
                i = end;
            }
            return encoded.ToString();
        }

        /// <summary>
        /// Decodes a modified UTF-7 folder name. An '&amp;' that starts no encoded run (a run holds no
        /// space) stays as it is, as the settings pages store "&amp;-" as "&amp;".
        /// </summary>
        internal static string DecodeFolderName(string name)
        {
            StringBuilder decoded = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // end is the first '-' after an '&'. An '&' directly followed by '-' stands for a
                // literal '&'.
                int end = name[i] == '&' ? name.IndexOf('-', i) : -1;
                if (end == i + 1)
                {
                    decoded.Append('&');
                    i = end;
                    continue;
                }
                if (end > i && name.IndexOf(' ', i, end - i) < 0)
                {
                    // ',' becomes '/' again and the text is padded to a multiple of four; e.g.
                    // "AOQ" becomes "AOQ=", giving bytes 00 E4, "ä".
                    string base64 = name.Substring(i + 1, end - i - 1).Replace(',', '/');
                    try
                    {
                        byte[] bytes = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
                        // Only a non-empty, even number of bytes is read as UTF-16. Otherwise, or
                        // on bad Base64, the '&' is written as it is and the scan goes on at the
                        // next character.
                        if (bytes.Length > 0 && bytes.Length % 2 == 0)
                        {
                            decoded.Append(Encoding.BigEndianUnicode.GetString(bytes));
                            i = end;
                            continue;
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
                // A character outside any decoded run is copied unchanged.
                decoded.Append(name[i]);
            }
            return decoded.ToString();
        }
    }
}
