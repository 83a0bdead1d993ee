/*
 * Pairs a slider with a text box that shows and edits the same integer rating. Slider moves
 * rewrite the text. Typed text is parsed, clamped to the slider's range, and written back when
 * Enter is pressed or focus leaves the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for EmailRatingSlider.xaml
	/// </summary>
	public partial class EmailRatingSlider : UserControl
	{
		#region Member Variables

		bool allowChange = true;

		#endregion

		#region Properties

		public int SliderValue
		{
			// Reads a rounded value, so a slider at 3.6 reports 4.
			get { return (int)Math.Round(slider.Value); }
			set { slider.Value = value; }
		}

		public bool AllowChange
		{
			get { return allowChange; }
			set { allowChange = value; }
		}

		#endregion

		#region Constructors

		public EmailRatingSlider()
		{
			InitializeComponent();
		}

		#endregion

		#region Event Handlers

		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			TxtBxRating.Text = Math.Round(e.NewValue).ToString("0");
		}

		private void TxtBxRating_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				UpdateSliderFromString(TxtBxRating.Text);
			}
		}

		/// <summary>
		/// Ignores text that doesn't parse. Values beyond the slider's limits are clamped to them:
		/// with Maximum 10, typing 25 sets 10.
		/// </summary>
		private void UpdateSliderFromString(string newVal)
		{
			double newValDouble;
			if (double.TryParse(newVal, out newValDouble))
			{
				if (newValDouble < slider.Minimum)
				{
					newValDouble = slider.Minimum;
				}
				else if (newValDouble > slider.Maximum)
				{
					newValDouble = slider.Maximum;
				}
				slider.Value = newValDouble;
			}
		}

		private void TxtBxRating_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			string completeNewString = e.Text;

			// Blocks single typed characters that are neither digits nor '-'. Input of more than
			// one character is let through and left to the parse step.
			if (completeNewString.Length == 1 && !char.IsDigit(completeNewString, 0) && completeNewString[0] != '-')
			{
				e.Handled = true;
			}
		}

		private void TxtBxRating_LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateSliderFromString(TxtBxRating.Text);
		}

		#endregion
	}
}
