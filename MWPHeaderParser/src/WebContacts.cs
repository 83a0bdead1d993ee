using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
namespace MWPHeaderParser
{
    /// <summary>
    /// The result travels through the static token field between the dialog thread and
    /// GetWebServiceToken. Overlapping calls would therefore share one value.
    /// </summary>
    class WebContacts
    {
        public static string token = "";

        /// <summary>
        /// Returns six '0'/'1' flags in a fixed order: Google, Outlook, Yahoo, iCloud, mail
        /// program, CSV. This order differs from the order the captions are set. For example,
        /// Google and CSV checked gives "100001".
        /// </summary>
        public static string GetWebServiceChoise()
        {
            string ret = "";
            MWPWebContactsChoise o = new MWPWebContactsChoise();
            string captionText = null;
            string label1Text = null;
            string button1Text = null;
            string button2Text = null;
            string googleText = null;
            string yahooText = null;
            string iCloudText = null;
            string outlookText = null;
            string myEmailProgramText = null;
            string csvText = null;
            // Each caption is applied only when the lookup returns non-null; otherwise the form
            // keeps its designer text.
            if (Languages.loadLanguage())
            {
                captionText = Languages.FindLanguageString("Language/MWPWebContactsChoise/Caption/@Text");
                label1Text = Languages.FindLanguageString("Language/MWPWebContactsChoise/Label1/@Text");
                button1Text = Languages.FindLanguageString("Language/MWPWebContactsChoise/Button1/@Text");
                button2Text = Languages.FindLanguageString("Language/MWPWebContactsChoise/Button2/@Text");
                googleText = Languages.FindLanguageString("Language/MWPWebContactsChoise/GoogleCheckbox/@Text");
                yahooText = Languages.FindLanguageString("Language/MWPWebContactsChoise/YahooCheckbox/@Text");
                iCloudText = Languages.FindLanguageString("Language/MWPWebContactsChoise/iCloudCheckbox/@Text");
                outlookText = Languages.FindLanguageString("Language/MWPWebContactsChoise/OutlookCheckbox/@Text");
                myEmailProgramText = Languages.FindLanguageString("Language/MWPWebContactsChoise/MyEmailProgramCheckBox/@Text");
                csvText = Languages.FindLanguageString("Language/MWPWebContactsChoise/TxtCsvCheckBox/@Text");
            }
            if (captionText != null) o.Text = captionText;
            if (label1Text != null) o.label1.Text = label1Text;
            if (button1Text != null) o.button1.Text = button1Text;
            if (button2Text != null) o.button2.Text = button2Text;
            if (googleText != null) o.GoogleCheckbox.Text = googleText;
            if (yahooText != null) o.YahooCheckbox.Text = yahooText;
            if (iCloudText != null) o.iCloudCheckbox.Text = iCloudText;
            if (outlookText != null) o.OutlookCheckbox.Text = outlookText;
            if (myEmailProgramText != null) o.MyEmailProgramCheckbox.Text = myEmailProgramText;
            if (csvText != null) o.csvCheckBox.Text = csvText;
            o.TopMost = true;
            o.ShowIcon = false;
            o.ShowInTaskbar = false;
            if (o.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Google?
                if (o.GoogleCheckbox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
                // Outlook?
                if (o.OutlookCheckbox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
                // Yahoo?
                if (o.YahooCheckbox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
                // iCloud?
                if (o.iCloudCheckbox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
                // Mail Program?
                if (o.MyEmailProgramCheckbox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
                // Csv File?
                if (o.csvCheckBox.Checked)
                {
                    ret += "1";
                }
                else
                {
                    ret += "0";
                }
            }
            else
            {
                // Cancelling is reported the same as choosing nothing, so callers cannot tell the
                // two apart.
                ret = "000000";
            }
            return (ret);
        }

        /// <summary>
        /// Runs on an STA thread for the dialogs. The parameter is "url|type", split at the first
        /// '|'. Types 0 to 3 pick the sign-in path; any other value leaves f2.ServiceType at
        /// whatever the form sets by default.
        /// </summary>
        private static void WebServiceThreadProc(object param)
        {
            try
            {
                string aparam = (string)param;
                string url = "";
                string serviceType = "";
                int pos = -1;

                pos = aparam.IndexOf("|");
                if (pos >= 0 && pos < aparam.Length)
                {
                    url = aparam.Substring(0, pos);
                    serviceType = aparam.Substring(pos + 1, aparam.Length - pos - 1);
                }
                else
                {
                    return;
                }

                MWPWebContactsAuth f2 = new MWPWebContactsAuth();
                MWPWebContactsYAuth f2y = new MWPWebContactsYAuth();
                string wc1 = null;
                string wc2 = null;
                string wc3 = null;
                string wc4 = null;
                string wc5 = null;
                string wc6 = null;
                string wc7 = null;
                string wcy1 = null;
                string wcy2 = null;
                if (Languages.loadLanguage())
                {
                    wc1 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Caption/@Text");
                    wc2 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label1/@Text");
                    wc3 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label2/@Text");
                    wc4 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label3/@Text");
                    wc5 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label4/@Text");
                    wc6 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Button1/@Text");
                    wc7 = Languages.FindLanguageString("Language/MWPWebContactsAuth/Button2/@Text");
                    wcy1 = Languages.FindLanguageString("Language/MWPWebYOAUTH/Label1/@Text");
                    wcy2 = Languages.FindLanguageString("Language/MWPWebYOAUTH/btnOK/@Text");
                }
                f2.TopMost = true;
                f2.ShowIcon = false;
                f2.ShowInTaskbar = false;
                f2y.TopMost = true;
                f2y.ShowIcon = false;
                f2y.ShowInTaskbar = false;
                // The Y dialog labels are applied only when the shared caption wc1 was found.
                if (wc1 != null)
                {
                    f2.Text = wc1;
                    f2y.Text = wc1;
                    if (wcy1 != null) f2y.label1.Text = wcy1;
                    if (wcy2 != null) f2y.BtnOK.Text = wcy2;
                }
                if (wc2 != null) f2.label1.Text = wc2;
                if (wc3 != null) f2.label2.Text = wc3;
                if (wc4 != null) f2.label3.Text = wc4;
                if (wc5 != null) f2.label4.Text = wc5;
                if (wc6 != null) f2.button1.Text = wc6;
                if (wc7 != null) f2.button2.Text = wc7;
                if (serviceType == "0") f2.ServiceType = 0;
                if (serviceType == "1") f2.ServiceType = 1;
                if (serviceType == "2") f2.ServiceType = 2;
                if (serviceType == "3") f2.ServiceType = 3;
                if (f2.ServiceType == 3)
                {
                    // Type 3 uses no web page: the two text boxes are trimmed and joined with '|'
                    // to form the token.
                    f2.SwitchToiCloudAuth();
                    if (f2.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        token = f2.textBox1.Text.Trim() + "|" + f2.textBox2.Text.Trim();
                    }
                }
                else
                {
                    // Logging out first makes the web sign-in ask for fresh credentials.
                    if (f2.ServiceType == 0) f2.doGLogout();
                    if (f2.ServiceType == 1) f2.doOLogout();
                    // Type 2 uses the separate Y dialog and returns its code. All other web types
                    // use f2 and its token.
                    if (f2.ServiceType == 2)
                    {
                        f2y.doYLogout();
                        f2y.Url = url;
                        f2y.ShowDialog();
                        if (f2y.code != "")
                        {
                            token = f2y.code;
                        }
                    }
                    if (f2.ServiceType != 2)
                    {
                        f2.Url = url;
                        f2.ShowDialog();
                        // An empty result leaves token as "", which GetWebServiceToken reset
                        // before starting the thread.
                        if (f2.token != "")
                        {
                            token = f2.token;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Blocks until the dialog thread ends and returns "" when nothing was obtained.
        /// </summary>
        public static string GetWebServiceToken(string Url, int ServiceType)
        {
            token = "";
            Thread login = new Thread(WebServiceThreadProc);
            login.SetApartmentState(ApartmentState.STA);
            login.Start(Url + "|" + ServiceType.ToString());
            login.Join();
            return token;
        }
    }
}
