/*
 * A draggable progress window for re-evaluation. The host sets Total and then Count as items are
 * processed, and listens for StopRequested from the stop button. A Total of -1 switches to an
 * indeterminate bar with the counts and stop button hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for ReEvaluateProgress.xaml
	/// </summary>
	public partial class ReEvaluateProgress : Window
	{
		public event MWPEventDelegates.NoArgEventDelegate StopRequested;

		public ReEvaluateProgress()
		{
			this.InitializeComponent();

			if (App.IsHighContrastDark)
			{
				// Removes the window's local resources, so lookups fall back to application and
				// system resources in dark high contrast.
				this.Resources.Clear();
			}

			this.BindToLanguageFile();
		}

		private void BindToLanguageFile()
		{
		}

		private void Drag(object sender, MouseButtonEventArgs e)
		{
			// DragMove is called only while the button is still pressed.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		private void BtnStop_Click(object sender, RoutedEventArgs e)
		{
			if (this.StopRequested != null)
			{
				this.StopRequested(this);
			}
		}

		/// <summary>
		/// Write-only. The value -1 is a marker for unknown progress, and any other value becomes
		/// the bar Maximum and the total label.
		/// </summary>
		public int Total
		{
			set
			{
				if (value == -1)
				{
					this.LblCount.Visibility = Visibility.Collapsed;
					this.LblSeparator.Visibility = Visibility.Collapsed;
					this.LblTotal.Visibility = Visibility.Collapsed;
					this.BtnStop.Visibility = Visibility.Collapsed;
					this.PrgBrStatus.IsIndeterminate = true;
				}
				else
				{
					this.LblCount.Visibility = Visibility.Visible;
					this.LblSeparator.Visibility = Visibility.Visible;
					this.LblTotal.Visibility = Visibility.Visible;
					this.BtnStop.Visibility = Visibility.Visible;
					this.PrgBrStatus.IsIndeterminate = false;
					// With Maximum set to the total, Count maps directly onto the bar. For
					// example, Total 200 and Count 50 fill a quarter of it.
					this.PrgBrStatus.Maximum = value;
					this.LblTotal.Content = value;
				}
			}
		}

		public int Count
		{
			set
			{
				this.PrgBrStatus.Value = value;
				this.LblCount.Content = value;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (App.MWPMainWindow != null)
			{
				// Takes the main window's custom caption colour, and its semibold font when Inter
				// UI is in use, so the dialog matches it.
				borderCaption.Background = App.MWPMainWindow.CustomBackground;
				borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

				if (App.MWPMainWindow.InterUIUsed)
				{
					LblHeader.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
				}
			}
		}
	}
}
