/*
 * Runs a modal warning about the mail client's server-copy settings. The caller sets
 * IsCloseClientMode before showing it, which picks the language subsection, the texts and which
 * controls are visible. The caller then reads DialogResult: the action button gives true, while
 * the close and ignore buttons give false. Both the action and ignore buttons store the "don't
 * show again" choice in PopupDisplaySettings. On load, the window copies the main window's
 * background brush and, when used, its font.
 */
using MailWasherPro.Utils;
using System.Windows;
using System.Windows.Input;

namespace MailWasherPro
{
    public partial class WarningServerCopySetting : Window
    {
        public WarningServerCopySetting()
        {
            this.InitializeComponent();

            // Clears the window's local resources in dark high-contrast mode, so resource lookups
            // fall back to those defined outside the window.
            if (App.IsHighContrastDark)
            {
                this.Resources.Clear();
            }
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is only called while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // store the setting in userspace settings
            PopupDisplaySettings.ShowMailPrefsWarning = !this.ChkBxDontShowAgain.IsChecked.Value;
            // True tells the caller to carry out the action that the warning describes.
            this.DialogResult = true;
        }

        public bool IsCloseClientMode
        {
            set
            {
                string baseSection = "Language/MailPrefsPopup";
                // The header is read before a suffix is added to baseSection, so it is the same in
                // both modes.
                this.LblHeader.Content = App.FindLanguageStringUppercase(baseSection, "@Header");

                // Close-client mode hides the description, checkbox and ignore button, leaving
                // only the warning and the action button, with texts from the "/CloseMailClient"
                // subsection.
                if (value)
                {
                    // quit mail client
                    baseSection += "/CloseMailClient";
                    this.TxtBlkDescription.Visibility = ChkBxDontShowAgain.Visibility = Visibility.Collapsed;
                    this.BtnIgnore.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // leave mail going over server setting - but without deleting mails from server
                    baseSection += "/LeaveMessageWarning";
                    this.TxtBlkDescription.Text = App.FindLanguageString(baseSection, "Description").Replace("[$Client]", MailPrefs.GetClientDisplayName());
                    this.ChkBxDontShowAgain.Content = App.FindLanguageString(baseSection, "DontShowAgain", "@Text");
                    this.TxtBlkDescription.Visibility = ChkBxDontShowAgain.Visibility = Visibility.Visible;
                    this.BtnIgnore.Visibility = Visibility.Visible;
                    this.BtnIgnore.Content = App.FindLanguageStringUppercase(baseSection, "IgnoreButton", "@Text");
                }
                // Runs for both modes after the suffix is chosen, so the warning text and action
                // label come from the selected subsection, with [$Client] replaced by the client's
                // display name.
                App.SetFormatTextContent(TxtBlkWarning.Inlines, App.FindLanguageString(baseSection, "WarningText").Replace("[$Client]", MailPrefs.GetClientDisplayName()));

                this.BtnAction.Content = App.FindLanguageStringUppercase(baseSection, "ActionButton", "@Text");
            }
        }

        private void BtnIgnore_Click(object sender, RoutedEventArgs e)
        {
            // store the setting in userspace settings
            PopupDisplaySettings.ShowMailPrefsWarning = !this.ChkBxDontShowAgain.IsChecked.Value;

            // Caller decides what to do here.
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a main window the caption and border keep the colours set in XAML.
            if (App.MWPMainWindow != null)
            {
                this.borderCaption.Background = App.MWPMainWindow.CustomBackground;
                this.borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

                if (App.MWPMainWindow.InterUIUsed)
                {
                    this.LblHeader.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }
        }
    }
}
