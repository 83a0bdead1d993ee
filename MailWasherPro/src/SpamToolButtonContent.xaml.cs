/*
 * Button content that shows a signed rating number in a label, with colour by sign and an infinity
 * form for the extreme value. The instance methods choose between hiding the label, showing ±∞ for
 * ±999, and formatting the number through the static helpers, which are public so other code can
 * format its own labels. Good and spam brushes are looked up lazily from the main window's
 * resources and cached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamToolButtonContent.xaml
    /// </summary>
    public partial class SpamToolButtonContent : UserControl
    {
        #region Colours
        /// <summary>
        /// These stay null until the main window exists and holds the resource; once found, they
        /// are kept for the rest of the process.
        /// </summary>
        private static Brush goodBrush = null;
        private static Brush spamBrush = null;
        #endregion

        public SpamToolButtonContent()
        {
            InitializeComponent();
        }

        public static Brush GoodBrush
        {
            get
            {
                // FindResource throws if the key is found nowhere in the lookup chain. A resource
                // that isn't a Brush yields null and is looked up again on the next read.
                if (goodBrush == null && App.MWPMainWindow != null)
                    goodBrush = App.MWPMainWindow.FindResource("Good") as Brush;
                return goodBrush;
            }
        }

        public static Brush SpamBrush
        {
            get
            {
                if (spamBrush == null && App.MWPMainWindow != null)
                    spamBrush = App.MWPMainWindow.FindResource("Warning") as Brush;
                return spamBrush;
            }
        }

        #region static helper methods

        /// <summary>
        /// Label text gets an explicit '+' for positive values, while negative values carry their
        /// own '-'. Example: 7 with useThreshold false shows '+7' in green, -3 shows '-3' in red,
        /// and 0 shows '0' in black. With useThreshold true, a negative value at or above
        /// SpamThreshold, or a positive one at or below GoodThreshold, is drawn black instead.
        /// </summary>
        public static void SetOrbContent(int value, Label label, System.Windows.Shapes.Rectangle rect, bool useThreshold)
        {
            SetOrbColour(value, rect, useThreshold);
            if (value < 0)
            {
                label.Content = value.ToString();
                label.Foreground = (useThreshold && value >= FilterWeights.SpamThreshold) ? Brushes.Black : Brushes.Red;
            }
            else if (value > 0)
            {
                label.Content = "+" + value.ToString();
                label.Foreground = (useThreshold && value <= FilterWeights.GoodThreshold) ? Brushes.Black : Brushes.Green;
            }
            else
            {
                label.Content = value.ToString();
                label.Foreground = Brushes.Black;
            }
        }
        private static void SetOrbColour(int value, System.Windows.Shapes.Rectangle rect, bool useThreshold)
        {
            if (useThreshold)
            {
                if (value >= FilterWeights.GoodThreshold)
                {
                    Brush brush = GoodBrush;
                }
                else if (value <= FilterWeights.SpamThreshold)
                {
                    Brush brush = SpamBrush;
                }
            }
            else
            {
                if (value > 0)
                {
                    Brush brush = GoodBrush;
                }
                else if (value < 0)
                {
                    Brush brush = SpamBrush;
                }
            }
        }
        /// <summary>
        /// Shows '+∞' in green when good is true, otherwise '-∞' in red.
        /// </summary>
        public static void SetOrbInfinity(bool good, System.Windows.Shapes.Rectangle rect, Label label)
        {
            if (good)
            {
                Brush brush = GoodBrush;
                label.Content = "+∞";
                label.Foreground = Brushes.Green;
            }
            else
            {
                Brush brush = SpamBrush;
                label.Content = "-∞";
                label.Foreground = Brushes.Red;
            }
        }
        #endregion

        public void SetIntValue(int value)
        {
            SetIntValue(value, true);
        }
        /// <summary>
        /// Zero with hideEvalOnZero hides the label without changing its text. ±999 goes through
        /// SetOrbInfinity. Every other value goes through SetOrbContent without thresholds, so its
        /// colour follows the sign only. Example: SetIntValue(-999) shows '-∞' in red.
        /// </summary>
        public void SetIntValue(int value, bool hideEvalOnZero)
        {
            if (value == 0 && hideEvalOnZero)
            {
                this.LblValue.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (Math.Abs(value) == 999)
            {
                SetOrbInfinity(value > 0, null, this.LblValue);
                this.LblValue.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                SetOrbContent(value, this.LblValue, null, false);
                this.LblValue.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Hides the label and leaves its text untouched; the value is not shown.
        /// </summary>
        public void SetIntValueNoLabel(int value)
        {
            this.LblValue.Visibility = System.Windows.Visibility.Hidden;
        }

        public void ClearRatingValue() => ClearRatingValue(null);

        public void ClearRatingValue(int? clearedContent)
        {
            ClearRatingValue(clearedContent, true);
        }
        /// <summary>
        /// A null clearedContent blanks the label; otherwise the number is written as plain text,
        /// with no sign formatting or colour change. Visibility follows hideEvalOnZero whatever the
        /// content, so the shorter overloads leave the label hidden.
        /// </summary>
        public void ClearRatingValue(int? clearedContent, bool hideEvalOnZero)
        {
            if (clearedContent == null)
                this.LblValue.Content = "";
            else
                this.LblValue.Content = ((int)clearedContent).ToString();

            this.LblValue.Visibility = hideEvalOnZero ? Visibility.Hidden : Visibility.Visible;
        }
    }
}
