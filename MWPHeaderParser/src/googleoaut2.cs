/*
 * Obtains a Google OAuth2 access token for a mail address, preferring a token cached on disk over
 * asking the user. GetUIOAuth2 and GetUIToken share one flow: ping google.com, read the cached
 * access and refresh tokens, validate the access token against the tokeninfo endpoint, try a
 * refresh through updateToken, and only then run ThreadProc on an STA thread. ThreadProc shows the
 * MWPWebOAUTH sign-in dialog and writes the new tokens to the cache. The static loginTimeout flag
 * carries the dialog's outcome back across Join. Most failures come back as strings starting
 * "OAUTH2 Problem:" instead of exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
 
namespace MWPHeaderParser
{
    class googleoaut2
    {
        /// <summary>
        /// Reset before each sign-in thread starts and set by ThreadProc when the dialog closes on
        /// its timer or gives no access token; read only after Join.
        /// </summary>
        private static bool loginTimeout = false;

        private static string MakeOAuthCredentials(string login, string token, string vendor = null)
        {
            var userbytes = Encoding.UTF8.GetBytes("user=" + login);
            var authbytes = Encoding.UTF8.GetBytes("auth=Bearer ");
            var vendorbytes = string.IsNullOrWhiteSpace(vendor) ? null : Encoding.UTF8.GetBytes("vendor=" + vendor + "\n");
            var tokenbytes = Encoding.UTF8.GetBytes(token + (vendorbytes == null ? "\n" : ""));

            using (var cred_stream = new MemoryStream())
            {
                cred_stream.Write(userbytes, 0, userbytes.Length);
                cred_stream.WriteByte(1);
                cred_stream.Write(authbytes, 0, authbytes.Length);
                cred_stream.Write(tokenbytes, 0, tokenbytes.Length);
                cred_stream.WriteByte(1);
                if (vendorbytes != null) { cred_stream.Write(vendorbytes, 0, vendorbytes.Length); cred_stream.WriteByte(1); }
                cred_stream.WriteByte(1);

                return (Convert.ToBase64String(cred_stream.ToArray()));
            }
        }

        public static string getCacheDirectory()
        {
            string strResult = Languages.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;

            if (File.Exists(Languages.customUserDirectoryFile))
            {
                string sFileLine1 = null;
                string sFileLine2 = null;

                using (StreamReader readFile = new StreamReader(Languages.customUserDirectoryFile))
                {
                    // ReadLine returns null for an empty file, and null concatenates as "",
                    // leaving only the separator.
                    sFileLine1 = readFile.ReadLine() + Path.DirectorySeparatorChar;
                }
                if (File.Exists(Languages.currentUserDirectoryFile))
                {
                    using (StreamReader readFile = new StreamReader(Languages.currentUserDirectoryFile))
                    {
                        sFileLine2 = readFile.ReadLine();
                    }

                    if (!String.IsNullOrEmpty(sFileLine2))
                    {
                        // Only the last path segment is kept and written back, so later calls find
                        // no backslash and skip the write.
                        int i = sFileLine2.LastIndexOf('\\');

                        if (i > -1)
                        {
                            sFileLine2 = sFileLine2.Substring(i + 1);

                            using (StreamWriter writeFile = new StreamWriter(Languages.currentUserDirectoryFile))
                            {
                                writeFile.WriteLine(sFileLine2);
                            }
                        }

                        sFileLine1 = sFileLine1 + sFileLine2;
                        strResult = sFileLine1;

                        // A current-file line ending in '\' leaves an empty segment; strResult
                        // then already ends in the separator, and none is added.
                        if (strResult.Length > 0 && strResult[strResult.Length - 1] != '\\')
                        {
                            strResult += "\\";
                        }

                        strResult = strResult + "cache" + Path.DirectorySeparatorChar;
                    }
                }
            }

            return (strResult);
        }

        /// <summary>
        /// Reads &lt;cache dir&gt;&lt;email&gt;_token in the layout setLocalToken is given by
        /// ThreadProc: "access_token:&lt;a&gt;\r\nrefresh_token:&lt;r&gt;". Returns "" when the
        /// file is missing, holds no "\n", or lacks the key.
        /// </summary>
        public static string getLocalToken(string email)
        {
            string access_token = "";
            int pos1 = -1;
            int pos2 = -1;

            string cacheDir = getCacheDirectory();
            if (!File.Exists(cacheDir + email + "_token"))
            {
                return access_token;
            }
            string token = File.ReadAllText(cacheDir + email + "_token");
            // setLocalToken returns at once for an empty token, so this call leaves the file
            // unchanged; only the early return takes effect.
            if (token.IndexOf("\n") == -1)
            {
                setLocalToken(email, "");
                return access_token;
            }
            if (token != "")
            {
                pos1 = token.IndexOf("access_token:", StringComparison.OrdinalIgnoreCase);
                if (pos1 >= 0 && pos1 < token.Length)
                {
                    // 13 is the length of "access_token:". The value runs to the next "\n", and
                    // Trim drops the "\r": "access_token:abc\r\nrefresh_token:xyz" gives "abc".
                    // Without a following "\n" the result is "".
                    pos1 += 13;
                    pos2 = token.IndexOf("\n", pos1);
                    if (pos2 >= 0 && pos2 > pos1 && pos2 < token.Length)
                    {
                        access_token = token.Substring(pos1, pos2 - pos1).Trim();
                    }

                }
            }
            return access_token;
        }

        /// <summary>
        /// Uses the same file and the same early returns as getLocalToken, but here the value may
        /// run to the end of the file.
        /// </summary>
        public static string getLocalRefreshToken(string email)
        {
            string refresh_token = "";
            int pos1 = -1;
            int pos2 = -1;
            string cacheDir = getCacheDirectory();
            if (!File.Exists(cacheDir + email + "_token"))
            {
                return refresh_token;
            }
            string token = File.ReadAllText(cacheDir + email + "_token");
            if (token.IndexOf("\n") == -1)
            {
                setLocalToken(email, "");
                return refresh_token;
            }
            if (token != "")
            {
                pos1 = token.IndexOf("refresh_token:", StringComparison.OrdinalIgnoreCase);
                if (pos1 >= 0 && pos1 <= token.Length)
                {
                    // 14 is the length of "refresh_token:"; with no later "\n" the value runs to
                    // the end, so the example in getLocalToken gives "xyz".
                    pos1 += 14;
                    pos2 = token.IndexOf("\n", pos1);
                    if (pos2 == -1) pos2 = token.Length;
                    if (pos2 >= 0 && pos2 > pos1 && pos2 <= token.Length)
                    {
                        refresh_token = token.Substring(pos1, pos2 - pos1).Trim();
                    }

                }
            }

            return refresh_token;
        }
        

        /// <summary>
        /// Overwrites the whole cache file, and an empty token or email writes nothing.
        /// File.WriteAllText throws if the cache directory does not exist.
        /// </summary>
        public static void setLocalToken(string email, string token)
        {
            if (token.Length == 0 || email.Length == 0) return;
            string cacheDir = getCacheDirectory();
            File.WriteAllText(cacheDir + email + "_token", token);
        }

        /// <summary>
        /// Blocks on the tokeninfo request and treats any reply containing "expires_in" as valid; a
        /// reply without it gives false. A network failure surfaces from Wait as an exception,
        /// which the caller's catch turns into an "OAUTH2 Problem:" message.
        /// </summary>
        public static bool checkToken(string token)
        {
            bool ret = false;
            string url = @"https://www.googleapis.com/oauth2/v1/tokeninfo?access_token=" + token;
            var client = new HttpClient();

            client.MaxResponseContentBufferSize = 256000;
            client.DefaultRequestHeaders.Add("User-Agent", @"Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");

            Task<HttpResponseMessage> httpRequest = client.GetAsync(url);
            httpRequest.Wait();

            if (httpRequest == null) return (false);

            Task<string> Content = httpRequest.Result.Content.ReadAsStringAsync();
            if (Content == null) return (false);

            string repl = Content.Result;

            if (repl.Contains("expires_in"))
            {
                ret = true;
            }

            if (httpRequest != null) httpRequest.Dispose();
            if (Content != null) Content.Dispose();

            return ret;
        }

        /// <summary>
        /// Queries the same tokeninfo endpoint and returns true when the reply contains email
        /// anywhere, ignoring case. WebRequest.GetResponse throws on an error status, so a rejected
        /// token lands in the catch and gives false.
        /// </summary>
        public static bool TokenMatchingToEmail(string token, string email)
        {
            string ret = "";

            try
            {
                string url = @"https://www.googleapis.com/oauth2/v1/tokeninfo?access_token=" + token;
                System.Net.WebRequest request = System.Net.WebRequest.Create(url);
                request.Method = "GET";
                System.Net.WebResponse response = request.GetResponse();

                Stream dataStream = response.GetResponseStream();
                if (dataStream == null) return (false);

                StreamReader reader = new StreamReader(dataStream);

                if (ret == null) return (false);
                if (reader == null) return (false);

                ret = reader.ReadToEnd();
                if (ret == null) return (false);

                if (ret.IndexOf(email, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            return false;
        }

        /// <summary>
        /// Posts a refresh_token grant as a form body and extracts access_token from the reply by
        /// string search. Any exception, including an error status, makes it return "".
        /// </summary>
        public static string updateToken(string refreshToken)
        {
            string token = "";
            string repl = "";

            try
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create(@"https://www.googleapis.com/oauth2/v3/token");
                request.Method = "POST";
                string post_data = "client_id=YOUR_GOOGLE_CLIENT_ID&";
                post_data = post_data + "client_secret=YOUR_GOOGLE_CLIENT_SECRET&";
                post_data = post_data + "refresh_token=" + refreshToken + "&";
                post_data = post_data + "grant_type=refresh_token";
                byte[] byteArray = Encoding.UTF8.GetBytes(post_data);

                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = byteArray.Length;
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                WebResponse response = request.GetResponse();
                dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                repl = reader.ReadToEnd();

                int pos1 = -1;
                int pos2 = -1;

                pos1 = repl.IndexOf("\"access_token\":", StringComparison.OrdinalIgnoreCase);
                if (pos1 != -1)
                {
                    // "\"access_token\":" is 15 characters, so adding 14 lands on the colon, and
                    // the next quote is the value's opening quote. For example, {"access_token":
                    // "abc", ...} gives "abc".
                    pos1 += 14;
                    if (pos1 <= repl.Length)
                    {
                        pos1 = repl.IndexOf("\"", pos1);
                        if (pos1 != -1)
                        {
                            pos1++;
                            pos2 = repl.IndexOf("\"", pos1);
                            if (pos2 != -1 && pos2 > pos1)
                            {
                                token = repl.Substring(pos1, pos2 - pos1);
                            }
                        }
                    }
                }

                reader.Close();
                response.Close();
                dataStream.Close();
            }
            catch (Exception)
            {
                token = "";
            }

            return token;
        }
 
        /// <summary>
        /// Runs on the STA thread that GetUIOAuth2 or GetUIToken starts with "email|accountName".
        /// It shows the sign-in dialog and, on success, caches both tokens; otherwise it sets
        /// loginTimeout. Exceptions are swallowed and leave loginTimeout false, so the caller goes
        /// on to read the cache.
        /// </summary>
        private static void ThreadProc(object param)
        {
            try
            {
                string authLabel1 = null;
                string authLabel2 = null;
                string authLabel3 = null;
                string authLabel4 = null;
                string email = "";
                string name = "";
                string aparam = (string)param;
                int pos = -1;

                // With no '|' the thread ends without setting loginTimeout.
                pos = aparam.IndexOf("|");
                if (pos >= 0 && pos < aparam.Length)
                {
                    email = aparam.Substring(0, pos);
                    name = aparam.Substring(pos + 1, aparam.Length - pos - 1);
                }
                else
                {
                    return; 
                }

                name = "Acct-234234234";
                if (name.Length > 0 && name.ToLower().StartsWith("acct-"))
                {
                    name = email;
                }

                // An empty email also returns without setting loginTimeout, so the caller reads
                // the cache as usual.
                if (email == "") return;

                if (Languages.loadLanguage())
                {
                    authLabel1 = Languages.FindLanguageString("Language/MWPWebOAUTH/Label1/@Text");
                    if (authLabel1 != null)
                    {
                        // The placeholder "[$AccountName]" in the localized label becomes the
                        // quoted, normalized name.
                        authLabel1 = authLabel1.Replace("[$AccountName]", "\"" + Languages.NormalizeAccountName(name) + "\"");
                    }
                    authLabel2 = Languages.FindLanguageString("Language/MWPWebOAUTH/Label2/@Text");
                    authLabel3 = Languages.FindLanguageString("Language/MWPWebOAUTH/Label3/@Text");
                    authLabel4 = Languages.FindLanguageString("Language/MWPWebOAUTH/Label4/@Text");
                }
                MWPWebOAUTH signInForm = new MWPWebOAUTH();
                if (signInForm != null) signInForm.Text = email;
                if (signInForm != null) signInForm.email = email;
                // This label is the fallback; a localized Label1 found above overwrites it after
                // the logout and load calls.
                if (signInForm != null) signInForm.label1.Text = "Gmail requires your authorization to add your email account \"" + name + "\" to MailWasher.";
                
                if (signInForm != null) signInForm.doLogout();
                if (signInForm != null) signInForm.doGet(email);

                if (signInForm != null)
                {
                    // localize messages
                    if (authLabel1 != null) signInForm.label1.Text = authLabel1;
                    if (authLabel2 != null) signInForm.label2.Text = authLabel2;
                    if (authLabel3 != null) signInForm.label3.Text = authLabel3;
                    if (authLabel4 != null) signInForm.label4.Text = authLabel4;
                }
                // ShowDialog blocks this thread until the form closes, whether the user closes it
                // or its timer does.
                if (signInForm != null) signInForm.ShowDialog();
                
                if (signInForm != null)
                {
                    // Both a timer close and an empty AccessToken count as a timeout, and the
                    // caller then returns "login timeout" without reading the cache.
                    if (signInForm.closedOnTimer || signInForm.AccessToken == "")
                    {
                        signInForm.Dispose();
                        loginTimeout = true;
                        return;
                    }
                }
                // Written in the layout that getLocalToken and getLocalRefreshToken parse; an
                // empty RefreshToken is still written, because only the length of the whole string
                // is checked.
                if (signInForm != null) setLocalToken(email, "access_token:" + signInForm.AccessToken + "\r\nrefresh_token:" + signInForm.RefreshToken);
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Starts t with the same "email|accountName" parameter, but neither sets the apartment
        /// state nor waits for the thread.
        /// </summary>
        private static void DoOauthTask(Thread t, string userEmail, string accountName)
        {
            t.Start(userEmail + "|" + accountName);
        }

        /// <summary>
        /// Returns base64 credentials from MakeOAuthCredentials or a message starting "OAUTH2
        /// Problem:". The steps run in order: ping, cached token, refresh, interactive dialog. A
        /// cache that exists after the dialog but fails validation returns "" rather than a
        /// message.
        /// </summary>
        public static string GetUIOAuth2(string accountName, string userEmail)
        {
            string ret = "";

            // check connection
            try
            {
                // A failed ping, or an exception thrown by Send, returns the connection message
                // before any token work starts.
                Ping ping = new Ping();
                PingReply pingresult = ping.Send("google.com");
                if (pingresult.Status != IPStatus.Success)
                {
                    return ("OAUTH2 Problem: connenction failed");
                }
            }
            catch (Exception)
            {
                return ("OAUTH2 Problem: connenction failed");
            }

            try
            {
                string token = getLocalToken(userEmail);
                string refreshToken = getLocalRefreshToken(userEmail);

                // A refresh is tried only when a cached access token exists; with none, the flow
                // goes straight to the dialog.
                if (token.Length != 0) {
                    // cache exists, check if valid
                    if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                    {
                        return (MakeOAuthCredentials(userEmail, token));
                    }
                    else
                    {
                        // getting new token if refresh possible
                        token = updateToken(refreshToken);
                        if (token.Length != 0)
                        {
                            // cache exists, check if valid
                            if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                            {
                                // The refreshed access token is saved with the old refresh token,
                                // since updateToken returns only the access token.
                                setLocalToken(userEmail, "access_token:" + token + "\r\nrefresh_token:" + refreshToken);
                                return (MakeOAuthCredentials(userEmail, token));
                            }
                            else token = "";
                        }
                    }
                }

                // Cleared before the thread starts, so a flag left by an earlier call cannot
                // report a timeout.
                loginTimeout = false;
                Thread login = new Thread(ThreadProc);
                login.SetApartmentState(ApartmentState.STA);
                login.Start(userEmail + "|" + accountName);
                // Join waits for ThreadProc to finish, which includes the user closing the dialog.
                login.Join();
                if (login.IsAlive)
                {
                    login.Abort();
                }
                if (loginTimeout)
                {
                    return ("OAUTH2 Problem: login timeout");
                }
                // Re-reads what ThreadProc wrote to the cache after the dialog.
                token = getLocalToken(userEmail);
                if (token.Length != 0) {
                    // cache exists, check if valid
                    if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                    {
                        return (MakeOAuthCredentials(userEmail, token));
                    }
                }
                else
                {
                    // Only an empty cached token reaches this message; a non-empty one that fails
                    // validation leaves ret at "".
                    ret = "OAUTH2 Problem: invalid token";
                }
            }
            catch (Exception e)
            {
                // Exceptions from checkToken, file access or the thread calls end up here as text.
                ret = "OAUTH2 Problem: " + e.Message;
            }
            return (ret);
        }

        /// <summary>
        /// Same flow and messages as GetUIOAuth2, but each success returns the raw access token
        /// instead of the encoded credential.
        /// </summary>
        public static string GetUIToken(string accountName, string userEmail)
        {
            string ret = "";

            // check connection
            try
            {
                Ping ping = new Ping();
                PingReply pingresult = ping.Send("google.com");
                if (pingresult.Status != IPStatus.Success)
                {
                    return ("OAUTH2 Problem: connenction failed");
                }
            }
            catch (Exception)
            {
                return ("OAUTH2 Problem: connenction failed");
            }

            try
            {
                string token = getLocalToken(userEmail);
                string refreshToken = getLocalRefreshToken(userEmail);

                if (token.Length != 0)
                {
                    // cache exists, check if valid
                    if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                    {
                        return (token);
                    }
                    else
                    {
                        // getting new token if refresh possible
                        token = updateToken(refreshToken);
                        if (token.Length != 0)
                        {
                            // cache exists, check if valid
                            if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                            {
                                // Same rewrite as in GetUIOAuth2: the new access token with the
                                // old refresh token.
                                setLocalToken(userEmail, "access_token:" + token + "\r\nrefresh_token:" + refreshToken);
                                return (token);
                            }
                            else token = "";
                        }
                    }
                }

                loginTimeout = false;
                Thread login = new Thread(ThreadProc);
                login.SetApartmentState(ApartmentState.STA);
                login.Start(userEmail + "|" + accountName);
                login.Join();
                if (login.IsAlive)
                {
                    login.Abort();
                }
                if (loginTimeout)
                {
                    return ("OAUTH2 Problem: login timeout");
                }
                token = getLocalToken(userEmail);
                if (token.Length != 0)
                {
                    // cache exists, check if valid
                    if (checkToken(token) && TokenMatchingToEmail(token, userEmail))
                    {
                        return (token);
                    }
                }
                else
                {
                    ret = "OAUTH2 Problem: invalid token";
                }
            }
            catch (Exception e)
            {
                ret = "OAUTH2 Problem: " + e.Message;
            }
            return (ret);
        }

    }
}
