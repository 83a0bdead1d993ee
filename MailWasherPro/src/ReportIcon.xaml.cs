/*
 * A WPF user control whose visible content comes entirely from its paired XAML markup.
 */
using System.Net.Mail;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics;
using N = System.Diagnostics.Debug;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MailWasherPro {
    public partial class ReportIcon : UserControl {

        public ReportIcon() {
            // Builds the elements declared in the XAML; without this call the control renders
            // empty.
            InitializeComponent();
        }
    }
}
