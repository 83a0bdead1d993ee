/*
 * Shows an editable list of quick filters in a dialog, where each row is a FilterItem that builds
 * its own checkboxes, text boxes and Delete button in code. Callers fill the dialog with
 * AddFilter, which loads a QuickFilterListItem into a new row, wires its Delete button and appends
 * it to filtersList, the list the ListBox is bound to. After ShowDialog, DialogResult separates OK
 * from close or cancel. GetFiltersList then copies each row's current text, checkbox and category
 * values back out as structs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for QuickFiltersWindow.xaml
    /// </summary>
    public partial class QuickFiltersWindow : Window
    {
        public int CategoryId { get; set; }

        /// <summary>
        /// Backing list of the ListBox. A plain List raises no change notifications, so code that
        /// removes rows calls Items.Refresh afterwards to redraw.
        /// </summary>
        public List<FilterItem> filtersList = new List<FilterItem>();

        /// <summary>
        /// A row that is itself a ListBoxItem, so the ListBox shows it directly instead of
        /// templating data. Its properties read and write the child controls, so the values live in
        /// the controls and not in fields.
        /// </summary>
        public class FilterItem : ListBoxItem
        {
            /// <summary>
            /// Stays -1 until AddFilter assigns the row's category, because Load does not touch it.
            /// </summary>
            int categoryId = -1;

            CheckBox chkbxSubject, chkbxSender;
            TextBox txtbxSubject, txtbxSender;

            Button btnDelete;

            Grid mainGrid;

            public string Subject
            {
                get { return txtbxSubject.Text; }
                set { txtbxSubject.Text = value; }
            }
            /// <summary>
            /// Reading .Value requires IsChecked to be true or false; an indeterminate null state
            /// would throw InvalidOperationException.
            /// </summary>
            public bool SubjectEnabled
            {
                get { return chkbxSubject.IsChecked.Value; }
                set { chkbxSubject.IsChecked = value; }
            }

            public bool SenderEnabled
            {
                get { return chkbxSender.IsChecked.Value; }
                set { chkbxSender.IsChecked = value; }
            }

            public string SenderField
            {
                get { return txtbxSender.Text; }
                set { txtbxSender.Text = value; }
            }

            /// <summary>
            /// This is the checkbox's label text, and the getter yields null when the content is
            /// anything other than a string.
            /// </summary>
            public string SubjectTitle
            {
                get { return chkbxSubject.Content as string; }
                set { chkbxSubject.Content = value; }
            }

            public string SenderTitle
            {
                get { return chkbxSender.Content as string; }
                set { chkbxSender.Content = value; }
            }

            public int CategoryId
            {
                get { return categoryId; }
                set { categoryId = value; }
            }

            /// <summary>
            /// Copies text and checkbox states from the struct into the controls. The struct's
            /// CategoryId is ignored, so callers set CategoryId separately, as AddFilter does.
            /// </summary>
            public void Load(QuickFilterListItem item)
            {
                Subject = item.Subject;
                SubjectEnabled = item.SubjectFilterEnabled;

                SenderField = item.Sender;
                SenderEnabled = item.SenderFilterEnabled;
            }

            public Button DeleteButton
            {
                get { return btnDelete; }
                set { btnDelete = value; }
            }

            /// <summary>
            /// Builds a two-by-two grid. Its star column holds the subject line in row 0 and the
            /// sender line in row 1, each a nested grid with an auto-width checkbox beside a
            /// stretching text box. Its auto column holds the Delete button.
            /// </summary>
            public FilterItem()
            {
                mainGrid = new Grid();

                ColumnDefinition c0 = new ColumnDefinition();
                c0.Width = new GridLength(1, GridUnitType.Star);
                ColumnDefinition c1 = new ColumnDefinition();
                c1.Width = new GridLength(1, GridUnitType.Auto);

                mainGrid.ColumnDefinitions.Add(c0);
                mainGrid.ColumnDefinitions.Add(c1);

                RowDefinition r0 = new RowDefinition();
                r0.Height = new GridLength(1, GridUnitType.Auto);
                RowDefinition r1 = new RowDefinition();
                r1.Height = new GridLength(1, GridUnitType.Auto);

                mainGrid.RowDefinitions.Add(r0);
                mainGrid.RowDefinitions.Add(r1);

                Grid subGrid = new Grid();
                ColumnDefinition c00 = new ColumnDefinition();
                c00.Width = new GridLength(1, GridUnitType.Auto);
                ColumnDefinition c01 = new ColumnDefinition();
                c01.Width = new GridLength(1, GridUnitType.Star);

                subGrid.ColumnDefinitions.Add(c00);
                subGrid.ColumnDefinitions.Add(c01);

                chkbxSubject = new CheckBox();
                // The item has no parent yet, so FindResource can only reach its own and
                // application-level resources. A missing key throws, and the as-cast leaves Style
                // null if the resource is not a Style.
                chkbxSubject.Style = this.FindResource("CheckBoxStyle") as Style;
                chkbxSubject.Margin = new Thickness(5, 5, 5, 4);
                chkbxSubject.VerticalAlignment = VerticalAlignment.Bottom;
                subGrid.Children.Add(chkbxSubject);
                Grid.SetColumn(chkbxSubject, 0);

                txtbxSubject = new TextBox();
                txtbxSubject.VerticalAlignment = VerticalAlignment.Bottom;
                txtbxSubject.Style = this.FindResource("TextBoxFBLStyle") as Style;
                txtbxSubject.HorizontalAlignment = HorizontalAlignment.Stretch;
                txtbxSubject.Margin = new Thickness(0, 0, 10, 2);
                subGrid.Children.Add(txtbxSubject);
                Grid.SetColumn(txtbxSubject, 1);

                mainGrid.Children.Add(subGrid);

                Grid subGrid2 = new Grid();
                ColumnDefinition c10 = new ColumnDefinition();
                c10.Width = new GridLength(1, GridUnitType.Auto);
                ColumnDefinition c11 = new ColumnDefinition();
                c11.Width = new GridLength(1, GridUnitType.Star);

                subGrid2.ColumnDefinitions.Add(c10);
                subGrid2.ColumnDefinitions.Add(c11);

                chkbxSender = new CheckBox();
                chkbxSender.Style = this.FindResource("CheckBoxStyle") as Style;
                chkbxSender.Margin = new Thickness(5, 5, 5, 0);
                chkbxSender.VerticalAlignment = VerticalAlignment.Top;
                // No column is set, so the sender checkbox sits in column 0 of subGrid2, just as
                // subGrid sits in row 0 of mainGrid.
                subGrid2.Children.Add(chkbxSender);

                txtbxSender = new TextBox();
                txtbxSender.VerticalAlignment = VerticalAlignment.Top;
                txtbxSender.Style = this.FindResource("TextBoxFBLStyle") as Style;
                txtbxSender.Margin = new Thickness(0, 2, 10, 0);
                subGrid2.Children.Add(txtbxSender);
                Grid.SetColumn(txtbxSender, 1);

                mainGrid.Children.Add(subGrid2);
                Grid.SetRow(subGrid2, 1);

                btnDelete = new Button();
                btnDelete.Content = "Delete";
                btnDelete.Style = this.FindResource("ButtonStyle") as Style;
                btnDelete.VerticalAlignment = VerticalAlignment.Center;
                btnDelete.Padding = new Thickness(15, 7, 15, 7);
                // Grid clamps a span larger than the rows present, so the button covers both rows
                // and is centred between them.
                Grid.SetRowSpan(btnDelete, 3);
                Grid.SetColumn(btnDelete, 1);
                mainGrid.Children.Add(btnDelete);

                // The grid becomes the item's content, which makes the item the grid's logical
                // parent. Filter_DeleteClick relies on this Button to Grid to FilterItem chain to
                // find the row.
                this.Content = mainGrid;

                this.HorizontalAlignment = HorizontalAlignment.Stretch;
                this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                this.MinHeight = 40;
            }
        }

        public class RelayCommand : ICommand
        {
            private readonly Action<object> _execute;
            private readonly Func<object, bool> _canExecute;

            public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            /// <summary>
            /// With no predicate supplied, the command is always executable.
            /// </summary>
            public bool CanExecute(object parameter) =>
                _canExecute?.Invoke(parameter) ?? true;

            public void Execute(object parameter) =>
                _execute(parameter);

            /// <summary>
            /// Handlers attach to CommandManager.RequerySuggested, so WPF itself prompts a
            /// CanExecute re-query when input or focus changes; this class never raises the event.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        public QuickFiltersWindow()
        {
            InitializeComponent();

            // Clear the ListBox
            lstbxFilters.Items.Clear();
            // WPF throws InvalidOperationException when ItemsSource is set while Items is not
            // empty, which is why the Clear above must come first.
            lstbxFilters.ItemsSource = filtersList;
        }

        /// <summary>
        /// DragMove throws unless the left mouse button is held, hence the pressed check.
        /// </summary>
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Setting DialogResult is only allowed on a window opened with ShowDialog, and false
        /// reports cancellation to the caller.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }


        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Plain data copy of one row, used to pass filters in through Load and out through
        /// GetFiltersList without handing out the controls.
        /// </summary>
        public struct QuickFilterListItem
        {
            public int CategoryId;

            public string Subject;
            public bool SubjectFilterEnabled;

            public string Sender;
            public bool SenderFilterEnabled;
        }

        /// <summary>
        /// Empties only the backing list; nothing here refreshes the ListBox.
        /// </summary>
        public void ClearFilters()
        {
            if (filtersList != null)
            {
                filtersList.Clear();
            }
        }

        /// <summary>
        /// categoryId is stored on the item, so GetFiltersList reports it for rows added here.
        /// </summary>
        public void AddFilter(int categoryId, string subject, string senderField, bool subjectEnabled, bool senderEnabled)
        {
            // Example: AddFilter(3, "sale", "", true, false) yields a row with the subject box
            // reading sale and checked, the sender box empty and unchecked, and CategoryId 3.
            FilterItem item = new FilterItem();
            QuickFilterListItem QFLI = new QuickFilterListItem();
            QFLI.Subject = subject;
            QFLI.Sender = senderField;
            QFLI.SubjectFilterEnabled = subjectEnabled;
            QFLI.SenderFilterEnabled = senderEnabled;
            item.Load(QFLI);
            item.CategoryId = categoryId;
            
            item.DeleteButton.Click += Filter_DeleteClick;

            filtersList.Add(item);
        }

        /// <summary>
        /// Climbs from the clicked button to its Grid and then to the owning FilterItem; if any
        /// link is missing, the click does nothing. The row is removed only when the prompt returns
        /// true.
        /// </summary>
        private void Filter_DeleteClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button btn = sender as Button;
                if (btn != null)
                {
                    Grid grid = btn.Parent as Grid;
                    if (grid != null)
                    {
                        FilterItem item = grid.Parent as FilterItem;
                        if (item != null)
                        {
                            MessagePrompt msgPrompt = new MessagePrompt(this, "Would you like to remove this filter?", null, "OK", "CANCEL", null, MessagePrompt.MessagePromptIcon.Warning);
                            if (msgPrompt.ShowDialog().Value)
                            {
                                filtersList.Remove(item);
                                lstbxFilters.Items.Refresh();
                            }
                        }
                    }
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Copies every row in list order into new structs. On an exception it logs the message and
        /// returns the rows copied before the failure, so the result can be partial but is never
        /// null.
        /// </summary>
        public List<QuickFilterListItem> GetFiltersList()
        {
            List<QuickFilterListItem> tempFilterList = new List<QuickFilterListItem>();
            try
            {
                for (int i = 0; i < filtersList.Count; i++)
                {
                    QuickFilterListItem qfli = new QuickFilterListItem();
                    qfli.CategoryId = filtersList[i].CategoryId;
                    qfli.Sender = filtersList[i].SenderField;
                    qfli.SenderFilterEnabled = filtersList[i].SenderEnabled;
                    qfli.Subject = filtersList[i].Subject;
                    qfli.SubjectFilterEnabled = filtersList[i].SubjectEnabled;
                    tempFilterList.Add(qfli);
                }
            }
            catch (Exception ex)
            {
                App.LogInfo("Error: " + ex.Message);
            }

            return tempFilterList;
        }
    }
}
