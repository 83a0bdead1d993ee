/*
 * Gathers filter data to import, either from a file path or from pasted text, and passes that text
 * to the spam tools settings object. At construction the labels are localized, the fields are
 * reset to a default file path with an empty paste box, and the section headings may switch to a
 * semibold font. Import uses the path box first and reads the paste box only when the path box is
 * empty. The Import and Cancel buttons both hide the import panel through ImportVisible and
 * ShowExtraGrid(false). UpdateScale applies the main window's display scale slider to the whole
 * layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Settings;
using Xceed.Wpf.DataGrid.Views;
using Xceed.Wpf.DataGrid.Export;
using System.Windows.Threading;
using System.IO;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for ImportFilters.xaml
    /// </summary>
    public partial class ImportFilters : UserControl
    {
        #region public properties

        /// <summary>
        /// Wraps the path text box directly, with no validation; existence is checked only when
        /// Import runs.
        /// </summary>
        public string FilterPath
        {
            get { return this.TxtBxPath.Text; }
            set { this.TxtBxPath.Text = value; }
        }

        /// <summary>
        /// Holds the pasted filter text, which Import reads only while FilterPath is empty.
        /// </summary>
        public string ClipboardText
        {
            get { return this.TxtBxClipboard.Text; }
            set { this.TxtBxClipboard.Text = value; }
        }

        #endregion

        #region constructor

        public ImportFilters()
        {
            InitializeComponent();
            this.BindToLanguage();
            // ClearAll runs after the labels are localized, so a new control starts out pointing
            // at Filters.xml with an empty paste box.
            this.ClearAll();

            // The semibold face is loaded from application resources and applied only to the two
            // section headings, and only when the main window uses the Inter UI family.
            FontFamily FIMedium = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            // Semibold ger för klumpig text, slå på endast för User Control

            if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                this.TxtBlcFileImport.FontFamily = FIMedium;
                this.TxtBlcClipBoard.FontFamily = FIMedium;
            }
        }

        #endregion

        #region public methods

        public void ClearAll()
        {
            // For example, an application data directory of C:\Data gives C:\Data\Filters.xml on
            // Windows; because this default is never empty, the pasted text is ignored until the
            // user clears the path box.
            this.TxtBxPath.Text = App.MWPCommonAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Filters.xml";
            this.TxtBxClipboard.Text = "";
        }

        public void BindToLanguage()
        {
            string xmlSection = "Language/SettingsTab/SpamTools/ImportFilters";

            // The headings are localized only when the main window exists; the four button
            // captions are set in either case.
            if (App.MWPMainWindow != null)
            {
                TxtBlcFileImport.Text = App.FindLanguageString(xmlSection, "ImportFromFile", "@Text").ToUpper();
                TxtBlcClipBoard.Text = App.FindLanguageString(xmlSection, "ImportFromCopyPaste", "@Text").ToUpper();
            }

            this.BtnBrowse.Content = App.FindLanguageStringUppercase(xmlSection, "BrowseButton", "@Text");
            this.BtnPaste.Content = App.FindLanguageStringUppercase(xmlSection, "PasteButton", "@Text");
            this.BtnImport.Content = App.FindLanguageStringUppercase(xmlSection, "ImportButton", "@Text");
            this.BtnCancel.Content = App.FindLanguageStringUppercase(xmlSection, "CancelButton", "@Text");
        }

        private void BtnPaste_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the clipboard counts as empty text. An empty result leaves the
            // box unchanged, so a failed paste does not wipe text entered earlier.
            string clipboardContent = "";
            try
            {
                clipboardContent = System.Windows.Clipboard.GetText();
            }
            catch
            {
                clipboardContent = "";
            }
            if (!string.IsNullOrEmpty(clipboardContent))
            {
                this.TxtBxClipboard.Text = clipboardContent;
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The previous path is kept if the dialog is cancelled, if it throws, or if the chosen
            // file does not exist, so the box only ever changes to a file that exists.
            string currentBrowsingPath = this.TxtBxPath.Text;
            string BrowsedPath = "";

            try
            {
                // Create OpenFileDialog 
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                // Display OpenFileDialog by calling ShowDialog method 
                bool? result = dlg.ShowDialog();

                // Get the selected file name and display in a TextBox 
                if (result == true)
                {
                    BrowsedPath = dlg.FileName;
                    if (!System.IO.File.Exists(BrowsedPath))
                    {
                        BrowsedPath = currentBrowsingPath;
                    }
                }
                else
                {
                    BrowsedPath = currentBrowsingPath;
                }
            }
            catch
            {
                BrowsedPath = currentBrowsingPath;
            }

            this.TxtBxPath.Text = BrowsedPath;
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+V anywhere in the control except the path box goes to the paste handler, which
            // ignores its arguments, so the null sender and event arguments are harmless; inside
            // the path box the normal text paste still applies.
            if(e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.V && !this.TxtBxPath.IsFocused)
                {
                    this.BtnPaste_Click(null, null);
                }
            }
        }

        public void Paste()
        {
            // Applies the same path-box exception as the keyboard shortcut, for callers outside
            // the control.
            if (!TxtBxPath.IsFocused)
            {
                this.BtnPaste_Click(null, null);
            }
        }

        private void Import()
        {
            string importContent = "";

            // The path takes precedence: a non-empty path that names no existing file imports
            // nothing, even when the paste box has text.
            if (!string.IsNullOrEmpty(this.TxtBxPath.Text))
            {
                if (File.Exists(this.TxtBxPath.Text))
                {
                    importContent = File.ReadAllText(this.TxtBxPath.Text);
                }
            }
            else if (!string.IsNullOrEmpty(this.TxtBxClipboard.Text))
            {
                importContent = this.TxtBxClipboard.Text;
            }

            // Nothing is imported when the content is empty or the settings object is absent.
            if (!string.IsNullOrEmpty(importContent))
            {
                if (App.MWPSettings != null)
                {
                    App.MWPSettings.MWPSpamTools.ImportFilters(importContent);
                }
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            this.Import();

            // The panel is hidden after Import returns, whether or not anything was imported.
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.ImportVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.ImportVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

        public void UpdateScale()
        {
            try
            {
                ScaleTransform scaleTransform = new ScaleTransform();

                // The slider value scales both axes equally, so 1.25 enlarges the layout by 25%. A
                // missing main window throws here; the catch swallows it and leaves the previous
                // transform in place.
                double scaleValue = App.MWPMainWindow.MWPQuickDisplay.DisplayScaleSlider.Value;

                scaleTransform.ScaleX = scaleValue;
                scaleTransform.ScaleY = scaleValue;
                TransformGroup transformGroup = new TransformGroup();
                transformGroup.Children.Add(scaleTransform);

                // LayoutTransform, unlike RenderTransform, makes the surrounding layout allow for
                // the scaled size.
                this.LayoutRoot.LayoutTransform = transformGroup;
            }
            catch
            {
            }
        }

        #endregion
    }
}
