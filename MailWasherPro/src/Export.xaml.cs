/*
 * Runs an export dialog. The user picks a .mwp target path, and the ExportHelper created in the
 * constructor writes the export and reports back through its progress and finish events.
 * BtnExport_Click hides the options and starts the export. Exporter_ProgressUpdate fills the
 * progress bar and text. Exporter_ExportFinished restores the options and, unless the export was
 * aborted, selects the file in Explorer and closes with a true result. The window draws its own
 * caption and borders, so it handles dragging and edge resizing itself, using the handle captured
 * in Window_Loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MailWasherPro.Utils;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for Export.xaml
    /// </summary>
    public partial class Export : Window
    {
        /// <summary>
        /// Root section for every language lookup in this window; each key, such as "Description",
        /// is looked up beneath it.
        /// </summary>
        private const string LanguageXMLSection = "Language/Export";
        private ExportHelper exporter;
        public const int WM_SYSCOMMAND = 0x0112;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Fallback format used until BindToLanguageFile replaces it with the localized text from
        /// the constructor.
        /// </summary>
        private string exportProgressFormat = "Exporting...{0}";
        /// <summary>
        /// Stays IntPtr.Zero until Window_Loaded, so ResizeWindow has a real window handle only
        /// after the window has loaded.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        public Export()
        {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            if (App.IsHighContrastDark)
            {
                // Clearing the window's own resource dictionary drops its local styles, so
                // resource lookups fall through to application and system resources instead.
                this.Resources.Clear();
            }
            exporter = new ExportHelper();
            // Both handlers must be attached before any BeginExport call, or the window would miss
            // progress and completion.
            exporter.ExportFinished += new MWPEventDelegates.NoArgEventDelegate(Exporter_ExportFinished);
            exporter.ProgressUpdate += new ExportHelper.ProgressUpdateDelegate(Exporter_ProgressUpdate);

            BindToLanguageFile();
        }
        private void BindToLanguageFile()
        {
            // Turns the "[$File]" placeholder into a format slot so string.Format can insert the
            // current item later, e.g. "Exporting [$File]" becomes "Exporting {0}".
            this.exportProgressFormat= App.FindLanguageString(LanguageXMLSection, "Feedback/ExportProgressFormat").Replace("[$File]","{0}");
            this.LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Title");
            this.TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description");
            this.TxtBlkIncludeLearning.Text = App.FindLanguageString(LanguageXMLSection, "IncludeLearning/@Text");
            this.TxtBxWarning.Text = App.FindLanguageString(LanguageXMLSection, "IncludeLearning/Warning");
            this.TxtBlcExportLocation.Text = App.FindLanguageString(LanguageXMLSection, "Location/@Header");
            this.BtnBrowse.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Location/Browse/@Text");
            this.BtnExport.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Export/@Text");
            this.BtnCancel.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Cancel/@Text");
        }

        private void Exporter_ProgressUpdate(object sender, ExportHelper.ProgressUpdateArgs arg)
        {
            // Invoke runs the update on the window's UI thread and blocks the caller until it
            // finishes, so the controls are touched safely whichever thread raises the event.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.PrgBarProgress.Value = arg.Value;
                this.TxtBlkExportProgress.Text = string.Format(exportProgressFormat, arg.Text);
            }));
        }
        private void Exporter_ExportFinished(object sender)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Undoes the hiding done in BtnExport_Click. After an abort, this is the only
                // change, so the window stays open for another try.
                this.StkPnlMain.Visibility = System.Windows.Visibility.Visible;
                this.BtnExport.Visibility = System.Windows.Visibility.Visible;
                if (!exporter.HasAborted)
                {
                    string fullPath = TxtBxPath.Text;
                    if (!string.IsNullOrEmpty(fullPath))
                    {
                        // Explorer is opened only when the export actually produced the file at
                        // the typed path.
                        if (System.IO.File.Exists(fullPath))
                        {
                            string filename = App.GetFullSystemFilename("explorer.exe");
                            // The "/select," switch opens a folder window with the file
                            // highlighted. The path is quoted so spaces survive, and
                            // UseShellExecute is false so the resolved executable path is started
                            // directly.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filename, Arguments = "/select,\"" + fullPath + "\"", UseShellExecute=false});
                        }
                    }
                    // Setting DialogResult requires the window to have been shown with ShowDialog;
                    // the caller receives true only on a completed, non-aborted export.
                    this.DialogResult = true;
                    this.Close();
                }
            }));
        }
        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // A running export is aborted before the window closes, so it does not keep going
            // without a window to report to.
            if (exporter.IsExporting)
            {
                exporter.Abort();
            }
            this.DialogResult = false;
            this.Close();
        }
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // WindowInteropHelper returns a real handle only once the native window exists, which
            // is why it is read here rather than in the constructor.
            windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (App.MWPMainWindow != null)
            {
                // Every resize thumb and the caption share the main window's background, so this
                // dialog matches the main window's current theme.
                this.ThumbResizeE.Background = App.MWPMainWindow.CustomBackground;                
                this.ThumbResizeN.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeNE.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeNW.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeS.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeSE.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeSW.Background = App.MWPMainWindow.CustomBackground;
                this.ThumbResizeW.Background = App.MWPMainWindow.CustomBackground;
                this.borderCaption.Background = App.MWPMainWindow.CustomBackground;
                if (App.MWPMainWindow.InterUIUsed)
                {
                    LblHeader.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }
            // Narrows the window on scaled displays; e.g. with a scale of 1.25 the width becomes
            // 500 / 1.25 = 400.
            if (App.WinDisplayScale > 1)
            {
                this.Width = 500 / App.WinDisplayScale;
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            string fullPath = TxtBxPath.Text;
            // An empty path does nothing, so the export cannot start without a target.
            if (!string.IsNullOrEmpty(fullPath))
            {
                // Hiding the options panel and Export button keeps the user from changing settings
                // or starting a second export; Exporter_ExportFinished shows them again.
                this.StkPnlMain.Visibility = System.Windows.Visibility.Hidden;
                this.BtnExport.Visibility = System.Windows.Visibility.Hidden;
                this.BtnCancel.IsEnabled = true;
                exporter.BeginExport(fullPath, ChkBxIncludeLearning.IsChecked.Value);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so repeated clicks do not call Abort again while the export winds
            // down.
            this.BtnCancel.IsEnabled = false;
            exporter.Abort();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.DefaultExt = ".mwp";
            // The filter uses the "label|pattern" form, with the localized label shown to the user
            // and only *.mwp files listed.
            fileDialog.Filter = App.FindLanguageString(LanguageXMLSection, "ExportFileMask/@Text") + "|*.mwp";
            fileDialog.AddExtension = true;
            fileDialog.OverwritePrompt = true;
            bool? answer = fileDialog.ShowDialog();
            // ShowDialog returns null or false when the dialog is dismissed, and the typed path is
            // then left unchanged.
            if ((answer.HasValue) && (answer.Value))
            {
                this.TxtBxPath.Text = fileDialog.FileName;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // While exporting, Escape only aborts and the window stays open; otherwise it
                // behaves like the close button and returns false.
                if (exporter.IsExporting)
                {
                    exporter.Abort();
                }
                else
                {
                    BtnCloseWindow_Click(sender, e);
                }
            }
        }

        private void TxtBxPath_LostFocus(object sender, RoutedEventArgs e)
        {
            string path = TxtBxPath.Text;
            // Adds the extension when the user types a bare name, e.g. "backup" becomes
            // "backup.mwp".
            if (!string.IsNullOrEmpty(path) && !path.EndsWith(".mwp"))
            {
                TxtBxPath.Text = path + ".mwp";
            }
        }

        private void ThumbResizeN_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Top);
        }

        /// <summary>
        /// Each value is added to a base system command in ResizeWindow to choose the edge or
        /// corner being dragged.
        /// </summary>
        enum ResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8,
        }

        private void ResizeWindow(ResizeDirection direction)
        {
            // Sends WM_SYSCOMMAND with the base value 61440 plus the direction, e.g. Top (3) sends
            // 61443, which asks Windows to start sizing the window from that edge.
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)(61440 + (int)direction), IntPtr.Zero);
        }

        private void ThumbResizeW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Left);
        }

        private void ThumbResizeE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Right);
        }

        private void ThumbResizeS_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.Bottom);
        }

        private void ThumbResizeNW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.TopLeft);
        }

        private void ThumbResizeNE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.TopRight);
        }

        private void ThumbResizeSW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.BottomLeft);
        }

        private void ThumbResizeSE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeWindow(ResizeDirection.BottomRight);
        }
    }
}
