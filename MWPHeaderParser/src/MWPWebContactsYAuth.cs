using System;
using System.Windows.Forms;

namespace MWPHeaderParser
{
    /// <summary>
    /// Yahoo sign-in for the contacts import: shows the caller's Url and keeps the authorization
    /// code from the redirect. BtnOK closes the dialog, taking the code from the page it is on.
    /// </summary>
    class MWPWebContactsYAuth : WebSignInForm
    {
        public string Url = "";
        public string code = "";
        public Label label1;
        public Button BtnOK;

        public MWPWebContactsYAuth()
        {
            Text = "Yahoo";
            BtnOK = new Button();
            BtnOK.Dock = DockStyle.Bottom;
            BtnOK.Height = 32;
            BtnOK.Text = "OK";
            BtnOK.Click += new EventHandler(BtnOK_Click);
            Controls.Add(BtnOK);
            label1 = AddLabel("Sign in to Yahoo and allow access to your contacts.");
        }

        public void doYLogout()
        {
            logoutUrl = "https://login.yahoo.com/account/logout";
        }

        protected override string SignInUrl()
        {
            return Url;
        }

        protected override bool TakeRedirect(string address)
        {
            code = FindParameter(address, "code");
            return code != "";
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (browser.Url != null) TakeRedirect(browser.Url.ToString());
            Close();
        }
    }
}
