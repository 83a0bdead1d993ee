/*
 * Builds a modal warning dialog whose header, button labels and optional don't-show-again checkbox
 * are set by the caller. It reports the choice through DialogResult: true only for OK, false for
 * Cancel or the close button. Message setters reveal each text area only when it is assigned, and
 * after closing the caller can read DontShowAgain.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace MailWasherPro
{
    public partial class WarningPrompt
    {
        public WarningPrompt(Window owner, string header, string labelOK, string labelCancel, string dontShowAgainText)
        {
            InitializeComponent();

            if (App.IsHighContrastDark)
            {
                Resources.Clear();
            }

            Owner = owner;
            // The header is shown in upper case; null or empty is passed through unchanged.
            if (!string.IsNullOrEmpty(header))
            {
                header = header.ToUpper();
            }

            LblHeader.Content = header;
            // A null or empty label hides that button; Hidden keeps its space, so the other button
            // does not shift.
            if (!string.IsNullOrEmpty(labelOK))
            {
                BtnOK.Content = labelOK;
                BtnOK.Visibility = Visibility.Visible;
            }
            else
            {
                BtnOK.Visibility = Visibility.Hidden;
            }
            if (!string.IsNullOrEmpty(labelCancel))
            {
                BtnCancel.Content = labelCancel;
                BtnCancel.Visibility = Visibility.Visible;
            }
            else
            {
                BtnCancel.Visibility = Visibility.Hidden;
            }
            if (!string.IsNullOrEmpty(dontShowAgainText))
            {
                ChkBxDontShowAgain.Content = dontShowAgainText;
            }
            else
            {
                // Without text, the checkbox is hidden rather than shown empty.
                ChkBxDontShowAgain.Visibility = Visibility.Hidden;
            }
        }

        public string MessageText
        {
            set
            {
                TxtBxMessageText.Text = value;
                // Showing each area on assignment lets callers fill in only the message parts they
                // need.
                TxtBxMessageText.Visibility = Visibility.Visible;
            }
        }

        public string MessageTextBold
        {
            set
            {
                TxtBxMessageTextBold.Text = value;
                TxtBxMessageTextBold.Visibility = Visibility.Visible;
            }
        }

        public string MessageDetail
        {
            set
            {
                TxtBxMessageDetail.Text = value;
                TxtBxMessageDetail.Visibility = Visibility.Visible;
            }
        }

        public bool DontShowAgain
        {
            get
            {
                return (bool)ChkBxDontShowAgain.IsChecked;
            }
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // OK is the only path that sets DialogResult to true, so it is the only way to report
            // acceptance.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                brdCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

                // Uses the Inter semi-bold font for the header when the main window has that UI
                // font in use.
                if (App.MWPMainWindow.InterUIUsed)
                {
                    LblHeader.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }
        }
    }
}
