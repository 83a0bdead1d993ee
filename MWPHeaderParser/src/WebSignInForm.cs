using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MWPHeaderParser
{
    /// <summary>
    /// What the sign-in dialogs share: the provider's page in a WebBrowser, a logout page visited
    /// first when the caller asked for one, and every address the browser is about to open handed
    /// to TakeRedirect, where the dialog picks the code or token out of the redirect. When
    /// TakeRedirect has what it came for, the dialog closes.
    /// </summary>
    class WebSignInForm : Form
    {
        public WebBrowser browser;
        protected string logoutUrl = null;

        public WebSignInForm()
        {
            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            browser.ScriptErrorsSuppressed = true;
            browser.Navigating += new WebBrowserNavigatingEventHandler(browser_Navigating);
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browser_DocumentCompleted);
            Controls.Add(browser);
            ClientSize = new Size(520, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Load += new EventHandler(WebSignInForm_Load);
        }

        /// <summary>
        /// The page the dialog signs in at.
        /// </summary>
        protected virtual string SignInUrl()
        {
            return null;
        }

        /// <summary>
        /// Gets each address the browser is about to open; returns true once the dialog holds its
        /// code or token.
        /// </summary>
        protected virtual bool TakeRedirect(string address)
        {
            return false;
        }

        /// <summary>
        /// A label docked at the top. Labels added later sit above those added earlier.
        /// </summary>
        protected Label AddLabel(string text)
        {
            Label label = new Label();
            label.Dock = DockStyle.Top;
            label.Height = 36;
            label.Padding = new Padding(6, 6, 6, 0);
            label.Text = text;
            Controls.Add(label);
            return label;
        }

        private void Open(string url)
        {
            if (!string.IsNullOrEmpty(url)) browser.Navigate(url);
        }

        private void WebSignInForm_Load(object sender, EventArgs e)
        {
            Open(logoutUrl ?? SignInUrl());
        }

        private void browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url != null && TakeRedirect(e.Url.ToString()))
            {
                e.Cancel = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // The logout page is done: go on to the sign-in page.
            if (logoutUrl != null)
            {
                logoutUrl = null;
                Open(SignInUrl());
            }
        }

        /// <summary>
        /// The value of name in an address's query or fragment, "" when it has none.
        /// </summary>
        public static string FindParameter(string address, string name)
        {
            Match match = Regex.Match(address ?? "", "[?&#]" + name + "=([^&#]+)");
            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : "";
        }

        /// <summary>
        /// Trades an authorization code for tokens: posts the form data and returns the JSON reply.
        /// </summary>
        protected static JObject RequestTokens(string tokenUrl, string postData)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return JObject.Parse(client.UploadString(tokenUrl, postData));
            }
        }
    }
}
