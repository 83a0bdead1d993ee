using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MWPHeaderParser
{
    /// <summary>
    /// Yahoo sign-in for a mail account, with the "oob" redirect that yahoooauth2.updateToken also
    /// names. The code, taken from the redirect or from the page the dialog is on when BtnOK is
    /// pressed, is traded for AccessToken, RefreshToken and ID_Token. The dialog closes by itself
    /// after five minutes with closedOnTimer set.
    /// </summary>
    class MWPWebYOAUTH : WebSignInForm
    {
        // The same placeholders as y_client_id and y_client_secret in yahoooauth2: set both places.
        private const string client_id = "YOUR_YAHOO_CLIENT_ID";
        private const string client_secret = "YOUR_YAHOO_CLIENT_SECRET";

        public string email = "";
        public string AccessToken = "";
        public string RefreshToken = "";
        public string ID_Token = "";
        public bool closedOnTimer = false;
        public Label label1;
        public Label label2;
        public Button BtnOK;
        private Timer loginTimer;

        public MWPWebYOAUTH()
        {
            BtnOK = new Button();
            BtnOK.Dock = DockStyle.Bottom;
            BtnOK.Height = 32;
            BtnOK.Text = "OK";
            BtnOK.Click += new EventHandler(BtnOK_Click);
            Controls.Add(BtnOK);
            label2 = AddLabel("Sign in below, allow access, then press OK.");
            label1 = AddLabel("Yahoo requires your authorization to add this email account.");
            loginTimer = new Timer();
            loginTimer.Interval = 5 * 60 * 1000;
            loginTimer.Tick += new EventHandler(loginTimer_Tick);
            Shown += new EventHandler(MWPWebYOAUTH_Shown);
        }

        public void doLogout()
        {
            logoutUrl = "https://login.yahoo.com/account/logout";
        }

        protected override string SignInUrl()
        {
            return "https://api.login.yahoo.com/oauth2/request_auth?response_type=code&redirect_uri=oob&scope=openid"
                + "&client_id=" + client_id
                + "&login_hint=" + Uri.EscapeDataString(email);
        }

        protected override bool TakeRedirect(string address)
        {
            string code = FindParameter(address, "code");
            if (code == "") return false;
            try
            {
                JObject reply = RequestTokens("https://api.login.yahoo.com/oauth2/get_token",
                    "code=" + Uri.EscapeDataString(code) + "&client_id=" + client_id + "&client_secret=" + client_secret
                    + "&redirect_uri=oob&grant_type=authorization_code");
                AccessToken = (string)reply["access_token"] ?? "";
                RefreshToken = (string)reply["refresh_token"] ?? "";
                ID_Token = (string)reply["id_token"] ?? "";
            }
            catch (Exception)
            {
                AccessToken = "";
            }
            return true;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (AccessToken == "" && browser.Url != null) TakeRedirect(browser.Url.ToString());
            Close();
        }

        private void MWPWebYOAUTH_Shown(object sender, EventArgs e)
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
