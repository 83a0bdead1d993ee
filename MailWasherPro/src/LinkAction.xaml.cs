/*
 * Code-behind for a small link-style user control that shows a text and an icon brush supplied
 * through two dependency properties, and switches the cursor to a hand while the pointer is over
 * its panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
	public partial class LinkAction : UserControl
	{
		public LinkAction()
		{
			InitializeComponent();
		}

		// Private

		private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
		{
			this.Cursor = Cursors.Hand;
		}

		private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
		{
			// Null clears the local cursor, so the inherited cursor applies again.
			this.Cursor = null;
		}

		// Public

		#region TextContentProperty

		public static readonly DependencyProperty TextContentProperty = DependencyProperty.Register("TextContent", typeof(string), typeof(LinkAction), new UIPropertyMetadata(null));

		public string TextContent
		{
			get
			{
				return (string)GetValue(TextContentProperty);
			}
			set
			{
				SetValue(TextContentProperty, value);
			}
		}
		#endregion

		#region IconProperty

		/// <summary>
		/// Registered with a null default, so XAML can bind or style the brush like the text.
		/// </summary>
		public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(Brush), typeof(LinkAction), new UIPropertyMetadata(null));

		public Brush Icon
		{
			get
			{
				return (Brush)GetValue(IconProperty);
			}
			set
			{
				SetValue(IconProperty, value);
			}
		}
		#endregion
	}
}
