/*
 * Handles the mail grid's header clicks, header context menus and the actions that mark rows for
 * delete, spam, undetermined or bounce, whether they come from row checkboxes, keys or public
 * calls. Column sorting is kept in the dataViewSortString field, which a header click rebuilds and
 * RefreshDataViewSort applies; while the grid is grouped by SentDate or ReceivedDate, that field
 * is put first. Multi-row changes either run directly on the UI thread or go to a thread-pool
 * worker. A new request sets stopMultiSelect and waits on allowMultiSelectEvent so that a running
 * worker ends before the next one is queued. The multiSelected flag, set by the delete worker and
 * cleared on key-up or by MultiSelectComplete, makes the single-row delete path stand down. Delete
 * changes are announced through RequireDeleteCountUpdate and bounce changes through BounceChanged.
 */
namespace MailWasherPro
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using MailWasherPro.Data;
    using Microsoft.Web.WebView2.Wpf;
    using Xceed.Wpf.DataGrid;
    using Xceed.Wpf.DataGrid.Converters;
    using Xceed.Wpf.DataGrid.Settings;
    using Xceed.Wpf.DataGrid.Views;

    /// <summary>
    /// Interaction logic for MailGridAndPreview.xaml
    /// </summary>
    public partial class MailGridAndPreview : UserControl
    {
        #region Methods

        /// <summary>
        /// Each click on a column header moves that column through three sort states held as a
        /// string in its sort icon's Tag: none, then ASC, then DESC, then back to none. Without
        /// Shift the click replaces the whole sort; with Shift the column is added after the
        /// existing keys.
        /// </summary>
        private void GridHeader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ColumnManagerCell header = sender as ColumnManagerCell;
            // The check is an exact match, so Ctrl+Shift or Alt+Shift counts as no Shift and
            // resets the sort.
            bool shift = Keyboard.Modifiers == ModifierKeys.Shift;

            // IsPressed is checked so that a release without a matching press on this header does
            // nothing.
            if (header != null && header.IsPressed)
            {
                string fieldName = header.FieldName;

                // A plain click hides every icon and forgets the direction of every other column.
                // The clicked column keeps its Tag, so its direction still advances from where it
                // was instead of restarting at ASC.
                if (!shift)
                {
                    foreach (KeyValuePair<string, Rectangle> rctSrtIcon in columnSortIcons)
                    {
                        rctSrtIcon.Value.Visibility = Visibility.Hidden;

                        if (!rctSrtIcon.Key.Equals(fieldName))
                        {
                            rctSrtIcon.Value.Tag = null;
                        }
                    }

                    // make sure that both Sent and ReceivedDate columns are not used in DataView Sort anymore
                    dataViewSortString = null;
                }

                // A column that is the current grouping field is left to the grid's own sorting,
                // which AllowSort turns on for it. Every other column turns grid sorting off and
                // is sorted through dataViewSortString instead.
                GroupLevelDescriptionCollection groupLevelDescriptions = dataGrid.GroupLevelDescriptions;
                bool groupIsInUse = false;

                foreach (GroupLevelDescription group in groupLevelDescriptions)
                {
                    if (string.Equals(group.FieldName, fieldName))
                    {
                        groupIsInUse = true;
                        break;
                    }
                }

                if (groupIsInUse)
                {
                    // allow sorting when a column grouping is enabled
                    if (columnManagerRow != null)
                    {
                        columnManagerRow.AllowSort = true;
                    }
                    return;
                }
                else
                {
                    // disable sorting when a column grouping is not enabled
                    if (columnManagerRow != null)
                    {
                        columnManagerRow.AllowSort = false;
                    }
                }

                // The indexer throws KeyNotFoundException, so every header that can reach this
                // point needs an entry in columnSortIcons.
                Rectangle rectSort = columnSortIcons[fieldName];

                // The field's old entry and any grouped date field are taken out of the string
                // first, so that they can be put back in the right place below. This runs with the
                // plain name, before a Special suffix is added.
                RemoveFieldFromSortString(ref dataViewSortString, fieldName);

                if (IsGroupedByField("SentDate"))
                {
                    RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                }

                if (IsGroupedByField("ReceivedDate"))
                {
                    RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");
                }

                // if field needs replacing with special field get real field name for sort string
                if (StringIsSpecialField(fieldName))
                {
                    fieldName += "Special";
                }

                string sortString;
                // Tag null means the column is not sorted yet, so it goes to ascending. For
                // example, a plain click on Subject while the grid is grouped by SentDate gives
                // "Subject ASC", which then becomes "SentDate ASC, Subject ASC".
                if (rectSort.Tag == null)
                {
                    rectSort.Fill = FindResource("GroupingDesc1") as Brush;
                    rectSort.Visibility = System.Windows.Visibility.Visible;
                    rectSort.Tag = ColumnSortDirection.ASC.ToString();

                    sortString = fieldName + " " + ColumnSortDirection.ASC.ToString();

                    dataViewSortString = string.IsNullOrEmpty(dataViewSortString) ? sortString : dataViewSortString + ", " + sortString;

                    // The grouped date field is put in front so that rows stay ordered by their
                    // group, and it takes the clicked column's direction. If the grid is grouped
                    // by both dates, ReceivedDate ends up first because it is prepended last.
                    if (IsGroupedByField("SentDate") && dataViewSortString != null)
                    {
                        dataViewSortString = "SentDate " + ColumnSortDirection.ASC.ToString() + ", " + dataViewSortString;
                    }

                    if (IsGroupedByField("ReceivedDate") && dataViewSortString != null)
                    {
                        dataViewSortString = "ReceivedDate " + ColumnSortDirection.ASC.ToString() + ", " + dataViewSortString;
                    }
                }
                else if (rectSort.Tag.Equals(ColumnSortDirection.ASC.ToString()))
                {
                    rectSort.Fill = FindResource("GroupingAsc1") as Brush;
                    rectSort.Visibility = System.Windows.Visibility.Visible;
                    rectSort.Tag = ColumnSortDirection.DESC.ToString();

                    sortString = fieldName + " " + ColumnSortDirection.DESC.ToString();

                    dataViewSortString = string.IsNullOrEmpty(dataViewSortString) ? sortString : dataViewSortString + ", " + sortString;

                    if (IsGroupedByField("SentDate") && dataViewSortString != null)
                    {
                        dataViewSortString = "SentDate " + ColumnSortDirection.DESC.ToString() + ", " + dataViewSortString;
                    }

                    if (IsGroupedByField("ReceivedDate") && dataViewSortString != null)
                    {
                        dataViewSortString = "ReceivedDate " + ColumnSortDirection.DESC.ToString() + ", " + dataViewSortString;
                    }
                }
                else
                {
                    rectSort.Visibility = System.Windows.Visibility.Hidden;
                    rectSort.Tag = null;
                }

                // When grouped by SentDate, a click on Sent takes both SentDate and Sent out of
                // the grid's own SortDescriptions, so that they don't fight with the sort string
                // applied next.
                if (IsGroupedByField("SentDate") && fieldName.Equals("Sent"))
                {
                    SortDescriptionCollection sortCollection = dataGrid.Items.SortDescriptions;
                    int iSentDateIndex = -1;
                    int iSentIndex = -1;

                    if (sortCollection.Count > 0)
                    {
                        for (int i = 0; i < sortCollection.Count; i++)
                        {
                            SortDescription sort = sortCollection[i];

                            if (sort.PropertyName.Equals("SentDate"))
                            {
                                iSentDateIndex = i;
                            }

                            if (sort.PropertyName.Equals("Sent"))
                            {
                                iSentIndex = i;
                            }
                        }
                    }

                    // Removing the lower index first shifts the later entry down by one. For
                    // example, with SentDate at 0 and Sent at 2, removing index 0 leaves Sent at
                    // 1, so the index is decremented before the second RemoveAt.
                    if (iSentDateIndex != -1 || iSentIndex != -1)
                    {
                        if (iSentDateIndex != -1)
                        {
                            sortCollection.RemoveAt(iSentDateIndex);
                            if (iSentIndex > iSentDateIndex)
                            {
                                iSentIndex--;
                            }
                        }
                        if (iSentIndex != -1)
                        {
                            sortCollection.RemoveAt(iSentIndex);
                        }
                    }
                }

                if (IsGroupedByField("ReceivedDate") && fieldName.Equals("Received"))
                {
                    SortDescriptionCollection sortCollection = dataGrid.Items.SortDescriptions;
                    int iReceivedDateIndex = -1;
                    int iReceivedIndex = -1;

                    if (sortCollection.Count > 0)
                    {
                        for (int i = 0; i < sortCollection.Count; i++)
                        {
                            SortDescription sort = sortCollection[i];

                            if (sort.PropertyName.Equals("ReceivedDate"))
                            {
                                iReceivedDateIndex = i;
                            }

                            if (sort.PropertyName.Equals("Received"))
                            {
                                iReceivedIndex = i;
                            }
                        }
                    }

                    if (iReceivedDateIndex != -1 || iReceivedIndex != -1)
                    {
                        if (iReceivedDateIndex != -1)
                        {
                            sortCollection.RemoveAt(iReceivedDateIndex);
                            if (iReceivedIndex > iReceivedDateIndex)
                            {
                                iReceivedIndex--;
                            }
                        }
                        if (iReceivedIndex != -1)
                        {
                            sortCollection.RemoveAt(iReceivedIndex);
                        }
                    }
                }

                // The rebuilt string only takes effect here, and this runs for all three states,
                // including the one that clears the column.
                RefreshDataViewSort();
            }
        }

        /// <summary>
        /// Finds the first sort entry whose property name matches, ignoring case, and reports its
        /// position through index. For example, with entries [From, Subject], "subject" returns the
        /// Subject entry with index 1.
        /// </summary>
        private SortDescription GetSortDescription(string propertyName, SortDescriptionCollection collection, out int index)
        {
            index = 0;
            if (collection != null && collection.Count > 0 && !string.IsNullOrEmpty(propertyName))
            {
                foreach (SortDescription sort in collection)
                {
                    if (propertyName.Equals(sort.PropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return sort;
                    }
                    else
                    {
                        index++;
                    }
                }
            }

            // No match, a null or empty collection, or an empty name all give index -1 and a
            // default SortDescription, so callers must test index, not the returned value.
            index = -1;
            return new SortDescription();
        }

        /// <summary>
        /// Builds the header's right-click menu. If the column may be grouped, a "group by" item
        /// and a separator come first; after them comes one checkable item for each column that
        /// appears in the column chooser. GridHeader_MouseRightButtonDown relies on this order when
        /// it reads Items[0].
        /// </summary>
        private void CreateGridHeaderContextMenu(Cell cell)
        {
            ContextMenu menu = new ContextMenu();
            menu.Style = FindResource("ContextMenuStyle1") as Style;
            menu.StaysOpen = true;

            MenuItem mnItem;

            if (!disallowedGroups.Contains(cell.FieldName))
            {
                mnItem = new MenuItem();

                // Attachment gets its label from the language strings, since its header content is
                // not used as text here.
                mnItem.Header = groupByText + " " + (cell.FieldName.Equals("Attachment") ? App.FindLanguageString("Language/MailGrid/ColumnHeaders/Attachment") : cell.Content);
                mnItem.Click += new RoutedEventHandler(MnuItmColumnSort_Click);
                mnItem.Style = FindResource("MenuItemStyleMTB2") as Style;
                mnItem.Tag = cell.FieldName;

                // Grouping on Sent or Received is done on SentDate or ReceivedDate, so the item's
                // Tag, which MnuItmColumnSort_Click uses as the group property, is changed to
                // those names.
                if (mnItem.Tag.Equals("Sent"))
                {
                    mnItem.Tag = "SentDate";
                }

                if (mnItem.Tag.Equals("Received"))
                {
                    mnItem.Tag = "ReceivedDate";
                }

                menu.Items.Add(mnItem);

                ObservableCollection<GroupDescription> groupCollection = dataGrid.Items.GroupDescriptions;
                // Only the first group description is compared. The item shows as checked when
                // that group is this column or, for Sent and Received, the matching date field.
                if (groupCollection.Count > 0)
                {
                    DataGridGroupDescription currentGroup = groupCollection[0] as DataGridGroupDescription;
                    mnItem.IsChecked = currentGroup.PropertyName.Equals(cell.FieldName);

                    if (currentGroup.PropertyName == "SentDate")
                    {
                        if (cell.FieldName == "Sent")
                        {
                            mnItem.IsChecked = true;
                        }
                    }

                    if (currentGroup.PropertyName == "ReceivedDate")
                    {
                        if (cell.FieldName == "Received")
                        {
                            mnItem.IsChecked = true;
                        }
                    }
                }

                menu.Items.Add(new Separator());
            }

            foreach (ColumnBase column in dataGrid.Columns)
            {
                Column defColumn = column as Column;

                // The column items keep the menu open, so several columns can be shown or hidden
                // in one visit. Each item's Tag holds the Column itself for the click handler.
                if (defColumn != null && defColumn.ShowInColumnChooser)
                {
                    string fieldName = defColumn.FieldName;
                    mnItem = new MenuItem();
                    mnItem.Style = FindResource("MenuItemStyleMTB2") as Style;
                    mnItem.StaysOpenOnClick = true;

                    if (fieldName.Equals("Attachment"))
                    {
                        mnItem.Header = App.FindLanguageString("Language/MailGrid/ColumnHeaders/Attachment");
                    }
                    else
                    {
                        mnItem.Header = defColumn.Title;
                    }

                    mnItem.Tag = defColumn;

                    // The DeleteFlag column is listed but disabled, so this menu can never hide
                    // it.
                    if (fieldName.Equals("DeleteFlag"))
                    {
                        mnItem.IsCheckable = false;
                        mnItem.IsEnabled = false;
                    }
                    else
                    {
                        mnItem.IsCheckable = true;
                    }

                    mnItem.IsChecked = defColumn.Visible;
                    menu.Items.Add(mnItem);
                    mnItem.Click += new RoutedEventHandler(MnuItmColumnSelector_Click);
                }
            }

            cell.ContextMenu = menu;
        }

        /// <summary>
        /// Shows or hides the column held in the item's Tag. WPF flips IsChecked on a checkable
        /// item before Click is raised, so IsChecked already holds the wanted state. A column that
        /// is shown again is moved to visible position 0.
        /// </summary>
        private void MnuItmColumnSelector_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mnuItem = sender as MenuItem;

            if (mnuItem != null && mnuItem.Tag is Column)
            {
                ((Column)mnuItem.Tag).Visible = mnuItem.IsChecked;
                ((Column)mnuItem.Tag).VisiblePosition = 0;
            }
        }

        /// <summary>
        /// Builds the header menu the first time a header is right-clicked and keeps it on the
        /// cell. On later clicks it only refreshes the group item's text and check mark and each
        /// column item's check mark, since visibility and grouping may have changed in the
        /// meantime. The AllFiltersDone header never gets a menu.
        /// </summary>
        private void GridHeader_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Cell cell = sender as Cell;
            if (cell != null)
            {
                if (!cell.FieldName.Equals("AllFiltersDone"))
                {
                    if (cell.ContextMenu == null)
                    {
                        CreateGridHeaderContextMenu(cell);
                    }
                    else
                    {
                        if (!disallowedGroups.Contains(cell.FieldName))
                        {
                            ObservableCollection<GroupDescription> groupCollection = dataGrid.Items.GroupDescriptions;
                            if (groupCollection.Count > 0)
                            {
                                DataGridGroupDescription currentGroup = groupCollection[0] as DataGridGroupDescription;
                                // Items[0] is the group-by item because
                                // CreateGridHeaderContextMenu adds it first whenever the field is
                                // not in disallowedGroups.
                                MenuItem mnItem = cell.ContextMenu.Items[0] as MenuItem;
                                if (mnItem != null)
                                {
                                    mnItem.Header = groupByText + " " + (cell.FieldName.Equals("Attachment") ? App.FindLanguageString("Language/MailGrid/ColumnHeaders/Attachment") : cell.Content);
                                    mnItem.IsChecked = currentGroup.PropertyName.Equals(cell.FieldName);
                                    if (currentGroup.PropertyName == "SentDate")
                                    {
                                        if (cell.FieldName == "Sent")
                                        {
                                            mnItem.IsChecked = true;
                                        }
                                    }

                                    if (currentGroup.PropertyName == "ReceivedDate")
                                    {
                                        if (cell.FieldName == "Received")
                                        {
                                            mnItem.IsChecked = true;
                                        }
                                    }
                                }
                            }
                        }

                        foreach (object item in cell.ContextMenu.Items)
                        {
                            MenuItem mnItem = item as MenuItem;

                            if (mnItem != null)
                            {
                                if (mnItem.Tag != null)
                                {
                                    if (mnItem.Tag is Column)
                                    {
                                        mnItem.IsChecked = ((Column)mnItem.Tag).Visible;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches grouping on the item's Tag field. Existing groups and grid sort descriptions
        /// are always cleared first, so at most one group remains. An item already checked (the
        /// current group) is unchecked and no group is added, so clicking the current group turns
        /// grouping off.
        /// </summary>
        private void MnuItmColumnSort_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mnItem = sender as MenuItem;

            if (mnItem != null)
            {
                ObservableCollection<GroupDescription> groupCollection = dataGrid.Items.GroupDescriptions;
                groupCollection.Clear();
                dataGrid.Items.SortDescriptions.Clear();

                if (mnItem.IsChecked)
                {
                    mnItem.IsChecked = false;
                }
                else
                {
                    string selectedGroup = mnItem.Tag != null ? mnItem.Tag.ToString() : null;
                    groupCollection.Add(new DataGridGroupDescription(selectedGroup));
                }
            }

            // Grouping changes the grid's layout, so the main window is asked to resize the last
            // column.
            if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.UpdateInboxDataGridLastColumnWidth();
            }
        }

        /// <summary>
        /// The row checkbox sits two templates deep, so its row is found through two
        /// TemplatedParent steps. The result is null when that element's DataContext is not a
        /// DataRowView.
        /// </summary>
        private EmailDataSet.EmailTableRow FindRowFromCheckBox(CheckBox checkBox)
        {
            FrameworkElement element = (FrameworkElement)checkBox.TemplatedParent;
            element = ((FrameworkElement)element.TemplatedParent);

            if (element.DataContext != null && element.DataContext is System.Data.DataRowView)
            {
                return ((System.Data.DataRowView)element.DataContext).Row as EmailDataSet.EmailTableRow;
            }

            return null;
        }

        /// <summary>
        /// Compares by reference against the DataRow behind each selected DataRowView; every
        /// selected item must be a DataRowView or the cast throws.
        /// </summary>
        private bool IsRowInSelection(System.Collections.IList selectedItems, EmailDataSet.EmailTableRow row)
        {
            foreach (object item in selectedItems)
            {
                if (((System.Data.DataRowView)item).Row == row)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When two or more rows are selected and the clicked checkbox's row is one of them, the
        /// click applies to the whole selection on a worker thread. The event is marked handled so
        /// that the checkbox doesn't toggle itself; otherwise the click falls through to the normal
        /// single checkbox.
        /// </summary>
        private void CheckBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Collections.IList selectedItems = dataGrid.SelectedItems;
            CheckBox checkBox = (CheckBox)sender;
            // The new state is the opposite of the checkbox's current value, and an indeterminate
            // (null) checkbox gives false.
            bool newState = checkBox.IsChecked.HasValue ? !checkBox.IsChecked.Value : false;
            EmailDataSet.EmailTableRow row = FindRowFromCheckBox(checkBox);

            if (dataGrid.SelectedItems.Count > 1 && IsRowInSelection(selectedItems, row))
            {
                // Unchecking any row in the selection also clears the header's toggle-all
                // checkbox, since not every row is marked any more.
                if (!newState && chkBxToggleDeleteHeader?.IsChecked.HasValue == true)
                {
                    if (chkBxToggleDeleteHeader.IsChecked.Value)
                    {
                        chkBxToggleDeleteHeader.IsChecked = false;
                    }
                }

                MultiSelectStateInfo msInfo = new MultiSelectStateInfo(selectedItems, newState);

                // stop any currently running method call
                stopMultiSelect = true;
                // allow the stopped method to complete before starting the next one
                allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                // The flag is cleared after the wait so the new worker is not stopped at once. If
                // the old worker doesn't finish within StatusPopupInterval, the wait times out and
                // both may run.
                stopMultiSelect = false;
                dataGrid.CurrentItem = null;
                // The live SelectedItems list is handed over, and the worker reads it on the
                // dispatcher thread.
                ThreadPool.QueueUserWorkItem(new WaitCallback(MultiSelectDeleteToggle), msInfo);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Thread-pool worker that marks each selected row for delete or undelete. It resets
        /// allowMultiSelectEvent on entry and sets it at the end, so that the next request waits
        /// for it. Any other argument type is ignored and leaves the event untouched.
        /// </summary>
        void MultiSelectDeleteToggle(object o)
        {
            if (o is MultiSelectStateInfo)
            {
                allowMultiSelectEvent.Reset();
                XThreadSetCursor(Cursors.Wait);

                MultiSelectStateInfo info = (MultiSelectStateInfo)o;
                System.Collections.IList selectedItems = info.selectedItems;
                bool newState = info.newState;
                // Set so that SetSelectedDelete's single-row path does nothing until
                // MultiSelectComplete or a comma or period key-up clears it.
                multiSelected = true;
                List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(selectedItems.Count);

                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
                {
                    // The selection belongs to the UI thread, so the rows are copied there.
                    // Detached rows are skipped, and the return only leaves the lambda, keeping
                    // the rows gathered so far. If the dispatcher is missing or shutting down, the
                    // list stays empty and nothing is changed.
                    App.MainDispatcher.Invoke(() =>
                    {
                        foreach (System.Data.DataRowView rowView in selectedItems)
                        {
                            if (rowView.Row.RowState != System.Data.DataRowState.Detached)
                            {
                                selectedRows.Add(rowView.Row as EmailDataSet.EmailTableRow);
                            }

                            if (stopMultiSelect)
                            {
                                return;
                            }
                        }
                    });
                }

                try
                {
                    // stopMultiSelect is checked before each row, so a newer request can cut this
                    // loop short and leave the remaining rows unchanged.
                    foreach (EmailDataSet.EmailTableRow row in selectedRows)
                    {
                        if (stopMultiSelect)
                        {
                            break;
                        }

                        if (row.RowState != System.Data.DataRowState.Detached)
                        {
                            // Every row is marked as set by the user, but DeleteFlag is left as it
                            // is for messages already deleted on the IMAP server.
                            if (!row.UserDelete)
                            {
                                row.UserDelete = true;
                            }

                            if (!row.IMAPDeleted)
                            {
                                row.DeleteFlag = newState;
                            }
                        }
                    }
                }
                catch
                {
                }

                XThreadSetCursor(null);

                if (RequireDeleteCountUpdate != null)
                {
                    RequireDeleteCountUpdate(this);
                }

                allowMultiSelectEvent.Set();
            }
        }

        /// <summary>
        /// Synchronous form of the multi-row delete used by SetSelectedDelete. It copies the
        /// non-detached rows first, then edits them, so that the loop setting DeleteFlag does not
        /// walk the grid's live selection. Rows deleted on the IMAP server are left alone.
        /// </summary>
        private void MultiSelectMarkDelete(bool newState)
        {
            System.Collections.IList selectedItems = dataGrid.SelectedItems;
            List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(selectedItems.Count);

            foreach (System.Data.DataRowView rowView in selectedItems)
            {
                if (rowView.Row.RowState != System.Data.DataRowState.Detached)
                {
                    selectedRows.Add(rowView.Row as EmailDataSet.EmailTableRow);
                }
            }

            foreach (EmailDataSet.EmailTableRow row in selectedRows)
            {
                if (row.RowState != System.Data.DataRowState.Detached && !row.IMAPDeleted)
                {
                    row.DeleteFlag = newState;
                    row.UserDelete = true;
                }
            }

            if (RequireDeleteCountUpdate != null)
            {
                RequireDeleteCountUpdate(this);
            }

            // Refreshing the items redraws the checkboxes with the new flags.
            dataGrid.Items.Refresh();
        }

        /// <summary>
        /// Sets DeleteFlag on every valid row in the table's default view, which follows its
        /// current filter, except rows deleted on the IMAP server. Hidden rows are included only
        /// when the main window shows hidden emails. On an empty table nothing happens and no count
        /// update is raised.
        /// </summary>
        public void DeleteAll(bool state)
        {
            bool showHiddenEmails = App.MWPMainWindow.ShowHiddenEmails;

            if (table.Count > 0)
            {
                try
                {
                    EmailDataSet.EmailTableRow row;

                    foreach (object item in table.DefaultView)
                    {
                        row = (EmailDataSet.EmailTableRow)((System.Data.DataRowView)item).Row;

                        if (EmailDataSet.RowValid(row) && !row.IMAPDeleted)
                        {
                            if (showHiddenEmails || !row.Hide)
                            {
                                row.DeleteFlag = state;
                                row.UserDelete = true;
                            }
                        }
                    }

                    dataGrid.UpdateLayout();

                    if (RequireDeleteCountUpdate != null)
                    {
                        RequireDeleteCountUpdate(this);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including the cast of a view row to EmailTableRow, is logged
                    // and stops the loop part way.
                    App.LogExceptionError(e);
                }
            }
        }

        /// <summary>
        /// Marks the selection as spam. Two or more rows go to a worker thread, and a single
        /// current row is edited here inside one BeginEdit/EndEdit.
        /// </summary>
        public void MarkSelectedAsSpam()
        {
            // The selection is copied because it may be cleared just below, and the worker must
            // still get every row.
            System.Collections.IList selectedItems = new System.Collections.ArrayList(dataGrid.SelectedItems);
            System.Data.DataRowView rowView = dataGrid.SelectedItem as System.Data.DataRowView;
            object syncRoot = null;

            // Locking on the table's Rows.SyncRoot keeps this step from overlapping other code
            // that locks the same object. Without a current row, a new object is locked instead.
            if (rowView != null && rowView.Row != null && rowView.Row.Table != null)
            {
                syncRoot = rowView.Row.Table.Rows.SyncRoot;
            }

            if (syncRoot == null)
            {
                syncRoot = new object();
            }

            lock (syncRoot)
            {
                if (selectedItems != null && selectedItems.Count > 1)
                {
                    // When grouped by SpamFlag, or by Status with a transient status in the
                    // selection, the selection and current item are cleared before the worker
                    // changes the rows.
                    if (IsGroupedByField("SpamFlag") || (IsGroupedByField("Status") && SelectionContainsTransientStatus()))
                    {
                        dataGrid.SelectedItem = dataGrid.CurrentItem = null;
                    }

                    MultiSelectStateInfo msInfo = new MultiSelectStateInfo(selectedItems, true);

                    // stop any currently running method call
                    stopMultiSelect = true;
                    // allow the stopped method to complete before starting the next one
                    allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                    stopMultiSelect = false;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(MultiSelectSpamToggle), msInfo);
                }
                else if (rowView != null && rowView.Row is EmailDataSet.EmailTableRow)
                {
                    EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)rowView.Row;

                    if (row != null)
                    {
                        if (row.RowState != System.Data.DataRowState.Detached)
                        {
                            // The grid moves to the next row first when this row's group will
                            // change: it is not Spam yet under SpamFlag grouping, or its status is
                            // transient under Status grouping.
                            if ((IsGroupedByField("SpamFlag") && !string.Equals(row.SpamFlag, "Spam"))
                                || (IsGroupedByField("Status") && RowStatusTransient(row)))
                            {
                                SelectNextGridRow();
                            }

                            try
                            {
                                row.BeginEdit();
                                row.UserActioned = true;
                                row.SpamFlag = "Spam";

                                // The row is only marked for delete automatically if the user
                                // hasn't set delete by hand and the message is not IMAP-deleted,
                                // and only then is the delete count announced.
                                if (!row.UserDelete && !row.IMAPDeleted)
                                {
                                    row.DeleteFlag = true;

                                    if (RequireDeleteCountUpdate != null)
                                    {
                                        RequireDeleteCountUpdate(this);
                                    }
                                }

                                // The status text is rewritten only when the status column shows
                                // basic information.
                                if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic)
                                {
                                    UpdateSpamGoodStatusText(row, "Spam");
                                }

                                row.EndEdit();
                            }
                            catch (Exception e)
                            {
                                try
                                {
                                    row.CancelEdit();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the selection to Undetermined, with the same lock, threading and grouping rules
        /// as MarkSelectedAsSpam.
        /// </summary>
        public void MarkSelectedAsUndetermined()
        {
            System.Collections.IList selectedItems = new System.Collections.ArrayList(dataGrid.SelectedItems);
            System.Data.DataRowView rowView = dataGrid.SelectedItem as System.Data.DataRowView;
            object syncRoot = null;

            if (rowView != null && rowView.Row != null && rowView.Row.Table != null)
            {
                syncRoot = rowView.Row.Table.Rows.SyncRoot;
            }

            if (syncRoot == null)
            {
                syncRoot = new object();
            }

            lock (syncRoot)
            {
                if (selectedItems != null && selectedItems.Count > 1)
                {
                    if (IsGroupedByField("SpamFlag") || (IsGroupedByField("Status") && SelectionContainsTransientStatus()))
                    {
                        dataGrid.SelectedItem = dataGrid.CurrentItem = null;
                    }

                    MultiSelectStateInfo msInfo = new MultiSelectStateInfo(selectedItems, true);

                    // stop any currently running method call
                    stopMultiSelect = true;
                    // allow the stopped method to complete before starting the next one
                    allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                    stopMultiSelect = false;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(MultiSelectUndeterminedToggle), msInfo);
                }
                else if (rowView != null && rowView.Row is EmailDataSet.EmailTableRow)
                {
                    EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)rowView.Row;

                    if (row != null)
                    {
                        if (row.RowState != System.Data.DataRowState.Detached)
                        {
                            if ((IsGroupedByField("SpamFlag") && !string.Equals(row.SpamFlag, "Spam"))
                                || (IsGroupedByField("Status") && RowStatusTransient(row)))
                            {
                                SelectNextGridRow();
                            }

                            try
                            {
                                row.BeginEdit();
                                row.UserActioned = true;
                                // Unlike the spam path, DeleteFlag is cleared here whatever the
                                // user or the server set, and the delete count is always
                                // announced.
                                row.SpamFlag = "Undetermined";
                                row.DeleteFlag = false;

                                if (RequireDeleteCountUpdate != null)
                                {
                                    RequireDeleteCountUpdate(this);
                                }

                                if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic)
                                {
                                    UpdateSpamGoodStatusText(row, "Undetermined");
                                }

                                row.EndEdit();
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    row.CancelEdit();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets delete on the selection. Two or more rows are handled synchronously by
        /// MultiSelectMarkDelete. A single row is changed only while no multi-select worker has
        /// left multiSelected set, and never when it is IMAP-deleted.
        /// </summary>
        public void SetSelectedDelete(bool delete)
        {
            System.Collections.IList selectedItems = dataGrid.SelectedItems;

            if (selectedItems != null && selectedItems.Count > 1)
            {
                MultiSelectMarkDelete(delete);
                return;
            }

            System.Data.DataRowView rowView = dataGrid.SelectedItem as System.Data.DataRowView;

            if (rowView != null)
            {
                EmailDataSet.EmailTableRow row = rowView.Row as EmailDataSet.EmailTableRow;

                if (row != null)
                {
                    if (row.RowState != System.Data.DataRowState.Detached)
                    {
                        if (!multiSelected)
                        {
                            if (!row.IMAPDeleted)
                            {
                                row.DeleteFlag = delete;
                                row.UserDelete = true;
                                if (RequireDeleteCountUpdate != null)
                                {
                                    RequireDeleteCountUpdate(this);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives the state a toggle should apply: true if any selected row isn't marked for delete,
        /// and false only when all are. For example, flags true, false, true give true, so the
        /// whole selection gets marked; an empty selection gives false.
        /// </summary>
        private bool GetMultiDeleteState()
        {
            bool newState = false;

            foreach (object item in dataGrid.SelectedItems)
            {
                if (!((EmailDataSet.EmailTableRow)((System.Data.DataRowView)item).Row).DeleteFlag)
                {
                    newState = true;
                    break;
                }
            }

            return newState;
        }

        /// <summary>
        /// Same rule for Bounce: true when any selected row isn't bounced, false when all are or
        /// nothing is selected.
        /// </summary>
        private bool GetMultiBounceState()
        {
            bool newState = false;

            foreach (object item in dataGrid.SelectedItems)
            {
                if (!((EmailDataSet.EmailTableRow)((System.Data.DataRowView)item).Row).Bounce)
                {
                    newState = true;
                    break;
                }
            }

            return newState;
        }

        /// <summary>
        /// Keyboard shortcuts work only while the mouse is over the grid. Period and numpad * mark
        /// as good, comma and numpad / mark as spam, Delete and D toggle delete, B toggles bounce,
        /// plus keys add a friend and minus keys add to the blacklist.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (dataGrid.IsMouseOver)
            {
                switch (e.Key)
                {
                    case Key.OemPeriod:
                        MarkSelectedAsGood(null);
                        break;

                    case Key.OemComma:
                        MarkSelectedAsSpam();
                        break;

                    case Key.Multiply:
                        MarkSelectedAsGood(null);
                        break;

                    case Key.Divide:
                        MarkSelectedAsSpam();
                        break;

                    case Key.Delete:
                        SetSelectedDelete(GetMultiDeleteState());
                        break;

                    case Key.D:
                        SetSelectedDelete(GetMultiDeleteState());
                        break;

                    case Key.B:
                        BounceSelected(GetMultiBounceState());
                        break;

                    case Key.Add:
                        if (AddRemoveFriend != null)
                        {
                            AddRemoveFriend(this, true);
                        }
                        break;

                    case Key.OemPlus:
                        if (AddRemoveFriend != null)
                        {
                            AddRemoveFriend(this, true);
                        }
                        break;

                    case Key.Subtract:
                        if (AddRemoveBlacklist != null)
                        {
                            AddRemoveBlacklist(this, true);
                        }
                        break;

                    case Key.OemMinus:
                        if (AddRemoveBlacklist != null)
                        {
                            AddRemoveBlacklist(this, true);
                        }
                        break;

                    case Key.R:
                        // Modifiers must be exactly Control, so Ctrl+Shift+R or Ctrl+Shift+F does
                        // nothing.
                        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                        {
                            QuickReplyToSelectedEmail();
                        }
                        break;

                    case Key.F:
                        if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                        {
                            QuickForwardSelectedEmail();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Works out the toggle state from the selection with GetMultiBounceState, then applies it.
        /// </summary>
        public void BounceSelected()
        {
            BounceSelected(GetMultiBounceState());
        }

        /// <summary>
        /// Sets Bounce on each selected row whose account can bounce mail. If no manual delete was
        /// made, DeleteFlag follows Bounce, so bouncing also marks the row for delete and
        /// unbouncing unmarks it.
        /// </summary>
        public void BounceSelected(bool newState)
        {
            System.Collections.IList selectedItems = dataGrid.SelectedItems;

            if (selectedItems.Count > 0)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Clear the current item to stop the details being refreshed
                dataGrid.CurrentItem = null;

                // The non-detached rows are copied first, and each is checked again before it is
                // edited.
                List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(selectedItems.Count);

                foreach (System.Data.DataRowView rowView in selectedItems)
                {
                    if (rowView.Row.RowState != System.Data.DataRowState.Detached)
                    {
                        selectedRows.Add(rowView.Row as EmailDataSet.EmailTableRow);
                    }
                }

                foreach (EmailDataSet.EmailTableRow row in selectedRows)
                {
                    if (row.RowState != System.Data.DataRowState.Detached)
                    {
                        EmailAccount account = MWPMainWindow.FindAccountByUID(row.AccountID);

                        if (account != null)
                        {
                            if (account.CanBounceMail)
                            {
                                row.Bounce = newState;

                                if (!row.UserDelete)
                                {
                                    row.DeleteFlag = row.Bounce;
                                }
                            }
                            else
                            {
                                if (IncompleteSettings != null)
                                {
                                    Mouse.OverrideCursor = null;
                                    IncompleteSettings(this, account);
                                    break;
                                }
                            }
                        }
                    }
                }

                Mouse.OverrideCursor = null;

                // BounceChanged is raised even when the loop stopped early, since earlier rows may
                // already have changed.
                if (BounceChanged != null)
                {
                    BounceChanged(this);
                }
            }
        }

        /// <summary>
        /// Clears multiSelected so that single-row delete through SetSelectedDelete works again.
        /// </summary>
        void MultiSelectComplete(object sender, MouseButtonEventArgs e)
        {
            multiSelected = false;
        }

        /// <summary>
        /// Releasing comma or period over the grid also clears multiSelected, ending the pause that
        /// a multi-select worker set.
        /// </summary>
        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            if (dataGrid.IsMouseOver)
            {
                switch (e.Key)
                {
                    case Key.OemComma:
                        multiSelected = false;
                        break;

                    case Key.OemPeriod:
                        multiSelected = false;
                        break;
                }
            }
        }

        #endregion Methods
    }
}
