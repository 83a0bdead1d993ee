/*
 * A user control that takes a registration key and activates it without blocking the UI thread.
 * Clicking activate trims the key, locks the input, shows a busy animation and queues
 * RegisterThread on the thread pool. That method rejects one fixed literal key, or the key already
 * stored; otherwise it sends an activation request through FTBridge and passes the returned
 * certificate to CheckCertificate. The result is marshalled back to RegisterCompleted on the UI
 * thread. There, null means success and arms a one-shot timer that raises CloseRequest, a string
 * is shown as feedback, and the integer 226 raises UserInfoRequest with the key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Media;
using Microsoft.VisualBasic;
using MWP = MailWasherPro;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for ActivateKey.xaml
	/// </summary>
	public partial class ActivateKey : UserControl 
	{
        /// <summary>
        /// Root path in the language file that every string lookup in this control is made against.
        /// </summary>
        private const string LanguageXMLSection = "Language/Registration/Activate";

        /// <summary>
        /// Raised by the auto-close timer callback after a successful activation, so handlers run
        /// on a thread-pool thread rather than the UI thread.
        /// </summary>
        public event MWP.MWPEventDelegates.NoArgEventDelegate CloseRequest;

        /// <summary>
        /// Raised with the trimmed key text when the activation feedback is the integer 226 rather
        /// than a message.
        /// </summary>
        public event MWP.MWPEventDelegates.StringEventDelegate UserInfoRequest;

        /// <summary>
        /// Delay in milliseconds before CloseRequest fires; used as the due time with a period of
        /// -1, so the timer fires once.
        /// </summary>
        public const int AutoCloseTimeout = 1000;

        #region Private Variables

        /// <summary>
        /// Created with no due time, so it stays idle until RegisterCompleted arms it on success.
        /// </summary>
        private Timer autoCloseTimer;
        /// <summary>
        /// Replaced on the worker thread for each attempt that reaches the server.
        /// </summary>
        private FTBridge.FTBridge registration;

        #endregion Private Variables

        #region Public Constructors

        public ActivateKey()
        {
            InitializeComponent();
            autoCloseTimer = new Timer(new TimerCallback(AutoCloseCallback));
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Fills the labels from the language file; the constructor does not call it.
        /// </summary>
        public void BindToLanguageFile()
        {
            TxtBlkActivateNote.Text = App.FindLanguageString(LanguageXMLSection, "Note");
            TxtBlkKeyLabel.Text = App.FindLanguageString(LanguageXMLSection, "Key", "@Label");
            TxtBlkActivateButton.Text = App.FindLanguageString(LanguageXMLSection, "ActivateButton", "@Text");
            TxtBlkLostKey.Text = App.FindLanguageString(LanguageXMLSection, "LostKey", "@Text");
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// autoCloseTimer calls this method
        /// as the timeer runs out
        /// </summary>
        /// <param name="o"></param>
        private void AutoCloseCallback(object o)
        {
            // The event may have no subscribers, so it is raised only when a handler is attached.
            if (CloseRequest != null)
                CloseRequest(this);
        }

        #endregion Private Methods

        #region EventHandlers
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtBxKey.Text;

            // A key made only of whitespace passes this check and is trimmed to an empty string
            // before it is queued.
            if (!string.IsNullOrEmpty(key))
            {
                key = key.Trim();
                TxtBlkFeedback.Text = null;
                TxtBlkExampleKey.Visibility = System.Windows.Visibility.Visible;

                // The button is hidden and the box made read-only while the request runs;
                // RegisterCompleted restores both.
                WaitAnimBusy.Visibility = System.Windows.Visibility.Visible;
                BtnActivate.Visibility = System.Windows.Visibility.Hidden;
                TxtBlkProgress.Text = App.FindLanguageString(LanguageXMLSection, "Progress", "Activating");
                TxtBxKey.IsReadOnly = true;

                // The trimmed key becomes the work item state that RegisterThread receives as an
                // object.
                ThreadPool.QueueUserWorkItem(RegisterThread, key);
            }
        }

        /// <summary>
        /// Returns null when the certificate is accepted and saved, a localized message for a known
        /// failure, or the boxed int 226 for that server code.
        /// </summary>
        public static object CheckCertificate(string cert, string key)
        {
            object feedback = null;
            // A response containing a registration element anywhere, in any letter case, is
            // treated as a certificate.
            if (cert.IndexOf("<registration>", StringComparison.OrdinalIgnoreCase) > -1)
            {   // certificate returned from server
                App.LogInfo("Certificate returned from server");
                App.LogRegInfo("CheckCertificate: Certificate returned from server");
                XmlDocument xFile = App.ParseCertificatString(cert);
                XmlNode productNode = xFile.SelectSingleNode("registration/product/id");
                if (productNode != null)
                {
                    // Product ids 7 and 15 are accepted; any other id sets InvalidKey feedback,
                    // and a missing id node leaves feedback unchanged.
                    int prodID = App.StringToInt(productNode.InnerText);
                    switch (prodID)
                    {
                        case 7:
                            break;
                        case 15:
                            break;
                        default:
                            feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "InvalidKey");
                            break;
                    }
                    App.LogRegInfo("CheckCertificate: " + App.FindLanguageString(LanguageXMLSection, "Errors", "InvalidKey"));
                }
                // Flags are checked whatever the product result, so a cancelled flag replaces an
                // earlier InvalidKey message.
                productNode = xFile.SelectSingleNode("registration/flags");
                if (productNode != null)
                {
                    if (App.CancelledFlagCheck(productNode.InnerText))
                    {
                        feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "Cancelled");
                    }
                }

                // Details are saved only when no check produced feedback, so a rejected
                // certificate is not stored.
                if (feedback == null)
                {
                    App.SaveRegistrationDetails(key, xFile);
                }
            }
            else
            {
                App.LogRegInfo("CheckCertificate: certificate starts with error");
                if (cert.StartsWith("<error>", StringComparison.OrdinalIgnoreCase))
                {
                    App.LogInfo(cert);
                    App.LogRegInfo("CheckCertificate: " + cert.ToString());
                    XmlDocument xFile = new XmlDocument();
                    // Stays 0 when neither parse finds a code, which leads to the Unknown message
                    // below.
                    int errorCode = 0;
                    try
                    {
                        xFile.LoadXml(cert);
                        XmlNode errorNode = xFile.SelectSingleNode("error/code");
                        if (errorNode != null)
                        {
                            errorCode = App.StringToInt(errorNode.InnerText);
                            App.LogRegInfo("CheckCertificate: error code = " + errorCode.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogInfo("Error loading certificate");
                        App.LogRegInfo("CheckCertificate: Error loading certificate");
                        // Fallback for a response that is not well-formed XML: reads the text by
                        // index. For "<error><code>225</code>", "<code>" is at 7, plus its 6
                        // characters gives 13, "</code" is at 16, so Substring(13, 3) yields
                        // "225".
                        int errStartIndex = cert.IndexOf("<code>");
                        if (errStartIndex > -1)
                        {
                            errStartIndex = errStartIndex + 6;
                            int errFinishIndex = cert.IndexOf("</code", errStartIndex);
                            errorCode = App.StringToInt(cert.Substring(errStartIndex, errFinishIndex - errStartIndex));
                            App.LogRegInfo("CheckCertificate: code = " + errorCode.ToString());
                        }
                    }

                    if (errorCode > 0)
                    {
                        // 221 or 223 map to InvalidKey, 225 to ActivationLimitReached, 227 or 232
                        // to ActivationPending, and any other positive code to Unknown.
                        if ((errorCode == 221) || (errorCode == 223))
                        {
                            feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "InvalidKey");
                        }
                        else if (errorCode == 226)
                        {
                            // Returned as a boxed int instead of text so RegisterCompleted can
                            // tell it apart by type and raise UserInfoRequest.
                            feedback = 226;
                        }
                        else if (errorCode == 225)
                        {
                            feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "ActivationLimitReached");
                        }
                        else if ((errorCode == 227) || (errorCode == 232))
                        {
                            feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "ActivationPending");
                        }
                        else
                        {
                            App.LogInfo(cert);
                            feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "Unknown");
                            App.LogRegInfo("CheckCertificate: " + cert.ToString());
                        }
                    }
                    else
                    {
                        App.LogInfo(cert);
                        App.LogRegInfo("CheckCertificate: " + cert.ToString());
                        App.LogRegInfo("CheckCertificate: error code is invalid");
                        feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "Unknown");
                    }
                }
                else
                {        // some random error has occured server side
                    App.LogInfo(cert);
                    App.LogRegInfo("CheckCertificate: " + cert.ToString());
                    feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "Unknown");
                }
            }
            return feedback;
        }

        /// <summary>
        /// Runs on a thread-pool thread; WPF elements are tied to the UI thread, so the result is
        /// handed back through XThreadOneArgInvoke. A non-string argument leaves feedback null,
        /// which RegisterCompleted treats as success.
        /// </summary>
        private void RegisterThread(object o)
        {
            object feedback = null;
            if (o is string)
            {
                // With no stored key this is null, and the non-null key never equals it.
                string storedKey = App.RegKey != null ? Encryption.DecryptRegKey(App.RegKey) : null;
                string key = (string)o;

                // This literal key is rejected locally without a server request.
                if (string.Equals(key, "DRAW-WALI-EN13"))
                {
                    feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "InvalidKey");
                }
                else if (string.Equals(key, storedKey))
                {
                    feedback = App.FindLanguageString(LanguageXMLSection, "Errors", "SameKey");
                }
                else
                {
                    // The user data directory is passed with a trailing separator appended.
                    registration = new FTBridge.FTBridge(App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar, key, "7", 3);
                    App.LogInfo("Activating key");
                    // The request must finish before GetXMLCertificate reads the response.
                    registration.ActivationRequest();
                    feedback = CheckCertificate(registration.GetXMLCertificate(), key);
                }
            }
            MWPXThreadUtils.XThreadOneArgInvoke(RegisterCompleted, feedback);
        }

        private void RegisterCompleted(Object o)
        {
            // The busy animation is cleared and the box made editable whatever the outcome.
            WaitAnimBusy.Visibility = System.Windows.Visibility.Collapsed;
            TxtBxKey.IsReadOnly = false;

            if (o == null)
            {   // success
                RectSuccess.Visibility = System.Windows.Visibility.Visible;
                TxtBlkProgress.Text = App.FindLanguageString(LanguageXMLSection, "Progress", "Success");
                TxtBlkProgress.Foreground = Brushes.Green;
                // Arms the one-shot timer; after AutoCloseTimeout milliseconds CloseRequest fires.
                autoCloseTimer.Change(ActivateKey.AutoCloseTimeout, -1);
                // The main window's expiry status follows the cancelled check on the current
                // certificate flags.
                if (App.CancelledFlagCheck(App.CertificateFlags))
                {
                    App.MWPMainWindow.ShowExpiryStatus();
                }
                else
                {
                    App.MWPMainWindow.HideExpiryStatus();
                }
            }
            else
            {
                // Failure path: restores and re-enables the button that BtnActivate_Click hid.
                TxtBlkExampleKey.Visibility = System.Windows.Visibility.Hidden;
                TxtBlkProgress.Text = null;
                TxtBlkProgress.Foreground = Brushes.Black;
                BtnActivate.Visibility = System.Windows.Visibility.Visible;
                TxtBlkActivateButton.Visibility = System.Windows.Visibility.Visible;
                BtnActivate.IsEnabled = true;

                if (o is String)
                {
                    TxtBlkFeedback.Text = (String)o;
                }
                else
                {
                    // Equals compares the boxed value; == on object would compare references.
                    // Other non-string feedback shows no message.
                    if (o.Equals(226) && UserInfoRequest != null)
                        UserInfoRequest(this, TxtBxKey.Text.Trim());
                }
            }
        }

        private void TxtBxKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the previous failure message.
            TxtBlkFeedback.Text = null;
            TxtBlkExampleKey.Visibility = System.Windows.Visibility.Visible;
        }

        private void TxtBxKey_GotFocus(object sender, RoutedEventArgs e)
        {
            StkPnlOverlay.Visibility = System.Windows.Visibility.Hidden;
        }

        private void TxtBxKey_LostFocus(object sender, RoutedEventArgs e)
        {
            // The overlay returns on losing focus only when the box is empty.
            StkPnlOverlay.Visibility = string.IsNullOrEmpty(TxtBxKey.Text) ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion EventHandlers
    }
}
