/*
 * Marks mail rows Good or Undetermined from the grid's Good toggle button or from a public call,
 * and keeps the date-group header sort and the table's DataView sort in step. A single row is
 * edited in place on the UI thread, while a selection of more than one row is handed to a
 * thread-pool worker that gathers the rows through App.MainDispatcher, edits them, refreshes the
 * grid and raises RequireDeleteCountUpdate. Requests and workers coordinate through the
 * stopMultiSelect flag and allowMultiSelectEvent: a new request sets the flag, waits up to
 * StatusPopupInterval for a running worker to signal the event, then clears the flag before
 * queuing its own worker. Sort state lives in dataViewSortString and in the Tag and Visibility of
 * the columnSortIcons rectangles. RefreshDataViewSort writes that state into
 * table.DefaultView.Sort, renaming SpamFlag, DeleteFlag and Status to their "Special" columns when
 * useManualSortColumns is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MailWasherPro.Data;
using Xceed.Wpf.DataGrid;

namespace MailWasherPro
{
    public partial class MailGridAndPreview : UserControl
    {
        /// <summary>
        /// Sets one row to Good in place, or queues MultiSelectGoodToggle with a new state of true
        /// when more than one item is given. A null argument means "use the grid's current
        /// selection".
        /// </summary>
        public void MarkSelectedAsGood(IList itemsToProcess = null)
        {
            // ArrayList copies the selection, so later changes to SelectedItems (clearing it, or
            // SelectNextGridRow) don't alter the list being processed.
            IList itemsCollection = itemsToProcess ?? new ArrayList(dataGrid.SelectedItems);

            // For more accurate locking, try to capture the DataTable SyncRoot *before* we get into the multi-select thread on it.
            // Get a sample row to find the data table.
            DataRowView sampleRow = (itemsCollection != null && itemsCollection.Count == 1 ? itemsCollection[0] :
                dataGrid.SelectedItem) as DataRowView;            
            // The table's Rows.SyncRoot is the same object RefreshDataViewSort locks on, so a
            // single-row edit and a sort assignment can't overlap.
            object syncRoot = null;
            if (sampleRow != null && sampleRow.Row != null && sampleRow.Row.Table != null)
                syncRoot = sampleRow.Row.Table.Rows.SyncRoot;
            // Gives the lock statement a non-null target when no table could be found. A fresh
            // object is shared with no other code, so it excludes nothing.
            if (syncRoot == null) syncRoot = new object();

            // The lock is held for the whole method, including the wait of up to
            // StatusPopupInterval in the multi-select branch.
            lock (syncRoot)
            {
                // If multi-selection, do a special background threaded task to avoid app pausing
                if (itemsCollection != null && itemsCollection.Count > 1)
                {
                    // Changing SpamFlag moves rows between groups when the grid is grouped by
                    // SpamFlag. The same applies when grouped by Status and the selection holds a
                    // transient status, so the current and selected items are cleared before the
                    // worker runs.
                    bool stillGrouping = (IsGroupedByField("SpamFlag") || (IsGroupedByField("Status") && SelectionContainsTransientStatus()));
                    if (stillGrouping) dataGrid.CurrentItem = dataGrid.SelectedItem = null;

                    // Create info class with status refresh method to avoid cross-thread exceptions
                    MultiSelectStateInfo info = new MultiSelectStateInfo(itemsCollection, true);

                    // Asks any running worker to stop, then waits for it to Set
                    // allowMultiSelectEvent, giving up after StatusPopupInterval. If the event is
                    // already signalled, the wait returns at once. The flag is cleared again so
                    // the new worker is not stopped by it.
                    stopMultiSelect = true;
                    allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                    stopMultiSelect = false;

                    dataGrid.CurrentItem = null;

                    // Returns at once; the rows are changed later on a pool thread, and the grid
                    // refresh and delete-count update follow from there.
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(MultiSelectGoodToggle), info);

                    return;
                }

                // Single-item path. With exactly one item, sampleRow came from that item;
                // otherwise it came from dataGrid.SelectedItem.
                if (sampleRow != null)
                {
                    EmailDataSet.EmailTableRow row = sampleRow.Row as EmailDataSet.EmailTableRow;
                    if (row != null)
                    {
                        // Rows already removed from their table are left alone.
                        if (row.RowState != DataRowState.Detached)
                        {
                            // && binds tighter than ||, so this reads as (grouped by SpamFlag and
                            // the row is not yet Good) or (grouped by Status and the row's status
                            // is transient). In either case the row is about to leave its group,
                            // so the selection moves to the next row first. A row that is already
                            // Good in a SpamFlag grouping keeps the selection.
                            if (IsGroupedByField("SpamFlag") && (!string.Equals(row.SpamFlag, "Good"))
                                || (IsGroupedByField("Status") && RowStatusTransient(row))) 
                            {
                                SelectNextGridRow();
                            }

                            try
                            {
                                // BeginEdit holds the field changes until EndEdit commits them
                                // together. If anything throws, CancelEdit in the catch rolls them
                                // back.
                                row.BeginEdit();

                                row.UserActioned = true;
                                row.SpamFlag = "Good";
                                // DeleteFlag is cleared only when the user or the IMAP server
                                // hasn't deleted the message, so explicit deletions survive a Good
                                // mark. The delete-count event is raised only in that case.
                                if (!row.UserDelete && !row.IMAPDeleted)
                                {
                                    row.DeleteFlag = false;
                                    RequireDeleteCountUpdate?.Invoke(this);
                                }

                                // The Good/Spam status text is rewritten only when the status
                                // column is in Basic mode.
                                if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic)
                                    UpdateSpamGoodStatusText(row, "Good");

                                row.EndEdit();
                            }
                            catch (Exception)
                            {
                                // CancelEdit can itself throw, so its failure is swallowed too.
                                // The exception is not reported and the row is left as CancelEdit
                                // leaves it.
                                try { row.CancelEdit(); }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs in the Preview phase, before the button flips, so IsChecked still holds the old
        /// state: unchecked leads to Good, checked leads to Undetermined. Setting e.Handled stops
        /// the button's own handling of the press. If sender is not a ToggleButton or no row is
        /// found, the handler returns without setting Handled.
        /// </summary>
        private void TglBtnGood_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToggleButton tglBtnGood = sender as ToggleButton;
            
            if (tglBtnGood == null)
                return;

            EmailDataSet.EmailTableRow row = FindRowFromToggle(tglBtnGood);

            if (row == null)
            {
                return;
            }
            
            // Items can be either EmailTableRow or DataRowView, so each is unwrapped before being
            // compared by reference with the clicked row.
            IList selectedItemsCollection = new ArrayList(dataGrid.SelectedItems);
            bool rowIsSelected = false;
            foreach (var item in selectedItemsCollection)
            {
                EmailDataSet.EmailTableRow currentRow = null;
                var tableRowItem = item as EmailDataSet.EmailTableRow;
                if (tableRowItem != null)
                {
                    currentRow = tableRowItem;
                }
                else
                {
                    var dataRowViewItem = item as DataRowView;
                    if (dataRowViewItem != null)
                    {
                        currentRow = dataRowViewItem.Row as EmailDataSet.EmailTableRow;
                    }
                }

                if (currentRow != null && currentRow == row)
                {
                    rowIsSelected = true;
                    break;
                }
            }

            // The clicked row is outside the selection, so the grid selects and focuses just that
            // row. The Xceed DataRow container is found by walking up the visual tree. If no
            // container is found, selectedItemsCollection keeps the old copy, but multiSelected is
            // false, so the single-row path still runs.
            if (!rowIsSelected)
            {
                multiSelected = false;
                
                Xceed.Wpf.DataGrid.DataRow dataRow = null;
                DependencyObject obj = tglBtnGood;
                while (obj != null)
                {
                    if (obj is Xceed.Wpf.DataGrid.DataRow)
                    {
                        dataRow = (Xceed.Wpf.DataGrid.DataRow)obj;
                        break;
                    }

                    obj = VisualTreeHelper.GetParent(obj);
                }

                if (dataRow != null)
                {
                    dataGrid.SelectedItem = dataRow.DataContext;
                    dataGrid.CurrentItem = dataRow.DataContext;
                    dataRow.Focus();

                    selectedItemsCollection = new ArrayList();
                    selectedItemsCollection.Add(dataRow.DataContext);
                }
            }
            else
            {
                // The clicked row is inside the selection, so the work counts as multi-select only
                // when the selection holds more than one item.
                multiSelected = (selectedItemsCollection.Count > 1);
            }

            if (multiSelected)
            {
                // Unlike MarkSelectedAsGood, only CurrentItem is cleared here; the selection
                // stays.
                bool stillGrouping = (IsGroupedByField("SpamFlag") || 
                    (IsGroupedByField("Status") && SelectionContainsTransientStatus()));
                if (stillGrouping) dataGrid.CurrentItem = null;
                
                // The new state is the inverse of the old IsChecked. True makes the worker write
                // "Good" and false makes it write "Undetermined". IsChecked.Value requires a
                // two-state button: a null IsChecked throws.
                MultiSelectStateInfo info = new MultiSelectStateInfo(selectedItemsCollection, !tglBtnGood.IsChecked.Value);      //IsChecked state is NOT already changed

                stopMultiSelect = true;
                allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                stopMultiSelect = false;
  
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(MultiSelectGoodToggle), info);
                e.Handled = true;
                return;
            }
                      
            // Both calls read the grid's selection, which the branch above has already narrowed to
            // the clicked row when it wasn't selected.
            if (!tglBtnGood.IsChecked.Value)
            {
                MarkSelectedAsGood();
            }
            else
            {
                MarkSelectedAsUndetermined();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Walks up to the nearest Xceed DataRow or DataCell, whichever comes first, and reads its
        /// DataContext. That context may be a DataRowView or the typed row itself. Returns null
        /// when no such ancestor exists or its context is neither type.
        /// </summary>
        private EmailDataSet.EmailTableRow FindRowFromToggle(ToggleButton toggle)
        {
            // Walk the visual tree to find the parent DataRow or DataCell
            DependencyObject current = toggle;
            while (current != null &&
                   !(current is Xceed.Wpf.DataGrid.DataRow) &&
                   !(current is Xceed.Wpf.DataGrid.DataCell))
            {
                current = VisualTreeHelper.GetParent(current);
            }

            // Cast and get the row data context
            if (current is FrameworkElement element)
            {
                if (element.DataContext is DataRowView drv)
                    return drv.Row as EmailDataSet.EmailTableRow;
                else if (element.DataContext is EmailDataSet.EmailTableRow row)
                    return row;
            }

            return null;
        }

        /// <summary>
        /// Reaches the row through a fixed layout: three logical Parent steps, then two
        /// TemplatedParent steps. It assumes exactly that template shape; any other shape makes a
        /// cast or member access throw rather than return null.
        /// </summary>
        private EmailDataSet.EmailTableRow FindRowFromToggleTemplateParents(ToggleButton toggle)
        {
            var par1 = (FrameworkElement)toggle.Parent;
            par1 = (FrameworkElement)par1.Parent;
            par1 = (FrameworkElement)par1.Parent;
            var par2 = (FrameworkElement)par1.TemplatedParent;
            var par3 = (FrameworkElement)par2.TemplatedParent;

            if (par3.DataContext != null && par3.DataContext is DataRowView)
            {
                return ((DataRowView)par3.DataContext).Row as EmailDataSet.EmailTableRow;
            }

            return null;
        }

        /// <summary>
        /// Pool-thread worker for multi-row marking. It resets allowMultiSelectEvent on entry so
        /// new requests wait, and sets it on exit. The newState value picks "Good" or
        /// "Undetermined".
        /// </summary>
        private void MultiSelectGoodToggle(object o)
        {
            if (o is MultiSelectStateInfo)
            {
                allowMultiSelectEvent.Reset();
                XThreadSetCursor(Cursors.Wait);
                MultiSelectStateInfo info = (MultiSelectStateInfo)o;
                IList itemsToProcess = info.selectedItems;
                bool newStatus = info.newState;
                multiSelected = true;
                string statusString = (newStatus ? "Good" : "Undetermined");

                List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(itemsToProcess.Count);

                // Invoke runs synchronously on the UI thread. It snapshots the typed rows that are
                // still attached, since grid items belong to that thread. Every item must be a
                // DataRowView or the foreach cast throws. If the dispatcher is missing or shutting
                // down, selectedRows stays empty and only the cursor, delete-count and event steps
                // run.
                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
                {
                    App.MainDispatcher.Invoke(() =>
                        {
                            foreach (DataRowView currentViewRow in itemsToProcess)
                            {
                                // do not process detached rows (can be caused by receive delete during multiselect)
                                if (currentViewRow.Row.RowState != DataRowState.Detached)
                                {
                                    selectedRows.Add(currentViewRow.Row as EmailDataSet.EmailTableRow);
                                }

                                // Returning from the lambda ends the collection early when a newer
                                // request has raised stopMultiSelect. The row loop below then
                                // breaks on the same flag.
                                if (stopMultiSelect)
                                {
                                    return;
                                }
                            }
                        });
                }

                foreach (var row in selectedRows)
                {
                    // Each row's failure is swallowed on its own, so one bad row doesn't stop the
                    // rest.
                    try
                    {
                        // now process the rows themselves
                        if (stopMultiSelect)
                        {
                            break;
                        }
                        
                        // A row can be detached between the snapshot and this point, so the state
                        // is checked again.
                        if (row.RowState != DataRowState.Detached)
                        {
                            if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic)
                            {
                                UpdateSpamGoodStatusText(row, statusString);
                            }
                            
                            if (!row.UserActioned)
                            {
                                row.UserActioned = true;

                            }

                            row.SpamFlag = statusString;
                            // As in the single-row path, DeleteFlag is kept when the user or the
                            // IMAP server deleted the message.
                            if (!row.UserDelete && !row.IMAPDeleted)
                            {
                                row.DeleteFlag = false;
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // A stopped run skips the grid refresh, because the newer request will refresh the
                // grid itself. The cursor reset, delete-count event and Set still run, so the
                // waiting request is released.
                if (!stopMultiSelect)
                {
                    XThreadRefreshGrid();
                }
                
                XThreadSetCursor(null);
             
                RequireDeleteCountUpdate?.Invoke(this);

                allowMultiSelectEvent.Set();
            }
        }

        /// <summary>
        /// Same steps as MultiSelectGoodToggle, except the written status is always "Undetermined"
        /// whatever info.newState holds.
        /// </summary>
        private void MultiSelectUndeterminedToggle(object o)
        {
            if (o is MultiSelectStateInfo)
            {
                allowMultiSelectEvent.Reset();
                XThreadSetCursor(Cursors.Wait);
                MultiSelectStateInfo info = (MultiSelectStateInfo)o;
                IList itemsToProcess = info.selectedItems;
                multiSelected = true;
                string statusString = "Undetermined";

                List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(itemsToProcess.Count);

                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
                {
                    App.MainDispatcher.Invoke(() =>
                        {
                            foreach (DataRowView currentViewRow in itemsToProcess)
                            {
                                // do not process detached rows (can be caused by receive delete during multiselect)
                                if (currentViewRow.Row.RowState != DataRowState.Detached)
                                {
                                   // Only rows still attached at snapshot time are collected;
                                   // stopMultiSelect ends the collection early.
                                   selectedRows.Add(currentViewRow.Row as EmailDataSet.EmailTableRow);
                                }

                                if (stopMultiSelect)
                                {
                                    return;
                                }
                            }
                        });
                }

                foreach (var row in selectedRows)
                {
                    try
                    {
                        // now process the rows themselves
                        if (stopMultiSelect)
                        {
                            break;
                        }
                        if (row.RowState != DataRowState.Detached)
                        {
                            if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic)
                            {
                                UpdateSpamGoodStatusText(row, statusString);
                            }
                            if (!row.UserActioned)
                            {
                                row.UserActioned = true;

                            }
                            row.SpamFlag = statusString;
                            if (!row.UserDelete && !row.IMAPDeleted)
                            {
                                row.DeleteFlag = false;
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Refresh is skipped after a stop, but the cursor, delete-count event and Set
                // always run so waiters are released.
                if (!stopMultiSelect)
                {
                    XThreadRefreshGrid();
                }
                
                XThreadSetCursor(null);
             
                RequireDeleteCountUpdate?.Invoke(this);

                allowMultiSelectEvent.Set();
            }
        }

        /// <summary>
        /// Builds the group header's "remove group" context menu on first right-press and reuses it
        /// after that. The menu item's Tag holds the grouped field name, which
        /// RemoveGroupByItem_Click reads.
        /// </summary>
        private void GroupByItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            GroupByItem gbi = sender as GroupByItem;

            // Add Remove group menu

            if (gbi != null)
            {
                if (gbi.ContextMenu == null)
                {
                    GroupLevelDescription ld = gbi.Content as GroupLevelDescription;

                    if (ld != null)
                    {
                        ContextMenu cMenu = new System.Windows.Controls.ContextMenu();
                        cMenu.Style = FindResource("ContextMenuStyle1") as Style;

                        MenuItem menuItem = new MenuItem();
                        menuItem.Header = removeGroupText + " " + ld.Title;
                        menuItem.Style = FindResource("MenuItemStyleMTB2") as Style;
                        menuItem.Tag = ld.FieldName;
                        menuItem.Click += RemoveGroupByItem_Click;

                        cMenu.Items.Add(menuItem);

                        gbi.ContextMenu = cMenu;
                    }
                }
            }
        }

        /// <summary>
        /// A click on a ReceivedDate or SentDate group header cycles the matching Received or Sent
        /// column's sort through none, ASC, DESC and back to none. Any pressed group header then
        /// clears the collapsed group paths.
        /// </summary>
        private void GroupByItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GroupByItem gbi = sender as GroupByItem;

            if (gbi != null)
            {
                if (gbi.IsPressed)
                {
                    GroupLevelDescription ld = gbi.Content as GroupLevelDescription;

                    if (ld != null)
                    {
                        if (ld.FieldName.Equals("ReceivedDate") || ld.FieldName.Equals("SentDate"))
                        {
                            string fieldName = ld.FieldName;
                            // Maps the group field to its column key in columnSortIcons:
                            // ReceivedDate to "Received" and SentDate to "Sent".
                            string quickSortFieldName = "";
                            if (fieldName.Equals("ReceivedDate"))
                                quickSortFieldName = "Received";
                            if (fieldName.Equals("SentDate"))
                                quickSortFieldName = "Sent";

                            // Turn off existing columns sorting

                            foreach (KeyValuePair<string, Rectangle> current in columnSortIcons)
                            {
                                current.Value.Visibility = Visibility.Hidden;
                                if (!current.Key.Equals(quickSortFieldName))
                                {
                                    current.Value.Tag = null;
                                }
                            }

                            // Any other column sort is dropped, so afterwards the sort holds only
                            // the date entries built below. Header-driven sorting is switched off.
                            dataViewSortString = null;
                            if (columnManagerRow != null)
                            {
                                columnManagerRow.AllowSort = false;
                            }
                            // The indexer throws if columnSortIcons has no entry for the mapped
                            // key.
                            Rectangle icon = columnSortIcons[quickSortFieldName];

                            RemoveFieldFromSortString(ref dataViewSortString, quickSortFieldName);
                            if (IsGroupedByField("SentDate"))
                            {
                                RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                            }
                            if (IsGroupedByField("ReceivedDate"))
                            {
                                RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");
                            }

                            // A null Tag (no sort yet) moves to ASC. Example, grouped by
                            // ReceivedDate only: sortOrder is "ReceivedDate ASC", then the
                            // Received prefix gives "Received ASC, ReceivedDate ASC". If SentDate
                            // is also grouped, the result is "Received ASC, Sent ASC, ReceivedDate
                            // ASC".
                            if (icon.Tag == null)
                            {
                                icon.RenderTransform = new RotateTransform(90);
                                icon.Visibility = Visibility.Visible;
                                icon.Tag = ColumnSortDirection.ASC.ToString();

                                string sortOrder = fieldName + " " + ColumnSortDirection.ASC.ToString();
                                dataViewSortString = String.IsNullOrEmpty(dataViewSortString) ? sortOrder : dataViewSortString + ", " + sortOrder;

                                if (IsGroupedByField("SentDate") && dataViewSortString != null)
                                {
                                    dataViewSortString = "Sent " + ColumnSortDirection.ASC.ToString() + ", " + dataViewSortString;
                                }
                                if (IsGroupedByField("ReceivedDate") && dataViewSortString != null)
                                {
                                    dataViewSortString = "Received " + ColumnSortDirection.ASC.ToString() + ", " + dataViewSortString;
                                }
                            }
                            else if (icon.Tag.Equals(ColumnSortDirection.ASC.ToString()))
                            {
                                icon.RenderTransform = new RotateTransform(-90);
                                icon.Visibility = Visibility.Visible;
                                icon.Tag = ColumnSortDirection.DESC.ToString();

                                string sortOrder = fieldName + " " + ColumnSortDirection.DESC.ToString();
                                dataViewSortString = String.IsNullOrEmpty(dataViewSortString) ? sortOrder : dataViewSortString + ", " + sortOrder;

                                if (IsGroupedByField("SentDate") && dataViewSortString != null)
                                {
                                    dataViewSortString = "Sent " + ColumnSortDirection.DESC.ToString() + ", " + dataViewSortString;
                                }
                                if (IsGroupedByField("ReceivedDate") && dataViewSortString != null)
                                {
                                    dataViewSortString = "Received " + ColumnSortDirection.DESC.ToString() + ", " + dataViewSortString;
                                }
                            }
                            else   // Remove sorting
                            {
                                // Third click: the icon is hidden and its Tag cleared.
                                // dataViewSortString stays null, so RefreshDataViewSort clears the
                                // view sort.
                                icon.Visibility = Visibility.Hidden;
                                icon.Tag = null;
                            }

                            // When this condition holds, the grid's own SortDescriptions are
                            // scanned for SentDate and Sent entries and the ones found are
                            // removed.
                            if (IsGroupedByField("SentDate") && fieldName.Equals("Sent"))
                            {
                                SortDescriptionCollection sdCollection = dataGrid.Items.SortDescriptions;
                                int sentDateIndex = -1;
                                int sentIndex = -1;
                                if (sdCollection.Count > 0)
                                {
                                    for (int i = 0; i < sdCollection.Count; i++)
                                    {
                                        SortDescription sd = sdCollection[i];
                                        if (sd.PropertyName.Equals("SentDate"))
                                        {
                                            sentDateIndex = i;
                                        }
                                        if (sd.PropertyName.Equals("Sent"))
                                        {
                                            sentIndex = i;
                                        }
                                    }
                                }
                                if (sentDateIndex != -1 || sentIndex != -1)
                                {
                                    if (sentDateIndex != -1)
                                        sdCollection.RemoveAt(sentDateIndex);
                                    if (sentIndex != -1)
                                        sdCollection.RemoveAt(sentIndex);
                                }
                            }

                            // Same SortDescriptions scan and removal for the ReceivedDate and
                            // Received entries.
                            if (IsGroupedByField("ReceivedDate") && fieldName.Equals("Received"))
                            {
                                SortDescriptionCollection sdCollection = dataGrid.Items.SortDescriptions;
                                int receivedDateIndex = -1;
                                int receivedIndex = -1;
                                if (sdCollection.Count > 0)
                                {
                                    for (int i = 0; i < sdCollection.Count; i++)
                                    {
                                        SortDescription sd = sdCollection[i];
                                        if (sd.PropertyName.Equals("ReceivedDate"))
                                        {
                                            receivedDateIndex = i;
                                        }
                                        if (sd.PropertyName.Equals("Received"))
                                        {
                                            receivedIndex = i;
                                        }
                                    }
                                }
                                if (receivedDateIndex != -1 || receivedIndex != -1)
                                {
                                    if (receivedDateIndex != -1)
                                        sdCollection.RemoveAt(receivedDateIndex);
                                    if (receivedIndex != -1)
                                        sdCollection.RemoveAt(receivedIndex);
                                }
                            }

                            // Pushes the rebuilt dataViewSortString into the DataView.
                            RefreshDataViewSort();
                        }
                    }

                    ClearCollapsedGroupPaths();
                }
            }
        }

        /// <summary>
        /// Removes the first grouping whose PropertyName matches the field name in the menu item's
        /// Tag (set when the menu was built). Nothing changes if no grouping matches.
        /// </summary>
        private void RemoveGroupByItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;

            if (menuItem != null)
            {
                string fieldName = menuItem.Tag.ToString();

                ObservableCollection<GroupDescription> groups = dataGrid.Items.GroupDescriptions;

                int groupIndex = -1;
                for (int i = 0; i < groups.Count; i++)
                {
                    DataGridGroupDescription group = groups[i] as DataGridGroupDescription;
                    if (group != null && group.PropertyName.Equals(fieldName))
                    {
                        groupIndex = i;
                        break;
                    }
                }
                if (groupIndex != -1)
                {
                    groups.RemoveAt(groupIndex);
                }
            }
        }

        private void GridHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Header clicks are swallowed while a multi-select is running, so sorting can't start
            // mid-operation.
            if (IsMultiselecting)
            {
                e.Handled = true;
                return;
            }

            ColumnManagerCell gridHeader = sender as ColumnManagerCell;
            if (gridHeader != null)
            {
                // The AllFiltersDone column's header always ignores left presses.
                if (gridHeader.FieldName.Equals("AllFiltersDone"))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Joins "Key Direction" pairs for every visible sort icon in the collection's enumeration
        /// order. Each Tag holds "ASC" or "DESC". Example: Received visible with ASC and Sent
        /// visible with DESC gives "Received ASC, Sent DESC". Returns null when no icon is visible.
        /// </summary>
        private string GetSortString()
        {
            string result = null;
            foreach (KeyValuePair<string, Rectangle> current in columnSortIcons)
            {
                if (current.Value.Visibility == Visibility.Visible)
                {
                    if (result == null)
                    {
                        result = current.Key + " " + current.Value.Tag.ToString();
                    }
                    else
                    {
                        result = result + ", " + current.Key + " " + current.Value.Tag.ToString();
                    }
                }
            }
            if (!String.IsNullOrEmpty(result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Write-only switch. When it is true, the sort setter and RefreshDataViewSort pass the
        /// string through ChangeSpecialSortFields.
        /// </summary>
        public bool UseManualSortColumns
        {
            set { useManualSortColumns = value; }
        }

        public string DataViewSortString
        {
            // Strips every "Special" suffix so callers see plain column names: "SpamFlagSpecial
            // DESC" reads back as "SpamFlag DESC".
            get
            {
                string value = null;
                if (dataViewSortString != null)
                    value = dataViewSortString.Replace("Special", "");

                return value;
            }
            set
            {
                // Assigns the view sort directly. The date reordering, the lock, the error
                // recovery and the SpecialColumnSorted event of RefreshDataViewSort are all
                // skipped here.
                dataViewSortString = value;
                table.DefaultView.Sort = useManualSortColumns ? ChangeSpecialSortFields(value) : value;
            }
        }

        /// <summary>
        /// Applies dataViewSortString to table.DefaultView.Sort on the UI thread. It first reorders
        /// the date pairs when a date grouping exists, and falls back to a reload-and-retry if the
        /// assignment throws.
        /// </summary>
        public void RefreshDataViewSort()
        {
            App.LogInfo("Refreshing data view sort");
            
            // Must be on the UIThread
            if (!this.Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call and returns at once, so callers off the UI thread
                // don't wait for the sort.
                this.Dispatcher.BeginInvoke(new Action(RefreshDataViewSort));
                return;
            }

            if (dataViewSortString != null)
            {
                // This rework runs only when a date grouping exists and the view already holds
                // this exact sort string.
                if (IsGroupedByField("ReceivedDate") || IsGroupedByField("SentDate"))
                {
                    string currentMemSort = table.DefaultView.Sort;
                    string viewString = useManualSortColumns ? ChangeSpecialSortFields(dataViewSortString) : dataViewSortString;
                    if (currentMemSort.Equals(viewString))
                    {
                        if (IsGroupedByField("ReceivedDate"))
                        {
                            // The trailing space in "Received " keeps the search from hitting
                            // "ReceivedDate". Both positions are taken before the pair is removed.
                            int rdIndex = dataViewSortString.IndexOf("ReceivedDate");
                            int rIndex = dataViewSortString.IndexOf("Received "); // (note space suffix)

                            RemoveFieldFromSortString(ref dataViewSortString, "Received");
                            RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");

                            // Re-adds the pair at the end, in the opposite order to where it was
                            // found. Example: "Received DESC, Subject ASC, ReceivedDate DESC"
                            // becomes "Subject ASC, ReceivedDate DESC, Received DESC". If only one
                            // of the pair was present, it is removed and not re-added.
                            if (viewString.Contains("ReceivedDate DESC") && rdIndex != -1 && rIndex != -1)
                            {
                                if (rdIndex > rIndex)
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "ReceivedDate DESC, Received DESC";
                                    else
                                        dataViewSortString = dataViewSortString + ", ReceivedDate DESC, Received DESC";
                                }
                                else
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "Received DESC, ReceivedDate DESC";
                                    else
                                        dataViewSortString = dataViewSortString + ", Received DESC, ReceivedDate DESC";
                                }
                            }
                            if (viewString.Contains("ReceivedDate ASC") && rdIndex != -1 && rIndex != -1)
                            {
                                if (rdIndex > rIndex)
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "ReceivedDate ASC, Received ASC";
                                    else
                                        dataViewSortString = dataViewSortString + ", ReceivedDate ASC, Received ASC";
                                }
                                else
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "Received ASC, ReceivedDate ASC";
                                    else
                                        dataViewSortString = dataViewSortString + ", Received ASC, ReceivedDate ASC";
                                }
                            }
                        }

                        // The same rework for the SentDate and Sent pair. It is skipped when the
                        // Received step left the string null.
                        if (IsGroupedByField("SentDate") && dataViewSortString != null)
                        {
                            int sentDateIndex = dataViewSortString.IndexOf("SentDate");
                            int sentIndex = dataViewSortString.IndexOf("Sent "); // (note space suffix)

                            RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                            RemoveFieldFromSortString(ref dataViewSortString, "Sent");

                            if (viewString.Contains("SentDate DESC") && sentDateIndex != -1 && sentIndex != -1)
                            {
                                if (sentDateIndex > sentIndex)
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "SentDate DESC, Sent DESC";
                                    else
                                        dataViewSortString = dataViewSortString + ", SentDate DESC, Sent DESC";
                                }
                                else
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "Sent DESC, SentDate DESC";
                                    else
                                        dataViewSortString = dataViewSortString + ", Sent DESC, SentDate DESC";
                                }
                            }
                            if (viewString.Contains("SentDate ASC") && sentDateIndex != -1 && sentIndex != -1)
                            {
                                if (sentDateIndex > sentIndex)
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "SentDate ASC, Sent ASC";
                                    else
                                        dataViewSortString = dataViewSortString + ", SentDate ASC, Sent ASC";
                                }
                                else
                                {
                                    if (dataViewSortString == null)
                                        dataViewSortString = "Sent ASC, SentDate ASC";
                                    else
                                        dataViewSortString = dataViewSortString + ", Sent ASC, SentDate ASC";
                                }
                            }
                        }
                    }
                }


                try
                {
                    // Locks on the same Rows.SyncRoot as MarkSelectedAsGood, so a sort change
                    // doesn't overlap a single-row edit.
                    lock (table.Rows.SyncRoot)
                    {
                        table.DefaultView.Sort = useManualSortColumns ? ChangeSpecialSortFields(dataViewSortString) : dataViewSortString;
                    }
                }
                catch (Exception sortError)
                {
                    // Recovery path: the error is logged, then the view is rebuilt with the lock
                    // held.
                    App.LogExceptionError(sortError);

                    // SortString refreshing failed
                    // Data views can cause a corrupt built in cache, so reloading the data sometimes helps
                    lock (table.Rows.SyncRoot)
                    {
                        try
                        {
                            // BeginLoadData followed by EndLoadData makes the table rebuild its
                            // indexes and recheck constraints.
                            table.BeginLoadData();
                            table.EndLoadData();
                        }
                        catch (Exception dataLoadingError)
                        {
                            App.LogExceptionError(dataLoadingError);
                        }

                        string oldFilter = table.DefaultView.RowFilter;

                        // removing filter fixes some invalid date range error issues
                        table.DefaultView.RowFilter = "1=0";
                        try
                        {
                            table.DefaultView.Sort = useManualSortColumns ? ChangeSpecialSortFields(dataViewSortString) : dataViewSortString;
                        }
                        catch
                        {
                        }
                        table.DefaultView.RowFilter = oldFilter;
                    }
                }

                // Raises SpecialColumnSorted whenever the string mentions SpamFlag, DeleteFlag or
                // Status, including their "Special" forms.
                if (StringContainsSpecialField(dataViewSortString))
                {
                    SpecialColumnSorted?.Invoke(this);
                }
            }
            else
            {
                // A null sort string clears the view's sort.
                lock (table.Rows.SyncRoot)
                {
                    table.DefaultView.Sort = null;
                }
            }
        }
        public bool IsSpecialColumnSorted
        {
            get { return StringContainsSpecialField(dataViewSortString); }
        }

        /// <summary>
        /// Removes one "Field ASC|DESC" entry and its separator, and sets the string to null when
        /// nothing is left. Cases: ", X ASC, " in the middle becomes ", "; "X ASC, " at the start
        /// or ", X ASC" at the end becomes ""; "X ASC" alone becomes null. Example: "A ASC,
        /// Received DESC, B ASC" becomes "A ASC, B ASC". Replace removes every copy of the matched
        /// text. The regex throws if it takes more than 500 ms.
        /// </summary>
        private void RemoveFieldFromSortString(ref string sortString, string fieldName)
        {
            if (sortString != null)
            {
                // size below ensures it doesn't confuse you with ReceivedDate
                if (StringIsSpecialField(fieldName))
                    fieldName += "Special";
                Match match = Regex.Match(sortString, "(, )?" + fieldName + " (ASC|DESC)(, )?", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
                if (match.Success)
                {
                    string matched = match.Value;
                    if (matched.StartsWith(", ") && matched.EndsWith(", "))
                    {
                        sortString = sortString.Replace(match.Value, ", ");
                    }
                    else
                    {
                        sortString = sortString.Replace(match.Value, "");
                    }
                }

                if (String.IsNullOrEmpty(sortString))
                {
                    sortString = null;
                }
            }
        }

        /// <summary>
        /// Substring test, so names that contain these words, such as "StatusSpecial", also count.
        /// </summary>
        private bool StringContainsSpecialField(string sortString)
        {
            if (sortString == null)
                return false;
            
            return (sortString.Contains("SpamFlag") ||
                    sortString.Contains("DeleteFlag") ||
                    sortString.Contains("Status"));
        }

        /// <summary>
        /// Exact, case-sensitive test on a single field name.
        /// </summary>
        private bool StringIsSpecialField(string sortString)
        {
            if (sortString == null)
                return false;

            return (sortString.Equals("SpamFlag", StringComparison.Ordinal) ||
                    sortString.Equals("DeleteFlag", StringComparison.Ordinal) ||
                    sortString.Equals("Status", StringComparison.Ordinal));
        }

        /// <summary>
        /// Renames the special fields to their "Special" columns when the name is followed by a
        /// space somewhere in the string. Replace then renames every occurrence. Example: "Status
        /// DESC, From ASC" becomes "StatusSpecial DESC, From ASC". Null is returned unchanged.
        /// </summary>
        public static string ChangeSpecialSortFields(string str)
        {
            if (str != null)
            {
                if (str.IndexOf("SpamFlag ") > -1)
                    str = str.Replace("SpamFlag", "SpamFlagSpecial");
                if (str.IndexOf("DeleteFlag ") > -1)
                    str = str.Replace("DeleteFlag", "DeleteFlagSpecial");
                if (str.IndexOf("Status ") > -1)
                    str = str.Replace("Status", "StatusSpecial");
            }
            return str;
        }
    }
}
