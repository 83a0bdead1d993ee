using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

using Xceed.Wpf.DataGrid;
using System.Linq;
using MWP_API;
using MailWasherPro.Data;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;

namespace MailWasherPro
{
    /// A UserControl that encapsulates the inbox grid and email content preview.
    public partial class MailGridAndPreview : UserControl {


        /// Generic Xceed DataGrid setup for grouping.
        private void datagrid_GroupDescriptionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.Action == NotifyCollectionChangedAction.Add) { // A group by has been introduced by code or user actions.

                // Always the first description added because controlled to one group only in XAML.
                DataGridGroupDescription gd = e.NewItems[0] as DataGridGroupDescription;
                string newProperty = gd.PropertyName;
                
                // Keep the sort string from before the grouping
                string previousSortString = dataViewSortString;

                // Do a safety check on the value of the new property, this is also checked in the code called from the EventArgs
                if ((IsGroupedByField("ReceivedDate")) || IsGroupedByField("SentDate")) {
                    if (gd != null && columnSortIcons.ContainsKey(newProperty)) {
                        columnSortIcons[newProperty].Visibility = Visibility.Hidden;
                    }

                    // Need to sort off two columns to be able to show the date correctly
                    if (IsGroupedByField("ReceivedDate")) {
                        RemoveFieldFromSortString(ref dataViewSortString, "Received");
                        RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");
                    }
                    if (IsGroupedByField("SentDate")) {
                        RemoveFieldFromSortString(ref dataViewSortString, "Sent");
                        RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                    }
                }
                
                // Get rid of current column sorts
                SortDescriptionCollection sortDescription = dataGrid.Items.SortDescriptions;
                sortDescription.Clear();

                // If the group description exists within current column sorts, no need to add
                bool foundExistingGroupSort = false;
                for (int i = 0; i < sortDescription.Count; i++) {
                    SortDescription sd = sortDescription[i];
                    if (string.Equals(sd.PropertyName, newProperty)) {
                        foundExistingGroupSort = true;
                        break;
                    }
                }

                if (!foundExistingGroupSort) {
                    // Grouping by date column, so sort off the time column to show latest and oldest
                    if (newProperty.Equals("SentDate")) {
                        if (previousSortString != null) {
                            if (previousSortString.Contains("Sent ASC")) {
                                // The date sort fields were stripped above, so the string
                                // concatenation rebuilds the previous string only if the date pair
                                // was all it held. A null string concatenates as empty, so
                                // previous "SentDate ASC, Sent ASC" with an empty remainder
                                // matches and flips to "Sent ASC, SentDate ASC". Any other
                                // previous string keeps the date-first order after the remaining
                                // sorts.
                                if ((dataViewSortString + "SentDate ASC, Sent ASC").Equals(previousSortString)) {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "Sent ASC, SentDate ASC";
                                    } else {
                                        dataViewSortString += ", Sent ASC, SentDate ASC";
                                    }
                                } else {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "SentDate ASC, Sent ASC";
                                    } else {
                                        dataViewSortString += ", SentDate ASC, Sent ASC";
                                    }
                                }
                            } else if (previousSortString.Contains("Sent DESC")) {
                                if ((dataViewSortString + "SentDate DESC, Sent DESC").Equals(previousSortString)) {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "Sent DESC, SentDate DESC";
                                    } else {
                                        dataViewSortString += ", Sent DESC, SentDate DESC";
                                    }
                                } else {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "SentDate DESC, Sent DESC";
                                    } else {
                                        dataViewSortString += ", SentDate DESC, Sent DESC";
                                    }
                                }
                            }
                        } else {
                            sortDescription.Add(new SortDescription(newProperty, ListSortDirection.Descending));
                        }
                    } else if (newProperty.Equals("ReceivedDate")) {
                        if (previousSortString != null) {
                            if (previousSortString.Contains("Received ASC")) {
                                // Same order rule as the SentDate branch. For example, previous
                                // "ReceivedDate DESC, Received DESC" with nothing else left
                                // becomes "Received DESC, ReceivedDate DESC".
                                if ((dataViewSortString + "ReceivedDate ASC, Received ASC").Equals(previousSortString)) {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "Received ASC, ReceivedDate ASC";
                                    } else {
                                        dataViewSortString += ", Received ASC, ReceivedDate ASC";
                                    }
                                } else {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "ReceivedDate ASC, Received ASC";
                                    } else {
                                        dataViewSortString += ", ReceivedDate ASC, Received ASC";
                                    }
                                }
                            } else if (previousSortString.Contains("Received DESC")) {
                                if ((dataViewSortString + "ReceivedDate DESC, Received DESC").Equals(previousSortString)) {
                                    if (dataViewSortString == null) {
                                        dataViewSortString = "Received DESC, ReceivedDate DESC";
                                    } else {
                                        dataViewSortString += ", Received DESC, ReceivedDate DESC";
                                    }
                                } else {

                                    if (dataViewSortString == null) {
                                        dataViewSortString = "ReceivedDate DESC, Received DESC";
                                    } else {
                                        dataViewSortString += ", ReceivedDate DESC, Received DESC";
                                    }
                                }
                            }
                        } else {
                            sortDescription.Add(new SortDescription(newProperty, ListSortDirection.Descending));
                        }
                    } else {
                        sortDescription.Add(new SortDescription(newProperty, ListSortDirection.Ascending));
                    }
                }

                // No naturally sensible field to group on, plus can lead to infinite recursion with SortDescriptionGrid
                if (IsGroupedByField("SentDate")) {
                    // While grouped by the date, the matching time column cannot also be grouped
                    // on. This guards against the recursion with SortDescriptionGrid noted above.
                    foreach (ColumnBase columnB in dataGrid.VisibleColumns) {
                        Column column = columnB as Column;
                        if ((column != null) && string.Equals(column.FieldName, "Sent")) {
                            column.AllowGroup = false;
                            break;
                        }
                    }
                }
                if (IsGroupedByField("ReceivedDate")) {
                    foreach (ColumnBase columnB in dataGrid.VisibleColumns) {
                        Column column = columnB as Column;
                        if ((column != null) && string.Equals(column.FieldName, "Received")) {
                            column.AllowGroup = false;
                            break;
                        }
                    }
                }
            } else if (e.Action == NotifyCollectionChangedAction.Remove){
                DataGridGroupDescription gd = e.OldItems[0] as DataGridGroupDescription;
                string oldProperty = gd.PropertyName;

                // Go back to 'natural' sorting based upon the original query data
                SortDescriptionCollection dataGridDataSortDescriptions = dataGridSource.SortDescriptions;
                if (gd != null) {
                    int removeIndex = -1;
                    // Finds the last matching sort description, so only one entry for the old
                    // group field is removed.
                    for (int i = 0; i < dataGridDataSortDescriptions.Count; i++) {
                        if (oldProperty.Equals(dataGridDataSortDescriptions[i].PropertyName)) {
                            removeIndex = i;
                        }
                    }
                    if (removeIndex > -1) {
                        dataGridDataSortDescriptions.RemoveAt(removeIndex);
                    }
                }

                // Undoes the Add branch: grouping on the time column is allowed again and only the
                // date field is dropped, leaving a plain sort on the time column.
                if (oldProperty.Equals("SentDate")) { // Reset back to default group by?
                    foreach (ColumnBase column in dataGrid.VisibleColumns) {
                        Column columnI = column as Column;
                        if ((columnI != null) && string.Equals(columnI.FieldName, "Sent")) {
                            columnI.AllowGroup = true;
                            break;
                        }
                    }
                    // Revert back to non-compound sort
                    if ((dataViewSortString != null) && dataViewSortString.Contains("SentDate")) {
                        RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                    }
                }
                if (oldProperty.Equals("ReceivedDate")) { // Reset back to default group by?
                    foreach (ColumnBase column in dataGrid.VisibleColumns) {
                        Column columnI = column as Column;
                        if ((columnI != null) && string.Equals(columnI.FieldName, "Received")) {
                            columnI.AllowGroup = true;
                            break;
                        }
                    }
                    // Revert back to non-compound sort
                    if ((dataViewSortString != null) && dataViewSortString.Contains("ReceivedDate")) {
                        RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");
                    }
                }
            }
        }

        /// Sets custom comparers for the account and status columns.
        private void AddCustomSorting(DataGridCollectionView sourceView) {
            // Account and Status sort with their own comparers instead of plain value order. A
            // missing property is skipped.
            DataGridItemProperty item = sourceView.ItemProperties["Account"] as DataGridItemProperty;
            if (item != null) {
                item.SortComparer = new AccountComparer();
            }
            item = sourceView.ItemProperties["Status"] as DataGridItemProperty;
            if (item != null) {
                item.SortComparer = new StatusComparer();
            }
        }

        /// Action Statuses -------------------------------------------------------------------------------------

        /// Internal call for refreshing the grid from inside code
        private void XThreadRefreshGrid() {
            // Grid refreshes must run on the UI thread. Calls from worker threads, such as the
            // bulk toggle, are marshalled with a blocking Invoke.
            if (!App.IsMainThread) {
                dataGrid.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(RefreshGrid));
                return;
            }
            RefreshGrid();
        }

        private void RefreshGrid() {
            dataGrid.Items.Refresh();
        }

        private void XThreadScrollDataGridUp() {
            if (!App.IsMainThread) {
                svDatagrid.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(ScrollDataGridUp));
                return;
            }
            ScrollDataGridUp();
        }

        private void ScrollDataGridUp() {
            svDatagrid.LineUp();
        }

        public DataGridControl DataGrid {
            get { return dataGrid; }
        }

        public bool SuspendSelectionChanged {
            set {
                suspendSelectionChanged = value;
            }
        }

        /// Called when the inbox grid selection has changed
        private void dataGrid_SelectionChanged(object sender, DataGridSelectionChangedEventArgs e) {
            Stopwatch loadEmailTime = Stopwatch.StartNew();
            // A selection of a single row ends the multi-select state set by a toggle click.
            // The event flag is cleared before the suspend check.
            if (multiSelected && (dataGrid.SelectedItems.Count == 1)) {
                multiSelected = false;
            }
            if (suspendSelectionChanged) {
                return;
            }
            if (dataGrid.SelectedItem == null) {
                ClearPreview();
            } else {
                DataRowView drv = dataGrid.SelectedItem as DataRowView;
                if (drv != null && drv.Row != selectedRow) { // Is new selection
                    EmailDataSet.EmailTableRow row = drv.Row as EmailDataSet.EmailTableRow;
                    selectedRow = row;
                    if ((row != null) && (row.RowState != DataRowState.Detached) && (row.RowState != DataRowState.Deleted)) {
                        ScrlVwrPreviewSplash.Visibility = Visibility.Hidden;
                        try {
                            if (dataGrid.ContextMenu == null)
                                dataGrid.ContextMenu = dataGridContextMenu;
                            hasRefreshed = false;

                            //double click prevention
                            if (DateTime.Now.Subtract(lastSelection) > minTimeBetweenSelections) {

                                //lastSelection is set after this to record time of full updates.
                                if (GrdPreview.Visibility == Visibility.Visible) {
                                    MWPMailPreview.LoadedRow = row; //Attempt to update preview if not loading too fast (preview handles inplace row updates)
                                    if (!canLoadPreview) {
                                        GrdPreviewLoading.Visibility = Visibility.Visible;
                                        MWPMailPreview.ClearContent();
                                    }
                                }

                                lastSelection = DateTime.Now;
                                hasRefreshed = true;
                            }

                            //spam testing tool sidebar
                            UpdateRowClassification(row);

                            // If enabled, if reading inbox, mark email content as read
                            if (InboxDisplaySettings.AutoMarkRead && !row.IsRead) {
                                if (markasReadDelay > 0) {
                                    viewingRow = row;
                                    // A period of Timeout.Infinite makes the timer fire once after the delay.
                                    // viewingRow tells the callback which row to mark.
                                    readTimer.Change(markasReadDelay, System.Threading.Timeout.Infinite); // Disables automatically
                                } else {
                                    row.IsRead = true;
                                    SaveReadStatus(row);
                                }
                            }

                            // Need to refresh preview in case no rows earlier selected at all, so have not loaded preview but just spam filter state changed which does nothing in the method above
                            if (row.SpamFlag != null) {
                                MWPMailPreview.UpdateMailPreviewHeaderColours();
                            }

                        }
                        catch (RowNotInTableException) {
                            ClearPreview();
                        }
                    }
                }
            }


            // Applies MarkAsRead action to the previously selected row
            if (e != null && e.SelectionInfos.Count > 0 && dataGrid.ItemsSource != null) {
                IList removedItems = e.SelectionInfos[0].RemovedItems;
                if (removedItems != null && removedItems.Count > 0 && removedItems[0] is DataRowView) {
                    EmailDataSet.EmailTableRow row = ((DataRowView)removedItems[0]).Row as EmailDataSet.EmailTableRow;
                    if (EmailDataSet.RowValid(row)) {
                        // The row being left is flagged MarkAsRead only if it was actually read,
                        // and only once.
                        if (row.IsRead && !row.MarkAsRead) {
                            row.MarkAsRead = true;
                        }
                    }
                }
            }


            loadEmailTime.Stop();
            // Selections slower than 200 ms are logged. The try covers selectedRow being null
            // after ClearPreview.
            if (loadEmailTime.ElapsedMilliseconds > 200) {
                try {
                    App.LogInfo("Problem with loading email. Time: " + loadEmailTime.ElapsedMilliseconds + " ms. Subject:" + selectedRow.Subject);
                } catch {}
                
            }
        }

        /// Flags the email as having been read
        private void SaveReadStatus(EmailDataSet.EmailTableRow row, bool append = false) {
            if ((canMarkRead) && (row != null) && (row.RowState != DataRowState.Deleted) && (row.RowState != DataRowState.Detached)) {
                bool isRead = row.IsRead;

                MWPapi mailAPI = App.MailAPI;

                XmlDocument xtraXml;
                XmlElement mwpNode;
                XmlNode readNode = null;
                bool updateXtraXml = false;

                // Reusing the cached extra XML keeps any other nodes already stored for this
                // message. Otherwise a document holding only the read state is written.
                if (preserveAddXML) { //No locking seems OK here
                    xtraXml = mailAPI.GetCachedXtra(row.AccountID, row.Uid);
                    mwpNode = xtraXml.DocumentElement;
                    if (mwpNode == null) {
                        mwpNode = xtraXml.CreateElement("EXTRA_XML");
                        xtraXml.AppendChild(mwpNode);
                    }
                    readNode = mwpNode.SelectSingleNode("Read");
                }
                else {
                    xtraXml = new XmlDocument();
                    mwpNode = xtraXml.CreateElement("EXTRA_XML");
                    xtraXml.AppendChild(mwpNode);
                }

                if (isRead && readNode == null) {
                    readNode = xtraXml.CreateElement("Read");
                    mwpNode.AppendChild(readNode);

                    updateXtraXml = true;
                }
                else if (!isRead) {
                    if (readNode != null) {
                        mwpNode.RemoveChild(readNode);
                    }
                    updateXtraXml = true;
                }

                // Preventchanges from being saved during bulk inbox washing
                if ((!App.MWPMainWindow.IsWashingMail) & updateXtraXml) {
                    // With append set, the caller owns the batch: it has already started the list
                    // and will flush it, so this call only adds one item.
                    if (!append) {
                        mailAPI.InitCachedXtraDataItemsList();
                    }
                    mailAPI.AddToCachedXtraDataItemsList(row.AccountID, row.Uid, xtraXml);
                    if (!append) {
                        mailAPI.DoCachedXtraDataItems();
                    }
                }

            } 
        }

        /// Refreshes the current preview
        public void RefreshPreview() {
            DataRowView drv = dataGrid.SelectedItem as DataRowView;
            if (drv != null) {
                EmailDataSet.EmailTableRow row = drv.Row as EmailDataSet.EmailTableRow;
                if ((row != null) && (row.RowState != DataRowState.Detached)) {
                    if (GrdPreviewTabs.IsVisible) {
                        MWPMailPreview.LoadedRow = row;
                    } 
                    lastSelection = DateTime.Now;
                    hasRefreshed = true;
                }
            } else {
                ClearPreview();
            }
            
        }

        public void RefreshContent(bool preserveScroll) {
            if (GrdPreviewTabs.IsVisible) {
                MWPMailPreview.RefreshContent(preserveScroll);
            }
        }

        public void UpdateRowClassification(EmailDataSet.EmailTableRow row) {
            if ((row != null) && (row.RowState != DataRowState.Detached)) {
                MWPMailPreview.RefreshEvaluation();
                MWPSpamToolSidebar.LoadEmailDataRow(row);
            }
        }

        public void ToggleShowClassificationSection(SpamToolSideBar.Section section) {
            // Asking for the section that is already expanded collapses the sidebar. Any other
            // request selects that section and expands it.
            if (MWPSpamToolSidebar.ClassificationInfoState == SpamToolSideBar.InfoState.Expanded && (MWPSpamToolSidebar.SelectedSection == section)) {
                ClassificationInfoState = SpamToolSideBar.InfoState.Hidden;
            }
            else {
                ClassificationInfoSection = section;
            }
        }

        public SpamToolSideBar.Section ClassificationInfoSection {
            get { return MWPSpamToolSidebar.SelectedSection; }
            set {
                MWPSpamToolSidebar.SelectedSection = value;
                if (MWPSpamToolSidebar.ClassificationInfoState != SpamToolSideBar.InfoState.Expanded) {
                    MWPSpamToolSidebar.ClassificationInfoState = SpamToolSideBar.InfoState.Expanded;
                }
            }
        }

        public SpamToolSideBar.InfoState ClassificationInfoState {
            get { return MWPSpamToolSidebar.ClassificationInfoState; }
            set {
                MWPSpamToolSidebar.ClassificationInfoState = value;
                // The splitters can be dragged only while the sidebar is expanded.
                GrdSpltrVertGrid.IsEnabled = GrdSpltrVertPreview.IsEnabled = (value == SpamToolSideBar.InfoState.Expanded);
            }
        }

        public void ClearPreview() {
            // Clearing the selection also removes the context menu. It is restored on the next
            // valid selection.
            dataGrid.SelectedIndex = -1;
            selectedRow = null;
            MWPMailPreview.LoadedRow = null;
            MWPSpamToolSidebar.ClearInfo();
            dataGrid.ContextMenu = null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // The scroll viewer is found in the grid template the first time the control loads.
            if (svDatagrid == null) {
                ReloadScrollbarTheme();
            }
            if (!hasLoaded) {
                if (MWPSpamToolSidebar.ClassificationInfoState == SpamToolSideBar.InfoState.Expanded) {
                    // The expanded sidebar width is applied only on first load and only when the
                    // column is still auto-sized, so a width the user set is kept.
                    if (ClmDefSidebar.Width.IsAuto) {
                        SetSidebarWidth(expandedSidebarWidth);
                    }
                }

                hasLoaded = true;
            }
            dataGrid.AllowSearch = false;
        }

        /// scrollbarviewer colors reset after updating max instance count for old Xceed.Wpf.Datagrid in properties which references no theme asset.
        public void ReloadScrollbarTheme() {
            ScrollViewer scrollViewer = dataGrid.Template.FindName("PART_ScrollViewer", dataGrid) as ScrollViewer;
            if (scrollViewer != null) {
                scrollViewer.Style = this.FindResource("ScrollViewerStyle12") as Style;
                svDatagrid = scrollViewer;
            }
        }

        private bool IsGroupedByField(string fieldName) {
            foreach (GroupDescription groupDescription in dataGridSource.GroupDescriptions) {
                DataGridGroupDescription dataGridGroupDescription = groupDescription as DataGridGroupDescription;
                // Group field names are compared case-insensitively.
                if (dataGridGroupDescription != null && dataGridGroupDescription.PropertyName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        public void SelectNextGridRow() {
            int index = dataGrid.SelectedIndex + 1;
            // Past the last row of the default view, the selection and current item are cleared
            // instead of wrapping.
            if (index < table.DefaultView.Count) {
                dataGrid.SelectedIndex = index;
                dataGrid.CurrentItem = dataGrid.SelectedItem;
            } else {
                dataGrid.CurrentItem = dataGrid.SelectedItem = null;
            }
        }

        private bool RowStatusTransient(EmailDataSet.EmailTableRow row) {
            bool moveNext = false;
            if (InboxDisplaySettings.StatusInfo != InboxDisplaySettings.StatusColumnInfo.Basic) {
                if (!row.IsStatusNull()) {
                    string rowStatus = row.Status;
                    // A status is treated as transient when it is empty, exactly "Good" or "Spam"
                    // (ordinal, case-sensitive), or null. This is never the case in Basic status
                    // mode.
                    if ((rowStatus.Length == 0) || (rowStatus.Equals("Good", StringComparison.Ordinal)) || (rowStatus.Equals("Spam", StringComparison.Ordinal))) {
                        moveNext = true;
                    }
                } else {
                    moveNext = true;
                }
            }
            return moveNext;
        }

        private void ActionToggle_ActionChanged(object sender, RoutedEventArgs e) {
            DataRowView drv = dataGrid.SelectedItem as DataRowView;
            if (!multiSelected && (drv != null) && (drv.Row is EmailDataSet.EmailTableRow) && (sender is ActionToggle)) {
                EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)drv.Row;
                if (row.RowState != DataRowState.Detached) {
                    ActionToggle a = sender as ActionToggle;
                    if (a != null) {
                        string newState = a.State;
                        // Changing SpamFlag while grouped by SpamFlag, or by Status for a
                        // transient row, moves the row to another group. The next row is selected
                        // first so the selection follows the list rather than the moved row.
                        if((IsGroupedByField("SpamFlag")) || ((IsGroupedByField("Status")) && RowStatusTransient(row))) { //Removes row from group and datavalidation will move to next row after (when marking as spam for row group or when moving to ticks from exlamation
                            SelectNextGridRow();
                        }

                        row.SpamFlag = newState;

                        if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic) {
                            UpdateSpamGoodStatusText(row, newState);
                        }

                        // Spam is ticked for deletion unless the user set the delete flag
                        if (!row.UserDelete) {
                            // Marking as spam ticks the row for deletion. Any other state clears
                            // the tick unless the server already deleted the message. Rows with a
                            // user-set tick are not touched at all.
                            if (string.Equals(row.SpamFlag, "Spam")) {
                                row.DeleteFlag = true;
                            } else if (!row.IMAPDeleted) {
                                row.DeleteFlag = false;
                            }
                            RequireDeleteCountUpdate?.Invoke(this);
                        }
                        if (!row.UserActioned) {
                            row.UserActioned = true;
                        }

                        MWPMailPreview.RefreshHeader();
                    }

                }
            }

            
        }

        private static void UpdateSpamGoodStatusText(EmailDataSet.EmailTableRow row, string newState) {
            // Status text is written only when no friend, blacklist or filter match already fills
            // the column. "Undetermined" clears the text to null.
            if (row.IsFriendMatchNull() && row.IsBlacklistMatchNull() && row.IsFilterMatchNull()) { // Otherwise might be duplicating other info in the column
                if (newState.Equals("Undetermined")) {
                    row.Status = null;
                } else {
                    row.Status = newState;
                }
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e) {
            CheckBox chkBx = sender as CheckBox;
            if (chkBx != null && !multiSelected && CurrentDataRowIndex != -1) {
                // The click can land on a row that is not selected, so the current row is selected
                // before the row is read. Otherwise the tick would go to the previously selected
                // row.
                dataGrid.SelectedIndex = CurrentDataRowIndex; // Prevents wrong row being checked.
            }
           
            // Can be called with clicking checkbox in group header but no row selected
            if (!multiSelected && dataGrid.SelectedItem != null) {
                dataGrid.CurrentItem = dataGrid.SelectedItem;
            }

            DataRowView drv = dataGrid.SelectedItem as DataRowView;
            if (drv != null) { // E.g clicking checkbox in group header
                EmailDataSet.EmailTableRow row = drv.Row as EmailDataSet.EmailTableRow;
                if ((row != null) && (row.RowState != DataRowState.Deleted) && (row.RowState != DataRowState.Detached) && (chkBx != null && !multiSelected)) {
                    if (row.IMAPDeleted) {
                        // An IMAP-deleted message stays ticked. The checkbox is forced back on
                        // instead of changing the row.
                        chkBx.IsChecked = true; // Required when grouped by delete flag as otherwise the actions cancel each other out
                    }
                    else {
                        if (IsGroupedByField("DeleteFlag")) {
                            SelectNextGridRow();
                        }

                        // Use the table rows lock if this is loading in a table, e.g. inbox or filters. The table is available so if the user is somehow quick enough to action before datavalidation, will still only end up with valid values. For smaller tables this overhead is negligible. Realloc would be difficult since this is on demand based on where user scrolls.
                        if (row.Table != null) {
                            // This lock is shared with MultiSelectSpamToggle, so a bulk action on
                            // a worker thread cannot edit the row at the same time.
                            lock (row.Table.Rows.SyncRoot) {
                                row.BeginEdit();
                                row.DeleteFlag = (chkBx.IsChecked == true);
                                if (!row.DeleteFlag) {
                                    // Any unticked row means not all rows are ticked, so the
                                    // header "tick all" box is cleared to match.
                                    if (chkBxToggleDeleteHeader.IsChecked == true) {
                                        chkBxToggleDeleteHeader.IsChecked = false;
                                    }
                                }
                                // UserDelete records that the user set the tick, and later spam or
                                // good actions leave DeleteFlag alone.
                                row.UserDelete = true;
                                row.EndEdit();
                            }
                        } else {
                            row.BeginEdit();
                            row.DeleteFlag = (chkBx.IsChecked == true);
                            if (!row.DeleteFlag) {
                                if (chkBxToggleDeleteHeader.IsChecked == true) {
                                    chkBxToggleDeleteHeader.IsChecked = false;
                                }
                            }
                            row.UserDelete = true;
                            row.EndEdit();
                        }


                        if (RequireDeleteCountUpdate != null) {
                            RequireDeleteCountUpdate(this);
                        }
                    }
                }
            }
        }


        private void ActionToggle_Loaded(object sender, RoutedEventArgs e) {
            ActionToggle btn = sender as ActionToggle;
            if (btn != null && !btn.PreviewHandlersAttached) {
                btn.AttachPreviewHandlers(TglBtnGood_PreviewMouseLeftButtonDown, TglBtnSpam_PreviewMouseLeftButtonDown);
                btn.UpdateButtons();
            }
        }

        /// Check for transient status states to prevent multiselect with mixed valid and invalid rows
        private bool SelectionContainsTransientStatus() {
            bool containsTransientRows = false;
            if (InboxDisplaySettings.StatusInfo != InboxDisplaySettings.StatusColumnInfo.Basic) {
                foreach (DataRowView row in dataGrid.SelectedItems) {
                    if (RowStatusTransient((EmailDataSet.EmailTableRow)row.Row)) {
                        // One transient row is enough to treat the whole selection as transient.
                        containsTransientRows = true;
                        break;
                    }
                }
            }
            return containsTransientRows;
        }

        /// Physically moves the datagrid to the clicked row so the preview shows the email info, but only in the case that the click is on a row not currently selected
        private void TglBtnSpam_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ToggleButton toggleButton = sender as ToggleButton;
            if (toggleButton == null) {
                return;
            }
            EmailDataSet.EmailTableRow clickedRow = FindRowFromToggle(toggleButton);
            if (clickedRow == null) {
                return;
            }

            // Check if clicked row is already selected-
            IList selectedItems = new ArrayList(dataGrid.SelectedItems);
            bool clickedRowSelected = false;
            foreach (object selectedItem in selectedItems) {
                EmailDataSet.EmailTableRow itemRow = null;

                // Selected items can be either a row or a DataRowView, so both forms are compared
                // with the clicked row.
                if (selectedItem is EmailDataSet.EmailTableRow) {
                    itemRow = (EmailDataSet.EmailTableRow)selectedItem;
                } 
                else {
                    if (selectedItem is DataRowView) {
                        itemRow = ((DataRowView)selectedItem).Row as EmailDataSet.EmailTableRow;
                    }
                }
                 
                if (itemRow != null && itemRow == clickedRow) {
                    clickedRowSelected = true;
                    break;
                }
            }

            // If clicked on previously unselected row, highlight this row in the grid properly (updates preview if visible and shows state actions)
            if (!clickedRowSelected) {
                multiSelected = false;
                Xceed.Wpf.DataGrid.DataRow clickedDataRow = null;

                // Walks up the visual tree from the toggle to its grid row, because the row being
                // clicked may not be selected yet.
                DependencyObject current = toggleButton;
                while (current != null) {
                    if (current is Xceed.Wpf.DataGrid.DataRow) {
                        clickedDataRow = (Xceed.Wpf.DataGrid.DataRow)current;
                        break;
                    }
                    current = VisualTreeHelper.GetParent(current);
                }
                if (clickedDataRow != null) {
                    dataGrid.SelectedItem = clickedDataRow.DataContext;
                    dataGrid.CurrentItem = clickedDataRow.DataContext;
                    clickedDataRow.Focus();
                    // The action then applies to the clicked row alone, not to the previous
                    // selection.
                    selectedItems = new ArrayList() { clickedDataRow.DataContext };
                }
            } else {
                // Clicking a toggle inside a selection of several rows applies the action to all
                // of them.
                multiSelected = selectedItems.Count > 1;
            }

            if (multiSelected) {
                // Rows in the selection will move groups, so the selection is cleared rather than
                // left pointing at moved rows.
                if ((IsGroupedByField("SpamFlag")) || ((IsGroupedByField("Status")) && SelectionContainsTransientStatus())) {// Contains will check all rows regardless if multi select but is quick check as only contains EmailTableRows - also removes row from group and datavalidation will move to next row after (assumes all rows going to same state)
                    dataGrid.CurrentItem = dataGrid.SelectedItem = null;
                }

                // The new state is the opposite of the clicked toggle's state: an unchecked spam
                // toggle marks the rows as Spam, and a checked one marks them as Undetermined.
                MultiSelectStateInfo multiStateInfo = new MultiSelectStateInfo(selectedItems, !toggleButton.IsChecked.Value);
                stopMultiSelect = true;
                // Blocks the UI thread for at most StatusPopupInterval until any earlier
                // MultiSelectSpamToggle run calls Set. While waiting, stopMultiSelect is true, so
                // a run still in progress breaks out of its loops instead of racing this new
                // action.
                allowMultiSelectEvent.WaitOne(StatusPopupInterval);
                stopMultiSelect = false;
                dataGrid.CurrentItem = null;

                // Attempt to avoid blocking UI thread as hoping already scrolled as want for long datasets
                System.Threading.ThreadPool.QueueUserWorkItem(MultiSelectSpamToggle, multiStateInfo);

                // Handled stops the toggle changing itself, because its state comes back from the
                // table through data binding once the worker has run.
                e.Handled = true; //Force no users selection of the button as datagrid triggers will reset the state externally via databinding on the table 
            }
            else {
                // Otherwise assume action is wanting to be done to entire selection - user can then reselect subselection by selecting individual items if desired.
                try {
                    if (!toggleButton.IsChecked.Value) {
                        MarkSelectedAsSpam();
                    } else {
                        MarkSelectedAsUndetermined();
                    }
                    e.Handled = true; //Force no users selection of the button

                } catch {
                }
                
            }

        }

        private void MultiSelectSpamToggle(object state) {
            if (state is MultiSelectStateInfo) {
                // Reset at the start and Set at the end bracket this run, so the next multi-select
                // click waits in the handler above until this one has finished or timed out.
                allowMultiSelectEvent.Reset();
                IList selectedItems = ((MultiSelectStateInfo)state).selectedItems;
                bool newState = ((MultiSelectStateInfo)state).newState;

                multiSelected = true; // Set to true to prevent other events triggering from actions in this handler

                XThreadSetCursor(Cursors.Wait);
                string spamState;
                bool deleteState;
                if (newState) {
                    spamState = "Spam";
                    deleteState = true;
                }
                else {
                    spamState = "Undetermined";
                    deleteState = false;
                }

                List<EmailDataSet.EmailTableRow> selectedRows = new List<EmailDataSet.EmailTableRow>(selectedItems.Count); // Provide known initial size
                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted) { // Use single dispatcher call to reduce overhead
                    // SelectedItems and the row views belong to the UI thread, so the rows are
                    // collected in one dispatcher call instead of one call per row. If the
                    // dispatcher is shutting down, selectedRows stays empty and nothing is
                    // changed.
                    App.MainDispatcher.Invoke(new Action(() => {
                        foreach (DataRowView drv in selectedItems) {
                            if (drv.Row.RowState != DataRowState.Detached) { // Only valid rows arrive at this point, just need to get a local reference to them
                                selectedRows.Add(drv.Row as EmailDataSet.EmailTableRow);
                            }
                            if (stopMultiSelect) { // Used to stop race conditions
                                break;
                            }
                        }
                    }));
                }

                object lockObj = null;
                if ((selectedRows.Count > 0) && (selectedRows[0].Table != null)) {
                    // Locks the same SyncRoot that CheckBox_Click locks, so single-row edits and
                    // this bulk edit never interleave on the table.
                    lockObj = selectedRows[0].Table.Rows.SyncRoot; // Use actual table syncing object so protected against changes to table rows from other sources such as DetectInboxChanges
                } 
                if (lockObj == null) {
                    // lock cannot take null. A fresh object here gives no exclusion, and it is
                    // reached only when nothing was collected or the first row has no table.
                    lockObj = new object(); // prevent null reference exception
                }
                
                lock (lockObj) {
                    foreach (EmailDataSet.EmailTableRow row in selectedRows) {
                        try {
                            if (stopMultiSelect) { // Used to stop race conditions
                                break;
                            }
                            if (row.RowState != DataRowState.Detached) {
                                // BeginEdit and EndEdit group the status, flag and delete changes,
                                // so each row is validated once rather than once per field.
                                row.BeginEdit(); // Only one datavalidation of the entire table
                                if (InboxDisplaySettings.StatusInfo == InboxDisplaySettings.StatusColumnInfo.Basic) {
                                    UpdateSpamGoodStatusText(row, spamState);
                                }
                                if (!row.UserActioned) {
                                    row.UserActioned = true;
                                }
                                row.SpamFlag = spamState; // When grouped by status this will move the row instantly
                                // A delete tick set by the user, or an IMAP deletion, is never
                                // overwritten by the bulk spam or undetermined action.
                                if (!row.UserDelete && !row.IMAPDeleted) {
                                    row.DeleteFlag = deleteState;
                                }
                                row.EndEdit();
                            }
                        }
                        catch (Exception) {
                            // If a setter throws between BeginEdit and EndEdit, the row would stay
                            // in edit mode. CancelEdit rolls it back, and a second failure is
                            // swallowed so the loop goes on to the next row.
                            try { // IMAPDeleted exception -> row needs to be cancelled otherwise remains on edit hanging until app close
                                row.CancelEdit();
                            }
                            catch {}
                        }
                    }
                }

                // When inbox action is complete, refresh the grid
                if (!stopMultiSelect) {
                    XThreadRefreshGrid();
                }
                XThreadSetCursor(null);


                if (RequireDeleteCountUpdate != null) {
                    RequireDeleteCountUpdate(this);
                }
                allowMultiSelectEvent.Set();
            }
            
        }

        // Selects the row after the last selected row, or clears the selection when there is none
        private void SelectNextGridRowFromMultiSelect() {
            DataRowView drv = (DataRowView)dataGrid.SelectedItems[dataGrid.SelectedItems.Count - 1];
            // The index is taken in the grid's source view, which follows the current sort and
            // grouping, not in the table order.
            int index = dataGridSource.IndexOf(drv) + 1;
            if (index < dataGridSource.Count) {
                dataGrid.SelectedIndex = index;
                dataGrid.CurrentItem = dataGrid.SelectedItem;
            }
            else {
                dataGrid.CurrentItem = dataGrid.SelectedItem = null;
            }
        }
    }
}
