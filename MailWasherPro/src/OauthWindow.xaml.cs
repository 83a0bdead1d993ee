/*
 * Runs the OAuth sign-in for Gmail, Outlook (personal and organisational), Yahoo and AOL accounts,
 * and for contacts imports. A caller sets AuthenticationClient, Email and the Import flags, then
 * either loads a cached token through a Load method or starts a sign-in with InitBrowser or a
 * do...Login method. AuthorizationUrl builds the request and stores a fresh state in a field that
 * later steps read back; for Yahoo and AOL it also stores a PKCE verifier. In the embedded
 * browser, WebView_NavigationStarting stops the redirect, checks the state and passes the code to
 * CompleteSignIn, which fills AccessToken and the contact lists and then closes the window. The
 * provider objects live as long as the window, so the token request reuses the instance that built
 * the URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using MailWasherPro.SettingsControls.Accounts.OAuth;
using Microsoft.Web.WebView2.Core;

namespace MailWasherPro
{
    /// <summary>
    /// Sign-in window for the mail providers that use OAuth. It shows the provider's sign-in page,
    /// catches the redirect that carries the authorisation code and hands the code to the OAuth
    /// class of the provider, which exchanges and caches the tokens. It also signs in for a
    /// contacts import. Without the WebView2 runtime the page opens in the default browser
    /// (DefaultBrowserAuth), and the window only tells the user to finish there.
    /// </summary>
    public partial class OauthWindow : Window
    {
        /// <summary>
        /// Selects the provider in AuthorizationUrl, WebView_NavigationStarting and CompleteSignIn.
        /// acYahoo and acAOL fall to the default branches there, and acOutlook and acOutlookOrg
        /// differ only in the Microsoft tenant.
        /// </summary>
        public enum AuthenticationClientType
        {
            acGmail,
            acOutlook,
            acOutlookOrg,
            acYahoo,
            acAOL
        }

        private const string LanguageXMLSection = "Language/OauthWindow";

        // Must equal the redirect addresses the OAuth classes send with the code exchange.
        private const string WebRedirectUri = "https://fenrorex.com/";
        /// <summary>
        /// Microsoft sign-ins redirect here instead of to WebRedirectUri.
        /// WebView_NavigationStarting picks between the two by AuthenticationClient, so a provider
        /// sent to the other address is not caught.
        /// </summary>
        private const string MicrosoftRedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

        /// <summary>
        /// These are made lazily by Google(), Outlook() and Yahoo(). The same object builds the
        /// sign-in URL and exchanges the code, which matters for Yahoo and AOL because the PKCE
        /// verifier is stored on it.
        /// </summary>
        private OAuth_Google google;
        private OAuth_OutlookOrganizations outlook;
        private OAuth_Yahoo yahoo;
        /// <summary>
        /// Set by every AuthorizationUrl call and compared with the state that returns on the
        /// redirect. A second call replaces it, so only a page from the latest URL can complete.
        /// </summary>
        private string state;
        /// <summary>
        /// True once a default-browser page has been opened, so Window_Loaded does not open a
        /// second one.
        /// </summary>
        private bool browserOpened;

        public OauthWindow()
        {
            InitializeComponent();
            if (App.IsHighContrastDark)
            {
                // In the dark high-contrast theme the window drops its own resource entries, so
                // none of them apply.
                this.Resources.Clear();
            }
            // These start empty rather than null, so callers can read them even when sign-in fails
            // or is never finished.
            Email = "";
            AccessToken = "";
            GoogleContacts = new List<string>();
            OutlookContacts = new List<string>();
            YahooContacts = new List<string>();
            BindToLanguageFile();
        }

        #region Properties

        public AuthenticationClientType AuthenticationClient { get; set; }
        public string Email { get; set; }
        public string AccessToken { get; set; }
        public bool DefaultBrowserAuth { get; private set; }
        public bool LocalTokenLoaded { get; private set; }
        public bool ImportGoogleContacts { get; set; }
        public bool ImportOutlookContacts { get; set; }
        public bool ImportYahooContacts { get; set; }
        public List<string> GoogleContacts { get; private set; }
        public List<string> OutlookContacts { get; private set; }
        public List<string> YahooContacts { get; private set; }

        #endregion

        private void BindToLanguageFile()
        {
            // The title is shown in upper case; the message is the text used in default-browser
            // mode.
            LblTitle.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Text");
            TxtBlkMessage.Text = App.FindLanguageString(LanguageXMLSection, "DefaultBrowserMessage");
        }

        #region Tokens

        // The provider classes are made on first use, each for the address set in Email.

        private OAuth_Google Google()
        {
            if (google == null)
            {
                google = new OAuth_Google();
            }
            // Email and the import flag are copied on every call, so changes made after the first
            // call still reach the provider object.
            google.Email = Email;
            google.ImportContacts = ImportGoogleContacts;
            return google;
        }

        private OAuth_OutlookOrganizations Outlook()
        {
            if (outlook == null)
            {
                outlook = new OAuth_OutlookOrganizations();
            }
            // As in Google(), the settings are refreshed on each call.
            outlook.Email = Email;
            outlook.ImportContacts = ImportOutlookContacts;
            return outlook;
        }

        private OAuth_Yahoo Yahoo()
        {
            if (yahoo == null)
            {
                yahoo = new OAuth_Yahoo();
            }
            // As in Google(), the settings are refreshed on each call; AOL uses this same object.
            yahoo.Email = Email;
            yahoo.ImportContacts = ImportYahooContacts;
            return yahoo;
        }

        /// <summary>
        /// Each Load method reads the token cached for Email, renewing it when it is about to
        /// expire. AccessToken stays empty when there is none.
        /// </summary>
        public void LoadGoogleToken()
        {
            OAuth_Google client = Google();
            client.LoadToken();
            // LocalTokenLoaded and AccessToken are copied from the provider after LoadToken, which
            // overwrites whatever an earlier load or sign-in left.
            LocalTokenLoaded = client.LocalTokenLoaded;
            AccessToken = client.AccessToken;
        }

        public void LoadOutlookToken()
        {
            LoadMicrosoftToken();
        }

        public void LoadOutlookOrgToken()
        {
            LoadMicrosoftToken();
        }

        /// <summary>
        /// Both Outlook kinds load through the organisations provider object for Email.
        /// </summary>
        private void LoadMicrosoftToken()
        {
            OAuth_OutlookOrganizations client = Outlook();
            client.LoadToken();
            LocalTokenLoaded = client.LocalTokenLoaded;
            AccessToken = client.AccessToken;
        }

        public void LoadYahooToken()
        {
            OAuth_Yahoo client = Yahoo();
            client.LoadToken();
            LocalTokenLoaded = client.LocalTokenLoaded;
            AccessToken = client.AccessToken;
        }

        public void LoadAOLToken()
        {
            // AOL loads through the same provider object as Yahoo.
            LoadYahooToken();
        }

        #endregion

        #region Sign-in

        /// <summary>
        /// Starts the embedded browser on the sign-in page of AuthenticationClient, or sets
        /// DefaultBrowserAuth when the WebView2 runtime is missing.
        /// </summary>
        public void InitBrowser()
        {
            try
            {
                // When no WebView2 runtime is installed, GetAvailableBrowserVersionString returns
                // an empty or null version, or it throws. Either case falls back to the default
                // browser.
                DefaultBrowserAuth = string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception)
            {
                DefaultBrowserAuth = true;
            }

            if (DefaultBrowserAuth)
            {
                // The message replaces the web view. Window_Loaded then opens the page in the
                // default browser, unless a do...Login call already did.
                webView.Visibility = Visibility.Collapsed;
                TxtBlkMessage.Visibility = Visibility.Visible;
                return;
            }
            // The URL is built here, so the state (and, for Yahoo and AOL, the PKCE verifier) is
            // set before any redirect can arrive.
            StartBrowser(AuthorizationUrl());
        }

        private async void StartBrowser(string url)
        {
            try
            {
                // One WebView2 environment is shared through App and made on first use. Its user
                // data is kept in a webview2 folder under the cache folder of the app data
                // directory.
                if (App.WebView2Env == null)
                {
                    string webview2path = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "webview2" + Path.DirectorySeparatorChar;
                    App.WebView2Env = await CoreWebView2Environment.CreateAsync(null, webview2path);
                }
                // CoreWebView2 exists only after this await. The handler is therefore attached
                // here and before Navigate, since otherwise the redirect could pass unseen.
                await webView.EnsureCoreWebView2Async(App.WebView2Env);
                webView.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
                webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                // StartBrowser is async void, so errors are logged here instead of reaching the
                // caller, and the window stays open.
                App.LogOAuthInfo("OauthWindow browser: " + ex.Message);
            }
        }

        // Each do...Login opens the provider's sign-in page in the default browser.

        public void doOutlookLogin()
        {
            OpenInDefaultBrowser(AuthenticationClientType.acOutlook);
        }

        public void doOutlookOrgLogin()
        {
            OpenInDefaultBrowser(AuthenticationClientType.acOutlookOrg);
        }

        public void doYahooLogin()
        {
            OpenInDefaultBrowser(AuthenticationClientType.acYahoo);
        }

        public void doAOLLogin()
        {
            OpenInDefaultBrowser(AuthenticationClientType.acAOL);
        }

        private void OpenInDefaultBrowser(AuthenticationClientType client)
        {
            // AuthenticationClient is set before AuthorizationUrl reads it. The redirect from the
            // default browser never reaches WebView_NavigationStarting, so this window exchanges
            // no code for it.
            AuthenticationClient = client;
            browserOpened = true;
            App.OpenWebLink(AuthorizationUrl());
        }

        /// <summary>
        /// The provider's authorisation request. The scopes match the ones each OAuth class asks
        /// for when it exchanges the code.
        /// </summary>
        private string AuthorizationUrl()
        {
            // A fresh random state is made for each request; WebView_NavigationStarting rejects a
            // redirect whose state differs.
            state = OAuth_Google.GoogleRandomDataBase64url(16);
            string hint = string.IsNullOrEmpty(Email) ? "" : "&login_hint=" + Uri.EscapeDataString(Email);

            switch (AuthenticationClient)
            {
                case AuthenticationClientType.acGmail:
                    // A contacts import replaces the mail and email scopes with the read-only
                    // contacts scope alone.
                    string googleScope = ImportGoogleContacts ? "https://www.googleapis.com/auth/contacts.readonly" : "https://mail.google.com/ email";
                    // With access_type=offline, Google is asked for a refresh token, and
                    // prompt=consent shows the consent screen each time so that one is returned.
                    return "https://accounts.google.com/o/oauth2/v2/auth?response_type=code&access_type=offline&prompt=consent"
                        + "&client_id=" + Uri.EscapeDataString(Google().ClientId)
                        + "&redirect_uri=" + Uri.EscapeDataString(WebRedirectUri)
                        + "&scope=" + Uri.EscapeDataString(googleScope)
                        + "&state=" + state + hint;

                case AuthenticationClientType.acOutlook:
                case AuthenticationClientType.acOutlookOrg:
                    string outlookScope = "openid profile offline_access https://outlook.office365.com/SMTP.Send "
                        + "https://outlook.office365.com/IMAP.AccessAsUser.All "
                        + "https://outlook.office365.com/POP.AccessAsUser.All "
                        + "https://outlook.office365.com/Contacts.Read";
                    if (ImportOutlookContacts)
                    {
                        // For a contacts import the whole scope list is replaced, so the mail
                        // scopes are not requested.
                        outlookScope = "openid profile Contacts.Read offline_access";
                    }
                    // acOutlook signs in against the consumers tenant and acOutlookOrg against
                    // organizations; both send the client id of the organisations provider.
                    string tenant = AuthenticationClient == AuthenticationClientType.acOutlook ? "consumers" : "organizations";
                    return "https://login.microsoftonline.com/" + tenant + "/oauth2/v2.0/authorize?response_type=code"
                        + "&client_id=" + Uri.EscapeDataString(Outlook().ClientId)
                        + "&redirect_uri=" + Uri.EscapeDataString(MicrosoftRedirectUri)
                        + "&scope=" + Uri.EscapeDataString(outlookScope)
                        + "&state=" + state + hint;

                default:
                    // Yahoo and AOL share one sign-in service; the code is exchanged with PKCE.
                    OAuth_Yahoo client = Yahoo();
                    // A new verifier is stored on the shared Yahoo object for each URL, so the
                    // code exchange must run on that object after the latest AuthorizationUrl
                    // call.
                    client.CurrentCodeVerifier = OAuth_Google.GoogleRandomDataBase64url(32);
                    string challenge;
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        // This is the S256 challenge: the SHA-256 of the verifier's ASCII bytes,
                        // base64url-encoded without padding, as code_challenge_method declares
                        // below.
                        challenge = OAuth_Google.GoogleBASE64urlencodeNoPadding(sha256.ComputeHash(Encoding.ASCII.GetBytes(client.CurrentCodeVerifier)));
                    }
                    // acAOL uses the AOL host; acYahoo, and any other value reaching this branch,
                    // uses the Yahoo host.
                    string host = AuthenticationClient == AuthenticationClientType.acAOL ? "api.login.aol.com" : "api.login.yahoo.com";
                    return "https://" + host + "/oauth2/request_auth?response_type=code"
                        + "&client_id=" + Uri.EscapeDataString(client.ClientId)
                        + "&redirect_uri=" + Uri.EscapeDataString(WebRedirectUri)
                        + "&scope=" + Uri.EscapeDataString(ImportYahooContacts ? "sdct-r" : "mail-w openid")
                        + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                        + "&state=" + state + hint;
            }
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Microsoft sign-ins redirect to the native-client address and the others to
            // WebRedirectUri.
            string redirect = (AuthenticationClient == AuthenticationClientType.acOutlook || AuthenticationClient == AuthenticationClientType.acOutlookOrg)
                ? MicrosoftRedirectUri : WebRedirectUri;
            // Navigations within the provider's own pages pass through; the prefix is matched
            // ignoring case.
            if (!e.Uri.StartsWith(redirect, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Cancelling keeps the browser from loading the redirect address; the code is read
            // from the URL alone.
            e.Cancel = true;

            Dictionary<string, string> query = ParseQuery(e.Uri);
            string code;
            string returnedState;
            // A missing state leaves returnedState null, which never equals the stored state, so
            // such a redirect is rejected too.
            query.TryGetValue("state", out returnedState);
            if (!query.TryGetValue("code", out code) || returnedState != state)
            {
                string error;
                // The provider's error value is logged if there is one; when absent it is null and
                // shows as empty.
                query.TryGetValue("error", out error);
                App.LogOAuthInfo("OauthWindow: sign-in ended without a code (" + error + ")");
                Close();
                return;
            }
            CompleteSignIn(code);
        }

        private static Dictionary<string, string> ParseQuery(string uri)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            int start = uri.IndexOf('?');
            if (start == -1)
            {
                return query;
            }
            // Everything after the first '?' is split on '&' and '#', so a fragment piece
            // containing '=' is read as a pair too. For example, "...?code=a%2Fb&state=x+y" gives
            // code "a/b" and state "x y".
            foreach (string pair in uri.Substring(start + 1).Split('&', '#'))
            {
                int eq = pair.IndexOf('=');
                // Pieces without '=' or with an empty name are skipped, and a repeated name keeps
                // its last value.
                if (eq > 0)
                {
                    // '+' becomes a space before unescaping, so an encoded "%2B" still comes out
                    // as '+'.
                    query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return query;
        }

        /// <summary>
        /// Exchanges the code for tokens, fetches the contacts when asked, and closes the window.
        /// </summary>
        private async void CompleteSignIn(string code)
        {
            // The web view is hidden at once, so no further page shows while the tokens are
            // requested.
            webView.Visibility = Visibility.Collapsed;
            Cursor = Cursors.Wait;
            try
            {
                switch (AuthenticationClient)
                {
                    case AuthenticationClientType.acGmail:
                        OAuth_Google googleClient = Google();
                        googleClient.Code = code;
                        await googleClient.RequestAccessTokenTask();
                        // Contacts are fetched only when an access token came back.
                        if (ImportGoogleContacts && !string.IsNullOrEmpty(googleClient.AccessToken))
                        {
                            await googleClient.RequestContactsTask();
                            GoogleContacts = googleClient.Contacts;
                        }
                        AccessToken = googleClient.AccessToken;
                        break;

                    case AuthenticationClientType.acOutlook:
                    case AuthenticationClientType.acOutlookOrg:
                        OAuth_OutlookOrganizations outlookClient = Outlook();
                        outlookClient.Code = code;
                        // Unlike the other providers, the Microsoft exchange is also given the
                        // state.
                        await outlookClient.RequestAccessTokenTask(state);
                        if (ImportOutlookContacts && !string.IsNullOrEmpty(outlookClient.AccessToken))
                        {
                            await outlookClient.RequestContactsTask();
                            OutlookContacts = outlookClient.Contacts;
                        }
                        AccessToken = outlookClient.AccessToken;
                        break;

                    default:
                        OAuth_Yahoo yahooClient = Yahoo();
                        yahooClient.Code = code;
                        await yahooClient.RequestAccessTokenTask();
                        // Yahoo and AOL take Contacts from the provider after every exchange,
                        // whatever the import flag.
                        YahooContacts = yahooClient.Contacts;
                        AccessToken = yahooClient.AccessToken;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the window still closes. AccessToken then keeps its
                // earlier value, which is empty in a fresh window.
                App.LogOAuthInfo("OauthWindow sign-in: " + ex.Message);
            }
            Cursor = null;
            Close();
        }

        #endregion

        #region Window

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The caption and border follow the main window's colours when it exists; otherwise
            // the XAML defaults stay.
            if (App.MWPMainWindow != null)
            {
                borderCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
                if (App.MWPMainWindow.InterUIUsed)
                {
                    LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }
            // Callers open the default browser themselves for every provider but Google.
            if (DefaultBrowserAuth && !browserOpened)
            {
                OpenInDefaultBrowser(AuthenticationClient);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // This releases the web view of this window; the shared environment in App is kept for
            // the next window.
            webView.Dispose();
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the button is pressed, so the window moves with the
            // mouse from the element wired to this handler.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
