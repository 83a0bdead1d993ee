/*
 * Keeps the program's ordered list of mail filters, lets the user edit it in a list box, and keeps
 * three places in step with it: the filters XML file, the filter groups XML file, and the mail
 * engine's regex filter set. The list and the group list are static, so the static lookups and
 * every instance of the control share them. LoadSettings has to run first. It reads both files,
 * repairs rules and groups, and then calls SendFiltersToApp, which rebuilds the engine's filter
 * entries and group-rule strings from the enabled filters. Add, update, delete and move all change
 * the shared list, refresh the list box, raise FilterListChanged and then save. Search text is
 * debounced by a thread-pool timer; matching sets each filter's Visible flag and the results are
 * applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MailWasherPro.Data;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Concurrent;
using Xceed.Wpf.DataGrid;
using System.ComponentModel;
using Newtonsoft.Json;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for Filters.xaml
    /// </summary>
    public partial class Filters : UserControl
    {
        #region *** Properties ***

        /// <summary>
        /// Whole-list store. Save rewrites it from scratch each time. When LoadFiltersFromXML
        /// cannot get a document from it, the default filters are created and saved in its place.
        /// </summary>
        private static readonly string FiltersFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Filters.xml";
        /// <summary>
        /// Group store. If it is missing at load, one top-level group is built for each filter and
        /// written here. Save rewrites it from every filter's Groups whenever at least one filter
        /// exists.
        /// </summary>
        private static readonly string FilterGroupsFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "FilterGroups.xml";

        /// <summary>
        /// Root path for every language lookup in this control. The delete confirmation prompt adds
        /// "/Feedback/MessagePrompts/RemoveConfirmation" to it.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/Filters";

        /// <summary>
        /// List order is filter priority. It is also the order the engine receives and the order
        /// GetFilterIndex reports. The list box uses this very list as its ItemsSource, and a List
        /// gives no change notice, so every change must be followed by
        /// LstBxFilterItems.Items.Refresh().
        /// </summary>
        private static List<Filter> filters = new List<Filter>();       // contains the Filter objects
        /// <summary>
        /// A flat copy of all groups across all filters, and the only list SaveGroups writes. Save
        /// rebuilds it from each filter's Groups before writing, so groups held only here and not
        /// by a filter are lost on the next save.
        /// </summary>
        private static List<FilterGroupItem> filterGroups = new List<FilterGroupItem>();
        /// <summary>
        /// Set by Save, which recounts from zero. LoadFiltersFromXML adds one for each enabled
        /// filter it keeps.
        /// </summary>
        private static int numFiltersEnabled = 0;
        /// <summary>
        /// True when at least one enabled filter has AutoDelete set. It is reset to false at the
        /// start of both Save and LoadFiltersFromXML and then recomputed while filters are walked.
        /// </summary>
        private static bool autoDeleteFilterEnabled = false;
        private bool hasLoaded;
        /// <summary>
        /// Set by enable toggles and by move up/down, which do not save at once. Save clears it,
        /// and UserControl_Unloaded saves and sends when it is still set.
        /// </summary>
        private bool hasChanged;
        /// <summary>
        /// SendFiltersToApp sets this every time it runs. LoadSettings clears it after its own
        /// initial send, so only later changes leave it raised.
        /// </summary>
        private bool needsReEvaluating;
        /// <summary>
        /// Set and cleared by the timer callback. A callback that arrives while a search is still
        /// running does nothing.
        /// </summary>
        private bool searchInProgress = false;
        /// <summary>
        /// Delay in milliseconds between the last keystroke in the search box and the search.
        /// </summary>
        private const int SearchDelay = 300;
        public List<String> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills with every visual under the root.
        /// UpdateSearchSuggestions clears it and reads it.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        /// <summary>
        /// A System.Threading.Timer, so its callback runs on a thread-pool thread and not the UI
        /// thread. ExecuteSearch reaches controls only through the dispatcher for that reason.
        /// </summary>
        private Timer searchDelayTimer;
        /// <summary>
        /// Set during load to the first enabled filter whose rule expressions were rewritten. After
        /// groups are loaded, UpdateFilter is called with it so the rewrite reaches the file and
        /// the engine, and then it is cleared.
        /// </summary>
        private Filter filterToResave = null;

        private Settings settingsWnd;

        public Settings SettingsWnd
        {
            get { return settingsWnd; }
            set { settingsWnd = value; }
        }

        #endregion

        #region *** Class Events/Methods ***
        public delegate void EditFilterEventDelegate(object sender, Filter filter);

        /// <summary>
        /// Raised with help text and a modify type so the hosting layout can update its help panel.
        /// Mouse-enter handlers pass setAsDefault false; focus handlers pass true.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        /// <summary>
        /// Raised after a filter is added, updated, deleted or moved, once the shared list already
        /// holds the new order.
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate FilterListChanged;

        public Filters()
        {
            InitializeComponent();
            NeedsReEvaluating = false;
            // With the high-contrast dark theme, the control's local resources are dropped so the
            // theme's own resources apply.
            if (App.IsHighContrastDark)
                this.Resources.Clear();
            // WPF throws if ItemsSource is set while Items still holds entries, so the items are
            // cleared first.
            this.LstBxFilterItems.Items.Clear();
            this.LstBxFilterItems.ItemsSource = filters;
            // Created with no due time, so it does not fire until TxtBxSearch_TextChanged calls
            // Change on it.
            searchDelayTimer = new Timer(SearchDelayTimerCallback);
        }

        #endregion

        #region *** Public Properties and Methods ***

        /// <summary>
        /// Order matters: load fills the shared list, the send pushes it to the engine, and the
        /// flag is then cleared because SendFiltersToApp has just set it.
        /// </summary>
        public void LoadSettings()
        {
            LoadFiltersFromXML();
            this.SendFiltersToApp();
            needsReEvaluating = false;
        }

        public static int NumFiltersEnabled
        {
            get { return numFiltersEnabled; }
        }

        public static bool AutoDeleteFilterEnabled
        {
            get { return autoDeleteFilterEnabled; }
        }

        public bool NeedsReEvaluating
        {
            get { return needsReEvaluating; }
            set { needsReEvaluating = value; }
        }

        /// <summary>
        /// Returns positions in the full filter list, disabled filters included, for enabled
        /// language filters whose encodings match. Example: [A disabled language, B enabled
        /// language that matches, C enabled language that does not] gives [1].
        /// </summary>
        public static List<int> GetAllMatchingLanguageFilterIndices(string encodingsToMatch)
        {
            List<int> indices = new List<int>();
            int index = 0;

            foreach (Filter f in filters)
            {
                // All three tests must hold. Enabled is checked first, so MatchEncodingTypes is
                // only called for enabled language filters.
                if (f.Enabled && f.IsLanguageFilter && f.MatchEncodingTypes(encodingsToMatch))
                    indices.Add(index);
                index++;
            }

            return indices;
        }

        /// <summary>
        /// Case-insensitive, first match wins. Returns -1 when no name matches. Underscores are
        /// compared as they are, unlike in GetFilter(string, out int).
        /// </summary>
        public static int GetFilterIndex(string name)
        {
            int index = 0;

            foreach (Filter f in filters)
            {
                if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return index;
                index++;
            }

            return -1;
        }

        public static List<Filter> FilterList
        {
            get { return filters; }
        }

        /// <summary>
        /// Out-of-range indices, negative or past the end, give null instead of throwing.
        /// </summary>
        public static Filter GetFilter(int index)
        {
            if (index < 0 || index >= filters.Count)
                return null;

            return filters[index];
        }

        /// <summary>
        /// Compares names with underscores turned into spaces on both sides and case ignored, so
        /// "Not_To_Me" finds a filter named "not to me". The out index is the position of the
        /// match. When nothing matches it ends at filters.Count, or stays 0 for a null or empty
        /// name, and null is returned.
        /// </summary>
        public static Filter GetFilter(string name, out int index)
        {
            index = 0;
            if (!string.IsNullOrEmpty(name))
            {
                name = name.Replace('_', ' ');
                foreach (Filter f in filters)
                {
                    if (f.Name.Replace('_', ' ').Equals(name, StringComparison.OrdinalIgnoreCase))
                        return f;
                    index++;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up by Base64Name with case ignored. The index has the same meaning as in
        /// GetFilter: the match position, else filters.Count, or 0 for empty input.
        /// </summary>
        public static Filter GetFilterByBase64Name(string base64Name, out int index)
        {
            index = 0;
            if (!string.IsNullOrEmpty(base64Name))
            {
                foreach (Filter f in filters)
                {
                    if (f.Base64Name.Equals(base64Name, StringComparison.OrdinalIgnoreCase))
                        return f;
                    index++;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses HasLanguageRule and ignores Enabled, so disabled filters are included.
        /// GetAllMatchingLanguageFilterIndices instead uses IsLanguageFilter and only enabled
        /// filters.
        /// </summary>
        public static List<Filter> GetLanguageFilters()
        {
            List<Filter> languageFilters = new List<Filter>();

            foreach (Filter f in filters)
            {
                if (f.HasLanguageRule)
                    languageFilters.Add(f);
            }

            return languageFilters;
        }

        /// <summary>
        /// Runs the engine's regex filter test for one message and reads the XML result. Only the
        /// summary entries whose NAME ends with "final" are looked at, and a non-zero OUTPUT_SIZE
        /// marks a match. The first such entry in document order wins; null is returned when none
        /// matched. LoadXml throws if the engine returns text that is not XML.
        /// </summary>
        public static string FindMatchedFilterName(string account, string msgID)
        {
            XmlDocument testXMLDoc = new XmlDocument();
            testXMLDoc.LoadXml(App.MailAPI.FilterTest(account, EmailDataSet.GetAccountName(account), msgID, MWP_API.eFilterTest.RegEx));
            XmlNode sizeNode;
            string name;

            foreach (XmlNode filterNode in testXMLDoc.SelectNodes("FILTERTEST/REGEX/FILTERS/FILTER"))
            {
                name = filterNode.SelectSingleNode("NAME").InnerText;
                // Summary entries are the "<Base64Name>_final" entries made by
                // CreateNormalAPIFilter. The per-rule entries end in a number and are skipped
                // here.
                if (name.EndsWith("final"))
                {
                    sizeNode = filterNode.SelectSingleNode("OUTPUT_SIZE");
                    if (sizeNode != null && !string.Equals(sizeNode.InnerText, "0"))
                    {
                        // Strips the suffix: "Xyz_final" becomes "Xyz final" and then "Xyz". What
                        // comes back is the name prefix sent to the engine, the filter's
                        // Base64Name, not its display name.
                        name = name.Replace('_', ' ');
                        name = name.Substring(0, name.LastIndexOf(' '));
                        return name;
                    }
                }
            }
            return null;
        }

        public void BindToLanguageFile()
        {
            // binds to the language XML file

            string titleText = "";
            string languageSection = Filters.LanguageXMLSection;

            // The title is upper-cased only when found, because ToUpper on a null lookup result
            // would throw.
            titleText = App.FindLanguageString(languageSection, "@Text");
            if (!string.IsNullOrEmpty(titleText))
                titleText = titleText.ToUpper();

            this.txtblkTitle.Text = titleText;
            this.BtnAddFilter.Content = App.FindLanguageStringUppercase(languageSection, "AddFilterButton", "@Text");
            this.BtnImportFilters.Content = App.FindLanguageStringUppercase(languageSection, "ImportFiltersButton", "@Text");
            this.BtnExportFilters.Content = App.FindLanguageStringUppercase(languageSection, "ExportFiltersButton", "@Text");
            this.TxtBlkTemplateHeader.Text = App.FindLanguageString(languageSection, "AddTemplateDropDown", "@Text");
            this.TxtBlkFilterPriority.Text = App.FindLanguageString(languageSection, "FilterPriority", "@Text");
            TxtBlkSearchOverlay.Text = App.FindLanguageString(Filters.LanguageXMLSection, "Search", "@Text");
        }

        /// <summary>
        /// Opens the filter settings panel of the spam tools page on the given filter. A null
        /// filter, or no settings window, does nothing.
        /// </summary>
        public void EditFilter(Filter filter)
        {
            if (filter != null)
            {
                // The selection is set only when it differs, so an unchanged selection does not
                // raise another selection change.
                if (LstBxFilterItems.SelectedItem != filter)
                    LstBxFilterItems.SelectedItem = filter;
                if (App.MWPSettings != null)
                {
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.BindToLanguageFile();
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.UpdateScale();
                    App.MWPSettings.MWPSpamTools.FilterSettingsVisible = true;
                    App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Collapsed;
                    App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Collapsed;
                    App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Collapsed;
                    // The panel is cleared, including its test tab, before LoadFilter, so nothing
                    // from a previously edited filter stays in its fields.
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.ClearAll();
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.ClearTestTab();
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.LoadFilter(filter);

                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.txtblcTitle2.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/EditFilter", "@Text");
                    App.MWPSettings.MWPSpamTools.MWPFilterSettings.txtblcTitle1.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterList", "@Text");
                    App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                }
            }
        }

        /// <summary>
        /// Adds a filter from the settings panel. It is forced enabled and inserted just below the
        /// current selection. The files are written and the engine updated through Save(true), then
        /// the left panel and the engine's statistics list are told of the new name. When the
        /// settings window is visible, the inbox tab handler is run again.
        /// </summary>
        public void AddFilter(Filter filter) // add to filters collection
        {
            if (filter != null)
            {
                filter.Enabled = true;
                int insertIndex = GetInsertIndex();
                filters.Insert(insertIndex, filter);

                LstBxFilterItems.Items.Refresh();
                LstBxFilterItems.SelectedItem = filter;
                LstBxFilterItems.ScrollIntoView(filter);
                if (FilterListChanged != null)
                    FilterListChanged(this);

                // Passing true makes Save call SendFiltersToApp, so the new filter is live in the
                // engine before this method returns.
                Save(true); // use send filters to box

                if (App.MWPMainWindow != null)
                    App.MWPMainWindow.AddLeftPanelFilter(filter.Name, filter.Colour);

                App.MailAPI.FSAdd(filter.Name);
                if (App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null && (App.MWPMainWindow.SettingsWnd.Visibility == System.Windows.Visibility.Visible))
                    App.MWPMainWindow.TabItmInbox_Selected(null, null);
            }
        }

        /// <summary>
        /// Example: with 5 filters and index 2 selected, the new filter goes to 3. With no
        /// selection (SelectedIndex -1) it goes to 5, the end of the list.
        /// </summary>
        private int GetInsertIndex()
        {
            // where must the new filter be inserted in the filter list 

            int insertIndex = filters.Count();
            int selectedIndex = this.LstBxFilterItems.SelectedIndex;
            if (selectedIndex >= 0)
            {
                insertIndex = selectedIndex + 1;
            }

            return insertIndex;
        }

        /// <summary>
        /// Replaces filter with newFilter in place, keeping its priority position. Position is
        /// found with IndexOf on the shared list. When it is not found, an error is logged and
        /// shown and nothing changes.
        /// </summary>
        public void UpdateFilter(Filter filter, Filter newFilter)
        {
            int index = filters.IndexOf(filter);
            if (index == -1)
            {
                App.LogError("An error has occurred while updating a filter");
                App.LogError("filters count = " + filter.Count);
                System.Windows.MessageBox.Show("An error has occurred updating a filter");
                return;
            }

            // Looked up by the old name. If the left panel already lists the filter it is renamed
            // in place; otherwise newFilter is added to it.
            int leftPanelIndex = -1;
            if (App.MWPMainWindow != null)
                leftPanelIndex = App.MWPMainWindow.GetLeftPanelFilterIndex(filters[index].Name);

            if (leftPanelIndex != -1)
            {
                if (App.MWPMainWindow != null)
                    App.MWPMainWindow.UpdateLeftPanelFilterName(filter, newFilter);
            }
            else if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.AddLeftPanelFilter(newFilter.Name, newFilter.Colour);
            }

            // The engine's statistics store and the main window's list are keyed by name, so both
            // are renamed from the old name to the new one.
            App.MailAPI.FSEdit(filter.Name, newFilter.Name);
            if (App.MWPMainWindow != null)
                App.MWPMainWindow.FSList.UpdateName(filter.Name, newFilter.Name);

            // keep the groups pointing at the renamed filter
            if (filter.Name != newFilter.Name && newFilter.Groups != null)
            {
                // Each group records its filter by name. Without this loop, LoadFiltersFromXML
                // would not pair these groups with the renamed filter next time and would build
                // fresh default groups instead.
                foreach (FilterGroupItem group in newFilter.Groups)
                    group.FilterName = newFilter.Name;
            }

            filters[index] = newFilter;
            // Saves without sending, then sends only when the filter was or now is enabled. A
            // disabled filter that stays disabled does not change what the engine holds.
            Save(false);
            if (filter.Enabled || newFilter.Enabled)
                SendFiltersToApp();

            // With a search active, the replacement's Visible flag is set from the current text,
            // so an edit that removes the match hides the filter at once.
            string searchText = GetSearchText();
            if (!string.IsNullOrEmpty(searchText))
                newFilter.Visible = SearchFilter(newFilter, searchText);

            // The selection is cleared before the refresh and set again afterwards, so selecting
            // newFilter raises a fresh selection change.
            LstBxFilterItems.SelectedItem = null;
            LstBxFilterItems.Items.Refresh();
            LstBxFilterItems.SelectedItem = newFilter;
            if (FilterListChanged != null)
                FilterListChanged(this);
            if (App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null && (App.MWPMainWindow.SettingsWnd.Visibility == System.Windows.Visibility.Visible))
                App.MWPMainWindow.TabItmInbox_Selected(null, null);
        }

        /// <summary>
        /// Case-insensitive check that no existing filter already uses the name. Underscores are
        /// compared as they are here, so "a_b" and "a b" count as different names.
        /// </summary>
        public bool CanAddFilterName(string name)
        {
            bool returnVal = true;

            foreach (Filter f in filters)
            {
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    returnVal = false;
                    break;
                }
            }

            return returnVal;
        }

        #endregion

        #region *** TopPanel Event Methods ***


        /// <summary>
        /// Any template chosen in the drop-down is cleared at once so the same entry can be picked
        /// again. Clearing raises this handler a second time with a null SelectedItem, which ends
        /// the cycle. The event is marked handled so it does not bubble further.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.CmbBxAddFilter.SelectedItem != null) // templates stored in Attributes for each ComboBoxItem
            {
                this.CmbBxAddFilter.SelectedItem = null;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Keeps the template drop-down 20 device-independent units wider than the Add button,
        /// whatever width the button takes for its translated text.
        /// </summary>
        private void BtnAddFilter_SizeChanged(Object sender, SizeChangedEventArgs e)
        {
            CmbBxAddFilter.Width = BtnAddFilter.ActualWidth + 20;
        }

        /// <summary>
        /// Does nothing when no one has subscribed to UpdateHelpInfo.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        private void BtnAddFilter_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "AddFilterButton", "Help"), false);
        }

        private void BtnAddFilter_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "AddFilterButton", "Help"), true);
        }

        private void CmbBxAddFilter_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "AddTemplateDropDown", "Help"), false);
        }

        private void BtnMoveUp_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "FilterPriority/MoveUp", "Help"), false);
        }

        private void BtnMoveUp_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "FilterPriority/MoveUp", "Help"), true);
        }

        private void BtnMoveDown_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "FilterPriority/MoveDown", "Help"), false);
        }

        private void BtnMoveDown_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "FilterPriority/MoveDown", "Help"), true);
        }

        /// <summary>
        /// Opens the settings panel empty for a new filter. It is the same sequence as EditFilter,
        /// but LoadFilter is not called and the Add title is used.
        /// </summary>
        private void BtnAddFilter_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.BindToLanguageFile();
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.UpdateScale();
                App.MWPSettings.MWPSpamTools.FilterSettingsVisible = true;
                App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.ClearAll();
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.ClearTestTab();

                App.MWPSettings.MWPSpamTools.MWPFilterSettings.txtblcTitle2.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/AddFilter", "@Text");
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.txtblcTitle1.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterList", "@Text");
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
            }
        }

        #endregion

        #region *** ListBox Event Methods ***

        private void FilterItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only on the second and later clicks of a double-click, then opens the selected
            // filter in the editor.
            if (e.ClickCount > 1)
            {
                FilterItem_EditClicked(sender, e);
            }
        }

        /// <summary>
        /// The enabled flag has already been changed through the item's binding, so only the
        /// follow-up is done here. While the settings window is visible the engine is updated at
        /// once and the tab-switch timer restarted. Otherwise the change waits for Save on unload,
        /// which hasChanged now triggers.
        /// </summary>
        private void FilterItem_FilterEnabledChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            hasChanged = true;
            if (App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null && (App.MWPMainWindow.SettingsWnd.Visibility == System.Windows.Visibility.Visible))
            {
                SendFiltersToApp();
                App.MWPMainWindow.RestartTabSwitchTimer();
            }
        }

        /// <summary>
        /// Deletes the selected filter after the user confirms with the language file's prompt. A
        /// cancel, or no selection, leaves everything as it was.
        /// </summary>
        private void FilterItem_DeleteClicked(object sender, RoutedEventArgs e)
        {

            Filter filter = null;

            filter = LstBxFilterItems.SelectedItem as Filter;


            if (filter != null)
            {
                string xmlSection = LanguageXMLSection + "/Feedback/MessagePrompts/RemoveConfirmation";
                MessagePrompt mp = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(xmlSection, "Message"), null,
                    App.FindLanguageString(xmlSection, "@OKText"), App.FindLanguageString(xmlSection, "@CancelText"), null, MessagePrompt.MessagePromptIcon.Warning);
                if (mp.ShowDialog() == true)
                {
                    // The index is taken before removal, so the filter below the deleted one moves
                    // into that index and can be selected in its place.
                    int nextSelIndex = filters.IndexOf(filter);

                    // The engine's statistics entry is removed by name before the filter leaves
                    // the list.
                    App.MailAPI.FSDelete(filter.Name);
                    filters.Remove(filter);


                    LstBxFilterItems.Items.Refresh();
                    if (FilterListChanged != null)
                        FilterListChanged(this);
                    if (App.MWPMainWindow != null)
                        App.MWPMainWindow.RemoveLeftPanelFilter(filter.Name);

                    // Example: with 4 filters, deleting index 3 leaves 3, and 3 < 3 fails, so
                    // index 2 is selected. Deleting index 1 selects the new index 1. Deleting the
                    // only filter selects -1, which clears the selection.
                    if (nextSelIndex < filters.Count)
                        LstBxFilterItems.SelectedIndex = nextSelIndex;
                    else
                        LstBxFilterItems.SelectedIndex = nextSelIndex - 1;


                    // The deleted filter is gone from filters, so its groups are also gone from
                    // the rebuilt group file, and SendFiltersToApp drops it from the engine.
                    Save(true);
                    if (App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null && (App.MWPMainWindow.SettingsWnd.Visibility == System.Windows.Visibility.Visible))
                        App.MWPMainWindow.TabItmInbox_Selected(null, null);
                }
            }
        }

        private void FilterItem_EditClicked(object sender, RoutedEventArgs e)
        {

            Filter filter = null;

            filter = LstBxFilterItems.SelectedItem as Filter;

            EditFilter(filter);
        }

        /// <summary>
        /// Swaps the selected filter with the one above it to raise its priority. The first filter
        /// does not move. Nothing is saved here; hasChanged makes the unload save the new order.
        /// </summary>
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            Filter filter = LstBxFilterItems.SelectedItem as Filter;

            if (filter != null)
            {
                int currentIndex = filters.IndexOf(filter);
                if (currentIndex > 0)
                {
                    filters[currentIndex] = filters[currentIndex - 1];
                    filters[currentIndex - 1] = filter;
                    LstBxFilterItems.Items.Refresh();
                    if (FilterListChanged != null)
                        FilterListChanged(this);
                    LstBxFilterItems.SelectedItem = filter;
                    LstBxFilterItems.ScrollIntoView(filter);
                    hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Swaps the selected filter with the one below it. The last filter does not move, and
        /// saving is left to unload just as in move up.
        /// </summary>
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            Filter filter = LstBxFilterItems.SelectedItem as Filter;

            if (filter != null)
            {
                int currentIndex = filters.IndexOf(filter);
                if (currentIndex < filters.Count - 1)
                {
                    filters[currentIndex] = filters[currentIndex + 1];
                    filters[currentIndex + 1] = filter;
                    LstBxFilterItems.Items.Refresh();
                    if (FilterListChanged != null)
                        FilterListChanged(this);
                    LstBxFilterItems.SelectedItem = filter;
                    LstBxFilterItems.ScrollIntoView(filter);
                    hasChanged = true;
                }
            }
        }

        #endregion

        #region *** Methods ***

        /// <summary>
        /// Builds the engine's regex entries for one filter. Language filters give an empty list
        /// and reach the engine only through group rules and the language-index lookups.
        /// </summary>
        private List<MWP_API.RegExFilter> CreateAPIFiltersFromFilter(Filter filter)
        {
            List<MWP_API.RegExFilter> apiFilters = new List<MWP_API.RegExFilter>();

            // process language filters separately
            if (filter.IsLanguageFilter)
                return apiFilters;

            CreateNormalAPIFilter(filter, apiFilters);
            return apiFilters;
        }

        /// <summary>
        /// Builds regex entries for a match-any filter and does nothing when MatchAll is set. All
        /// Contains rules on the same field are merged into one alternation. Example: subject
        /// Contains "x" and subject Contains "y" become one subject entry with "(x)|(y)". Entries
        /// that cannot be merged are numbered first, in rule order. The merged ones follow in
        /// dictionary order, and a final OR entry names every child.
        /// </summary>
        private void CreateOptimisedAPIFilter(Filter filter, List<MWP_API.RegExFilter> apiFilters)
        {
            if (!filter.MatchAll)
            {
                List<string> ruleNames = new List<string>();
                int ruleCount = 1;
                MWP_API.RegExFilter apiFilter;
                string filterName = filter.Base64Name;
                Dictionary<string, string> optimisedExpressionDict = new Dictionary<string, string>();
                foreach (FilterRule rule in filter.Rules)
                {
                    if (rule.RuleType != FilterRule.RuleTypes.Language)
                    {
                        if (rule.RuleType == FilterRule.RuleTypes.FileType)
                        {
                            // File-type rules become "filetype" entries whatever field they carry,
                            // and their expression is passed unchanged.
                            string name = filterName + "_" + ruleCount++;
                            apiFilter = new MWP_API.RegExFilter(name, "OR", "filetype", rule.Expression, true);
                            apiFilters.Add(apiFilter);
                            ruleNames.Add(name);
                        }
                        else
                        {
                            // NotContain maps to "NOT"; every other operator starts as "OR". The
                            // Size and not-friend/not-blacklisted cases below override this.
                            string ruleOperator = (rule.RuleOperator == FilterRule.RuleOperators.NotContain) ? "NOT" : "OR";
                            string ruleField = null;
                            switch (rule.RuleField)
                            {
                                case FilterRule.RuleFields.Body:
                                    ruleField = "body";
                                    break;
                                case FilterRule.RuleFields.Subject:
                                    ruleField = "subject";
                                    break;
                                case FilterRule.RuleFields.From:
                                    ruleField = "from";
                                    break;
                                case FilterRule.RuleFields.To:
                                    ruleField = "to";
                                    break;
                                case FilterRule.RuleFields.ReplyTo:
                                    ruleField = "reply-to";
                                    break;
                                case FilterRule.RuleFields.Cc:
                                    ruleField = "cc";
                                    break;
                                case FilterRule.RuleFields.Bcc:
                                    ruleField = "bcc";
                                    break;
                                case FilterRule.RuleFields.Received:
                                    ruleField = "received";
                                    break;
                                case FilterRule.RuleFields.EntireMessage:
                                    ruleField = "email";
                                    break;
                                case FilterRule.RuleFields.Header:
                                    ruleField = "header";
                                    break;
                                case FilterRule.RuleFields.ReturnPath:
                                    ruleField = "return-path";
                                    break;
                                case FilterRule.RuleFields.Size:
                                    ruleField = "size";
                                    ruleOperator = "AND";
                                    break;
                                case FilterRule.RuleFields.FriendsList:
                                    ruleField = "friendslist";
                                    break;
                                case FilterRule.RuleFields.NotFriend:
                                    ruleField = "friendslist";
                                    ruleOperator = "NOT";
                                    break;
                                case FilterRule.RuleFields.Blacklist:
                                    ruleField = "blacklist";
                                    break;
                                case FilterRule.RuleFields.NotBlacklisted:
                                    ruleField = "blacklist";
                                    ruleOperator = "NOT";
                                    break;
                                case FilterRule.RuleFields.DeliveredTo:
                                    ruleField = "delivered-to";
                                    break;
                                case FilterRule.RuleFields.Account:
                                    ruleField = "account";
                                    break;
                                case FilterRule.RuleFields.Domain:
                                    ruleField = "domain";
                                    break;
                                case FilterRule.RuleFields.TLD:
                                    ruleField = "tld";
                                    break;

                            }
                            // Fields with no mapping leave ruleField null. Such a rule makes no
                            // entry and uses no number, because the counter only moves when an
                            // entry is added.
                            if (ruleField != null)
                            {
                                string expression = rule.Expression;
                                if ((rule.RuleType == FilterRule.RuleTypes.RegEx) && (expression != null))
                                {
                                    // Trailing pipes are removed, so "a|b|" becomes "a|b". A
                                    // trailing "|" leaves an empty alternative, and that matches
                                    // any text.
                                    expression = expression.TrimEnd(new char[] { '|' });
                                }

                                // if the Rule Type is PlainText or the Rule operator is Is 
                                // then we need to set up the expression to not do a RegEx search
                                if ((rule.RuleType == FilterRule.RuleTypes.PlainText) || (rule.RuleOperator == FilterRule.RuleOperators.Is))
                                {
                                    // Plain text, and any "Is" rule, is escaped so it matches
                                    // literally: "a.b" becomes "a\.b", and with Is it becomes
                                    // "^a\.b$", the whole field only.
                                    expression = Regex.Escape(expression);
                                    if (rule.RuleOperator == FilterRule.RuleOperators.Is)
                                    {
                                        expression = "^" + expression + "$";
                                    }
                                }

                                // Only Contains rules that are not spam-tool matches can be
                                // merged. Each one joins its field's alternation wrapped in its
                                // own parentheses, so alternatives inside a rule stay grouped.
                                if ((rule.RuleOperator == FilterRule.RuleOperators.Contains) && (rule.RuleType != FilterRule.RuleTypes.SpamToolMatch))
                                {
                                    // optimisation available, hold off until we have the lot
                                    if (optimisedExpressionDict.ContainsKey(ruleField))
                                        optimisedExpressionDict[ruleField] += "|(" + expression + ")";
                                    else
                                        optimisedExpressionDict.Add(ruleField, "(" + expression + ")");


                                }
                                else
                                {
                                    // no optimistation available
                                    if (ruleField.Equals("size"))
                                    {
                                        // Size rules carry unit and direction in the expression:
                                        // "5" Over in megabytes becomes "5_OVER_MB", and any
                                        // operator other than Over gives an UNDER suffix.
                                        if (rule.RuleOperator == FilterRule.RuleOperators.Over)
                                        {
                                            if (rule.RuleType == FilterRule.RuleTypes.Megabytes)
                                                expression = expression + "_OVER_MB";
                                            else
                                                expression = expression + "_OVER_KB";
                                        }
                                        else
                                        {
                                            if (rule.RuleType == FilterRule.RuleTypes.Megabytes)
                                                expression = expression + "_UNDER_MB";
                                            else
                                                expression = expression + "_UNDER_KB";
                                        }
                                    }
                                    string urName = filterName + "_" + ruleCount++;
                                    apiFilter = new MWP_API.RegExFilter(urName, ruleOperator, ruleField, expression, true);
                                    apiFilters.Add(apiFilter);
                                    ruleNames.Add(urName);
                                }
                            }
                        }
                    }
                }

                // handle optimised filters
                foreach (KeyValuePair<string, string> entry in optimisedExpressionDict)
                {
                    string urName = filterName + "_" + ruleCount++;
                    apiFilter = new MWP_API.RegExFilter(urName, "OR", entry.Key, entry.Value, true);
                    apiFilters.Add(apiFilter);
                    ruleNames.Add(urName);
                }


                // The final entry's field holds the comma-joined child names, such as
                // "N_1,N_2,N_3", and its expression is empty. It is the entry
                // FindMatchedFilterName reads back by its "_final" suffix.
                if (ruleNames.Count > 0)
                {
                    string names = ruleNames[0];
                    for (int i = 1; i < ruleNames.Count; i++)
                        names = names + "," + ruleNames[i];

                    apiFilter = new MWP_API.RegExFilter(filterName + "_final", "OR", names, "", true);
                    apiFilters.Add(apiFilter);
                }
            }
        }

        /// <summary>
        /// Builds one regex entry per non-language rule, named "&lt;Base64Name&gt;_&lt;n&gt;", then
        /// a final entry joining them with AND for match-all filters and OR otherwise. Rule entries
        /// are created disabled when MatchAll is set; the final entry is always created enabled.
        /// </summary>
        private void CreateNormalAPIFilter(Filter filter, List<MWP_API.RegExFilter> apiFilters)
        {
            List<String> ruleNames = new List<string>();
            int ruleCount = 1;
            MWP_API.RegExFilter apiFilter;
            string filterName = filter.Base64Name;
            bool enabled = !filter.MatchAll;

            foreach (FilterRule rule in filter.Rules)
            {
                if (rule.RuleType != FilterRule.RuleTypes.Language)
                {
                    // The number is taken before the rule is checked, so an unmapped rule still
                    // uses up its number. Example: with rules [subject, unmapped, body] the
                    // entries are _1 and _3, and the final entry lists "_1,_3".
                    string name = filterName + "_" + ruleCount++;
                    apiFilter = null;
                    // NotContain becomes "NOT" and everything else starts as "OR". Size then
                    // switches to "AND", and the not-friend and not-blacklisted fields to "NOT".
                    string ruleOperator = (rule.RuleOperator == FilterRule.RuleOperators.NotContain) ? "NOT" : "OR";
                    string ruleField = null;
                    switch (rule.RuleField)
                    {
                        case FilterRule.RuleFields.Body:
                            ruleField = "body";
                            break;
                        case FilterRule.RuleFields.Subject:
                            ruleField = "subject";
                            break;
                        case FilterRule.RuleFields.From:
                            ruleField = "from";
                            break;
                        case FilterRule.RuleFields.To:
                            ruleField = "to";
                            break;
                        case FilterRule.RuleFields.ReplyTo:
                            ruleField = "reply-to";
                            break;
                        case FilterRule.RuleFields.Cc:
                            ruleField = "cc";
                            break;
                        case FilterRule.RuleFields.Bcc:
                            ruleField = "bcc";
                            break;
                        case FilterRule.RuleFields.Received:
                            ruleField = "received";
                            break;
                        case FilterRule.RuleFields.EntireMessage:
                            ruleField = "email";
                            break;
                        case FilterRule.RuleFields.Header:
                            ruleField = "header";
                            break;
                        case FilterRule.RuleFields.ReturnPath:
                            ruleField = "return-path";
                            break;
                        case FilterRule.RuleFields.FriendsList:
                            ruleField = "friendslist";
                            break;
                        case FilterRule.RuleFields.NotFriend:
                            ruleField = "friendslist";
                            ruleOperator = "NOT";
                            break;
                        case FilterRule.RuleFields.Blacklist:
                            ruleField = "blacklist";
                            break;
                        case FilterRule.RuleFields.NotBlacklisted:
                            ruleField = "blacklist";
                            ruleOperator = "NOT";
                            break;
                        case FilterRule.RuleFields.DeliveredTo:
                            ruleField = "delivered-to";
                            break;
                        case FilterRule.RuleFields.Domain:
                            ruleField = "domain";
                            break;
                        case FilterRule.RuleFields.Account:
                            ruleField = "account";
                            break;
                        case FilterRule.RuleFields.TLD:
                            ruleField = "tld";
                            break;
                        case FilterRule.RuleFields.Size:
                            ruleField = "size";
                            ruleOperator = "AND";
                            break;
                    }
                    // A file-type rule is the engine's filetype entry, whatever its field.
                    if (rule.RuleType == FilterRule.RuleTypes.FileType)
                        ruleField = "filetype";
                    // Rule types not named in the switch below, such as file-type and spam-tool
                    // rules, pass their expression through unchanged.
                    if (ruleField != null)
                    {
                        string expression = rule.Expression;
                        switch (rule.RuleType)
                        {
                            case FilterRule.RuleTypes.Kilobytes:
                            case FilterRule.RuleTypes.Megabytes:
                                // Size rules carry their unit and direction in the expression:
                                // "100" Over in kilobytes is sent as "100_OVER_KB".
                                expression += (rule.RuleOperator == FilterRule.RuleOperators.Over ? "_OVER_" : "_UNDER_")
                                    + (rule.RuleType == FilterRule.RuleTypes.Megabytes ? "MB" : "KB");
                                break;
                            // Plain text is escaped so regex characters match literally. With Is
                            // it is also anchored: "a+b" becomes "^a\+b$".
                            case FilterRule.RuleTypes.PlainText:
                                expression = Regex.Escape(expression);
                                if (rule.RuleOperator == FilterRule.RuleOperators.Is)
                                {
                                    expression = "^" + expression + "$";
                                }
                                break;
                            // An Is regex rule is escaped and anchored, so its pattern is compared
                            // as literal text against the whole field. Other regex rules only lose
                            // trailing pipes, as a trailing empty alternative would match any
                            // text.
                            case FilterRule.RuleTypes.RegEx:
                                if (expression != null)
                                {
                                    if (rule.RuleOperator == FilterRule.RuleOperators.Is)
                                    {
                                        expression = Regex.Escape(expression);
                                        expression = "^" + expression + "$";
                                    }
                                    else
                                    {
                                        expression = expression.TrimEnd(new char[] { '|' });
                                    }
                                }
                                break;
                        }
                        apiFilter = new MWP_API.RegExFilter(name, ruleOperator, ruleField, expression, enabled);
                    }
                    if (apiFilter != null)
                    {
                        apiFilters.Add(apiFilter);
                        ruleNames.Add(name);
                    }
                }
            }

            // A filter with only language rules, or no rules, sends no final entry at all.
            if (ruleNames.Count == 0)
                return;

            // Builds "N_1,N_2,N_3" from the child names: the first name, then a comma before each
            // later one.
            string childNames = ruleNames[0];
            StringBuilder buf = new StringBuilder();
            for (int i = 1; i < ruleNames.Count; i++)
            {
                buf.Append("," + ruleNames[i]);
            }
            childNames += buf.ToString();

            apiFilter = new MWP_API.RegExFilter(filterName + "_final", ((filter.MatchAll) ? "AND" : "OR"), childNames, "", true);
            apiFilters.Add(apiFilter);
        }

        /// <summary>
        /// Flattens the filter's group tree into the text lines the engine reads for group logic,
        /// one line per rule reference. Example: one top-level Or group with rules 0 and 1 gives
        /// "B|0|0|Or|0|Or\nB|0|0|Or|1|Or\n", where B is the Base64Name. Any exception is logged and
        /// the lines built so far are returned.
        /// </summary>
        private string CreateFilterGroupRulesFromFilter(Filter filter)
        {
            string ret = "";
            int topLevelCounter = 0;
            int ruleSubGroupCount = 0;

            try
            {
                foreach (FilterGroupItem groupItem in filter.Groups)
                {
                    if (groupItem.Rules.Count > 0)
                    {
                        foreach (FilterGroupRuleItem ruleItem in groupItem.Rules)
                        {
                            // Each line has the form name|group index|subgroup index|group
                            // operator|rule index|rule operator, and ends with a newline.
                            // Top-level rules carry subgroup index 0, and subgroup rules are
                            // numbered from 1.
                            ret += filter.Base64Name + "|" + topLevelCounter.ToString() + "|0|" + groupItem.Operator + "|" + ruleItem.Index.ToString() + "|" + ruleItem.Operator.ToString() + "\n";
                        }
                    }
                    if (groupItem.Groups.Count > 0)
                    {
                        // Subgroup numbering starts again for each top-level group, so the first
                        // subgroup of every group is 1.
                        ruleSubGroupCount = 0;
                        foreach (FilterGroupItem subGroupItem in groupItem.Groups)
                        {
                            ruleSubGroupCount++;
                            if (subGroupItem.Rules.Count > 0)
                            {
                                foreach (FilterGroupRuleItem ruleItem in subGroupItem.Rules)
                                {
                                    ret += filter.Base64Name + "|" + topLevelCounter.ToString() + "|" + ruleSubGroupCount.ToString() + "|" + subGroupItem.Operator + "|" + ruleItem.Index.ToString() + "|" + ruleItem.Operator.ToString() + "\n";
                                }
                            }
                        }
                    }
                    // The counter moves for every top-level group, even one with no rules, so
                    // group indices stay the same as list positions in filter.Groups.
                    topLevelCounter++;
                }
            }catch (Exception ex)
            {
                App.LogInfo(ex.Message);
            }
            return ret;

        }

        /// <summary>
        /// Rebuilds the engine's whole filter set from scratch. Its filters are cleared, regex
        /// entries and group strings for each enabled filter are added in list order, and
        /// SyncAllFilters applies them. A wait cursor shows meanwhile, and needsReEvaluating is set
        /// so callers know mail should be filtered again.
        /// </summary>
        private void SendFiltersToApp()
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;

            App.LogInfo("Sending filters to app started");

            MWP_API.RegExFilters filtersAPI = App.FiltersAPI;
            filtersAPI.ClearAllFilters();
            // Entries are added to the lists the API object hands back, and SyncAllFilters then
            // applies what those lists hold.
            List<MWP_API.RegExFilter> regExFilters = filtersAPI.AllFilters;
            List<String> groups = filtersAPI.Groups;
            groups.Clear();
            string groupRules = "";
            foreach (Filter filter in filters)
            {
                if (filter.Enabled)
                {
                    App.LogInfo("Adding filter: " + filter.Name);
                    regExFilters.AddRange(CreateAPIFiltersFromFilter(filter));
                    groupRules = CreateFilterGroupRulesFromFilter(filter);
                    // One string per enabled filter that has group rules. Filters whose group text
                    // comes back empty add nothing here.
                    if (!string.IsNullOrEmpty(groupRules))
                        groups.Add(groupRules);
                }
            }
            filtersAPI.SyncAllFilters();
            App.LogInfo("Sending filters to app complete");
            needsReEvaluating = true;
            this.Cursor = null;
        }

        /// <summary>
        /// Loads filters from the filters file into the shared list and fixes up what it finds:
        /// duplicate names, null rules, leading junk in regex patterns, and an older form of the
        /// restored-mail header. It then loads or builds the group file and matches groups to
        /// filters. When the file gives no document, the default filters are created and saved
        /// instead.
        /// </summary>
        private void LoadFiltersFromXML()
        {
            XmlDocument filtersXMLDoc = App.GetDocumentFromFile(FiltersFile);
            autoDeleteFilterEnabled = false;
            string defaultTLDs = "";
            if (filtersXMLDoc != null)
            {
                // A document with no FilterList root loads nothing and leaves the current list as
                // it was.
                XmlNode rootNode = filtersXMLDoc.SelectSingleNode("FilterList");
                if (rootNode != null)
                {
                    filters.Clear();
                    filterGroups.Clear();

                    // The Text attribute, trimmed, becomes defaultTLDs. When the element is
                    // missing, the fixed default list is added to the document and the file is
                    // saved straight away.
                    XmlNode node = rootNode.SelectSingleNode("DefaultTLDList");
                    if (node != null)
                    {
                        var attrs = node.Attributes;
                        if (attrs.Count > 0)
                        {
                            foreach (XmlAttribute attr in attrs)
                                if (attr.Name == "Text")
                                {
                                    String tldsDef = attr.Value;
                                    if (String.IsNullOrEmpty(tldsDef))
                                        break;
                                    defaultTLDs = tldsDef.Trim();
                                    break;
                                }
                        }
                    }
                    else
                    {
                        XmlElement El = filtersXMLDoc.CreateElement("DefaultTLDList");
                        El.SetAttribute("Text", "LOAN,WORK,CLICK,GDN,DATE,MEN,WORLD,LIFE,GQ,BIZ");
                        defaultTLDs = "LOAN,WORK,CLICK,GDN,DATE,MEN,WORLD,LIFE,GQ,BIZ";
                        rootNode.InsertAfter(El, rootNode.LastChild);
                        filtersXMLDoc.Save(FiltersFile);
                    }
                    XmlNodeList listNodes = rootNode.SelectNodes("Filter");

                    Filter filter;
                    string filterName;
                    // Names are compared in lower case, so of "Spam" and "spam" only the first in
                    // the file is kept.
                    HashSet<string> filterNames = new HashSet<string>();
                    foreach (XmlNode listNode in listNodes)
                    {
                        filter = new Filter(listNode);
                        filterName = filter.Name.ToLower();

                        MWP_API.MWPapi mWPapi = App.MailAPI;
                        // The engine's statistics store is given the lower-cased name for every
                        // Filter node, duplicates included, before the duplicate check.
                        mWPapi.FSAdd(filterName);

                        if (!filterNames.Contains(filterName))
                        {
                            if (filter.Rules != null && filter.Rules.Count > 0)
                            {
                                // Walks backwards so that RemoveAt does not shift rules that have
                                // not yet been visited.
                                for (int i = filter.Rules.Count - 1; i >= 0; i--)
                                {
                                    FilterRule rule = filter.Rules[i];
                                    if (rule == null)
                                    {
                                        filter.Rules.RemoveAt(i);
                                        continue;
                                    }
                                    if (String.IsNullOrWhiteSpace(rule.Expression))
                                    {
                                        if (rule.RuleType == FilterRule.RuleTypes.SpamToolMatch && rule.RuleType == FilterRule.RuleTypes.FileType)
                                        {
                                            filter.Rules.RemoveAt(i);
                                            continue;
                                        }
                                    }
                                    // Leading '*' and '|' are stripped from regex patterns:
                                    // "*|abc" becomes "abc". A leading '*' is a quantifier with
                                    // nothing before it, which .NET regex rejects, and a leading
                                    // '|' adds an empty alternative.
                                    if (rule.RuleType == FilterRule.RuleTypes.RegEx && !String.IsNullOrEmpty(rule.Expression))
                                    {
                                        string expression = rule.Expression.Trim();
                                        if (expression.StartsWith("*") || expression.StartsWith("|"))
                                            rule.Expression = expression.TrimStart(new char[] { '*', '|' });
                                    }
                                }
                            }


                            // Only the first enabled filter with rules that contains the old
                            // unquoted header text is rewritten, since filterToResave then stops
                            // the check for later filters. All matching rules in that filter get
                            // the quoted form used by CreateDefaultFilters, plus the TLD list read
                            // above.
                            if (filter.Rules.Count > 0
                                && filterToResave == null && filter.Enabled == true)
                            {
                                for (int i = 0; i < filter.Rules.Count; i++)
                                {
                                    if (filter.Rules[i].Expression.Contains("Resent-From: MailWasher? Pro recycle bin <>"))
                                    {
                                        filter.Rules[i].Expression = filter.Rules[i].Expression.Replace("Resent-From: MailWasher? Pro recycle bin <>", "Resent-From: \"MailWasher? Pro recycle bin\" <");
                                        filter.Rules[i].DefaultTLDs = defaultTLDs;
                                        filterToResave = filter;
                                    }
                                }
                            }


                            filters.Add(filter);

                            if (filter.Enabled)
                            {
                                numFiltersEnabled++;
                                if (filter.AutoDelete)
                                    autoDeleteFilterEnabled = true;
                            }

                            filterNames.Add(filterName);
                        }
                    }
                    // A refresh is needed because the list box is bound to this same List, which
                    // gives no change notice.
                    this.LstBxFilterItems.Items.Refresh();
                }
            }
            else
            {
                // The default filters have no groups yet, so Save writes an empty group file. The
                // group step below then finds that file, gives each filter a default group and
                // saves again.
                CreateDefaultFilters();
                Save( false);
            }

            // Filter group processing
            try
            {
                // With no group file, each filter gets one top-level group that lists all its
                // rules by index. The operator is And for match-all filters and Or otherwise, and
                // the result is written out.
                if (!File.Exists(FilterGroupsFile))
                {
                    // Create the filter groups for existing filters
                    if (filters.Count > 0)
                    {
                        foreach (Filter filter in filters)
                        {
                            FilterGroupItem group = new FilterGroupItem();
                            group.Level = 0;
                            group.Operator = filter.MatchAll ? FilterGroupOperator.And : FilterGroupOperator.Or;
                            group.FilterName = filter.Name;

                            if (filter.Rules.Count > 0)
                            {
                                for (int i = 0; i < filter.Rules.Count; i++)
                                {
                                    group.Rules.Add(new FilterGroupRuleItem() { Index = i, Operator = filter.MatchAll ? FilterGroupOperator.And : FilterGroupOperator.Or });
                                }
                            }
                            filter.Groups.Add(group);
                            filterGroups.Add(group);

                        }
                        SaveGroups(false);
                    }
                }
                else
                {
                    // load the file
                    XmlDocument filtersGroupXMLDoc = App.GetDocumentFromFile(FilterGroupsFile);
                    if (filtersGroupXMLDoc != null)
                    {
                        XmlNode filterGroupsNode = filtersGroupXMLDoc.SelectSingleNode("FilterGroups");
                        if (filterGroupsNode != null)
                        {
                            XmlNodeList filterGroupNodes = filterGroupsNode.SelectNodes("FilterGroup");
                            if (filterGroupNodes != null)
                            {
                                List<FilterGroupItem> groups = new List<FilterGroupItem>();

                                foreach (XmlNode filterGroupNode in filterGroupNodes)
                                {
                                    FilterGroupItem filterGroup = new FilterGroupItem(filterGroupNode);
                                    if (filterGroup != null)
                                    {
                                        groups.Add(filterGroup);
                                    }
                                }

                                // check the rules, they may have changed due to the addition/deletion of rules from a filter
                                bool changes = false;
                                foreach (Filter filter in filters)
                                {
                                    List<FilterGroupItem> filterGroup = groups.Where(g => g.FilterName == filter.Name).ToList();
                                    var filterOperator = filter.MatchAll ? FilterGroupOperator.And : FilterGroupOperator.Or;

                                    filter.Groups.Clear();

                                    // if there are no groups for this filter, we'll add one
                                    if (filterGroup.Count == 0)
                                    {
                                        // A filter with no stored group gets the same default
                                        // group as when the file is missing, and the file is
                                        // marked for rewriting.
                                        FilterGroupItem group = new FilterGroupItem();
                                        group.Level = 0;
                                        group.Operator = filterOperator;
                                        group.FilterName = filter.Name;

                                        for (int i = 0; i < filter.Rules.Count; i++)
                                        {
                                            group.Rules.Add(new FilterGroupRuleItem() { Index = i, Operator = filterOperator });
                                        }
                                        filter.Groups.Add(group);
                                        filterGroups.Add(group);

                                        changes = true;
                                        continue;
                                    }

                                    // Filter group found, check the integrity of the rule(s)
                                    foreach (FilterGroupItem group in filterGroup)
                                    {

                                        // Removes references to rules that no longer exist.
                                        // Example: a filter with 2 rules whose group lists indices
                                        // 0, 1 and 3 loses the reference to 3.
                                        if (group.Rules.RemoveAll(r => r.Index < 0 || (r.Index >= filter.Rules.Count)) > 0)
                                        {
                                            changes = true;
                                        }

                                        for (int i = 0; i < group.Rules.Count; i++)
                                        {
                                            // Rule entries with an Empty operator take the
                                            // filter's own And/Or operator.
                                            if (group.Rules[i].Operator == FilterGroupOperator.Empty)
                                            {
                                                group.Rules[i].Operator = filterOperator;
                                                changes = true;
                                            }
                                        }
                                        filter.Groups.Add(group);
                                        filterGroups.Add(group);
                                    }
                                }
                                if (changes)
                                {
                                    SaveGroups(false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e){
                // Group errors are only logged. Filters already loaded stay in the list, though
                // some may be left with no groups.
                App.LogInfo("Load filter error: " + e.Message);
            }
            // Done after group loading so that UpdateFilter's Save writes the repaired filter
            // together with its groups. The filter passed is the same object twice, so its name is
            // unchanged and the group rename loop is skipped.
            if(filterToResave != null)
            {
                UpdateFilter(filterToResave, filterToResave);
                filterToResave = null;
            }

        }



        /// <summary>
        /// Replaces the list with six starting filters, named and described from the language file.
        /// Only the first, the restored-mail filter, keeps the Filter constructor's Enabled value;
        /// the other five are set disabled. No groups are made here; the group step in
        /// LoadFiltersFromXML adds them.
        /// </summary>
        private void CreateDefaultFilters()
        {
            filters.Clear();
            filterGroups.Clear();

            Filter blacklistFilter;
            FilterRule rule;

            string defaultFilterKeyName = "Language/SettingsTab/SpamTools/Filters/DefaultFilters";

            // restored Filter
            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "Restored", "@Name"));
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "Restored");
            blacklistFilter.Rating = 200;
            blacklistFilter.Colour = "#FFe5469c";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;
            blacklistFilter.OverrideDelete = false;

            // restored rule
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.Header;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            // Matches the header text the program adds to messages restored from its recycle bin.
            // LoadFiltersFromXML rewrites the older unquoted form of this text to this one.
            rule.Expression = "Resent-From: \"MailWasher? Pro recycle bin\" <";

            blacklistFilter.Rules.Add(rule);

            filters.Add(blacklistFilter);

            // Attachments filter definition
            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "Attachments", "@Name"));
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "Attachments");
            blacklistFilter.Enabled = false;
            blacklistFilter.Rating = -100;
            blacklistFilter.MatchAll = false;
            blacklistFilter.Colour = "#FF529ae0";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;
            blacklistFilter.AutoDelete = false;
            blacklistFilter.HideEmail = false;
            blacklistFilter.HideEmailOption = MailGridAndPreview.HideEmailOptions.All;


            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.EntireMessage;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            // The file-type rule is left with no expression. CreateNormalAPIFilter turns it into a
            // "filetype" entry and passes its expression through unchanged.
            rule.RuleType = FilterRule.RuleTypes.FileType;
            blacklistFilter.Rules.Add(rule);

            filters.Add(blacklistFilter);

            // Language filter definition
            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "Language", "@Name"));
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "Language");
            blacklistFilter.Enabled = false;
            blacklistFilter.Rating = -100;
            blacklistFilter.Colour = "#FF64c67a";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;


            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.EntireMessage;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.Language;
            // Language rules hold a comma-separated list of script names. They are kept out of the
            // regex entries and used through the language-filter lookups.
            rule.Expression = "Arabic,Chinese,Cyrillic,Hebrew,Indic,Japanese,Korean,Tamil,Vietnamese"; // default language set to non latin characters
            blacklistFilter.Rules.Add(rule);

            filters.Add(blacklistFilter);

            // Not To Me Filter definition

            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "NotToMe", "@Name"));
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "NotToMe");
            // MatchAll with three NotContain rules on To: the filter matches only when To contains
            // none of the three expressions, which are meant to be replaced with the user's own
            // addresses.
            blacklistFilter.MatchAll = true;
            blacklistFilter.Enabled = false;
            blacklistFilter.Rating = -100;
            blacklistFilter.Colour = "#FFfdda2d";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;

            // Create 3 different rules, this one for all three good measure
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.To;
            rule.RuleOperator = FilterRule.RuleOperators.NotContain;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "bob@test.com";
            blacklistFilter.Rules.Add(rule);

            // Create 3 different rules, this one for all three good measure
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.To;
            rule.RuleOperator = FilterRule.RuleOperators.NotContain;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "bob.builder@test.com";
            blacklistFilter.Rules.Add(rule);

            // Create 3 different rules, this one for all three good measure
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.To;
            rule.RuleOperator = FilterRule.RuleOperators.NotContain;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "bbuilder@test.com";
            blacklistFilter.Rules.Add(rule);

            filters.Add(blacklistFilter);

            // Create a Hide and Delete filter
            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "HideAndDelete", "@Name"));
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "HideAndDelete");
            blacklistFilter.MatchAll = false;
            blacklistFilter.Enabled = false;
            blacklistFilter.Rating = 0;
            blacklistFilter.Colour = "#FFff6048";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.From;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            // Empty expressions here are left for the user to fill in. The filter is created
            // disabled, so they are not sent to the engine while it stays off.
            rule.Expression = "";
            blacklistFilter.Rules.Add(rule);
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.Domain;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "";
            blacklistFilter.Rules.Add(rule);
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.Subject;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "";
            blacklistFilter.Rules.Add(rule);
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.Body;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "";
            blacklistFilter.Rules.Add(rule);
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.TLD;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            // TLD rules hold a comma-separated list of top-level domains as plain text.
            rule.Expression = "STREAM,PARTY,DATE,FAITH,BID,XYZ,WIN,MOSCOW,TAB,PRO";
            blacklistFilter.Rules.Add(rule);
            filters.Add(blacklistFilter);

            // Top Level Domains Filter definition
            blacklistFilter = new Filter(App.FindLanguageString(defaultFilterKeyName, "TopLevelDomains", "@Name"));
            blacklistFilter.Enabled = false;
            blacklistFilter.Description = App.FindLanguageString(defaultFilterKeyName, "TopLevelDomains");
            blacklistFilter.Rating = -100;
            blacklistFilter.MatchAll = false;
            blacklistFilter.Colour = "#FFbd469c";
            blacklistFilter.TextColour = Filter.FilterTextColour.White;
            blacklistFilter.AutoDelete = false;
            blacklistFilter.HideEmailOption = MailGridAndPreview.HideEmailOptions.All;
            blacklistFilter.HideEmail = false;
            rule = new FilterRule();
            rule.RuleField = FilterRule.RuleFields.TLD;
            rule.RuleOperator = FilterRule.RuleOperators.Contains;
            rule.RuleType = FilterRule.RuleTypes.PlainText;
            rule.Expression = "LOAN";
            blacklistFilter.Rules.Add(rule);
            filters.Add(blacklistFilter);

            LstBxFilterItems.Items.Refresh();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // hasLoaded only records that Loaded has fired once; the code below runs on every
            // load.
            if (!hasLoaded)
            {
                hasLoaded = true;
            }
            // On each load the shortcut buttons are refreshed and the main window is told which
            // settings section is showing.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, 2);
            }
        }

        /// <summary>
        /// Overwrites the group file with a FilterGroups root holding one element per entry in
        /// filterGroups. It writes whatever that list holds at the time of the call.
        /// </summary>
        public void SaveGroups(bool sendToApp)
        {
            XmlDocument XMLDoc = new XmlDocument();
            XmlNode filterGroupsNode = XMLDoc.CreateElement("FilterGroups");
            XMLDoc.AppendChild(filterGroupsNode);

            foreach (FilterGroupItem group in filterGroups)
            {
                filterGroupsNode.AppendChild(group.ToXmlElement(XMLDoc));
            }
            XMLDoc.Save(FilterGroupsFile);
        }

        /// <summary>
        /// Writes the whole list to the filters file and recounts enabled and auto-delete filters
        /// along the way. It then rebuilds filterGroups from each filter's Groups and writes the
        /// group file, and calls SendFiltersToApp only when sendToApp is true.
        /// </summary>
        public void Save(bool sendToApp)
        {
            numFiltersEnabled = 0;
            XmlDocument XMLDoc = new XmlDocument();
            XmlElement filterlistNode = XMLDoc.CreateElement("FilterList");
            XMLDoc.AppendChild(filterlistNode);
            autoDeleteFilterEnabled = false;

            foreach (Filter f in filters)
            {
                filterlistNode.AppendChild(f.ToXmlElement(XMLDoc));
                if (f.Enabled)
                {
                    numFiltersEnabled++;
                    if (f.AutoDelete)
                        autoDeleteFilterEnabled = true;
                }
            }
            try
            {
                // The document is built from the filters alone, so unless a filter's element
                // brought one in, the TLD list written is the fixed default, not the one read at
                // load. Errors here are ignored and the save goes on without the element.
                XmlNode filterNode = XMLDoc.SelectSingleNode("FilterList");
                // check if <DefaultTLDList> exists, if it doesnt for some reason, lets add it
                if (filterNode.SelectSingleNode("DefaultTLDList") == null)
                {
                    XmlElement El = XMLDoc.CreateElement("DefaultTLDList");
                    El.SetAttribute("Text", "LOAN,WORK,CLICK,GDN,DATE,MEN,WORLD,LIFE,GQ,BIZ");
                    filterNode.InsertAfter(El, filterNode.LastChild);
                }
            }catch { }

            hasChanged = false;
            XMLDoc.Save(FiltersFile);
            // With no filters the group file is not rewritten, so it keeps its previous contents.
            if (filters.Count > 0)
            {
                filterGroups.Clear();
                foreach (Filter filter in filters)
                {
                    if (filter.Groups.Count > 0)
                    {
                        foreach (FilterGroupItem group in filter.Groups)
                        {
                            filterGroups.Add(group);
                        }
                    }
                }
                SaveGroups(sendToApp);
            }

            if (sendToApp)
                SendFiltersToApp();
        }

        public bool HasChanged
        {
            get
            {
                return hasChanged;
            }
        }

        #endregion
        #region *** Private Methods ***

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Saves and sends only if an enable toggle or a move has not been saved yet.
            if (hasChanged) Save(true);
        }

        private void BtnEdit_Loaded(object sender, RoutedEventArgs e)
        {
            ((Button)sender).Content = App.FindLanguageStringUppercase(Filters.LanguageXMLSection, "EditButton", "@Text");
        }

        private void BtnDelete_Loaded(object sender, RoutedEventArgs e)
        {
            ((Button)sender).Content = App.FindLanguageStringUppercase(Filters.LanguageXMLSection, "DeleteButton", "@Text");
        }

        /// <summary>
        /// Runs on a thread-pool thread once typing has paused for SearchDelay milliseconds.
        /// </summary>
        private void SearchDelayTimerCallback(object o)
        {
            if (!searchInProgress)
            {
                searchInProgress = true;
                ExecuteSearch();
                searchInProgress = false;
            }
        }

        private void ResetItemVisibility()
        {
            foreach (Filter filter in filters)
                filter.Visible = true;
        }

        /// <summary>
        /// True when the search text occurs, case ignored, in the name and description joined
        /// together, or in any plain-text or regex rule expression. Because the two are joined, a
        /// match can span them: name "Spam" with description "Mail" matches "ammai". Other rule
        /// types are not searched.
        /// </summary>
        private bool SearchFilter(Filter filter, string searchStr)
        {
            // first check the main items
            if ((filter.Name + filter.Description).IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) > -1)
                return true;

            // loop through each rule and check for match
            foreach (FilterRule rule in filter.Rules)
            {
                if ((rule.RuleType == FilterRule.RuleTypes.PlainText) || (rule.RuleType == FilterRule.RuleTypes.RegEx))
                {
                    if (rule.Expression.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) > -1)
                        return true;
                }
            }
            return false;
        }

        private string GetSearchText()
        {
            return TxtBxSearch.Text;
        }

        /// <summary>
        /// Reads the search text on the UI thread. Dispatcher.Invoke waits for that to finish, so
        /// searchStr is set before matching starts. Matching then runs on this thread and sets each
        /// filter's Visible flag, and the UI update is passed back through the cross-thread helper.
        /// If the dispatcher is missing or shutting down, searchStr stays null and the update
        /// treats it as an empty search.
        /// </summary>
        private void ExecuteSearch()
        {
            string searchStr = null;

            if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
            {
                App.MainDispatcher.Invoke(new Action(
                delegate
                {
                    this.Cursor = Cursors.Wait;
                    searchStr = TxtBxSearch.Text;
                }));
            }

            // Counts the filters that match; UpdateSearchUI uses a count of zero to colour the
            // search border red.
            int found = 0;
            if (!string.IsNullOrEmpty(searchStr))
            {
                foreach (Filter filter in filters)
                {
                    if (SearchFilter(filter, searchStr))
                    {
                        filter.Visible = true;
                        found++;
                    }
                    else
                        filter.Visible = false;
                }
            }
            MWPXThreadUtils.XThreadTwoArgsInvokeGeneric<string, int>(new MWPEventDelegates.TwoArgsGeneric<string, int>(UpdateSearchUI), searchStr, found);
        }

        /// <summary>
        /// An empty search shows every filter again, hides the search border and turns the move
        /// buttons back on. Otherwise the border shows red when nothing matched and the unsaved
        /// colour when something did, the move buttons are off while the list is filtered, and the
        /// list scrolls to its first item.
        /// </summary>
        private void UpdateSearchUI(string searchStr, int found)
        {
            if (string.IsNullOrEmpty(searchStr))
            {
                ResetItemVisibility();
                LstBxFilterItems.Items.Refresh();
                BdrSearchBorder.Visibility = System.Windows.Visibility.Hidden;
                BtnMoveDown.IsEnabled = true;
                BtnMoveUp.IsEnabled = true;
            }
            else
            {
                BdrSearchBorder.Visibility = System.Windows.Visibility.Visible;

                if (found == 0)
                    BdrSearchBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
                else
                    BdrSearchBorder.BorderBrush = EmailAccountSettingsTabLayout.UnsavedColour;


                BtnMoveDown.IsEnabled = false;
                BtnMoveUp.IsEnabled = false;

                LstBxFilterItems.Items.Refresh();

                if (LstBxFilterItems.Items.Count > 0)
                    LstBxFilterItems.ScrollIntoView(LstBxFilterItems.Items[0]);

            }
            this.Cursor = null;
        }






        private void TxtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarts the one-shot timer on every keystroke; Timeout.Infinite means it does not
            // repeat. Typing "abc" quickly gives one search, 300 ms after the "c".
            searchDelayTimer.Change(SearchDelay, Timeout.Infinite);
        }

        private void TxtBxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            StkPnlSearchOverlay.Visibility = System.Windows.Visibility.Hidden;
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "Search", "Help"), true);
        }

        private void TxtBxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // The hint overlay comes back only when the box is empty as focus leaves.
            StkPnlSearchOverlay.Visibility = (string.IsNullOrEmpty(TxtBxSearch.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
            LostFocus_ResetHelpInfo(sender, e);
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, which starts the timer, and the empty search then makes
            // every filter visible again.
            TxtBxSearch.Clear();
            StkPnlSearchOverlay.Visibility = System.Windows.Visibility.Visible;
        }

        private void TxtBxSearch_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "Search", "Help"), false);
        }

        #endregion

        /// <summary>
        /// Shows the import panel and hides the export, filter-settings and spam-report panels, as
        /// the export handler does the other way round.
        /// </summary>
        private void BtnImportFilters_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.MWPImportFilters.ClearAll();
                App.MWPSettings.MWPSpamTools.MWPImportFilters.UpdateScale();
                App.MWPSettings.MWPSpamTools.ImportVisible = true;
                App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                App.MWPSettings.MWPSpamTools.MWPImportFilters.Focus();
            }
        }

        private void BtnImportFilters_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "ImportFiltersButton", "Help"), false);
        }

        private void BtnImportFilters_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "ImportFiltersButton", "Help"), true);
        }

        private void BtnExportFilters_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.MWPExportFilters.ClearAll();
                App.MWPSettings.MWPSpamTools.MWPExportFilters.UpdateScale();
                App.MWPSettings.MWPSpamTools.ExportVisible = true;
                App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                App.MWPSettings.MWPSpamTools.MWPExportFilters.Focus();
            }
        }

        private void BtnExportFilters_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "ExportFiltersButton", "Help"), false);
        }

        private void BtnExportFilters_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(Filters.LanguageXMLSection, "ExportFiltersButton", "Help"), true);
        }

        /// <summary>
        /// Imports filters from text holding a FilterList document, which may be followed by a
        /// FilterGroups document. The text is split at "&lt;FilterGroups&gt;"; the filter part ends
        /// two characters before the tag, so the one character just before it is dropped as well.
        /// Only names not already in the list are added, at the end. The result is saved to the
        /// files but not sent to the engine or the left panel.
        /// </summary>
        public void ImportFilters(string xml)
        {
            string filterXml = "";
            string filterGroupXml = "";
            int filterGroupStarted = xml.IndexOf("<FilterGroups>");
            if(filterGroupStarted != -1)
            {
                filterXml = xml.Substring(0, filterGroupStarted -1);
                filterGroupXml = xml.Substring(filterGroupStarted, xml.Length - filterGroupStarted);
                if (!string.IsNullOrEmpty(filterXml))
                    filterXml = filterXml.Trim();
                if (!string.IsNullOrEmpty(filterGroupXml))
                    filterGroupXml = filterGroupXml.Trim();
            }
            else
            {
                filterXml = xml;
            }



            if (!string.IsNullOrEmpty(filterXml))
            {
                try
                {
                    List<Filter> tempFilters = new List<Filter>();
                    List<FilterGroupItem> tempGroupFilters = new List<FilterGroupItem>();
                    

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(filterXml);

                    if (doc != null)
                    {
                        // Within the imported text, names are compared in lower case, so only the
                        // first of two filters that differ only in case is kept.
                        XmlNodeList listNodes = doc.SelectSingleNode("FilterList").SelectNodes("Filter");
                        Filter filter;
                        string filterName;
                        HashSet<string> filterNames = new HashSet<string>();

                        foreach (XmlNode listNode in listNodes)
                        {
                            filter = new Filter(listNode);
                            filterName = filter.Name.ToLower();
                            if (!filterNames.Contains(filterName))
                            {
                                tempFilters.Add(filter);
                                filterNames.Add(filterName);
                            }
                        }


                        // Imported groups attach to imported filters by exact, case-sensitive
                        // name. Errors in the group part are ignored and the filters are imported
                        // without those groups.
                        if (!string.IsNullOrEmpty(filterGroupXml) && tempFilters.Count > 0)
                        {
                            try
                            {
                                XmlDocument docGroups = new XmlDocument();
                                docGroups.LoadXml(filterGroupXml);
                                XmlNode filterGroupsNode = docGroups.SelectSingleNode("FilterGroups");
                                if (filterGroupsNode != null)
                                {
                                    XmlNodeList filterGroupNodes = filterGroupsNode.SelectNodes("FilterGroup");

                                    foreach (XmlNode filterGroupNode in filterGroupNodes)
                                    {
                                        FilterGroupItem filterGroup = new FilterGroupItem(filterGroupNode);
                                        // check filter name
                                        for (int i = 0; i < tempFilters.Count; i++)
                                        {
                                            if (tempFilters[i].Name.Equals(filterGroup.FilterName))
                                            {
                                                tempFilters[i].Groups.Add(filterGroup);
                                            }
                                        }                                        
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }


                        // only add filters whose names are not already in the filter set
                        if (tempFilters.Count > 0 && filters != null)
                        {
                            foreach (Filter f in tempFilters)
                            {
                                if (filters.Count == 0)
                                {
                                    filters.Add(f);
                                }
                                else
                                {
                                    bool alreadyListed = false;
                                    foreach (Filter g in filters)
                                    {
                                        // alreadyListed is set when a filter with exactly the same
                                        // name, case counted, already exists, and the imported one
                                        // is then skipped.
                                        if (g.Name == f.Name)
                                        {
                                            alreadyListed = true;
                                            break;
                                        }
                                    }
                                    if (!alreadyListed)
                                        filters.Add(f);
                                }
                            }
                            this.LstBxFilterItems.Items.Refresh();
                            // Passing false writes both files but does not update the engine, so
                            // imported filters take effect at the next send, such as the next
                            // Save(true).
                            Save(false);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void FilterItem_Selected(object sender, RoutedEventArgs e)
        {
            if (sender is ListBoxItem)
            {
                Filter filter = ((ListBoxItem)sender).DataContext as Filter;
                if (filter != null)
                    App.LogInfo("Selected filter: " + filter.Name);
            }
        }

        /// <summary>
        /// Shortens counts for display. 5000 gives "5,000" (separators follow the current culture),
        /// 12345 gives "12.3 K", and 250000 gives 250 passed through again, so "250 K". Exactly
        /// 10000 is not above the limit and gives "10,000".
        /// </summary>
        private string FormatNum(int number)
        {
            if (number > 100000)
                return FormatNum(number / 1000) + " K";
            else if (number > 10000)
                return (number / 1000d).ToString("0.#") + " K";
            else
                return number.ToString("#,0");
        }

        /// <summary>
        /// When a filter item's statistics panel becomes visible, it fetches that filter's match
        /// count and last match date from the engine by the name shown and fills in the captions.
        /// It only acts when all five named text blocks are direct children of the panel.
        /// </summary>
        private void stkpnlStat_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            string matchedCapLang = "Language/SettingsTab/SpamTools/Filters";

            if (sender is StackPanel)
            {
                StackPanel panel = sender as StackPanel;
                if (panel.Visibility == System.Windows.Visibility.Visible)
                {

                    if (panel.Children != null)
                    {
                        TextBlock matchedCap = null;
                        TextBlock matchedValue = null;
                        TextBlock lastMatchedCap = null;
                        TextBlock lastMatchedValue = null;
                        TextBlock nameTb = null;
                        foreach (var child in panel.Children)
                        {
                            TextBlock tb = null;
                            if (child is TextBlock)
                                tb = child as TextBlock;

                            if (tb != null)
                            {
                                if (tb.Name == "txtblcTimesMatchedCap")
                                    matchedCap = tb;
                                if (tb.Name == "txtblcTimesMatchedValue")
                                    matchedValue = tb;
                                if (tb.Name == "txtblcLastDateMatchedCap")
                                    lastMatchedCap = tb;
                                if (tb.Name == "txtblcLastDateMatchedValue")
                                    lastMatchedValue = tb;
                                if (tb.Name == "txtblcName")
                                    nameTb = tb;

                            }
                        }
                        if (matchedCap != null && matchedValue != null && lastMatchedCap != null && lastMatchedValue != null && nameTb != null)
                        {
                            MWP_API.MWPapi api = App.MailAPI;
                            string name = nameTb.Text;
                            string matched = "0";
                            string lastDate = "";
                            if (!string.IsNullOrEmpty(name))
                            {

                                api.FSGetStats(name, out matched, out lastDate);
                            }
                            // A count of "0" shows "-" as the date. Any other count is shortened
                            // with FormatNum when it parses as an integer and shown as it is when
                            // it does not.
                            if (matched == "0")
                            {
                                lastDate = "-";
                            }
                            else
                            {
                                int res = -1;
                                if (int.TryParse(matched, out res))
                                    matched = FormatNum(res);
                            }


                            matchedCap.Text = App.FindLanguageString(matchedCapLang, "FilterTimeMatched", "@Text") + ": ";
                            matchedValue.Text = matched;
                            lastMatchedCap.Text = App.FindLanguageString(matchedCapLang, "LastDateMatched", "@Text") + ": ";
                            lastMatchedValue.Text = lastDate;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Adds every visual under myVisual, depth first, with each parent before its children. An
        /// exception stops the walk quietly, keeping what was gathered so far.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    // Do processing of the child visual object.
                    visualList.Add(childVisual);

                    // Enumerate children of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Gathers the visible texts of labels, buttons, text boxes, group boxes and list and combo
        /// items under the root into SearchSuggestions. A control whose Content, Header or Text is
        /// null throws inside the try block, which ends the gathering and keeps what was collected
        /// up to then.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);
            string desc = "";

            try
            {
                foreach (Visual vis in visualList)
                {
                    if (vis is Label)
                        desc = (vis as Label).Content.ToString();
                    if (vis is CheckBox)
                        desc = (vis as CheckBox).Content.ToString();
                    if (vis is GroupBox)
                        desc = (vis as GroupBox).Header.ToString();
                    if (vis is TextBlock)
                        desc = (vis as TextBlock).Text.ToString();
                    if (vis is RadioButton)
                        desc = (vis as RadioButton).Content.ToString();
                    if (vis is Button)
                        desc = (vis as Button).Content.ToString();
                    if (vis is TextBox)
                        desc = (vis as TextBox).Text.ToString();
                    // Combo boxes add each item's text on its own and then clear desc, so the last
                    // item is not added a second time by the check at the end of the loop.
                    if (vis is ComboBox)
                    {
                        if ((vis as ComboBox).Items.Count > 0)
                        {

                            for (int i = 0; i < (vis as ComboBox).Items.Count; i++)
                            {

                                if ((vis as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem cboItem = (ComboBoxItem)(vis as ComboBox).Items[i];
                                    if (cboItem != null)
                                        desc = cboItem.Content.ToString();
                                }
                                else if ((vis as ComboBox).Items[i] is string)
                                {
                                    desc = (vis as ComboBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(desc))
                                    SearchSuggestions.Add(desc);

                            }

                        }
                        desc = "";
                    }
                    if (vis is ListBox)
                    {
                        if ((vis as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (vis as ListBox).Items.Count; i++)
                            {
                                if ((vis as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem lstItem = (ListBoxItem)(vis as ListBox).Items[i];
                                    if (lstItem != null)
                                        desc = lstItem.Content.ToString();
                                }
                                else if ((vis as ListBox).Items[i] is string)
                                {
                                    desc = (vis as ListBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(desc))
                                    SearchSuggestions.Add(desc);
                            }
                            desc = "";
                        }
                    }
                    if (!string.IsNullOrEmpty(desc))
                        SearchSuggestions.Add(desc);

                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Scales the whole layout evenly. A LayoutTransform, unlike a RenderTransform, is applied
        /// before layout, so the surrounding panels make room for the scaled size.
        /// </summary>
        public void UpdateScale(double scale)
        {
            System.Windows.Media.ScaleTransform scaleTransform = new System.Windows.Media.ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            System.Windows.Media.TransformGroup transform = new System.Windows.Media.TransformGroup();
            transform.Children.Add(scaleTransform);
            this.LayoutRoot.LayoutTransform = transform;
        }
    }

}
