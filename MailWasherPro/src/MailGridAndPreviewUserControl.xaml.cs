/*
 * Arranges a mail grid, a spam-tool sidebar, a search bar and a preview pane inside one WPF grid,
 * and moves them between columns when the sidebar side or the preview layout changes. An email
 * data table is bound to an Xceed data grid through a DataGridCollectionView, which is kept in
 * dataGridSource so the grid can be detached and reattached later with its sorts, sort string and
 * scroll offset restored. Column and group titles are localized into static dictionaries that the
 * grouping converters read. Marking a viewed row as read is routed through the dispatcher when it
 * runs off the UI thread. Dragging rows runs a blocking DoDragDrop with an adorner that follows
 * the pointer and cancels once the pointer leaves the main window's content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Converters;
using Xceed.Wpf.DataGrid.Interfaces;
using Xceed.Wpf.DataGrid.Views;
using DataTemplate = System.Windows.DataTemplate;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace MailWasherPro
{
    public partial class MailGridAndPreview : UserControl
    {
        #region Constructors, destructor, IDisposable pattern

        #endregion

        #region Event handler declarations

        #endregion

        #region Event type definitions

        #endregion

        #region Event delegates

        #endregion

        #region Public interface


        /// <summary>
        /// Puts the sidebar to the left of everything else. Sidebar and both vertical splitters go
        /// in column 0, and the mail grid, search bar and preview splitter go in column 1. The
        /// preview goes in column 1 under the horizontal layout, where it is stacked below the
        /// grid, and in column 2 under any other layout, so Popup also uses column 2.
        /// </summary>
        private void SetSidebarLeft()
        {
            // Removing the existing definition and reinserting it at index 0 moves it, rather than
            // adding a second entry for the same column.
            LayoutRoot.ColumnDefinitions.Remove(ClmDefSidebar);
            LayoutRoot.ColumnDefinitions.Insert(0, ClmDefSidebar);
            ResetSidebarColumnWidth();

            Grid.SetColumn(MWPSpamToolSidebar, 0);
            // With the mini sidebar tab only the top margin is replaced, by sidebarMiniTopMargin;
            // the left, right and bottom values still come from sidebarLeftMargin.
            MWPSpamToolSidebar.Margin = usingMiniSidebarTab
                ? new Thickness(sidebarLeftMargin.Left, sidebarMiniTopMargin, sidebarLeftMargin.Right, sidebarLeftMargin.Bottom)
                : sidebarLeftMargin;
            MWPSpamToolSidebar.TabPosition = SpamToolSideBar.SidebarTabPosition.Left;
            Grid.SetColumn(GrdSpltrPreview2, 2);
            // Both vertical splitters share the sidebar's column and hug its right edge, so they
            // sit on the border between the sidebar and the mail grid.
            Grid.SetColumn(GrdSpltrVertGrid, 0);
            GrdSpltrVertGrid.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(GrdSpltrVertPreview, 0);
            GrdSpltrVertPreview.HorizontalAlignment = HorizontalAlignment.Right;

            Grid.SetColumn(GrdMailGrid, 1);
            Grid.SetColumn(MWPSearchMailGrid, 1);
            Grid.SetColumn(GrdSpltrPreview, 1);
            if (currentLayout == PreviewLayoutTypes.Horizontal)
            {
                Grid.SetColumn(GrdPreview, 1);
            }
            else
            {
                Grid.SetColumn(GrdPreview, 2);
            }
        }

        /// <summary>
        /// Changes only inside the CurrentLayout setter, where it takes the old layout just before
        /// the new one is stored.
        /// </summary>
        public PreviewLayoutTypes PreviousLayout => previousLayout;

        /// <summary>
        /// Assigning the layout already in use does nothing, so the layout methods and preview
        /// refresh run only on a real change.
        /// </summary>
        public PreviewLayoutTypes CurrentLayout
        {
            get => currentLayout;
            set
            {
                if (value != currentLayout)
                {
                    var ignore = PreviewPaneRatio;

                    // The outgoing layout must be saved before currentLayout is overwritten, or
                    // PreviousLayout would equal the new value.
                    previousLayout = currentLayout;
                    currentLayout = value;

                    switch (value)
                    {
                        case PreviewLayoutTypes.Horizontal:
                            // Horizontal and Popup turn the label collapse and the alternate
                            // evaluation preview off before their layout is applied; Vertical
                            // turns them on only after its layout and refresh.
                            MWPMailPreview.ForceCollapseLabels = false;
                            MWPMailPreview.UseAltEvaluationPreview = false;
                            SetLayoutHorizontal();
                            RefreshPreview();
                            break;

                        case PreviewLayoutTypes.Vertical:
                            SetLayoutVertical();
                            RefreshPreview();
                            // The vertical ratio is recalculated here only while the main window's
                            // UI has not finished loading.
                            if (!App.MWPMainWindow.HasUILoaded)
                            {
                                UpdateVerticalPreviewRatio();
                            }
                            MWPMailPreview.ForceCollapseLabels = true;
                            MWPMailPreview.UseAltEvaluationPreview = true;
                            break;

                        // Popup is the one layout that does not call RefreshPreview.
                        case PreviewLayoutTypes.Popup:
                            MWPMailPreview.ForceCollapseLabels = false;
                            MWPMailPreview.UseAltEvaluationPreview = false;
                            SetLayoutPopup();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A repeated value is ignored; a value other than Left or Right is stored but moves
        /// nothing.
        /// </summary>
        public SidbarPosition CurrentSidebarPosition
        {
            set
            {
                if (value != currentSidebarPosition)
                {
                    currentSidebarPosition = value;
                    switch (value)
                    {
                        case SidbarPosition.Left:
                            SetSidebarLeft();
                            break;
                        case SidbarPosition.Right:
                            SetSidebarRight();
                            break;
                    }
                }
            }
            get => currentSidebarPosition;
        }

        /// <summary>
        /// On a selection error the grid selection is dropped and the preview cleared, so the
        /// preview never shows a row the grid no longer has selected.
        /// </summary>
        private void dataGrid_SelectionException(object sender)
        {
            dataGrid.SelectedItem = null;
            ClearPreview();
        }

        /// <summary>
        /// Each call adds another subscription to the search bar's event, so attaching the same
        /// handler twice makes it run twice per search.
        /// </summary>
        public void AttachSearchHandler(SearchMailGrid.SearchRequestDelegate handler)
        {
            MWPSearchMailGrid.SearchRequest += handler;
        }

        /// <summary>
        /// Static and write-only. A value outside 0 to 9000 is dropped without error and the
        /// previous delay stays; for example, 10000 leaves markasReadDelay unchanged.
        /// </summary>
        public static int MarkAsReadDelay
        {
            set
            {
                if(value >= 0 && value <= 9000)
                {
                    markasReadDelay = value;
                }
            }
        }

        /// <summary>
        /// Marks the row only if it is still in the table (neither Detached nor Deleted) and still
        /// unread. MarkViewedAsRead then checks again on the UI thread, because the selection can
        /// change before the call runs.
        /// </summary>
        private void ReadTimerHandler(object o)
        {
            if (viewingRow != null && viewingRow.RowState != DataRowState.Detached &&
                    viewingRow.RowState != DataRowState.Deleted && !viewingRow.IsRead)
            {
                XThreadMarkViewedAsRead();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so a calling worker thread waits until the row has
        /// been marked.
        /// </summary>
        private void XThreadMarkViewedAsRead()
        {
            if (!App.IsMainThread)
            {
                dataGrid.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(MarkViewedAsRead));
            }
            else
            {
                MarkViewedAsRead();
            }
        }

        /// <summary>
        /// Marks the row only when the grid's current selection is still the same row as
        /// viewingRow. If the user has moved to another message in the meantime, nothing is marked.
        /// Failures are logged and not rethrown, so a failing save cannot escape to the calling
        /// thread.
        /// </summary>
        private void MarkViewedAsRead()
        {
            DataRowView dataRowView = dataGrid.SelectedItem as DataRowView;
            if (dataRowView != null)
            {
                if (dataRowView.Row is MailWasherPro.Data.EmailDataSet.EmailTableRow row &&
                    row.RowState != DataRowState.Detached && row == viewingRow)
                {
                    try
                    {
                        viewingRow.IsRead = true;
                        SaveReadStatus(viewingRow, false);
                    }
                    catch (Exception e)
                    {
                        App.LogError("Error while automatically marking viewed as read");
                        App.LogExceptionError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Holds a plain nullable value with no side effects; null means no width has been given.
        /// </summary>
        public double? NewWidth
        {
            set => newWidth = value;
            get => newWidth;
        }

        /// <summary>
        /// The vertical splitters can be dragged only while the expanded state is true; collapsing
        /// disables both of them together.
        /// </summary>
        private void ECI_ExpandedStateChanged(object sender, bool flag)
        {
            GrdSpltrVertGrid.IsEnabled = GrdSpltrVertPreview.IsEnabled = flag;
        }

        /// <summary>
        /// Sets the sidebar column to a fixed pixel width, replacing any star or auto sizing the
        /// column had.
        /// </summary>
        private void SetSidebarWidth(double width)
        {
            GridLength value = new GridLength(width, GridUnitType.Pixel);
            ClmDefSidebar.SetValue(ColumnDefinition.WidthProperty, value);
        }

        /// <summary>
        /// Re-raises the sidebar's event to this control's subscribers with the original sender.
        /// Nothing happens if there are no subscribers.
        /// </summary>
        private void SpamToolSidebar_DisplaySpamToolEvent(object sender, SpamToolSideBar.DisplaySpamToolEventArgs args)
        {
            DisplaySpamToolEvent?.Invoke(sender, args);
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event. Marking it handled keeps a tab switch from
        /// reaching ancestor handlers that listen for selection changes.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Applies localized titles to the grid columns and fills the shared columnTitles map from
        /// title to field name, which the group converter uses to turn a group title back into its
        /// field. The SentDate and ReceivedDate columns reuse the titles found for Sent and
        /// Received. That only works if those columns come first in dataGrid.Columns; otherwise
        /// sentText and receivedText are still empty and the date columns keep their own lookup or
        /// the fallback.
        /// </summary>
        public void BindToLanguageFile()
        {

            actionedToolTipText = App.FindLanguageString("Language/InboxTab", "DataGrid/ActionedIndicator", "ToolTip");

            Dictionary<string, string> columnTitles = GroupValueTextConverter.columnTitles;

            string fieldName, title;

            // These are used for setting the group titles for Sent and Received when there are ReceivedDate and SentDate
            string sentText = "";
            string receivedText = "";

            foreach (var column in dataGrid.Columns)
            {
                if (column is Column col)
                {
                    // Columns hidden from the column chooser, and the Attachment column, skip this
                    // branch, but they can still match the date and Status branches below.
                    if (col.ShowInColumnChooser && !string.Equals(col.FieldName, "Attachment", StringComparison.OrdinalIgnoreCase))
                    {
                        fieldName = col.FieldName;
                        title = App.FindLanguageString("Language/MailGrid/ColumnHeaders", fieldName);
                        col.Title = title;

                        // Add-or-replace, so when two fields localize to the same title the field
                        // processed last owns that title in columnTitles.
                        if (!columnTitles.ContainsKey(title))
                        {
                            columnTitles.Add(title, fieldName);
                        }
                        else
                        {
                            columnTitles[title] = fieldName;
                        }

                        // Unlike the other field checks, this comparison is case-sensitive.
                        if (string.Equals(fieldName, "Sent"))
                        {
                            sentText = title;
                        }
                        if (string.Equals(fieldName, "Received"))
                        {
                            receivedText = title;
                        }
                    }

                    if (string.Equals(col.FieldName, "SentDate", StringComparison.OrdinalIgnoreCase))
                    {
                        fieldName = col.FieldName;
                        title = App.FindLanguageString("Language/MailGrid/ColumnHeaders", fieldName);
                        // An empty lookup falls back to the literal "Sent".
                        if (string.IsNullOrEmpty(title))
                        {
                            title = "Sent";
                        }
                        // Makes the date column share the Sent column's title so both group under
                        // one label. For example, if Sent is titled "Sent" and the SentDate lookup
                        // gives "Date sent", SentDate becomes "Sent", and columnTitles["Sent"]
                        // then points to "SentDate" instead of "Sent".
                        if (!string.IsNullOrEmpty(sentText) && !title.Equals(sentText))
                        {
                            title = sentText;
                        }

                        col.Title = title;

                        if (!columnTitles.ContainsKey(title))
                        {
                            columnTitles.Add(title, fieldName);
                        }
                        else
                        {
                            columnTitles[title] = fieldName;
                        }
                    }

                    if (string.Equals(col.FieldName, "ReceivedDate", StringComparison.OrdinalIgnoreCase))
                    {
                        fieldName = col.FieldName;
                        title = App.FindLanguageString("Language/MailGrid/ColumnHeaders", fieldName);
                        if (string.IsNullOrEmpty(title))
                        {
                            // An empty lookup falls back to the literal "Received", and the
                            // Received column's title below wins for the same reason as with
                            // SentDate.
                            title = "Received";
                        }
                        if (!string.IsNullOrEmpty(receivedText) && !title.Equals(receivedText))
                        {
                            title = receivedText;
                        }

                        col.Title = title;

                        if (!columnTitles.ContainsKey(title))
                        {
                            columnTitles.Add(title, fieldName);
                        }
                        else
                        {
                            columnTitles[title] = fieldName;
                        }
                    }

                    if (string.Equals(col.FieldName, "Status", StringComparison.OrdinalIgnoreCase))
                    {
                        fieldName = col.FieldName;
                        title = App.FindLanguageString("Language/MailGrid/ColumnHeaders", fieldName);

                        // Status keeps its existing title when the lookup comes back empty; unlike
                        // the date columns, it has no literal fallback.
                        if (!string.IsNullOrEmpty(title))
                        {
                            col.Title = title;
                            if (!columnTitles.ContainsKey(title))
                            {
                                columnTitles.Add(title, fieldName);
                            }
                            else
                            {
                                columnTitles[title] = fieldName;
                            }
                        }
                    }
                }
            }

            // Read and unread group headers come from attributes of the MarkAsRead entry instead
            // of from a column title.
            GroupValueTextConverter.groupTitles[GroupValueTextConverter.CustomGroupTitles.Read] =
                App.FindLanguageString("Language/MailGrid/ColumnHeaders", "MarkAsRead", "@TitleRead");
            GroupValueTextConverter.groupTitles[GroupValueTextConverter.CustomGroupTitles.Unread] =
                App.FindLanguageString("Language/MailGrid/ColumnHeaders", "MarkAsRead", "@TitleUnread");

            groupByText = App.FindLanguageString("Language/MailGrid/ColumnHeaders", "@GroupByText");
            removeGroupText = App.FindLanguageString("Language/MailGrid/ColumnHeaders", "@RemoveGroupText");
            sortByText = App.FindLanguageString("Language/MailGrid/ColumnHeaders", "@SortByText");
            // Must run after the three strings above are set, so the tooltips are rebuilt with the
            // new language.
            RefreshSortByToolTips();

            GroupItemLabelConverter.SingularText = App.FindLanguageString("Language/MailGrid/GroupItemsText/Singular");
            GroupItemLabelConverter.PluralText = App.FindLanguageString("Language/MailGrid/GroupItemsText/Plural");

            // groupBar is null until GroupByControl_Loaded runs, and that handler sets the same
            // text. Whichever of the two runs last, the bar ends up with the localized text.
            if (groupBar != null)
            {
                groupBar.NoGroupContent = App.FindLanguageString("Language/MailGrid/NoGroupText");
            }

            MWPSpamToolSidebar.BindToLanguageFile();
            MWPSearchMailGrid.BindToLanguageFile();
            MWPMailPreview.BindToLanguageFile();
            MWPPreviewSplash.BindToLanguageFile();

            // With no rows there is nothing to regenerate, so an empty or unattached table leaves
            // ItemsSource untouched.
            if (table != null && table.Count > 0)
            {
                // Changes ItemsSource = null in order to call AutoGenerateColumns
                IEnumerable source = dataGrid.ItemsSource;
                dataGrid.ItemsSource = null;
                dataGrid.ItemsSource = source;
            }
        }
        
        /// <summary>
        /// The two options are exclusive. true draws vertical lines between columns and no lines
        /// between rows; false does the opposite. The cast throws if the grid's view is not a
        /// TableflowView.
        /// </summary>
        public void ShowColumnSeparator(bool show)
        {
            TableflowView tableflowView = ((TableflowView)dataGrid.View);
            if (show)
            {
                tableflowView.HorizontalGridLineThickness = 0;
                tableflowView.VerticalGridLineThickness = 1;
            }
            else
            {
                tableflowView.HorizontalGridLineThickness = 1;
                tableflowView.VerticalGridLineThickness = 0;
            }
        }

        /// <summary>
        /// The setter stores a value clamped to at least 0.1 in previewRowRatio, but the getter
        /// ignores that field and measures the live layout. In the horizontal layout it is the
        /// preview row height over the control height minus the search row: 304 / (800 − 40) = 0.4.
        /// In the vertical layout it is the preview column width over the control width. In Popup
        /// it is DefaultPreviewPaneRatio.
        /// </summary>
        public double PreviewPaneRatio
        {
            set => previewRowRatio = value < 0.1 ? 0.1 : value;
            get
            {
                double ratio;
                if (currentLayout == PreviewLayoutTypes.Horizontal)
                {
                    ratio = RowDefPreviewPane.ActualHeight / (this.ActualHeight - RowDefSearch.ActualHeight);
                }
                else if (currentLayout == PreviewLayoutTypes.Vertical)
                {
                    ratio = ClmDefPreview.ActualWidth / this.ActualWidth;
                }
                else
                {
                    ratio = DefaultPreviewPaneRatio;
                }

                // Before layout, ActualHeight or ActualWidth can be zero, which gives infinity or
                // NaN; in those cases, or for a non-positive ratio, the default is returned.
                if (double.IsInfinity(ratio) || double.IsNaN(ratio) || ratio <= 0)
                {
                    return DefaultPreviewPaneRatio;
                }

                // Truncates to two decimals, not rounds: 0.4567 becomes 0.45. A result such as
                // 0.057 truncates to 0.05 and is then raised to the 0.1 floor.
                ratio = (int)(ratio * 100) / 100.0;

                if (ratio < 0.1)
                {
                    ratio = 0.1;
                }

                return ratio;
            }
        }

        /// <summary>
        /// groupBarVisible remembers the requested state so GroupByControl_Loaded can apply it once
        /// the bar exists. Until then the getter reports false even after true was set.
        /// </summary>
        public bool IsGroupBarVisible
        {
            get => groupBar != null && groupBar.Visibility == Visibility.Visible;
            set
            {
                if (groupBar != null)
                {
                    groupBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
                groupBarVisible = value;
            }
        }

        /// <summary>
        /// Setting the value before columnManagerRow exists only stores it, and
        /// GroupByControl_Loaded applies it later. The getter reports false until the row exists.
        /// </summary>
        public bool IsColumnHeaderVisible
        {
            get => columnManagerRow != null && columnManagerRow.Visibility == Visibility.Visible;
            set
            {
                if (columnManagerRow != null)
                {
                    if (value)
                    {
                        columnManagerRow.Margin = new Thickness(0);
                        columnManagerRow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Hidden keeps the row's layout space, so a negative top margin equal to
                        // its height pulls later content up over it. For a 24-pixel header the
                        // margin is (0, −24, 0, 0). Showing the row again resets the margin to 0.
                        columnManagerRow.Margin = new Thickness(0, -columnManagerRow.ActualHeight, 0, 0);
                        columnManagerRow.Visibility = Visibility.Hidden;
                    }
                }
                columnHeaderVisible = value;
            }
        }

        /// <summary>
        /// Showing the bar needs a table from AttachEmailDataSource, because table.Rows is read
        /// directly. The starting result message is the row count, minus hidden rows unless hidden
        /// emails are shown: 120 rows with 15 hidden shows "105".
        /// </summary>
        public bool IsSearchBarVisible
        {
            get => MWPSearchMailGrid != null && MWPSearchMailGrid.Visibility == Visibility.Visible;
            set
            {
                if (value)
                {
                    int shownRows = table.Rows.Count;
                    if (! App.MWPMainWindow.ShowHiddenEmails)
                    {
                        shownRows -= GetHiddenRows();
                    }

                    MWPSearchMailGrid.Visibility = Visibility.Visible;
                    MWPSearchMailGrid.ResetPeriod();
                    MWPSearchMailGrid.SetResultMessage(shownRows.ToString(), null);
                }
                else
                {
                    MWPSearchMailGrid.Visibility = Visibility.Collapsed;
                    MWPSearchMailGrid.ResetSearch();
                    MWPSearchMailGrid.ResetPeriod();
                }
            }
        }

        /// <summary>
        /// Uses DataTable.Compute to count rows whose Hide column is true. A missing table, or any
        /// result that is not an int, counts as 0 hidden rows.
        /// </summary>
        private int GetHiddenRows()
        {
            if (table == null)
            {
                return 0;
            }

            object o = null;

            o = table.Compute("Count(Hide)", "Hide=True");
            if (o is int)
            {
                return (int)o;
            }

            return 0;
        }

        public bool IsSearchBarEnabled
        {
            set => MWPSearchMailGrid.IsEnabled = value;
        }

        /// <summary>
        /// The group bar lives in the grid's template, so it is captured only when it loads. This
        /// is where the stored group bar and column header visibility are finally applied to real
        /// elements.
        /// </summary>
        private void GroupByControl_Loaded(object sender, RoutedEventArgs e)
        {
            groupBar = sender as GroupByControl;
            groupBar.Visibility = groupBarVisible ? Visibility.Visible : Visibility.Collapsed;
            groupBar.NoGroupContent = App.FindLanguageString("Language/MailGrid/NoGroupText");

            // Reapplied through the property so the margin and visibility logic runs; if
            // columnManagerRow is still null at this point, the setter only stores the value
            // again.
            IsColumnHeaderVisible = columnHeaderVisible;

            // Recomputed from zero on each load, adding up the current ActualWidth of every
            // visible Column.
            visibleColumnWidth = 0;
            foreach(var column in dataGrid.VisibleColumns)
            {
                if(column is Column col)
                {
                    visibleColumnWidth += col.ActualWidth;
                }
            }
        }

        /// <summary>
        /// Right-clicking a row that is already part of a multi-selection keeps that selection, so
        /// the context menu acts on every selected row. Otherwise that row alone becomes selected
        /// and current. For example, with three rows selected, right-clicking one of them keeps all
        /// three, while right-clicking an unselected row selects only that row.
        /// </summary>
        private void DataRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Xceed.Wpf.DataGrid.DataRow dataRow && dataRow.DataContext is DataRowView dataRowView)
            {
                MailWasherPro.Data.EmailDataSet.EmailTableRow emailMessageRow = (dataRowView.Row as MailWasherPro.Data.EmailDataSet.EmailTableRow);
                IList selectedItems = dataGrid.SelectedItems;
                if (selectedItems.Count <= 1 || !IsRowInSelection(selectedItems, emailMessageRow))
                {
                    dataGrid.SelectedItem = dataRow.DataContext;
                    dataGrid.CurrentItem = dataGrid.SelectedItem;
                }
            }
        }

        /* ------------------------------------------------ code to allow drag&drop email from datagrid -------------------------------------------------------------------*/

        private void DataRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is relative to the root element (null), so later pointer positions
            // taken the same way can be compared with it.
            dragStartPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Temporarily makes the main window's content a drop target and hooks drag-over,
        /// drag-leave and query-continue handlers on it. It then runs a blocking DoDragDrop with
        /// str as text data, and undoes every change once the drag ends.
        /// </summary>
        private void StartDragInProcAdorner(MouseEventArgs e, string str)
        {
            // save dragscope, to restore AllowDrop &c
            _dragScope = System.Windows.Application.Current.MainWindow.Content as FrameworkElement;
            // The original AllowDrop value is kept so it can be restored after the drag, whatever
            // it was before.
            Boolean allowedToDrop = _dragScope.AllowDrop;

            _dragScope.AllowDrop = true;    // allow us to drag

            DragEventHandler dragOverHandler = new DragEventHandler(UserControl_DragOver);
            _dragScope.PreviewDragOver += dragOverHandler;
            DragEventHandler dragLeaveHandler = new DragEventHandler(DragScope_DragLeave);
            _dragScope.DragLeave += dragLeaveHandler;
            QueryContinueDragEventHandler queryContinueDragHandler = new QueryContinueDragEventHandler(DragScope_QueryContinueDrag);
            _dragScope.QueryContinueDrag += queryContinueDragHandler;

            // create the drag-adorner, a simple opacity rectangle
            Rectangle rectangle = new Rectangle();
            rectangle.Fill = Brushes.AliceBlue;

            // attach it to the dragScope, when allowDrop from above is false,
            //    we won't be able to create this adorner
            _adorner = new DragAdorner(_dragScope, rectangle, false, 0.7);
            _layer = AdornerLayer.GetAdornerLayer(_dragScope);
            _layer.Add(_adorner);

            // Reset for each drag, so a previous drag that left the window cannot cancel this one.
            _dragHasLeftScope = false;

            // doesn't return till it's done
            DataObject dataObject = new DataObject(DataFormats.Text.ToString(), str);
            DragDrop.DoDragDrop(dataGrid, dataObject, DragDropEffects.Move);

            // we're done
            _dragScope.AllowDrop = allowedToDrop;
            // Cleanup runs only after DoDragDrop returns. An exception thrown during the drag
            // would skip it and leave the handlers attached and AllowDrop changed.
            AdornerLayer.GetAdornerLayer(_dragScope).Remove(_adorner);
            _adorner = null;
            _dragScope.DragLeave -= dragLeaveHandler;
            _dragScope.QueryContinueDrag -= queryContinueDragHandler;
            _dragScope.PreviewDragOver -= dragOverHandler;

        }

        /// <summary>
        /// Once DragScope_DragLeave has found the pointer outside the window content, the next
        /// query cancels the drag, ending DoDragDrop.
        /// </summary>
        private void DragScope_QueryContinueDrag(Object sender, QueryContinueDragEventArgs e)
        {
            if ((_dragHasLeftScope))
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        // NOTE: this puppy gets called a lot if the drag leaves
        //    the window completely and drags around outside.
        private void DragScope_DragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires as the pointer crosses between child elements. Only events
            // raised by the scope itself count, and only when the point lies outside its content
            // bounds.
            if (e.OriginalSource == _dragScope)
            {
                Point p = e.GetPosition(_dragScope);
                Rect r = VisualTreeHelper.GetContentBounds(_dragScope);
                if (!r.Contains(p))
                {
                    this._dragHasLeftScope = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Keeps the adorner under the pointer, in the drag scope's coordinates. It does nothing
        /// once the adorner has been cleared after the drag.
        /// </summary>
        void UserControl_DragOver(object sender, DragEventArgs args)
        {
            if (_adorner != null)
            {
                _adorner.LeftOffset = args.GetPosition(_dragScope).X;
                _adorner.TopOffset = args.GetPosition(_dragScope).Y;
            }
        }

        /* ------------------------------------------------ end of code -------------------------------------------------------------------*/

        public ContextMenu DataGridContextMenu => dataGridContextMenu;

        #endregion

        #region Internal poperties, methods

        /// <summary>
        /// Wraps the table's DefaultView in a collection view and keeps it as dataGridSource, so
        /// ReBindDataSource and ResumeRefresh can reattach the same view, with its grouping and
        /// custom sorting, after ItemsSource has been set to null.
        /// </summary>
        public void AttachEmailDataSource(MailWasherPro.Data.EmailDataSet.EmailTableDataTable table)
        {
            this.table = table;
            DataGridCollectionView dataGridCollectionView =
                new DataGridCollectionView(table.DefaultView);
            dataGrid.ItemsSource = dataGridCollectionView;
            dataGridSource = dataGridCollectionView;
            dataGridCollectionView.GroupDescriptions.CollectionChanged += datagrid_GroupDescriptionChanged;
            AddCustomSorting(dataGridCollectionView);
        }

        /// <summary>
        /// Reports the number of rows visible through DefaultView after its filter, not the table's
        /// total row count.
        /// </summary>
        private void sourceView_QueryItemCount(object sender, QueryItemCountEventArgs e)
        {
            e.Count = this.table.DefaultView.Count;
        }

        /// <summary>
        /// Copies the whole DefaultView into an array on every request and then slices it. For
        /// StartIndex 50 and RequestedItemCount 20, it returns rows 50 to 69. StartIndex plus the
        /// count must not go past the view's count. A request for zero items never calls EndQuery.
        /// </summary>
        private void sourceView_QueryItems(object sender, QueryItemsEventArgs e)
        {
            AsyncQueryInfo queryInfo = e.AsyncQueryInfo;

            if (queryInfo.RequestedItemCount > 0)
            {
                DataRowView[] items = new DataRowView[queryInfo.RequestedItemCount];
                DataRowView[] rowViews = new DataRowView[this.table.DefaultView.Count];
                this.table.DefaultView.CopyTo(rowViews, 0);

                for (int i = 0; i < queryInfo.RequestedItemCount; i++)
                {
                    items[i] = rowViews[queryInfo.StartIndex + i];
                }
                queryInfo.EndQuery(items);
            }
        }

        /// <summary>
        /// Reattaches the stored view, restores the sort descriptions saved in
        /// InboxDGBeforeClearCollection and then empties that list, so they are applied once. When
        /// the grid is grouped by a date field, dataViewSortString is rebuilt from the string
        /// captured at the start, after passing it by reference to RemoveFieldFromSortString for
        /// each date field pair.
        /// </summary>
        public void ReBindDataSource()
        {
            string oldSortString = dataViewSortString;
            dataGrid.ItemsSource = null;
            
            dataGrid.ItemsSource = dataGridSource;
            bool restoreDGSortsFlag = false;

            //if inbox view sorts need to be restored
            if (InboxDGBeforeClearCollection != null && InboxDGBeforeClearCollection.Count > 0)
            {
                restoreDGSortsFlag = true;
            }
            if (restoreDGSortsFlag == true)
            {
                SortDescriptionCollection restoredSortDescriptionList = dataGrid.Items.SortDescriptions;
                restoredSortDescriptionList.Clear();
                for (int i = 0; i < InboxDGBeforeClearCollection.Count; i++)
                {
                    restoredSortDescriptionList.Add(new SortDescription(InboxDGBeforeClearCollection[i].PropertyName,
                        InboxDGBeforeClearCollection[i].Direction));
                }
                InboxDGBeforeClearCollection.Clear();

                //Adding sent/received data sorts on the datagridview
                if (IsGroupedByField("ReceivedDate") || IsGroupedByField("SentDate"))
                {
                    if (IsGroupedByField("ReceivedDate"))
                    {
                        RemoveFieldFromSortString(ref dataViewSortString, "Received");
                        RemoveFieldFromSortString(ref dataViewSortString, "ReceivedDate");
                    }
                    if (IsGroupedByField("SentDate"))
                    {
                        RemoveFieldFromSortString(ref dataViewSortString, "Sent");
                        RemoveFieldFromSortString(ref dataViewSortString, "SentDate");
                    }

                    //Handling the sorts for sent field
                    if (oldSortString != null)
                    {
                        if (oldSortString.Contains("Sent ASC"))
                        {
                            // Swaps the order of the date pair when the string left after removal,
                            // followed by "SentDate ASC, Sent ASC", equals the old string.
                            // Example: old "SentDate ASC, Sent ASC" with a null remainder matches,
                            // since null plus the text is just the text, so the result is "Sent
                            // ASC, SentDate ASC". Any other old string gets "SentDate ASC, Sent
                            // ASC" appended.
                            if ((dataViewSortString + "SentDate ASC, Sent ASC").Equals(oldSortString))
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "Sent ASC, SentDate ASC";
                                }
                                else
                                {
                                    dataViewSortString += ", Sent ASC, SentDate ASC";
                                }
                            }
                            else
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "SentDate ASC, Sent ASC";
                                }
                                else
                                {
                                    dataViewSortString += ", SentDate ASC, Sent ASC";
                                }
                            }
                        }
                        else if (oldSortString.Contains("Sent DESC"))
                        {
                            // The same swap-or-append rule as the ascending case, applied to the
                            // descending Sent pair.
                            if ((dataViewSortString + "SentDate DESC, Sent DESC").Equals(oldSortString))
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "Sent DESC, SentDate DESC";
                                }
                                else
                                {
                                    dataViewSortString += ", Sent DESC, SentDate DESC";
                                }
                            }
                            else
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "SentDate DESC, Sent DESC";
                                }
                                else
                                {
                                    dataViewSortString += ", SentDate DESC, Sent DESC";
                                }
                            }
                        }
                        //Handling the sorts for received field
                        if (oldSortString.Contains("Received ASC"))
                        {
                            if ((dataViewSortString + "ReceivedDate ASC, Received ASC").Equals(oldSortString))
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "Received ASC, ReceivedDate ASC";
                                }
                                else
                                {
                                    dataViewSortString += ", Received ASC, ReceivedDate ASC";
                                }
                            }
                            else
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "ReceivedDate ASC, Received ASC";
                                }
                                else
                                {
                                    dataViewSortString += ", ReceivedDate ASC, Received ASC";
                                }
                            }
                        }
                        else if (oldSortString.Contains("Received DESC"))
                        {
                            // The same swap-or-append rule, applied to the descending Received
                            // pair.
                            if ((dataViewSortString + "ReceivedDate DESC, Received DESC").Equals(oldSortString))
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "Received DESC, ReceivedDate DESC";
                                }
                                else
                                {
                                    dataViewSortString += ", Received DESC, ReceivedDate DESC";
                                }
                            }
                            else
                            {
                                if (dataViewSortString == null)
                                {
                                    dataViewSortString = "ReceivedDate DESC, Received DESC";
                                }
                                else
                                {
                                    dataViewSortString += ", ReceivedDate DESC, Received DESC";
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only while ItemsSource is detached, so a second call does nothing. It restores the
        /// view, hides the loading overlay, and applies the saved scroll offset when one exists (−1
        /// means none) and the table has rows.
        /// </summary>
        public void ResumeRefresh()
        {
            if (dataGrid.ItemsSource == null)
            {
                dataGrid.ItemsSource = dataGridSource;

                GrdGridLoading.Visibility = Visibility.Collapsed;

                if (svDatagrid != null && scrollVerticalOffset > -1 && table.Count > 0)
                {
                    svDatagrid.ScrollToVerticalOffset(scrollVerticalOffset);
                    // One-shot callback that applies the same offset again after 10 ms.
                    // ScrollToPrevious, not this method, resets the offset to −1.
                    scrollToPreviousTimer.Change(10, Timeout.Infinite);
                }

            }
        }

        /// <summary>
        /// Runs on the timer's thread, so the scroll is sent on to the UI thread.
        /// </summary>
        private void ScrollToPreviousTimeoutHandler(object o)
        {
            XThreadScrollToPrevious();
        }

        private void XThreadScrollToPrevious()
        {
            if (!App.IsMainThread)
            {
                svDatagrid.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(ScrollToPrevious));
            }
            else
            {
                ScrollToPrevious();
            }
        }

        /// <summary>
        /// Applies the saved offset once and then sets it back to −1, so later calls do nothing
        /// until a new offset is saved.
        /// </summary>
        private void ScrollToPrevious()
        {
            if (svDatagrid != null && scrollVerticalOffset > -1)
            {
                svDatagrid.ScrollToVerticalOffset(scrollVerticalOffset);
                scrollVerticalOffset = -1;
            }
        }

        /// <summary>
        /// The same view object that was created when the table was attached, whether or not the
        /// grid currently shows it.
        /// </summary>
        public DataGridCollectionViewBase DataGridSource => dataGridSource;

        #endregion
    }
}
