/*
 * A promotional banner control that shows a discount offer based on how long the program has been
 * installed. A caller picks the offer with GetOffer, passes it to SetOfferType, and the control
 * then loads its localized text. It raises CloseRequest when the user dismisses it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MailWasherPro.Utils;
namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FirstDayRegister.xaml
    /// </summary>
    public partial class FirstDayRegister : UserControl
    {
        public enum OfferSection
        {
            None,
            FirstDay,
            LastChance
        }
        public event MWPEventDelegates.NoArgEventDelegate CloseRequest;

        /// <summary>
        /// Only the two real offers have a percentage, so None must never be looked up;
        /// BindToLanguageFile skips it for that reason.
        /// </summary>
        static Dictionary<OfferSection, string> discount = new Dictionary<OfferSection, string>() {
        { OfferSection.FirstDay, "20"},
        { OfferSection.LastChance, "15" }
    };
        OfferSection currentOffer;
        /// <summary>
        /// The offer depends on days since install: 0.5 gives FirstDay, 3.5 gives LastChance, and
        /// 2, exactly 3 or exactly 4 give None.
        /// </summary>
        public static OfferSection GetOffer(double daysSinceInstall)
        {
            if (daysSinceInstall < 1)
            {//first day
                return OfferSection.FirstDay;
            }
            else if (daysSinceInstall > 3 && daysSinceInstall < 4)
            {//last chance
                return OfferSection.LastChance;
            }
            return OfferSection.None;
        }
        public FirstDayRegister()
        {
            this.InitializeComponent();
        }

        public void SetOfferType(OfferSection section)
        {
            currentOffer = section;
            BindToLanguageFile();
        }
        public void BindToLanguageFile()
        {
            if (currentOffer != OfferSection.None)
            {
                // Uses the enum name as the section, e.g. "Language/SpecialOffers/FirstDay".
                string langRoot = "Language/SpecialOffers/" + currentOffer.ToString();
                this.TxtBlkHeader.Text = App.FindLanguageString(langRoot, "Header");

                // The "[$Percentage]" placeholder is replaced with the offer's discount, e.g. "20"
                // for FirstDay.
                this.TxtBlkOffer.Text = App.FindLanguageString(langRoot, "Offer").Replace("[$Percentage]", discount[currentOffer]);
                this.TxtBlkPrompt.Text = App.FindLanguageString(langRoot, "Prompt");
            }
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no subscriber the close click does nothing.
            if (this.CloseRequest != null)
            {
                CloseRequest(this);
            }
        }
    }
}
