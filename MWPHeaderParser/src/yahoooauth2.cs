/*
 * Gets Yahoo OAuth2 access tokens for a mail account and turns them into base64 XOAUTH2
 * credentials. GetUIOAuth2 is the main path. After a reachability ping it reads a per-account
 * token file from the cache directory and reuses an access token that has not expired. Otherwise
 * it trades the stored refresh token at the token endpoint, and as a last resort it runs a sign-in
 * dialog on its own STA thread. That thread checks the ID token's email against the account,
 * writes the token file and reports a timeout back through the shared loginTimeout flag. Each
 * reader reads the whole file again and pulls out one "key:value" line.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MWPHeaderParser
{
    /// <summary>
    /// Almost every member is static and shares state through static fields; the two epoch helpers
    /// are the only instance methods.
    /// </summary>
    class yahoooauth2
    {

        /// <summary>
        /// Path under the roaming ApplicationData folder plus two fixed subfolders;
        /// getCacheDirectory builds its default from Languages.MWPUserAppDataDirectory, not from
        /// this field.
        /// </summary>
        public static string MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
        // SET THESE!
        private static string y_client_id = "YOUR_YAHOO_CLIENT_ID";
        private static string y_client_secret = "YOUR_YAHOO_CLIENT_SECRET";
        
        /// <summary>
        /// Holds the JSON payload that IsTokenValid decoded most recently, or an empty string when
        /// decoding failed.
        /// </summary>
        private static string decodedtoken = "";
        /// <summary>
        /// GetUIOAuth2 clears it before starting the sign-in thread, and ThreadProc sets it when
        /// the dialog closed on its timer or without an access token; GetUIOAuth2 reads it only
        /// after Join, so the thread's write has finished.
        /// </summary>
        private static bool loginTimeout = false;
        /// <summary>
        /// Returns the cache directory, always ending in a separator. The default is the
        /// application-data directory plus "cache". When both the custom-directory file and the
        /// current-user file exist and the current-user file has a non-empty first line, the result
        /// is the custom directory joined with the last segment of that line; e.g. custom "D:\Data"
        /// and current "C:\Profiles\UserA" give "D:\Data\UserA\cache\".
        /// </summary>
        public static string getCacheDirectory()
        {
            string cacheDirectory;
            cacheDirectory = Languages.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
            if (File.Exists(Languages.customUserDirectoryFile))
            {
                string customUserDirectory = null;
                string currentUserDirectory = null;
                using (StreamReader sr = new StreamReader(Languages.customUserDirectoryFile))
                {
                    customUserDirectory = sr.ReadLine() + Path.DirectorySeparatorChar;
                }

                if (File.Exists(Languages.currentUserDirectoryFile))
                {
                    using (StreamReader sr = new StreamReader(Languages.currentUserDirectoryFile))
                    {
                        currentUserDirectory =  sr.ReadLine();
                    }
                    // An empty or missing first line keeps the default path, even though a custom
                    // directory is configured.
                    if (!string.IsNullOrEmpty(currentUserDirectory))
                    {
                        // Keeps only the text after the last backslash and writes it back, so the
                        // file then holds a bare folder name and later calls find no backslash and
                        // leave it unchanged.
                        int index = currentUserDirectory.LastIndexOf('\\');
                        if (index > -1)
                        {
                            currentUserDirectory = currentUserDirectory.Substring(index + 1);
                            using (StreamWriter sw = new StreamWriter(Languages.currentUserDirectoryFile))
                            {
                                sw.WriteLine(currentUserDirectory);
                            }
                        }
                        customUserDirectory += currentUserDirectory;
                        cacheDirectory = customUserDirectory;

                        // Prevents a doubled separator when the joined path already ends in a
                        // backslash; e.g. a current-user line "C:\X\" leaves an empty segment, so
                        // "D:\Data\" gets no extra backslash.
                        if (cacheDirectory.Length > 0 && cacheDirectory[cacheDirectory.Length - 1] != '\\')
                        {
                            cacheDirectory += "\\";
                        }
                        cacheDirectory = cacheDirectory + "cache" + Path.DirectorySeparatorChar;
                    }
                    
                }
            }
            return cacheDirectory;
        }
        /// <summary>
        /// Reads the account's file "&lt;cache&gt;&lt;email&gt;_token" and returns the trimmed text
        /// after "access_token:" up to the end of that line; it returns an empty string when the
        /// file, the key or the value is missing, or when reading throws.
        /// </summary>
        public static string getLocalToken(string email)
        {

            string sToken = "";
            try
            {
                int iStart = -1;
                int iStop = -1;

                String cachedir = getCacheDirectory();

                if (!File.Exists(cachedir + email + "_token"))
                {
                    return sToken;
                }

                string contents = "";
                String strLine;

                // FileShare.ReadWrite lets the file be read while another handle has it open for
                // writing.
                using (FileStream fs = File.Open(cachedir + email + "_token", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BufferedStream bs = new BufferedStream(fs))
                    {
                        using (StreamReader sr = new StreamReader(bs))
                        {
                            while ((strLine = sr.ReadLine()) != null)
                            {
                                // Lines are joined again with \r\n whatever their original endings
                                // were, so every line in contents, including the last, ends in \n.
                                contents += (strLine + "\r\n");
                            }
                        }
                    }
                }

                // Because \n is added after every line read, this holds only for a file with no
                // lines at all; setLocalToken ignores an empty token, so the file stays as it is
                // and an empty string comes back.
                if (contents.IndexOf("\n") == -1)
                {
                    setLocalToken(email, "");
                    return sToken;
                }
                if (contents != "")
                {
                    iStart = contents.IndexOf("access_token:", StringComparison.OrdinalIgnoreCase);
                    if (iStart >= 0 && iStart < contents.Length)
                    {
                        iStart += 13; // strlen(access_token:)
                        iStop = contents.IndexOf("\n", iStart);
                        if (iStop >= 0 && iStop > iStart && iStop < contents.Length)
                        {
                            // Trim drops the \r before the \n and any spaces after the colon; e.g.
                            // "access_token: abc\r\n" gives "abc".
                            sToken = contents.Substring(iStart, (iStop - iStart)).Trim();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogLine(e.Message);
            }
            return sToken;
        }
        /// <summary>
        /// Same file parsing as getLocalToken but for the "refresh_token:" key; if no \n follows
        /// the value it falls back to the end of contents, though joining the lines above always
        /// leaves one.
        /// </summary>
        public static string getLocalRefreshToken(string email)
        {
            string sRefresh = "";
            try
            {
                int iStart = -1;
                int iStop = -1;
                String cachedir = getCacheDirectory();

                if (!File.Exists(cachedir + email + "_token"))
                {
                    return sRefresh;
                }

                string contents = "";
                String strLine;

                using (FileStream fs = File.Open(cachedir + email + "_token", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BufferedStream bs = new BufferedStream(fs))
                    {
                        using (StreamReader sr = new StreamReader(bs))
                        {
                            while ((strLine = sr.ReadLine()) != null)
                            {
                                contents += (strLine + "\r\n");
                            }
                        }
                    }
                }
                if (contents.IndexOf("\n") == -1)
                {
                    setLocalToken(email, "");
                    return sRefresh;
                }
                if (contents != "")
                {
                    iStart = contents.IndexOf("refresh_token:", StringComparison.OrdinalIgnoreCase);
                    if (iStart >= 0 && iStart <= contents.Length)
                    {
                        iStart += 14; // strlen(refresh_token:)
                        iStop = contents.IndexOf("\n", iStart);
                        if (iStop == -1)
                        {
                            iStop = contents.Length;
                        }
                        if (iStop >= 0 && iStop > iStart && iStop <= contents.Length)
                        {
                            sRefresh = contents.Substring(iStart, (iStop - iStart)).Trim();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogLine(e.Message);
            }
            return sRefresh;
        }
        /// <summary>
        /// Returns the text after "expires:", which is the expiry in whole Unix seconds as written
        /// by ThreadProc or GetUIOAuth2, still as a string; GetUIOAuth2 converts it with
        /// Convert.ToInt32, so a non-numeric value shows up there as an exception.
        /// </summary>
        public static string getLocalExpires(string email)
        {
            string sExpires = "";

            try
            {
                String cachedir = getCacheDirectory();
                if (!File.Exists(cachedir + email + "_token"))
                {
                    return sExpires;
                }

                String contents = "";
                String strLine;
                using (FileStream fs = File.Open(cachedir + email + "_token", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BufferedStream bs = new BufferedStream(fs))
                    {
                        using (StreamReader sr = new StreamReader(bs))
                        {
                            while ((strLine = sr.ReadLine()) != null)
                            {
                                contents += (strLine + "\r\n");
                            }
                            sr.Close();
                        }
                        bs.Close();
                    }
                    fs.Close();
                }
                if (contents.IndexOf("\n") == -1)
                {
                    setLocalToken(email, "");
                    return sExpires;
                }

                int iStart, iStop;
                if (contents != "")
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(contents))
                        {
                            iStart = contents.IndexOf("expires:", StringComparison.OrdinalIgnoreCase);
                            iStop = -1;
                            if (iStart >= 0 && iStart <= contents.Length)
                            {
                                iStart += 8; // strlen(expires:)
                                iStop = contents.IndexOf("\n", iStart);
                                if (iStop == -1)
                                {
                                    iStop = contents.Length;
                                }
                                if (iStop >= 0 && iStop > iStart && iStop <= contents.Length)
                                {
                                    sExpires = contents.Substring(iStart, (iStop - iStart)).Trim();
                                }
                                LogLine("expires3: " + sExpires);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogLine("getlocalexpires1: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                LogLine("getlocalexpires: " + e.Message);
            }
            return sExpires;
        }
        /// <summary>
        /// Overwrites the whole token file, so callers must pass the complete multi-line
        /// "key:value" block. An empty email or token returns without writing, and any exception,
        /// including one from a null argument, is swallowed, so the caller never sees a failed
        /// write.
        /// </summary>
        public static void setLocalToken(string email, string token)
        {
            try
            {
                if (token.Length == 0 || email.Length == 0)
                {
                    return;
                }
                
                String cachedir = getCacheDirectory();

                // WriteAllText creates or truncates the file; if the cache directory does not
                // exist it throws, and the catch below absorbs that.
                System.IO.File.WriteAllText(cachedir + email + "_token", token);
            }
            catch (Exception)
            {
                ;
            }
        }
        /// <summary>
        /// Splits a JWT-style ID token at its dots and returns the decoded middle segment, the
        /// claims JSON. It does so only when there are exactly three non-empty segments and the
        /// header, claims and signature all decode to non-empty text; otherwise, or on any
        /// exception, it returns an empty string.
        /// </summary>
        private static string DecodeIdToken(string id_token)
        {
            string payload = "";

            string header = "";
            string profile = "";
            string signature = "";

            string headerDecoded = "";
            string profileDecoded = "";
            string signatureDecoded = "";

            try
            {
                string[] items = id_token.Split('.');
                if (items.Length == 3)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        string item = items[i];

                        if (item.Length > 0)
                        {
                            // Restores the base64 padding that the base64url form drops. A length
                            // with remainder 3 gets "=", remainder 2 gets "==" and remainder 1 is
                            // left alone. E.g. length 11 becomes 12 with "=", and the second test
                            // then fails because 14 is not a multiple of 4; length 10 becomes 12
                            // with "==".
                            if (item.Length % 4 != 0)
                            {
                                if ((item.Length + 1) % 4 == 0)
                                {
                                    item += "=";
                                }
                                if ((item.Length + 2) % 4 == 0)
                                {
                                    item += "==";
                                }
                            }
                            switch (i)
                            {
                                case 0:
                                    {
                                        header = item;
                                        break;
                                    }
                                case 1:
                                    {
                                        profile = item;
                                        break;
                                    }
                                case 2:
                                    {
                                        signature = item;
                                        break;
                                    }
                            }
                        }
                    }
                }

                // A segment that was empty is never assigned, so its variable stays empty and this
                // test rejects the token.
                if ((!string.IsNullOrEmpty(header)) && (!string.IsNullOrEmpty(profile)) && (!string.IsNullOrEmpty(signature)))
                {
                    // The header and signature decodes have no inner try, so an exception from
                    // either ends the method with an empty result; only the claims decode has its
                    // own catch.
                    headerDecoded = base64decode.decode(header);
                    try
                    {
                        profileDecoded = base64decode.decode(profile);
                    }
                    catch (Exception)
                    {; }
                    signatureDecoded = base64decode.decode(signature);

                    string result = "";
                    // base64url uses - and _ where standard base64 uses + and /, so a claims
                    // segment containing either is mapped back and decoded again, and the result
                    // of the earlier decode is thrown away.
                    if (profile.Contains("_") || profile.Contains("-"))
                    {
                        profileDecoded = ""; //erase the decodedprofile.

                        // A one-element array, so the loop runs once; the first loop already
                        // padded the item to a multiple of four and the replacements keep its
                        // length, so the padding steps here add nothing.
                        string[] itemsProfile = { profile.Replace('-', '+').Replace('_', '/') };
                        if (itemsProfile.Length > 0)
                        {
                            foreach (string itemProfile in itemsProfile)
                            {
                                string item = itemProfile;
                                if (item.Length % 4 != 0)
                                {
                                    if ((item.Length + 1) % 4 == 0)
                                    {
                                        item += "=";
                                    }
                                    if ((item.Length + 2) % 4 == 0)
                                    {
                                        item += "==";
                                    }
                                }
                                result = base64decode.decode(item);
                                // A result that is empty or equals the literal "NONE" is not
                                // appended, which leaves profileDecoded empty and makes the method
                                // return an empty string.
                                if ((!string.IsNullOrEmpty(result)) && (!result.Equals("NONE")))
                                {
                                    profileDecoded += result;
                                }
                            }
                        }
                    }

                    if ((!string.IsNullOrEmpty(headerDecoded)) && (!string.IsNullOrEmpty(profileDecoded)) && (!string.IsNullOrEmpty(signatureDecoded)))
                    {
                        payload += profileDecoded;
                    }
                }
            }
            catch (Exception)
            {
                ;
            }
            return payload;
        }
        /// <summary>
        /// Accepts a sign-in result only when all three arguments are non-empty and the "email"
        /// claim in the decoded ID token equals email, ignoring case. The access token is checked
        /// only for being non-empty.
        /// </summary>
        public static bool IsTokenValid(string id_token, string token, string email)
        {
            bool valid = false;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            if (string.IsNullOrEmpty(id_token))
            {
                return false;
            }

            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            string resp_email = "";

            string payload = DecodeIdToken(id_token);
            decodedtoken = payload;

            double current_timestamp = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    // JObject.Parse throws on malformed JSON or a payload that is not an object;
                    // the outer catch then leaves valid false.
                    JObject jResponse = JObject.Parse(payload);

                    if (jResponse.HasValues)
                    {
                        try
                        {
                            // GetValue returns null for a missing claim, so reading Value then
                            // throws and the catch leaves resp_email empty.
                            JValue jreply_email = jResponse.GetValue("email") as JValue;
                            if (jreply_email.Value!=null && jreply_email.Type == JTokenType.String)
                            {
                                resp_email = jreply_email.Value.ToString().Trim();
                            }
                        }
                        catch (Exception)
                        {
                            resp_email = "";
                        }
                    }
                }
                // The comparison ignores case, so a claim "ABC" matches an email argument "abc".
                if ((!string.IsNullOrEmpty(resp_email)) && (resp_email.ToLower().Equals(email, StringComparison.OrdinalIgnoreCase)))
                {
                    valid = true;
                }
            }
            catch (Exception)
            {
                ;
            }

            return valid;
        }
        /// <summary>
        /// Exchanges refreshToken for a new access token with a form-encoded POST that uses the
        /// refresh_token grant and the configured client id and secret. Returns the access token
        /// text, or an empty string when the request fails or the response has no quoted
        /// access_token value. Any new refresh token in the response is not read, so callers keep
        /// storing the old one.
        /// </summary>
        public static string updateToken(string refreshToken)
        {

            string sToken = "";
            string resp = "";
            try
            {
                // https://api.login.yahoo.com/oauth2/get_token
                // client_id: your app ID
                // client_secret: your app secret
                // redirect_uri: set to
                // oob
                // refresh_token: refresh token issued when you made the initial request for authorization
                // grant_type=refresh_token
                string postURL = "https://api.login.yahoo.com/oauth2/get_token";

                WebRequest request = WebRequest.Create(postURL);
                request.Method = "POST";
                string postData = "client_id=" + y_client_id + "&";
                postData += "client_secret=" + y_client_secret + "&";
                postData += "redirect_uri=oob&";
                postData += "refresh_token=" + refreshToken + "&";
                postData += "grant_type=refresh_token";
                byte[] byteData = Encoding.UTF8.GetBytes(postData);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = byteData.Length;

                // ContentLength was set from the UTF-8 byte count, and it must match the bytes
                // written to the request stream.
                Stream postStream = request.GetRequestStream();
                postStream.Write(byteData, 0, byteData.Length);
                postStream.Close();

                WebResponse response = request.GetResponse();
                postStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(postStream);
                resp = reader.ReadToEnd();

                int iStart = -1;
                int iStop = -1;

                // The response is scanned as text, not parsed as JSON: adding 14 puts iStart on
                // the colon, the next quote opens the value and the quote after it closes it. For
                // {"access_token":"abc",...} the key starts at 1, the colon is at 15 and the value
                // quote at 16, so iStart becomes 17, iStop 20 and the result is "abc".
                iStart = resp.IndexOf("\"access_token\":", StringComparison.OrdinalIgnoreCase);
                if (iStart != -1)
                {
                    iStart += 14;
                    if (iStart <= resp.Length)
                    {
                        iStart = resp.IndexOf("\"", iStart);
                        if (iStart != -1)
                        {
                            iStart++;
                            iStop = resp.IndexOf("\"", iStart);
                            if (iStop != -1 && iStop > iStart)
                            {
                                sToken = resp.Substring(iStart, iStop - iStart);
                            }
                        }
                    }
                }

                reader.Close();
                response.Close();
                postStream.Close();
            }
            catch (Exception)
            {
                // A network error, an HTTP error status (GetResponse throws WebException) or any
                // parse exception gives an empty string, which GetUIOAuth2 treats as a failed
                // refresh before it falls back to the interactive sign-in.
                sToken = "";
            }

            return sToken;

        }

        /// <summary>
        /// Runs on the sign-in thread that GetUIOAuth2 starts. param is "email|account name" split
        /// at the first '|'; with no separator or an empty email the thread ends without a dialog
        /// and without setting loginTimeout. It localizes the dialog, shows the form modally and
        /// stores the tokens only if the ID token's email matches.
        /// </summary>
        private static void ThreadProc(Object param)
        {
            try
            {
                String title = null;
                String hint1 = null;
                String OKstring = null;
                string userEmail = "";
                string accountName = "";

                string paramval = (string)param;

                int iSplitter = -1;

                iSplitter = paramval.IndexOf("|");
                if (iSplitter >= 0 && iSplitter < paramval.Length)
                {
                    userEmail = paramval.Substring(0, iSplitter);
                    // Everything after the first '|' is the account name, so the name may itself
                    // contain '|'.
                    accountName = paramval.Substring(iSplitter + 1, paramval.Length - iSplitter - 1);
                }
                else
                {
                    return;
                }

                accountName = "Acct-234234234";

                if (accountName.Length > 0 && accountName.ToLower().StartsWith("acct-"))
                {
                    accountName = userEmail;
                }

                if (userEmail == "")
                {
                    return;
                }

                // If loadLanguage fails the form keeps its designer texts; otherwise the title's
                // [$AccountName] placeholder is replaced with the normalized account name in
                // quotes.
                if (Languages.loadLanguage())
                {
                    title = Languages.FindLanguageString("Language/MWPWebYOAUTH/Label1/@Text");
                    hint1 = Languages.FindLanguageString("Language/MWPWebYOAUTH/Label2/@Text");
                    if (title != null)
                    {
                        title = title.Replace("[$AccountName]", "\"" + Languages.NormalizeAccountName(accountName) + "\"");
                    }
                    OKstring = Languages.FindLanguageString("Language/MWPWebYOAUTH/btnOK/@Text");
                }
                MWPWebYOAUTH signInForm = new MWPWebYOAUTH();

                if (signInForm != null)
                {
                    signInForm.Text = userEmail;
                }
                if (signInForm != null)
                {
                    signInForm.email = userEmail;
                }
                if (signInForm != null)
                {
                    signInForm.doLogout();
                }
                if (signInForm != null)
                {
                    if (title != null)
                    {
                        signInForm.label1.Text = title;
                    }
                    if (hint1 != null)
                    {
                        signInForm.label2.Text = hint1;
                    }
                    if (OKstring != null)
                    {
                        signInForm.BtnOK.Text = OKstring;
                    }
                }

                if (signInForm != null)
                {
                    // ShowDialog blocks this thread until the form closes; the form needs the STA
                    // apartment that GetUIOAuth2 sets on this thread.
                    signInForm.ShowDialog();
                }
                if (signInForm != null)
                {
                    // A close by the timer or an empty access token counts as a timeout, and the
                    // flag makes GetUIOAuth2 return its login-timeout message instead of reading
                    // the cache.
                    if (signInForm.closedOnTimer || signInForm.AccessToken == "")
                    {
                        signInForm.Dispose();
                        loginTimeout = true;
                        return;
                    }

                    // The expiry is set to 30 minutes from now in Unix seconds rather than taken
                    // from the token response; e.g. a current time of 1000 gives 2800.
                    TimeSpan span = (DateTime.UtcNow.AddMinutes(30) - new DateTime(1970, 1, 1));
                    int epoch_count = (int)span.TotalSeconds;

                    if (IsTokenValid(signInForm.ID_Token, signInForm.AccessToken, signInForm.email))
                    {
                        // Writes the four-line block that the getLocal* readers parse; in this
                        // class only this call writes an id_token line.
                        setLocalToken(userEmail, "access_token:" + signInForm.AccessToken + "\r\nrefresh_token:" + signInForm.RefreshToken + "\r\nid_token:" + signInForm.ID_Token + "\r\nexpires:" + epoch_count + "\r\n");
                    }
                    else
                    {
                        // On a mismatch nothing is written, so the file keeps any earlier tokens.
                        System.Windows.Forms.MessageBox.Show("Token does not match the email address or received token is not valid. Select the correct account (\"" + userEmail + "\")");
                    }
                }
            }
            catch (Exception)
            {
                ;
            }
        }
        /// <summary>
        /// Starts t with the same "email|account name" argument that ThreadProc splits.
        /// </summary>
        private static void DoOauthTask(System.Threading.Thread t, string userEmail, string accountName)
        {
            t.Start(userEmail + "|" + accountName);
        }
        private static void LogLine(string str)
        {
        }
        /// <summary>
        /// Returns base64 XOAUTH2 credentials for userEmail, or a message that starts with "OAUTH2
        /// Problem" when the ping fails, the sign-in times out, no token is on file afterwards or
        /// an exception occurs. It tries the cached token first, then a refresh, then the dialog.
        /// Callers must tell credentials from errors by that prefix.
        /// </summary>
        public static string GetUIOAuth2(string accountName, string userEmail)
        {
            string token = "";
            try
            {
                Ping ping = new Ping();
                // Ping.Send can throw, for example when the host cannot be resolved, and the catch
                // maps that to the same message as an unsuccessful reply.
                PingReply reply = ping.Send("yahoo.com");
                if (reply.Status != IPStatus.Success)
                {
                    return "OAUTH2 Problem: connenction failed";
                }
            }
            catch (Exception)
            {
                return "OAUTH2 Problem: connenction failed";
            }

            try
            {

                string local_token = getLocalToken(userEmail);
                string local_refresh = getLocalRefreshToken(userEmail);
                string cache_expires = getLocalExpires(userEmail);
                // get the current time, in sec as an int.
                LogLine("local2: " + local_token);
                LogLine("refresh2: " + local_refresh);
                LogLine("expires2: " + cache_expires);

                TimeSpan span = DateTime.UtcNow - new DateTime(1970, 1, 1);
                int current_epoch = (int)span.TotalSeconds;
                int current_epoch2 = current_epoch;
                int epoch_count = 0;
                if (cache_expires != "")
                {
                    // Convert.ToInt32 throws on a non-numeric or out-of-range value, and the outer
                    // catch turns that into an "OAUTH2 Problem123" message. With no expires line,
                    // epoch_count stays 0, so any cached token counts as expired.
                    epoch_count = Convert.ToInt32(cache_expires);
                }

                // if the cached token is not empty
                if (local_token.Length != 0)
                {
                    // if the cached token has not expired yet
                    if (current_epoch2 <= epoch_count)
                    {
                        // Reached while now is at or before the stored expiry; the test is
                        // inclusive, so with expires 2800 a time of 2800 still reuses the token
                        // and 2801 triggers a refresh.
                        LogLine("1");
                        LogLine(MakeOAuthCredentials(userEmail, local_token));
                        return MakeOAuthCredentials(userEmail, local_token);
                    }
                    else // get new token via update.
                    {
                        LogLine("2");
                        // An empty refresh token is still posted; an empty result skips this block
                        // and leads to the interactive sign-in.
                        local_token = updateToken(local_refresh);
                        // if the token was able to be gotten from the refresh token
                        if (local_token.Length != 0)
                        {
                            LogLine("3");
                            // The new block keeps the old refresh token, sets a new 30-minute
                            // expiry and leaves out the id_token line, which no reader in this
                            // class parses.
                            setLocalToken(userEmail, "access_token:" + local_token + "\r\nrefresh_token:" + local_refresh + "\r\nexpires:" + (current_epoch2 + 1800) + "\r\n");
                            LogLine("4");
                            return MakeOAuthCredentials(userEmail, local_token);
                        }
                    }
                }

                loginTimeout = false;
                System.Threading.Thread thread;
                thread = new System.Threading.Thread(ThreadProc);
                // Forms need a single-threaded apartment, so the dialog gets its own STA thread;
                // Join blocks the caller until ThreadProc returns, so loginTimeout and the token
                // file are settled before they are read.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start(userEmail + "|" + accountName);
                thread.Join();
                if (thread.IsAlive)
                {
                    thread.Abort();
                }
                if (loginTimeout)
                {
                    return "OAUTH2 Problem: login timeout";
                }

                // get local token after retrieving new one.
                local_token = getLocalToken(userEmail);
                // if the cached token is not empty
                if (local_token.Length != 0)
                {
                    // This uses whatever the file holds: the tokens ThreadProc just saved, or an
                    // earlier cached token when the dialog's token failed the email check or
                    // ThreadProc returned early.
                    return MakeOAuthCredentials(userEmail, local_token);
                }
                else
                {
                    // Reached when no access token is on file after the dialog, e.g. a first
                    // sign-in whose token failed the email check.
                    token = "OAUTH2 Problem: invalid token";
                }
            }
            catch (Exception ex)
            {
                token = "OAUTH2 Problem123: " + ex.Message;
                LogLine("GetUIOAuth2: " + token);
            }

            return token;
        }
        /// <summary>
        /// Runs the same ping check, then returns the cached access token as stored, with no expiry
        /// check, refresh or dialog; the result is empty when nothing is cached, because
        /// getLocalToken already absorbs read errors.
        /// </summary>
        public static string GetUIToken(string accountName, string userEmail)
        {
            string token = "";
            try
            {
                Ping ping = new Ping();
                PingReply reply = ping.Send("yahoo.com");
                if (reply.Status != IPStatus.Success)
                {
                    return "OAUTH2 Problem: connenction failed";
                }
            }
            catch (Exception)
            {
                return "OAUTH2 Problem: connenction failed";
            }

            try
            {
                string local_token = getLocalToken(userEmail);
                string local_refresh = getLocalRefreshToken(userEmail);
                string cache_expires = getLocalExpires(userEmail);

                return local_token;
            }
            catch (Exception ex)
            {
                token = "OAUTH2 Problem: " + ex.Message;
                LogLine("GetUIToken: " + token);
            }

            return token;
        }

        /// <summary>
        /// Whole seconds from the Unix epoch to time, as a string; the cast truncates toward zero,
        /// so 90.7 seconds gives "90". time's Kind is not taken into account, so callers should
        /// pass a UTC value.
        /// </summary>
        public string TimeToEpoch(DateTime time)
        {
            string sEpoch = "";
            int epoch = (int)(time - new DateTime(1970, 1, 1)).TotalSeconds;
            sEpoch = epoch.ToString();
            return sEpoch;
        }
        /// <summary>
        /// Same calculation as TimeToEpoch, returning the truncated seconds as an int.
        /// </summary>
        public int TimeToEpochInt(DateTime time)
        {
            int iEpoch = 0;
            TimeSpan span = time - new DateTime(1970, 1, 1);
            int epoch = (int)span.TotalSeconds;
            iEpoch = epoch;
            return iEpoch;
        }

        /// <summary>
        /// Builds the SASL XOAUTH2 initial response from UTF-8 bytes and returns it base64-encoded;
        /// for login "u" and token "t" the raw bytes are "user=u", 0x01, "auth=Bearer t", 0x01,
        /// 0x01.
        /// </summary>
        private static string MakeOAuthCredentials(string login, string token, string vendor = null)
        {
            var user = Encoding.UTF8.GetBytes($"user={login}");
            var authbytes = Encoding.UTF8.GetBytes("auth=Bearer ");
            var tokenbytes = Encoding.UTF8.GetBytes(token);

            using (var ms = new MemoryStream())
            {
                // XOAUTH2 <base64 of:...> 
                // user={email_address}^Aauth=Bearer {token}^A^A <- beware of the double ^A at the end!

                ms.Write(user, 0, user.Length);
                // This 0x01 byte separates the user field from the auth field.
                ms.WriteByte(1);

                ms.Write(authbytes, 0, authbytes.Length);
                ms.Write(tokenbytes, 0, tokenbytes.Length);

                ms.WriteByte(1);
                ms.WriteByte(1);

                // ToArray copies all bytes written so far, no matter where the stream's position
                // is.
                return Convert.ToBase64String(ms.ToArray());
            }
        }



    }


}
