/*
 * Shows the web-contacts dialogs and turns the user's input into strings for the callers in
 * HeaderParser. GetWebServiceChoise runs a modal checkbox form on the calling thread and encodes
 * the ticks as a six-character string of zeros and ones. GetWebServiceToken instead starts
 * WebServiceThreadProc on a new STA thread, passing "url|type" as one string, and waits on Join.
 * The thread writes its result into the static token field, which the caller reads after the
 * thread ends. Localized texts from Languages replace the form defaults only where a string is
 * found.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
namespace MWPHeaderParser
{
    class WebContacts
    {
        /// <summary>
        /// Set only by WebServiceThreadProc and read by GetWebServiceToken after Join; it stays ""
        /// when the user cancels or an exception is swallowed.
        /// </summary>
        public static string token = "";

        public static string GetWebServiceChoise()
        {
            string ret = "";
            // The language keys are looked up only when loadLanguage succeeds; otherwise every
            // text variable stays null and the form keeps its designer texts.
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
            // A null lookup leaves that control's text unchanged, so a missing key affects only
            // its own control.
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
            // Keeps the modal dialog above other windows and out of the taskbar.
            o.TopMost = true;
            o.ShowIcon = false;
            o.ShowInTaskbar = false;
            // Only OK reads the checkboxes; any other result, such as closing the window, gives
            // all zeros.
            if (o.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Google?
                if (o.GoogleCheckbox.Checked)
                {
                    // The character order is GoogleCheckbox, OutlookCheckbox, YahooCheckbox,
                    // iCloudCheckbox, MyEmailProgramCheckbox, csvCheckBox, which differs from the
                    // order of the language lookups above. For example, ticking only
                    // GoogleCheckbox and csvCheckBox gives "100001".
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
                // Same length as the OK case, so a caller can always read six positions.
                ret = "000000";
            }
            return (ret);
        }

        /// <summary>
        /// Runs on an STA thread for the dialogs. The parameter is "url|type", split at the first
        /// '|'. Types 0 to 3 pick the sign-in path; any other value leaves authForm.ServiceType at
        /// whatever the form sets by default.
        /// </summary>
        private static void WebServiceThreadProc(object param)
        {
            try
            {
                // The cast throws if param is not a string; the outer catch then ends the thread
                // with token still "".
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

                // Both forms are created up front, although only one of them is shown for a given
                // type.
                MWPWebContactsAuth authForm = new MWPWebContactsAuth();
                MWPWebContactsYAuth yahooAuthForm = new MWPWebContactsYAuth();
                string captionText = null;
                string label1Text = null;
                string label2Text = null;
                string label3Text = null;
                string label4Text = null;
                string button1Text = null;
                string button2Text = null;
                string yahooLabel1Text = null;
                string yahooOkText = null;
                // Keys under MWPWebContactsAuth go to authForm; the two MWPWebYOAUTH keys go to
                // the Y dialog.
                if (Languages.loadLanguage())
                {
                    captionText = Languages.FindLanguageString("Language/MWPWebContactsAuth/Caption/@Text");
                    label1Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label1/@Text");
                    label2Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label2/@Text");
                    label3Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label3/@Text");
                    label4Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Label4/@Text");
                    button1Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Button1/@Text");
                    button2Text = Languages.FindLanguageString("Language/MWPWebContactsAuth/Button2/@Text");
                    yahooLabel1Text = Languages.FindLanguageString("Language/MWPWebYOAUTH/Label1/@Text");
                    yahooOkText = Languages.FindLanguageString("Language/MWPWebYOAUTH/btnOK/@Text");
                }
                authForm.TopMost = true;
                authForm.ShowIcon = false;
                authForm.ShowInTaskbar = false;
                yahooAuthForm.TopMost = true;
                yahooAuthForm.ShowIcon = false;
                yahooAuthForm.ShowInTaskbar = false;
                // The Y dialog labels are applied only when the shared caption captionText was found.
                if (captionText != null)
                {
                    authForm.Text = captionText;
                    yahooAuthForm.Text = captionText;
                    if (yahooLabel1Text != null) yahooAuthForm.label1.Text = yahooLabel1Text;
                    if (yahooOkText != null) yahooAuthForm.BtnOK.Text = yahooOkText;
                }
                if (label1Text != null) authForm.label1.Text = label1Text;
                if (label2Text != null) authForm.label2.Text = label2Text;
                if (label3Text != null) authForm.label3.Text = label3Text;
                if (label4Text != null) authForm.label4.Text = label4Text;
                if (button1Text != null) authForm.button1.Text = button1Text;
                if (button2Text != null) authForm.button2.Text = button2Text;
                // serviceType is compared as text, so the int given to GetWebServiceToken makes
                // this round trip through ToString.
                if (serviceType == "0") authForm.ServiceType = 0;
                if (serviceType == "1") authForm.ServiceType = 1;
                if (serviceType == "2") authForm.ServiceType = 2;
                if (serviceType == "3") authForm.ServiceType = 3;
                if (authForm.ServiceType == 3)
                {
                    // Type 3 shows authForm in its iCloud mode with no logout call and no URL;
                    // only an OK result stores anything.
                    authForm.SwitchToiCloudAuth();
                    if (authForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The two trimmed text boxes are joined with '|': " a " and "b" give
                        // "a|b". Cancelling leaves token as "".
                        token = authForm.textBox1.Text.Trim() + "|" + authForm.textBox2.Text.Trim();
                    }
                }
                else
                {
                    // Types 0 and 1 each call their own logout method on authForm before the
                    // dialog opens; a default type skips logout.
                    if (authForm.ServiceType == 0) authForm.doGLogout();
                    if (authForm.ServiceType == 1) authForm.doOLogout();
                    // Type 2 uses the separate Y dialog and returns its code. All other web types
                    // use authForm and its token.
                    if (authForm.ServiceType == 2)
                    {
                        yahooAuthForm.doYLogout();
                        yahooAuthForm.Url = url;
                        yahooAuthForm.ShowDialog();
                        // The result of ShowDialog is ignored here; only a non-empty code is
                        // stored.
                        if (yahooAuthForm.code != "")
                        {
                            token = yahooAuthForm.code;
                        }
                    }
                    if (authForm.ServiceType != 2)
                    {
                        authForm.Url = url;
                        authForm.ShowDialog();
                        // An empty form token leaves the field at "", which GetWebServiceToken
                        // then returns.
                        if (authForm.token != "")
                        {
                            token = authForm.token;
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
        /// Runs the sign-in synchronously: the new thread owns the dialogs, and Join blocks this
        /// thread until they close. For example, Url "u" and ServiceType 2 start the thread with
        /// "u|2".
        /// </summary>
        public static string GetWebServiceToken(string Url, int ServiceType)
        {
            token = "";
            Thread login = new Thread(WebServiceThreadProc);
            // SetApartmentState has effect only before Start, so this order must be kept.
            login.SetApartmentState(ApartmentState.STA);
            login.Start(Url + "|" + ServiceType.ToString());
            login.Join();
            return token;
        }
    }
}
