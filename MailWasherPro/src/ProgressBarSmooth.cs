/*
 * Attached property that animates a ProgressBar's Value toward each newly set SmoothValue over 2.5
 * seconds rather than jumping there; SetSmoothValue stores the target and the change callback
 * starts the animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace MailWasherPro
{
	public class ProgressBarSmooth
	{
		public static double GetSmoothValue(DependencyObject obj)
		{ return (double)obj.GetValue(SmoothValueProperty); }

		public static void SetSmoothValue(DependencyObject obj, double value)
		{ obj.SetValue(SmoothValueProperty, value); }

		public static readonly DependencyProperty SmoothValueProperty = DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(ProgressBarSmooth), new PropertyMetadata(0.0d, new PropertyChangedCallback(changing)));

		public static void changing(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			{
				TimeSpan dur = new TimeSpan(0,0,0,2,500);
				// Compose blends this animation with any still running, so rapid updates chain
				// smoothly instead of restarting.
				var anim = new DoubleAnimation((double)e.OldValue, (double)e.NewValue, dur);
				(d as ProgressBar).BeginAnimation(ProgressBar.ValueProperty, anim, HandoffBehavior.Compose);
			}
		}
	}
}
