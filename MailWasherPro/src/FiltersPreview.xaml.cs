/*
 * Lists the user's filters in a list box bound directly to Filters.FilterList, and refreshes the
 * box whenever the filter settings report a change. LoadList scrolls to and selects a filter
 * matching the given text. An edit click on a row hands the selected filter to the settings
 * editor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MailWasherPro;
using MailWasherPro.Utils;

namespace MailWasherPro {
    /// <summary>
    ///     Interaction logic for FiltersPreview.xaml
    /// </summary>
    public partial class FiltersPreview : UserControl {
        public const int FullListSize = 5;

        public FiltersPreview() {
            this.InitializeComponent();
            // WPF refuses to assign ItemsSource while the Items collection still holds entries, so
            // it is emptied first.
            LstBxItems.Items.Clear();
            LstBxItems.ItemsSource = Filters.FilterList;
            SpamTools.FilterSettings.FilterListChanged += FilterSettings_FilterListChanged;
        }

        // ReSharper disable UnusedParameter.Local
        private void FilterSettings_FilterListChanged(object sender) {
            LstBxItems.Items.Refresh();
        }

        // ReSharper restore UnusedParameter.Local
        public void LoadList(string match) {
            var list = Filters.FilterList;
            // A new Filter built from match serves as the search key, so the lookup depends on
            // Filter's equality; on no match the current selection is left as it is.
            int index = list.IndexOf(new Filter(match));
            if (index > -1) {
                Filter filter = list[index];
                LstBxItems.ScrollIntoView(filter);
                LstBxItems.SelectedItem = filter;
            }
        }

        public void ResetList() {
            LstBxItems.SelectedItem = null;
        }

        public string HeaderText {
            set { TxtBlkHeaderText.Text = value; }
        }

        public string SettingsText {
            set { TxtBlkGoToSettings.Text = value; }
        }

        // ReSharper disable UnusedParameter.Local
        private void FiltersPreviewInlineManager_EditClick(object sender, RoutedEventArgs e) {
            var filter = LstBxItems.SelectedItem as Filter;
            if (filter != null) {
                SpamTools.FilterSettings.EditFilter(filter);
                // Marking the click handled stops further routed handlers from acting on the same
                // click.
                e.Handled = true;
            }
        }
        private static BrushConverter brushConverter = new BrushConverter();
    }
}
