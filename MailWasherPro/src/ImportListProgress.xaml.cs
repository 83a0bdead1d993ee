/*
 * Drives a small draggable progress window for importing or loading a friends or black list.
 * Header texts come from the language file. The owner sets the total and then the running count,
 * and the Stop button only raises StopRequested for the owner to act on. A total of -1 switches to
 * a spinning bar with the counts and Stop hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace MailWasherPro
{
    public partial class ImportListProgress
    {
        public enum ImportType
        {
            Import = 0,
            Load = 1
        };

        public ImportListProgress()
        {
            InitializeComponent();

            if (App.IsHighContrastDark)
            {
                // In the high-contrast dark theme, the window's own resources are dropped so its
                // controls use styles found higher up or the defaults.
                Resources.Clear();
            }

            BindToLanguageFile();
        }

        private void BindToLanguageFile()
        {
            string strPath = "Language/SettingsTab/SpamTools/FriendsAndBlacklist/ImportProgress";
            LblHeader.Content = App.FindLanguageStringUppercase(strPath, "@Text");
            LblSeparator.Content = App.FindLanguageStringUppercase(strPath, "@Separator");
            BtnStop.Content = App.FindLanguageStringUppercase(strPath, "StopButton", "@Text");
            BtnStop.ToolTip = App.FindLanguageString(strPath, "StopButton", "ToolTip");
        }

        public void SetImportType(ImportType type)
        {
            string strPath = "Language/SettingsTab/SpamTools/FriendsAndBlacklist/ImportProgress";

            // Load switches the header to the loading text; unlike the constructor's binding,
            // these strings are not uppercased.
            if (type == ImportType.Load)
                LblHeader.Content = App.FindLanguageString(strPath, "@LoadText");
            else
                LblHeader.Content = App.FindLanguageString(strPath, "@Text");
        }

        public event MWPEventDelegates.NoArgEventDelegate StopRequested;

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            StopRequested?.Invoke(this);
        }

        #region Properties
        public int ImportTotal
        {
            set
            {
                // -1 means the total is unknown: the bar becomes indeterminate and the count,
                // separator, total and Stop are hidden.
                if (value == -1)
                {
                    LblCount.Visibility = Visibility.Hidden;
                    LblSeparator.Visibility = Visibility.Hidden;
                    LblTotal.Visibility = Visibility.Hidden;
                    BtnStop.Visibility = Visibility.Hidden;
                    PrgBrImportStatus.IsIndeterminate = true;
                }
                else
                {
                    LblCount.Visibility = Visibility.Visible;
                    LblSeparator.Visibility = Visibility.Visible;
                    LblTotal.Visibility = Visibility.Visible;
                    BtnStop.Visibility = Visibility.Visible;
                    PrgBrImportStatus.IsIndeterminate = false;
                    // The total becomes the bar's maximum, so ImportCount fills it in proportion;
                    // for example, 50 of 200 shows a quarter.
                    PrgBrImportStatus.Maximum = value;
                    LblTotal.Content = value;
                }
            }
        }
        public bool IsIndeterminate
        {
            set
            {
                PrgBrImportStatus.IsIndeterminate = value;
            }
        }

        public int ImportCount
        {
            set
            {
                // Any count turns an indeterminate bar back into a normal one, even if no total
                // was set.
                if (PrgBrImportStatus.IsIndeterminate)
                {
                    PrgBrImportStatus.IsIndeterminate = false;
                }
                PrgBrImportStatus.Value = value;

                LblCount.Content = value;
            }
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                brdCaption.Background = App.MWPMainWindow.CustomBackground;
                brdContent.BorderBrush = App.MWPMainWindow.CustomBackground;
            }

            if (App.WinDisplayScale > 1)
            {
                // Narrows the layout by the display scale; at 1.5, the 320-unit width becomes
                // about 213.
                GrdLayout.Width = 320.0 / App.WinDisplayScale;
            }
        }
    }
}
