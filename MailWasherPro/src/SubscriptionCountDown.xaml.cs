/*
 * Shows a registered user's subscription: a greeting, the key, the expiry date and a calendar tile
 * counting down to expiry. Data comes in one of two ways. LoadRegistrationInfo reads an XML
 * certificate directly. RetrieveRegistrationInfo fetches the certificate on a thread-pool thread
 * and falls back to the semicolon-separated App.CertInfo when the fetch returns null. Both paths
 * fill the same private fields, then BindToLanguageFile fills the labels. BuildDescription uses
 * endDate, startDate and isPending to choose the unit and wording, so the fields must be set
 * before binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using System.Globalization;
using System.Windows.Documents;
using System.Text;

namespace MailWasherPro
{
    public partial class SubscriptionCountDown : UserControl
    {
        private const string LanguageXMLSection = "Language/Registration";
        /// <summary>
        /// These are thresholds on the whole days left. More than 56 days shows months, 36 to 56
        /// shows weeks, and 35 or fewer shows days.
        /// </summary>
        private const int DayLimit = 35;
        private const int WeekLimit = 56;
        private string firstName;
        private string lastName;
        private string key;
        private DateTime startDate;
        private DateTime endDate;
        /// <summary>
        /// Set only by the CertInfo fallback when its last field is "pregen". It takes priority
        /// over the expiry date in BuildDescription.
        /// </summary>
        private bool isPending;
        private string email;
        private string password;

        public SubscriptionCountDown()
        {
            InitializeComponent();
            // Removing the control's own resources lets lookups fall through to the resources
            // higher up the tree while the dark high-contrast theme is active.
            if (App.IsHighContrastDark)
            {
                Resources.Clear();
            }
        }

        private void BindToLanguageFile()
        {
            TxtBlkTitle.Text =
                App.FindLanguageString(LanguageXMLSection, "Title", "Registered").Replace("[$Name]", firstName);
            TxtBlkConnectionStatus.Text = App.FindLanguageString(LanguageXMLSection, "ConnectionStatus", "@Text");
            TxtBlkRenewHeader.Text = App.FindLanguageString(LanguageXMLSection, "Renew", "@Header");
            if (!string.IsNullOrEmpty(TxtBlkRenewHeader.Text))
            {
                TxtBlkRenewHeader.Text = TxtBlkRenewHeader.Text.ToUpper();
            }

            TxtBlkRenewKeyLabel.Text = App.FindLanguageString(LanguageXMLSection, "Renew/Key", "@Label");
            TxtBlkRenewKey.Text = key;
            TxtBlkExpiryLabel.Text = App.FindLanguageString(LanguageXMLSection, "Renew/ExpiryDate", "@Label");
            // DateTime.MinValue means no stop date was parsed. The lifetime text is shown unless
            // the pending flag takes precedence. A real date is shown as day, full month name and
            // year.
            if (endDate > DateTime.MinValue)
            {
                TxtBlkExpiry.Text = endDate.ToString("dd MMMM yyyy");
            }
            else if (isPending)
            {
                TxtBlkExpiry.Text = App.FindLanguageString(LanguageXMLSection, "PendingText");

            }
            else
            {
                TxtBlkExpiry.Text = App.FindLanguageString(LanguageXMLSection, "LifetimeText");

            }

            TxtBlkComment.Text = App.FindLanguageString(LanguageXMLSection, "Renew/Comment", "@Text");
            BtnRenew.Content = App.FindLanguageString(LanguageXMLSection, "Renew/RenewButton", "@Text");
            TxtBlkActivateHeader.Text = App.FindLanguageString(LanguageXMLSection, "Activate", "@HeaderRegistered");
            if (!string.IsNullOrEmpty(TxtBlkActivateHeader.Text))
            {
                TxtBlkActivateHeader.Text = TxtBlkActivateHeader.Text.ToUpper();
            }

            BuildDescription();
            MWPActivateKey.BindToLanguageFile();
        }

        /// <summary>
        /// Hidden keeps the icon's layout space, so the surrounding content does not shift when the
        /// warning toggles.
        /// </summary>
        public void SetWarningState(bool flag)
        {
            if (flag)
            {
                RectWarningIcon.Visibility = Visibility.Visible;
            }
            else
            {
                RectWarningIcon.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Each node is optional; a missing node leaves the field unchanged. Dates must be exactly
        /// yyyy-MM-dd, or ParseExact throws. With a null certificate no fields change, but the
        /// panel is still shown and rebound from whatever the fields already hold.
        /// </summary>
        public void LoadRegistrationInfo(XmlDocument cert)
        {
            if (cert is not null)
            {
                var elem = cert.DocumentElement;
                var txtBlkNode = elem.SelectSingleNode("client/firstname");
                if (txtBlkNode != null)
                {
                    firstName = txtBlkNode.InnerText;
                }

                txtBlkNode = elem.SelectSingleNode("client/lastname");
                if (txtBlkNode != null)
                {
                    lastName = txtBlkNode.InnerText;
                }

                txtBlkNode = elem.SelectSingleNode("client/email");
                if (txtBlkNode != null)
                {
                    email = txtBlkNode.InnerText;
                }

                txtBlkNode = elem.SelectSingleNode("client/password");
                if (txtBlkNode != null)
                {
                    password = txtBlkNode.InnerText;
                }

                txtBlkNode = elem.SelectSingleNode("subscription/key");
                if (txtBlkNode != null)
                {
                    key = txtBlkNode.InnerText;
                }

                txtBlkNode = elem.SelectSingleNode("subscription/start");
                if (txtBlkNode != null)
                {
                    startDate = DateTime.ParseExact(txtBlkNode.InnerText, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture);
                }

                txtBlkNode = elem.SelectSingleNode("subscription/stop");
                // An empty stop element is treated like a missing one. endDate then stays at
                // DateTime.MinValue, which the display treats as a lifetime subscription.
                if (txtBlkNode != null && !string.IsNullOrEmpty(txtBlkNode.InnerText))
                {
                    endDate = DateTime.ParseExact(txtBlkNode.InnerText, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture);
                }
            }


            // The connection-status panel is swapped for the details panel before the text is
            // bound.
            StkPnlConnectionStatus.Visibility = Visibility.Hidden;
            StkPnlRegisterInfo.Visibility = Visibility.Visible;
            BindToLanguageFile();
        }

        /// <summary>
        /// The key is stored before the worker is queued because the worker reads the field, not a
        /// parameter. The Throb animation runs until RetrieveRegistrationComplete stops it on the
        /// UI thread.
        /// </summary>
        public void RetrieveRegistrationInfo(string key)
        {
            this.key = key;
            var sb = LayoutRoot.FindResource("Throb") as Storyboard;
            sb?.Begin();
            ThreadPool.QueueUserWorkItem(RetrieveRegistrationThread);
        }

        private void RetrieveRegistrationThread(object o)
        {
            XmlDocument doc = null;

            doc = App.RetrieveRegistration(key);

            if (doc is null)
            {
                // Fallback format: at least two fields, with the first and last names in fields 0
                // and 1. A last field of "pregen" marks a pending subscription, as in
                // "first;last;pregen". Otherwise, with six or more fields, fields 4 and 5 hold the
                // start and stop dates, and an empty field 5 means no expiry. Fields 2 and 3 are
                // not read here.
                var certInfo = App.CertInfo;
                if (!string.IsNullOrEmpty(certInfo))
                {
                    var parms = certInfo.Split(';');
                    if (parms.Length > 1)
                    {
                        firstName = parms[0];
                        lastName = parms[1];

                        if (string.Equals(parms[parms.Length - 1], "pregen"))
                        {
                            isPending = true;
                        }
                        else if (parms.Length >= 6)
                        {
                            startDate = DateTime.ParseExact(parms[4], "yyyy-MM-dd",
                                CultureInfo.InvariantCulture);
                            if (!string.IsNullOrEmpty(parms[5]))
                            {
                                endDate = DateTime.ParseExact(parms[5], "yyyy-MM-dd",
                                    CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                else
                {
                    App.LogError("No registration stored");
                }
            }


            // The fields are written on the worker thread before this call. The result is then
            // passed back to the UI thread, because only that thread may touch the controls.
            MWPXThreadUtils.XThreadOneArgInvokeGeneric<XmlDocument>(RetrieveRegistrationComplete, doc);
        }

        private void RetrieveRegistrationComplete(XmlDocument doc)
        {
            var sb = LayoutRoot.FindResource("Throb") as Storyboard;
            sb?.Stop();

            // A null document means the fields came from the CertInfo fallback or were never set,
            // so the details are bound directly without parsing XML.
            if (doc is null)
            {
                StkPnlConnectionStatus.Visibility = Visibility.Hidden;
                StkPnlRegisterInfo.Visibility = Visibility.Visible;
                BindToLanguageFile();
                return;
            }

            LoadRegistrationInfo(doc);
        }


        private void BuildDescription()
        {
            TxtBlkDescription.Text = null;
            var textElements = TxtBlkDescription.Inlines;
            var now = DateTime.Today;
            int endDays;
            string strParam;
            // DateTime.Today has no time part, and TimeSpan.Days truncates toward zero. A stop
            // time later on the same day therefore still counts as 0 days left.
            var stopDate = endDate.ToLocalTime();
            var daysDiff = stopDate.Subtract(now);
            endDays = daysDiff.Days;
            TxtBlkCalendarValue.Foreground = Brushes.Black;
            if (isPending)
            {
                TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Day");
                TxtBlkCalendarValue.Text = "∞";
                TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description", "Pending");
                return;
            }

            // No stop date means a lifetime subscription, so the tile shows the infinity sign
            // instead of a count.
            if (endDate == DateTime.MinValue)
            {
                TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Day");
                TxtBlkCalendarValue.Text = "∞";
                TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description", "Lifetime");
                return;
            }

            string desc = null;
            // An expiry in the past is shown as a positive count in crimson with the expired
            // wording. For example, -3 becomes "3".
            if (endDays < 0)
            {
                endDays = Math.Abs(endDays);
                TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Day");
                TxtBlkCalendarValue.Text = endDays.ToString();
                TxtBlkCalendarValue.Foreground = Brushes.Crimson;
                strParam =
                    $"{TxtBlkCalendarValue.Text} {App.FindLanguageString(LanguageXMLSection, "Description/Registered", "@DayText")}";
                // The period is the difference in calendar years only. A start in December and a
                // stop in the following January gives 1.
                desc = App.FindLanguageString(LanguageXMLSection, "Description", "ExpiredRegistered")
                    .Replace("[$Period]", (endDate.Year - startDate.Year).ToString())
                    .Replace("[$Num]", strParam);
            }
            else
            {
                // Counts are rounded to the nearest whole unit, and Math.Round breaks ties toward
                // even. For example, 90 days shows 3 months and 105 days shows 4 months. 40 days
                // shows 6 weeks, and exactly 35 days stays as 35 days.
                if (endDays > WeekLimit)
                {
                    TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Month");
                    TxtBlkCalendarValue.Text = Math.Round(endDays / 30.0).ToString("N0");
                    strParam =
                        $"{TxtBlkCalendarValue.Text} {App.FindLanguageString(LanguageXMLSection, "Description/Registered", "@MonthText")}";
                }
                else if (endDays > DayLimit)
                {
                    TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Week");
                    TxtBlkCalendarValue.Text = Math.Round(endDays / 7.0).ToString("N0");
                    strParam =
                        $"{TxtBlkCalendarValue.Text} {App.FindLanguageString(LanguageXMLSection, "Description/Registered", "@WeekText")}";
                }
                else
                {
                    TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Day");
                    TxtBlkCalendarValue.Text = endDays.ToString();
                    strParam =
                        $"{TxtBlkCalendarValue.Text} {App.FindLanguageString(LanguageXMLSection, "Description/Registered", "@DayText")}";
                }

                desc = App.FindLanguageString(LanguageXMLSection, "Description", "Registered")
                    .Replace("[$Period]", (endDate.Year - startDate.Year).ToString())
                    .Replace("[$Num]", strParam);
            }

            App.SetFormatTextContent1(textElements, desc);
        }


        private void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            if (App.PirateFlagCheck(App.CertificateFlags))
            {
                RegistrationStatus.OpenBuyLink();
                return;
            }

            // email and password are set only from a loaded certificate. After the CertInfo
            // fallback both stay null, so the general account page opens instead.
            if (email is not null && password is not null)
            {
                var cb = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password));
                App.OpenWebLink(
                    $"https://secure.vendor.example/user/renew/product/license/{key}/key/{cb}");
            }
            else
            {
                App.OpenWebLink(
                    "https://secure.vendor.example/user");
            }
        }


        /// <summary>
        /// The semi-bold face is applied only when the main window uses the regular Inter UI
        /// family, so the headings match that font. With any other font the headings keep the font
        /// from the markup.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var _MW2DemiFont = new FontFamily(
                new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

            if (App.MWPMainWindow is not null)
            {
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlkTitle.FontFamily =
                        _MW2DemiFont;

                    TxtBlkRenewHeader.FontFamily =
                        _MW2DemiFont;

                    TxtBlkActivateHeader.FontFamily =
                        _MW2DemiFont;
                }
            }
        }
    }
}
