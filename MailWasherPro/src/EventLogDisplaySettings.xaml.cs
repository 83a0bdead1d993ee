/*
 * Lets the user choose which event log grid columns are shown, in what order, and whether the
 * event log is always shown. The constructor builds one list item per column and keeps them in a
 * dictionary keyed by field name. Whenever the control becomes visible, those same items are
 * reloaded into the list box from the main window's event log columns, sorted by visible position.
 * Moving a column or clicking a column checkbox raises SettingsChanged, and UpdateSettings later
 * writes the list order, visibility and the always-show flag back to the main window. Hover and
 * focus handlers push help text to listeners, and UpdateSearchSuggestions harvests display text
 * from the visual tree.
 */
using MailWasherPro;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using MWP_API;
using System.Windows.Media.Animation;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for EventLogDisplaySettings.xaml
    /// </summary>
#pragma warning disable CS1591
    public partial class EventLogDisplaySettings : UserControl
    {
        /// <summary>
        /// Filled only by UpdateSearchSuggestions, which clears it first, so it holds the texts
        /// from the latest call.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list of every descendant visual under LayoutRoot, rebuilt by EnumVisual during
        /// each UpdateSearchSuggestions call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        /// <summary>
        /// The dictionary must exist before InitColumnChooser runs, since that method adds to it;
        /// BindToLanguageFile also indexes it, so it relies on this constructor having finished.
        /// </summary>
        public EventLogDisplaySettings()
        {
            InitializeComponent();
            changed = false;

            gridColumns = new Dictionary<string, InboxDisplaySettings.ColumnListBoxItem>();
            InitColumnChooser();
        }

        #region Language functions
        public void BindToLanguageFile()
        {
            // If the lookup returns null or empty, that value is shown as is; only non-empty text
            // is upper-cased.
            String langString = "";

            langString = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            txtblkTitle.Text = langString;
            if (!string.IsNullOrEmpty(langString))
            {
                txtblkTitle.Text = langString.ToUpper();
            }
          
            // These five keys must match the ones added in InitColumnChooser, because the
            // dictionary indexer throws KeyNotFoundException for an unknown key.
            String gridHeaderSection = "Language/EventLogTab/MailGrid/ColumnHeaders";
            gridColumns["Classification"].TextContent = App.FindLanguageString(gridHeaderSection, "Classification");
            gridColumns["Subject"].TextContent = App.FindLanguageString(gridHeaderSection, "Subject");
            gridColumns["Priority"].TextContent = App.FindLanguageString(gridHeaderSection, "Priority");
            gridColumns["Account"].TextContent = App.FindLanguageString(gridHeaderSection, "Account");
            gridColumns["LogDate"].TextContent = App.FindLanguageString(gridHeaderSection, "LogDate");

            // The column manager caption is set only when the main window exists; otherwise it
            // keeps its XAML text.
            if (App.MWPMainWindow != null)
            {
                TxtBlcColumnManager.Text = App.FindLanguageString(ColumnChooserXMLSection, "@Text");
            }

            // Order 
            TxtBlkOrderLabel.Text = App.FindLanguageString(ColumnChooserXMLSection, "Order", "@Text");

            // Same section as the title, but the nested AlwaysShow node supplies the checkbox
            // caption.
            TxtBlkAlwaysShow.Text = App.FindLanguageString(LanguageXMLSection, "AlwaysShow", "@Text");
        }

        #endregion

        #region Column Chooser Functions
        /// <summary>
        /// Keys are the field names of the event log grid columns; Dictionary.Add throws on a
        /// repeated key, so this can run only once per instance.
        /// </summary>
        private void InitColumnChooser()
        {
            gridColumns.Add("Classification", CreateColumnListBoxItem("Classification"));
            gridColumns.Add("Subject", CreateColumnListBoxItem("Subject"));
            gridColumns.Add("Priority", CreateColumnListBoxItem("Priority"));
            gridColumns.Add("Account", CreateColumnListBoxItem("Account"));
            gridColumns.Add("LogDate", CreateColumnListBoxItem("LogDate"));
        }

        /// <summary>
        /// Wires the item's visibility checkbox to SettingsModified so each click marks the
        /// settings as changed; FindResource throws if CheckBoxStyle cannot be resolved.
        /// </summary>
        private InboxDisplaySettings.ColumnListBoxItem CreateColumnListBoxItem(String fieldName)
        {

            InboxDisplaySettings.ColumnListBoxItem returnItem = new InboxDisplaySettings.ColumnListBoxItem(fieldName);

            // Subscribe to column visible checkbox's click event
            returnItem.ColumnVisibleCheckBox.Click += SettingsModified;
            returnItem.ColumnVisibleCheckBox.Style = this.FindResource("CheckBoxStyle") as Style;
            return returnItem;
        }

        /// <summary>
        /// The item instances are created once and reused on every reload, so the Click
        /// subscriptions made in CreateColumnListBoxItem persist across reloads.
        /// </summary>
        private Dictionary<String, InboxDisplaySettings.ColumnListBoxItem> gridColumns;

        #endregion

        //----------------Properties-------------
        public bool AlwaysShowEventLog
        {
            // Reading IsChecked.Value throws InvalidOperationException if the checkbox is in the
            // indeterminate (null) state.
            get { return ChkBxAlwaysShow.IsChecked.Value; }
            set { ChkBxAlwaysShow.IsChecked = value; }
        }

        /// <summary>
        /// Set to true by SettingsModified; only the constructor and the Changed setter clear it.
        /// </summary>
        private bool changed;

        public bool Changed
        {
            get { return changed; }
            set { changed = value; }
        }


        private const string ColumnChooserXMLSection = "Language/SettingsTab/DisplaySettings/ColumnChooser";
        private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings/EventLogDisplay";

        //----------------Event Handling & Invoking-------------
#pragma warning disable CS0114
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Carries hover and focus help text to a listener that displays it.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Raised by UpdateSettings with the current always-show checkbox state.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate AlwaysShowEventLogChanged;

        /// <summary>
        /// Does nothing when no handler is attached, so the help handlers below are harmless
        /// without a listener.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, String text, Boolean setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        //----------------Event Handlers-------------

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            // Default with null text, used when the pointer leaves an element.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // Reset rather than Default, for elements that should clear their help text on losing
            // focus.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Changed is set only when a SettingsChanged handler is attached; with none, a
        /// modification leaves Changed false. The move buttons call this with null sender and args,
        /// so handlers may receive a null sender.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            if (SettingsChanged != null)
            {
                Changed = true;
                SettingsChanged(sender, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Walks the list box in its current order and numbers visible positions from 1. For
        /// example, a list of Subject, LogDate, Classification, Priority, Account gives Subject
        /// position 1 and LogDate position 2.
        /// </summary>
        public void UpdateSettings()
        {
            MWPMainWindow mainWindow = App.MWPMainWindow;
            if (mainWindow != null)
            {
                ItemCollection items = LstBxColumns.Items;

                Xceed.Wpf.DataGrid.ColumnCollection mailGridColumns = mainWindow.EventLogColumns;

                int order = 1;
                foreach (InboxDisplaySettings.ColumnListBoxItem item in items)
                {
                    // Each item's FieldName selects the grid column by field name, so the list
                    // items and grid columns must share field names.
                    Xceed.Wpf.DataGrid.ColumnBase currentColumn = mailGridColumns[item.FieldName];
                    currentColumn.Visible = item.ColumnVisible;
                    currentColumn.VisiblePosition = order++;
                }
            }

            // Raised even when there is no main window, before the early return below.
            if (AlwaysShowEventLogChanged != null)
            {
                AlwaysShowEventLogChanged(this, ChkBxAlwaysShow.IsChecked.Value);
            }
            if (mainWindow == null)
                return;
            // Convert.ToBoolean on the boxed nullable treats an indeterminate checkbox as false,
            // unlike the .Value read just above.
            mainWindow.MnuItmEventLog.IsChecked = System.Convert.ToBoolean(ChkBxAlwaysShow.IsChecked);
            bool showEventLog = System.Convert.ToBoolean(ChkBxAlwaysShow.IsChecked);
            mainWindow.SetAlwaysShowEventLog(showEventLog);
            
            // Runs last, after the column positions and the always-show flag have been applied.
            mainWindow.UpdateDisplaySettings();
        }

        /// <summary>
        /// Rebuilds the list box from the live grid columns. A SortedDictionary keyed by
        /// VisiblePosition orders them ascending; for example, Classification at position 0 comes
        /// before Subject at 2. The positions of the tracked columns must be distinct, because Add
        /// throws ArgumentException on a repeated key.
        /// </summary>
        private void LoadColumnsFromEventLog()
        {
            MWPMainWindow mainWindow = App.MWPMainWindow;
            if (mainWindow != null)
            {
                SortedDictionary<int, Xceed.Wpf.DataGrid.ColumnBase> mainWindowColumns
                    = new SortedDictionary<int, Xceed.Wpf.DataGrid.ColumnBase>();

                LstBxColumns.ItemContainerStyle = this.FindResource("ListBoxItemStyle3") as Style;

                ItemCollection items = LstBxColumns.Items;

                // The same item instances are added again below, so clearing first keeps each
                // column from appearing twice.
                items.Clear();

                // Sort by visible position
                foreach (Xceed.Wpf.DataGrid.ColumnBase column in mainWindow.EventLogColumns)
                {
                    // Grid columns with no matching chooser item are left out of the list.
                    if (gridColumns.ContainsKey(column.FieldName))
                        mainWindowColumns.Add(column.VisiblePosition, column);
                }

                // Add to Listbox
                foreach (Xceed.Wpf.DataGrid.ColumnBase column in mainWindowColumns.Values)
                {
                    InboxDisplaySettings.ColumnListBoxItem listBoxItem = gridColumns[column.FieldName];

                    // Checkbox state is taken from the grid, so visibility changes that
                    // UpdateSettings has not applied are discarded on reload.
                    listBoxItem.ColumnVisible = column.Visible;
                    listBoxItem.Style = this.FindResource("ListBoxItemSettings1") as Style; 

                    items.Add(listBoxItem);
                }
            }
        }

        /// <summary>
        /// NewValue is boxed, so Equals(true) compares by value; each time the control is shown,
        /// the list reflects the grid again.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reload columns when user control becomes visible
            if (e.NewValue.Equals(true))
            {
                LoadColumnsFromEventLog();
            }
        }

        /// <summary>
        /// Removing the item and reinserting it one slot higher swaps it with its neighbour; for
        /// example, index 2 moves to 1.
        /// </summary>
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = LstBxColumns.SelectedIndex;

            // Can only move item up if selected index is not at the top
            ItemCollection items = LstBxColumns.Items;

            if (selectedIndex > 0)
            {
                object listBoxItem = items[selectedIndex];
                items.RemoveAt(selectedIndex);
                items.Insert(selectedIndex - 1, listBoxItem);

                // Re-selecting the moved item lets repeated clicks keep moving the same column.
                LstBxColumns.SelectedItem = listBoxItem;
                LstBxColumns.ScrollIntoView(listBoxItem);

                SettingsModified(null, null);
            }
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = LstBxColumns.SelectedIndex;

            // Can only move item down if there are items below it
            ItemCollection items = LstBxColumns.Items;

            // An index of -1 means nothing is selected, and the last item cannot go lower; with 5
            // items, index 4 is rejected.
            if (selectedIndex > -1 && selectedIndex < items.Count - 1)
            {
                object listBoxItem = items[selectedIndex];
                items.RemoveAt(selectedIndex);
                items.Insert(selectedIndex + 1, listBoxItem);
                
                LstBxColumns.SelectedItem = listBoxItem;
                LstBxColumns.ScrollIntoView(listBoxItem);

                SettingsModified(null, null);
            }
        }

        #region Column Chooser: Order

        /// <summary>
        /// Hover shows help text without making it the default; the GotFocus variants pass true so
        /// keyboard focus sets it as the default text.
        /// </summary>
        private void BtnMoveUp_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveUp", "Help"), false);
        }

        private void BtnMoveUp_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveUp", "Help"), true);
        }

        private void BtnMoveDown_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveDown", "Help"), false);
        }

        private void BtnMoveDown_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveDown", "Help"), true);
        }

        #endregion



        /// <summary>
        /// The always-show checkbox only has a hover handler in this class; its help text comes
        /// from the EventLogDisplay section.
        /// </summary>
        private void ChkBxAlwaysShow_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AlwaysShow", "Help"), false);
        }

        /// <summary>
        /// Refreshes the shortcuts button state on the display settings page once loaded, only when
        /// the main window exists.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            if (App.MWPMainWindow != null)
            {
                App.MWPSettings.MWPDisplaySettings.UpdateShortcutsButtonState();
            }
        }
        /// <summary>
        /// Applies a uniform scale as a LayoutTransform, so layout is measured at the scaled size.
        /// Each call replaces the previous transform rather than adding to it.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform myScaleTransform = new ScaleTransform();
            myScaleTransform.ScaleX = scale;
            myScaleTransform.ScaleY = scale;

            TransformGroup buttonTransformGroup = new TransformGroup();
            buttonTransformGroup.Children.Add(myScaleTransform);

            LayoutRoot.LayoutTransform = buttonTransformGroup;
        }
        /// <summary>
        /// Depth-first and recursive, appending every descendant but not the root itself to
        /// visualList. Any exception is swallowed, leaving the list with whatever was collected
        /// before it.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    EnumVisual(childVisual);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears both lists, flattens the visual tree, then picks a text per visual by its control
        /// type. Because the type checks are sequential, a later match overwrites searchAdd from an
        /// earlier one before the final add.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);

            String searchAdd = "";

            try
            {
                foreach (Visual v in visualList)
                {
                    if (v is System.Windows.Controls.Label)
                    {
                        // Content.ToString() throws on null Content; the outer catch then ends the
                        // whole loop and keeps the suggestions gathered so far.
                        searchAdd = ((System.Windows.Controls.Label)v).Content.ToString();
                    }
                    if (v is System.Windows.Controls.CheckBox)
                    {
                        searchAdd = ((System.Windows.Controls.CheckBox)v).Content.ToString();
                    }
                    if (v is System.Windows.Controls.GroupBox)
                    {
                        searchAdd = ((System.Windows.Controls.GroupBox)v).Header.ToString();
                    }
                    if (v is System.Windows.Controls.TextBlock)
                    {
                        searchAdd = ((System.Windows.Controls.TextBlock)v).Text.ToString();
                    }
                    if (v is System.Windows.Controls.RadioButton)
                    {
                        searchAdd = ((System.Windows.Controls.RadioButton)v).Content.ToString();
                    }
                    if (v is System.Windows.Controls.Button)
                    {
                        searchAdd = ((System.Windows.Controls.Button)v).Content.ToString();
                    }
                    if (v is System.Windows.Controls.TextBox)
                    {
                        searchAdd = ((System.Windows.Controls.TextBox)v).Text.ToString();
                    }
                    if (v is System.Windows.Controls.ComboBox)
                    {
                        // Each ComboBoxItem's content or string item is added directly inside this
                        // loop.
                        if (((System.Windows.Controls.ComboBox)v).Items.Count > 0)
                        {
                            for (int i = 0; i < ((System.Windows.Controls.ComboBox)v).Items.Count; i++)
                            {
                                if (((System.Windows.Controls.ComboBox)v).Items[i] is System.Windows.Controls.ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)((System.Windows.Controls.ComboBox)v).Items[i];
                                    if (item != null)
                                    {
                                        searchAdd = item.Content.ToString();
                                    }
                                }
                                else if (((System.Windows.Controls.ComboBox)v).Items[i] is String)
                                {
                                    searchAdd = ((System.Windows.Controls.ComboBox)v).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(searchAdd))
                                {
                                    SearchSuggestions.Add(searchAdd);
                                }
                            }
                        }
                        // searchAdd is cleared so that the final check below does not add the last
                        // combo entry a second time.
                        searchAdd = "";
                    }
                    if (v is System.Windows.Controls.ListBox)
                    {
                        if (((System.Windows.Controls.ListBox)v).Items.Count > 0)
                        {
                            for (int i = 0; i < ((System.Windows.Controls.ListBox)v).Items.Count; i++)
                            {
                                // ListBoxItem entries contribute their content, and plain strings
                                // their own text; other item types leave searchAdd unchanged.
                                if (((System.Windows.Controls.ListBox)v).Items[i] is System.Windows.Controls.ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)((System.Windows.Controls.ListBox)v).Items[i];
                                    if (item != null)
                                    {
                                        searchAdd = item.Content.ToString();
                                    }
                                }
                                else if (((System.Windows.Controls.ListBox)v).Items[i] is String)
                                {
                                    searchAdd = ((System.Windows.Controls.ListBox)v).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(searchAdd))
                                {
                                    SearchSuggestions.Add(searchAdd);
                                }
                            }
                            // Cleared only when the list box has items, so an empty list box
                            // leaves searchAdd as it was.
                            searchAdd = "";
                        }
                    }
                    // Empty or null text is never added as a suggestion.
                    if (!String.IsNullOrEmpty(searchAdd))
                    {
                        SearchSuggestions.Add(searchAdd);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
