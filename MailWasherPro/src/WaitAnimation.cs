using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MailWasherPro
{
    /// <summary>
    /// Busy spinner: a ring of eight dots in the Foreground colour that turns while the control is
    /// visible. With LowQuality set it turns in eight steps a second instead of at the display's
    /// frame rate.
    /// </summary>
    public class WaitAnimation : UserControl
    {
        private const int DotCount = 8;
        private readonly RotateTransform rotation = new RotateTransform();

        public static bool LowQuality { get; set; }

        public WaitAnimation()
        {
            Canvas ring = new Canvas { Width = 16, Height = 16, RenderTransform = rotation, RenderTransformOrigin = new Point(0.5, 0.5) };
            for (int i = 0; i < DotCount; i++)
            {
                double angle = i * 2 * Math.PI / DotCount;
                Ellipse dot = new Ellipse { Width = 3, Height = 3, Opacity = (i + 1) / (double)DotCount };
                dot.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = this });
                Canvas.SetLeft(dot, 6.5 + 6 * Math.Sin(angle));
                Canvas.SetTop(dot, 6.5 - 6 * Math.Cos(angle));
                ring.Children.Add(dot);
            }
            Content = new Viewbox { Child = ring };
            IsVisibleChanged += (sender, e) => UpdateAnimation();
        }

        private void UpdateAnimation()
        {
            if (!IsVisible)
            {
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                return;
            }
            DoubleAnimation spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
            if (LowQuality)
            {
                Timeline.SetDesiredFrameRate(spin, DotCount);
            }
            rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }
}
