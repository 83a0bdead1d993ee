using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MailWasherPro
{
    public partial class ReportViewer : Window
    {
        private const string LanguageXmlSection = "Language/ReportViewer";
        
        public ReportViewer(Window owner, string textContent)
        {
            InitializeComponent();

            // In high contrast dark mode the window's own resources are dropped so their styles do
            // not override the system colours.
            if (App.IsHighContrastDark)
                Resources.Clear();
            
            // The owner must be set before showing, because the XAML centres the dialog on its
            // owner.
            Owner = owner;
            TxtBxContent.Text = textContent;
            
            BindToLanguageFile();
        }

        /// <summary>
        /// Bind all interface elements to language file texts.
        /// </summary>
        public void BindToLanguageFile()
        {
            LblTitle.Content = App.FindLanguageStringUppercase(LanguageXmlSection, "@Header");

            BtnOK.Content = App.FindLanguageStringUppercase(LanguageXmlSection, "OKButton", "@Text");
        }        
        
        /// <summary>
        /// Drag & drop dialog.
        /// </summary>
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Focus();

            if (App.MWPMainWindow != null)
            {
                // Set custom background of the title bar of the dialog:
                borderCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

                // Set Inter font only if the Inter UI font is used:
                if (App.MWPMainWindow.InterUIUsed) LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
            }

            // Dividing by the scale keeps the physical size near the 500x600 design: at 1.25 scale
            // the dialog becomes 400x480 units, and at 1.5 about 333x400. At 100% the XAML size
            // stays.
            if (App.WinDisplayScale > 1)  // If the display scale is higher than 100%:
            {
                Width = 500 / App.WinDisplayScale;  // resize dialog:
                Height = 600 / App.WinDisplayScale;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog; false is used for both
            // OK and close.
            DialogResult = false;
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
