/*
 * Wraps a slider in a user control: callers set the header, reset-button text and default value
 * through write-only properties, and read or set the slider position as a rounded int. Slider
 * value changes are passed on to subscribers through SliderChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamRatingSlider.xaml
    /// </summary>
    public partial class SpamRatingSlider : UserControl
    {
        #region Fields (1)

        /// <summary>
        /// Stays 0 until DefaultValue is set; the reset button writes it back to the slider.
        /// </summary>
        int defaultValue;

        #endregion Fields

        #region Constructors (1)

        public SpamRatingSlider()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Properties (4)

        public int SliderValue
        {
            // Rounds the slider's double value, so 4.6 reads as 5.
            get { return (int)Math.Round(SldrSpamTool.Value); }
            set { SldrSpamTool.Value = value; }
        }

        public int DefaultValue
        {
            set { defaultValue = value; }
        }

        public string HeaderText
        {
            set { txtblkTitle.Text = value; }
        }

        public string ResetText
        {
            set
            {
                string setText = value;
                // Null or empty text is put on the button unchanged; other text is upper-cased.
                if (!string.IsNullOrEmpty(setText))
                    setText = setText.ToUpper();
                BtnReset.Content = setText;
            }
        }

        #endregion Properties

        #region Events (1)

        public event RoutedEventHandler SliderChanged;

        #endregion Events

        void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            SldrSpamTool.Value = defaultValue;
        }

        private void SldrSpamTool_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Passes on the slider's own sender and change arguments; the null check skips raising
            // when nobody has subscribed.
            if (SliderChanged != null)
                SliderChanged(sender, e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

    }
}
