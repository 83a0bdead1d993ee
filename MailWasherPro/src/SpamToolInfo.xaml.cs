/*
 * Grouped tool panel made of a header, an expander line and a button whose content shows a rating.
 * Rating calls pass through to the button content and then restyle the header and expander text. A
 * click on the button is raised again as SpamToolButtonClick, with this control as the sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamToolInfo.xaml
    /// </summary>

    public partial class SpamToolInfo : UserControl
    {
        public event MWPEventDelegates.NoArgEventDelegate SpamToolButtonClick;

        public SpamToolInfo()
        {
            InitializeComponent();
        }

        public string HeaderText
        {
            get { return TxtBlkGroupHeader.Text; }
            set { TxtBlkGroupHeader.Text = value; }
        }
        public string ExpanderHeaderText
        {
            set { TxtBlkExpanderText.Text = value; }
        }
        public String BtnToolTip
        {
            set { BtnContent.ToolTip = value; }
        }

        private bool isHeaderBold = false;
        public bool IsHeaderBold
        {
            get { return isHeaderBold; }
            // The font weight is set to SemiBold whatever value is given; the value is only stored
            // for the getter.
            set
            {
                TxtBlkGroupHeader.FontWeight = System.Windows.FontWeights.SemiBold;
                isHeaderBold = value;
            }
        }
        public Visibility ExpanderHeaderVisibility
        {
            set { TxtBlkExpanderText.Visibility = value; }
        }
        public Brush ExpanderHeaderColour
        {
            set { TxtBlkExpanderText.Foreground = value; }
        }

        private void BtnTool_Click(object sender, RoutedEventArgs e)
        {
            if (SpamToolButtonClick != null)
                SpamToolButtonClick(this);
        }

        /// <summary>
        /// Replaces whatever was in the links panel. The content is cast with as, so anything other
        /// than a StackPanel is passed on as null.
        /// </summary>
        public void SetExpanderContent(object content)
        {
            StkPnlLinks.Children.Clear();
            StkPnlLinks.Children.Add(content as StackPanel);
        }

        public void SetIntValue(int value)
        {
            SetIntValue(value, true);
        }
        /// <summary>
        /// The expander text colour follows the sign only: green above zero, red below zero and
        /// black at zero, including ±999, which the button shows as infinity.
        /// </summary>
        public void SetIntValue(int value, bool hideEvalOnZero)
        {
            BtnContent.SetIntValue(value, hideEvalOnZero);
            TxtBlkGroupHeader.FontWeight = System.Windows.FontWeights.SemiBold;
            if (value > 0)
                TxtBlkExpanderText.Foreground = Brushes.Green;
            else if (value < 0)
                TxtBlkExpanderText.Foreground = Brushes.Red;
            else
                TxtBlkExpanderText.Foreground = Brushes.Black;
        }

        public void ClearRatingValue(int? clearedContent)
        {
            ClearRatingValue(clearedContent, true);
        }
        /// <summary>
        /// Unlike SetIntValue, this leaves the expander text colour as it was.
        /// </summary>
        public void ClearRatingValue(int? clearedContent, bool hideEvalOnZero)
        {
            BtnContent.ClearRatingValue(clearedContent, hideEvalOnZero);
            TxtBlkGroupHeader.FontWeight = System.Windows.FontWeights.SemiBold;
        }
    }
}
