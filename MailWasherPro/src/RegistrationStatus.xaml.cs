/*
 * Shows the licence state as a status line with a clickable link, and picks which purchase page to
 * open. The host calls SetTrialMode, SetFreeMode or SetRegisteredMode; each sets the text and the
 * isRegistered flag that BtnLink_Click reads later. OpenBuyLink is static, so the countdown
 * controls use it too. It tries its choices in a fixed order: the promo page for the IsPirate or
 * free build, then an offer based on install age, then a link stored in res.dat, then the registry
 * check in IsMailWasherUpgrade. The first choice that opens a link stops the search.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MailWasherPro
{
    public partial class RegistrationStatus : UserControl
    {
        private const string LanguageXMLSection = "Language/Registration/StatusBar";
        private bool isRegistered;
        private const string FirstDayRegisterLink = "https://secure.vendor.example/cart/items/obf/1d7GgqiU0c3cgYzK1qHOmGiVoZGfwp3V3-GQjq3V4tCdg57a1tPa";
        private const string LastChanceRegisterLink = "https://secure.vendor.example/cart/items/obf/1d7GgqiU0c3cgYzK1qHOmGiVoZGfwp3V3-GQjq3V4tCdhp_O1tPa";

        public event MWPEventDelegates.NoArgEventDelegate BuyClicked;

        public event MWPEventDelegates.NoArgEventDelegate RenewClicked;

        public RegistrationStatus()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Returns true only when the current user's Prefs key exists and holds a non-empty
        /// "registration key" value. A missing key, a missing value or an empty string gives false.
        /// OpenBuyLink uses the result to choose between the promo cart and the plain cart.
        /// </summary>
        public static bool IsMailWasherUpgrade()
        {
            var flag = false;
            var localKey = Registry.CurrentUser.OpenSubKey(@"Software\FenroRex\MailWasher Pro\Prefs");
            if (localKey != null)
            {
                var currentVersion = localKey.GetValue("registration key", null);
                if (currentVersion != null && !string.IsNullOrEmpty(currentVersion.ToString()))
                {
                    flag = true;
                }
            }

            return flag;
        }


        /// <summary>
        /// Zero or negative days use the expired wording. For example, 5 days replaces "[$Num]"
        /// with "5". Both branches clear isRegistered, so the link takes the buy path.
        /// </summary>
        public void SetTrialMode(int daysRemaining)
        {
            isRegistered = false;

            if (daysRemaining > 0)
            {
                TxtBlkText.Text = App.FindLanguageString(LanguageXMLSection, "Trial", "Text").Replace("[$Num]",
                    daysRemaining.ToString());
            }
            else
            {
                TxtBlkText.Text = App.FindLanguageString(LanguageXMLSection, "Trial/Text", "@Expired");
            }

            TxtBlkLink.Text = App.FindLanguageString(LanguageXMLSection, "Trial", "Link");
        }

        public void SetFreeMode()
        {
            isRegistered = false;
            TxtBlkText.Text = App.FindLanguageString(LanguageXMLSection, "Free", "Text");
            TxtBlkLink.Text = App.FindLanguageString(LanguageXMLSection, "Free", "Link");
        }

        public void SetRegisteredMode()
        {
            isRegistered = true;
            TxtBlkText.Text = App.FindLanguageString(LanguageXMLSection, "Registered", "Text");
            TxtBlkLink.Text = App.FindLanguageString(LanguageXMLSection, "Registered", "Link");
        }

        /// <summary>
        /// Registered users only raise RenewClicked and the host handles it. Everyone else gets the
        /// purchase page before BuyClicked is raised. Either event may have no subscribers.
        /// </summary>
        private void BtnLink_Click(object sender, RoutedEventArgs e)
        {
            if (isRegistered)
            {
                RenewClicked?.Invoke(this);
            }
            else
            {
                OpenBuyLink();
                BuyClicked?.Invoke(this);
            }
        }


        /// <summary>
        /// The flag records whether any step has already opened a page, so each later step runs
        /// only while it is still false. The pirate and free-build cases return early and skip the
        /// install-date offers altogether.
        /// </summary>
        public static void OpenBuyLink()
        {
            if (App.MWPMainWindow.IsPirate)
            {
                App.OpenWebLink(
                    "https://secure.vendor.example/cart/items/add/mw2010-1-12/promo/FREE-PRO-UPGRADE");
                return;
            }


            if (App.IsFreeVersion)
            {
                App.OpenWebLink(
                    "https://secure.vendor.example/cart/items/add/mw2010-1-12/promo/FREE-PRO-UPGRADE");
                return;
            }

            var flag = false;
            var installedDate2 = App.MWPMainWindow.GetInstalledDate();
            if (installedDate2 != null)
            {
                var now = DateTime.Now;
                var timeSpan = now.Subtract(installedDate2.Value);


                // GetOffer maps the days since install, including fractions, to an offer section.
                // Any section other than FirstDay or LastChance leaves the flag false and falls
                // through to the next steps.
                switch (FirstDayRegister.GetOffer(timeSpan.TotalDays))
                {
                    case FirstDayRegister.OfferSection.FirstDay:
                        if (!string.IsNullOrEmpty(FirstDayRegisterLink))
                        {
                            App.OpenWebLink(
                                FirstDayRegisterLink);
                            flag = true;
                        }

                        break;
                    case FirstDayRegister.OfferSection.LastChance:
                        if (!string.IsNullOrEmpty(LastChanceRegisterLink))
                        {
                            App.OpenWebLink(
                                LastChanceRegisterLink);
                            flag = true;
                        }

                        break;
                }
            }

            // res.dat is read only when no offer opened. Only its first line is used; it is
            // decrypted and opened as a URL. An empty line, or a decrypt or open that throws,
            // leaves the flag false, so the registry fallback still runs.
            var xPath = $"{App.MWPCommonAppDataDirectory}{System.IO.Path.DirectorySeparatorChar}res.dat";
            if (!flag && System.IO.File.Exists(xPath))
            {
                using (var streamReader = new System.IO.StreamReader(xPath))
                {
                    var text = streamReader.ReadLine();
                    if (!string.IsNullOrEmpty(text))
                    {
                        try
                        {
                            text = Encryption.DecryptTrialKey(text);
                            App.OpenWebLink(text);
                            flag = true;
                        }
                        catch (Exception)
                        {
                            flag = false;
                        }
                    }
                }
            }

            // This is the last fallback. The registry check decides between the upgrade promo cart
            // and the standard cart.
            if (!flag)
            {
                if (IsMailWasherUpgrade())
                {
                    App.OpenWebLink(
                        "https://secure.vendor.example/cart/items/add/mw2010-1-12/promo/FREE-PRO-UPGRADE");
                }
                else
                {
                    App.OpenWebLink(
                        "https://secure.vendor.example/cart/items/add/mw2010");
                }
            }
        }
    }
}
