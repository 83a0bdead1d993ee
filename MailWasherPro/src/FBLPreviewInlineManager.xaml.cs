/*
 * Row control for a friends-list or blacklist entry, showing the entry text and a delete button
 * that appears only while the row is selected. TextContent and IsSelected are dependency
 * properties whose change callbacks push values into the named XAML elements. A click on the
 * delete button is re-raised as DeleteClick for the hosting list to act on.
 */
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro {
    public partial class FBLPreviewInlineManager : System.Windows.Controls.UserControl {
        /// <summary>
        /// Raised with the button as sender and the original click arguments, so the handler
        /// decides which entry to remove.
        /// </summary>
        public event RoutedEventHandler DeleteClick;

        public FBLPreviewInlineManager() {
            this.InitializeComponent();
            // Must follow InitializeComponent, because BtnDelete only exists once the XAML is
            // loaded; the button starts hidden until the row is selected.
            IsDeleteButtonVisible = false;
        }

        #region TextContent
        public string TextContent {
            get { return (string)GetValue(TextContentProperty); }
            set { SetValue(TextContentProperty, value); }
        }
        // Using a DependencyProperty as the backing store for TextContent.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TextContentProperty =
            DependencyProperty.Register("TextContent", typeof(string), typeof(FBLPreviewInlineManager),
                                        new PropertyMetadata(null, OnTextContentChanged));
        // ReSharper disable UnusedParameter.Local
        private static void OnTextContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // With a null default, this callback only runs once a value is actually set, so a row
            // that is never given text keeps whatever its XAML shows.
            var control = (FBLPreviewInlineManager)d;
            control.TextControl.Text = (string)e.NewValue;
        }
        #endregion
        #region IsSelected
        public bool IsSelected {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
        // Using a DependencyProperty as the backing store for IsSelected.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(FBLPreviewInlineManager),
                                        new UIPropertyMetadata(false, OnIsSelectedChanged));
        // ReSharper disable UnusedParameter.Local
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = (FBLPreviewInlineManager)d;

            // Selecting shows the delete button and deselecting hides it; both branches leave the
            // text at normal weight.
            if ((bool)e.NewValue) {
                control.IsDeleteButtonVisible = true;
                control.BoldText = false;
            } else {
                control.IsDeleteButtonVisible = false;
                control.BoldText = false;
            }
        }
        #endregion
        #region TextControl
        public TextBlock TextControl {
            get { return this.TxtBlkTextContent; }
        }
        #endregion
        #region IsDeleteButtonVisible
        public bool IsDeleteButtonVisible {
            get { return this.BtnDelete.Visibility == Visibility; }
            // Hidden rather than Collapsed keeps the button's layout space, so the row does not
            // reflow when the selection changes.
            set { this.BtnDelete.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }
        #endregion
        #region BoldText
        public bool BoldText {
            set { this.TxtBlkTextContent.FontWeight = value? FontWeights.Bold : FontWeights.Normal; }
        }

        #endregion
        // ReSharper disable UnusedParameter.Local
        private void BtnDelete_Click(object sender, RoutedEventArgs e) {
            DeleteClick?.Invoke(sender, e);
        }
    }
}
