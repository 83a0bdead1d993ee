using System;
using System.Drawing;
using System.Windows.Forms;

namespace MWPHeaderParser
{
    /// <summary>
    /// Sign-in for the contacts import. ServiceType 0 (Google), 1 (Outlook) and 2 (Yahoo) show the
    /// caller's Url and keep the access token, or else the code, from the redirect in token.
    /// SwitchToiCloudAuth (type 3) swaps the page for Apple ID (textBox1) and password (textBox2)
    /// boxes that OK (button1) accepts.
    /// </summary>
    class MWPWebContactsAuth : WebSignInForm
    {
        public int ServiceType = 0;
        public string Url = "";
        public string token = "";
        public Label label1;
        public Label label2;
        public Label label3;
        public Label label4;
        public TextBox textBox1;
        public TextBox textBox2;
        public Button button1;
        public Button button2;
        private Panel iCloudPanel;

        public MWPWebContactsAuth()
        {
            Text = "Import contacts";

            iCloudPanel = new Panel();
            iCloudPanel.Dock = DockStyle.Fill;
            iCloudPanel.Visible = false;
            label2 = AddField("Apple ID:", 20);
            textBox1 = AddBox(44, false);
            label3 = AddField("App-specific password:", 80);
            textBox2 = AddBox(104, true);
            label4 = AddField("Create the password on your Apple ID account page.", 140);
            Controls.Add(iCloudPanel);

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 40;
            button1 = new Button();
            button1.Text = "OK";
            button1.DialogResult = DialogResult.OK;
            button1.SetBounds(320, 6, 90, 28);
            button2 = new Button();
            button2.Text = "Cancel";
            button2.DialogResult = DialogResult.Cancel;
            button2.SetBounds(420, 6, 90, 28);
            buttons.Controls.Add(button1);
            buttons.Controls.Add(button2);
            Controls.Add(buttons);
            CancelButton = button2;

            label1 = AddLabel("Sign in to allow access to your contacts.");
        }

        private Label AddField(string text, int top)
        {
            Label label = new Label();
            label.SetBounds(20, top, 460, 20);
            label.Text = text;
            iCloudPanel.Controls.Add(label);
            return label;
        }

        private TextBox AddBox(int top, bool password)
        {
            TextBox box = new TextBox();
            box.SetBounds(20, top, 300, 24);
            box.UseSystemPasswordChar = password;
            iCloudPanel.Controls.Add(box);
            return box;
        }

        public void SwitchToiCloudAuth()
        {
            browser.Visible = false;
            iCloudPanel.Visible = true;
            AcceptButton = button1;
        }

        public void doGLogout()
        {
            logoutUrl = "https://accounts.google.com/Logout";
        }

        public void doOLogout()
        {
            logoutUrl = "https://login.live.com/logout.srf";
        }

        protected override string SignInUrl()
        {
            return ServiceType == 3 ? null : Url;
        }

        protected override bool TakeRedirect(string address)
        {
            token = FindParameter(address, "access_token");
            if (token == "") token = FindParameter(address, "code");
            return token != "";
        }
    }
}
