/*
 * Dialog window that shows an upper-cased header, a message, an optional icon and up to three
 * buttons. A button is shown only when its label is given. The constructor fills in the content
 * and subscribes to session-switch notifications. Window_Loaded then copies the main window's font
 * and brushes and applies high-contrast overrides. The button that closed the dialog is recorded
 * both in DialogResult and in the Result property, so callers can tell Cancel from Optional even
 * though both set DialogResult to false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

using Microsoft.Win32;

namespace MailWasherPro
{
    public partial class MessagePrompt : Window
    {
        /// <summary>
        /// Undetermined remains the result when the dialog is closed by the caption close button or
        /// by a console disconnect.
        /// </summary>
        public enum MessagePromptResult
        {
            Undetermined,
            OK,
            Cancel,
            Optional
        }

        public enum MessagePromptIcon
        {
            Warning,
            Unsaved,
            None
        }

        private MessagePromptResult result;

        /// <summary>
        /// Semibold face loaded from the application's resources; it is applied only by
        /// UpdateSemiboldControls.
        /// </summary>
        FontFamily InterSemiBoldFontFamily = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

        public MessagePrompt(Window owner, string message, string header, string labelOK, string labelCancel, string labelOptional, MessagePromptIcon icon)
        {
            string strUpper = "";

            InitializeComponent();

            // Clearing the window's own dictionary makes later lookups, such as FindResource for
            // the icon brushes, fall through to application-level resources.
            if (App.IsHighContrastDark)
            {
                this.Resources.Clear();
            }

            this.Owner = owner;

            result = MessagePromptResult.Undetermined;

            LblHeader.Content = header;

            // Null or empty headers skip ToUpper, which would throw on null; ToUpper follows the
            // current culture.
            strUpper = header;
            if (!string.IsNullOrEmpty(strUpper))
            {
                strUpper = strUpper.ToUpper();
            }
            LblHeader.Content = strUpper;


            TxtBxMessage.Text = message;

            // A null or empty label collapses the button so it takes no layout space. For example,
            // passing null for labelOptional leaves only OK and Cancel visible.
            if (!String.IsNullOrEmpty(labelOK))
            {
                strUpper = labelOK;
                if (!string.IsNullOrEmpty(strUpper))
                {
                    strUpper = strUpper.ToUpper();
                }

                BtnOK.Content = strUpper;
                BtnOK.Visibility = Visibility.Visible;
            }
            else
            {
                BtnOK.Visibility = Visibility.Collapsed;
            }

            if (!String.IsNullOrEmpty(labelCancel))
            {
                strUpper = labelCancel;
                if (!string.IsNullOrEmpty(strUpper))
                {
                    strUpper = strUpper.ToUpper();
                }
                BtnCancel.Content = strUpper;
                BtnCancel.Visibility = Visibility.Visible;
            }
            else
            {
                BtnCancel.Visibility = Visibility.Collapsed;
            }

            if (!String.IsNullOrEmpty(labelOptional))
            {
                strUpper = labelOptional;
                if (!string.IsNullOrEmpty(strUpper))
                {
                    strUpper = strUpper.ToUpper();
                }
                BtnOptional.Content = strUpper;
                BtnOptional.Visibility = Visibility.Visible;
            }
            else
            {
                BtnOptional.Visibility = Visibility.Collapsed;
            }

            // FindResource throws if the key is not found, and the "as Brush" cast gives a null
            // fill if the resource is not a Brush.
            switch (icon)
            {
                case MessagePromptIcon.Unsaved:
                    RectIcon.Fill = FindResource("Unsaved") as Brush;
                    break;
                case MessagePromptIcon.Warning:
                    RectIcon.Fill = FindResource("Invalid") as Brush;
                    break;
                case MessagePromptIcon.None:
                    RectIcon.Visibility = Visibility.Collapsed;
                    break;
            }

            // SystemEvents is static and would keep this window reachable, so the handler is
            // removed when the window closes.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Closed += (s, args) => SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog, and Result stays
            // Undetermined; on a window not shown modally, WPF throws instead.
            if (e.Reason == SessionSwitchReason.ConsoleDisconnect)
            {
                this.DialogResult = false;
            }
        }


        public MessagePromptResult Result
        {
            get { return result; }
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Result is left Undetermined, which callers can treat like a dismissal.
            this.DialogResult = false;
            this.Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            result = MessagePromptResult.OK;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            result = MessagePromptResult.Cancel;
            this.Close();
        }

        private void BtnOptional_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is false as for Cancel; only Result tells the two apart.
            this.DialogResult = false;
            result = MessagePromptResult.Optional;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                if (App.MWPMainWindow.FontFamily != null)
                {
                    this.FontFamily = App.MWPMainWindow.FontFamily;
                }
                brdCaption.Background = App.MWPMainWindow.Resources["MainWindowBackground"] as Brush;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
                // The semibold face is applied only when the main window's font source matches
                // this exact string.
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    UpdateSemiboldControls();
                }

                // Applied after the main-window brushes so the system colours win; clearing the
                // button styles falls back to default button styling.
                if (App.IsHighContrastDark)
                {
                    brdCaption.Background = SystemColors.ActiveCaptionBrush;
                    borderContent.Background = SystemColors.AppWorkspaceBrush;
                    TxtBxMessage.Foreground = SystemColors.InfoTextBrush;
                    BtnCancel.Style = null;
                    BtnOK.Style = null;
                    BtnOptional.Style = null;
                }
            }
        }

        void UpdateSemiboldControls()
        {
            LblHeader.FontFamily = InterSemiBoldFontFamily;
            BtnOK.FontFamily = InterSemiBoldFontFamily;
            BtnCancel.FontFamily = InterSemiBoldFontFamily;
            BtnOptional.FontFamily = InterSemiBoldFontFamily;
        }

        
    }
}
