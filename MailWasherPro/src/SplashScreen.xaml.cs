/*
 * Builds the startup splash window and chooses its image and size. The per-user registration file
 * is used when it exists, otherwise the system one, and the free build with neither file present
 * shows the free-edition image instead of the XAML default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            this.InitializeComponent();
            
            string userRegFile = App.UserRegistrationFile;
            string systemRegFile = App.RegistrationFile;
            // The system path is taken as a fallback without checking it, so the test below sees a
            // missing file only when neither file exists.
            string regFile = System.IO.File.Exists(userRegFile) ? userRegFile : systemRegFile;
            if (App.IsFreeVersion && !System.IO.File.Exists(regFile))
            {
                ImgSplash.Source = new BitmapImage(new Uri("pack://application:,,,/MWPResources/Images/ProductVersionFree.png"));
            }
                                    
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.WinDisplayScale > 1)
            {
                // Example: at a display scale of 2 the 440 base width becomes 220.
                Width = 440 / App.WinDisplayScale;
            }
            
        }

        
    }
}
