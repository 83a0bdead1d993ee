/*
 * Runs the engine's mail paths end to end against real servers started for the test class: Dovecot
 * for POP3 and IMAP, and Python's smtpd debugging sink for SMTP, all on loopback ports picked at
 * run time. MailServers writes the Dovecot configuration and password file, seeds mailboxes over
 * IMAP with MailKit and reads them back to check what the engine left. MailEvents collects the
 * engine's per-message events and funnels the fetch, wash and send done events into one
 * ManualResetEvent. Each test starts an operation, calls Wait and then checks the recorded
 * arguments, and it uses its own mail user so shared servers never mix messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MWP_API;
using Xunit;

namespace MailWasherPro.Tests.MWP_API
{
    /// <summary>
    /// Dovecot (POP3 and IMAP) and Python's smtpd sink, private to this run: own folder, free
    /// loopback ports. Dovecot runs as root here (as in CI) and keeps mail as its own user.
    /// </summary>
    public class MailServers : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mwp-mail-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each port comes from binding to port 0 and releasing the socket before the servers
        /// start.
        /// </summary>
        public readonly int ImapPort = FreePort(), Pop3Port = FreePort(), SmtpPort = FreePort();
        public const string Password = "secret";
        private readonly Process smtp;

        public MailServers()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "home"));
            // Opened to everyone because Dovecot creates each user's maildir as its own user, not
            // as the account running the tests.
            Run("chmod", "777 " + Path.Combine(Dir, "home"));
            // One user:{PLAIN}password line per user, read by the passwd-file passdb in the
            // configuration below; all users share one password.
            File.WriteAllLines(Path.Combine(Dir, "passwd"), new[] { "pop", "imap", "wash", "folders", "bad", "big" }.Select(u => u + ":{PLAIN}" + Password));
            // Every runtime, state and log path lives under Dir, so this instance does not use a
            // system Dovecot's files. auth_failure_delay = 0 makes a wrong password fail at once,
            // ssl = no with disable_plaintext_auth = no allows plain logins, and port 0 turns off
            // the imaps and pop3s listeners.
            File.WriteAllText(Path.Combine(Dir, "dovecot.conf"), string.Join("\n",
                "base_dir = " + Dir + "/run", "state_dir = " + Dir + "/state", "log_path = " + Dir + "/dovecot.log",
                "protocols = imap pop3", "first_valid_uid = 1", "auth_failure_delay = 0", "listen = 127.0.0.1", "ssl = no", "disable_plaintext_auth = no",
                "passdb {", "driver = passwd-file", "args = scheme=PLAIN " + Dir + "/passwd", "}",
                "userdb {", "driver = static", "args = uid=dovecot gid=dovecot home=" + Dir + "/home/%u", "}",
                "mail_location = maildir:~/Maildir", "service anvil {", "unix_listener anvil-auth-penalty {", "mode = 0", "}", "}",
                "service imap-login {", "inet_listener imap {", "port = " + ImapPort, "}", "inet_listener imaps {", "port = 0", "}", "}",
                "service pop3-login {", "inet_listener pop3 {", "port = " + Pop3Port, "}", "inet_listener pop3s {", "port = 0", "}", "}", ""));
            // dovecot goes into the background, so Run returns once it has launched; the port wait
            // below covers the time until it listens.
            Run("/usr/sbin/dovecot", "-c " + Dir + "/dovecot.conf");
            // exec replaces the shell with python, so smtp.Kill stops the sink itself; -u keeps
            // its output unbuffered so smtp.log fills as messages arrive.
            smtp = Process.Start(new ProcessStartInfo("/bin/sh",
                "-c \"exec python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:" + SmtpPort + " > " + Dir + "/smtp.log 2>&1\"") { UseShellExecute = false });
            foreach (int port in new[] { ImapPort, Pop3Port, SmtpPort })
            {
                // Polls until a TCP connect succeeds on each port, failing the fixture after about
                // ten seconds.
                WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            }
        }

        public void Dispose()
        {
            // stop shuts down the Dovecot instance that was started with the same configuration
            // file.
            Run("/usr/sbin/dovecot", "-c " + Dir + "/dovecot.conf stop");
            smtp.Kill();
            smtp.WaitForExit();
            Directory.Delete(Dir, true);
        }

        /// <summary>Puts messages in a user's folder over IMAP (creating the folder), seen ones flagged.</summary>
        public void Fill(string user, string folderName, params MimeMessage[] messages)
        {
            using (ImapClient client = new ImapClient())
            {
                client.Connect("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate(user, Password);
                // INBOX already exists and is used as is; any other folder is created with true,
                // so it can hold messages.
                IMailFolder folder = folderName == "INBOX" ? client.Inbox : client.GetFolder(client.PersonalNamespaces[0]).Create(folderName, true);
                foreach (MimeMessage message in messages)
                {
                    // Only subjects that begin with Seen get the Seen flag, which an IMAP check
                    // reports as IsRead.
                    folder.Append(message, message.Subject.StartsWith("Seen") ? MessageFlags.Seen : MessageFlags.None);
                }
            }
        }

        /// <summary>The subjects in a user's folder.</summary>
        public List<string> Subjects(string user, string folderName)
        {
            using (ImapClient client = new ImapClient())
            {
                client.Connect("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate(user, Password);
                IMailFolder folder = folderName == "INBOX" ? client.Inbox : client.GetFolder(folderName);
                folder.Open(FolderAccess.ReadOnly);
                // An empty folder gives an empty list without a fetch; subjects are sorted so
                // tests can compare them in a fixed order.
                return folder.Count == 0 ? new List<string>()
                    : folder.Fetch(0, -1, MessageSummaryItems.Envelope).Select(s => s.Envelope.Subject).OrderBy(s => s).ToList();
            }
        }

        public static MimeMessage Message(string subject, string body)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse("ann@example.org"));
            message.To.Add(MailboxAddress.Parse("bob@example.org"));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = body };
            return message;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 tries, 100 ms apart; the final Assert checks the condition once more, so a
            // timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port, and the listener is stopped at once
            // so a server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                // Waits for the command to exit so the next step can rely on its effect.
                process.WaitForExit();
            }
        }
    }

    /// <summary>Records the mail events the engine raises.</summary>
    public class MailEvents : MWPevents
    {
        /// <summary>
        /// Filled from engine callbacks; a test reads these lists only after Wait has seen a done
        /// event.
        /// </summary>
        public readonly List<FetchMailEventArgs> Fetched = new List<FetchMailEventArgs>();
        public readonly List<WashedMailEventArgs> Washed = new List<WashedMailEventArgs>();
        public readonly List<MWPexceptionEventArgs> Exceptions = new List<MWPexceptionEventArgs>();
        /// <summary>
        /// Shared by the fetch, wash and send done handlers, since a test runs one operation at a
        /// time.
        /// </summary>
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public MWPfetchDoneEventArgs FetchDone;
        public MWPwashDoneEventArgs WashDone;
        public MWPsendDoneEventArgs SendDone;

        public override void OnFetchEmail(object sender, FetchMailEventArgs e) { Fetched.Add(e); }
        public override void OnWashedEmail(object sender, WashedMailEventArgs e) { Washed.Add(e); }
        public override void OnException(object sender, MWPexceptionEventArgs e) { Exceptions.Add(e); }
        public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { FetchDone = e; Done.Set(); }
        public override void OnWashDone(object sender, MWPwashDoneEventArgs e) { WashDone = e; Done.Set(); }
        public override void OnSendDone(object sender, MWPsendDoneEventArgs e) { SendDone = e; Done.Set(); }

        public void Wait()
        {
            // Gives the engine 30 seconds to finish; Reset readies the event for the test's next
            // operation.
            Assert.True(Done.WaitOne(30000));
            Done.Reset();
        }
    }

    public class MailTests : IClassFixture<MailServers>, IDisposable
    {
        private readonly MailServers servers;
        /// <summary>
        /// Each test gets a new engine and data folder, while the mail servers are shared by the
        /// class.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "mwpapi-" + Guid.NewGuid().ToString("N"));
        private readonly MailEvents events = new MailEvents();
        private readonly MWPapi api;

        public MailTests(MailServers servers)
        {
            this.servers = servers;
            Directory.CreateDirectory(dataDir);
            api = new MWPapi(events, dataDir);
        }

        public void Dispose()
        {
            Directory.Delete(dataDir, true);
        }

        /// <summary>
        /// The account name and ID are built from the user as "Acct user" and "Acct-user". imap
        /// picks the port and protocol, fetchLines sets how many body lines each event carries, and
        /// foldersXml sets which IMAP folders are read.
        /// </summary>
        private void Check(string user, bool imap, int fetchLines, string foldersXml = "", string password = MailServers.Password)
        {
            api.CheckMail("Acct " + user, "Acct-" + user, "127.0.0.1", imap ? servers.ImapPort : servers.Pop3Port, user, password,
                eLoginType.eLogin, eSSLmode.eNoSSL, false, imap, fetchLines, foldersXml);
            events.Wait();
        }

        [Fact]
        public void CheckOverPop3ReportsEachMessageWithHeadersAndFirstLines()
        {
            servers.Fill("pop", "INBOX", MailServers.Message("First", "line 1\nline 2\nline 3"), MailServers.Message("Second", "only"));

            Check("pop", false, 2);

            Assert.True(events.FetchDone.Success);
            Assert.Equal(2, events.FetchDone.MessageCount);
            FetchMailEventArgs first = events.Fetched.Single(m => m.Subject == "First");
            Assert.Equal("ann@example.org", first.From);
            Assert.Contains("Subject: First", first.Headers);
            // Only the first two of the three lines come back, each ending in CRLF.
            Assert.Equal("line 1\r\nline 2\r\n", first.Body);
            // The cache holds the headers plus the fetched lines, under the uid and the account
            // ID.
            Assert.Equal(first.Headers + first.Body, api.GetCachedEmail(first.Uid, "Acct-pop"));
            // A body shorter than fetchLines comes back whole.
            Assert.Contains(events.Fetched, m => m.Subject == "Second" && m.Body == "only\r\n");
        }

        [Fact]
        public void CheckOverImapReportsTheCheckedFolders()
        {
            servers.Fill("imap", "INBOX", MailServers.Message("Seen one", "a"));
            servers.Fill("imap", "Listé", MailServers.Message("In lists", "b"));
            servers.Fill("imap", "Skipped", MailServers.Message("Not checked", "c"));
            // Folder names are given in IMAP's modified UTF-7 as the server lists them, so the
            // Listé folder made by Fill appears as List&AOk-. Only folders marked Checked are
            // read.
            string folders = "<IMAPFolders Delimiter=\".\"><Folder Checked=\"True\" Name=\"INBOX\" />" +
                "<Folder Checked=\"True\" Name=\"List&amp;AOk-\" /><Folder Checked=\"False\" Name=\"Skipped\" /></IMAPFolders>";

            Check("imap", true, 0, folders);

            // Skipped is not checked, so its message is absent.
            Assert.Equal(new[] { "In lists", "Seen one" }, events.Fetched.Select(m => m.Subject).OrderBy(s => s));
            FetchMailEventArgs seen = events.Fetched.Single(m => m.Subject == "Seen one");
            Assert.True(seen.IsRead);
            // IMAP uids are prefixed with the folder name and a colon.
            Assert.StartsWith("INBOX:", seen.Uid);
            Assert.Contains("From: ann@example.org", seen.Headers);
            Assert.StartsWith("List&AOk-:", events.Fetched.Single(m => m.Subject == "In lists").Uid);
        }

        [Fact]
        public void WashDeletesOrMovesExactlyTheMarkedMessages()
        {
            servers.Fill("wash", "INBOX", MailServers.Message("Keep", "k"), MailServers.Message("Spam 1", "s"),
                MailServers.Message("Spam 2", "s"), MailServers.Message("Spam 3", "s"));
            // With no messages, Fill only creates the Junk folder that the IMAP wash moves
            // messages into.
            servers.Fill("wash", "Junk");
            Check("wash", false, 0);
            string[] popMarked = events.Fetched.Where(m => m.Subject == "Spam 1").Select(m => m.Uid).ToArray();

            // With an empty target folder, a POP wash deletes the marked message.
            api.WashMail("Acct wash", "Acct-wash", "127.0.0.1", servers.Pop3Port, "wash", MailServers.Password,
                eLoginType.eLogin, eSSLmode.eNoSSL, false, false, popMarked, "");
            events.Wait();

            Assert.Equal(new[] { "Keep", "Spam 2", "Spam 3" }, servers.Subjects("wash", "INBOX"));
            events.Fetched.Clear();
            Check("wash", true, 0);
            // INBOX:999 names no message, to show how a uid that cannot be found is reported.
            string[] imapMarked = events.Fetched.Where(m => m.Subject.StartsWith("Spam")).Select(m => m.Uid).Concat(new[] { "INBOX:999" }).ToArray();
            events.Washed.Clear();

            // Given a folder name, the IMAP wash moves the marked messages there.
            api.WashMail("Acct wash", "Acct-wash", "127.0.0.1", servers.ImapPort, "wash", MailServers.Password,
                eLoginType.eLogin, eSSLmode.eNoSSL, false, true, imapMarked, "Junk");
            events.Wait();

            Assert.Equal(new[] { "Keep" }, servers.Subjects("wash", "INBOX"));
            Assert.Equal(new[] { "Spam 2", "Spam 3" }, servers.Subjects("wash", "Junk"));
            // WashedCount counts only the two messages that were moved; the missing uid gets its
            // own unsuccessful OnWashedEmail.
            Assert.Equal(2, events.WashDone.WashedCount);
            Assert.False(events.Washed.Single(w => w.Uid == "INBOX:999").Success);
            Assert.All(events.Washed.Where(w => w.Uid != "INBOX:999"), w => Assert.True(w.Success));
        }

        [Fact]
        public void WrongPasswordRaisesTheErrorPathInsteadOfMessages()
        {
            servers.Fill("bad", "INBOX", MailServers.Message("Hidden", "h"));

            Check("bad", false, 0, "", "wrong");

            Assert.Empty(events.Fetched);
            Assert.False(events.FetchDone.Success);
            Assert.NotEmpty(events.FetchDone.Error);
            // One OnException names the failing account's ID.
            Assert.Equal("Acct-bad", events.Exceptions.Single().AccountID);
        }

        [Fact]
        public void FailedWashReportsNoMessageAsGone()
        {
            api.WashMail("Acct bad", "Acct-bad", "127.0.0.1", servers.Pop3Port, "bad", "wrong",
                eLoginType.eLogin, eSSLmode.eNoSSL, false, false, new[] { "1" }, "");
            events.Wait();

            // The main window takes a row out of the inbox for an unsuccessful OnWashedEmail.
            Assert.False(events.WashDone.Success);
            // No per-message event is raised when the login fails.
            Assert.Empty(events.Washed);
        }

        [Fact]
        public void GetIMAPfoldersListsTheFoldersAsRawListLines()
        {
            servers.Fill("folders", "Junk");
            servers.Fill("folders", "Entwürfe");

            XmlDocument folders = new XmlDocument();
            // Returns XML text whose child elements each hold one raw LIST response line: three
            // lines, for INBOX and the two created folders.
            folders.LoadXml(api.GetIMAPfolders("Acct folders", "Acct-folders", "127.0.0.1", servers.ImapPort, "folders", MailServers.Password,
                eLoginType.eLogin, eSSLmode.eNoSSL, false, ""));

            List<string> lines = folders.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToList();
            Assert.Equal(3, lines.Count);
            Assert.Contains("* LIST (\\HasNoChildren) \".\" \"INBOX\"", lines);
            Assert.Contains(lines, l => l.EndsWith("\".\" \"Junk\""));
            // The non-ASCII folder name appears in modified UTF-7, just as the server sent it.
            Assert.Contains(lines, l => l.EndsWith("\".\" \"Entw&APw-rfe\""));
        }

        [Fact]
        public void SendMailListDeliversTheMessageTheReceiverGets()
        {
            XmlDocument language = new XmlDocument();
            // The path given below names the node that holds the Subject and Body templates; the
            // escaped markup in Body becomes the HTML body.
            language.LoadXml("<Language><TellAFriend><Message><Subject><Template>Try this</Template></Subject>" +
                "<Body><Template>&lt;DIV&gt;Hello&lt;/DIV&gt;\u8043&lt;DIV&gt;Bye&lt;/DIV&gt;</Template></Body></Message></TellAFriend></Language>");
            MWPemails emails = new MWPemails();
            string subject = "", body = "";
            // Fills subject and body from the templates under that path.
            emails.GetMessageParts(language, "Language/TellAFriend/Message", ref subject, ref body);

            // Clears any queued messages before the single message is added.
            api.ClearMessageToSendMailList();
            api.AddMessageToSendMailList("TellAFriend", "TellAFriend",
                emails.BuildMessageForSendMailList("ann@example.org", "ann@example.org", subject, "", "bob@example.org, cy@example.org", body));
            // Runs the send in the background; the SendDone event ends the wait below.
            api.SendMailList("TellAFriend", "TellAFriend", "127.0.0.1", servers.SmtpPort, "", "", eLoginType.cncSmtpOnly, eSSLmode.eNoSSL, false, 100);
            events.Wait();

            // One message was sent, even though its To line holds two recipients.
            Assert.Equal(1, events.SendDone.SentCount);
            // The sink logs the message only after the SMTP exchange, so the log is polled until
            // the whole message is there.
            MailServers.WaitFor(() => File.ReadAllText(Path.Combine(servers.Dir, "smtp.log")).Contains("END MESSAGE"));
            string received = File.ReadAllText(Path.Combine(servers.Dir, "smtp.log"));
            Assert.Contains("Subject: Try this", received);
            Assert.Contains("To: bob@example.org, cy@example.org", received);
            Assert.Contains("<DIV>Hello</DIV>", received);
            Assert.Contains("<DIV>Bye</DIV>", received);
        }

        [Fact]
        public void EmptyToGivesAFailedSendInsteadOfAThrow()
        {
            api.AddMessageToSendMailList("TellAFriend", "TellAFriend",
                new MWPemails().BuildMessageForSendMailList("ann@example.org", "ann@example.org", "Try this", "", "", "Hello"));
            api.SendMailList("TellAFriend", "TellAFriend", "127.0.0.1", servers.SmtpPort, "", "", eLoginType.cncSmtpOnly, eSSLmode.eNoSSL, false, 100);
            events.Wait();

            // An empty To list ends as an unsuccessful send with nothing counted, rather than an
            // exception from SendMailList.
            Assert.False(events.SendDone.Success);
            Assert.Equal(0, events.SendDone.SentCount);
        }

        [Fact]
        public void ReRatingUsesTheSizeTheServerGaveAtTheCheck()
        {
            // "over 100 KB" (the name Big in Base64), with its group, as the filters page sends it
            RegExFilters filters = new RegExFilters(api);
            filters.AllFilters.Add(new RegExFilter("Qmln_1", "AND", "size", "100_OVER_KB", true));
            filters.AllFilters.Add(new RegExFilter("Qmln_final", "OR", "Qmln_1", "", true));
            filters.Groups.Add("Qmln|0|0|Or|0|Or\n");
            filters.SyncAllFilters();
            // About 8000 lines of some 30 characters, roughly 240,000 bytes, well over 100 KB.
            servers.Fill("big", "INBOX", MailServers.Message("Large", string.Join("\n", Enumerable.Repeat("a line of the attached report", 8000))));

            // Only two body lines are fetched, so the size rule can match only through the size
            // the server reported.
            Check("big", false, 2);

            FetchMailEventArgs large = events.Fetched.Single();
            // FilterMatch reports the group name, decoded from the filter names.
            Assert.Equal("Big", large.FilterMatch);
            // Re-rating the cached copy, which holds only the fetched lines, still matches, so the
            // server's size is kept with the message.
            Assert.Equal("Big", api.ReEvaluateEmail("Acct-big", "Acct big", large.Uid).FilterMatch);
            XmlDocument test = new XmlDocument();
            test.LoadXml(api.FilterTest("Acct-big", "Acct big", large.Uid, eFilterTest.RegEx));
            // A non-zero output size for the size rule shows that the filter test used that size
            // as well.
            Assert.NotEqual("0", test.SelectSingleNode("//FILTER[NAME='Qmln_1']/OUTPUT_SIZE").InnerText);
        }
    }
}
