/*
 * Shows the trial or expired registration panel. It fills its header from the language file and
 * passes that binding on to the activation-key control. Its two click handlers open a web page and
 * the buy link. On load it switches the title to a semi-bold font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
	/// <summary>
	/// User control for when MWP is in trial or expired
	/// </summary>
	public partial class FreeRegistration : UserControl
	{
		private const string LanguageXMLSection = "Language/Registration";

		public FreeRegistration()
		{
			InitializeComponent();
		}

		public void BindToLanguageFile()
		{
			TxtBlkActivateHeader.Text = App.FindLanguageString(LanguageXMLSection, "Activate", "@HeaderTrial");

			MWPActivateKey.BindToLanguageFile();
		}

		private void GetItFree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			App.OpenWebLink("https://www.trialpay.com/stores/fenrorex/mailwasherpro?tid=TRIALPAY_TID");
		}

		private void BuyItNow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			RegistrationStatus.OpenBuyLink();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			var mainWindowFont = new FontFamily(new System.Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
			// The title changes only when a main window exists and uses the Inter UI font;
			// otherwise it keeps its XAML font.
			if (App.MWPMainWindow is not null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
			{
				txtblcTitle.FontFamily = mainWindowFont;
			}
		}
	}
}
