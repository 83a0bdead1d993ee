/*
 * Provides the settings tab's save panel: a Save button whose clicks are passed on through
 * SaveClick, a progress bar, a Stop button and a feedback line. The parent reacts to SaveClick,
 * then calls DisplaySaveSuccess, which disables Save and shows a green localized message, or
 * DisplaySaveFailure, which shows the given error in red. The controls are also exposed directly
 * so the parent can drive progress and stop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro
{
	/// <summary>
	/// Internal class to manage a Usercontrol to let the user verify and save changes in Settings tab
	/// </summary>

	public partial class SaveSettings : UserControl
	{
        /// <summary>
        /// Raised with the button's own sender and arguments; nothing is raised without a listener.
        /// </summary>
        public event RoutedEventHandler SaveClick;

		//constructor to create an instance of this UserControl

		public SaveSettings()
		{
			InitializeComponent();

            // In the dark high-contrast theme the panel takes the system background brush instead
            // of its default.
            if(App.IsHighContrastDark)
                BdrContent.Background = App.SystemBackgroundBrush;
		}

        public ProgressBar SaveProgressBar
		{
            get
            {
                return PrgBarSave;
            }
		}

        public TextBlock Feedback
		{
            get
            {
                return TxtBlkFeedback;
            }
		}

        public Button SaveButton
		{
            get
            {
                return BtnSave;
            }
		}

        public Button StopButton
        {
            get
            {
                return BtnStop;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The panel does no saving itself; the listener does the work and reports back through
            // the Display methods.
            if (SaveClick != null)
                SaveClick(sender, e);
        }

        //interface functions

        public void DisplaySaveFailure(string error)
        {
            // The colour is set here, so it stays red until something else changes FeedbackColour.
            TxtBlkFeedback.Text = error;
            TxtBlkFeedback.Foreground = Brushes.Red;
        }

        public void BindToLanguageFile()
        {
            BtnSave.Content = App.FindLanguageString("Language/SettingsTab", "SavePanel", "@SaveText");
            string saveText = App.FindLanguageString("Language/SettingsTab", "SavePanel", "@SaveText");
            // Upper-cases the label only when the lookup returned text; otherwise the raw value
            // set above stays.
            if(!String.IsNullOrEmpty(saveText))
                BtnSave.Content = saveText.ToUpper();
        }

        public void DisplaySaveSuccess()
        {
            // Disabled again after a save, so Save stays off until the parent sets SaveEnabled on
            // a new change.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            TxtBlkFeedback.Foreground = Brushes.Green;
        }

        //Properties to initialise the display state

        public bool SaveEnabled //access to control whether the Save button is effectively dissabled until the user has made some changes
        {
            get
            {
                return BtnSave.IsEnabled;
            }
            set
            {
                BtnSave.IsEnabled = value;
            }
        }

        public string FeedbackText
        {
            get
            {
                return TxtBlkFeedback.Text;
            }
            set
            {
                TxtBlkFeedback.Text = value;
            }
        }

        public Brush FeedbackColour
        {
            get
            {
                return TxtBlkFeedback.Foreground;
            }
            set
            {
                TxtBlkFeedback.Foreground = value;
            }
        }
    }
}
