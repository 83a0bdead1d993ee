/*
 * Row control for one filter in the filter preview list, showing the filter's text, a colour
 * swatch and an edit button that appears only while the row is selected. TextContent, IsSelected
 * and FilterColour are dependency properties whose change callbacks update the named XAML
 * elements. Clicking the edit button re-raises the click as EditClick for the hosting list. Colour
 * strings are parsed by one BrushConverter shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro {
    public partial class FiltersPreviewInlineManager : System.Windows.Controls.UserControl {
        /// <summary>
        /// Raised with the button as sender and the original click arguments, so a handler can mark
        /// those arguments handled.
        /// </summary>
        public event RoutedEventHandler EditClick;

        public FiltersPreviewInlineManager() {
            this.InitializeComponent();
            // Must follow InitializeComponent, since BtnEdit is created by the XAML; the button
            // stays hidden until the row is selected.
            IsEditButtonVisible = false;
        }

        #region TextContent
        public string TextContent {
            get { return (string)GetValue(TextContentProperty); }
            set { SetValue(TextContentProperty, value); }
        }
        // Using a DependencyProperty as the backing store for TextContent.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TextContentProperty =
            DependencyProperty.Register("TextContent", typeof (string), typeof (FiltersPreviewInlineManager),
                                        new PropertyMetadata(null, OnTextContentChanged));
        // ReSharper disable UnusedParameter.Local
        private static void OnTextContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = (FiltersPreviewInlineManager)d;
            control.TextControl.Text = (string)e.NewValue;
        }
        #endregion
        #region TextControl
        public TextBlock TextControl {
            get { return this.TxtBlkTextContent; }
        }
        #endregion
        #region IsSelected
        public bool IsSelected {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
        // Using a DependencyProperty as the backing store for IsSelected.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof (bool), typeof (FiltersPreviewInlineManager),
                                        new UIPropertyMetadata(false, OnIsSelectedChanged));
        // ReSharper disable UnusedParameter.Local
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = (FiltersPreviewInlineManager)d;

            // Selection toggles only the edit button; both branches set the text to normal weight.
            if ((bool)e.NewValue) {
                control.IsEditButtonVisible = true;
                control.BoldText = false;
            } else {
                control.IsEditButtonVisible = false;
                control.BoldText = false;
            }
        }
        #endregion
        #region FilterColour
        public string FilterColour {
            get { return (string)GetValue(FilterColourProperty); }
            set { SetValue(FilterColourProperty, value); }
        }
        // Using a DependencyProperty as the backing store for FilterColour.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty FilterColourProperty =
            DependencyProperty.Register("FilterColour", typeof (string), typeof (FiltersPreviewInlineManager),
                                        new UIPropertyMetadata(null, OnFilterColourChanged));
        private static void OnFilterColourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = (FiltersPreviewInlineManager)d;
            // Clearing the property passes null, which SetFilterColour ignores, so the swatch
            // keeps its last fill.
            control.SetFilterColour(e.NewValue as string);
        }
        public void SetFilterColour(string colour) {
            if (!string.IsNullOrEmpty(colour)) {
                try {
                    // Accepts any string BrushConverter understands, such as a named colour like
                    // Red or a hex form like #FF0000. Both of these yield a solid brush.
                    this.RectColour.Fill = (Brush)FiltersPreviewInlineManager.brushConverter.ConvertFromString(colour);
                } catch {
                    // if the colour fails to convert set it to transparent
                    RectColour.Fill = Brushes.Transparent;
                }
            }
        }
        #endregion
        #region IsEditButtonVisible
        public bool IsEditButtonVisible {
            get { return this.BtnEdit.Visibility == Visibility; }
            // Hidden rather than Collapsed keeps the button's layout space, so the row does not
            // reflow when the selection changes.
            set { this.BtnEdit.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }
        #endregion
        #region BoldText
        public bool BoldText {
            set { this.TxtBlkTextContent.FontWeight = value? FontWeights.Bold : FontWeights.Normal; }
        }
        #endregion
        // ReSharper disable UnusedParameter.Local
        private void BtnEdit_Click(object sender, RoutedEventArgs e) {
            // With no subscriber, the click is dropped.
            if (this.EditClick != null) {
                this.EditClick(sender, e);
            }
        }

        /// <summary>
        /// Static initializers run before the first instance is built, so the converter is ready
        /// for the first colour callback even though it is declared last.
        /// </summary>
        private static BrushConverter brushConverter = new BrushConverter();
    }
}
