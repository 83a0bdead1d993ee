/*
 * Creates the overview bar from its XAML; in dark high-contrast mode it discards the control's own
 * resources, so resource lookups fall back to ancestor and application resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for OverviewBar.xaml
    /// </summary>
    public partial class OverviewBar : UserControl
    {
        public OverviewBar()
        {
            InitializeComponent();
            if (App.IsHighContrastDark)
                Resources.Clear();
        }
    }
}
