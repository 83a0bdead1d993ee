/*
 * Keeps one mail account's settings (name, sender addresses, login, and incoming and outgoing
 * server details) and converts them to and from an XML Account element. The XmlNode constructor
 * reads what ToXmlElement writes, and passwords pass through Encryption in both directions. Every
 * tracked property setter follows the same path: PropertyChanging copies the whole account into
 * Backup before the first edit, then PropertyHasChanged sets HasChanged and raises AccountChanged
 * unless ChangeEventEnabled is false. ResetChanged ends that cycle. UpdateLoginSuccess records the
 * current incoming credentials, which CompareLastSuccessfulLogin later compares field by field
 * with the live settings. Equality and UID come from the lowercased incoming address plus
 * username, while sorting uses the account name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using static MailWasherPro.EmailAccount;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace MailWasherPro
{
    public class EmailAccount : IComparable<EmailAccount>
    {
        /// <summary>
        /// Marker value stored in favIconPath in place of a real path. FavIconUnavailable compares
        /// against it and SetFavIconUnavailable writes it.
        /// </summary>
        private const string FavIconUnavailableString = "!";

        /// <summary>
        /// Set by every tracked setter through PropertyHasChanged and cleared only by ResetChanged.
        /// All three constructors call ResetChanged, so a new, copied or loaded account reads as
        /// unchanged.
        /// </summary>
        private bool hasChanged;
        protected string accountName;
        protected List<string> emailAddresses;
        /// <summary>
        /// Position in emailAddresses of the default address. GetDefaultEmailAddress and
        /// SetDefaultEmailAddress both check it against the list length before using it.
        /// </summary>
        protected int defaultAddressIndex;
        protected string password;
        protected string username;
        protected ServerDetail incomingServer;
        protected ServerDetail outgoingServer;
        protected bool rememberPassword;
        protected bool defaultCheck;
        protected bool storeCheckedEmails;
        protected bool useOAUTH;
        protected bool downloadReadEmails;
        protected bool removeToFolder;
        protected string folderToRemove;
        /// <summary>
        /// When false, setters still take the backup and set hasChanged, but no AccountChanged
        /// handler is called.
        /// </summary>
        private bool changeEventEnabled = true;
        protected int downloadPeriod;
        /// <summary>
        /// Copy of the account taken by PropertyChanging before the first edit since the last
        /// ResetChanged. It is null while the account is unchanged.
        /// </summary>
        protected EmailAccount backup;
        protected string accessToken;
        protected string xoauth_guid;

        /// <summary>
        /// Credentials and incoming server of the last recorded login. UpdateLoginSuccess fills it,
        /// and it is also loaded from and saved to the LastLogin element. It stays null until one
        /// of those happens, and CompareLastSuccessfulLogin then reports no changes.
        /// </summary>
        private LoginInfo lastSuccessfulLogin;
        private int successiveLoginFailures;

        private Dictionary<AdditionalServerSettings, bool> additionalSettings = new Dictionary<AdditionalServerSettings, bool>();

        /// <summary>
        /// Deep copy of the saved IMAP folder element, kept as raw XML and written back by
        /// ToXmlElement.
        /// </summary>
        private XmlNode imapFolders;

        /// <summary>
        /// Either a favicon path or the "!" marker. Null means neither has been set.
        /// </summary>
        private string favIconPath;

        public enum AdditionalServerSettings
        {
            IDLE
        }

        /// <summary>
        /// Checks that the given string looks like a valid e-mail address
        /// </summary>
        public static bool ValidateEmail(string email)
        {
            // Null and empty input return false before the regex is built, so IsMatch never sees
            // null.
            if (String.IsNullOrEmpty(email))
            {
                return false;
            }

            Regex emailRegex = new Regex("^(([^<>()[\\]\\\\.,;:\\s@\\\"]+(\\.[^<>()[\\]\\\\.,;:\\s@\\\"]+)*)|(\\\".+\\\"))@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\])|(([a-zA-Z\\-0-9]+\\.)+[a-zA-Z]{2,}))$", RegexOptions.None, TimeSpan.FromMilliseconds(500));
            return emailRegex.IsMatch(email);
        }

        /// <summary>
        /// constructor - default constructor
        /// </summary>
        public EmailAccount()
        {
            // A single empty placeholder keeps defaultAddressIndex 0 inside the list, so
            // SetDefaultEmailAddress can overwrite the slot directly. ToXmlElement skips empty
            // addresses, so the placeholder is never saved.
            emailAddresses = new List<string>();
            emailAddresses.Add("");
            defaultAddressIndex = 0;

            incomingServer = new ServerDetail();
            // Each ServerType value is also that protocol's usual port, so casting the type gives
            // the default port: 995 here and 465 for SMTP_SSL below.
            incomingServer.serverType = ServerType.POP3_SSL;
            incomingServer.port = (int)ServerType.POP3_SSL;
            incomingServer.security = SecurityType.SSL;

            outgoingServer = new ServerDetail();
            outgoingServer.serverType = ServerType.SMTP_SSL;
            outgoingServer.port = (int)ServerType.SMTP_SSL;
            outgoingServer.security = SecurityType.SSL;

            defaultCheck = true;
            rememberPassword = true;
            storeCheckedEmails = true;
            useOAUTH = false;
            downloadReadEmails = false;
            removeToFolder = false;
            folderToRemove = "";
            // This is the same value the XML constructor falls back to when DownloadPeriod is
            // absent.
            downloadPeriod = 3;

            // The fields above were assigned directly, without setters, so no event was raised.
            // Calling ResetChanged leaves the new account with hasChanged false and no backup.
            ResetChanged();
        }

        /// <summary>
        /// Copy constructor, used by PropertyChanging to build Backup. The address list, both
        /// server details, the folder XML and the settings dictionary are copied into new objects,
        /// so later edits to this account do not alter the copy. The new instance has no
        /// AccountChanged handlers, and its own change flag is reset at the end.
        /// </summary>
        public EmailAccount(EmailAccount account)
        {
            // The source's public getters only return fields, so reading through them has no side
            // effects on the account being copied.
            accountName = account.AccountName;

            emailAddresses = new List<string>(account.emailAddresses);
            defaultAddressIndex = account.defaultAddressIndex;
            username = account.Username;
            incomingServer = new ServerDetail(account.incomingServer);
            outgoingServer = new ServerDetail(account.outgoingServer);
            rememberPassword = account.RememberPassword;
            defaultCheck = account.DefaultCheck;

            password = account.Password;

            storeCheckedEmails = account.StoreCheckedEmails;

            useOAUTH = account.UseOAUTH;
            downloadReadEmails = account.DownloadReadEmails;
            removeToFolder = account.RemoveToFolder;
            folderToRemove = account.FolderToRemove;

            downloadPeriod = account.DownloadPeriod;

            if (account.imapFolders != null)
            {
                // CloneNode(true) copies the whole subtree, so the backup's folder XML is separate
                // from the live one.
                imapFolders = account.imapFolders.CloneNode(true);
            }
            
            additionalSettings = new Dictionary<AdditionalServerSettings, bool>(account.additionalSettings);

            // sync has no property, and the POP3 flags are read here from their fields, so these
            // four are copied from private fields directly.
            disableAPOP = account.disableAPOP;
            useRETR = account.useRETR;
            disablePipelineDelete = account.disablePipelineDelete;
            sync = account.sync;

            ResetChanged();
        }

        /// <summary>
        /// Initialise an email account from an xml node
        /// </summary>
        /// <param name="node">xml node representing an account saved in files</param>
        public EmailAccount(XmlNode node)
        {
            // The Name attribute and the Username, IncomingServer and OutgoingServer child
            // elements are required. A missing one makes the lookup return null, and dereferencing
            // it throws NullReferenceException. All other attributes are optional and fall back to
            // defaults.
            XmlAttributeCollection attribs = node.Attributes;
            
            /* Account Details */
            accountName = attribs["Name"].Value;

            // Each flag is given its default first and overwritten only when the attribute exists.
            // bool.TryParse sets its out value to false on text it cannot parse, so
            // DefaultCheck="yes" loads as false rather than the default true.
            defaultCheck = true;
            if (attribs["DefaultCheck"] != null)
                bool.TryParse(attribs["DefaultCheck"].Value, out defaultCheck);
            storeCheckedEmails = false;
            if (attribs["Cache"] != null)
                bool.TryParse(attribs["Cache"].Value, out storeCheckedEmails);
            useOAUTH = false;
            if (attribs["UseOAUTH"] != null)
                bool.TryParse(attribs["UseOAUTH"].Value, out useOAUTH);
            downloadReadEmails = false;
            if (attribs["DownloadReadEmails"] != null)
                bool.TryParse(attribs["DownloadReadEmails"].Value, out downloadReadEmails);
            removeToFolder = false;
            if (attribs["RemoveToFolder"] != null)
                bool.TryParse(attribs["RemoveToFolder"].Value, out removeToFolder);
            folderToRemove = attribs["FolderToRemove"] != null ? attribs["FolderToRemove"].Value : "";
            downloadPeriod = 3;
            if (attribs["DownloadPeriod"] != null)
                int.TryParse(attribs["DownloadPeriod"].Value, out downloadPeriod);
            sync = false;
            if (attribs["Sync"] != null)
                bool.TryParse(attribs["Sync"].Value, out sync);

            username = node.SelectSingleNode("Username").InnerText;

            XmlNode passwordNode = node.SelectSingleNode("Password");
            // Remember is read only when encrypted text is present, and then the attribute must
            // exist. An empty Password element turns remembering off on reload: Remember="True"
            // with no text loads as RememberPassword false and an empty password.
            if (passwordNode != null && !string.IsNullOrEmpty(passwordNode.InnerText))
            {
                password = MailWasherPro.Encryption.Decrypt(passwordNode.InnerText);
                bool remember;
                bool.TryParse(passwordNode.Attributes["Remember"].Value, out remember);
                rememberPassword = remember;
            }
            else
            {
                //password didn't exist in files maybe because got error decrypting it.
                password = "";
                rememberPassword = false;
            }

            //email addresses
            XmlNodeList addrNodes = node.SelectNodes("EmailAddress");
            // Addresses are kept in document order, and the first becomes the default because the
            // index is set to 0 at the end. With no EmailAddress elements the list is empty, so
            // GetDefaultEmailAddress returns null until SetDefaultEmailAddress adds a slot.
            List<string> addrList = new List<string>();
            foreach (XmlNode addr in addrNodes)
            {
                addrList.Add(addr.InnerText);
            }
            emailAddresses = addrList;


            /* Incoming Server Details */
            //get the incoming server detail
            incomingServer = new ServerDetail();
            // A fresh ServerDetail has enablePipelining true and every other field at its default.
            XmlNode incNode = node.SelectSingleNode("IncomingServer");
            attribs = incNode.Attributes;

            incomingServer.address = incNode.InnerText;
            // maintains backward compatibility.
            if (attribs["Type"] != null)
            {
                // Without a Type attribute, serverType keeps its default numeric value 0.
                // SetTypeFromString also leaves the type unchanged for any string it does not
                // recognise.
                incomingServer.SetTypeFromString(attribs["Type"].Value);
            }

            // This runs after the Cache attribute was read, so an IMAP or IMAP_SSL account always
            // loads with storeCheckedEmails false.
            if (incomingServer.serverType == ServerType.IMAP || incomingServer.serverType == ServerType.IMAP_SSL) {
                this.storeCheckedEmails = false;
            }

            // A missing or unparsable Port falls back to the type's default port. For example,
            // Type="POP3" with no Port gives 110.
            if (attribs["Port"] == null || !int.TryParse(attribs["Port"].Value, out incomingServer.port))
                incomingServer.port = (int)incomingServer.serverType;

            // With no SSL attribute, security stays at its default, None.
            if (attribs["SSL"] != null)
            {
                bool incomingSsl;
                bool.TryParse(attribs["SSL"].Value, out incomingSsl);
                incomingServer.security = incomingSsl ? SecurityType.SSL : SecurityType.None;

                // An incoming server saved as plain IMAP or POP3 with SSL="True" is promoted back
                // to its _SSL type, undoing the type downgrade made when saving.
                if (incomingSsl && incomingServer.serverType == ServerType.IMAP)
                {
                    incomingServer.serverType = ServerType.IMAP_SSL;
                }
                if (incomingSsl && incomingServer.serverType == ServerType.POP3)
                {
                    incomingServer.serverType = ServerType.POP3_SSL;
                }
            }
            // A missing EnablePipelining attribute means true. ToXmlElement leaves the attribute
            // out only when the value is null, so a saved null reloads as true.
            if (attribs["EnablePipelining"] != null)
            {
                bool enablePipelining;
                bool.TryParse(attribs["EnablePipelining"].Value, out enablePipelining);
                incomingServer.enablePipelining = enablePipelining;
            }
            else
            {
                incomingServer.enablePipelining = true;
            }
            // The three POP3 flags are read only for POP3 types and otherwise stay false.
            // ToXmlElement writes each one only when it is true and the type is POP3, so the two
            // sides match.
            if (incomingServer.serverType == ServerType.POP3 || incomingServer.serverType == ServerType.POP3_SSL)
            {
                if (attribs["DisableAPOP"] != null)
                {
                    bool.TryParse(attribs["DisableAPOP"].Value, out this.disableAPOP);
                }
                if (attribs["DisablePipelineDelete"] != null)
                {
                    bool.TryParse(attribs["DisablePipelineDelete"].Value, out this.disablePipelineDelete);
                }
                if (attribs["UseRETR"] != null)
                {
                    bool.TryParse(attribs["UseRETR"].Value, out this.useRETR);
                }
            }

            // OUTGOING SERVER //

            outgoingServer = new ServerDetail();
            // Unlike the incoming server, the outgoing address is held in an Address child element
            // rather than in the element's own text.
            var outNode = node.SelectSingleNode("OutgoingServer");
            attribs = outNode.Attributes;

            //maintains backward compatibility.
            var addressNode = outNode.SelectSingleNode("Address");
            // If the Address child is absent, outgoingServer.address stays null, and both
            // CanSendMail and CanBounceMail then return false.
            if (addressNode != null)
            {
                outgoingServer.address = addressNode.InnerText;
            }

            if ( attribs["Type"] != null) {
                outgoingServer.SetTypeFromString(attribs["Type"].Value);
            }
            
            if (attribs["Port"] == null || !int.TryParse(attribs["Port"].Value, out outgoingServer.port))
                outgoingServer.port = (int)outgoingServer.serverType;

            // The SSL attribute is applied first. The Security attribute, which ToXmlElement
            // always writes, overrides it when present. Enum.Parse throws ArgumentException for a
            // name that is not a SecurityType member.
            var ssl = attribs["SSL"];
            if (ssl != null)
            {
                outgoingServer.security = App.StringToBool(ssl.Value) ? SecurityType.SSL : SecurityType.None;
            }

            var securityAttr = attribs["Security"];
            if (securityAttr != null)
            {
                outgoingServer.security = (SecurityType)Enum.Parse(typeof(SecurityType), securityAttr.Value);
            }

            // If AuthType is absent, auth stays None. Outgoing Username and Password are read only
            // for Auth, which matches ToXmlElement writing them only in that case.
            if (attribs["AuthType"] != null)
            {
                var authType = Enum.Parse(typeof(ServerDetail.AuthType), attribs["AuthType"].Value);
                outgoingServer.auth = authType == null ? ServerDetail.AuthType.None : (ServerDetail.AuthType)authType;
                if (outgoingServer.auth == EmailAccount.ServerDetail.AuthType.Auth)
                {
                    XmlNode credentialNode = outNode.SelectSingleNode("Username");
                    if (credentialNode != null)
                    {
                        outgoingServer.username = credentialNode.InnerText;
                    }
                    credentialNode = outNode.SelectSingleNode("Password");
                    if (credentialNode != null && !string.IsNullOrEmpty(credentialNode.InnerText))
                    {
                        outgoingServer.password = Encryption.Decrypt(credentialNode.InnerText);
                    }
                    else
                    {
                        outgoingServer.password = "";
                    }
                }
            }

            // LAST SUCCESSFUL LOGIN //
            XmlNode lastLoginNode = node.SelectSingleNode("LastLogin");
            // LastLogin is optional. When present, its Server and Username children are required,
            // and Server is parsed like the incoming server, including the port fallback and the
            // promotion to an _SSL type when SSL is true.
            if (lastLoginNode != null)
            {
                lastSuccessfulLogin = new LoginInfo();
                ServerDetail lastLogin = lastSuccessfulLogin.serverDetails;

                XmlNode serverNode = lastLoginNode.SelectSingleNode("Server");
                attribs = serverNode.Attributes;

                lastLogin.address = serverNode.InnerText;
                if (attribs["Type"] != null) {
                    lastLogin.SetTypeFromString(attribs["Type"].Value);
                }
                
                if (attribs["Port"] == null || !int.TryParse(attribs["Port"].Value, out lastLogin.port))
                    lastLogin.port = (int)lastLogin.serverType;

                if (attribs["SSL"] != null)
                {
                    bool lastLoginSsl;
                    bool.TryParse(attribs["SSL"].Value, out lastLoginSsl);
                    lastLogin.security = lastLoginSsl ? SecurityType.SSL : SecurityType.None;

                    if (lastLoginSsl && lastLogin.serverType == ServerType.IMAP)
                    {
                        lastLogin.serverType = ServerType.IMAP_SSL;
                    }
                    if (lastLoginSsl && lastLogin.serverType == ServerType.POP3)
                    {
                        lastLogin.serverType = ServerType.POP3_SSL;
                    }
                }

                lastSuccessfulLogin.username = lastLoginNode.SelectSingleNode("Username").InnerText;

                // Reuses the passwordNode variable from the account password above. An empty
                // element gives an empty recorded password.
                passwordNode = lastLoginNode.SelectSingleNode("Password");
                if (passwordNode != null && !string.IsNullOrEmpty(passwordNode.InnerText))
                {
                    lastSuccessfulLogin.password = Encryption.Decrypt(passwordNode.InnerText);
                }
                else
                {
                    lastSuccessfulLogin.password = "";
                }
            }

            //IMAP folders
            XmlNode folders = node.SelectSingleNode(ImapFolders.IMAPFoldersElement);
            // The element is looked up by the name held in ImapFolders.IMAPFoldersElement, and the
            // clone keeps its whole subtree.
            if (folders != null)
            {
                imapFolders = folders.CloneNode(true);
            }

            // Fields were assigned directly, so no event fired. ResetChanged makes sure the loaded
            // account starts with no backup.
            ResetChanged();
            defaultAddressIndex = 0;
        }

        /// <summary>
        /// True when at least one handler is subscribed to AccountChanged.
        /// </summary>
        public bool AccountChangedHandlerAttached
        {
            get
            {
                return this.AccountChanged != null;
            }
        }

        private String importedFrom;

        public String ImportedFrom
        {
            get {
                return importedFrom;
            }
            set {
                importedFrom = value;
            }
        }

        /// <summary>
        /// Mutable bag of public fields describing one server. The account keeps one for incoming
        /// and one for outgoing, and LoginInfo keeps another. The copy constructor is what keeps
        /// these instances independent.
        /// </summary>
        public class ServerDetail
        {
            public enum AuthType
            {
                None,
                Auth,
                UseIncoming //Only used by SMTP servers and means authenticate using the incoming server credentials
            }

            public string address;
            public ServerType serverType;
            public int port;
            public SecurityType security;
            public AuthType auth;
            public string username;
            public string password;
            /// <summary>
            /// Nullable, so null is possible besides true and false. ToXmlElement writes
            /// EnablePipelining only when a value is present.
            /// </summary>
            public Nullable<bool> enablePipelining = true;

            /// <summary>
            /// Constructor.
            /// </summary>
            public ServerDetail()
            {
            }

            /// <summary>
            /// Clone Constructor. From existing ServerDetail instance.
            /// </summary>
            public ServerDetail(ServerDetail serverDetail)
            {
                // Copies field by field. The strings are shared, but strings are immutable, so
                // changing one copy's fields never affects the other.
                address = serverDetail.address;
                serverType = serverDetail.serverType;
                port = serverDetail.port;
                security = serverDetail.security;
                auth = serverDetail.auth;
                username = serverDetail.username;
                password = serverDetail.password;
                enablePipelining = serverDetail.enablePipelining;
            }

            /// <summary>
            /// Set Server type. ServerDetail.serverType is an Enum
            /// ServerDetail.SetTypeFromString assigns right value of Enum for this ServerDetail instance
            /// </summary>
            public void SetTypeFromString(string type)
            {
                // Matches exact, case-sensitive enum names. Any other text, including "imap" or
                // null, matches no case and leaves serverType as it was without throwing.
                switch (type)
                {
                    case "POP3":
                        serverType = ServerType.POP3;
                        break;
                    case "POP3_SSL":
                        serverType = ServerType.POP3_SSL;
                        break;
                    case "IMAP":
                        serverType = ServerType.IMAP;
                        break;
                    case "IMAP_SSL":
                        serverType = ServerType.IMAP_SSL;
                        break;
                    case "SMTP":
                        serverType = ServerType.SMTP;
                        break;
                    case "SMTP_SSL":
                        serverType = ServerType.SMTP_SSL;
                        break;
                }
            }
        }

        /// <summary>
        /// Casting a member gives its usual port number. The loaders and the default constructor
        /// use this cast as the port fallback.
        /// </summary>
        public enum ServerType
        {
            POP3 = 110,
            POP3_SSL = 995,
            IMAP = 143,
            IMAP_SSL = 993,
            SMTP = 25,
            SMTP_SSL = 465
        }

        public enum SecurityType
        {
            None,
            SSL,
            TLS,
            CRAM5,
            NTLM
        }

        public enum InvalidField
        {
            AccountName,
            Username,
            IncomingAddress,
            EmailAddress
        }

        /// <summary>
        /// Holds a username, password and server detail. The constructor creates serverDetails, so
        /// callers can set its fields straight away.
        /// </summary>
        public class LoginInfo
        {
            public ServerDetail serverDetails;
            public string username;
            public string password;

            public LoginInfo()
            {
                serverDetails = new ServerDetail();
            }
        }

        public enum LoginInfoChange
        {
            Username,
            Password,
            Address,
            Port,
            SSL,
            Type
        }

        /// <summary>
        /// Creates lastSuccessfulLogin on first use, then copies six values: username, password,
        /// and the incoming address, port, type and security. Auth, pipelining and the server
        /// detail's own credentials are not copied. This method neither sets HasChanged nor raises
        /// AccountChanged.
        /// </summary>
        public void UpdateLoginSuccess()
        {
            if (lastSuccessfulLogin == null)
            {
                lastSuccessfulLogin = new LoginInfo();
            }

            lastSuccessfulLogin.username = this.username;
            lastSuccessfulLogin.password = this.password;
            lastSuccessfulLogin.serverDetails.address = this.incomingServer.address;
            lastSuccessfulLogin.serverDetails.port = this.incomingServer.port;
            lastSuccessfulLogin.serverDetails.serverType = this.incomingServer.serverType;
            lastSuccessfulLogin.serverDetails.security = this.incomingServer.security;
        }

        /// <summary>
        /// Returns one entry for each of the six recorded values that now differs, in a fixed
        /// order, or an empty list when nothing is recorded. String comparisons are ordinal and
        /// case-sensitive: recorded user "Bob" against current "bob" yields [Username]. Any
        /// security difference, such as None against SSL, is reported as SSL.
        /// </summary>
        public IList<LoginInfoChange> CompareLastSuccessfulLogin()
        {
            IList<LoginInfoChange> changes = new List<LoginInfoChange>();
            
            if (lastSuccessfulLogin == null)
            {
                return changes;
            }

            if (!String.Equals(this.username, lastSuccessfulLogin.username))
                changes.Add(LoginInfoChange.Username);
            if (!String.Equals(this.password, lastSuccessfulLogin.password))
                changes.Add(LoginInfoChange.Password);
            if (!String.Equals(this.incomingServer.address, lastSuccessfulLogin.serverDetails.address))
                changes.Add(LoginInfoChange.Address);
            if (this.incomingServer.port != lastSuccessfulLogin.serverDetails.port)
                changes.Add(LoginInfoChange.Port);
            if (this.incomingServer.serverType != lastSuccessfulLogin.serverDetails.serverType)
                changes.Add(LoginInfoChange.Type);
            if (this.incomingServer.security != lastSuccessfulLogin.serverDetails.security)
                changes.Add(LoginInfoChange.SSL);

            return changes;

        }

        public LoginInfo LastSuccessfulLogin
        {
            get { return lastSuccessfulLogin; }
        }

        /// <summary>
        /// Plain stored counter; this class neither increments nor resets it.
        /// </summary>
        public int SuccessiveLoginFailures
        {
            get { return successiveLoginFailures; }
            set { successiveLoginFailures = value; }
        }

	    /// <summary>
	    /// Non-null only after a tracked setter has run since the last ResetChanged. It then holds
	    /// the state from before the first of those edits.
	    /// </summary>
	    public EmailAccount Backup 
	    { 
		    get { return  backup;}
        }

	    public string AccessToken 
	    { 
		    get { return  accessToken;}
		    set { this.accessToken = value;}
	    }

	    public String XOAUTH_GUID 
	    { 
		    get { return  xoauth_guid;}
		    set { this.xoauth_guid = value;}
	    }

        /// <summary>
        /// Gets changed flag
        /// </summary>
        public bool HasChanged
        {
            get { return hasChanged; }
        }

        /// <summary>
        /// Resets the changed flag
        /// </summary>
        public void ResetChanged()
        {
            // Clearing the backup as well as the flag means the next setter copies the account as
            // it stands at that moment.
            hasChanged = false;
            backup = null;
        }

        /// <summary>
        /// Sets changed flag if object has changed then calls event
        /// </summary>
        /// <param name="field">field added or changed in object</param>
        private void InvokeAccountChangedEvent(AccountChangedEventArgs.FieldChanged changed, Object newValue)
        {
            // Handlers are called synchronously, in subscription order, before the setter that
            // triggered them returns.
            if (this.changeEventEnabled && this.AccountChanged != null)
            {
                //call handlers
                this.AccountChanged(this, new AccountChangedEventArgs(changed, newValue));
            }
        }

        /// <summary>
        /// Must run before the field is assigned, so the copy holds the old value. Only the first
        /// call after ResetChanged copies anything. For example, renaming A to B and then to C
        /// leaves Backup.AccountName as A.
        /// </summary>
        private void PropertyChanging(AccountChangedEventArgs.FieldChanged field)
        {
            if (backup == null)
            {
                this.backup = new EmailAccount(this);
            }
        }

        /// <summary>
        /// Marks the account changed even when the new value equals the old one. It then passes the
        /// field and value on to InvokeAccountChangedEvent.
        /// </summary>
        private void PropertyHasChanged(AccountChangedEventArgs.FieldChanged field, Object newValue)
        {
            this.hasChanged = true;
            InvokeAccountChangedEvent(field, newValue);
        }

        /// <summary>
        /// If the list is empty, an empty slot is added at index 0. If the index is beyond the
        /// list, it is reset to 0. With one address and defaultAddressIndex 2, the first address is
        /// overwritten. The index reset happens before the backup is taken and is not reported by
        /// its own event.
        /// </summary>
        public void SetDefaultEmailAddress(string newAddress)
        {
            int emailCount = this.emailAddresses.Count;

            if (emailCount == 0)
            {
                this.emailAddresses.Add("");
                this.defaultAddressIndex = 0;
            }
            else if (this.defaultAddressIndex >= emailCount)
            {
                this.defaultAddressIndex = 0;
            }

            PropertyChanging(AccountChangedEventArgs.FieldChanged.EmailAddresses);
            this.emailAddresses[this.defaultAddressIndex] = newAddress;

            PropertyHasChanged(AccountChangedEventArgs.FieldChanged.EmailAddresses, newAddress);
        }

        /// <summary>
        /// Returns the default address in lowercase, or null when the index is outside the list.
        /// That includes the empty list left after loading an account with no EmailAddress
        /// elements.
        /// </summary>
        public string GetDefaultEmailAddress()
        {
            if (this.emailAddresses.Count <= this.defaultAddressIndex)
            {
                return null;
            }
            return this.emailAddresses[this.defaultAddressIndex].ToLower();
        }

        //Just tests if important info is provided
        public bool IsValid()
        {
            // Applies the same three checks as GetInvalidFields, so it returns true exactly when
            // that method returns an empty list.
            bool valid = true;

            if (String.IsNullOrEmpty(this.accountName)
                || String.IsNullOrEmpty(this.username)
                || String.IsNullOrEmpty(this.incomingServer.address))
            {
                valid = false;
            }
            
            return valid;
        }

        /// <summary>
        /// The IMAPFolders setter does no tracking, so this call is what takes the backup, sets
        /// HasChanged and raises an IMAPFolders event whose NewValue is null.
        /// </summary>
        public void SetFoldersChanged()
        {
            PropertyChanging(AccountChangedEventArgs.FieldChanged.IMAPFolders);
            PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IMAPFolders, null);
        }

        /// <summary>
        /// Fields are reported in the order name, username, incoming address.
        /// InvalidField.EmailAddress is never added here.
        /// </summary>
        public IList<InvalidField> GetInvalidFields()
        {
            IList<InvalidField> invalid = new List<InvalidField>();

            if (String.IsNullOrEmpty(this.accountName))
            {
                invalid.Add(InvalidField.AccountName);
            }
            if (String.IsNullOrEmpty(this.username))
            {
                invalid.Add(InvalidField.Username);
            }
            if (String.IsNullOrEmpty(this.incomingServer.address))
            {
                invalid.Add(InvalidField.IncomingAddress);
            }

            return invalid;
        }

        /// <summary>
        /// Equals method - compares account UIDs
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>bool</returns>
        public override bool Equals(object obj)
        {
            // Compares UIDs, so two accounts with the same incoming address and username, ignoring
            // case, are equal even if their names differ. Null or any non-EmailAccount returns
            // false.
            return (obj is EmailAccount && this.UID == (obj as EmailAccount).UID);
        }

        /// <summary>
        /// Hashes the lowercased incoming address joined to the lowercased username. If either is
        /// null, it hashes the lowercased account name, and if that is null too it returns 0.
        /// Changing Username or IncomingAddress changes the hash and UID, so an account held in a
        /// hash-based collection must be removed before those setters run.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.incomingServer.address != null && this.username != null)
            {
                return (this.incomingServer.address.ToLower() + this.username.ToLower()).GetHashCode();
            }
            else
            {
                if (this.accountName != null)
                {
                    return this.accountName.ToLower().GetHashCode();
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the account name, which is null for a default-constructed account until
        /// AccountName is set.
        /// </summary>
        public override string ToString()
        {
            return this.accountName;
        }

        /// <summary>
        /// Builds the Account element from nodes created by the given document, but does not attach
        /// it. The caller must append it into that same document. Nothing in the account is
        /// changed.
        /// </summary>
        public XmlElement ToXmlElement(XmlDocument document)
        {
            //creat account element
            XmlElement acctNode = document.CreateElement("Account");

            // set atrributes
            acctNode.SetAttribute("Name", this.accountName);
            // bool.ToString writes "True" or "False", which bool.TryParse in the loader reads back
            // regardless of case.
            acctNode.SetAttribute("DefaultCheck", this.defaultCheck.ToString());
            acctNode.SetAttribute("Cache", this.storeCheckedEmails.ToString());
            acctNode.SetAttribute("UseOAUTH", this.useOAUTH.ToString());
            acctNode.SetAttribute("DownloadReadEmails", this.downloadReadEmails.ToString());
            acctNode.SetAttribute("RemoveToFolder", this.removeToFolder.ToString());
            acctNode.SetAttribute("FolderToRemove", this.folderToRemove.ToString());
            acctNode.SetAttribute("Sync", this.sync.ToString());
            acctNode.SetAttribute("DownloadPeriod", this.downloadPeriod.ToString());

            // username
            XmlElement childNode = document.CreateElement("Username");
            childNode.InnerText = this.username;
            acctNode.AppendChild(childNode);

            // password
            childNode = document.CreateElement("Password");
            // Remember is always written. Encrypted text is added only when remembering and the
            // password is non-empty. Otherwise the element is empty, which the loader reads as no
            // password and RememberPassword false.
            childNode.SetAttribute("Remember", this.rememberPassword.ToString());
            if (this.rememberPassword && !String.IsNullOrEmpty(this.password))
            {
                childNode.InnerText = Encryption.Encrypt(this.password);
            }
            acctNode.AppendChild(childNode);

            //email addresses
            foreach (string addr in this.emailAddresses)
            {
                // Empty entries, including the default constructor's placeholder, are skipped. An
                // account holding only "" therefore reloads with an empty address list.
                if (!String.IsNullOrEmpty(addr))
                {
                    XmlElement emailAddrNode = document.CreateElement("EmailAddress");
                    emailAddrNode.InnerText = addr;
                    acctNode.AppendChild(emailAddrNode);
                }
            }

            // incoming server
            XmlElement incNode = document.CreateElement("IncomingServer");
            // The two _SSL incoming types are saved under their plain names, and the separate SSL
            // attribute carries the security setting. IMAP_SSL with security SSL becomes
            // Type="IMAP" SSL="True". IMAP_SSL with security None becomes Type="IMAP" SSL="False"
            // and reloads as IMAP.
            string incomingServerType = incomingServer.serverType.ToString();
            // Maintains backward compatibility
            if (incomingServer.serverType == ServerType.IMAP_SSL)
            {
                incomingServerType = "IMAP";
            }
            if (incomingServer.serverType == ServerType.POP3_SSL)
            {
                incomingServerType = "POP3";
            }
            incNode.SetAttribute("Type", incomingServerType);
            incNode.SetAttribute("Port", incomingServer.port.ToString());
            // Stores whether security is exactly SSL. IncomingSSL only ever sets SSL or None,
            // which fits this true/false form.
            incNode.SetAttribute("SSL", (incomingServer.security == SecurityType.SSL).ToString());
            if (incomingServer.enablePipelining.HasValue)
            {
                incNode.SetAttribute("EnablePipelining", incomingServer.enablePipelining.Value.ToString());
            }
            if (incomingServer.serverType == ServerType.POP3 || incomingServer.serverType == ServerType.POP3_SSL)
            {
                if (disableAPOP)
                {
                    incNode.SetAttribute("DisableAPOP", disableAPOP.ToString());
                }
                if (disablePipelineDelete)
                {
                    incNode.SetAttribute("DisablePipelineDelete", disablePipelineDelete.ToString());
                }
                if (useRETR)
                {
                    incNode.SetAttribute("UseRETR", useRETR.ToString());
                }
            }
            incNode.InnerText = incomingServer.address;
            acctNode.AppendChild(incNode);

            /// Outgoing Server ///
            XmlElement outNode = document.CreateElement("OutgoingServer");
            // SMTP_SSL is saved as "SMTP". The Security attribute below records the outgoing
            // security separately, by its full enum name.
            string outgoingServerType = outgoingServer.serverType.ToString();
            // Maintains backward compatibility
            if (outgoingServer.serverType == ServerType.SMTP_SSL)
            {
                outgoingServerType = "SMTP";
            }
            outNode.SetAttribute("Type", outgoingServerType);
            outNode.SetAttribute("Port", outgoingServer.port.ToString());
            // Security and AuthType are written by enum name so that Enum.Parse in the loader can
            // read them back.
            outNode.SetAttribute("Security", outgoingServer.security.ToString());
            outNode.SetAttribute("AuthType", outgoingServer.auth.ToString());

            childNode = document.CreateElement("Address");
            childNode.InnerText = outgoingServer.address;
            outNode.AppendChild(childNode);

            // Outgoing credentials are written only for Auth, and the password only when
            // non-empty. An empty Password element reloads as an empty string.
            if (outgoingServer.auth == ServerDetail.AuthType.Auth)
            {
                childNode = document.CreateElement("Username");
                childNode.InnerText = outgoingServer.username;
                outNode.AppendChild(childNode);

                childNode = document.CreateElement("Password");
                if (!String.IsNullOrEmpty(outgoingServer.password))
                {
                    childNode.InnerText = Encryption.Encrypt(outgoingServer.password);
                }
                outNode.AppendChild(childNode);
            }

            acctNode.AppendChild(outNode);

            // Written only when a login has been recorded. Its Server element follows the same
            // type, SSL and port form as IncomingServer.
            if (lastSuccessfulLogin != null)
            {
                // last login
                XmlElement lastLoginNode = document.CreateElement("LastLogin");

                XmlElement lastSrvNode = document.CreateElement("Server");
                ServerDetail lastLogin = lastSuccessfulLogin.serverDetails;
                // SetAttribute replaces an existing attribute's value, so the two checks below
                // overwrite the _SSL type names with their plain forms.
                lastSrvNode.SetAttribute("Type", lastLogin.serverType.ToString());
                // Maintains backaward compability
                if (lastLogin.serverType == ServerType.IMAP_SSL)
                {
                    lastSrvNode.SetAttribute("Type", "IMAP");
                }
                if (lastLogin.serverType == ServerType.POP3_SSL)
                {
                    lastSrvNode.SetAttribute("Type", "POP3");
                }
                lastSrvNode.SetAttribute("Port", lastLogin.port.ToString());
                lastSrvNode.SetAttribute("SSL", (lastLogin.security == SecurityType.SSL).ToString());
                lastSrvNode.InnerText = lastLogin.address;
                lastLoginNode.AppendChild(lastSrvNode);

                childNode = document.CreateElement("Username");
                childNode.InnerText = lastSuccessfulLogin.username;
                lastLoginNode.AppendChild(childNode);

                childNode = document.CreateElement("Password");
                if (!String.IsNullOrEmpty(lastSuccessfulLogin.password))
                {
                    childNode.InnerText = Encryption.Encrypt(lastSuccessfulLogin.password);
                }
                lastLoginNode.AppendChild(childNode);

                acctNode.AppendChild(lastLoginNode);

                if (imapFolders != null)
                {
                    // imapFolders belongs to the XmlDocument it was loaded from. Appending a node
                    // from another document throws ArgumentException, so ImportNode first makes a
                    // deep copy owned by the output document.
                    acctNode.AppendChild(document.ImportNode(imapFolders, true));
                }
            }

            return acctNode;
        }

        /// <summary>
        /// Returns the account name string
        /// </summary>
        public string AccountName
        {
            get { return this.accountName; }
            set 
            {
                // Every tracked setter follows this order: snapshot via PropertyChanging, assign,
                // then PropertyHasChanged with the new value. Reordering the first two would store
                // the new value in Backup.
                PropertyChanging(AccountChangedEventArgs.FieldChanged.AccountName);
                this.accountName = value;
                PropertyHasChanged(AccountChangedEventArgs.FieldChanged.AccountName, value);
            }
        }

        /// <summary>
        /// AccountNameSimple returns the account name without any non alphabets replaced and whitespaces removed. This is useful since.
        /// Progress bar was showing the account name by seperating all the alphabets of account name, .Visibility=Visible didnt worked since we are using binding
        /// </summary>
        /// <returns></returns>
        public string AccountNameSimple
        {
            // Each character that is not a word character becomes an underscore. For example,
            // "Home Mail!" gives "Home_Mail_". A null account name makes Regex.Replace throw
            // ArgumentNullException, and the half-second timeout can throw
            // RegexMatchTimeoutException.
            get { return System.Text.RegularExpressions.Regex.Replace(this.accountName, @"[^\w]", "_", RegexOptions.None, TimeSpan.FromMilliseconds(500)); }
        }

        /// <summary>
        /// This returns unique account ID string generated based on HashCode methods of class, to represent account in settings XML File, and when Filling up folder tree of account in Home interface's TreeView.
        /// </summary>
        /// <returns></returns>
        public string UID
        {
            // Recomputed from GetHashCode on every read, so it follows later edits to the address
            // and username. A negative hash such as -42 gives "Acct-42".
            get { return "Acct" + this.GetHashCode(); }
        }

        /// <summary>
        /// The setter only swaps the stored node. Callers that need tracking call
        /// SetFoldersChanged.
        /// </summary>
        public XmlNode IMAPFolders
        {
            get { return this.imapFolders; }
            set { this.imapFolders = value; }
        }

        private bool disableAPOP;

        public bool DisableAPOP
        {
            get { return this.disableAPOP; }
            // All three POP3 flags, like the incoming server setters, report the change as
            // IncomingServer.
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.disableAPOP = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        private bool useRETR;

        public bool UseRETR
        {
            get { return this.useRETR; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.useRETR = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        private bool disablePipelineDelete;

        public bool DisablePipelineDelete
        {
            get { return this.disablePipelineDelete; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.disablePipelineDelete = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        /// <summary>
        /// Has no public property. It is set only by the constructors and written by ToXmlElement
        /// as the Sync attribute.
        /// </summary>
        private bool sync;

        public string Password
        {
            get { return this.password; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.Password); this.password = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.Password, value); }
        }

        public string Username
        {
            get { return this.username; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.Username); this.username = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.Username, value); }
        }

        public string IncomingAddress
        {
            get { return this.incomingServer.address; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); 
                // A trailing ".b9", in any case, is removed before storing, so "host.B9" is stored
                // as "host". The event receives the value as passed in, not the stripped one. A
                // null value throws NullReferenceException at EndsWith, after the backup has
                // already been taken.
                this.incomingServer.address = value.EndsWith(".b9", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 3) : value; 
                PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        public int IncomingPort
        {
            get { return this.incomingServer.port; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.incomingServer.port = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        public ServerType IncomingType
        {
            get { return this.incomingServer.serverType; }
            // Changing the type alone does not update the port or security. Those keep their old
            // values until their own setters run.
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.incomingServer.serverType = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }
        public bool IncomingSSL
        {
            get { return this.incomingServer.security == SecurityType.SSL; }
            // Maps true to SSL and false to None. The getter returns false for any security other
            // than SSL.
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.incomingServer.security = value ? SecurityType.SSL : SecurityType.None; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        public Nullable<bool> IncomingPipelining
        {
            get { return this.incomingServer.enablePipelining; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.IncomingServer); this.incomingServer.enablePipelining = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.IncomingServer, value); }
        }

        public string OutgoingAddress
        {
            get { return this.outgoingServer.address; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.address = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }

        public int OutgoingPort
        {
            get { return this.outgoingServer.port; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.port = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }

        public ServerType OutgoingType
        {
            get { return this.outgoingServer.serverType; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.serverType = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }

        public SecurityType OutgoingSecurity
        {
            get { return this.outgoingServer.security; }
            // Unlike IncomingSSL, this takes any SecurityType member, and ToXmlElement saves it by
            // name.
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.security = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }
        public ServerDetail.AuthType OutgoingAuthType
        {
            get { return this.outgoingServer.auth; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.auth = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }
        public string OutgoingUsername
        {
            get { return this.outgoingServer.username; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.username = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }
        public string OutgoingPassword
        {
            get { return this.outgoingServer.password; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.OutgoingServer); this.outgoingServer.password = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.OutgoingServer, value); }
        }

        public bool RememberPassword
        {
            get { return this.rememberPassword; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.RememberPassword); this.rememberPassword = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.RememberPassword, value); }
        }

        public bool DefaultCheck
        {
            get { return this.defaultCheck; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.DefaultCheck); this.defaultCheck = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.DefaultCheck, value); }
        }

        /// <summary>
        /// checked e-mails ignored
        /// </summary>
        public bool StoreCheckedEmails
        {
            get { return this.storeCheckedEmails; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.StoreCachedEmails); this.storeCheckedEmails = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.StoreCachedEmails, value); }
        }
        public bool UseOAUTH
        {
            get { return this.useOAUTH; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.UseOAUTH); this.useOAUTH = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.UseOAUTH, value); }
        }
        public bool DownloadReadEmails
        {
            get { return this.downloadReadEmails; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.DownloadReadEmails); this.downloadReadEmails = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.DownloadReadEmails, value); }
        }
        public bool RemoveToFolder
        {
            get { return this.removeToFolder; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.RemoveToFolder); this.removeToFolder = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.RemoveToFolder, value); }
        }
        public string FolderToRemove
        {
            get { return this.folderToRemove; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.FolderToRemove); this.folderToRemove = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.FolderToRemove, value); }
        }
        public int DownloadPeriod
        {
            get { return this.downloadPeriod; }
            set { PropertyChanging(AccountChangedEventArgs.FieldChanged.DownloadPeriod); this.downloadPeriod = value; PropertyHasChanged(AccountChangedEventArgs.FieldChanged.DownloadPeriod, value); }
        }

        public bool FavIconUnavailable
        {
            // Returns false both when no path is set and when a real path is stored.
            get { return favIconPath != null && favIconPath.Equals(FavIconUnavailableString); }
        }

        public void SetFavIconUnavailable()
        {
            favIconPath = FavIconUnavailableString;
        }

        public string FavIconPath
        {
            get { return this.favIconPath; }
            set { this.favIconPath = value; }
        }

        /// <summary>
        /// Only gates the event. HasChanged and Backup are still updated while it is false, and
        /// re-enabling it does not replay the events that were skipped.
        /// </summary>
        public bool ChangeEventEnabled {
            get { return this.changeEventEnabled; }
            set {
                this.changeEventEnabled = value;
            }
        }

        /// <summary>
        /// Passed to AccountChanged handlers. It carries the field that changed and the value
        /// handed to the setter, which is null for IMAPFolders.
        /// </summary>
        public class AccountChangedEventArgs : System.EventArgs
        {
            /// <summary>
            /// Several setters share one member. Every incoming server setter and the POP3 flags
            /// report IncomingServer, and every outgoing server setter reports OutgoingServer.
            /// </summary>
            public enum FieldChanged
            {
                AccountName,
                EmailAddresses,
                DefaultAddressIndex,
                Username,
                Password,
                IncomingServer,
                OutgoingServer,
                RememberPassword,
                DefaultCheck,
                StoreCachedEmails,
                IMAPFolders,
                AdditionalSettings,
                Sync,
                UseOAUTH,
                DownloadReadEmails,
                RemoveToFolder,
                FolderToRemove,
                DownloadPeriod
            }

            private FieldChanged changed;
            private Object newValue;
            
            public AccountChangedEventArgs(FieldChanged changed, Object newValue)
            {
                this.changed = changed;
                this.newValue = newValue;
            }

            #region properties

            public FieldChanged Changed
            {
                get { return changed; }
            }

            public Object NewValue
            {
                get { return newValue; }
            }

            #endregion
        }

        public delegate void AccountChangedEventDelegate(Object sender, AccountChangedEventArgs args);

        public event AccountChangedEventDelegate AccountChanged;

        /// <summary>
        /// Orders by account name using string.CompareTo, which compares culture-sensitively:
        /// "Home" sorts before "Work". It returns -1 when other is null or this account has no
        /// name. A null name on other compares as 1.
        /// </summary>
        public int CompareTo(EmailAccount other)
        {
            int order = -1;

            if (other != null && this.accountName != null)
            {
                try
                {
                    order = this.accountName.CompareTo(other.AccountName);
                }
                catch
                {
                    order = -1;
                }
            }

            return order;
        }

        /// <summary>
        /// This method verifies the outgoing properties and determines if the user has entered enough
        /// information to send emails.
        /// </summary>
        public bool CanSendMail
        {
            // Requires a non-empty default address and an outgoing address. With Auth, only the
            // outgoing username must be set, because the password may be empty. None and
            // UseIncoming need nothing more.
            get
            {
                bool send = false;

                //check we have basic info
                if (!String.IsNullOrEmpty(this.GetDefaultEmailAddress())
                    && !String.IsNullOrEmpty(this.outgoingServer.address))
                {
                    //check auth.
                    switch (this.outgoingServer.auth)
                    {
                        case ServerDetail.AuthType.None:
                            send = true;
                            break;
                        case ServerDetail.AuthType.UseIncoming:
                            send = true;
                            break;
                        case ServerDetail.AuthType.Auth:
                            //if auth is specified check for username; the password might be empty
                            if (!String.IsNullOrEmpty(this.outgoingServer.username))
                            {
                                send = true;
                            }
                            break;
                    }
                }

                return send;
            }
        }
        /// <summary>
        /// Needs no sender address, unlike CanSendMail, but with Auth it needs both username and
        /// password. For example, with Auth, username "u", an empty password and all addresses set,
        /// CanSendMail is true while CanBounceMail is false.
        /// </summary>
        public bool CanBounceMail
        {
            get
            {
                bool send = false;

                //check we have basic info
                if (!String.IsNullOrEmpty(this.outgoingServer.address))
                {
                    //check auth.
                    switch (this.outgoingServer.auth)
                    {
                        case ServerDetail.AuthType.None:
                            send = true;
                            break;
                        case ServerDetail.AuthType.UseIncoming:
                            send = true;
                            break;
                        case ServerDetail.AuthType.Auth:
                            //if auth is specified check for username and password
                            if (!String.IsNullOrEmpty(this.outgoingServer.username)
                                && !String.IsNullOrEmpty(this.outgoingServer.password))
                            {
                                send = true;
                            }
                            break;
                    }
                }

                return send;
            }
        }
    }
}
