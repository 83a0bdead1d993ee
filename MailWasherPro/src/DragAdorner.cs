using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MailWasherPro
{
    /// <summary>
    /// The form of DragAdorner that follows the pointer: it adorns the drag scope (owner) and
    /// draws the element, or a copy of it painted through a VisualBrush, at LeftOffset/TopOffset.
    /// </summary>
    public partial class DragAdorner
    {
        public DragAdorner(UIElement owner, UIElement adornElement, bool useVisualBrush, double opacity) : base(owner)
        {
            _opacity = opacity;
            // Not hit-testable, so drag events under the pointer still reach the scope.
            IsHitTestVisible = false;
            if (useVisualBrush)
            {
                Child = new Rectangle
                {
                    Width = adornElement.RenderSize.Width,
                    Height = adornElement.RenderSize.Height,
                    Fill = new VisualBrush(adornElement) { Opacity = opacity }
                };
            }
            else
            {
                adornElement.Opacity = opacity;
                Child = adornElement;
            }
        }

        public double LeftOffset
        {
            get { return _offsetLeft; }
            set { _offsetLeft = value; UpdatePosition(); }
        }

        public double TopOffset
        {
            get { return _offsetTop; }
            set { _offsetTop = value; UpdatePosition(); }
        }

        private void UpdatePosition()
        {
            AdornerLayer layer = Parent as AdornerLayer;
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_offsetLeft, _offsetTop));
            return result;
        }
    }
}
