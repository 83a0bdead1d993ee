using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MWPHeaderParser
{
    /// <summary>
    /// Google sign-in for a mail account. doGet(email) opens Google's consent page for that
    /// address; the code in the redirect to redirect_uri is traded for AccessToken and
    /// RefreshToken. The dialog closes by itself after five minutes with closedOnTimer set.
    /// </summary>
    class MWPWebOAUTH : WebSignInForm
    {
        // The same placeholders googleoaut2.updateToken posts: set both places.
        private const string client_id = "YOUR_GOOGLE_CLIENT_ID";
        private const string client_secret = "YOUR_GOOGLE_CLIENT_SECRET";
        private const string redirect_uri = "http://localhost/";

        public string email = "";
        public string AccessToken = "";
        public string RefreshToken = "";
        public bool closedOnTimer = false;
        public Label label1;
        public Label label2;
        public Label label3;
        public Label label4;
        private string signInUrl = null;
        private Timer loginTimer;

        public MWPWebOAUTH()
        {
            label4 = AddLabel("");
            label3 = AddLabel("");
            label2 = AddLabel("Sign in below and allow access to your mail.");
            label1 = AddLabel("");
            loginTimer = new Timer();
            loginTimer.Interval = 5 * 60 * 1000;
            loginTimer.Tick += new EventHandler(loginTimer_Tick);
            Shown += new EventHandler(MWPWebOAUTH_Shown);
        }

        public void doLogout()
        {
            logoutUrl = "https://accounts.google.com/Logout";
        }

        public void doGet(string email)
        {
            signInUrl = "https://accounts.google.com/o/oauth2/auth?response_type=code&access_type=offline&prompt=consent"
                + "&client_id=" + client_id
                + "&redirect_uri=" + Uri.EscapeDataString(redirect_uri)
                + "&scope=" + Uri.EscapeDataString("https://mail.google.com/ email")
                + "&login_hint=" + Uri.EscapeDataString(email);
        }

        protected override string SignInUrl()
        {
            return signInUrl;
        }

        protected override bool TakeRedirect(string address)
        {
            if (!address.StartsWith(redirect_uri, StringComparison.OrdinalIgnoreCase)) return false;
            // A refused consent comes back with an error instead of a code and leaves AccessToken "".
            string code = FindParameter(address, "code");
            if (code != "")
            {
                try
                {
                    JObject reply = RequestTokens("https://www.googleapis.com/oauth2/v3/token",
                        "code=" + Uri.EscapeDataString(code) + "&client_id=" + client_id + "&client_secret=" + client_secret
                        + "&redirect_uri=" + Uri.EscapeDataString(redirect_uri) + "&grant_type=authorization_code");
                    AccessToken = (string)reply["access_token"] ?? "";
                    RefreshToken = (string)reply["refresh_token"] ?? "";
                }
                catch (Exception)
                {
                    AccessToken = "";
                }
            }
            return true;
        }

        private void MWPWebOAUTH_Shown(object sender, EventArgs e)
        {
            loginTimer.Start();
        }

        private void loginTimer_Tick(object sender, EventArgs e)
        {
            loginTimer.Stop();
            closedOnTimer = true;
            Close();
        }
    }
}
