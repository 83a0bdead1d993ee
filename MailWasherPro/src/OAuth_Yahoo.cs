/*
 * Handles OAuth tokens for a Yahoo account: exchanges an authorization code with a client secret
 * and PKCE code verifier, refreshes tokens near expiry, and caches them encrypted per email in the
 * same line format as the Outlook handler. LoadToken reads the cache file and blocks on
 * RefreshTokenTask when the token is due, while RefreshTokenTask returns a success flag and clears
 * AccessToken whenever it fails. The HttpClient, IdToken and the code verifier are static, so
 * every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MailWasherPro
{
    class OAuth_Yahoo
    {
        /// <summary>
        /// One client for the whole process, reused by every instance for both token requests.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private static string logPrefix = "(Yahoo): ";


        /// <summary>
        /// Exchanges RefreshToken for new tokens at the Yahoo token endpoint and returns true only
        /// when a complete response was stored; every failure path logs where applicable, empties
        /// AccessToken and returns false.
        /// </summary>
        private async Task<bool> RefreshTokenTask()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Unlike the Outlook refresh, this request also carries the client secret and the
            // redirect URI.
            var refreshContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", yahooClientId),
                new KeyValuePair<string, string>("client_secret", yahooClientSecret),
                new KeyValuePair<string, string>("redirect_uri", "https://fenrorex.com/"),
                new KeyValuePair<string, string>("refresh_token", RefreshToken),
                new KeyValuePair<string, string>("grant_type", "refresh_token")
            });

            string _accessToken = "";
            string _refreshToken = "";
            int _expires_in = -1;
            string responseString = "";

            try
            {
                var response = await httpClient.PostAsync("https://api.login.yahoo.com/oauth2/get_token", refreshContent);
                responseString = await response.Content.ReadAsStringAsync();
                 
                // Needs both status 200 and a non-empty body; anything else is treated as failure
                // and the body is logged.
                if (response.StatusCode == System.Net.HttpStatusCode.OK && !string.IsNullOrEmpty(responseString))
                {
                        var tokens = JsonConvert.DeserializeObject<RefreshTokenSuccess>(responseString);
                        if (tokens != null)
                        {
                            _accessToken = tokens.access_token;
                            // Keeps the current refresh token when the response omits one, so the
                            // cache stays refreshable.
                            _refreshToken = !string.IsNullOrEmpty(tokens.refresh_token) ? tokens.refresh_token : RefreshToken;
                            _expires_in = tokens.expires_in;
                        }
                    
                }
                else
                {
                    App.LogOAuthInfo(logPrefix + $"Yahoo refresh token status failed: {response.StatusCode} Body: {responseString}");
                    AccessToken = string.Empty;
                    return false;
                }
            }
            catch (Exception e)
            {
                App.LogOAuthInfo(logPrefix + $"Yahoo refresh token exception: {e.Message}");
                AccessToken = string.Empty;
                return false;
            }

            if (!string.IsNullOrEmpty(_accessToken) && !string.IsNullOrEmpty(_refreshToken) && _expires_in > 0)
            {
                StoreToken(_accessToken, _refreshToken, _expires_in);
                AccessToken = _accessToken;
                return true;
            }

            // Reached when a 200 response lacked a token or a positive lifetime.
            AccessToken = string.Empty;
            return false;
        }

        /// <summary>
        /// Writes only when both tokens are non-empty, expires_in is positive and Email is set; the
        /// expiry is saved as now plus expires_in in Unix seconds, and file errors are not caught
        /// here.
        /// </summary>
        private void StoreToken(string _accessToken, string _refreshToken, int expires_in)
        {
            if (string.IsNullOrEmpty(_accessToken)) return;
            if (string.IsNullOrEmpty(_refreshToken)) return;
            if (expires_in <= 0) return;
            if (string.IsNullOrEmpty(Email)) return;

            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int nowSecondsSinceEpoch = (int)t.TotalSeconds;

            AccessToken = _accessToken;
            RefreshToken = _refreshToken;
            Expires = (nowSecondsSinceEpoch + expires_in).ToString();

            string fileContents =
         "access_token:" + Encryption.Encrypt(_accessToken) + "\r\n" +
         "refresh_token:" + Encryption.Encrypt(_refreshToken) + "\r\n" +
         "expires:" + Encryption.Encrypt((nowSecondsSinceEpoch + expires_in).ToString());

            File.WriteAllText(cachePath + Email + "_token", fileContents);
        }




        public string ClientId { get => yahooClientId; set => yahooClientId = value; }
        public string ClientSecret { get => yahooClientSecret; set => yahooClientSecret = value; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Expires { get; set; }
        public string Code { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Static and reset to empty by every constructor, so creating a new instance clears it for
        /// all others.
        /// </summary>
        public static string IdToken { get; set; }
        /// <summary>
        /// Directory path ending in a separator; each token file is Email plus "_token".
        /// </summary>
        private string cachePath;
        private string yahooClientId;
        private string yahooClientSecret;

        public Boolean LocalTokenLoaded { get; set; }
        public bool ImportContacts { get; set; }
        public List<string> Contacts { get; set; }

        public OAuth_Yahoo()
        {
            cachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + "cache" + System.IO.Path.DirectorySeparatorChar.ToString();

            yahooClientId = "";
            yahooClientSecret = "";
            

            Contacts = new List<string>();

            ImportContacts = false;
            LocalTokenLoaded = false;

            Email = "";
            AccessToken = "";
            RefreshToken = "";
            Expires = "";
            Code = "";
            IdToken = "";
        }

        /// <summary>
        /// Same parsing as the Outlook handler: lines under 10 characters are skipped, each line
        /// splits at the first colon, keys are lowercased, and true is returned only when all three
        /// values decrypt to non-empty strings. Errors are logged with the Yahoo prefix and result
        /// in false.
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

            if (string.IsNullOrEmpty(Email))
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
                            if (c.Length < 10)
                            {
                                continue;
                            }

                            separatorPos = c.IndexOf(":");
                            if (separatorPos > 0)
                            {
                                sKey = c.Substring(0, separatorPos);
                                sValue = c.Substring(separatorPos + 1, c.Length - (separatorPos + 1));

                                if ((!String.IsNullOrEmpty(sKey)) && (!String.IsNullOrEmpty(sValue)))
                                {
                                    sKey = sKey.Trim().ToLower();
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
                App.LogOAuthInfo(logPrefix + ex.Message);
            }


            // Unrecognized keys count toward the three; a repeated key keeps its last value.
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

            try
            {
                at = Encryption.Decrypt(accessToken);
                rt = Encryption.Decrypt(refreshToken);
                e = Encryption.Decrypt(expires);

            }
            catch (Exception ex)
            {
                App.LogOAuthInfo(logPrefix + ex.Message);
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
        /// Loads the cached token and refreshes synchronously when it is within 60 seconds of
        /// expiry or missing; unlike the Outlook version, it also checks the refresh result flag.
        /// </summary>
        public void LoadToken()
        {
            LocalTokenLoaded = LoadLocalToken();

            if (LocalTokenLoaded == false)
            {
                return;
            }

            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int nowSecondsSinceEpoch = (int)t.TotalSeconds;

            int expires = 0;
            try
            {
                if (!String.IsNullOrEmpty(Expires))
                {
                    // Text that fails to parse leaves expires at 0 and forces a refresh.
                    expires = Convert.ToInt32(Expires);
                }
            }
            catch (Exception ex)
            {
                expires = 0;
                App.LogOAuthInfo(logPrefix + ex.Message);
            }


            if ((nowSecondsSinceEpoch >= (expires - 60)) || (String.IsNullOrEmpty(AccessToken)))
            {
                var refreshTask = RefreshTokenTask();
                refreshTask.Wait();

                if (!refreshTask.Result || string.IsNullOrEmpty(AccessToken))
                {
                    LocalTokenLoaded = false;
                    AccessToken = string.Empty;
                }
            }
        }

        /// <summary>
        /// Backed by a static field, so a value set through one instance is what every instance's
        /// RequestAccessTokenTask sends as code_verifier.
        /// </summary>
        public string CurrentCodeVerifier
        {
            get => _currentCodeVerifier;
            set => _currentCodeVerifier = value;
        }
        private static string _currentCodeVerifier;

        /// <summary>
        /// Token response fields mapped by name; absent fields keep null or 0.
        /// </summary>
        public class RefreshTokenSuccess
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public int expires_in { get; set; }
            public string token_type { get; set; }
            public string xoauth_yahoo_guid { get; set; }
        }


        /// <summary>
        /// Redeems Code together with the client secret and the shared code verifier. Only a 200
        /// response with a complete token set is stored; a non-200 status is not logged and leaves
        /// AccessToken unchanged.
        /// </summary>
        public async Task RequestAccessTokenTask()
        {
            string _accessToken = "";
            string _refreshToken = "";
            int _expires_in = -1;

            try
            {
                var content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("client_id", yahooClientId),
            new KeyValuePair<string, string>("client_secret", yahooClientSecret),
            new KeyValuePair<string, string>("redirect_uri", "https://fenrorex.com/"), // make sure this matches exactly
            new KeyValuePair<string, string>("code", Code),
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("code_verifier", _currentCodeVerifier)
        });

                var response = await httpClient.PostAsync("https://api.login.yahoo.com/oauth2/get_token", content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A non-JSON body throws here and is logged by the catch below; nothing is
                    // stored.
                    var tokens = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenSuccess>(responseString);
                    if (tokens != null)
                    {
                        _accessToken = tokens.access_token;
                        _refreshToken = tokens.refresh_token;
                        _expires_in = tokens.expires_in;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogOAuthInfo(logPrefix + ex.Message);
            }

            // expires_in > 0 also excludes the -1 starting value when nothing was parsed.
            if (!string.IsNullOrEmpty(_accessToken) && !string.IsNullOrEmpty(_refreshToken) && _expires_in > 0)
            {
                StoreToken(_accessToken, _refreshToken, _expires_in);
                AccessToken = _accessToken;
            }
        }

    }
}
