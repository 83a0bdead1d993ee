/*
 * Gets, caches and refreshes OAuth tokens for a work or school Outlook account, and can collect
 * that account's contact email addresses from Microsoft Graph. A caller sets ClientId and Email,
 * then either calls LoadToken or sets Code and awaits RequestAccessTokenTask. LoadToken reads the
 * per-email cache file and, if the token is expired or within 60 seconds of expiry, refreshes it.
 * Successful token responses pass through StoreToken, which updates AccessToken, RefreshToken and
 * Expires and rewrites the cache file that LoadLocalToken parses. RequestContactsTask sends the
 * current AccessToken through the shared HttpClient and appends new addresses to Contacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MailWasherPro
{

    class OAuth_OutlookOrganizations
    {
        // outlook
        private static string outlookTenantId = "organizations";
        /// <summary>
        /// Prepended to most log lines written by this class so its entries can be told apart from
        /// other providers.
        /// </summary>
        private static string logPrefix = "(Outlook for organizations): ";
        private  string outlookClientId = "";
        private  string outlookClientSecret = "";
        private  string outlookState = "";

        /// <summary>
        /// Directory path that ends in a separator; each account's token file is Email followed by
        /// "_token" inside it.
        /// </summary>
        private string cachePath;

        // Outlook
        private readonly HttpClient client;

        public OAuth_OutlookOrganizations()
        {
            // Built once per instance, so changing App.MWPUserAppDataDirectory afterwards does not
            // move this instance's cache.
            cachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + "cache" + System.IO.Path.DirectorySeparatorChar.ToString();

            // Outlook
            outlookClientId = "";
            outlookClientSecret = "";
            outlookState = "";

            // Shared by RefreshTokenTask and RequestContactsTask, so the default headers
            // RequestContactsTask sets stay on it for later requests; RequestAccessTokenTask
            // creates its own client.
            client = new HttpClient();

            Contacts = new List<string>();

            ImportContacts = false;
            LocalTokenLoaded = false;

            Email = "";
            AccessToken = "";
            RefreshToken = "";
            Expires = "";
            Code = "";
        }


        /// <summary>
        /// Sent as client_id by both the code exchange and the refresh request.
        /// </summary>
        public string ClientId 
        {
            get { return outlookClientId; }
            set { outlookClientId = value; }
        }

        public string ClientSecret
        {
            get { return outlookClientSecret; }
            set { outlookClientSecret = value; }
        }


        /// <summary>
        /// Authorization code that RequestAccessTokenTask redeems.
        /// </summary>
        public string Code { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Absolute expiry time as decimal seconds since the Unix epoch in UTC, stored as text;
        /// StoreToken computes it and LoadToken parses it.
        /// </summary>
        public string Expires { get; set; }

        /// <summary>
        /// Names the cache file; while it is empty, LoadLocalToken returns false and StoreToken
        /// writes nothing.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Set by LoadToken: true only when a cached token was read and, if it needed refreshing,
        /// the refresh left a non-empty AccessToken.
        /// </summary>
        public Boolean LocalTokenLoaded { get; set; }

        /// <summary>
        /// When true, RequestAccessTokenTask asks for a contacts-only scope and does not cache the
        /// result.
        /// </summary>
        public bool ImportContacts { get; set; }

        /// <summary>
        /// Distinct contact addresses gathered by RequestContactsTask; never cleared here, so
        /// repeated imports add to it.
        /// </summary>
        public List<string> Contacts { get; set; }

        /// <summary>
        /// Returns true only when the cache file yields access token, refresh token and expiry
        /// entries that all decrypt to non-empty strings; only then are AccessToken, RefreshToken
        /// and Expires overwritten. Read and decrypt exceptions are logged and end in false.
        /// </summary>
        Boolean LoadLocalToken()
        {
            List<KeyValuePair<string, string>> savedAccessTokenSettings = new List<KeyValuePair<string, string>>();
            string accessToken = "";
            string refreshToken = "";
            string expires = "";
            string[] contents;

            string at = "";
            string rt = "";
            string e = "";

            if (String.IsNullOrEmpty(Email))
            {
                return false;
            }

            if (!File.Exists(cachePath + Email + "_token"))
            {
                return false;
            }


            try
            {
                contents = File.ReadAllLines(cachePath + Email + "_token");
                if (contents.Length > 0)
                {
                    string sKey = "";
                    string sValue = "";
                    int separatorPos = -1;

                    foreach (string c in contents)
                    {
                        if (!String.IsNullOrEmpty(c))
                        {
                            // Lines shorter than 10 characters are skipped before any parsing.
                            if (c.Length < 10)
                            {
                                continue;
                            }

                            // Splits at the first colon, so a value that itself contains colons is
                            // kept whole; a position of 0 (line starting with a colon) is
                            // rejected.
                            separatorPos = c.IndexOf(":");
                            if (separatorPos > 0)
                            {
                                sKey = c.Substring(0, separatorPos);
                                sValue = c.Substring(separatorPos + 1, c.Length - (separatorPos + 1));

                                if ((!String.IsNullOrEmpty(sKey)) && (!String.IsNullOrEmpty(sValue)))
                                {
                                    // Keys are trimmed and lowercased, so a line such as "
                                    // Access_Token :abc" matches "access_token" with value "abc".
                                    sKey = sKey.Trim();
                                    sKey = sKey.ToLower();
                                    sValue = sValue.Trim();
                                    KeyValuePair<string, string> attribute = new KeyValuePair<string, string>(sKey, sValue);
                                    savedAccessTokenSettings.Add(attribute);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                App.LogOAuthInfo(ex.Message);
            }


            // Needs at least three parsed pairs, but unrecognized keys also count; when a key
            // repeats, the later value wins.
            if (savedAccessTokenSettings.Count >= 3)
            {
                foreach (KeyValuePair<string, string> k in savedAccessTokenSettings)
                {
                    if (k.Key == "access_token")
                    {
                        accessToken = k.Value;
                    }
                    if (k.Key == "refresh_token")
                    {
                        refreshToken = k.Value;
                    }
                    if (k.Key == "expires")
                    {
                        expires = k.Value;
                    }
                }
            }

            // The three decrypts run in order; if one throws, the rest are skipped and their
            // results stay empty, so the check below returns false.
            try
            {
                at = Encryption.Decrypt(accessToken);
                rt = Encryption.Decrypt(refreshToken);
                e = Encryption.Decrypt(expires);

            }
            catch (Exception ex)
            {
                App.LogOAuthInfo(ex.Message);
            }


            if ((!String.IsNullOrEmpty(at)) && (!String.IsNullOrEmpty(rt)) && (!String.IsNullOrEmpty(e)))
            {
                AccessToken = at;
                RefreshToken = rt;
                Expires = e;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Trades RefreshToken for a new access token at the common v2.0 token endpoint. On success
        /// StoreToken persists the result and AccessToken is updated; on an error status, an
        /// unusable body or an exception it only logs, leaving AccessToken and RefreshToken as they
        /// were.
        /// </summary>
        private async Task RefreshTokenTask()
        {
            // Sets the process-wide ServicePointManager protocol, which affects every connection
            // the process opens afterwards.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Scopes are one space-separated string; each appended piece relies on the trailing
            // space left by the previous one.
            string scope = "openid profile offline_access https://outlook.office365.com/SMTP.Send ";
            scope += "https://outlook.office365.com/IMAP.AccessAsUser.All ";
            scope += "https://outlook.office365.com/POP.AccessAsUser.All ";
            scope += "https://outlook.office365.com/Contacts.Read";

            FormUrlEncodedContent content = new FormUrlEncodedContent(
                new Dictionary<string, string>
                {

                    {"client_id", outlookClientId},
                    {"grant_type", "refresh_token"},
                    {"refresh_token", RefreshToken},
                    {"scope", scope }

                }
            );

            string _accessToken = "";
            string _refreshToken = "";
            int _expires_in = -1;

            try
            {
                Uri baseUrl = new Uri("https://login.microsoftonline.com");
                Uri uri = new Uri(baseUrl, "common/oauth2/v2.0/token");
                var response = await client.PostAsync(uri, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (!String.IsNullOrEmpty(responseString))
                    {
                        // Fields missing from the JSON keep their defaults, null for strings and 0
                        // for expires_in, which the final check treats as failure.
                        RefreshTokenSuccess tokens = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenSuccess>(responseString);
                        if (tokens != null)
                        {
                            _accessToken = tokens.access_token;
                            _refreshToken = tokens.refresh_token;
                            _expires_in = tokens.expires_in;
                        }
                    }

                }
                else
                {
                    App.LogOAuthInfo(logPrefix + "refresh token status code: " + response.StatusCode.ToString());

                    if (!String.IsNullOrEmpty(responseString))
                    {
                        // Error bodies are parsed only for logging; the description must be
                        // non-empty for the log entry to be written.
                        RefreshTokenError tokenError = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenError>(responseString);
                        if (tokenError != null)
                        {
                            string error_description = tokenError.error_description;
                            string error = tokenError.error;
                            if (!String.IsNullOrEmpty(error_description))
                            {
                                App.LogOAuthInfo(logPrefix + "refresh token error: " + error + "=" + error_description);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.LogOAuthInfo(logPrefix + e.Message);
            }

            // When the response has no refresh_token, the current one is kept, so StoreToken still
            // receives a value and the cache keeps a usable refresh token.
            if (String.IsNullOrEmpty(_refreshToken))
            {
                if (!String.IsNullOrEmpty(RefreshToken))
                {
                    _refreshToken = RefreshToken;
                }
            }

            // expires_in > 0 also rules out the -1 starting value left when no success body was
            // parsed.
            if ((!String.IsNullOrEmpty(_accessToken)) && (!String.IsNullOrEmpty(_refreshToken)) && (_expires_in > 0))
            {
                StoreToken(_accessToken, _refreshToken, _expires_in);
                AccessToken = _accessToken;
            }

        }

        /// <summary>
        /// Redeems Code at the organizations-tenant token endpoint. In normal mode a complete
        /// response is stored and cached; with ImportContacts set, a contacts-only scope is
        /// requested and AccessToken is set straight from the response, becoming empty if the
        /// exchange failed.
        /// </summary>
        public async Task RequestAccessTokenTask(string state)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // This local client hides the field and is disposed when the block ends; token
            // exchanges here never reuse the shared client.
            using (HttpClient client = new HttpClient())
            {
                string scope = "openid profile offline_access https://outlook.office365.com/SMTP.Send ";
                scope += "https://outlook.office365.com/IMAP.AccessAsUser.All ";
                scope += "https://outlook.office365.com/POP.AccessAsUser.All ";
                scope += "https://outlook.office365.com/Contacts.Read";

                if (ImportContacts == true)
                {
                    // Replaces the whole scope string rather than adding to it.
                    scope = "openid profile Contacts.Read offline_access";
                }

                // The token endpoint requires this to equal the redirect URI used in the
                // authorization request that produced Code.
                string redirectUrl = "https://login.microsoftonline.com/common/oauth2/nativeclient";

                var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("client_id", outlookClientId),
                    new KeyValuePair<string, string>("scope", scope),
                    new KeyValuePair<string, string>("code", Code),
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("redirect_uri", redirectUrl),
                });
                

                string url = String.Format(@"https://login.microsoftonline.com/{0}/oauth2/v2.0/token", outlookTenantId);

                string _accessToken = "";
                string _refreshToken = "";
                int _expires_in = -1;

                try
                {
                    var response = await client.PostAsync(url, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // Accepts any 2xx status, whereas RefreshTokenTask requires exactly 200.
                    if (response.IsSuccessStatusCode)
                    {
                        if (!String.IsNullOrEmpty(responseString))
                        {
                            RefreshTokenSuccess tokens = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenSuccess>(responseString);
                            if (tokens != null)
                            {
                                _accessToken = tokens.access_token;
                                _refreshToken = tokens.refresh_token;
                                _expires_in = tokens.expires_in;
                            }
                        }
                    }
                    else
                    {
                        App.LogOAuthInfo(logPrefix + "request token status code: " + response.StatusCode.ToString());
                        
                        if (!String.IsNullOrEmpty(responseString))
                        {
                            RefreshTokenError tokenError = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenError>(responseString);
                            if (tokenError != null)
                            {
                                App.LogOAuthInfo("Outlook request token error: " + tokenError.error + " = " + tokenError.error_description);
                            }
                        }                      
                    }
                }
                catch (Exception e)
                {
                App.LogOAuthInfo(logPrefix + e.Message);
            }

                // The contacts-mode token is never written to the cache file, so LoadToken cannot
                // find it later.
                if (ImportContacts == false)
                {
                    if ((!String.IsNullOrEmpty(_accessToken)) && (!String.IsNullOrEmpty(_refreshToken)) && (_expires_in > 0))
                    {
                        StoreToken(_accessToken, _refreshToken, _expires_in);
                        AccessToken = _accessToken;
                    }
                }
                else
                {
                   AccessToken = _accessToken;
                }
            }
        }

        /// <summary>
        /// Loads the cached token and, if it is due, refreshes it synchronously by blocking on
        /// RefreshTokenTask, so the calling thread waits for the HTTP round trip.
        /// </summary>
        public void LoadToken()
        {
            LocalTokenLoaded = LoadLocalToken();

            if (LocalTokenLoaded == false)
            {
                return;
            }

            // Current UTC time as whole seconds since the Unix epoch, the same scale StoreToken
            // writes to Expires.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int nowSecondsSinceEpoch = (int)t.TotalSeconds;

            int expires = 0;
            try
            {
                if (!String.IsNullOrEmpty(Expires))
                {
                    // Text that fails to parse leaves expires at 0, which forces a refresh below.
                    expires = Convert.ToInt32(Expires);
                }
            }
            catch (Exception e)
            {
                expires = 0;
            }


            // Refreshes 60 seconds early: with expires 5000, at now 4950 the test 4950 >= 4940
            // refreshes, while at now 4900 it does not.
            if ((nowSecondsSinceEpoch >= (expires - 60)) || (String.IsNullOrEmpty(AccessToken)))
            {
                RefreshTokenTask().Wait();
                // RefreshTokenTask leaves AccessToken unchanged on failure, so this only catches
                // the case where it ends up empty.
                if (String.IsNullOrEmpty(AccessToken))
                {
                    LocalTokenLoaded = false;
                    AccessToken = string.Empty;
                }
            }
        }

        /// <summary>
        /// Newtonsoft maps these lowercase property names directly onto the token response JSON
        /// fields.
        /// </summary>
        public class RefreshTokenSuccess
        {
            public string token_type { get; set; }

            public string scope { get; set; }

            /// <summary>
            /// Lifetime in seconds counted from the response, not an absolute time; StoreToken
            /// converts it.
            /// </summary>
            public int expires_in { get; set; }

            public int ext_expires_in { get; set; }

            public string access_token { get; set; }

            public string refresh_token { get; set; }
        }

        /// <summary>
        /// Shape of a token-endpoint error body, used only to build log messages.
        /// </summary>
        public class RefreshTokenError
        {
            public string error { get; set; }
            public string error_description{ get; set; }
            public List<int> error_codes { get; set; }

            public string timestamp { get; set; }

            public string trace_id { get; set; }

            public string correlation_id { get; set; }
        }

        // Outlook-Contacts-------------------------------------------------------

        public async Task RequestContactsTask()
        {
            try
            {
                // Clearing first keeps exactly one Authorization header; the bearer value is read
                // from AccessToken when this runs, not on each page.
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);

                Uri baseUrl = new Uri("https://graph.microsoft.com");
                Uri requestUrl = new Uri(baseUrl, "v1.0/me/contacts");

                // Graph returns the contacts a page at a time; @odata.nextLink names the next page.
                do {
                // requestUrl is cleared straight away, so the loop ends unless this page supplies
                // a next link; a non-OK page or an exception also stops paging.
                var response = await client.GetAsync(requestUrl);
                requestUrl = null;
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    OutlookContactList contactList = null;

                    contactList = Newtonsoft.Json.JsonConvert.DeserializeObject<OutlookContactList>(responseString);
                    if (contactList != null)
                    {
                        if (!String.IsNullOrEmpty(contactList.OdataNextLink))
                        {
                            // The next link is an absolute URL, so it is used as-is instead of
                            // being joined to baseUrl.
                            requestUrl = new Uri(contactList.OdataNextLink);
                        }
                        string email = "";
                        bool exists = false;

                        if (contactList.value.Count > 0)
                        {
                            foreach (var contact in contactList.value)
                            {
                                if (contact.emailAddresses.Count > 0)
                                {
                                    foreach (var a in contact.emailAddresses)
                                    {
                                        email = a.address;                                        
                                        exists = false;

                                        if (Contacts.Count > 0)
                                        {
                                            // Linear scan with ordinal, case-sensitive comparison,
                                            // so addresses differing only in letter case are both
                                            // kept; this also drops repeats within one import.
                                            for (int i = 0; i < Contacts.Count; i++)
                                            {
                                                if (Contacts[i].Equals(email))
                                                {
                                                    exists = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (exists == false)
                                        {
                                            Contacts.Add(email);
                                        }
                                    }
                                }

                                
                            }
                        }
                    }



                }
                else
                {
                    // A failed page ends the import, but addresses from earlier pages stay in
                    // Contacts.
                    App.LogOAuthInfo(logPrefix + "There were problems retrieving your contact list");
                    if (!String.IsNullOrEmpty(responseString))
                    {
                        OutlookContactsError error = Newtonsoft.Json.JsonConvert.DeserializeObject<OutlookContactsError>(responseString);
                        if (error != null)
                        {
                            App.LogOAuthInfo(logPrefix + "contacts import error: " + error.error.code + "=" + error.error.message);
                        }
                    }
                }
                } while (requestUrl != null);
            }
            catch (Exception ex)
            {
                // An exception at any point leaves Contacts holding whatever was added before it.
                App.LogOAuthInfo(logPrefix + ex.Message);
            }
        }
        /// <summary>
        /// One page of the Graph contacts response; OdataNextLink is absent on the last page.
        /// </summary>
        public class OutlookContactList
        {
            [JsonProperty("@odata.context")]
            public string OdataContext { get; set; }
            [JsonProperty("@odata.nextLink")]
            public string OdataNextLink { get; set; }
            public List<OutlookContactValue> value { get; set; }
        }

        /// <summary>
        /// Only emailAddresses is read from each contact; the other members just mirror the JSON.
        /// </summary>
        public class OutlookContactValue
        {
            [JsonProperty("@odata.etag")]
            public string OdataEtag { get; set; }
            public string id { get; set; }
            public DateTime createdDateTime { get; set; }
            public DateTime lastModifiedDateTime { get; set; }
            public string changeKey { get; set; }
            public List<object> categories { get; set; }
            public string parentFolderId { get; set; }
            public object birthday { get; set; }
            public string fileAs { get; set; }
            public string displayName { get; set; }
            public string givenName { get; set; }
            public object initials { get; set; }
            public object middleName { get; set; }
            public object nickName { get; set; }
            public object surname { get; set; }
            public object title { get; set; }
            public object yomiGivenName { get; set; }
            public object yomiSurname { get; set; }
            public object yomiCompanyName { get; set; }
            public object generation { get; set; }
            public List<object> imAddresses { get; set; }
            public object jobTitle { get; set; }
            public object companyName { get; set; }
            public object department { get; set; }
            public object officeLocation { get; set; }
            public object profession { get; set; }
            public object businessHomePage { get; set; }
            public object assistantName { get; set; }
            public object manager { get; set; }
            public List<object> homePhones { get; set; }
            public object mobilePhone { get; set; }
            public List<object> businessPhones { get; set; }
            public object spouseName { get; set; }
            public string personalNotes { get; set; }
            public List<object> children { get; set; }
            public List<EmailAddress> emailAddresses { get; set; }
            public HomeAddress homeAddress { get; set; }
            public BusinessAddress businessAddress { get; set; }
            public OtherAddress otherAddress { get; set; }
        }

        /// <summary>
        /// Empty classes: Newtonsoft ignores JSON properties with no matching member, so address
        /// objects deserialize to empty instances.
        /// </summary>
        public class BusinessAddress
        {
        }

        public class EmailAddress
        {
            public string name { get; set; }
            public string address { get; set; }
        }

        public class HomeAddress
        {
        }

        public class OtherAddress
        {
        }

        public class Error
        {
            public string code { get; set; }
            public string message { get; set; }
            public InnerError innerError { get; set; }
        }

        public class InnerError
        {
            public DateTime date { get; set; }
            [JsonProperty("request-id")]
            public string requestid { get; set; }
            [JsonProperty("client-request-id")]
            public string clientrequestid { get; set; }
        }

        /// <summary>
        /// Graph error body; its nested error object gives the code and message that are logged.
        /// </summary>
        public class OutlookContactsError
        {
            public Error error { get; set; }
        }


        // Private Helpers----------------------------------------------------

        private void StoreToken(string _accessToken, string _refreshToken, int expires_in)
        {
            // Returns without changing anything unless both tokens are non-empty, expires_in is
            // positive and Email is set.
            if (String.IsNullOrEmpty(_accessToken))
            {
                return;
            }
            if (String.IsNullOrEmpty(_refreshToken))
            {
                return;
            }
            if (expires_in <= 0)
            {
                return;
            }

            if (String.IsNullOrEmpty(Email))
            {
                return;
            }

            // Turns the relative lifetime into an absolute one: at now 4000 with expires_in 3600,
            // Expires becomes "7600".
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int nowSecondsSinceEpoch = (int)t.TotalSeconds;

            AccessToken = _accessToken;
            RefreshToken = _refreshToken;
            Expires = (nowSecondsSinceEpoch + expires_in).ToString();

            // Key:value lines separated by CRLF, each value encrypted on its own, matching what
            // LoadLocalToken parses back.
            string fileContents =
            "access_token:" + Encryption.Encrypt(_accessToken) + "\r\n" +
            "refresh_token:" + Encryption.Encrypt(_refreshToken) + "\r\n" +
            "expires:" + Encryption.Encrypt((nowSecondsSinceEpoch + expires_in).ToString());

            // Overwrites any previous file for this Email; file errors are not caught in this
            // method.
            File.WriteAllText(cachePath + Email + "_token", fileContents);
        }
    }
}
