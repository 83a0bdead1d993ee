/*
 * A splash control with two clickable actions: one opens the constant offer link in a browser, and
 * the other opens the purchase page through RegistrationStatus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FreePreviewSplash.xaml
    /// </summary>
	public partial class FreePreviewSplash : UserControl
    {
        /// <summary>
        /// The address that GetItFree_MouseLeftButtonUp hands to App.OpenWebLink.
        /// </summary>
        public const string TrialPayLink = "https://www.trialpay.com/stores/fenrorex/mailwasherpro?tid=TRIALPAY_TRACKING_ID";
        public FreePreviewSplash()
        {
            this.InitializeComponent();
            // Insert code required on object creation below this point.
        }

        private void GetItFree_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.OpenWebLink(TrialPayLink);
        }

        private void BuyItNow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MailWasherPro.RegistrationStatus.OpenBuyLink();
        }


    }
}
