using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for LstBxItmAccountInlineManageControl.xaml
	/// </summary>
	public partial class LstBxItmAccountInlineManage : UserControl
	{
		/// <summary>
		/// Layout-only list item with no code-behind logic.
		/// </summary>
		public LstBxItmAccountInlineManage()
		{
			InitializeComponent();
		}
	}
}
