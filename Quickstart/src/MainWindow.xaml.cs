/*
 * Shows the main window minimized as a tool window that stays out of the taskbar, then closes it
 * about one second after it loads, using a one-shot timer whose callback passes Close to the
 * window's dispatcher thread.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

using Xceed.Wpf.DataGrid;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.Xml;
using Xceed.Wpf.DataGrid.Views;

namespace Quickstart
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the timer created in Window_Loaded so it stays referenced while pending.
        /// </summary>
        private System.Threading.Timer timer;
        IntPtr windowHandle;

        public MainWindow()
        {
            Licenser.LicenseKey = "YOUR-XCEED-LICENSE-KEY";
            InitializeComponent();
            WindowState = System.Windows.WindowState.Minimized;
            WindowStyle = System.Windows.WindowStyle.ToolWindow;
            SourceInitialized += new System.EventHandler(MainWindow_SourceInitialized);
            var x = DataRowComparer.Default;
            var y = new FolderBrowserDialog();
            y.Dispose();
            var z = new XmlDocument();
            var s = new System.Windows.Forms.Integration.ElementHost();
            s.Dispose();
        }

        void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            ShowInTaskbar = false;
        }

        private void CloseTimerCallback(object o)
        {
            XThreadClose();
        }

        delegate void XThreadNoArgsDelegate();

        // Call Close() on the Dispatch Thread
        private void XThreadClose()
        {
            // Invoke blocks the timer's thread-pool thread until Close has run on the UI thread;
            // calling Close directly there would throw a cross-thread access error.
            this.Dispatcher.Invoke(new XThreadNoArgsDelegate(this.Close));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Due time 1000 ms with period Timeout.Infinite fires the callback exactly once.
            timer = new System.Threading.Timer(CloseTimerCallback, null, 1000, Timeout.Infinite);
        }
    }
}
