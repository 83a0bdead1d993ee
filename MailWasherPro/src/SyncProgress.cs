/*
 * Shows sync progress with a header, a progress bar and a stop button, driven by the owner through
 * write-only properties. Total sets the bar's maximum, or with -1 makes the bar indeterminate and
 * hides the stop button. Count advances the bar. CurrentSyncItem fills the item name into a header
 * template read from the language file. Stop disables its button and raises StopRequested, and the
 * next Count enables it again.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MailWasherPro.Utils;

#endregion

namespace MailWasherPro
{
    /// <summary>
    ///     Interaction logic for SyncProgress.xaml
    /// </summary>
    public partial class SyncProgress
    {
        #region Fields

        /// <summary>
        /// Header template with a "[$Name]" placeholder; BindToLanguageFile replaces it with the
        /// language-file text.
        /// </summary>
        private string headerFormat = "Syncing accounts...";

        #endregion

        #region Special Functions

        public SyncProgress()
        {
            InitializeComponent();

            if (App.IsHighContrastDark) Resources.Clear();

            BindToLanguageFile();
        }

        private FontFamily InterSemiBoldFontFamily = new FontFamily(
          new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"),
          "./#Inter Semi Bold");


        #endregion

        #region Method Implementations

        private void BindToLanguageFile()
        {
            var section = "Language/SettingsTab/EmailAccountSettings/SyncProgress";

            // The initial header comes from its own entry and stays until CurrentSyncItem is first
            // set.
            LblHeader.Content = App.FindLanguageStringUppercase(section, "@InitialText");
            headerFormat = App.FindLanguageString(section, "@Header");

            BtnStop.Content = App.FindLanguageStringUppercase(section, "StopButton", "@Text");
            BtnStop.ToolTip = App.FindLanguageString(section, "StopButton", "ToolTip");
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// The button is disabled until the next Count, so the stop request is not raised twice.
        /// </summary>
        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            BtnStop.IsEnabled = false;
            StopRequested?.Invoke(this);
        }

        #region Accessors/Modifiers

        /// <summary>
        /// For example, the template "Syncing [$Name]" with "Inbox" gives "SYNCING INBOX". An empty
        /// value or template leaves the header unchanged.
        /// </summary>
        public string CurrentSyncItem
        {
            set
            {
                if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(headerFormat))
                {
                    var strHeader = headerFormat.Replace("[$Name]", value);
                    strHeader = strHeader.ToUpper();

                    LblHeader.Content = strHeader;
                }
            }
        }

        public int Total
        {
            set
            {
                // -1 is the only special value; any other number becomes the bar maximum and shows
                // the stop button.
                if (value == -1)
                {
                    BtnStop.Visibility = Visibility.Hidden;
                    PrgBrStatus.IsIndeterminate = true;
                }
                else
                {
                    BtnStop.Visibility = Visibility.Visible;
                    PrgBrStatus.IsIndeterminate = false;
                    PrgBrStatus.Maximum = value;
                }
            }
        }

        public bool IsIndeterminate
        {
            set => PrgBrStatus.IsIndeterminate = value;
        }

        /// <summary>
        /// Setting a count always leaves indeterminate mode and re-enables the stop button.
        /// </summary>
        public int Count
        {
            set
            {
                if (PrgBrStatus.IsIndeterminate) PrgBrStatus.IsIndeterminate = false;

                PrgBrStatus.Value = value;

                if (!BtnStop.IsEnabled) BtnStop.IsEnabled = true;
            }
        }

        #endregion

        #endregion

        #region Event Handlers

        /// <summary>
        /// Raised by BtnStop_Click with this window as the argument.
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate StopRequested;

        #endregion

        #region Methods

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                // Apply main window font
                if (App.MWPMainWindow.FontFamily != null) FontFamily = App.MWPMainWindow.FontFamily;

                // Get background colour depending on settings
                brdCaption.Background = App.MWPMainWindow.Resources["MainWindowBackground"] as Brush;

                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    UpdateSemiboldControls();
                }
            }
        }

        private void UpdateSemiboldControls()
        {
            LblHeader.FontFamily = InterSemiBoldFontFamily;
            BtnStop.FontFamily = InterSemiBoldFontFamily;
        }
        #endregion
    }
}
