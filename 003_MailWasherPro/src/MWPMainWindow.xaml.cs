using System.Windows;

namespace MailWasherPro
{
    /// <summary>
    /// The main window (App.MWPMainWindow).
    /// </summary>
    public partial class MWPMainWindow : Window
    {
        public MWPMainWindow()
        {
            InitializeComponent();
        }
    }
}
