/*
 * Hosts an Xceed DataGridControl that lists event log rows and, below it, a read-only preview of
 * the selected row. A caller binds an EventLogTableDataTable through AttachEventLogDataSource.
 * Selection changes then fill the preview's subject, priority, classification and RTF boxes. The
 * context menu, the Delete key and EmptyEventLog all remove rows from that same table. Header
 * cells get lazily built menus that keep at most one grouping level, and sort icons registered by
 * field name cycle through three states when clicked. Group bar and column header visibility live
 * in static flags, so the templated parts that load later can apply the last requested state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Views;

namespace MailWasherPro
{

    #region EventLogGridAndPreview

    public partial class EventLogGridAndPreview : UserControl
    {       
        // Private member fields
        private double                                                                  previewRowHeight;
        /// <summary>
        /// Sum of ActualWidth over the visible Column instances, computed once in the constructor.
        /// </summary>
        private double                                                                  visibleColumnWidth;
        /// <summary>
        /// The table bound to the grid; null until AttachEventLogDataSource and again after
        /// DetachEventLogDataSource. EmptyEventLog, ClearSelectedEventLogEntry and the Delete key
        /// handler all dereference it, so they need a table attached.
        /// </summary>
        private MailWasherPro.Data.EventLogDataSet.EventLogTableDataTable               table;
        private ContextMenu                                                             dataGridContextMenu;
        private MenuItem                                                                mnuItmDelete;
        private MenuItem                                                                mnuItmEmptyLog;
        /// <summary>
        /// Static, so every instance of this control shares it, and each constructor resets it to
        /// false. It holds the requested state until GroupByControl_Loaded applies it to the
        /// templated group bar.
        /// </summary>
        private static bool                                                             groupBarVisible;
        /// <summary>
        /// Starts true so the column header row shows unless a caller hides it;
        /// GroupByControl_Loaded applies it.
        /// </summary>
        private static bool                                                             columnHeaderVisible = true;
        private GroupByControl                                                          groupBar;
        private ColumnManagerRow                                                        columnManagerRow;
        /// <summary>
        /// The control only stores this value through NewWidth.
        /// </summary>
        private double?                                                                 newWidth;
        private MailGridAndPreview.GridTheme currentTheme;
        /// <summary>
        /// Filled by RectSortIcon_Initialized, keyed by the field name each rectangle carried in
        /// its Tag. GridHeader_LeftMouseDown indexes it directly, so every clickable header field
        /// needs a registered rectangle.
        /// </summary>
        private Dictionary<string, Rectangle>                                           columnSortIcons;
        /// <summary>
        /// Header title TextBlocks collected as they load, so UpdateSemiboldControls can switch
        /// their font later.
        /// </summary>
        List<TextBlock> headerTextBlocks = new List<TextBlock>();

        // Constructor
        public EventLogGridAndPreview()
        {
            // Must run first so dataGrid and the named preview elements exist before anything
            // below touches them.
            InitializeComponent();
           
            visibleColumnWidth = 0;
            // Only Column instances add to the width; other ColumnBase kinds are skipped.
            foreach (ColumnBase ori in dataGrid.VisibleColumns)
            {
                Column col = ori as Column;
                if (col != null)
                {
                    visibleColumnWidth += col.ActualWidth;
                }
            }

            // The menu items are created here with empty headers; BindToLanguageFile gives them
            // their text later.
            InitContextMenu();       
            groupBarVisible = false;
            columnSortIcons = new Dictionary<string, Rectangle>();

            // The semibold switch applies only when the main window uses the bundled Inter UI
            // font. Header TextBlocks register on their Loaded event, which normally fires after
            // construction, so this call mainly reaches the three named labels.
            if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                UpdateSemiboldControls();
            }
        }

        /// <summary>
        /// Builds the single grid context menu with a clear-entry item and an empty-log item.
        /// dataGrid_PreviewMouseRightButtonDown shows exactly one of them, depending on where the
        /// right click lands.
        /// </summary>
        private void InitContextMenu()
        {
            // Init context menu
            dataGridContextMenu = new ContextMenu();
            dataGridContextMenu.Style = FindResource("ContextMenuStyle1") as Style;
            dataGrid.ContextMenu = dataGridContextMenu;

            //mnuItmEventLogDelete
            mnuItmDelete = new MenuItem();
            mnuItmDelete.Style = FindResource("MenuItemStyleMTB2") as Style;
            mnuItmDelete.Click += new RoutedEventHandler(mnuItmEventLogDelete_Click);
            dataGridContextMenu.Items.Add(mnuItmDelete);

            mnuItmEmptyLog = new MenuItem();
            mnuItmEmptyLog.Style = FindResource("MenuItemStyleMTB2") as Style;
            mnuItmEmptyLog.Click += new RoutedEventHandler(mnuItmEmptyLog_Click);
            dataGridContextMenu.Items.Add(mnuItmEmptyLog);
        }

        /// <summary>
        /// Goes through EmptyEventLog, so the user still has to confirm the prompt before anything
        /// is removed.
        /// </summary>
        private void mnuItmEmptyLog_Click(object sender, RoutedEventArgs e)
        {
            EmptyEventLog();
        }

        /// <summary>
        /// Write-only. It does nothing when the value equals the stored one, including the enum
        /// default before the first set. The 3D case pairs a dark Xceed theme with a bundled font;
        /// the flat case uses the main window's font, so App.MWPMainWindow must exist by then.
        /// </summary>
        public MailGridAndPreview.GridTheme Theme
        {
            set
            {
                if (value != currentTheme)
                {
                    currentTheme = value;
                    switch (value)
                    {
                        case MailGridAndPreview.GridTheme.Theme3D:
                            dataGrid.View.Theme = new Xceed.Wpf.DataGrid.ThemePack.Office2007BlackTheme();
                            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/"), "./MWPResources/Fonts/#Calibri");
                            break;
                        case MailGridAndPreview.GridTheme.ThemeFlat:
                            dataGrid.View.Theme = new Xceed.Wpf.DataGrid.Views.ZuneNormalColorTheme();
                            this.FontFamily = App.MWPMainWindow.FontFamily;
                            break;
                    }
                    // Forces the new theme's template to apply now, so ReloadScrollbarTheme can
                    // find the fresh PART_ScrollViewer and restyle it.
                    dataGrid.UpdateLayout();
                    ReloadScrollbarTheme();
                }
            }
        }

        /// <summary>
        /// Casts the grid's view to TableflowView, so the view must be of that type or the cast
        /// throws.
        /// </summary>
        public void ShowColumnSeparator(bool show)
        {
            Xceed.Wpf.DataGrid.Views.TableflowView view = (TableflowView)dataGrid.View;
            if (show)
            {
                view.HorizontalGridLineThickness = 0;
                view.VerticalGridLineThickness = 0;
            }
            else
            {
                view.HorizontalGridLineThickness = 0;
                view.VerticalGridLineThickness = 0;
            }
        }

        /// <summary>
        /// Does nothing when the table has no rows. Otherwise it shows a localized warning prompt,
        /// and only a confirmed dialog clears the table and the preview.
        /// </summary>
        public void EmptyEventLog()
        {
            if (table.Count > 0)
            {
                string baseStrPath = "Language/EventLogTab/Feedback/MessagePrompts";
                MessagePrompt mp = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(baseStrPath, "ResetLog", "Message"), null,
                    App.FindLanguageString(baseStrPath, "ResetLog", "@OKText"), App.FindLanguageString(baseStrPath, "ResetLog", "@CancelText"),
                    null, MessagePrompt.MessagePromptIcon.Warning);
                // Centers the prompt on the main window, which is passed as its owner.
                mp.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                if (mp.ShowDialog().Value)
                {
                    // Clear removes every row; the grid sees this through the DefaultView wrapped
                    // in AttachEventLogDataSource.
                    table.Clear();
                    ClearPreview();
                }
            }
        }

        private void mnuItmEventLogDelete_Click(object sender, RoutedEventArgs e)
        {
              ClearSelectedEventLogEntry();              
        }

        /// <summary>
        /// Removes every selected row that wraps an EventLogTableRow; other selected objects are
        /// ignored. The preview is cleared only when no selection remains afterwards.
        /// </summary>
        public void ClearSelectedEventLogEntry()
        {
            System.Collections.IList items = dataGrid.SelectedItems;
            if (items != null && items.Count > 0)
            {
                // Works on a copy because removing rows changes dataGrid.SelectedItems, and
                // enumerating the live list while it changes would fail.
                object[] itemArr = new object[items.Count];
                items.CopyTo(itemArr, 0);
                foreach (object selItem in itemArr)
                {
                    if (selItem is DataRowView)
                    {
                        if (((DataRowView)selItem).Row is MailWasherPro.Data.EventLogDataSet.EventLogTableRow row)
                        {
                            // The typed remove call takes the row out of the table at once. The
                            // Delete key handler instead marks rows deleted and then commits.
                            table.RemoveEventLogTableRow(row);
                        }
                    }
                }

                // An index of -1 means nothing is selected any more, so the preview would
                // otherwise keep showing a removed row.
                if (dataGrid.SelectedIndex == -1)
                {
                    ClearPreview();
                }
            }
        }

        public double? NewWidth
        {
            get
            {
                return newWidth;
            }
            set
            {
                newWidth = value;
            }
        }
    
        /// <summary>
        /// Must run after InitContextMenu, because it writes the headers of the two menu items it
        /// created. Column titles are looked up by FieldName only for visible Column instances with
        /// ShowInColumnChooser set; hidden columns keep their current titles.
        /// </summary>
        public void BindToLanguageFile()
        {
            // Data grid context menu
            string elevBaseStrPath = "Language/EventLogTab";
            mnuItmDelete.Header = App.FindLanguageString(elevBaseStrPath, "GridContextMenu/ClearEntry", "@Text");
            mnuItmEmptyLog.Header = App.FindLanguageString(elevBaseStrPath, "GridContextMenu/EmptyLog", "@Text");
            string baseStrPath = elevBaseStrPath + "/MailGrid";

            foreach (ColumnBase col in dataGrid.VisibleColumns)
            {
                Column c;
                if ((c = col as Column) != null && c.ShowInColumnChooser)
                {
                    c.Title = App.FindLanguageString(baseStrPath, "ColumnHeaders", c.FieldName);
                }
            }

            //Mail preview pane
            TxtBlkSubjectLabel.Text = App.FindLanguageString(baseStrPath, "PreviewPane", "Subject");
            LblPriority.Content = App.FindLanguageString(baseStrPath, "PreviewPane", "Priority");
            LblClassification.Content = App.FindLanguageString(baseStrPath, "PreviewPane", "Classification");
            // These two headings use the full-path lookup overload and are shown upper-cased.
            txtblkDetails.Text = App.FindLanguageString("Language/EventLogTab/MailGrid/PreviewPane/Details/@Text").ToUpper();
            txtblkRecomended.Text = App.FindLanguageString("Language/EventLogTab/MailGrid/PreviewPane/RecommendedActions/@Text").ToUpper();
        }

       // EventHandler's event declaration
        public event GoToAccountSettingsEventDelegate GoToAccountSettings;

        // EventArgs class declaration
        public class GoToAccountSettingsEventArgs : EventArgs
        {
            /// <summary>
            /// Both values are set once in the constructor and exposed read-only.
            /// </summary>
            private EmailAccount account;
            private EmailAccountSettingsTabLayout.SubSetting subSetting;

            public GoToAccountSettingsEventArgs(EmailAccount account, EmailAccountSettingsTabLayout.SubSetting subSetting)
            {
                this.account = account;
                this.subSetting = subSetting;
            }

            public EmailAccount Account
            {
                get { return this.account; }
            }

            public EmailAccountSettingsTabLayout.SubSetting SubSetting
            {
                get { return this.subSetting; }
            }
        }

        // Delegate's class declaration
        public delegate void GoToAccountSettingsEventDelegate(object sender, GoToAccountSettingsEventArgs args);
        
        // EventHandler
        private void InvokeGoToAccountSettingsEvent(EmailAccount account, EmailAccountSettingsTabLayout.SubSetting subSetting)
        {
            //Pass In custom variables into the EventArgs
            if (GoToAccountSettings != null)
            {
                // Raised only when at least one handler is subscribed, with this control as
                // sender.
                GoToAccountSettings(this, new GoToAccountSettingsEventArgs(account, subSetting));
            }
        }

        /// <summary>
        /// Reads false until GroupByControl_Loaded has captured the group bar. IsVisible also turns
        /// false when an ancestor is hidden. The setter always records the static flag, so a value
        /// set before the bar exists is applied when it loads.
        /// </summary>
        public bool IsGroupBarVisible
        {
            get { return groupBar != null && groupBar.IsVisible; }
            set { if (groupBar != null) { groupBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } groupBarVisible = value; }         
        }

        /// <summary>
        /// Unlike IsGroupBarVisible, the getter compares Visibility directly, so it reports true
        /// even when an ancestor is hidden. A value set before the row exists is kept in the static
        /// flag.
        /// </summary>
        public bool IsColumnHeaderVisible
        {
            get { return columnManagerRow  != null && columnManagerRow.Visibility == Visibility.Visible; }
            set { if (columnManagerRow != null) { columnManagerRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } columnHeaderVisible = value; }
        }

        /// <summary>
        /// Applies both stored flags once the group bar loads. It relies on
        /// ColumnManagerRow_Initialized having already stored columnManagerRow, since that
        /// reference is dereferenced here without a check.
        /// </summary>
        private void GroupByControl_Loaded(object sender, RoutedEventArgs e)
        {           
            groupBar = sender as GroupByControl;         
            groupBar.Visibility = groupBarVisible ? Visibility.Visible : Visibility.Collapsed;
            columnManagerRow.Visibility = columnHeaderVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the templated header row so IsColumnHeaderVisible and GroupByControl_Loaded can
        /// change its visibility.
        /// </summary>
        private void ColumnManagerRow_Initialized(object sender, EventArgs e)
        {
            columnManagerRow = sender as ColumnManagerRow;          
        }

        /// <summary>
        /// With zero or one row selected, a right click moves the selection and current item to the
        /// clicked row, so the clear-entry item acts on it. With several rows selected, the
        /// multi-selection is kept.
        /// </summary>
        private void DataRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Xceed.Wpf.DataGrid.DataRow datarow = sender as Xceed.Wpf.DataGrid.DataRow;
            if (datarow != null && dataGrid.SelectedItems.Count <= 1)
            {
                dataGrid.SelectedItem =  datarow.DataContext;
                dataGrid.CurrentItem = dataGrid.SelectedItem;
            }
        }

        /// <summary>
        /// Checking the button collapses the preview to the expander plus splitter height and
        /// remembers the previous height. Unchecking restores that height, but never below the
        /// collapsed size. Example: expander 30 and splitter 5 give a minimum of 35; a remembered
        /// 20 is restored as 55.
        /// </summary>
        private void BtnPreviewControl_Click(object sender, RoutedEventArgs e)
        {
            GridLength rowHeight = LayoutInboxPreviewRow.Height;
            double minPreviewRowHeight = ExpdrPreviewInfo.ActualHeight + GrdSpltrPreview.ActualHeight;

            if (BtnPreviewControl.IsChecked.Value)
            {
                previewRowHeight = LayoutInboxPreviewRow.ActualHeight;
                rowHeight = new GridLength(minPreviewRowHeight, GridUnitType.Pixel);
                GrdSpltrPreview.IsEnabled = false;
                // While collapsed, the row may shrink to the subject strip's height.
                LayoutInboxPreviewRow.MinHeight = SubjectRect.ActualHeight;
            }
            else
            {
                if (previewRowHeight < minPreviewRowHeight)
                {
                    previewRowHeight = minPreviewRowHeight + 20;
                }
                rowHeight = new GridLength(previewRowHeight, GridUnitType.Pixel);
                GrdSpltrPreview.IsEnabled = true;
                // When reopened, the splitter cannot drag the preview below 50 pixels.
                LayoutInboxPreviewRow.MinHeight = 50;
            }

            LayoutInboxPreviewRow.SetValue(RowDefinition.HeightProperty, rowHeight);
        }

        /// <summary>
        /// Wraps the table's DefaultView in a DataGridCollectionView, so the grid can group and
        /// sort through the view. Rows added to or removed from the table show up in the grid.
        /// </summary>
        public void AttachEventLogDataSource(MailWasherPro.Data.EventLogDataSet.EventLogTableDataTable table)
        {
            this.table = table;
            dataGrid.ItemsSource = new Xceed.Wpf.DataGrid.DataGridCollectionView(table.DefaultView);            
        }

        /// <summary>
        /// After this call, the methods that dereference table must not run until a new table is
        /// attached.
        /// </summary>
        public void DetachEventLogDataSource()
        {
            table  = null;
            dataGrid.ItemsSource = null;
        }

        public DataGridControl DataGrid
        {
            get { return this.dataGrid; }
        }

        /// <summary>
        /// Returns the preview to its empty state; the expander header goes back to a fixed,
        /// non-localized label.
        /// </summary>
        public void ClearPreview()
        {
            TxtBlkPriority.Text = "";
            TxtBlkClassification.Text = "";
            ExpdrPreviewInfo.Header = "Subject:";
            TxtBlkSubjectContentLabel.Text = "";
            RchTxtBxDetails.Document.Blocks.Clear();
            RchTxtBxRecommendedActions.Document.Blocks.Clear();
        }

        /// <summary>
        /// The loaded preview height becomes the first restore value for BtnPreviewControl_Click.
        /// The grid template exists by now, so the scrollbar style can be applied.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            previewRowHeight = LayoutInboxPreviewRow.ActualHeight;
            dataGrid.AllowSearch = false;
            ReloadScrollbarTheme();
        }

        /// <summary>
        /// Builds the remove menu for a group bar item only the first time it is pressed; later
        /// presses reuse it. The item's Tag carries the field name for RemoveGroupByItem_Click.
        /// </summary>
        private void GroupByItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            GroupByItem item = sender as GroupByItem;
            if (item != null && item.ContextMenu == null)
            {
                GroupLevelDescription gp = item.Content as GroupLevelDescription;
                if (gp != null)
                {
                    ContextMenu menu = new ContextMenu();
                    MenuItem miRemoveGroupByField = new MenuItem();
                    miRemoveGroupByField.Header = "Remove " + gp.Title;
                    miRemoveGroupByField.Tag = gp.FieldName;
                    miRemoveGroupByField.Click += new RoutedEventHandler(RemoveGroupByItem_Click);
                    menu.Items.Add(miRemoveGroupByField);
                    item.ContextMenu = menu;
                }      
            }
        }

        /// <summary>
        /// Removes the first grouping level whose property name matches the menu item's Tag. If no
        /// level matches, nothing changes.
        /// </summary>
        private void RemoveGroupByItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                string fieldName = mi.Tag.ToString();
                ObservableCollection<GroupDescription> col = dataGrid.Items.GroupDescriptions;
                int indexTo = -1;
                for(int i =0 ; i< col.Count; i ++)
                {
                    DataGridGroupDescription des = col[i] as DataGridGroupDescription;
                    if(des != null && des.PropertyName.Equals(fieldName))
                    {
                       indexTo = i;
                       break;
                    }
                }
                if(indexTo != -1)
                {
                    col.RemoveAt(indexTo);
                }
            }
        }

        /// <summary>
        /// Editing commands refused by RichTextBox_PreviewCanExecute, so the preview boxes stay
        /// unchanged while selection and copy still work. Copy is not in the set.
        /// </summary>
        HashSet<string> blockedCommands = new HashSet<string>() {  "Cut", "Paste", "Delete", "Backspace", "EnterParagraphBreak", "Space" };

        /// <summary>
        /// Cycles a header's icon through three states: hidden with a null Tag, then the
        /// "GroupingDesc1" brush with Tag ASC, then the "GroupingAsc1" brush with Tag DESC, then
        /// hidden again. Only the icon changes in this handler.
        /// </summary>
        private void GridHeader_LeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            ColumnManagerCell cell = sender as ColumnManagerCell;
            if (cell != null)
            {
                string fieldName = cell.FieldName;
                // A direct index, so a field without an icon registered by
                // RectSortIcon_Initialized throws KeyNotFoundException.
                Rectangle rect = columnSortIcons[fieldName];
                if (rect.Tag == null)
                {
                    rect.Fill = FindResource("GroupingDesc1") as Brush;
                    rect.Visibility = Visibility.Visible;
                    rect.Tag = MailGridAndPreview.ColumnSortDirection.ASC.ToString();

                }
                else if (rect.Tag.Equals(MailGridAndPreview.ColumnSortDirection.ASC.ToString()))
                {
                    rect.Fill = FindResource("GroupingAsc1") as Brush;
                    rect.Visibility = Visibility.Visible;
                    rect.Tag = MailGridAndPreview.ColumnSortDirection.DESC.ToString();
                }
                else
                {
                    rect.Visibility = Visibility.Collapsed;
                    rect.Tag = null;
                }
            }
        }

        /// <summary>
        /// The first press on a header builds a one-item "Group by" menu, checked when any current
        /// grouping level uses this field. Later presses re-check it only while grouping exists;
        /// when there is no grouping, the previous check state stays.
        /// </summary>
        private void GridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Cell cell = sender as Cell;
            ObservableCollection<GroupDescription> col = dataGrid.Items.GroupDescriptions;
            if (cell != null)
            {
                if (cell.ContextMenu == null) // Lazy initialization of the ContextMenu
                {
                    ContextMenu menu = new ContextMenu();
                    menu.Style = FindResource("ContextMenuStyle1") as Style;
                    MenuItem mi = new MenuItem();
                    mi.Style = FindResource("MenuItemStyleMTB2") as Style;
                    mi.Header = "Group by " + cell.Content;
                    mi.Click += new RoutedEventHandler(MnuItmSortByColumn_Click);
                    mi.Tag = cell.FieldName;
                    if (col.Count > 0)
                    {
                        foreach (GroupDescription grup in col)
                        {
                            if(grup is DataGridGroupDescription grupDes)
                            {
                                if (string.Equals(grupDes.PropertyName,cell?.FieldName))
                                {
                                    mi.IsChecked = true;
                                }
                            }
                        }
                    }

                    menu.Items.Add(mi);
                    cell.ContextMenu = menu;
                }
                else // The ContextMenu already exists
                {
                    if (col.Count > 0)
                    {
                        cell.ContextMenu.Style = FindResource("ContextMenuStyle1") as Style;
                        // Only the first level is compared, because MnuItmSortByColumn_Click keeps
                        // at most one grouping level.
                        DataGridGroupDescription top = col[0] as DataGridGroupDescription;
                        MenuItem mi = cell.ContextMenu.Items[0] as MenuItem;
                        mi.Style = FindResource("MenuItemStyleMTB2") as Style;
                        if (mi != null)
                        {
                            mi.IsChecked = top.PropertyName.Equals(cell.FieldName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The XAML places the field name in each rectangle's Tag. This handler registers the
        /// rectangle under that name, replacing an earlier one for the same field, then clears the
        /// Tag. The cleared Tag is what GridHeader_LeftMouseDown reads as the hidden state.
        /// </summary>
        private void RectSortIcon_Initialized(object sender, EventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            if (rect != null)
            {
                string fieldName = rect.Tag as string;
                if (!string.IsNullOrEmpty(fieldName))
                {
                    if (columnSortIcons.ContainsKey(fieldName))
                    {
                        columnSortIcons[fieldName] = rect;
                    }
                    else
                    {
                        columnSortIcons.Add(fieldName, rect);
                    }
                    rect.Tag = null;
                }
            }
        }

        /// <summary>
        /// Always clears every grouping level first, so at most one level exists afterwards. A
        /// checked item is unchecked and leaves the grid ungrouped; an unchecked item becomes
        /// checked and groups by the field in its Tag. The check is toggled here by hand because
        /// these menu items are not set as checkable.
        /// </summary>
        private void MnuItmSortByColumn_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                ObservableCollection<GroupDescription> col = dataGrid.Items.GroupDescriptions;
                col.Clear();

                if (mi.IsChecked == true)
                {
                    mi.IsChecked = false;
                }
                else
                {
                    mi.IsChecked = true;
                    string fieldName = mi.Tag != null ? mi.Tag.ToString() : null;
                    col.Add(new DataGridGroupDescription(fieldName));
                }
            }
        }

        private void GrdSpltrPreview_MouseEnter(object sender, MouseEventArgs e)
        {
            // Near full visibility while hovered; on leave it drops to almost invisible.
            GrdSpltrPreview.Opacity = 0.75;
        }

        private void GrdSpltrPreview_MouseLeave(object sender, MouseEventArgs e)
        {
            GrdSpltrPreview.Opacity = 0.01;
        }

        /// <summary>
        /// Acts only while the mouse is over the grid and only for the Delete key. Selected rows
        /// are collected first, since deleting them changes SelectedItems. Rows already detached
        /// are skipped.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (dataGrid.IsMouseOver)
            {
                System.Collections.IList items = dataGrid.SelectedItems;
                switch (e.Key)
                {
                    case Key.Delete:
                        if (items.Count > 0)
                        {
                            List<MailWasherPro.Data.EventLogDataSet.EventLogTableRow> list = new List<MailWasherPro.Data.EventLogDataSet.EventLogTableRow>();
                            foreach (System.Data.DataRowView ai in items)
                            {
                                if (ai.Row.RowState != DataRowState.Detached)
                                {
                                    list.Add(ai.Row as MailWasherPro.Data.EventLogDataSet.EventLogTableRow);
                                }
                            }
                            foreach (MailWasherPro.Data.EventLogDataSet.EventLogTableRow row in list)
                            {
                                row.Delete();
                            }
                            // Commits the deletions so those rows leave the table for good. It
                            // also accepts every other pending change in the table.
                            table.AcceptChanges();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the whole document, since the range runs from ContentStart to ContentEnd. The
        /// string is encoded with Encoding.Default before it is parsed as RTF.
        /// </summary>
        private void LoadRTFString(string str, RichTextBox control)
        {
            TextRange range = new TextRange(control.Document.ContentStart, control.Document.ContentEnd);
            using (MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(str)))
            {
                range.Load(stream, DataFormats.Rtf);
            }
        }

        /// <summary>
        /// A null selection clears the preview. A selection that is not a live EventLogTableRow
        /// leaves the preview as it was. Null columns show as blank text or an empty box.
        /// </summary>
        private void dataGrid_SelectionChanged(object sender, DataGridSelectionChangedEventArgs e)
        {
            DataRowView row = dataGrid.SelectedItem as DataRowView;
            if (row != null && row.Row is MailWasherPro.Data.EventLogDataSet.EventLogTableRow)
            {
                MailWasherPro.Data.EventLogDataSet.EventLogTableRow selectedRow = (MailWasherPro.Data.EventLogDataSet.EventLogTableRow)row.Row;
                if (selectedRow != null && selectedRow.RowState != DataRowState.Detached)
                {
                    ExpdrPreviewInfo.Header = "Subject: " + (selectedRow.IsSubjectNull() ? "" : selectedRow.Subject);
                    TxtBlkSubjectContentLabel.Text = (selectedRow.IsSubjectNull() ? "" : selectedRow.Subject);
                    // The integer codes are turned into display text by the dataset's helper
                    // methods.
                    TxtBlkClassification.Text = selectedRow.IsClassificationNull() ? null : MailWasherPro.Data.EventLogDataSet.ClassificationStringFromInt(selectedRow.Classification);
                    TxtBlkPriority.Text = selectedRow.IsPriorityNull() ? null : MailWasherPro.Data.EventLogDataSet.PriorityStringFromInt(selectedRow.Priority);
                    if (!selectedRow.IsDetailsNull())
                    {
                        LoadRTFString(selectedRow.Details, RchTxtBxDetails);
                    }
                    else
                    {
                        RchTxtBxDetails.Document.Blocks.Clear();
                    }

                    // Recommended actions show only for classification codes 0 and 2. Every other
                    // code, or a null one, empties that box.
                    if (!selectedRow.IsClassificationNull() && (selectedRow.Classification == 0 || selectedRow.Classification == 2))
                    {
                        if (!selectedRow.IsRecommendedActionsNull())
                        {
                            string str = selectedRow.RecommendedActions;
                            if (selectedRow.AV)
                            {
                                str = AppendAVInfo(str);
                            }
                            // AppendAVInfo can return an empty string, and an empty text means an
                            // empty box rather than an attempt to parse it as RTF.
                            if (string.IsNullOrEmpty(str))
                            {
                                RchTxtBxRecommendedActions.Document.Blocks.Clear();
                            }
                            else
                            {
                                LoadRTFString(str, RchTxtBxRecommendedActions);
                            }
                        }
                        else
                        {
                            RchTxtBxRecommendedActions.Document.Blocks.Clear();
                        }
                    }
                    else
                    {
                        RchTxtBxRecommendedActions.Document.Blocks.Clear();
                    }
                }
            }
            else if (row == null)
            {
                ClearPreview();
            }
        }

        /// <summary>
        /// Inserts antivirus guidance into an RTF string. It trims the string and drops its last
        /// character, normally the closing brace, appends the new lines, then writes "}" back.
        /// Example: "{\rtf1 Text}" becomes "{\rtf1 Text", followed by the header and advice,
        /// followed by "}".
        /// </summary>
        private string AppendAVInfo(string str)
        {
            string xmlNamespaceString = "EventDefinitions/Errors/AntivirusAction/";
            str = str.Trim();
            // Needs at least one character after trimming; an empty string gives Substring a
            // length of -1 and throws.
            StringBuilder builder = new StringBuilder(str.Substring(0, str.Length-1));

            builder.AppendLine(MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + "Header"));
            string avManufacturer = GetCurrentAV();
            if (avManufacturer == null)
            {
                // When no mapped antivirus process is running, only the not-found suffix follows
                // the header.
                builder.AppendLine(string.Format(" {0}\\par\\par", MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + "NotFoundSuffix")));
            }
            else
            {
                if(avManufacturer.Equals("MsMpEng", StringComparison.OrdinalIgnoreCase))
                {
                    //no need to output since it is Microsoft Defender
                    return "";
                }
                builder.AppendLine(string.Format(" {0}\\par\\par", MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + "DetectedSuffix")));

                if (avManufacturer.Equals("Avast"))
                {
                    // For this one label, the stored action text is split at its first \par when
                    // that marker is not at index 0. It is written as two parts with an extra
                    // double paragraph break between them; otherwise it is written whole.
                    builder.AppendLine(string.Format("\\b {0} \\b0\\par", MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer + "/@Name")));

                    string fixAction = MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer);
                    string section1;
                    string section2 = "";

                    int idx = fixAction.IndexOf("\\par");
                    if (idx > 0 && idx < fixAction.Length)
                    {
                        section1 = fixAction.Substring(0, idx - 2);
                        section2 = fixAction.Substring(idx + 3, fixAction.Length - (idx + 3));
                        builder.AppendLine(string.Format("{0}\\par\\par", section1));
                        builder.AppendLine(section2);
                    }
                    else
                    {
                        builder.AppendLine(MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer));
                    }
                    // Logs the stored action text for this label with a short prefix.
                    App.LogInfo("av2: " + MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer));
                }
                else
                {
                    builder.AppendLine(string.Format("\\b {0} \\b0\\par", MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer + "/@Name")));
                    builder.AppendLine(MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + avManufacturer));
                }

                // For this one mapped label, a second name-and-text block from another definition
                // key is added after a double paragraph break.
                if(avManufacturer.Equals("NortonAV"))
                {
                    builder.AppendLine(@"\par\par");
                    builder.AppendLine(string.Format("\\b {0} \\b0\\par", MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + "Norton360/@Name")));
                    builder.AppendLine(MailWasherPro.Data.EventLogDataSet.FindEventDefinitionString(xmlNamespaceString + "Norton360"));
                }
            }
            // Restores the closing brace removed at the start, so the RTF group stays balanced.
            builder.AppendLine("}");
            return builder.ToString();
        }

        /// <summary>
        /// Keys are process names as Process.ProcessName reports them, without extension. Values
        /// are the labels used as keys under the antivirus definitions. Lookup is case-sensitive
        /// with the default comparer.
        /// </summary>
        private static Dictionary<string, string> antivirusMap = new Dictionary<string, string>
        {
            {"avgemcx", "AVG" },
            {"avp", "Kaspersky" },
            {"avmailc", "Avira" },
            {"mcshield", "McAfee" },
            {"ccsvchst", "NortonAV" },
            {"ekrn", "NOD32" },
            {"AvastSvc", "Avast" },
        };

        /// <summary>
        /// Scans every running process on each call and returns the label of the first process in
        /// enumeration order whose name is a key in antivirusMap, or null when none matches. With
        /// several matches, which label comes back depends on that order.
        /// </summary>
        private string GetCurrentAV()
        {
            string avReturn = null;
            foreach (Process proc in Process.GetProcesses())
            {
                if (antivirusMap.ContainsKey(proc.ProcessName))
                {
                    avReturn = antivirusMap[proc.ProcessName];
                    break;
                }
            }
            return avReturn;
        }

        private void dataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click on the grid's own scroll viewer, meaning empty space rather than a
            // row, offers only the empty-log item. Anywhere else offers only the clear-entry item.
            if( e.Device.Target is TableViewScrollViewer )
            {
                mnuItmDelete.Visibility = Visibility.Collapsed;
                mnuItmEmptyLog.Visibility = Visibility.Visible;
            }
            else
            {
                mnuItmDelete.Visibility = Visibility.Visible;
                mnuItmEmptyLog.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only RoutedUICommands are checked by name; any other command is left to run normally.
        /// </summary>
        private void RichTextBox_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Command is System.Windows.Input.RoutedUICommand)
            {
                string strName = ((RoutedUICommand)e.Command).Name;
                if (blockedCommands.Contains(strName))
                {
                    e.CanExecute = false;
                    e.Handled = true;
                    return;
                }
            }
        }

        //The control is non-editable, but is focusable and can generate text input data
        private void ReadOnlyTextControl_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marks typed text as handled so it never reaches the box's content.
            e.Handled = true;
        }

        /// <summary>
        /// Looks up the scroll viewer by its template part name; nothing happens when that part is
        /// not found.
        /// </summary>
        public void ReloadScrollbarTheme()
        {
            ScrollViewer sv = dataGrid.Template.FindName("PART_ScrollViewer", dataGrid) as ScrollViewer;
            if (sv != null)
            {
                sv.Style = FindResource("ScrollViewerStyle12") as Style;
            }
        }

        private void BtnCloseGroupBar_Click(object sender, RoutedEventArgs e)
        {
            groupBar.Visibility = Visibility.Collapsed;
            // Going through the property also records the static flag, so a later
            // GroupByControl_Loaded keeps the bar hidden.
            this.IsGroupBarVisible = false;
        }

        private void GridHeader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Refreshes the grid's items after a header click so the view re-evaluates its order
            // and grouping.
            dataGrid.Items.Refresh();
        }

        /// <summary>
        /// Each loaded header title is added to the list; a TextBlock that loads again is added
        /// again, and setting the same font twice has no further effect.
        /// </summary>
        private void HeaderTitle_Loaded(object sender, RoutedEventArgs e)
        {
            if (headerTextBlocks != null && sender is TextBlock)
            {
                headerTextBlocks.Add(sender as TextBlock);
            }
        }

        /// <summary>
        /// Builds the semibold face from the packaged TTF and applies it to the collected header
        /// titles and the three preview labels. The null checks allow calls before those elements
        /// exist.
        /// </summary>
        public void UpdateSemiboldControls()
        {
            FontFamily semiBold = new FontFamily(new System.Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            if (headerTextBlocks != null && headerTextBlocks.Count > 0)
            {
                for (int i = 0; i < headerTextBlocks.Count; i++)
                {
                    if (headerTextBlocks[i] != null && headerTextBlocks[i] != null)
                    {
                        headerTextBlocks[i].FontFamily = semiBold;
                    }
                }
            }

            if (txtblkDetails != null)
                txtblkDetails.FontFamily = semiBold;
            if (txtblkRecomended != null)
                txtblkRecomended.FontFamily = semiBold;
            if (TxtBlkSubjectLabel != null)
                TxtBlkSubjectLabel.FontFamily = semiBold;
        }
    }

    #endregion

}
