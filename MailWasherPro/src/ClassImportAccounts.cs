/*
 * Turns eM Client's account database into comma-separated import entries. LoadAccounts copies the
 * SQLite file, plus any -wal and -shm companions, into a new temporary directory, opens the copy
 * and reads every key/value row of AccountsJson. Each JSON value is sorted by its type string into
 * a general account, IMAP, POP3 or SMTP configuration and deserialized into the matching classes
 * declared below. General accounts are then paired with server configurations that share their
 * AccountName, and each pairing with every required field filled becomes one line in Accounts.
 * Inside LoadAccounts, failures are caught and their message is stored in LastError instead of
 * being thrown.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows.Media.Media3D;

namespace MailWasherPro
{
    public class eMClientAccountsImporter
    {
        /// <summary>
        /// Starts as the path of eM Client's own accounts.dat. Once the copy succeeds, LoadAccounts
        /// replaces it with the temporary copy's path, so a later call copies that copy rather than
        /// the original.
        /// </summary>
        private string accountsFilename;
        /// <summary>
        /// Never cleared. It holds the message of the latest failure, which may come from a single
        /// unreadable row even when other accounts were imported.
        /// </summary>
        public string LastError { get; set; }
        /// <summary>
        /// Each entry has 18 comma-separated fields in the order built in LoadAccounts. An early
        /// return before the clear step leaves entries from an earlier call in place.
        /// </summary>
        public List<string> Accounts { get; set; }

        public eMClientAccountsImporter()
        {
            // Resolves to <roaming application data>\eM Client\accounts.dat on Windows.
            accountsFilename = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"eM Client" + Path.DirectorySeparatorChar + @"accounts.dat";
            Accounts = new List<string>();
        }

        /// <summary>
        /// Creates a directory with a random name under the system temp path. The result ends with
        /// a separator, so callers can append a file name directly.
        /// </summary>
        public string GetTemporaryDirectory()
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory + Path.DirectorySeparatorChar;
        }

        public void LoadAccounts()
        {
            // A missing database is not an error: the method returns with Accounts and LastError
            // unchanged.
            if (System.IO.File.Exists(accountsFilename) == false)
            {
                return;
            }

            string tempDirectory = "";
            try
            {
            tempDirectory = GetTemporaryDirectory();
            // Reads a copy, so this class never opens or writes the original database. The -wal
            // and -shm files keep their names beside the copied file, which lets SQLite find them
            // and see changes still held in the write-ahead log.
            System.IO.File.Copy(accountsFilename, tempDirectory + @"accounts.dat");
            if (System.IO.File.Exists(accountsFilename + "-wal"))
            {
                System.IO.File.Copy(accountsFilename + "-wal", tempDirectory + @"accounts.dat-wal");
            }
            if (System.IO.File.Exists(accountsFilename + "-shm"))
            {
                System.IO.File.Copy(accountsFilename + "-shm", tempDirectory + @"accounts.dat-shm");
            }
            }
            catch (Exception ex)
            {
                // A copy failure ends the load before Accounts is cleared, so earlier results
                // survive.
                LastError = ex.Message;
                return;
            }

            if (System.IO.File.Exists(tempDirectory + @"accounts.dat") == false)
            {
                return;
            }
            // From here on every read uses the temporary copy.
            accountsFilename = tempDirectory + @"accounts.dat";

            // The connection string switches to its WAL form only when a -wal file exists beside
            // the copy.
            string databaseSource = "Data Source=" + accountsFilename + ";Version=3;";
            if (System.IO.File.Exists(accountsFilename + "-wal"))
            {
                databaseSource = "Data Source=" + accountsFilename + ";Version=3;PRAGMA journal_mode=WAL;";
            }

            // Cleared only after the copy succeeded. If the query later fails, the list stays
            // empty, because entries are added only after all rows are read.
            Accounts.Clear();
            List<MailConfigurationRoot> eMailAccounts = new List<MailConfigurationRoot>();
            List<IMAPRoot> imapServers = new List<IMAPRoot>();
            List<POP3Root> pop3Servers = new List<POP3Root>();
            List<SMTPRoot> smtpServers = new List<SMTPRoot>();
            // These 18 values make up one output entry and are reset for each account below.
            string name = "";
            string login = "";
            string programname = "";
            string emailaddress = "";
            string incomingservertype = "";
            string incomingserver = "";
            string incomingusername = "";
            string incomingsmtpserver = "";
            string incomingssl = "";
            string incomingserverport = "";
            string incomingdeletewhendaysoldsetting = "";
            string outgoingserver = "";
            string outgoingusername = "";
            // Nothing in this method assigns a password, so the password field of every entry is
            // empty.
            string outgoingpassword = "";
            string outgoingserverport = "";
            string outgoingssl = "";
            string outgoingusepop3beforesmtp = "";
            string outgoingsmtpserverauth = "";

            try
            {
                SQLiteConnection con = new SQLiteConnection(databaseSource);
                con.Open();

                SQLiteCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT key, value FROM AccountsJson;";
                SQLiteDataReader reader = cmd.ExecuteReader();
                string rowKey = "";
                string rowJson = "";

                while (reader.Read())
                {
                    // The try covers one row. A null column, which makes GetString throw, or
                    // malformed JSON sets LastError and skips only that row.
                    try
                    {
                        rowKey = reader.GetString(0);
                        rowJson = reader.GetString(1);
                        if (string.IsNullOrEmpty(rowKey) == false && string.IsNullOrEmpty(rowJson) == false)
                        {
                            // The substring test avoids deserializing unrelated rows. The exact
                            // Type comparison after deserializing confirms the match. A row can
                            // pass more than one test, and each passing test deserializes it
                            // separately.
                            if (rowJson.Contains("MailClient.Accounts.Mail.MailAccountConfiguration, MailClient.Accounts"))
                            {
                                MailConfigurationRoot emailaccount = JsonConvert.DeserializeObject<MailConfigurationRoot>(rowJson);
                                if (emailaccount.Type == "MailClient.Accounts.Mail.MailAccountConfiguration, MailClient.Accounts")
                                {
                                    eMailAccounts.Add(emailaccount);
                                }
                            }
                            if (rowJson.Contains("MailClient.Protocols.Imap.ImapAccountConfiguration, MailClient.Protocols.Imap"))
                            {
                                IMAPRoot imapserver = JsonConvert.DeserializeObject<IMAPRoot>(rowJson);
                                if (imapserver.Type == "MailClient.Protocols.Imap.ImapAccountConfiguration, MailClient.Protocols.Imap")
                                {
                                    imapServers.Add(imapserver);
                                }
                            }
                            if (rowJson.Contains("MailClient.Protocols.Pop3.Pop3AccountConfiguration, MailClient.Protocols.Pop3"))
                            {
                                POP3Root pop3server = JsonConvert.DeserializeObject<POP3Root>(rowJson);
                                if (pop3server.Type == "MailClient.Protocols.Pop3.Pop3AccountConfiguration, MailClient.Protocols.Pop3")
                                {
                                    pop3Servers.Add(pop3server);
                                }
                            }
                            if (rowJson.Contains("MailClient.Protocols.Smtp.SmtpAccountConfiguration, MailClient.Protocols.Smtp"))
                            {
                                SMTPRoot smtpserver = JsonConvert.DeserializeObject<SMTPRoot>(rowJson);
                                if (smtpserver.Type == "MailClient.Protocols.Smtp.SmtpAccountConfiguration, MailClient.Protocols.Smtp")
                                {
                                    smtpServers.Add(smtpserver);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                    }
                }
                con.Close();

                // Output needs at least one general account, at least one SMTP configuration and
                // at least one IMAP or POP3 configuration. Otherwise Accounts stays empty and no
                // error is recorded.
                if (eMailAccounts.Count > 0)
                {
                    if (smtpServers.Count > 0)
                    {

                        if (imapServers.Count > 0 || pop3Servers.Count > 0)
                        {
                            foreach (MailConfigurationRoot eMailAccount in eMailAccounts)
                            {
                                // Resetting the fields keeps values from the previous account from
                                // leaking into this one when it has no matching server.
                                name = "";
                                login = "";
                                programname = "";
                                emailaddress = "";
                                incomingservertype = "";
                                incomingserver = "";
                                incomingusername = "";
                                incomingsmtpserver = "";
                                incomingssl = "";
                                incomingserverport = "";
                                incomingdeletewhendaysoldsetting = "";
                                outgoingserver = "";
                                outgoingusername = "";
                                outgoingpassword = "";
                                outgoingserverport = "";
                                outgoingssl = "";
                                outgoingusepop3beforesmtp = "";
                                outgoingsmtpserverauth = "";

                                // Name and login both take AccountName, which is also the only key
                                // used to pair servers with this account below.
                                name = eMailAccount.TypeValue.AccountName;
                                login = eMailAccount.TypeValue.AccountName;
                                programname = "eM Client";
                                emailaddress = ExtractEmail(eMailAccount.TypeValue.EmailAddress);
                                // Takes the first IMAP configuration with the same AccountName and
                                // stops there.
                                foreach (IMAPRoot imapserver in imapServers)
                                {
                                    if (eMailAccount.TypeValue.AccountName == imapserver.TypeValue.AccountName)
                                    {
                                        incomingservertype = "IMAP";
                                        incomingserver = imapserver.TypeValue.Host;
                                        incomingserverport = imapserver.TypeValue.Port.ToString();
                                        incomingsmtpserver = "";
                                        incomingdeletewhendaysoldsetting = "0";
                                        incomingusername = imapserver.TypeValue.Credentials.Username;
                                        // Only the exact value "NoTls" maps to "0"; any other
                                        // value, including null, maps to "1".
                                        if (imapserver.TypeValue.SSL == "NoTls")
                                        {
                                            incomingssl = "0";
                                        }
                                        else
                                        {
                                            incomingssl = "1";
                                        }
                                        break;
                                    }
                                }
                                // Runs after the IMAP loop. If both an IMAP and a POP3
                                // configuration match the account, the POP3 values overwrite the
                                // IMAP ones.
                                foreach (POP3Root pop3server in pop3Servers)
                                {
                                    if (eMailAccount.TypeValue.AccountName == pop3server.TypeValue.AccountName)
                                    {
                                        incomingservertype = "POP3";
                                        incomingserver = pop3server.TypeValue.Host;
                                        incomingserverport = pop3server.TypeValue.Port.ToString();
                                        incomingsmtpserver = "";
                                        incomingdeletewhendaysoldsetting = "0";
                                        incomingusername = pop3server.TypeValue.Credentials.Username;
                                        if (pop3server.TypeValue.SSL == "NoTls")
                                        {
                                            incomingssl = "0";
                                        }
                                        else
                                        {
                                            incomingssl = "1";
                                        }
                                        break;
                                    }
                                }
                                // This loop has no break, so when several SMTP configurations
                                // match, the last one wins.
                                foreach (SMTPRoot smtpserver in smtpServers)
                                {
                                    if (eMailAccount.TypeValue.AccountName == smtpserver.TypeValue.AccountName)
                                    {
                                        // Outgoing authentication is always written as "1" and
                                        // POP-before-SMTP as "0", whatever the SMTP configuration
                                        // holds.
                                        outgoingsmtpserverauth = "1";
                                        outgoingserver = smtpserver.TypeValue.Host;
                                        outgoingserverport = smtpserver.TypeValue.Port.ToString();
                                        if (smtpserver.TypeValue.SSL == "NoTls")
                                        {
                                            outgoingssl = "0";
                                        }
                                        else
                                        {
                                            outgoingssl = "1";
                                        }
                                        outgoingusepop3beforesmtp = "0";
                                        outgoingusername = smtpserver.TypeValue.Credentials.Username;
                                    }
                                }

                                // The entry is kept only if every listed field is non-empty.
                                // incomingsmtpserver and outgoingpassword are left out of the
                                // check because they are always empty. An account with no matching
                                // incoming or outgoing server, or with an empty host or username,
                                // is dropped without setting LastError.
                                if (string.IsNullOrEmpty(name) == false &&
                                    string.IsNullOrEmpty(login) == false &&
                                    string.IsNullOrEmpty(programname) == false &&
                                    string.IsNullOrEmpty(emailaddress) == false &&
                                    string.IsNullOrEmpty(incomingservertype) == false &&
                                    string.IsNullOrEmpty(incomingserver) == false &&
                                    string.IsNullOrEmpty(incomingusername) == false &&
                                    string.IsNullOrEmpty(incomingssl) == false &&
                                    string.IsNullOrEmpty(incomingserverport) == false &&
                                    string.IsNullOrEmpty(incomingdeletewhendaysoldsetting) == false &&
                                    string.IsNullOrEmpty(outgoingserver) == false &&
                                    string.IsNullOrEmpty(outgoingssl) == false &&
                                    string.IsNullOrEmpty(outgoingserverport) == false &&
                                    string.IsNullOrEmpty(outgoingusepop3beforesmtp) == false &&
                                    string.IsNullOrEmpty(outgoingusername) == false &&
                                    string.IsNullOrEmpty(outgoingsmtpserverauth) == false &&
                                    string.IsNullOrEmpty(outgoingserver) == false &&
                                    string.IsNullOrEmpty(outgoingssl) == false &&
                                    string.IsNullOrEmpty(outgoingserverport) == false &&
                                    string.IsNullOrEmpty(outgoingsmtpserverauth) == false)
                                {
                                    string importentry = name + "," + login + "," + programname + "," + emailaddress + "," + incomingservertype + "," + incomingserver + "," + incomingusername + "," + incomingsmtpserver + "," + incomingssl + "," + incomingserverport + ",No," + outgoingserver + "," + outgoingusername + "," + outgoingpassword + "," + outgoingssl + "," + outgoingserverport + ",No," + outgoingsmtpserverauth;
                                    Accounts.Add(importentry);
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException sqlEx)
            {
                // Covers opening, querying and reading, for example when the AccountsJson table is
                // missing.
                LastError = sqlEx.Message;
            }
            catch (Exception ex)
            {
                // Any other failure while pairing keeps the entries added before it, and the
                // remaining accounts are not processed.
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Returns the first substring matching the address pattern, trimmed. If nothing matches,
        /// the input is returned unchanged. If matching fails, including the 500 ms regex timeout,
        /// the input is also returned unchanged and the failure message goes to LastError.
        /// </summary>
        private string ExtractEmail(string text)
        {
            string email = text;

            try
            {
                // The pattern matches word characters joined by -, +, or . on the left of the @.
                // On the right it needs word characters and at least one dot, so "a@b" alone does
                // not match.
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*",
                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                                                TimeSpan.FromMilliseconds(500));
                System.Text.RegularExpressions.Match m = rx.Match(text);

                // Regex.Match returns a Match object even without a hit. In that case its Value is
                // empty, which the next check rejects.
                if (m != null)
                {
                    string results = m.Value;
                    if (string.IsNullOrEmpty(results) == false)
                    {
                        results = results.Trim();
                        email = results;
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return email;
        }
    }

    /// <summary>
    /// Mirrors the Credentials object inside a general account's settings. LoadAccounts reads none
    /// of its fields.
    /// </summary>
    public class Credentials
    {
        public string Type { get; set; }
        public string Username { get; set; }
        public string Secret { get; set; }
        public bool SaveSecret { get; set; }
    }

    /// <summary>
    /// Top-level shape of a general account row. Type carries the type string compared in
    /// LoadAccounts, and TypeValue carries the settings.
    /// </summary>
    public class MailConfigurationRoot
    {
        public string Type { get; set; }
        public TypeValue TypeValue { get; set; }
    }

    /// <summary>
    /// Empty classes let the deserializer accept these nested objects while discarding their
    /// contents.
    /// </summary>
    public class SignaturePresets
    {
    }

    public class SigningEncryptionPresets
    {
    }

    public class TemplatePresets
    {
    }

    /// <summary>
    /// Settings of a general account. LoadAccounts reads only AccountName and EmailAddress.
    /// </summary>
    public class TypeValue
    {
        public bool IncludeInGlobalOperations { get; set; }
        public bool UseSeparateFolderTree { get; set; }
        public string ProviderName { get; set; }
        public string AdvancedParameters { get; set; }
        public string ArchivingScope { get; set; }
        public SigningEncryptionPresets SigningEncryptionPresets { get; set; }
        public SignaturePresets SignaturePresets { get; set; }
        public TemplatePresets TemplatePresets { get; set; }
        public bool CatchAllEnabled { get; set; }
        public bool SaveToSent { get; set; }
        public string EmailAddress { get; set; }
        public List<object> Aliases { get; set; }
        public bool DontUseAliasesFromSubaccounts { get; set; }
        public List<object> AutoBcc { get; set; }
        public object DefaultSchedulingFolderPath { get; set; }
        public object DefaultTaskFolderPath { get; set; }
        public object DefaultContactFolderPath { get; set; }
        public string Authentication { get; set; }
        public string AccountName { get; set; }
        public Credentials Credentials { get; set; }
        public bool Enabled { get; set; }
        public bool DisabledByRestriction { get; set; }
        public int Priority { get; set; }
        public bool EnableLog { get; set; }
        public DateTime CreationTime { get; set; }
        public string VersionString { get; set; }
        public int AvatarType { get; set; }
        public object Avatar { get; set; }
    }

    public class IMAPCredentials
    {
        public string Type { get; set; }
        public string Username { get; set; }
        public string Secret { get; set; }
        public bool SaveSecret { get; set; }
    }

    public class NotificationSettings
    {
    }

    /// <summary>
    /// Top-level shape of an IMAP row. Its Type is compared against the IMAP type string before the
    /// row is kept.
    /// </summary>
    public class IMAPRoot
    {
        public string Type { get; set; }
        public IMAPTypeValue TypeValue { get; set; }
    }

    

    public class SilentErrorReporting
    {
        public bool DuplicateFolderNamesReported { get; set; }
        public bool OrphanedConnectionReported { get; set; }
    }

    /// <summary>
    /// LoadAccounts reads AccountName, Host, Port, SSL and Credentials.Username. SSL is a string
    /// that is compared against "NoTls".
    /// </summary>
    public class IMAPTypeValue
    {
        public bool UseMailCategories { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string SSL { get; set; }
        public string BindingConfigurationUID { get; set; }
        public string AccountCredentialsModel { get; set; }
        public string SentPath { get; set; }
        public string DraftsPath { get; set; }
        public string TrashPath { get; set; }
        public string SpamPath { get; set; }
        public object ArchivePath { get; set; }
        public object AllPath { get; set; }
        public bool AutodetectFolderNames { get; set; }
        public bool CreateLocalizedSpecialFolders { get; set; }
        public bool UseImapOutbox { get; set; }
        public object SharedOwners { get; set; }
        public string ServerType { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        public bool ServerSupportsTags { get; set; }
        public bool ShowLocalTagsOnly { get; set; }
        public bool HideTagImportantManualMode { get; set; }
        public bool HideTagImportant { get; set; }
        public SilentErrorReporting SilentErrorReporting { get; set; }
        public bool LimitedSyncEnabled { get; set; }
        public long LimitedSyncWindow { get; set; }
        public object Namespace { get; set; }
        public string AccountName { get; set; }
        public IMAPCredentials Credentials { get; set; }
        public bool Enabled { get; set; }
        public bool DisabledByRestriction { get; set; }
        public int Priority { get; set; }
        public bool EnableLog { get; set; }
        public DateTime CreationTime { get; set; }
        public string VersionString { get; set; }
        public object AvatarType { get; set; }
        public object Avatar { get; set; }
    }

    public class SMTPCredentials
    {
        public string Type { get; set; }
        public string Username { get; set; }
        public string Secret { get; set; }
        public bool SaveSecret { get; set; }
    }

    /// <summary>
    /// Top-level shape of an SMTP row, checked by its Type like the other roots.
    /// </summary>
    public class SMTPRoot
    {
        public string Type { get; set; }
        public SMTPTypeValue TypeValue { get; set; }
    }

    /// <summary>
    /// LoadAccounts reads AccountName, Host, Port, SSL and Credentials.Username.
    /// </summary>
    public class SMTPTypeValue
    {
        public string AccountName { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string SSL { get; set; }
        public string BindingConfigurationUID { get; set; }
        public string AccountCredentialsModel { get; set; }
        public SMTPCredentials Credentials { get; set; }
        public bool Enabled { get; set; }
        public bool DisabledByRestriction { get; set; }
        public int Priority { get; set; }
        public bool EnableLog { get; set; }
        public DateTime CreationTime { get; set; }
        public string VersionString { get; set; }
        public object AvatarType { get; set; }
        public object Avatar { get; set; }
    }

    

    public class POP3Credentials
    {
        public string Type { get; set; }
        public string Username { get; set; }
        public string Secret { get; set; }
        public bool SaveSecret { get; set; }
    }

    public class POP3NotificationSettings
    {
    }

    /// <summary>
    /// Top-level shape of a POP3 row, checked by its Type like the other roots.
    /// </summary>
    public class POP3Root
    {
        public string Type { get; set; }
        public POP3TypeValue TypeValue { get; set; }
    }

    

    /// <summary>
    /// LoadAccounts reads AccountName, Host, Port, SSL and Credentials.Username.
    /// DeleteMessageInDays and the other retention settings are not used, and the importer always
    /// writes "0" for its delete setting.
    /// </summary>
    public class POP3TypeValue
    {
        public string AccountName { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string SSL { get; set; }
        public string BindingConfigurationUID { get; set; }
        public string AccountCredentialsModel { get; set; }
        public bool LeaveMessagesOnServer { get; set; }
        public int DeleteMessageInDays { get; set; }
        public bool RemoveWhenDeleted { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        public POP3Credentials Credentials { get; set; }
        public bool Enabled { get; set; }
        public bool DisabledByRestriction { get; set; }
        public int Priority { get; set; }
        public bool EnableLog { get; set; }
        public DateTime CreationTime { get; set; }
        public string VersionString { get; set; }
        public object AvatarType { get; set; }
        public object Avatar { get; set; }
    }
}
