/*
 * Modal password dialog for one email account: the constructor records the account and whether the
 * outgoing or incoming password is being asked for, and OK writes the typed password onto the
 * account. An outgoing password is always saved to the accounts XML. An incoming one is saved only
 * when "remember" is both checked and visible. The dialog result tells the caller whether OK or
 * close was pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Threading;
using MailWasherPro;
namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for PasswordPrompt.xaml
	/// </summary>
	public partial class PasswordPrompt : Window
	{
		private const string LanguageXMLSection = "Language/PasswordPrompt";
		
		EmailAccount account = null;
		ManualResetEvent testAccountEvent = null;
		bool isOutgoing = false;
		
		public PasswordPrompt(EmailAccount account, bool isOutgoing)
		{
			InitializeComponent();
            if (App.IsHighContrastDark)
            {
                // In high-contrast dark mode the window's own resource definitions are dropped, so
                // they no longer apply to its controls.
                this.Resources.Clear();
            }
			this.account = account;
			this.isOutgoing = isOutgoing;
			
			testAccountEvent = new ManualResetEvent(false);
			
			if (isOutgoing) {
				// Outgoing passwords are saved on OK whether or not this box is ticked, so the box
				// is hidden.
				ChkRememberPassword.Visibility = Visibility.Hidden;
            }

			BindToLanguageFile();
		}

		private void BindToLanguageFile()
		{
			LblPassword.Content = account.AccountName + " " + App.FindLanguageStringUppercase(LanguageXMLSection, "@Text");
			ChkRememberPassword.Content = App.FindLanguageString(LanguageXMLSection, "Remember", "@Text");
		}
		
		public bool ShowRememberPassword {
			set {
				// Collapsed removes the box from layout. Either hidden state stops the XML save in
				// BtnOK_Click, which checks IsVisible.
				ChkRememberPassword.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}
		
        
		private void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
				this.DragMove();
		}
		
		private void BtnOK_Click(object sender, RoutedEventArgs e)
		{
			// Change events stay off while the password fields are set, and ResetChanged runs
			// before they are turned back on, so the edit is not reported as a pending change.
			account.ChangeEventEnabled = false;
			
			if (isOutgoing) {
				account.OutgoingPassword = TxtBxPassword.Password;
				EmailAccountSettingsTabLayout.SaveAccountsToXML(MWPMainWindow.GetAccounts(), true, null);
			}else{
				account.RememberPassword = ChkRememberPassword.IsChecked.Value;
				account.Password = TxtBxPassword.Password; // set it here because it is a local variable until saved to XML.
				
				// A ticked but hidden box does not save anything.
				if (account.RememberPassword && ChkRememberPassword.IsVisible) {
					EmailAccountSettingsTabLayout.SaveAccountsToXML(MWPMainWindow.GetAccounts(), true, null);
				}
			}
			account.ResetChanged();
			account.ChangeEventEnabled = true;
			// Setting DialogResult closes the dialog and makes ShowDialog return true.
			DialogResult = true;
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Focus();
			TxtBxPassword.Focus();
			if (App.MWPMainWindow != null) {
                borderCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
				if(App.MWPMainWindow.InterUIUsed)
				{
					LblPassword.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
				}
			}
		}

		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void TxtBxPassword_GotFocus(object sender, RoutedEventArgs e)
		{
			// Clears any earlier feedback message once the user returns to the password box.
			LblFeedback.Content = null;
		}

		private delegate void XThreadNoArgsDelegate();
	}
}
