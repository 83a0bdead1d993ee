using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for LstBxItmEmailInlineManageControl.xaml
	/// </summary>
	public partial class LstBxItmEmailInlineManage : UserControl
	{
		/// <summary>
		/// Layout-only list item with no code-behind logic.
		/// </summary>
		public LstBxItmEmailInlineManage()
		{
			InitializeComponent();
		}
	}
}
