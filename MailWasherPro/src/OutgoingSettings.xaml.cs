/*
 * Backs a WPF panel that edits an email account's outgoing server: its address, port,
 * secure-connection type and whether and how it authenticates. LoadAccount copies an EmailAccount
 * into the controls while the change handlers are detached, then attaches them, so every later
 * edit is written straight back into that same account object. LoadDefaultAccountSettings fills
 * the account's outgoing fields from the main window's default settings. UpdateFromServerList
 * tries a cached or web-fetched JSON record first and then a local XML server list. Other handlers
 * send help text to UpdateHelpInfo subscribers, toggle a plain-text password view, open
 * app-password help popups for recognised hosts and gather visible texts into SearchSuggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for OutgoingSettings.xaml
    /// </summary>
    public partial class OutgoingSettings : UserControl
    {
        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent on hover, focus and lost focus. Update requests
        /// carry localized help text, while Reset and Default requests carry null text.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Backs the Changed property. Within this class it is only ever set to false, by the
        /// constructor, or through the Changed setter, so callers decide when it becomes true.
        /// </summary>
        private bool changed;
        /// <summary>
        /// Root path of this panel's strings in the language file. Labels and help texts are looked
        /// up relative to it with a node and a sub-path such as "Advanced" and "PortNumber/Help".
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/EmailAccountSettings/OutgoingSettings";
        private const string LanguageFeedbackSection = "Language/SettingsTab/EmailAccountSettings/Feedback";

        /// <summary>
        /// Base query used by UpdateFromServerList, which appends the email domain after
        /// Uri.EscapeDataString. A plain domain such as "example.org" is appended unchanged, while
        /// a space would become "%20".
        /// </summary>
        private const string EmailSettingsUri = "https://emailsettings.example/settings?q=";

        /// <summary>
        /// The account currently shown. Event handlers that write to it return early while it is
        /// null. LoadDefaultAccountSettings and UpdateFromServerList dereference it without a
        /// check, so LoadAccount must have run with a non-null account first.
        /// </summary>
        private EmailAccount account;

        /// <summary>
        /// Rebuilt from scratch by each UpdateSearchSuggestions call. It is public so the owner can
        /// read the gathered texts afterwards.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list of every visual under LayoutRoot. EnumVisual fills it, and
        /// UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        public OutgoingSettings()
        {
            this.InitializeComponent();

            this.changed = false;
        }

        /// <summary>
        /// Fills every label, header, button and combo item from the language file.
        /// UpdateSearchSuggestions reads whatever these controls display, so it yields localized
        /// suggestions only after this method has run.
        /// </summary>
        public void BindToLanguageFile()
        {
            this.LblServerAddress.Content = App.FindLanguageString(LanguageXMLSection, "ServerAddress", "@Label");

            // Only the section header is upper-cased here. The restore button gets an upper-case
            // string directly from FindLanguageStringUppercase.
            this.TxtBlkAdvancedHeader.Text = App.FindLanguageString(LanguageXMLSection, "Advanced", "@Text").ToUpper();
            this.LblPortNumber.Content = App.FindLanguageString(LanguageXMLSection, "Advanced", "PortNumber/@Label");
            this.BtnRestoreDefault.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Advanced", "RestoreDefaultButton/@Text");
            this.TxtBlkAuthentication.Text = App.FindLanguageString(LanguageXMLSection, "Advanced", "RequireAuthentication/@Text");
            this.LblUsername.Content = App.FindLanguageString(LanguageXMLSection, "Advanced", "Username/@Label");
            this.LblPassword.Content = App.FindLanguageString(LanguageXMLSection, "Advanced", "Password/@Label");
            this.TxtBlkUseIncomingAuth.Text = App.FindLanguageString(LanguageXMLSection, "Advanced", "UseIncomingAuth/@Text");
            this.RdoBtnUseCustomAuth.Content = App.FindLanguageString(LanguageXMLSection, "Advanced", "UseCustomAuth/@Text");

            this.LblSecureConnection.Content = App.FindLanguageString(LanguageXMLSection, "Advanced", "SecureConnection/@Label");

            // The combo item names sit one level deeper in the language file, so a sub-section
            // path is built and each key is passed without an attribute part.
            string LanguageEncryptionXMLSection = LanguageXMLSection + "/Advanced/SecureConnection";

            this.CmbBxItmNone.Content = App.FindLanguageString(LanguageEncryptionXMLSection, "None");
            this.CmbBxItmSSL.Content = App.FindLanguageString(LanguageEncryptionXMLSection, "SSL");
            this.CmbBxItmTLS.Content = App.FindLanguageString(LanguageEncryptionXMLSection, "TLS");
            this.CmbBxItmCRAM5.Content = App.FindLanguageString(LanguageEncryptionXMLSection, "CRAM5");
            this.CmbBxItmNTLM.Content = App.FindLanguageString(LanguageEncryptionXMLSection, "NTLM");

            this.txtblcPasswordMessage.Text = App.FindLanguageString(LanguageXMLSection, "AppPasswordText", "@Text");
            this.TxtBlkPasswordDetails.Text = App.FindLanguageString(LanguageXMLSection, "AppPasswordDetails", "@Text");
        }

        /// <summary>
        /// Only the username validator owns a tooltip on this panel. LoadAccount calls this method
        /// first so that a tooltip opened for the previous account does not stay on screen.
        /// </summary>
        private void CloseAllTooltips()
        {
            this.VldtUsername.IsToolTipOpen = false;
        }

        /// <summary>
        /// Clears the credentials, address and authentication box before LoadAccount writes new
        /// values. When the new account's auth type is not Auth, the username and password
        /// therefore stay empty. The port box is not cleared because LoadAccount always overwrites
        /// it.
        /// </summary>
        private void ResetFields()
        {
            this.TxtBxAddress.Text = "";
            this.TxtBxUsername.Text = "";
            this.PswdBxPassword.Password = "";
            this.ChkBxAuthentication.IsChecked = false;
            // Goes through the Security setter and selects the None item. LoadAccount calls this
            // only while handlers are detached, so the selection change does not reach any
            // account.
            this.Security = EmailAccount.SecurityType.None;
        }

        /// <summary>
        /// Maps the secure-connection combo to the enum. The getter tests the items in a fixed
        /// order and returns None when nothing is selected. The setter leaves the current selection
        /// unchanged for a value it does not list.
        /// </summary>
        public EmailAccount.SecurityType Security
        {
            get
            {
                if (CmbBxItmCRAM5.IsSelected) return EmailAccount.SecurityType.CRAM5;
                if (CmbBxItmNone.IsSelected) return EmailAccount.SecurityType.None;
                if (CmbBxItmNTLM.IsSelected) return EmailAccount.SecurityType.NTLM;
                if (CmbBxItmSSL.IsSelected) return EmailAccount.SecurityType.SSL;
                if (CmbBxItmTLS.IsSelected) return EmailAccount.SecurityType.TLS;

                return EmailAccount.SecurityType.None;
            }
            set
            {
                switch (value)
                {
                    case EmailAccount.SecurityType.CRAM5:
                        CmbBxAuthentication.SelectedItem = CmbBxItmCRAM5;
                        break;
                    case EmailAccount.SecurityType.None:
                        CmbBxAuthentication.SelectedItem = CmbBxItmNone;
                        break;
                    case EmailAccount.SecurityType.NTLM:
                        CmbBxAuthentication.SelectedItem = CmbBxItmNTLM;
                        break;
                    case EmailAccount.SecurityType.SSL:
                        CmbBxAuthentication.SelectedItem = CmbBxItmSSL;
                        break;
                    case EmailAccount.SecurityType.TLS:
                        CmbBxAuthentication.SelectedItem = CmbBxItmTLS;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Write-only; it expands or collapses the advanced section.
        /// </summary>
        public bool IsAdvancedExpanded
        {
            set { this.ExpdrAdvanced.IsExpanded = value; }
        }

        /// <summary>
        /// A null account only closes tooltips and returns, leaving the previous account and field
        /// values in place. Otherwise the steps are detach, reset, swap the account, fill the
        /// controls and reattach. Detaching first stops ResetFields and the fills from firing
        /// handlers that would write blanks or defaults into the old or new account.
        /// </summary>
        public void LoadAccount(EmailAccount account)
        {
            this.CloseAllTooltips();

            if (account == null)
                return;

            this.DetachEvents();
            this.ResetFields();

            this.account = account;

            this.TxtBxAddress.Text = account.OutgoingAddress;
            // The port is shown as decimal text. Handlers are detached here, so
            // TxtBxPortNumber_TextChanged does not parse it back into the account.
            this.TxtBxPortNumber.Text = account.OutgoingPort.ToString();
            // Selecting the stored security here does not run
            // CmbBxAuthentication_SelectionChanged, which could otherwise overwrite the stored
            // port with a default.
            this.Security = account.OutgoingSecurity;

            switch (account.OutgoingAuthType)
            {
                case EmailAccount.ServerDetail.AuthType.Auth:
                    this.ChkBxAuthentication.IsChecked = true;

                    this.RdoBtnUseCustomAuth.IsChecked = true;
                    this.TxtBxUsername.Text = account.OutgoingUsername;
                    // Validating at once shows the warning icon on load when an Auth account has
                    // no stored username.
                    ValidateUsername(this.TxtBxUsername.Text);
                    this.PswdBxPassword.Password = account.OutgoingPassword;
                    break;
                case EmailAccount.ServerDetail.AuthType.UseIncoming:
                    this.ChkBxAuthentication.IsChecked = true;

                    this.RdoBtnUseIncomingAuth.IsChecked = true;
                    // No username is needed in incoming-credentials mode.
                    // TxtBxUsername_TextChanged only revalidates while the custom radio is
                    // checked, so the icon stays hidden.
                    this.VldtUsername.Visibility = Visibility.Collapsed;
                    break;
                case EmailAccount.ServerDetail.AuthType.None:
                    this.ChkBxAuthentication.IsChecked = false;

                    // Even with authentication off, the incoming radio is selected, so ticking the
                    // box later starts in incoming mode. That matches ChkBxAuthentication_Checked,
                    // which sets UseIncoming.
                    this.RdoBtnUseIncomingAuth.IsChecked = true;
                    this.VldtUsername.Visibility = Visibility.Collapsed;

                    break;
                // Any other auth type leaves the controls as ResetFields left them.
                default:
                    break;
            }

            // Hidden on every load. No code in this class makes it visible again.
            Btn_GmailPasswordReqs.Visibility = Visibility.Hidden;

            // RectViewPassword is the click target handled by Rectangle_PreviewMouseDown. Hiding
            // it when App.DisablePasswordView is set removes the way to switch to the plain-text
            // password view.
            if (!App.DisablePasswordView)
            {
                RectViewPassword.Visibility = Visibility.Visible;
            }
            else
            {
                RectViewPassword.Visibility = Visibility.Hidden;
            }

            // Reattached only after every control holds the new account's values, so from here on
            // each user edit updates this.account.
            this.AttachEvents();
        }

        /// <summary>
        /// Subscribes every edit handler. LoadAccount always calls DetachEvents first, so repeated
        /// loads keep one subscription per handler instead of stacking them, which would make each
        /// edit run twice.
        /// </summary>
        private void AttachEvents()
        {
            this.TxtBxAddress.TextChanged += this.TxtBxAddress_TextChanged;
            this.TxtBxPortNumber.TextChanged += this.TxtBxPortNumber_TextChanged;
            this.ChkBxAuthentication.Checked += this.ChkBxAuthentication_Checked;
            this.ChkBxAuthentication.Unchecked += this.ChkBxAuthentication_Unchecked;
            this.TxtBxUsername.TextChanged += this.TxtBxUsername_TextChanged;
            this.PswdBxPassword.PasswordChanged += this.PswdBxPassword_PasswordChanged;
            this.CmbBxAuthentication.SelectionChanged += this.CmbBxAuthentication_SelectionChanged;
            this.RdoBtnUseCustomAuth.Checked += this.RdoBtnUseCustomAuth_Checked;
            this.RdoBtnUseCustomAuth.Unchecked += this.RdoBtnUseCustomAuth_Unchecked;
            this.RdoBtnUseIncomingAuth.Checked += this.RdoBtnUseIncomingAuth_Checked;
            this.TxtBxPassword1.TextChanged += this.TxtBxPassword1_TextChanged;
        }

        /// <summary>
        /// Acts only when an account is loaded, an item is selected and the chosen security differs
        /// from the account's. SSL puts the SMTP_SSL enum value into the port box, and None puts
        /// the SMTP value there. TLS, CRAM5 and NTLM leave the port as it is. The port box's own
        /// TextChanged handler is attached, so the new port text is also parsed into
        /// account.OutgoingPort.
        /// </summary>
        private void CmbBxAuthentication_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.account != null)
            {
                if (CmbBxAuthentication.SelectedItem != null)
                {
                    EmailAccount.SecurityType newSecurity = this.Security;

                    if (newSecurity != this.account.OutgoingSecurity)
                    {
                        this.account.OutgoingSecurity = newSecurity;

                        if (newSecurity == EmailAccount.SecurityType.SSL)
                        {
                            // The ServerType enum value doubles as the default port number. The
                            // "D" format writes it as plain decimal digits.
                            this.TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.SMTP_SSL).ToString("D");
                        }
                        else if (newSecurity == EmailAccount.SecurityType.None)
                        {
                            this.TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.SMTP).ToString("D");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AttachEvents handler for handler. Removing a handler that is not subscribed has
        /// no effect, so the first LoadAccount can call this before anything was attached.
        /// </summary>
        private void DetachEvents()
        {
            this.TxtBxAddress.TextChanged -= this.TxtBxAddress_TextChanged;
            this.TxtBxPortNumber.TextChanged -= this.TxtBxPortNumber_TextChanged;
            this.ChkBxAuthentication.Checked -= this.ChkBxAuthentication_Checked;
            this.ChkBxAuthentication.Unchecked -= this.ChkBxAuthentication_Unchecked;
            this.TxtBxUsername.TextChanged -= this.TxtBxUsername_TextChanged;
            this.PswdBxPassword.PasswordChanged -= this.PswdBxPassword_PasswordChanged;
            this.CmbBxAuthentication.SelectionChanged -= this.CmbBxAuthentication_SelectionChanged;
            this.RdoBtnUseCustomAuth.Checked -= this.RdoBtnUseCustomAuth_Checked;
            this.RdoBtnUseCustomAuth.Unchecked -= this.RdoBtnUseCustomAuth_Unchecked;
            this.RdoBtnUseIncomingAuth.Checked -= this.RdoBtnUseIncomingAuth_Checked;
            this.TxtBxPassword1.TextChanged -= this.TxtBxPassword1_TextChanged;
        }

        /// <summary>
        /// Returns true only when an SMTP entry was found and applied. It writes to the account
        /// object alone, so the controls keep their old values until LoadAccount is called again.
        /// </summary>
        public bool LoadDefaultAccountSettings()
        {
            // Dereferences account with no null check.
            string emailAddress = account.GetDefaultEmailAddress();

            EmailAccountSettingsTabLayout.EmailSettings emailSettings = null;
            EmailAccountSettingsTabLayout.EmailProtocol emailProtocol = null;

            // When the main window or its email-settings page is missing, emailSettings stays null
            // and the method returns false.
            if (App.MWPMainWindow != null)
            {
                if (App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
                {
                    emailSettings = App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.GetDefaultEmailSettings(account.GetDefaultEmailAddress());
                }
            }

            // Each of the next checks returns false without touching the account: no result, a
            // result not yet loaded, a null list or an empty list.
            if (emailSettings == null)
            {
                return false;
            }

            if (emailSettings.Loaded == false)
            {
                return false;
            }

            if (emailSettings.settings == null)
            {
                return false;
            }

            if (emailSettings.settings.Count == 0)
            {
                return false;
            }

            // An empty account address also gives false. It is tested after the lookup, so the
            // lookup still runs for such an account.
            if (String.IsNullOrEmpty(emailAddress))
            {
                return false;
            }

            if (emailSettings.settings.Count > 0)
            {
                // Scans every entry without breaking, so the last entry whose protocol is exactly
                // "SMTP" wins. For entries IMAP, SMTP A and SMTP B, B is used. The comparison is
                // case-sensitive.
                for (int i = 0; i < emailSettings.settings.Count; i++)
                {
                    if (emailSettings.settings[i].protocol == "SMTP")
                    {
                        emailProtocol = emailSettings.settings[i];
                    }                    
                }
            }

            // Nothing is written unless an SMTP entry was found.
            if (emailProtocol != null)
            {
                //Server address:
                this.account.OutgoingAddress = emailProtocol.address;

                //Port Number:
                this.account.OutgoingPort = emailProtocol.port;

                //SSL:
                this.account.OutgoingSecurity = EmailAccount.SecurityType.None;
                // Only the exact string "SSL" gives SSL. Any other value, including null or "TLS",
                // leaves the None set just above.
                if (emailProtocol.secure == "SSL")
                {
                    this.account.OutgoingSecurity = EmailAccount.SecurityType.SSL;
                }

                // An empty username template leaves OutgoingUsername as it was.
                if (!string.IsNullOrEmpty(emailProtocol.username))
                {
                    // A template that contains '@' means the server wants the full address as
                    // login. A template without '@' means it wants only the part before the '@'.
                    if (emailProtocol.username.Contains("@"))
                    {
                        //Username: e.g. bob@hotmail.com
                        this.account.OutgoingUsername = emailAddress;
                        // A single provider domain, tested on the lower-cased username, is
                        // switched back to the part before the '@' even though its template holds
                        // an '@'.
                        if (this.account.OutgoingUsername.ToLower().Contains("actrix.co.nz"))
                        {
                            int atIndex = emailAddress.IndexOf("@");

                            if ((atIndex - 1 > 0) && (atIndex < emailAddress.Length))
                            {
                                this.account.OutgoingUsername = emailAddress.Substring(0, atIndex);
                            }
                        }
                    }
                    else
                    {
                        //Username: e.g. bob
                        int atIndex = emailAddress.IndexOf("@");

                        // Same guard as above. When it fails, for example with a one-character
                        // local part, OutgoingUsername keeps the value it had before this call.
                        if ((atIndex - 1 > 0) && (atIndex < emailAddress.Length))
                        {
                            this.account.OutgoingUsername = emailAddress.Substring(0, atIndex);
                        }
                    }
                }

                //OutgoingAuthentication: UseIncoming - gets username/password from incoming tab
                this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.UseIncoming;

                // Every successful path also sets OutgoingAuthType to UseIncoming, whatever the
                // username template was.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the outgoing fields of an account that has an email address but no outgoing server
        /// yet, and returns whether a match was applied. serverList is handed to XmlTextReader for
        /// the local fallback list.
        /// </summary>
        public bool UpdateFromServerList(string serverList)
        {
            string emailAddress = account.GetDefaultEmailAddress();

            // An account that already has an outgoing address gets false at once, with no lookup,
            // so a server the user entered is never overwritten.
            if (String.IsNullOrEmpty(emailAddress) || !String.IsNullOrEmpty(this.account.OutgoingAddress))
            {
                return false;
            }

            int atIndex = emailAddress.IndexOf('@');
            string emailDomain = emailAddress.Substring(atIndex + 1);

            // get the index of the default list if it exists in the local list
            int listIndex = App.MWPMainWindow.GetMailServerSettingsIndex(emailDomain);

            // A fresh record. It is replaced by the cached record when the domain is already
            // listed; otherwise FillMailServerSettingsItem prepares it and the web response fills
            // it.
            MWPMainWindow.MailServerSettings mailServerSettings = new MailWasherPro.MWPMainWindow.MailServerSettings();

            // Holders for the three protocols found in the web response. They are attached to the
            // record only when the response contains an array.
            MWPMainWindow.MailServerProtocol _pop3 = new MWPMainWindow.MailServerProtocol();
            MWPMainWindow.MailServerProtocol _imap = new MWPMainWindow.MailServerProtocol();
            MWPMainWindow.MailServerProtocol _smtp = new MWPMainWindow.MailServerProtocol();

            // A cached record skips the web request but must still pass the same Domain and SMTP
            // checks below.
            if (listIndex != -1)
            {
                mailServerSettings = App.MWPMainWindow.MailSettingsList[listIndex];
            }
            else
            {
                App.MWPMainWindow.FillMailServerSettingsItem(mailServerSettings);

                // MaxResponseContentBufferSize caps the buffered response body at 256000 bytes. A
                // larger body makes GetAsync fault, which reaches the AggregateException catch
                // below and leads to the XML fallback. Both headers go out with every request from
                // this client.
                HttpClient client = new HttpClient
                {
                    MaxResponseContentBufferSize = 256000,
                    DefaultRequestHeaders =
                    {
                        {"user-agent", "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)"},
                        {"Token", "YOUR_EMAIL_SETTINGS_TOKEN"}
                    }
                };

                // The email domain is appended to the query of EmailSettingsUri.
                Task<System.Net.Http.HttpResponseMessage> response = client.GetAsync(new Uri(EmailSettingsUri + Uri.EscapeDataString(emailDomain)));
                // Wait and Result block the calling thread, which here is the UI thread, until the
                // request completes. A network failure leaves no response, so the local server
                // list is used instead.
                try
                {
                    response.Wait();
                }
                catch (AggregateException)
                {
                    // Setting the task to null is how the code below tells a failed request from a
                    // completed one. HTTP error statuses do not throw here; IsSuccessStatusCode
                    // filters them out instead.
                    response = null;
                }

                if (response != null)
                {
                    if (response.Result.IsSuccessStatusCode)
                    {
                        // The body is read synchronously on the same thread, like the request
                        // itself.
                        string data = response.Result.Content.ReadAsStringAsync().Result;

                        if (!string.IsNullOrEmpty(data))
                        {
                            // The top level must be a JSON object. Its property values are then
                            // visited in order.
                            Newtonsoft.Json.Linq.JObject jObj = Newtonsoft.Json.Linq.JObject.Parse(data);

                            Newtonsoft.Json.Linq.JValue propertyValue = null;

                            string property = "";

                            if (jObj.HasValues)
                            {
                                // Array values hold per-protocol server records, and string values
                                // hold domain and password. Values of any other type are ignored.
                                foreach (var jToken in jObj.Values())
                                {
                                    if (jToken.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                                    {
                                        Newtonsoft.Json.Linq.JArray jArray = jToken.ToObject<Newtonsoft.Json.Linq.JArray>();

                                        // Each array element is one server record, read in two
                                        // passes: the first pass finds its protocol, and the
                                        // second reads the values that belong to that protocol.
                                        for (int index = 0; index < jArray.Count; index++)
                                        {
                                            // Reset for every element, so a record with no
                                            // "protocol" value gets none of its fields stored.
                                            string mailProtocol = "";

                                            //Before Loop - Loop through Email Server Types and get thier protocol
                                            foreach (var v in jArray[index].Values())
                                            {
                                                //Get the Json path, stop the index showing in the string and remove the full stops.
                                                if (!string.IsNullOrEmpty(v.Path))
                                                {
                                                    // The index prefix "[0].", "[1]." or "[2]." is
                                                    // removed from the JSON path so it can be compared
                                                    // with a bare property name. A prefix with any other
                                                    // index is left in place.
                                                    property = v.Path;

                                                    property = property.Replace("[0].", "");
                                                    property = property.Replace("[1].", "");
                                                    property = property.Replace("[2].", "");
                                                }

                                                //Find the protocol 
                                                if (!string.IsNullOrEmpty(property))
                                                {
                                                    // The scan stops at the first "protocol" value,
                                                    // whatever it holds. A name other than POP3, IMAP or
                                                    // SMTP leaves mailProtocol set, but nothing in the
                                                    // second pass matches it, so that record stores
                                                    // nothing.
                                                    if (property == "protocol")
                                                    {                                                            
                                                        propertyValue = v.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                        if (propertyValue != null)
                                                        {
                                                            mailProtocol = propertyValue.ToObject<string>();
                                                        }

                                                        if (!string.IsNullOrEmpty(mailProtocol))
                                                        {
                                                            // Two records with the same protocol share one
                                                            // holder, so the later one overwrites field by
                                                            // field. A field missing from the later record keeps
                                                            // the earlier record's value.
                                                            if (mailProtocol == "POP3")
                                                            {
                                                                _pop3.Protocol = mailProtocol;
                                                                break;
                                                            }
                                                            else if (mailProtocol == "IMAP")
                                                            {
                                                                _imap.Protocol = mailProtocol;
                                                                break;
                                                            }
                                                            else if (mailProtocol == "SMTP")
                                                            {
                                                                _smtp.Protocol = mailProtocol;
                                                                break;
                                                            }
                                                        }

                                                        break;
                                                    }
                                                }

                                            }


                                            //Get all the JSON Values required for svhich protocol specified above.
                                            foreach (var v in jArray[index].Values())
                                            {
                                                //Get the Json path, stop the index showing in the string and remove the full stops.
                                                if (!string.IsNullOrEmpty(v.Path))
                                                {
                                                    // Same path clean-up as in the first pass. The
                                                    // property variable keeps its last value when a
                                                    // token has an empty path.
                                                    property = v.Path;

                                                    property = property.Replace("[0].", "");
                                                    property = property.Replace("[1].", "");
                                                    property = property.Replace("[2].", "");
                                                }

                                                if (!string.IsNullOrEmpty(property))
                                                {
                                                    // Only address, port, secure and username are read.
                                                    // Port is converted with ToObject<int>, and the
                                                    // other three are stored as strings.
                                                    if (property == "address")
                                                    {
                                                        propertyValue = v.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                        if (propertyValue != null && !string.IsNullOrEmpty(mailProtocol))
                                                        {

                                                            if (mailProtocol == "POP3")
                                                            {
                                                                _pop3.Address = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "IMAP")
                                                            {
                                                                _imap.Address = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "SMTP")
                                                            {
                                                                _smtp.Address = propertyValue.ToObject<string>();
                                                            }
                                                        }

                                                    }
                                                    else if (property == "port")
                                                    {
                                                        propertyValue = v.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                        if (propertyValue != null && !string.IsNullOrEmpty(mailProtocol))
                                                        {

                                                            if (mailProtocol == "POP3")
                                                            {
                                                                _pop3.Port = propertyValue.ToObject<int>();
                                                            }
                                                            else if (mailProtocol == "IMAP")
                                                            {
                                                                _imap.Port = propertyValue.ToObject<int>();
                                                            }
                                                            else if (mailProtocol == "SMTP")
                                                            {
                                                                _smtp.Port = propertyValue.ToObject<int>();
                                                            }

                                                        }
                                                    }
                                                    else if (property == "secure")
                                                    {
                                                        propertyValue = v.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                        if (propertyValue != null && !string.IsNullOrEmpty(mailProtocol))
                                                        {

                                                            if (mailProtocol == "POP3")
                                                            {
                                                                _pop3.Secure = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "IMAP")
                                                            {
                                                                _imap.Secure = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "SMTP")
                                                            {
                                                                _smtp.Secure = propertyValue.ToObject<string>();
                                                            }

                                                        }
                                                    }
                                                    else if (property == "username")
                                                    {
                                                        propertyValue = v.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                        if (propertyValue != null && !string.IsNullOrEmpty(mailProtocol))
                                                        {

                                                            if (mailProtocol == "POP3")
                                                            {
                                                                _pop3.Username = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "IMAP")
                                                            {
                                                                _imap.Username = propertyValue.ToObject<string>();
                                                            }
                                                            else if (mailProtocol == "SMTP")
                                                            {
                                                                _smtp.Username = propertyValue.ToObject<string>();
                                                            }

                                                        }
                                                    }
                                                }

                                            }

                                        }

                                        // Every array assigns the same three holder objects, so
                                        // when a response has more than one array, their records
                                        // all build up in the same holders.
                                        mailServerSettings.POP3 = _pop3;
                                        mailServerSettings.IMAP = _imap;
                                        mailServerSettings.SMTP = _smtp;
                                    }
                                    else
                                    {
                                        // Only string values reach this branch. The path of a
                                        // top-level value is its property name, so "domain" and
                                        // "password" match directly.
                                        if (jToken.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                        {
                                            if (!string.IsNullOrEmpty(jToken.Path))
                                            {
                                                if (jToken.Path == "domain")
                                                {
                                                    propertyValue = jToken.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                    if (propertyValue != null)
                                                    {
                                                        // A non-empty Domain is required below before any
                                                        // result is used. A response without a "domain"
                                                        // string therefore applies nothing, even if it holds
                                                        // an SMTP record.
                                                        mailServerSettings.Domain = propertyValue.ToObject<string>();
                                                    }
                                                }

                                                if (jToken.Path == "password")
                                                {
                                                    propertyValue = jToken.ToObject<Newtonsoft.Json.Linq.JValue>();

                                                    if (propertyValue != null)
                                                    {
                                                        // Stored on the record only; nothing in this class
                                                        // reads it.
                                                        mailServerSettings.Password = propertyValue.ToObject<string>();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // Set only when an SMTP record matches the account's outgoing type. It decides between
            // using the web or cached record and going to the XML file.
            bool found = false;

            //Check the website emailsettings list
            if (!string.IsNullOrEmpty(mailServerSettings.Domain))
            {
                if (!string.IsNullOrEmpty(mailServerSettings.SMTP.Protocol))
                {              
                    // Compares the name of the account's OutgoingType value with the record's
                    // protocol string, case-sensitively. An OutgoingType named SMTP matches
                    // "SMTP".
                    if (this.account.OutgoingType.ToString().Equals(mailServerSettings.SMTP.Protocol))
                    {
                        this.account.OutgoingAddress = mailServerSettings.SMTP.Address;
                        this.account.OutgoingPort = mailServerSettings.SMTP.Port;

                        // Same rule as in LoadDefaultAccountSettings: only "SSL" gives SSL, and
                        // anything else gives None.
                        this.account.OutgoingSecurity = EmailAccount.SecurityType.None;
                        if (mailServerSettings.SMTP.Secure == "SSL")
                        {
                            this.account.OutgoingSecurity = EmailAccount.SecurityType.SSL;
                        }
                        // Copied as received, and it may be null. Unlike
                        // LoadDefaultAccountSettings, there is no expansion from the account's
                        // address.
                        this.account.OutgoingUsername = mailServerSettings.SMTP.Username;

                        if (!string.IsNullOrEmpty(this.account.OutgoingAddress))
                        {
                            // Only hosts containing one of these two domains are switched to
                            // UseIncoming. For any other host the account keeps the auth type it
                            // already had.
                            if (this.account.OutgoingAddress.ToLower().Contains("gmail.com") || this.account.OutgoingAddress.ToLower().Contains("googlemail.com"))
                            {
                                //Usually we can use the incoming password using this option
                                this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.UseIncoming;
                            }
                        }

                        found = true;
                    }
                }
            }

            // A record just fetched from the web is added to the main window's list, so the next
            // lookup for this domain finds it by index and skips the request. A cached record is
            // not added again.
            if (found)
            {
                //Still need to do one last check if the settings were not found, then save it to the list so next time it does not need to check the website again.
                if (listIndex == -1)
                {
                    App.MWPMainWindow.AddMailServerSettings(mailServerSettings);
                }

                return true;
            }

            //Fallback to XML local file serverlist.xml
            XmlTextReader xmlFile = new XmlTextReader(serverList);
            if (xmlFile == null)
            {
                return false;
            }
            // With no resolver, the reader does not fetch external DTDs or entities that the file
            // refers to.
            xmlFile.XmlResolver = null;

            bool backupFound = false;
            // Reads every node in document order and stops once an Outgoing element has matched.
            while (xmlFile.Read() && !backupFound)
            {
                XmlNodeType nType = xmlFile.NodeType;
                // The Domain attribute must equal the email domain exactly and case-sensitively,
                // so "Example.org" does not match "example.org". Only the first Server element
                // with a matching domain is examined.
                if (nType == XmlNodeType.Element && xmlFile.Name.Equals("Server"))
                {
                    string att = xmlFile.GetAttribute("Domain");
                    if (att != null && att.Equals(emailDomain))
                    {
                        // ReadToDescendant moves to the first Outgoing child, and
                        // ReadToNextSibling walks the rest until one has a matching Type.
                        if (xmlFile.ReadToDescendant("Outgoing"))
                        {
                            do
                            {
                                att = xmlFile.GetAttribute("Type");
                                // Type must equal the name of the account's OutgoingType value.
                                if (this.account.OutgoingType.ToString().Equals(att))
                                {
                                    //Server address:
                                    att = xmlFile.GetAttribute("Address");
                                    // A missing Address attribute stores null as the outgoing
                                    // address.
                                    this.account.OutgoingAddress = att;
                                    //Port Number:
                                    att = xmlFile.GetAttribute("Port");
                                    int portNumber;
                                    // A missing or non-numeric Port falls back to the OutgoingType
                                    // enum value, used as the default port.
                                    if (!int.TryParse(att, out portNumber))
                                    {
                                        this.account.OutgoingPort = (int)this.account.OutgoingType;
                                    }
                                    else
                                    {
                                        this.account.OutgoingPort = portNumber;
                                    }
                                    //SSL:
                                    att = xmlFile.GetAttribute("SSL");
                                    // SSL is read with bool.TryParse, so "True" and "true" both
                                    // give SSL, and any unparseable text gives None. Without the
                                    // attribute, the account's security is left alone.
                                    if (att != null)
                                    {
                                        bool ssl;
                                        bool.TryParse(att, out ssl);
                                        this.account.OutgoingSecurity = ssl ? EmailAccount.SecurityType.SSL : EmailAccount.SecurityType.None;
                                    }

                                    //Security Type - THIS newer setting overrides SSL above
                                    att = xmlFile.GetAttribute("SecurityType");
                                    // Parsed case-insensitively and applied after SSL, so
                                    // SSL="true" together with SecurityType="tls" ends as TLS.
                                    if (att != null)
                                    {
                                        this.account.OutgoingSecurity = (EmailAccount.SecurityType)Enum.Parse(typeof(EmailAccount.SecurityType), att, true);
                                    }

                                    //OutgoingAuthentication: UseIncoming
                                    att = xmlFile.GetAttribute("AuthType");
                                    if (att != null)
                                    {
                                        // Unlike SecurityType, the AuthType name is parsed
                                        // case-sensitively.
                                        object authType = Enum.Parse(typeof(EmailAccount.ServerDetail.AuthType), att);
                                        if (authType != null)
                                        {
                                            this.account.OutgoingAuthType = (EmailAccount.ServerDetail.AuthType)authType;
                                            if (this.account.OutgoingAuthType == EmailAccount.ServerDetail.AuthType.Auth)
                                            {
                                                //Username:
                                                //Check whether the username prop is true, if so we'll use the full email address
                                                att = xmlFile.GetAttribute("FullUsername");
                                                bool fullEmAdd;
                                                bool.TryParse(att, out fullEmAdd);
                                                this.account.OutgoingUsername = fullEmAdd ? emailAddress : emailAddress.Substring(0, atIndex);
                                            }
                                        }
                                    }
                                    backupFound = true;
                                }
                            } while (!backupFound && xmlFile.ReadToNextSibling("Outgoing"));
                        }
                        // Returns as soon as the first Server with a matching domain has been
                        // processed, whether or not any of its Outgoing elements matched.
                        return backupFound;
                    }
                }
            }

            // Reached only when no Server element matched the domain, so the result is false.
            return backupFound;
        }

        /// <summary>
        /// Every password edit is trimmed before it is stored, so leading or trailing spaces never
        /// reach the account.
        /// </summary>
        private void PswdBxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.account == null)
                return;

            string password = this.PswdBxPassword.Password;

            if (password != null)
                password = password.Trim();

            this.account.OutgoingPassword = password;
        }
        /// <summary>
        /// TxtBxPassword1 is the plain-text twin of the password box and is written through only
        /// while it is visible. Copying its text into PswdBxPassword also fires
        /// PswdBxPassword_PasswordChanged, which stores the same trimmed value.
        /// </summary>
        private void TxtBxPassword1_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.account == null)
                return;

            if (TxtBxPassword1.Visibility == Visibility.Visible)
            {
                this.PswdBxPassword.Password = TxtBxPassword1.Text;
                string password = this.PswdBxPassword.Password;

                if (password != null)
                    password = password.Trim();

                this.account.OutgoingPassword = password;
            }
        }        

        /// <summary>
        /// Only text that parses as an int after trimming updates the account. An empty or partial
        /// entry keeps the previous port, so clearing the box leaves the old number stored.
        /// </summary>
        private void TxtBxPortNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.account == null)
                return;
            int portNumber;
            if (int.TryParse(this.TxtBxPortNumber.Text.Trim(), out portNumber))
            {
                this.account.OutgoingPort = portNumber;
            }
        }

        /// <summary>
        /// Raises UpdateHelpInfo only when something has subscribed, so hover and focus handlers
        /// can call it freely.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (this.UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        /// <summary>
        /// Asks subscribers to show their default help when the pointer leaves or focus moves on.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }
        private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }
        /// <summary>
        /// Sends a Reset request with no text.
        /// </summary>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Expands the advanced section. When asked to, it focuses the first enabled credential box
        /// that is still empty: username first, then password. If both are filled, focus does not
        /// move.
        /// </summary>
        public void ShowAdvanced(bool focusOnInput)
        {
            this.ExpdrAdvanced.IsExpanded = true;

            if (focusOnInput)
            {
                if (TxtBxUsername.IsEnabled && String.IsNullOrEmpty(TxtBxUsername.Text))
                {
                    this.TxtBxUsername.Focus();
                }
                else if (PswdBxPassword.IsEnabled && String.IsNullOrEmpty(PswdBxPassword.Password))
                {
                    this.PswdBxPassword.Focus();
                }
            }
        }

        /// <summary>
        /// Returns null when the settings pass. The warning icon's visibility is the validation
        /// state: with custom credentials selected and the icon showing, its tooltip text is
        /// returned and the username box takes focus.
        /// </summary>
        public string ValidateSettings()
        {
            string message = null;

            //Username:
            if (RdoBtnUseCustomAuth.IsChecked.Value && VldtUsername.Visibility == Visibility.Visible)
            {
                message = VldtUsername.TooltipText;
                TxtBxUsername.Focus();
            }

            return message;
        }

        /// <summary>
        /// Plain flag, kept as-is for callers; nothing in this class sets it to true.
        /// </summary>
        public bool Changed
        {
            get { return this.changed; }
            set { this.changed = value; }
        }
        /// <summary>
        /// These properties read and write the controls themselves. While handlers are attached,
        /// setting Address, PortNumber, Username or Password also flows into the account through
        /// the matching change handler.
        /// </summary>
        public string Address
        {
            get { return TxtBxAddress.Text; }
            set { this.TxtBxAddress.Text = value; }
        }
        public string PortNumber
        {
            get { return TxtBxPortNumber.Text; }
            set { this.TxtBxPortNumber.Text = value; }
        }

        public bool RequireAuthentication
        {
            get { return ChkBxAuthentication.IsChecked.Value; }
            set { this.ChkBxAuthentication.IsChecked = value; }
        }

        public string Username
        {
            get { return TxtBxUsername.Text; }
            set { this.TxtBxUsername.Text = value; }
        }
        public string Password
        {
            get { return PswdBxPassword.Password; }
            set { this.PswdBxPassword.Password = value; }
        }

        /// <summary>
        /// The address is trimmed before it is stored, so " smtp.example.org " is saved without the
        /// spaces.
        /// </summary>
        private void TxtBxAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.account == null)
                return;

            string address = this.TxtBxAddress.Text.Trim();
            this.account.OutgoingAddress = address;
        }

        private void TxtBxUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.account == null)
                return;

            string username = this.TxtBxUsername.Text.Trim();

            // Validation reruns only while custom credentials are selected, so an icon hidden for
            // the incoming-credentials mode is not brought back while typing.
            if (this.RdoBtnUseCustomAuth.IsChecked == true)
            {
                // Validation also needs the authentication box ticked. The username itself is
                // stored whatever the mode.
                if (this.ChkBxAuthentication.IsChecked.Value)
                {
                    ValidateUsername(username);
                }
            }

            this.account.OutgoingUsername = username;
        }

        /// <summary>
        /// Shows the warning icon and returns false for null or empty text. Text passed from
        /// TxtBxUsername_TextChanged is already trimmed, so a username of spaces only counts as
        /// empty.
        /// </summary>
        private bool ValidateUsername(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                this.VldtUsername.Visibility = Visibility.Visible;
                return false;
            }

            this.VldtUsername.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// Ticking the box always selects UseIncoming, matching the incoming radio that LoadAccount
        /// and the Unchecked handler leave selected.
        /// </summary>
        private void ChkBxAuthentication_Checked(object sender, RoutedEventArgs e)
        {
            if (this.account == null)
                return;

            this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.UseIncoming;
        }

        /// <summary>
        /// Unticking stores None and selects the incoming radio. That unchecks the custom radio,
        /// whose Unchecked handler clears the username and password boxes, and those clears also
        /// reach the account through their own handlers.
        /// </summary>
        private void ChkBxAuthentication_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.account == null)
                return;

            this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.None;
            this.RdoBtnUseIncomingAuth.IsChecked = true;
        }

        /// <summary>
        /// Sends a Reset request with no text when the address box loses focus.
        /// </summary>
        private void TxtBxAddress_LostFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }
        private void TxtBxUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            //Mostly here so the user cannot tab off and hide the question they missed
            if (this.VldtUsername.IsVisible)
            {
                this.VldtUsername.IsToolTipOpen = true;
            }

            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// SSL restores the SMTP_SSL port value, and every other security type restores the SMTP
        /// value. The text is assigned only when it differs, so no TextChanged fires when the port
        /// is already the default; otherwise the new port reaches the account through
        /// TxtBxPortNumber_TextChanged.
        /// </summary>
        private void BtnRestoreDefault_Click(object sender, RoutedEventArgs e)
        {
            int restorePort = Security == EmailAccount.SecurityType.SSL ? (int)EmailAccount.ServerType.SMTP_SSL : (int)EmailAccount.ServerType.SMTP;

            if (!restorePort.ToString("D").Equals(this.TxtBxPortNumber.Text))
            {
                this.TxtBxPortNumber.Text = restorePort.ToString("D");
            }
        }

        /// <summary>
        /// Focus handlers pass true for setAsDefault, and hover handlers pass false for the same
        /// help text.
        /// </summary>
        private void TxtBxAddress_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerAddress", "Help"), true);
        }
        private void TxtBxUsername_GotFocus(object sender, RoutedEventArgs e)
        {
            // Closes the username tooltip on focus, pairing with TxtBxUsername_LostFocus, which
            // reopens it while the warning icon shows.
            this.VldtUsername.IsToolTipOpen = false;

            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Username/Help"), true);
        }

        private void ServerAddress_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerAddress", "Help"), false);
        }
        private void ExpdrAdvanced_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Help"), false);
        }
        private void ExpdrAdvanced_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Help"), false);
        }
        private void PortNumber_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "PortNumber/Help"), false);
        }
        /// <summary>
        /// Only single-character input is tested, and a non-digit is rejected. Longer input passes
        /// here; TxtBxPortNumber_TextChanged then ignores text that does not parse as an int.
        /// </summary>
        private void TxtBxPortNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            //Validates only numbers
            string text = e.Text;

            if ((text.Length == 1) && (!Char.IsDigit(text, 0)))
            {
                e.Handled = true;
            }
        }
        private void TxtBxPortNumber_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "PortNumber/Help"), true);
        }

        private void BtnRestoreDefault_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "RestoreDefaultButton/Help"), false);
        }
        private void BtnRestoreDefault_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "RestoreDefaultButton/Help"), true);
        }

        private void ChkBxAuthentication_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "RequireAuthentication/Help"), false);
        }
        private void ChkBxAuthentication_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "RequireAuthentication/Help"), false);
        }

        private void Username_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Username/Help"), false);
        }

        private void Password_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Password/Help"), false);
        }
        private void PswdBxPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "Password/Help"), true);
        }
                
        /// <summary>
        /// Selecting the incoming radio stores UseIncoming.
        /// </summary>
        private void RdoBtnUseIncomingAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (this.account != null)
            {
                this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.UseIncoming;
            }
        }
        /// <summary>
        /// Selecting custom credentials stores Auth. ValidateUsername then sets the icon from the
        /// current username, replacing the Visible set just before it.
        /// </summary>
        private void RdoBtnUseCustomAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (this.account != null)
            {
                this.VldtUsername.Visibility = Visibility.Visible;
                ValidateUsername(TxtBxUsername.Text);

                this.account.OutgoingAuthType = EmailAccount.ServerDetail.AuthType.Auth;
            }
        }
        /// <summary>
        /// The chained assignment empties the password first and then the username. Unlike the
        /// other handlers, this one has no account null check.
        /// </summary>
        private void RdoBtnUseCustomAuth_Unchecked(object sender, RoutedEventArgs e)
        {
            this.VldtUsername.Visibility = Visibility.Collapsed;

            this.TxtBxUsername.Text = this.PswdBxPassword.Password = "";
        }

        private void RdoBtnUseIncomingAuth_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "UseIncomingAuth/Help"), false);
        }
        private void RdoBtnUseIncomingAuth_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "UseIncomingAuth/Help"), true);
        }
        private void RdoBtnUseCustomAuth_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "UseCustomAuth/Help"), false);
        }
        private void RdoBtnUseCustomAuth_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "UseCustomAuth/Help"), true);
        }

        private void CmbBxAuthentication_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Advanced", "SecureConnection/Help"), false);
        }

        /// <summary>
        /// Switches between the masked and plain-text password boxes and moves the popup to
        /// whichever box is shown. When switching back, the text box is hidden before it is
        /// cleared, so TxtBxPassword1_TextChanged skips the empty text and the password is kept.
        /// </summary>
        private void Rectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (PswdBxPassword.IsEnabled)
            {
                if (PswdBxPassword.Visibility == Visibility.Visible)
                {
                    PswdBxPassword.Visibility = Visibility.Hidden;
                    TxtBxPassword1.Text = PswdBxPassword.Password;
                    TxtBxPassword1.Visibility = Visibility.Visible;

                    popupPassword.PlacementTarget = TxtBxPassword1;
                }
                else
                {
                    PswdBxPassword.Visibility = Visibility.Visible;
                    TxtBxPassword1.Visibility = Visibility.Hidden;
                    TxtBxPassword1.Text = "";

                    popupPassword.PlacementTarget = PswdBxPassword;
                }
            }
        }

        /// <summary>
        /// Returns to the masked view with the same hide-then-clear order, so the stored password
        /// is not blanked.
        /// </summary>
        public void HidePassword()
        {
            PswdBxPassword.Visibility = Visibility.Visible;
            TxtBxPassword1.Visibility = Visibility.Hidden;
            TxtBxPassword1.Text = "";
        }

        /// <summary>
        /// Opens a fixed help page through App.OpenWebLink.
        /// </summary>
        private void Btn_GmailPasswordReqs_Click(object sender, RoutedEventArgs e)
        {
            App.OpenWebLink("https://www.vendor.example/products/mailwasher-pro/support/frequently-asked-questions#gmail-password-requirements");
        }

        /// <summary>
        /// When the main window uses the bundled UI font, the advanced header switches to the
        /// semibold face loaded from the application's pack resources.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                System.Windows.Media.FontFamily FFInterSemiBold = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlkAdvancedHeader.FontFamily = FFInterSemiBold;
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth first and adds each child before its descendants. An
        /// exception ends only the remaining children of the element being walked; callers higher
        /// up carry on with their siblings.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    visualList.Add(childVisual);

                    EnumVisual(childVisual);
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Gathers the displayed text of labels, boxes, buttons, text boxes and list items in
        /// visual-tree order. No duplicates are removed.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(this.LayoutRoot);

            string currentSearchItem = "";

            // One try block spans the whole loop. An exception, such as ToString on a null Content
            // or Header, ends the scan but keeps the suggestions already gathered.
            try
            {
                foreach (Visual child in visualList)
                {
                    if (child is Label)
                    {
                        currentSearchItem = (child as Label).Content.ToString();
                    }
                    if (child is CheckBox)
                    {
                        currentSearchItem = (child as CheckBox).Content.ToString();
                    }
                    if (child is GroupBox)
                    {
                        currentSearchItem = (child as GroupBox).Header.ToString();
                    }
                    if (child is TextBlock)
                    {
                        currentSearchItem = (child as TextBlock).Text.ToString();
                    }
                    if (child is RadioButton)
                    {
                        currentSearchItem = (child as RadioButton).Content.ToString();
                    }
                    if (child is Button)
                    {
                        currentSearchItem = (child as Button).Content.ToString();
                    }
                    if (child is TextBox)
                    {
                        currentSearchItem = (child as TextBox).Text.ToString();
                    }
                    // Each combo item is added on its own, whether it is a ComboBoxItem or a
                    // string. The text is then cleared so the last item is not added a second time
                    // at the end of the loop.
                    if (child is ComboBox)
                    {
                        if ((child as ComboBox).Items.Count > 0)
                        {
                            for (int innerLoop = 0; innerLoop < (child as ComboBox).Items.Count; innerLoop++)
                            {
                                if ((child as ComboBox).Items[innerLoop] is ComboBoxItem)
                                {
                                    ComboBoxItem cbi = (ComboBoxItem)(child as ComboBox).Items[innerLoop];

                                    if (cbi != null)
                                    {
                                        currentSearchItem = cbi.Content.ToString();
                                    }
                                }
                                else if ((child as ComboBox).Items[innerLoop] is String)
                                {
                                    currentSearchItem = (child as ComboBox).Items[innerLoop].ToString();
                                }

                                if (!string.IsNullOrEmpty(currentSearchItem))
                                {
                                    SearchSuggestions.Add(currentSearchItem);
                                }
                            }
                        }

                        currentSearchItem = "";
                    }
                    // Same as the ComboBox branch, except the text is cleared only when the list
                    // had at least one item.
                    if (child is ListBox)
                    {
                        if ((child as ListBox).Items.Count > 0)
                        {
                            for (int innerLoop = 0; innerLoop < (child as ListBox).Items.Count; innerLoop++)
                            {
                                if ((child as ListBox).Items[innerLoop] is ListBoxItem)
                                {
                                    ListBoxItem lbi = (ListBoxItem)(child as ListBox).Items[innerLoop];

                                    if (lbi != null)
                                    {
                                        currentSearchItem = lbi.Content.ToString();
                                    }
                                }
                                else if ((child as ListBox).Items[innerLoop] is String)
                                {
                                    currentSearchItem = (child as ListBox).Items[innerLoop].ToString();
                                }

                                if (!string.IsNullOrEmpty(currentSearchItem))
                                {
                                    SearchSuggestions.Add(currentSearchItem);
                                }
                            }
                            currentSearchItem = "";
                        }
                    }

                    // Adds the text taken from this visual, if any.
                    if (!string.IsNullOrEmpty(currentSearchItem))
                    {
                        SearchSuggestions.Add(currentSearchItem);
                    }
                }
            }
            catch (Exception)
            {
                 
            }            
        }
       
        /// <summary>
        /// Lower-cases the host and tests it against known provider domains in order; every test
        /// runs, so the last match wins. An empty or unmatched host gives "", which callers read as
        /// no popup.
        /// </summary>
        private string GetServerName(string server)
        {
            string name = "";

            if (!string.IsNullOrEmpty(server))
            {                
                server = server.ToLower();

                if (server.Contains("gmail.com") || server.Contains("googlemail.com"))
                {
                    name = "Gmail";
                }
                // Both sides of this test check the same text.
                if (server.Contains("aol.com") || server.Contains("aol.com") )
                {
                    name = "AOL";
                }
                if (server.Contains("outlook.office365.com"))
                {
                    name = "Outlook/Hotmail";
                }
                if (server.Contains("mail.outlook.com"))
                {
                    name = "MSN";
                }
                if (server.Contains("mail.att.net") || server.Contains("att.net"))
                {
                    name = "AT&T";
                }
                if (server.Contains("fastmail.com"))
                {
                    name = "Fastmail";
                }
                if (server.Contains("mail.me.com"))
                {
                    name = "Me.com";
                }
                if (server.Contains("yandex.com"))
                {
                    name = "Yandex";
                }
                if (server.Contains("mail.yahoo.com"))
                {
                    name = "Yahoo";
                }
            }

            return name;
        }

        /// <summary>
        /// Opens the app-password popup on keyboard focus when the host is recognised. The name
        /// placed in txtblcPasswordServerName later picks the help link in BtnOpenDetails_Click and
        /// popupPassword_PreviewMouseDown.
        /// </summary>
        private void PswdBxPassword_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string name = GetServerName(this.TxtBxAddress.Text);

            if (!string.IsNullOrEmpty(name))
            {
                txtblcPasswordServerName.Text = name;
                popupPassword.IsOpen = true;
            }
        }
        /// <summary>
        /// Closes the popup when the masked box loses keyboard focus.
        /// </summary>
        private void PswdBxPassword_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (popupPassword.IsOpen)
                popupPassword.IsOpen = false;
        }
        /// <summary>
        /// Reopens the popup on a click inside the box, for example after it was closed while focus
        /// stayed in the box.
        /// </summary>
        private void PswdBxPassword_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            string name = GetServerName(this.TxtBxAddress.Text);

            if (!string.IsNullOrEmpty(name))
            {
                txtblcPasswordServerName.Text = name;
                popupPassword.IsOpen = true;
            }
        }

        /// <summary>
        /// Opens the popup when the plain-text box gets keyboard focus, the same as for the masked
        /// box.
        /// </summary>
        private void TxtBxPassword1_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string name = GetServerName(this.TxtBxAddress.Text);

            if (!string.IsNullOrEmpty(name))
            {
                txtblcPasswordServerName.Text = name;
                popupPassword.IsOpen = true;
            }
        }
        /// <summary>
        /// Closes the popup when the plain-text box loses keyboard focus.
        /// </summary>
        private void TxtBxPassword1_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (popupPassword.IsOpen)
                popupPassword.IsOpen = false;
        }
        /// <summary>
        /// Reopens the popup on a click inside the plain-text box.
        /// </summary>
        private void TxtBxPassword1_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            string name = GetServerName(this.TxtBxAddress.Text);

            if (!string.IsNullOrEmpty(name))
            {
                txtblcPasswordServerName.Text = name;
                popupPassword.IsOpen = true;
            }            
        }

        /// <summary>
        /// Maps the provider name shown in the popup back to its help page; the names match
        /// GetServerName's outputs. An unknown name opens nothing, and a matching URL is passed to
        /// Process.Start.
        /// </summary>
        private void BtnOpenDetails_Click(object sender, RoutedEventArgs e)
        {
            string url = "";

            if (txtblcPasswordServerName.Text.Equals("Gmail"))
            {
                url = "https://support.google.com/mail/answer/185833?hl=en";
            }
            if (txtblcPasswordServerName.Text.Equals("AOL"))
            {
                url = "https://help.aol.com/articles/Create-and-manage-app-password";
            }
            if (txtblcPasswordServerName.Text.Equals("Outlook/Hotmail"))
            {
                url = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
            }
            if (txtblcPasswordServerName.Text.Equals("MSN"))
            {
                url = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
            }
            if (txtblcPasswordServerName.Text.Equals("AT&T"))
            {
                url = "https://www.att.com/support/article/email-support/KM1240308/";
            }
            if (txtblcPasswordServerName.Text.Equals("Fastmail"))
            {
                url = "https://www.fastmail.help/hc/en-us/articles/360058752854-App-passwords";
            }
            if (txtblcPasswordServerName.Text.Equals("Me.com"))
            {
                url = "https://support.apple.com/en-us/HT204397";
            }
            if (txtblcPasswordServerName.Text.Equals("Yandex"))
            {
                url = "https://yandex.com/support/id/authorization/app-passwords.html";
            }
            if (txtblcPasswordServerName.Text.Equals("Yahoo"))
            {
                url = "https://in.help.yahoo.com/kb/SLN15241.html";
            }

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }

        }
        
        /// <summary>
        /// Reopens the popup on a mouse release when the host is recognised.
        /// </summary>
        private void TxtBxPassword_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            string name = GetServerName(this.TxtBxAddress.Text);

            if (!string.IsNullOrEmpty(name))
            {
                txtblcPasswordServerName.Text = name;
                popupPassword.IsOpen = true;
            }
        }

        /// <summary>
        /// Uses the same name-to-link mapping as BtnOpenDetails_Click, but fires on any mouse press
        /// inside the popup.
        /// </summary>
        private void popupPassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            string url = "";

            if (txtblcPasswordServerName.Text.Equals("Gmail"))
            {
                url = "https://support.google.com/mail/answer/185833?hl=en";
            }
            if (txtblcPasswordServerName.Text.Equals("AOL"))
            {
                url = "https://help.aol.com/articles/Create-and-manage-app-password";
            }
            if (txtblcPasswordServerName.Text.Equals("Outlook/Hotmail"))
            {
                url = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
            }
            if (txtblcPasswordServerName.Text.Equals("MSN"))
            {
                url = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
            }
            if (txtblcPasswordServerName.Text.Equals("AT&T"))
            {
                url = "https://www.att.com/support/article/email-support/KM1240308/";
            }
            if (txtblcPasswordServerName.Text.Equals("Fastmail"))
            {
                url = "https://www.fastmail.help/hc/en-us/articles/360058752854-App-passwords";
            }
            if (txtblcPasswordServerName.Text.Equals("Me.com"))
            {
                url = "https://support.apple.com/en-us/HT204397";
            }
            if (txtblcPasswordServerName.Text.Equals("Yandex"))
            {
                url = "https://yandex.com/support/id/authorization/app-passwords.html";
            }
            if (txtblcPasswordServerName.Text.Equals("Yahoo"))
            {
                url = "https://in.help.yahoo.com/kb/SLN15241.html";
            }

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }
        }
    }
}
