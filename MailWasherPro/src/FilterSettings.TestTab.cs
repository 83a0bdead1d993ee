/*
 * Runs the filter editor's test tab. A snapshot of the inbox's messages is copied on a thread-pool
 * thread into inboxTable and shown in dataGrid. The edited filter's rules become RegExFilter
 * entries: one child per rule, plus a "_final" entry that joins the children by name.
 * BtnRunTest_Click sends these entries through App.FiltersAPI, asks App.MailAPI to test each
 * copied message, and selects the rows whose "_final" output is not empty. The filterTestRunning
 * flag blocks a new load or a second test while a test runs, and both background jobs hand their
 * results back through the Dispatcher. Other helpers fit row height, scrollbar style and
 * last-column width, or build the rule and group items the editor shows.
 */
using Microsoft.Win32;
using MWP_API;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static MWP_API.RegExFilter;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Views;
using System.Windows.Shapes;
using Ellipse = System.Windows.Shapes.Ellipse;
using System.CodeDom;
using static MailWasherPro.FilterSettings;
using MailWasherPro.Data;

namespace MailWasherPro
{
    public partial class FilterSettings: UserControl
    {
        #region DataGrid Updating

        /// <summary>
        /// Starts a fresh snapshot of the inbox for the test grid. The worker thread re-enables the
        /// controls that are disabled here, once its copy has been shown.
        /// </summary>
        public void LoadInboxData()
        {
            // A running test reads inboxTable and emailsIDs from its worker, so the snapshot is
            // not replaced under it.
            if (filterTestRunning)
            {
                return;
            }
            // Nothing loads until inboxTable exists; ClearTestTab creates an empty table first for
            // this reason.
            if (inboxTable == null)
            {
                return;
            }

            // Without the main window there is no inbox grid to read from, so no job is queued and
            // the controls keep their current state.
            if (App.MWPMainWindow != null)
            {
                EnableControls(false);
                TxtBlcProgress.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/LoadingData", "@Text");
                ThreadPool.QueueUserWorkItem(LoadInboxDataThread);
            }
        }

        /// <summary>
        /// Copies the inbox's messages into a new table under the inbox table's row lock, then
        /// shows the copy in the test grid on the UI thread. The test so works on a snapshot that
        /// checking or washing mail cannot change under it.
        /// </summary>
        private void LoadInboxDataThread(object state)
        {
            // The new table stays empty if reading or copying fails. The UI step below still runs
            // and shows it, so a failed load leaves an empty grid rather than an older snapshot.
            EmailDataSet.EmailTableDataTable newTable = new EmailDataSet.EmailTableDataTable();
            try
            {
                // The inbox table is reached through a row of the inbox grid.
                DataRowView sampleRow = null;
                // The grid's Items may only be read on the UI thread. Invoke waits for that read,
                // so sampleRow is set before the next line runs.
                Dispatcher.Invoke(() =>
                {
                    ItemCollection inboxItems = App.MWPMainWindow.InboxGridAndPreview.DataGrid.Items;
                    // An empty inbox grid gives no row and so no table to copy from; the test grid
                    // then ends up empty.
                    sampleRow = inboxItems.Count > 0 ? inboxItems[0] as DataRowView : null;
                });
                if (sampleRow != null && sampleRow.Row.Table != null)
                {
                    DataTable inbox = sampleRow.Row.Table;
                    // Only code that also locks this SyncRoot is kept out while the rows are
                    // copied.
                    lock (inbox.Rows.SyncRoot)
                    {
                        foreach (EmailDataSet.EmailTableRow row in inbox.Rows)
                        {
                            if (EmailDataSet.RowValid(row))
                            {
                                // ImportRow puts a copy of the row into newTable, so later edits
                                // to the inbox rows do not reach the test grid.
                                newTable.ImportRow(row);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }

            // BeginInvoke queues the swap without waiting; it runs whether the copy succeeded or
            // not.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // inboxTable is set before the grid is attached, because BtnRunTest_Click and
                // ClearTestTab read this field as the current snapshot.
                inboxTable = newTable;
                AttachEmailDataSource(newTable);
                UpdateInboxDataGridLastColumnWidth();
                TxtBlcProgress.Text = "";
                EnableControls(true);
            }));
        }

        /// <summary>
        /// Turns the test controls on or off together: the same set LoadFilter turns back on.
        /// </summary>
        private void EnableControls(bool enable)
        {
            BtnRunTest.IsEnabled = enable;
            RdoTestAny.IsEnabled = enable;
            RdoTestExisting.IsEnabled = enable;
            dataGrid.IsEnabled = enable;
            richBoxTest.IsEnabled = enable;
        }

        /// <summary>
        /// For a test on any text: an empty text box gets the sample message, so there is a
        /// message to test on. Text already in the box is kept.
        /// </summary>
        private void LoadTestData()
        {
            // The range spans the whole document, so whitespace-only content counts as empty and
            // is replaced.
            TextRange content = new TextRange(richBoxTest.Document.ContentStart, richBoxTest.Document.ContentEnd);
            if (string.IsNullOrWhiteSpace(content.Text))
            {
                // Clearing first removes any blank paragraphs, so the sample is the only block;
                // the new paragraph is kept in rPara.
                richBoxTest.Document.Blocks.Clear();
                rPara = new Paragraph(new Run(rawEmailText));
                richBoxTest.Document.Blocks.Add(rPara);
            }
        }
        /// <summary>
        /// Maps the GridRowPadding setting to a row height: 0 gives large, 1 normal, 2 condensed,
        /// and any other value keeps 20. The height is raised to at least MinRowHeight. It is only
        /// applied when it differs from currentRowHeight and the grid view is a TableflowView.
        /// Because currentRowHeight changes only on that path, a call made before the view exists
        /// is retried in full next time.
        /// </summary>
        public void UpdateRowPadding()
        {
            double newContainerHeight = 20;

            switch (GeneralDisplaySettings.GridRowPadding)
            {
                case 0:
                    newContainerHeight = GeneralDisplaySettings.LargeRowPadding;
                    break;
                case 1:
                    newContainerHeight = GeneralDisplaySettings.NormalRowPadding;
                    break;
                case 2:
                    newContainerHeight = GeneralDisplaySettings.CondensedRowPadding;
                    break;

            }
            if (newContainerHeight < MinRowHeight)
            {
                newContainerHeight = MinRowHeight;
            }
            // Repeated calls with an unchanged setting stop here, so the frequent size-changed
            // events below cost little.
            if (newContainerHeight != currentRowHeight)
            {
                if (dataGrid.View is TableflowView tableFlowView)
                {
                    // The stored height and the view's container height are set together, keeping
                    // the comparison above in step with what is shown.
                    tableFlowView.ContainerHeight = currentRowHeight = newContainerHeight;
                    if (dataGrid.Template.FindName("PART_ScrollViewer", dataGrid) is ScrollViewer scrollViewer)
                    {
                        // Restyling the scroll viewer and refitting the last column happen only
                        // when the grid template has its PART_ScrollViewer.
                        scrollViewer.Style = FindResource("ScrollViewerStyle12") as Style;
                        UpdateInboxDataGridLastColumnWidth();
                    }
                }
            }
        }

        // triggered when user has updated the padding in settings
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Row padding is re-read on each size change of this text block.
            UpdateRowPadding();
        }
        /// <summary>
        /// Makes the last visible column fill the rest of the scroll viewer's width. Available
        /// width is the viewer's ActualWidth minus the vertical scrollbar's width when the bar is
        /// shown. The widths of the other visible columns are subtracted, and 3 more. Example:
        /// viewer 800, scrollbar 17 and other columns 500 give 800 - 17 - 500 - 3 = 280. Any
        /// exception is logged by its message only.
        /// </summary>
        public void UpdateInboxDataGridLastColumnWidth()
        {
            try
            {
                if (dataGrid == null)
                {
                    return;
                }
                ColumnCollection dataGridColumns = dataGrid.Columns;
                if (dataGridColumns == null)
                {
                    return;
                }
                // Without the templated scroll viewer the available width is unknown, so the
                // columns are left as they are.
                if (!(dataGrid.Template.FindName("PART_ScrollViewer", dataGrid) is ScrollViewer scrollViewer))
                {
                    return ;
                }
                ScrollBar verticalScrollBar = scrollViewer.Template.FindName("PART_VerticalScrollBar", scrollViewer) as ScrollBar;
                Column lastColumn = null;
                double totalFixedColumnWidth = 0;
                double availableWidth = scrollViewer.ActualWidth;
                double calculatedLastColumnWidth = 0;

                // Get the width of the vertical scroll bar
                if (verticalScrollBar != null && verticalScrollBar.ActualWidth > 0)
                {
                    availableWidth -= verticalScrollBar.ActualWidth;
                }

                // Only Xceed Column instances are counted; other ColumnBase kinds add nothing to
                // the fixed width.
                foreach (ColumnBase column in dataGridColumns)
                {
                    if (column is Column xceedColumn)
                    {
                        if (xceedColumn.FieldName == "AllFiltersDone")
                        {
                            double dummy = xceedColumn.ActualWidth;
                        }
                        if (xceedColumn.Visible)
                        {
                            // Exactly one visible column reports IsLastVisible. Every other
                            // visible column is summed as fixed width.
                            if (xceedColumn.IsLastVisible)
                            {
                                lastColumn = xceedColumn;
                            }
                            else
                            {
                                totalFixedColumnWidth += xceedColumn.ActualWidth;
                            }
                        }
                    }
                }

                // Set the width of the last column to fill the remaining space
                if (lastColumn != null && totalFixedColumnWidth > 0 && availableWidth > 0)
                {
                    // With no fixed width (a single visible column), or no measured viewer width
                    // yet, the last column keeps its width.
                    calculatedLastColumnWidth = availableWidth - totalFixedColumnWidth;
                    calculatedLastColumnWidth -= 3; //some magic number fudge!

                    // A result of zero or less, as in a viewer narrower than the fixed columns,
                    // leaves the last column's width unchanged.
                    if (calculatedLastColumnWidth > 0)
                    {
                        lastColumn.Width = calculatedLastColumnWidth;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogError(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Re-applies the scroll viewer style after a theme change and keeps the viewer in
        /// svDatagrid. It does nothing when the grid template has no PART_ScrollViewer.
        /// </summary>
        public void ReloadScrollbarTheme()
        {
            if (dataGrid.Template.FindName("PART_ScrollViewer", dataGrid) is ScrollViewer scrollViewer)
            {
                scrollViewer.Style = FindResource("ScrollViewerStyle12") as Style;
                svDatagrid = scrollViewer;
            }
        }

        #region Clear Tab
        /// <summary>
        /// Resets the test tab to its start state: no test rules, an empty text box, and the
        /// "existing messages" choice with a fresh inbox snapshot.
        /// </summary>
        public void ClearTestTab()
        {
            // LoadInboxData returns at once on a null table, so an empty one is attached first to
            // let the load below go ahead.
            if (inboxTable == null)
            {
                inboxTable = new EmailDataSet.EmailTableDataTable();
                AttachEmailDataSource(inboxTable);
            }

            testRuleItems.Clear();
            richBoxTest.Document.Blocks.Clear();

            // If this changes the radio button's state, its Checked handler also queues a load.
            // Whichever snapshot finishes last is the one shown.
            RdoTestExisting.IsChecked = true;
            RdoTestAny.IsChecked = false;

            LoadInboxData();
            // Fits the columns to the grid as it is now; the load's UI step fits them again once
            // the snapshot is attached.
            UpdateInboxDataGridLastColumnWidth();
            ReloadScrollbarTheme();
        }
        #endregion

        // *** Begin Test tab code **********************************

        #region Test Tab Methods

        private void RdoTestExisting_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing existing messages replaces the grid with a new snapshot each time.
            LoadInboxData();
        }

        private void RdoTestAny_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing any text fills the text box with the sample message only when the box is
            // empty.
            LoadTestData();
        }

        /// <summary>
        /// Sends the filter being edited as the test filter, then tests each message of the test
        /// grid on a thread-pool thread; the messages it matches are selected in the grid. The
        /// engine tests cached messages only, so the "any text" choice runs nothing.
        /// </summary>
        private void BtnRunTest_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a test, a missing snapshot, or the "any text" choice does
            // nothing.
            if (filterTestRunning || inboxTable == null || RdoTestExisting.IsChecked != true)
            {
                return;
            }
            // The test filter must be synced to the app before any FilterTest call, or the engine
            // would not know it. The "_final" name matches the parent entry the API builders add,
            // with the same Base64Name.
            SendTestFilterToApp();
            string finalName = GetUpdatedFilter().Base64Name + "_final";
            // The (AccountID, Uid) pairs are read here on the UI thread, so the worker never
            // touches the DataTable. emailsIDs is not refilled while filterTestRunning is set,
            // because the guard above returns first.
            emailsIDs.Clear();
            foreach (EmailDataSet.EmailTableRow row in inboxTable.Rows)
            {
                emailsIDs.Add(Tuple.Create(row.AccountID, row.Uid));
            }
            // The flag is set before the worker is queued and cleared only in the UI callback
            // below, so it covers the whole run.
            filterTestRunning = true;
            EnableControls(false);
            // Clearing the selection first means that when the test ends, only matched messages
            // are selected.
            dataGrid.SelectedItems.Clear();
            TxtBlcProgress.Text = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/FilterProgressRunning", "@Text");
            // The status timer fires every 500 ms while the test runs; the UI callback stops it.
            updateStatusTimer.Change(500, 500);
            ThreadPool.QueueUserWorkItem(state =>
            {
                List<Tuple<string, string>> matched = new List<Tuple<string, string>>();
                try
                {
                    foreach (Tuple<string, string> email in emailsIDs)
                    {
                        System.Xml.XmlDocument result = new System.Xml.XmlDocument();
                        // Each message is tested by account ID, account name and Uid. The engine
                        // returns an XML report that is parsed here.
                        result.LoadXml(App.MailAPI.FilterTest(email.Item1, EmailDataSet.GetAccountName(email.Item1), email.Item2, eFilterTest.RegEx));
                        // The live filters come first and the test filter last, so the last
                        // entry of that name is the test filter's own.
                        bool hit = false;
                        // The XPath selects every FILTER whose NAME child equals finalName. hit is
                        // overwritten on each node, so only the last one decides.
                        foreach (System.Xml.XmlNode node in result.SelectNodes("FILTERTEST/REGEX/FILTERS/FILTER[NAME='" + finalName + "']"))
                        {
                            // Any OUTPUT_SIZE other than the text "0" counts as a match. A node
                            // without OUTPUT_SIZE throws, which ends the loop early; messages
                            // matched before that are still selected.
                            hit = node.SelectSingleNode("OUTPUT_SIZE").InnerText != "0";
                        }
                        if (hit)
                        {
                            matched.Add(email);
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
                // The UI step runs whether the loop finished or failed, so the timer, flag and
                // controls are always restored.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    updateStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    // Walks the DefaultView of inboxTable so each selected item is a DataRowView
                    // of that table.
                    foreach (DataRowView view in inboxTable.DefaultView)
                    {
                        EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)view.Row;
                        // Tuple equality compares the two strings by value, so a newly built pair
                        // finds its matching pair in the list.
                        if (matched.Contains(Tuple.Create(row.AccountID, row.Uid)))
                        {
                            dataGrid.SelectedItems.Add(view);
                        }
                    }
                    TxtBlcProgress.Text = "";
                    filterTestRunning = false;
                    EnableControls(true);
                }));
            });
        }
        #endregion
        /// <summary>
        /// Always the end of the list; every add in this file appends.
        /// </summary>
        private int GetTestInsertIndex()
        {
            return testRuleItems.Count;
        }

        /// <summary>
        /// Appends when index is negative or equal to Count. Otherwise it inserts and renumbers
        /// each following IRuleItem to its 1-based place. Example: inserting at 1 into three items
        /// moves the old items 1 and 2 to places 2 and 3, with positions 3 and 4. An index above
        /// Count makes Insert throw.
        /// </summary>
        private void AddTestListItem(ListBoxItem newItem, int index)
        {
            if (index < 0 || index == testRuleItems.Count)
            {
                testRuleItems.Add(newItem);
            }
            else
            {
                testRuleItems.Insert(index, newItem);
                // Update ruleIndex for all the following items
                for (int j = index + 1; j < testRuleItems.Count; j++)
                {
                    if (testRuleItems[j] is IRuleItem)
                    {
                        ((IRuleItem)testRuleItems[j]).RulePosition = j + 1;
                    }
                }
            }
        }

        /// <summary>
        /// The five CreateNewTest* factories only differ in the item type. Each sets a 1-based
        /// position and wires focus and delete to the test-tab handlers.
        /// </summary>
        private RulesListItem CreateNewTestRule(int pos)
        {
            RulesListItem newItem = new RulesListItem();
            newItem.RulePosition = pos;
            newItem.GotFocus += new RoutedEventHandler(TestRuleItem_GotFocus);
            newItem.DeleteClicked += TestRuleItem_DeleteClicked; ;
            return newItem;
        }

        private LanguageRuleItem CreateNewTestLanguageRule(int pos)
        {
            LanguageRuleItem newItem = new LanguageRuleItem();
            newItem.RulePosition = pos;
            newItem.GotFocus += new RoutedEventHandler(TestRuleItem_GotFocus);
            newItem.DeleteClicked += TestRuleItem_DeleteClicked; ;
            return newItem;
        }
        private CharSetRuleItem CreateNewTestCharSetRule(int pos)
        {
            CharSetRuleItem newItem = new CharSetRuleItem();
            newItem.RulePosition = pos;
            newItem.GotFocus += new RoutedEventHandler(TestRuleItem_GotFocus);
            newItem.DeleteClicked += TestRuleItem_DeleteClicked; ;
            return newItem;
        }
        private SpamToolRuleItem CreateNewTestSpamToolRule(int pos)
        {
            SpamToolRuleItem newItem = new SpamToolRuleItem();
            newItem.RulePosition = pos;
            newItem.GotFocus += new RoutedEventHandler(TestRuleItem_GotFocus);
            newItem.DeleteClicked += TestRuleItem_DeleteClicked; ;
            return newItem;
        }

        private FileTypeRuleItem CreateNewTestFileTypeRule(int pos)
        {
            FileTypeRuleItem newItem = new FileTypeRuleItem();
            newItem.RulePosition = pos;
            newItem.GotFocus += new RoutedEventHandler(TestRuleItem_GotFocus);
            newItem.DeleteClicked += TestRuleItem_DeleteClicked; ;
            return newItem;
        }

        private void TestRuleItem_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only a ListBoxItem sender is removed. The positions of the items after it are not
        /// renumbered.
        /// </summary>
        private void TestRuleItem_DeleteClicked(object sender)
        {
            ListBoxItem itemToBeDeleted = sender as ListBoxItem;

            if (itemToBeDeleted is not null)
            {
                testRuleItems.Remove(itemToBeDeleted);
            }
        }

        /// <summary>
        /// Appends a standard rule with 1-based position index + 1. When the current last item is a
        /// standard rule, its field, operator and type are copied so the new row starts with the
        /// same settings; the expression is not copied. Example: with two items, index is 2, the
        /// new rule gets position 3, and it copies from testRuleItems[1].
        /// </summary>
        private void AddStandardTestRuleItem()
        {
            // Add to the Rules List. A standard rule should always be added to the end of the list
            int index = GetTestInsertIndex();

            // add this after that rule

            RulesListItem newItem = CreateNewTestRule(index + 1);

            ListBoxItem lastRule = index > 0 ? testRuleItems[index - 1] : null;
            // A first rule, or a last item of another kind, keeps the defaults of a new
            // RulesListItem.
            if (lastRule is not null && lastRule is RulesListItem)
            {
                RulesListItem castedRule = (RulesListItem)lastRule;
                newItem.RuleField = castedRule.RuleField;
                newItem.RuleOperator = castedRule.RuleOperator;
                newItem.RuleType = castedRule.RuleType;

            }
            AddTestListItem(newItem, index);
        }

        private void CmbBxItmTestRuleStandard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AddStandardTestRuleItem();
        }
        private void CmbBxItmTestRuleCharSet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem itemToBeAdded = null;

            // Check if the item is in the list already. We can only have one of this type
            // If it does not exist then add it to the end.

            foreach (ListBoxItem item in testRuleItems)
            {
                if (item is CharSetRuleItem)
                {
                    itemToBeAdded = item;
                    break;
                }
            }
            // When a charset rule already exists the click changes nothing and shows no message.
            if (itemToBeAdded == null)
            {
                // rule is not already in the list
                int index = GetTestInsertIndex();

                CharSetRuleItem newItem = CreateNewTestCharSetRule(index + 1);
                AddTestListItem(newItem, index);
            }
        }
        /// <summary>
        /// Spam tool rules have no one-of-a-kind check, so each click appends another one.
        /// </summary>
        private void CmbBxItmTestRuleSpamTool_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int index = GetTestInsertIndex();

            SpamToolRuleItem newItem = CreateNewTestSpamToolRule(index + 1);
            AddTestListItem(newItem, index);
        }
        private void CmbBxItmTestRuleFileType_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem itemToBeAdded = null;

            // Check if the item is in the list already. We can only have one of this type
            // If it does not exist then add it to the end.

            foreach (ListBoxItem item in testRuleItems)
            {
                if (item is FileTypeRuleItem)
                {
                    itemToBeAdded = item;
                    break;
                }
            }
            // As with charset rules, a second file type rule is never added.
            if (itemToBeAdded == null)
            {
                // rule is not already in the list
                int index = GetTestInsertIndex();

                FileTypeRuleItem newItem = CreateNewTestFileTypeRule(index + 1);
                AddTestListItem(newItem, index);
            }
        }


        /// <summary>
        /// The add button and the standard combo entry share one path, so both copy settings from
        /// the last standard rule.
        /// </summary>
        private void BtnAddTest_Click(object sender, RoutedEventArgs e)
        {
            AddStandardTestRuleItem();
        }

        private void CmbBxAddTestRule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // stop event firing twice
            e.Handled = true;
        }

        /// <summary>
        /// Builds the same child-plus-"_final" entries as CreateNormalAPIFilter, but merges rules.
        /// All Contains rules on one field (spam tool matches aside) become a single alternation.
        /// Example: plain-text Contains rules "win" and "free" on Subject, with no other rules,
        /// give one entry base_1 on "subject" with "(win)|(free)", then "base_final" OR "base_1". A
        /// MatchAll filter produces nothing here.
        /// </summary>
        void CreateOptimisedAPIFilter(Filter filter, List<RegExFilter> apiFilters)
        {
            if (filter.MatchAll)
            {
                return; // MatchAll needs to be refactored. most server filters will be set to any
            }

            List<string> groups = new List<string>();
            int index = 1;

            RegExFilter apiFilter;
            string baseFilterName = filter.Base64Name;
            Dictionary<string, string> opFields = new Dictionary<string, string>();

            foreach (var item in filter.Rules)
            {
                if (item.RuleType == FilterRule.RuleTypes.Language)
                {
                    continue;
                }
                if (item.RuleType == FilterRule.RuleTypes.FileType)
                {
                    // index is post-incremented, so children are named base_1, base_2 and so on in
                    // the order they are made. Each file type rule becomes its own "filetype"
                    // child.
                    string newFilterName = baseFilterName + "_" + index++;
                    apiFilter = new RegExFilter(newFilterName, "OR", "filetype", item.Expression, true);

                    apiFilters.Add(apiFilter);
                    groups.Add(newFilterName);
                    continue;
                }
                apiFilter = null;
                // NotContain maps to NOT and every other operator to OR. Some fields below
                // override this choice.
                string Operator = item.RuleOperator == FilterRule.RuleOperators.NotContain ? "NOT" : "OR";
                string IMAPField = null;
                switch (item.RuleField)
                {
                    case FilterRule.RuleFields.Body:
                        IMAPField = "body";
                        break;
                    case FilterRule.RuleFields.Subject:
                        IMAPField = "subject";
                        break;
                    case FilterRule.RuleFields.From:
                        IMAPField = "from";
                        break;
                    case FilterRule.RuleFields.To:
                        IMAPField = "to";
                        break;
                    case FilterRule.RuleFields.ReplyTo:
                        IMAPField = "reply-to";
                        break;
                    case FilterRule.RuleFields.Cc:
                        IMAPField = "cc";
                        break;
                    case FilterRule.RuleFields.Bcc:
                        IMAPField = "bcc";
                        break;
                    case FilterRule.RuleFields.Received:
                        IMAPField = "received";
                        break;
                    case FilterRule.RuleFields.EntireMessage:
                        IMAPField = "email";
                        break;
                    case FilterRule.RuleFields.Header:
                        IMAPField = "header";
                        break;
                    case FilterRule.RuleFields.ReturnPath:
                        IMAPField = "return-path";
                        break;
                    case FilterRule.RuleFields.Size:
                        IMAPField = "size";
                        // Size always uses AND, whatever operator the rule has; the direction
                        // travels in the value suffix instead.
                        Operator = "AND"; // need an x2 size rule
                        break;
                    case FilterRule.RuleFields.FriendsList:
                        IMAPField = "friendslist";
                        break;
                    case FilterRule.RuleFields.NotFriend:
                        // NotFriend and NotBlacklisted reuse the positive field and switch the
                        // operator to NOT.
                        IMAPField = "friendslist";
                        Operator = "NOT";
                        break;
                    case FilterRule.RuleFields.Blacklist:
                        IMAPField = "blacklist";
                        break;
                    case FilterRule.RuleFields.NotBlacklisted:
                        IMAPField = "blacklist";
                        Operator = "NOT";
                        break;
                    case FilterRule.RuleFields.DeliveredTo:
                        IMAPField = "delivered-to";
                        break;
                    case FilterRule.RuleFields.Account:
                        IMAPField = "account";
                        break;
                    case FilterRule.RuleFields.Domain:
                        IMAPField = "domain";
                        break;
                    case FilterRule.RuleFields.TLD:
                        IMAPField = "tld";
                        break;
                    // A field without a mapping leaves IMAPField null, so the rule is dropped and
                    // uses no name.
                    default:
                        break;
                }
                if (IMAPField != null)
                {
                    string expression = item.Expression;
                    if (item.RuleType == FilterRule.RuleTypes.RegEx && expression != null)
                    {
                        // Excessive trailing pipes can cause system to hang.

                        expression = expression.TrimEnd('|');
                    }
                    // Plain text, and any rule using Is, is escaped so its characters match
                    // literally. A RegEx rule with Is is therefore matched as literal text,
                    // anchored to the whole value.
                    if (item.RuleType == FilterRule.RuleTypes.PlainText || item.RuleOperator == FilterRule.RuleOperators.Is)
                    {
                        // Keep existing special characters
                        expression = Regex.Escape(expression);
                        if (item.RuleOperator == FilterRule.RuleOperators.Is)
                        {
                            // add anchors
                            expression = "^" + expression + "$";
                        }
                    }

                    // Merged rules consume no name here. Their alternation is stored per field and
                    // emitted after all the single children.
                    if (item.RuleOperator == FilterRule.RuleOperators.Contains && item.RuleType != FilterRule.RuleTypes.SpamToolMatch)
                    {
                        if (opFields.ContainsKey(IMAPField))
                        {
                            // Each further expression on the field is appended in its own
                            // parentheses, for example "(a)" becomes "(a)|(b)".
                            opFields[IMAPField] += "|" + "(" + expression + ")";
                            continue;
                        }
                        opFields.Add(IMAPField, "(" + expression + ")");
                        continue;
                    }
                    // The unit and direction travel in the value: "5" with Over and Megabytes
                    // becomes "5_OVER_MB". Any operator other than Over counts as under.
                    if (IMAPField.Equals("size"))
                    {
                        if (item.RuleOperator == FilterRule.RuleOperators.Over)
                        {
                            if (item.RuleType == FilterRule.RuleTypes.Megabytes)
                            {
                                expression += "_OVER_MB";

                            }
                            else
                            {
                                expression += "_OVER_KB";
                            }
                        }
                        else
                        {
                            if (item.RuleType == FilterRule.RuleTypes.Megabytes)
                            {
                                expression += "_UNDER_MB";
                            }
                            else
                            {
                                expression += "_UNDER_KB";
                            }
                        }
                    }
                    string newFilterName = baseFilterName + "_" + index++;
                    apiFilter = new RegExFilter(newFilterName, Operator, IMAPField, expression, true);
                    apiFilters.Add(apiFilter);
                    groups.Add(newFilterName);
                }
            }
            // Dump these
            foreach (var kvp in opFields)
            {
                // Merged children are numbered after all the single ones, continuing the same
                // counter.
                string newFilterName = baseFilterName + "_" + index++;
                apiFilter = new RegExFilter(newFilterName, "OR", kvp.Key, kvp.Value, true);

                App.LogInfo("Optimised rule: Name=" + filter.Name + ", Field=" + kvp.Key + ", Expression=" + kvp.Value);
                apiFilters.Add(apiFilter);
                groups.Add(newFilterName);

            }
            // With no children, for example only language rules or unmapped fields, no "_final"
            // parent is added either.
            if (groups.Count > 0)
            {
                // Create a parent that
                string groupString = groups[0];
                for (int i = 1; i < groups.Count; i++)
                {
                    groupString += "," + groups[i];
                }
                // The parent's field holds the comma-joined child names and its expression is
                // empty; this is how it refers to its children.
                apiFilter = new RegExFilter(baseFilterName + "_final", "OR", groupString, "", true);
                apiFilters.Add(apiFilter);
            }
        }

        /// <summary>
        /// Builds one RegExFilter child per usable rule, then a "_final" parent over all children.
        /// The parent uses AND when the filter matches all rules, and OR otherwise. Each child gets
        /// !MatchAll as its last argument, while the parent always passes true. A null or rule-less
        /// filter yields nothing.
        /// </summary>
        void CreateNormalAPIFilter(Filter filter, List<RegExFilter> apiFilters)
        {
            if (filter == null || filter.Rules == null || filter.Rules.Count == 0)
                return;

            List<string> groups = new List<string>();
            int index = 1;
            string baseFilterName = filter.Base64Name;
            bool useAnd = !filter.MatchAll;

            foreach (var item in filter.Rules)
            {
                if (item == null || item.RuleType == FilterRule.RuleTypes.Language)
                    continue;

                // The name is taken before the field is checked, so a rule with an unmapped field
                // leaves a gap. Example: rules on Subject, an unmapped field and From give base_1
                // and base_3, joined as "base_1,base_3".
                string newFilterName = baseFilterName + "_" + index++;
                RegExFilter apiFilter = null;

                string ruleOperator = item.RuleOperator == FilterRule.RuleOperators.NotContain ? "NOT" : "OR";
                string imapField = null;

                switch (item.RuleField)
                {
                    case FilterRule.RuleFields.Body: imapField = "body"; break;
                    case FilterRule.RuleFields.Subject: imapField = "subject"; break;
                    case FilterRule.RuleFields.From: imapField = "from"; break;
                    case FilterRule.RuleFields.To: imapField = "to"; break;
                    case FilterRule.RuleFields.ReplyTo: imapField = "reply-to"; break;
                    case FilterRule.RuleFields.Cc: imapField = "cc"; break;
                    case FilterRule.RuleFields.Bcc: imapField = "bcc"; break;
                    case FilterRule.RuleFields.Received: imapField = "received"; break;
                    case FilterRule.RuleFields.EntireMessage: imapField = "email"; break;
                    case FilterRule.RuleFields.Header: imapField = "header"; break;
                    case FilterRule.RuleFields.ReturnPath: imapField = "return-path"; break;
                    case FilterRule.RuleFields.Size: imapField = "size"; ruleOperator = "AND"; break;
                    case FilterRule.RuleFields.FriendsList: imapField = "friendslist"; break;
                    case FilterRule.RuleFields.NotFriend: imapField = "friendslist"; ruleOperator = "NOT"; break;
                    case FilterRule.RuleFields.Blacklist: imapField = "blacklist"; break;
                    case FilterRule.RuleFields.NotBlacklisted: imapField = "blacklist"; ruleOperator = "NOT"; break;
                    case FilterRule.RuleFields.DeliveredTo: imapField = "delivered-to"; break;
                    case FilterRule.RuleFields.Domain: imapField = "domain"; break;
                    case FilterRule.RuleFields.Account: imapField = "account"; break;
                    case FilterRule.RuleFields.TLD: imapField = "tld"; break;
                    default: break;
                }

                if (imapField != null)
                {
                    // A null expression becomes empty, so the escaping and suffix steps below
                    // never see null.
                    string expression = item.Expression ?? string.Empty;

                    switch (item.RuleType)
                    {
                        // Plain text is escaped; with Is it is also anchored, so "a.b" must equal
                        // the whole field, dot included.
                        case FilterRule.RuleTypes.PlainText:
                            expression = Regex.Escape(expression);
                            if (item.RuleOperator == FilterRule.RuleOperators.Is)
                                expression = "^" + expression + "$";
                            break;
                        // An empty regex is passed on unchanged. With Is the pattern is escaped
                        // and anchored, so it matches literally; otherwise only trailing pipes are
                        // trimmed.
                        case FilterRule.RuleTypes.RegEx:
                            if (!string.IsNullOrEmpty(expression))
                            {
                                if (item.RuleOperator == FilterRule.RuleOperators.Is)
                                {
                                    expression = Regex.Escape(expression); // Escape literal content
                                    expression = "^" + expression + "$";   // Anchor it
                                }
                                else
                                {
                                    expression = expression.TrimEnd('|');
                                }
                            }
                            break;
                    }
                    

                    // The size unit and direction travel as a suffix on the value, as in the
                    // optimised builder.
                    if (imapField == "size")
                        expression += (item.RuleOperator == FilterRule.RuleOperators.Over ? "_OVER" : "_UNDER") + (item.RuleType == FilterRule.RuleTypes.Megabytes ? "_MB" : "_KB");

                    // Other rule types, such as Megabytes or SpamToolMatch, reach here with their
                    // expression unchanged apart from the size suffix.
                    apiFilter = new RegExFilter(newFilterName, ruleOperator, imapField, expression, useAnd);
                }

                if (apiFilter != null)
                {
                    apiFilters.Add(apiFilter);
                    groups.Add(newFilterName);
                }
            }

            if (groups.Count > 0)
            {
                // Gives the same comma list as the loop in the optimised builder.
                string groupString = string.Join(",", groups);
                RegExFilter apiFilter = new RegExFilter(baseFilterName + "_final", filter.MatchAll ? "AND" : "OR", groupString, "", true);
                apiFilters.Add(apiFilter);
            }
        }
        /// <summary>
        /// Every non-language filter goes through the one-child-per-rule builder; a language filter
        /// gets an empty list.
        /// </summary>
        private List<RegExFilter> CreateAPIFiltersFromFilter(Filter filter)
        {
            List<RegExFilter> apiFilters = new List<RegExFilter>();

            // dont need rules for language filter as server dont notice difference.
            if (filter.IsLanguageFilter)
            {
                return apiFilters;
            }

            CreateNormalAPIFilter(filter, apiFilters);
            return apiFilters;
        }

        /// <summary>
        /// Builds an unsaved Filter from the editor's controls and the test rule items. Any hide
        /// option other than the two named ones maps to All. Rules are added straight into
        /// tempFilter.Rules. Both file type and charset items set HasLanguageRule.
        /// </summary>
        public Filter GetTestFilter()
        {
            Filter tempFilter = new Filter(TxtBxName.Text);

            tempFilter.Description = TxtBxDescription.Text;
            tempFilter.Rating = EmlRtSldrRating.SliderValue;
            tempFilter.MatchAll = CmbBxMatchLogic.SelectedItem == CmbBxItmMatchAll;
            tempFilter.Colour = RectFilterColourSelected.Fill.ToString();
            tempFilter.TextColour = RdoBtnTxtColourBlack.IsChecked == true ? Filter.FilterTextColour.Black : Filter.FilterTextColour.White;
            tempFilter.HideEmail = ChkBxHideEmails.IsChecked == true;
            if (CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideDeleted)
            {
                tempFilter.HideEmailOption = MailGridAndPreview.HideEmailOptions.MarkedForDelete;
            }
            else if (CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideNotDeleted)
            {
                tempFilter.HideEmailOption = MailGridAndPreview.HideEmailOptions.NotMarkedForDelete;
            }
            else
            {
                tempFilter.HideEmailOption = MailGridAndPreview.HideEmailOptions.All;
            }

            List<FilterRule> rules = tempFilter.Rules;
            // Entries that are not IRuleItem are skipped.
            foreach (object listItem in testRuleItems)
            {
                if (listItem is IRuleItem ruleItem)
                {
                    FilterRule rule = new FilterRule();
                    rule.RuleType = ruleItem.RuleType;

                    // Each branch needs both the rule type and the item class to match. A
                    // mismatched item falls to the next branch, or is skipped by the final else.
                    if (ruleItem.RuleType == FilterRule.RuleTypes.FileType && ruleItem is FileTypeRuleItem fileTypeRuleItem)
                    {
                        rule.Expression = fileTypeRuleItem.ExtentionExpression;
                        tempFilter.HasLanguageRule = true;
                    }
                    else if (ruleItem.RuleType == FilterRule.RuleTypes.Language && ruleItem is CharSetRuleItem charSetRuleItem)
                    {
                        rule.Expression = charSetRuleItem.LanguageExpression;
                        tempFilter.HasLanguageRule = true;
                    }
                    else if (ruleItem.RuleType == FilterRule.RuleTypes.SpamToolMatch && ruleItem is SpamToolRuleItem spamToolRuleItem)
                    {
                        rule.RuleField = spamToolRuleItem.SpamTool;
                    }
                    else if (ruleItem is RulesListItem rulesListItem)
                    {
                        rule.RuleField = rulesListItem.RuleField;
                        rule.RuleOperator = rulesListItem.RuleOperator;
                        if (string.IsNullOrEmpty(rulesListItem.Expression))
                        {
                            continue; // skip & no test & no save
                        }
                        // For RegEx rules, trailing pipes are trimmed. Edge spaces are turned into
                        // \x20 so they survive as part of the pattern.
                        if (rule.RuleType == FilterRule.RuleTypes.RegEx)
                        {
                            // Remove trailing pipes if any
                            if (rulesListItem.Expression != null)
                            {
                                rule.Expression = rulesListItem.Expression.TrimEnd('|');
                                if (rule.Expression.StartsWith(" "))
                                {
                                    // All leading spaces collapse into one \x20: "  foo" becomes
                                    // "\x20foo".
                                    rule.Expression = @"\x20" + rule.Expression.TrimStart(' ');


                                }
                                // An escaped trailing space "\ " has its two characters replaced
                                // by \x20. Plain trailing spaces are all trimmed and one \x20 is
                                // added: "foo  " becomes "foo\x20".
                                if (rule.Expression.EndsWith(@"\ "))
                                {
                                    rule.Expression = rule.Expression.Substring(0, rule.Expression.Length - 2) + @"\x20";
                                }
                                else if (rule.Expression.EndsWith(" "))
                                {
                                    rule.Expression = rule.Expression.TrimEnd(' ') + @"\x20";
                                }
                            }
                        }
                        else
                        {
                            // Non-regex expressions are trimmed at both ends, so edge spaces are
                            // not part of the match.
                            rule.Expression = rulesListItem.Expression.Trim();
                        }
                    }
                    else
                    {
                        continue;
                    }

                    rules.Add(rule);
                }
            }

            return tempFilter;
        }

        /// <summary>
        /// Writes one line per group rule as
        /// Base64Name|top|sub|groupOperator|ruleIndex|ruleOperator, ending with a newline. top
        /// counts every top-level group from 0, including empty ones. sub is 0 for a group's own
        /// rules and 1-based for its subgroups. Example: a first group with two rules and one
        /// subgroup holding one rule gives two lines with "|0|0|" and one with "|0|1|". Groups
        /// nested below subgroups are not written.
        /// </summary>
        private string CreateFilterGroupRulesFromFilter(Filter filter)
        {
            string rulesString = "";
            int topLevelCounter = 0;
            int subLevel = 0;
            //top level groups
            foreach (FilterGroupItem group in filter.Groups)
            {
                if (group.Rules.Count > 0)
                {
                    //add all rules to this

                    foreach (FilterGroupRuleItem rule in group.Rules)
                    {
                        // create a rule for all
                        rulesString += filter.Base64Name + "|" + topLevelCounter + "|" + 0 + "|" + group.Operator + "|" + rule.Index + "|" + rule.Operator + "\n";
                    }
                }

                if (group.Groups.Count > 0)
                {
                    // sub restarts for each top-level group, so subgroup numbers are local to
                    // their parent.
                    subLevel = 0;
                    foreach (FilterGroupItem subGroup in group.Groups)
                    {
                        subLevel++;
                        if (subGroup.Rules.Count > 0)
                        {
                            foreach (FilterGroupRuleItem rule in subGroup.Rules)
                            {
                                // create a rule for all
                                rulesString += filter.Base64Name + "|" + topLevelCounter + "|" + subLevel + "|" + subGroup.Operator + "|" + rule.Index + "|" + rule.Operator + "\n";
                            }
                        }


                    }
                }
                topLevelCounter++;
            }
            return rulesString;
        }

        /// <summary>
        /// Replaces the app's test filter with the edited one. The old test filter is cleared, the
        /// new child entries and group lines are added to the lists App.FiltersAPI hands out, and
        /// SyncTestFilter is called last so it sees the complete set.
        /// </summary>
        private void SendTestFilterToApp()
        {
            App.LogInfo("Sending test filter to app started");

            RegExFilters filters = App.FiltersAPI;
            filters.ClearTestFilter();
            // Add the Test Filter to the command stream.
            List<RegExFilter> apiFilters = filters.TestFilters;
            List<string> apiFilterGroups = filters.TestGroups;
            // The group list is emptied here so lines from an earlier test are not sent again.
            apiFilterGroups.Clear();
            Filter tempFilter = GetUpdatedFilter();
            string groupRules = "";
            App.LogInfo("Adding test filter: " + tempFilter.Name);
            apiFilters.AddRange(CreateAPIFiltersFromFilter(tempFilter));
            groupRules = CreateFilterGroupRulesFromFilter(tempFilter);
            if (!string.IsNullOrEmpty(groupRules))
            {
                // All group lines travel as one string; a filter without groups adds no entry.
                apiFilterGroups.Add(groupRules);
            }

            filters.SyncTestFilter();
            App.LogInfo("Sending test filters to app complete");
        }

        private void richBoxTest_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the selection is reset: new typing loses any highlight, and the rest of the
            // text keeps its formatting.
            if (!filterTestRunning)
            {
                // if the user alters the text, undo formatting
                richBoxTest.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.White);
                richBoxTest.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.Black);

            }
        }

        /// <summary>
        /// A left double-click on a valid row selects it and opens the preview popup on its Source
        /// tab. When there are test rules, only the standard rule items and the filter colour are
        /// copied into the preview. With no test rules, the preview's rule list is left as it was.
        /// Any exception is swallowed, so a failed preview shows nothing.
        /// </summary>
        private void DataRow_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                Xceed.Wpf.DataGrid.DataRow row = (Xceed.Wpf.DataGrid.DataRow)sender;
                DataRowView rowData = row.DataContext as DataRowView;
                if (rowData != null)
                {
                    try
                    {
                        EmailDataSet.EmailTableRow emailRow = (EmailDataSet.EmailTableRow)rowData.Row;
                        if (EmailDataSet.RowValid(emailRow))
                        {
                            PreviewPopup msgPreview = App.MWPMainWindow.GetPreviewPopup();
                            // create a new callback for this, and copy the filter rules
                            if (testRuleItems.Count > 0)
                            {
                                msgPreview.MWPMailPreview.ruleItems.Clear();
                                if (testRuleItems.Count > 0)
                                {
                                    foreach (ListBoxItem item in testRuleItems)
                                    {
                                        // We MUST use the standard rule list item.
                                        if (item is RulesListItem)
                                        {
                                            msgPreview.MWPMailPreview.ruleItems.Add(item);
                                        }

                                    }
                                }
                                msgPreview.MWPMailPreview.FilterColour = RectFilterColourSelected.Fill.ToString();
                            }
                            // The row is selected before the popup is shown, so the grid reflects
                            // the message being previewed.
                            dataGrid.SelectedItem = rowData;
                            msgPreview.LoadedRow = emailRow;
                            msgPreview.SelectedTab = MailPreview.PreviewTab.Source;
                            msgPreview.Show();
                            // move this preview window to the front
                            msgPreview.Activate();

                            // Marking the event handled stops the grid from also processing the
                            // double-click.
                            e.Handled = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void ScrlVwrContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The rich text box tracks the viewer's width less 10, so its text wraps to the
            // visible area.
            richBoxTest.Width = e.NewSize.Width - 10;
        }

        /// <summary>
        /// Depth-first search that returns the first element whose runtime type equals type
        /// exactly; subclasses do not match. Templates are applied before the children are read, so
        /// elements created by a template can be found. Returns null when nothing matches.
        /// </summary>
        public static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null)
            {
                return null;
            }
            if (element.GetType() == type)
            {
                return element;
            }
            Visual foundElement = null;
            if (element is FrameworkElement frameworkElement)
            {
                frameworkElement.ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual child = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(child, type);
                if (foundElement != null)
                {
                    break;
                }
            }
            return foundElement;
        }

        /// <summary>
        /// Adds a new top-level rule group holding one starting rule: entire message, contains,
        /// plain text, empty expression. The group's buttons carry the group in Tag, and its events
        /// are wired to the group handlers. The last item of LstBxRules is then selected and
        /// scrolled into view, and the add button is hidden.
        /// </summary>
        private void BtnAddRule_Click(object sender, RoutedEventArgs e)
        {
            CollapseButtons();
            FilterGroup newGroup = new FilterGroup();

            RulesListItem newRule = CreateNewRule(0);
            newRule.RuleField = FilterRule.RuleFields.EntireMessage;
            newRule.RuleOperator = FilterRule.RuleOperators.Contains;
            newRule.RuleType = FilterRule.RuleTypes.PlainText;
            newRule.Expression = "";
            newRule.Group = newGroup;
            newGroup.Rules.Add(newRule);

            ListBoxItem mainItem = new ListBoxItem();
            mainItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
            mainItem.BorderThickness = new Thickness(0);
            mainItem.Content = newGroup;
            mainItem.Selected += new RoutedEventHandler(mainItem_Selected);
            mainItem.Unselected += new RoutedEventHandler(mainItem_Unselected);
            groupItems.Add(mainItem);

            newGroup.BtnAddCondition.Tag = newGroup;
            newGroup.BtnAddSpamToolsCondition.Tag = newGroup;
            newGroup.BtnAddCharsetCondition.Tag = newGroup;
            newGroup.BtnAddFileTypeCondition.Tag = newGroup;
            newGroup.BtnAddGroup.Tag = newGroup;
            newGroup.BtnRemoveGroup.Tag = newGroup;

            newGroup.AddConditionClicked += GroupItem_AddConditionClicked;
            newGroup.AddSpamToolsConditionClicked += GroupItem_AddSpamToolsConditionClicked;
            newGroup.AddCharsetConditionClicked += GroupItem_AddCharsetConditionClicked;
            newGroup.AddFileTypeConditionClicked += GroupItem_AddFileTypeConditionClicked;
            newGroup.AddGroupClicked += GroupItem_AddGroupClicked;
            newGroup.RemoveGroupClicked += GroupItem_RemoveGroupClicked;

            LstBxRules.SelectedIndex = LstBxRules.Items.Count - 1;
            LstBxRules.ScrollIntoView(LstBxRules.SelectedItem);
            GrdFilterAddButton.Visibility = Visibility.Collapsed;
        }
    }
}
