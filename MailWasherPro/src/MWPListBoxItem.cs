/*
 * A WPF list box row that puts a 16-pixel icon column beside a text label in a two-column grid.
 * The icon is a filled rectangle or a bitmap, and a third rectangle takes their place while the
 * row is marked unsaved. The row also holds an account object, three completion flags and an icon
 * state, which it only stores and returns. The second class is an adorner that shows any content
 * in a ContentPresenter over an element at an integer offset, and it asks its adorner layer to lay
 * out again each time the offset changes.
 */
using MailWasherPro;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MailWasherPro
{
    public class MWPListBoxItem : ListBoxItem
    {
        public enum IconState { None, Invalid };

        /// <summary>
        /// One brush shared by every item. The first item built while App.MWPMainWindow is non-null
        /// loads it from the "Unsaved" resource. Items built before that get a null fill.
        /// </summary>
        private static Brush unsavedBrush;

        private Rectangle rectDefaultIcon = new Rectangle();
        private Image imgDefaultIcon = new Image();
        private Rectangle rectUnsavedIcon = new Rectangle();

        private Label lblTextContent = new Label();

        private EmailAccount account;
        /// <summary>
        /// These flags are only stored and exposed. Nothing in this class reads them.
        /// </summary>
        private bool firstGeneralCompletion, firstIncomingCompletion, firstOutgoingCompletion;
        private IconState itemState;

        public MWPListBoxItem()
        {
            Grid grid = new Grid();

            ColumnDefinition cd1 = new ColumnDefinition();
            ColumnDefinition cd2 = new ColumnDefinition();

            // The Auto column takes the width of the widest icon, and the Star column gives the
            // rest of the row to the label.
            cd1.Width = new GridLength(1, GridUnitType.Auto);
            grid.ColumnDefinitions.Add(cd1);

            cd2.Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions.Add(cd2);

            TextBlock invisBlock = new TextBlock();

            // Fixes the layout system's wrong internal semantic reading, cosmetic, no other use
            Grid.SetColumn(invisBlock, 0);
            Grid.SetColumnSpan(invisBlock, 2);

            grid.Children.Add(invisBlock);

            // All three icons share column 0 and overlap, so their Visibility settings decide
            // which one shows. Children added later draw on top.
            grid.Children.Add(rectDefaultIcon);
            grid.Children.Add(imgDefaultIcon);
            grid.Children.Add(rectUnsavedIcon);
            grid.Children.Add(lblTextContent);

            // The image stays collapsed until IsUnsaved is set to false, which makes it and the
            // default rectangle visible.
            imgDefaultIcon.Visibility = System.Windows.Visibility.Collapsed;

            Grid.SetColumn(rectUnsavedIcon, 0);
            if(App.MWPMainWindow != null && unsavedBrush == null)
                unsavedBrush = FindResource("Unsaved") as Brush;
            rectUnsavedIcon.Fill = unsavedBrush;
            rectUnsavedIcon.Width = rectUnsavedIcon.Height = 16;
            // Hidden, unlike Collapsed, keeps the icon's 16-pixel slot in the Auto column, so the
            // row layout does not shift when IsUnsaved toggles.
            rectUnsavedIcon.Visibility = System.Windows.Visibility.Hidden;

            rectUnsavedIcon.Margin = new Thickness(5.0, 0.0, 0.0, 0.0);

            itemState = IconState.None;

            Grid.SetColumn(rectDefaultIcon, 0);
            rectDefaultIcon.Width = rectDefaultIcon.Height = 16;

            Grid.SetColumn(imgDefaultIcon, 0);
            imgDefaultIcon.Width = imgDefaultIcon.Height = 16;
            imgDefaultIcon.Stretch = Stretch.Fill;
            imgDefaultIcon.Visibility = Visibility.Collapsed;

            Grid.SetColumn(lblTextContent, 1);
            Grid.SetColumnSpan(lblTextContent, 2);

            // The 10-pixel left padding separates the text from the icon. The 5-pixel bottom
            // padding matches the bottom margin that SetDefaultIconBrush gives the icon by
            // default.
            lblTextContent.Padding = new Thickness(10.0, 0.0, 0.0, 5.0);
            lblTextContent.VerticalContentAlignment = VerticalAlignment.Center;

            this.Content = grid;
            this.HorizontalAlignment = HorizontalAlignment.Stretch;

            // The style lookup is skipped when no main window exists, the same guard used for the
            // brush above.
            if(App.MWPMainWindow != null)
                Style = FindResource("ListBoxItemSettings1") as Style;        
        }

        /// <summary>
        /// The text weight does not depend on selection. This handler and OnUnselected both reset
        /// it to Normal before the base handler runs.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            lblTextContent.FontWeight = FontWeights.Normal;
           
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            lblTextContent.FontWeight = FontWeights.Normal;
            
            base.OnUnselected(e);
        }

        public void SetDefaultIconBrush(Brush brush)
        {
            SetDefaultIconBrush(brush, true);
        }

        /// <summary>
        /// With addMargin true, the icon gets 5 pixels of margin on the left and bottom, matching
        /// the unsaved icon's left inset. With false, it sits flush in the cell. The one-argument
        /// overload passes true.
        /// </summary>
        public void SetDefaultIconBrush(Brush brush, bool addMargin)
        {
            rectDefaultIcon.Fill = brush;
            if(addMargin)
                rectDefaultIcon.Margin = new Thickness(5.0, 0.0, 0.0, 5.0);
            else
                rectDefaultIcon.Margin = new Thickness(0.0);
        }

        /// <summary>
        /// This does not change visibility. HasDefaultImage reports only whether a Source has been
        /// set.
        /// </summary>
        public void SetDefaultImage(BitmapImage bmpImg)
        {
            imgDefaultIcon.Source = bmpImg;
        }

        public bool HasDefaultImage
        {
            get { return imgDefaultIcon.Source != null; }
        }

        public bool FirstGeneralCompletion
        {
            get { return firstGeneralCompletion; }
            set { firstGeneralCompletion = value; }
        }

        public bool FirstIncomingCompletion
        {
            get { return firstIncomingCompletion; }
            set { firstIncomingCompletion = value; }
        }

        public bool FirstOutgoingCompletion
        {
            get { return firstOutgoingCompletion; }
            set { firstOutgoingCompletion = value; }
        }

        /// <summary>
        /// Write-only. The tooltip can only appear while the unsaved icon is visible.
        /// </summary>
        public String UnsavedTooltip
        {
            set { rectUnsavedIcon.ToolTip = value; }
        }

        public EmailAccount Account
        {
            get { return account; }
            set { account = value; }
        }

        /// <summary>
        /// Returns the ToString of the label content, or null when there is none. Since the setter
        /// stores a string, setting "Inbox" reads back as "Inbox".
        /// </summary>
        public string TextContent
        {
            get 
            {
                if (lblTextContent.Content != null)
                    return lblTextContent.Content.ToString();
                else
                    return null;
            }

            set { lblTextContent.Content = value; }
        }

        public bool IsUnsaved
        {
            get { return rectUnsavedIcon.Visibility == System.Windows.Visibility.Visible; }
            // Setting true shows the unsaved icon and hides both default icons. Setting false does
            // the reverse. The getter is true only while the unsaved icon is Visible, and it
            // starts out Hidden.
            set
            {
                rectUnsavedIcon.Visibility = (value == true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                rectDefaultIcon.Visibility = imgDefaultIcon.Visibility = (value == true) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            }
        }

        public IconState ItemState
        {
            get { return itemState; }
            set { itemState = value; }
        }
    }

    public class AdornerContentPresenter : Adorner
    {
        /// <summary>
        /// This holds the single presenter. GetVisualChild and VisualChildrenCount expose it so WPF
        /// renders it.
        /// </summary>
        private VisualCollection _Visuals;
        private ContentPresenter _ContentPresenter;

        /// <summary>
        /// Offsets from the adorned element's origin, applied in ArrangeOverride.
        /// </summary>
        private int topOffset, leftOffset;

        public AdornerContentPresenter(UIElement adornedElement)
            : base(adornedElement)
        {
            _Visuals = new VisualCollection(this);
            _ContentPresenter = new ContentPresenter();
            _Visuals.Add(_ContentPresenter);
        }

        public AdornerContentPresenter(UIElement adornedElement, Visual content)
            : this(adornedElement)
        {
            this.Content = content;
        }

        public int TopOffset
        {
            get { return topOffset; }
            set { topOffset = value; this.UpdatePosition(); }
        }

        public int LeftOffset
        {
            get { return leftOffset; }
            set { leftOffset = value; this.UpdatePosition(); }
        }

        private void UpdatePosition()
        {
            // Parent is null until the adorner is added to a layer. Setting an offset before that
            // only stores the value.
            AdornerLayer adorner = (AdornerLayer)this.Parent;
            if (adorner != null)
            {
                // Update makes the layer lay out this element's adorners again, so ArrangeOverride
                // picks up the new offsets.
                adorner.Update(this.AdornedElement);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _ContentPresenter.Measure(constraint);
            return _ContentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (!finalSize.IsEmpty)
            {
                double width = finalSize.Width;
                double height = finalSize.Height;

                // Arrangement is skipped for NaN or infinite sizes, and the last RenderSize is
                // returned instead. Example: offsets left 4 and top 10 with a 100 by 20 final size
                // place the content at Rect(4, 10, 100, 20).
                if (!double.IsNaN(width) && !double.IsInfinity(width) && !double.IsNaN(height) && !double.IsInfinity(height))
                {
                    _ContentPresenter.Arrange(new Rect(this.leftOffset, this.topOffset, width, height));
                }
            }
            return _ContentPresenter.RenderSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return _Visuals[index];
        }

        protected override int VisualChildrenCount
        {
            get { return _Visuals.Count; }
        }

        /// <summary>
        /// Accepts any object. The two-argument constructor routes its Visual through this setter.
        /// </summary>
        public object Content
        {
            get { return _ContentPresenter.Content; }
            set { _ContentPresenter.Content = value; }
        }
    }
}
