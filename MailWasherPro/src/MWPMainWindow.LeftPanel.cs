/*
 * Builds and keeps up the main window's left panel, which has two sides. Beside the mail, the
 * account, filter and category lists narrow the shown grid through its DataView row filter, and
 * the shortcuts list opens settings pages. Beside the settings, six lists are built from a static
 * page table and kept in step with the shared settings pages in App.MWPSettings, through
 * SelectCurrentSetting in one direction and CheckSettingSelection in the other. The show-empty
 * flags, the search values and the shortcut pairs are shared state that the rebuild and filter
 * methods read. Selection handlers are detached whenever lists are rebuilt or cleared in code, so
 * they do not fire back into the filtering.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// The left panel: beside the mail the accounts, filters, friends categories and settings
    /// shortcuts, which narrow the grid to their messages or open their setting; beside the
    /// settings the lists of settings pages, which the settings window takes over when opened.
    /// </summary>
    public partial class MWPMainWindow
    {
        /// <summary>
        /// An entry of the left panel: an icon and a text, and what it stands for.
        /// </summary>
        public class LstItmLeftPanel : ListBoxItem
        {
            /// <summary>
            /// Tells what an entry stands for. Each list-filling method sets it when it builds the
            /// entry.
            /// </summary>
            public enum ItemTypes
            {
                Setting,
                Account,
                Filter,
                Category,
                Shortcut
            }

            /// <summary>
            /// The icon is a plain 16×16 rectangle painted with the entry's brush. Its opacity is
            /// what dims settings entries to 0.3 until they are selected.
            /// </summary>
            private readonly Rectangle icon = new Rectangle { Width = 16, Height = 16, Margin = new Thickness(10, 0, 9, 0) };
            private readonly TextBlock text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

            /// <summary>
            /// The text's part of the entry; the settings window sizes it to its list.
            /// </summary>
            public Grid contentGrid = new Grid();

            /// <summary>
            /// Lays the entry out as a horizontal row: a 35-wide column holding the icon, then
            /// contentGrid holding the text. Section and Setting start at -1, and entries outside
            /// the settings lists keep that value.
            /// </summary>
            public LstItmLeftPanel()
            {
                StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
                StackPanel iconPanel = new StackPanel { Width = 35 };
                iconPanel.Children.Add(icon);
                panel.Children.Add(iconPanel);
                contentGrid.Children.Add(text);
                panel.Children.Add(contentGrid);
                Content = panel;
                Section = -1;
                Setting = -1;
            }

            public string Text
            {
                get { return text.Text; }
                set { text.Text = value; }
            }

            public Brush SettingIcon
            {
                get { return icon.Fill; }
                set { icon.Fill = value; }
            }

            public double SettingIconOpacity
            {
                get { return icon.Opacity; }
                set { icon.Opacity = value; }
            }

            /// <summary>
            /// For settings and shortcut entries, Section indexes SettingsLists (0 to 5) and
            /// Setting is the page within that section. Both are passed unchanged to
            /// SelectCurrentSetting.
            /// </summary>
            public int Section { get; set; }
            public int Setting { get; set; }
            public ItemTypes ItemType { get; set; }

            /// <summary>
            /// The account ID, filter name or category name the entry narrows the grid to.
            /// </summary>
            public string Key { get; set; }
        }

        /// <summary>
        /// The filters of the left panel, by name.
        /// </summary>
        public class FilterListBox : ListBox
        {
            public FilterListBox()
            {
                BorderThickness = new Thickness(0);
                Background = Brushes.Transparent;
            }

            /// <summary>
            /// A renamed filter keeps its entry.
            /// </summary>
            public void UpdateName(string oldName, string newName)
            {
                // Checks every entry, so all entries keyed with oldName are renamed. If none
                // matches, the list is left as it was.
                foreach (LstItmLeftPanel item in Items)
                {
                    if (item.Key == oldName)
                    {
                        // The chained assignment gives the text and the key the same new name, so
                        // later lookups by name still find the entry.
                        item.Key = item.Text = newName;
                    }
                }
            }
        }

        /// <summary>
        /// Shortcut pairs of (section, setting) in the order they were added. KeyValuePair is a
        /// struct, so Contains and Remove compare both numbers by value.
        /// </summary>
        private readonly List<KeyValuePair<int, int>> shortcuts = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// The three show-empty flags start true. They change only through the Update...Visibility
        /// methods below.
        /// </summary>
        private bool showEmptyInboxAccounts = true;
        private bool showEmptyRecycleBinAccounts = true;
        private bool showEmptyFilters = true;
        /// <summary>
        /// Passed to BuildRowFilter together with the left panel's choice on every ApplyViewFilter.
        /// </summary>
        private string searchText;
        private DateTime? searchSince;

        #region Accounts, filters and categories

        /// <summary>
        /// The accounts, all of them first; accounts without mail in the grid shown are left out
        /// when the display settings hide empty accounts.
        /// </summary>
        public void UpdateLeftPanelAccounts()
        {
            // Remembers the selected key so the same account can be selected again after the
            // rebuild. The all-accounts entry has no key, so when it was selected, nothing is
            // reselected.
            string selected = (LstBxLPAccounts.SelectedItem as LstItmLeftPanel)?.Key;
            // Detached so that clearing and reselecting do not run LeftPanelMail_SelectionChanged,
            // which would clear the other lists and filter again. It is reattached after the loop.
            LstBxLPAccounts.SelectionChanged -= LeftPanelMail_SelectionChanged;
            LstBxLPAccounts.Items.Clear();
            LstBxLPAccounts.Items.Add(new LstItmLeftPanel
            {
                Text = App.FindLanguageString(LanguageXMLSection, "LeftPanel/AllAccounts", "@Text"),
                ItemType = LstItmLeftPanel.ItemTypes.Account
            });
            // The recycle bin tab counts against the recycle bin's table and uses its own flag;
            // any other tab uses the inbox.
            EmailDataSet.EmailTableDataTable table = TabItmRecycleBin.IsSelected ? recycleBinData.EmailTable : inboxData.EmailTable;
            bool showEmpty = TabItmRecycleBin.IsSelected ? showEmptyRecycleBinAccounts : showEmptyInboxAccounts;
            foreach (EmailAccount account in accounts)
            {
                // Accounts added in the accounts tab are followed too.
                account.AccountChanged -= Account_AccountChanged;
                // Removing the handler before adding it keeps repeated rebuilds from subscribing
                // the same account twice.
                account.AccountChanged += Account_AccountChanged;
                LstItmLeftPanel item = new LstItmLeftPanel { Text = account.AccountName, Key = account.UID, ItemType = LstItmLeftPanel.ItemTypes.Account };
                // Counts over the whole table, not the filtered view. An account whose three
                // messages are all hidden by the current filter still counts 3 and stays visible.
                if (!showEmpty && CountRows(table, "AccountID", account.UID) == 0)
                {
                    item.Visibility = Visibility.Collapsed;
                }
                LstBxLPAccounts.Items.Add(item);
                if (account.UID == selected)
                {
                    LstBxLPAccounts.SelectedItem = item;
                }
            }
            LstBxLPAccounts.SelectionChanged += LeftPanelMail_SelectionChanged;
            FillCheckMenu();
        }

        /// <summary>
        /// Scans every row and counts those whose column equals the value under object.Equals. A
        /// DBNull cell never matches a string, and a null value matches nothing.
        /// </summary>
        private static int CountRows(EmailDataSet.EmailTableDataTable table, string column, string value)
        {
            int count = 0;
            foreach (DataRow row in table.Rows)
            {
                // The row-state tests come first and short-circuit, because reading a column of a
                // deleted row throws.
                if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached && Equals(row[column], value))
                {
                    count++;
                }
            }
            return count;
        }

        public void UpdateInboxLPAccountsVisibility(bool showEmpty)
        {
            // Stores the flag and rebuilds the list, because visibility is decided only while
            // entries are created.
            showEmptyInboxAccounts = showEmpty;
            UpdateLeftPanelAccounts();
        }

        public void UpdateRecycleBinLPAccountsVisibility(bool showEmpty)
        {
            showEmptyRecycleBinAccounts = showEmpty;
            UpdateLeftPanelAccounts();
        }

        public void UpdateInboxLPFiltersVisibility(bool showEmpty)
        {
            // For filters, only visibility is recomputed; the entries themselves are not rebuilt.
            showEmptyFilters = showEmpty;
            UpdateFilterCounts();
        }

        /// <summary>
        /// The filters of the spam tools, in their order.
        /// </summary>
        private void UpdateLeftPanelFilters()
        {
            // Each AddLeftPanelFilter call recounts all entries, so with n filters the inbox is
            // scanned about n² / 2 times during a rebuild.
            FSList.Items.Clear();
            foreach (Filter filter in Filters.FilterList)
            {
                AddLeftPanelFilter(filter.Name, filter.Colour);
            }
        }

        public void AddLeftPanelFilter(string name, string colour)
        {
            // Key and text are both the filter's name. GetLeftPanelFilterIndex finds the entry by
            // this key.
            LstItmLeftPanel item = new LstItmLeftPanel { Text = name, Key = name, ItemType = LstItmLeftPanel.ItemTypes.Filter };
            item.SettingIcon = ColourBrush(colour);
            FSList.Items.Add(item);
            UpdateFilterCounts();
        }

        /// <summary>
        /// Returns the index of the first entry whose key equals the name, or -1. Callers treat -1
        /// as nothing to change.
        /// </summary>
        public int GetLeftPanelFilterIndex(string name)
        {
            for (int i = 0; i < FSList.Items.Count; i++)
            {
                if (((LstItmLeftPanel)FSList.Items[i]).Key == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public void UpdateLeftPanelFilterName(Filter filter, Filter newFilter)
        {
            // The entry is found by the old filter's name, then given the new name and colour. If
            // the old name is not listed, nothing changes.
            int index = GetLeftPanelFilterIndex(filter.Name);
            if (index != -1)
            {
                LstItmLeftPanel item = (LstItmLeftPanel)FSList.Items[index];
                item.Key = item.Text = newFilter.Name;
                item.SettingIcon = ColourBrush(newFilter.Colour);
            }
        }

        public void RemoveLeftPanelFilter(string name)
        {
            int index = GetLeftPanelFilterIndex(name);
            if (index != -1)
            {
                // Removes only the first entry with the name.
                FSList.Items.RemoveAt(index);
            }
        }

        /// <summary>
        /// The filters with no message in the inbox are left out when the display settings hide
        /// empty entries.
        /// </summary>
        private void UpdateFilterCounts()
        {
            foreach (LstItmLeftPanel item in FSList.Items)
            {
                // Always counts the inbox, whatever tab is shown, and the FilterMatch column must
                // equal the filter's name exactly. For example, with empty filters hidden, a
                // filter named X that no inbox row has as its FilterMatch is collapsed.
                item.Visibility = showEmptyFilters || CountRows(inboxData.EmailTable, "FilterMatch", item.Key) > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The friends list's categories, in their colours.
        /// </summary>
        public void UpdateLeftPanelCategories(List<EditFriendWindow.CategoryItem> categories)
        {
            LstBxLPCategories.Items.Clear();
            // A null list leaves the panel without categories.
            if (categories == null)
            {
                return;
            }
            foreach (EditFriendWindow.CategoryItem category in categories)
            {
                LstItmLeftPanel item = new LstItmLeftPanel { Text = category.Name, Key = category.Name, ItemType = LstItmLeftPanel.ItemTypes.Category };
                item.SettingIcon = ColourBrush(category.Colour);
                LstBxLPCategories.Items.Add(item);
            }
        }

        private static Brush ColourBrush(string colour)
        {
            try
            {
                // Null or empty gives a transparent icon. Any other string goes through
                // BrushConverter, so forms such as "#FF0000" or a colour name like "Red" work.
                return string.IsNullOrEmpty(colour) ? Brushes.Transparent : new BrushConverter().ConvertFromString(colour) as Brush;
            }
            catch (FormatException)
            {
                // A colour string the converter rejects with FormatException also falls back to
                // transparent.
                return Brushes.Transparent;
            }
        }

        /// <summary>
        /// One entry of the account, filter and category lists narrows the grid at a time.
        /// </summary>
        private void LeftPanelMail_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            // Clearing a selection, including the clearing done below, does not filter again.
            if (list.SelectedIndex == -1)
            {
                return;
            }
            foreach (ListBox other in new ListBox[] { LstBxLPAccounts, FSList, LstBxLPCategories })
            {
                if (other != list)
                {
                    // The handler is detached while the other lists are cleared, so their change
                    // events do not run this method again.
                    other.SelectionChanged -= LeftPanelMail_SelectionChanged;
                    other.SelectedIndex = -1;
                    other.SelectionChanged += LeftPanelMail_SelectionChanged;
                }
            }
            // Only the list just chosen keeps a selection, so at most one of the three keys
            // reaches the filter.
            ApplyViewFilter();
        }

        /// <summary>
        /// Narrows the grid shown to the left panel's choice, the hidden mail setting and the
        /// search, and tells the search bar how many messages are left.
        /// </summary>
        private void ApplyViewFilter()
        {
            bool recycleBin = TabItmRecycleBin.IsSelected;
            // The grid and table follow the tab: the recycle bin when its tab is selected, else
            // the inbox.
            MailGridAndPreview grid = recycleBin ? RecycleBinGridAndPreview : InboxGridAndPreview;
            EmailDataSet.EmailTableDataTable table = recycleBin ? recycleBinData.EmailTable : inboxData.EmailTable;
            LstItmLeftPanel account = LstBxLPAccounts.SelectedItem as LstItmLeftPanel;
            LstItmLeftPanel filter = FSList.SelectedItem as LstItmLeftPanel;
            LstItmLeftPanel category = LstBxLPCategories.SelectedItem as LstItmLeftPanel;
            try
            {
                // The recycle bin always includes hidden mail. A list with no selection passes a
                // null key, and so does the all-accounts entry, which has none.
                table.DefaultView.RowFilter = EmailDataSet.BuildRowFilter(recycleBin || ShowHiddenEmails, account?.Key,
                    filter?.Key, category?.Key, searchText, searchSince);
            }
            catch (Exception ex)
            {
                // A failure in building or setting the filter is logged rather than thrown, and
                // the count below is still reported.
                App.LogExceptionError(ex);
            }
            if (grid.IsSearchBarVisible)
            {
                // Shows messages passing the filter over all rows in the table, for example
                // "12/40".
                grid.MWPSearchMailGrid.SetResultMessage(table.DefaultView.Count + "/" + table.Rows.Count, Brushes.Green);
            }
        }

        private void ChkBxShowAllMail_Click(object sender, RoutedEventArgs e)
        {
            // Only the hide-autodeleted checkbox re-runs the spam tool actions over every valid
            // inbox row before filtering. Other senders only filter again.
            if (sender == ChkBxHideAutodeletedEmails)
            {
                foreach (EmailDataSet.EmailTableRow row in inboxData.EmailTable)
                {
                    if (EmailDataSet.RowValid(row))
                    {
                        ApplySpamToolActions(row);
                    }
                }
            }
            ApplyViewFilter();
        }

        #endregion

        #region Settings lists

        /// <summary>
        /// The settings pages of each section, as the settings window lists them: section,
        /// language path and node, attribute and icon.
        /// </summary>
        private static readonly string[][] settingsPages =
        {
            new[] { "0", "Language/SettingsTab/GeneralSettings", "ApplicationSettings", "@Label", "SettingsGeneralApplication" },
            new[] { "0", "Language/SettingsTab/GeneralSettings", "CheckMailSettings", "@Label", "SettingsGeneralCheckingMail" },
            new[] { "0", "Language/SettingsTab/GeneralSettings", "NotificationSettings", "@Label", "SettingsGeneralNotifications" },
            new[] { "0", "Language/SettingsTab/GeneralSettings", "WashMailSettings", "@Label", "SettingsGeneralWashingMail" },
            new[] { "0", "Language/SettingsTab/GeneralSettings", "PerformanceSettings", "@Label", "SettingsGeneralPerformance" },
            new[] { "0", "Language/SettingsTab/GeneralSettings", "UpdateSettings", "@Label", "SettingsGeneralUpdates" },
            new[] { "1", "Language/SettingsTab", "EmailAccountSettings", "@IconText", "SettingsSpamToolsFriendsList" },
            new[] { "2", "Language/SettingsTab/SpamTools", "FriendsAndBlacklist", "@FriendsText", "SettingsSpamToolsFriendsList" },
            new[] { "2", "Language/SettingsTab/SpamTools", "FriendsAndBlacklist", "@BlacklistText", "SettingsSpamToolsFriendsList" },
            new[] { "2", "Language/SettingsTab/SpamTools", "Filters", "@Text", "SettingsSpamToolsFilters" },
            new[] { "2", "Language/SettingsTab/SpamTools", "RBL", "@Text", "SettingsSpamToolsOriginOfSpam" },
            new[] { "2", "Language/SettingsTab/SpamTools", "Learning", "@Text", "SettingsSpamToolsLearning" },
            new[] { "2", "Language/SettingsTab/SpamTools", "SpamRatings", "@Text", "SettingsSpamToolsRatings" },
            new[] { "2", "Language/SettingsTab/SpamTools", "SpamReporting", "@Text", "SettingsSpamToolsSpamReporting" },
            new[] { "2", "Language/SettingsTab/SpamTools", "Profanitylist", "@ProfanityText", "SettingsSpamToolsProfanityList" },
            new[] { "3", "Language/SettingsTab/DisplaySettings", "GeneralDisplay", "@ListText", "DisplaySettings_General" },
            new[] { "3", "Language/SettingsTab/DisplaySettings", "InboxDisplay", "@ListText", "DisplaySettings_Inbox" },
            new[] { "3", "Language/SettingsTab/DisplaySettings", "RecycleBinDisplay", "@ListText", "DisplaySettings_RecycleBin" },
            new[] { "3", "Language/SettingsTab/DisplaySettings", "EventLogDisplay", "@ListText", "DisplaySettings_Language" },
            new[] { "3", "Language/SettingsTab/DisplaySettings", "PopupDisplay", "@ListText", "DisplaySettings_Alerts" },
            new[] { "4", "Language/SettingsTab/RecycleBinSettings", "CategoriesGroupBox", "General/@Text", "DisplaySettings_RecycleBin" },
            new[] { "4", "Language/SettingsTab/RecycleBinSettings", "CategoriesGroupBox", "Restoring/@Text", "DisplaySettings_RecycleBin" },
            new[] { "5", "Language/SettingsTab/SyncSettings", "Account", "@ListText", "SettingsSpamToolsFriendsList" },
            new[] { "5", "Language/SettingsTab/SyncSettings", "Mobile", "@ListText", "SettingsSpamToolsFriendsList" },
        };

        /// <summary>
        /// Returns a new array on each call. Its order is the section index used in the page
        /// table's first column and in each entry's Section.
        /// </summary>
        private ListBox[] SettingsLists
        {
            get { return new[] { lstbxSettingsGeneral, lstbxSettingsAccounts, lstbxSettingsSpamTools, lstbxSettingsDisplay, lstbxSettingsRecycleBin, lstbxSettingsSync }; }
        }

        /// <summary>
        /// Fills the settings lists; their entries and order match the settings window's, which
        /// copies the selection from here by index. The First Alert page is reached from its
        /// section's list in the page itself, as in the settings window.
        /// </summary>
        private void FillSettingsLists()
        {
            foreach (ListBox list in SettingsLists)
            {
                list.Items.Clear();
            }
            // One running counter per section, six in all, which gives each entry its Setting
            // index in table order.
            int[] counts = new int[6];
            foreach (string[] page in settingsPages)
            {
                int section = int.Parse(page[0]);
                // The spam tools' First Alert page (4) has no entry of its own.
                int setting = counts[section]++;
                // Spam tools entries from the First Alert index onward move up by one. With
                // FirstAlert at 4, the fifth spam tools row gets setting 5 and the last gets 8,
                // which keeps them in line with the settings pages' numbering.
                if (section == (int)ESection.SpamTools && setting >= (int)SpamTools.SubSetting.FirstAlert)
                {
                    setting++;
                }
                // Text comes from the language file, and the icon from a resource key.
                // TryFindResource gives null for a missing key, which leaves the icon unpainted.
                // Every entry starts dimmed.
                LstItmLeftPanel item = new LstItmLeftPanel
                {
                    Text = App.FindLanguageString(page[1], page[2], page[3]),
                    SettingIcon = TryFindResource(page[4]) as Brush,
                    SettingIconOpacity = 0.3,
                    Section = section,
                    Setting = setting,
                    ItemType = LstItmLeftPanel.ItemTypes.Setting
                };
                // The section must be 0 to 5, or indexing the lists throws.
                SettingsLists[section].Items.Add(item);
            }
        }

        private void txtblcSettings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked header's Tag holds its section index as text. Each click toggles that
            // list between collapsed and visible.
            ListBox list = SettingsLists[int.Parse((string)((FrameworkElement)sender).Tag)];
            list.Visibility = list.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void lstbxSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            // Clearing a list in code lands here with -1 and stops, which is why the clearing
            // below needs no detach.
            if (list.SelectedIndex == -1)
            {
                return;
            }
            LstItmLeftPanel item = list.SelectedItem as LstItmLeftPanel;
            if (item != null && App.MWPSettings != null)
            {
                // Tells the settings pages to show the chosen page, but only once they exist.
                App.MWPSettings.SelectCurrentSetting(item.Section, item.Setting);
            }
            foreach (ListBox other in SettingsLists)
            {
                if (other != list)
                {
                    other.SelectedIndex = -1;
                }
                foreach (LstItmLeftPanel entry in other.Items)
                {
                    // Recomputes every entry's opacity after the change: the selected entry is
                    // drawn at full strength, all others at 0.3.
                    entry.SettingIconOpacity = entry.IsSelected ? 1 : 0.3;
                }
            }
        }

        /// <summary>
        /// The settings pages select their own entry here when they are shown, whichever way
        /// they were reached.
        /// </summary>
        public void CheckSettingSelection(int section, int setting)
        {
            // Out-of-range sections, such as the -1 sent by the settings menu item, leave the
            // lists as they are.
            if (section < 0 || section >= SettingsLists.Length)
            {
                return;
            }
            ListBox list = SettingsLists[section];
            foreach (LstItmLeftPanel item in list.Items)
            {
                // Any entry of the accounts section counts as a match, so its first entry is
                // selected whatever setting is asked for.
                if (item.Setting == setting || section == (int)ESection.Accounts)
                {
                    if (!item.IsSelected)
                    {
                        // Detached so that selecting here does not call SelectCurrentSetting back
                        // into the pages that reported the change. The other lists fire their own
                        // handlers while being cleared, but those return at -1.
                        list.SelectionChanged -= lstbxSettings_SelectionChanged;
                        foreach (ListBox other in SettingsLists)
                        {
                            other.SelectedIndex = -1;
                        }
                        item.IsSelected = true;
                        list.SelectionChanged += lstbxSettings_SelectionChanged;
                    }
                    // Expands the section so the selected entry can be seen. If no entry matches,
                    // nothing changes.
                    list.Visibility = Visibility.Visible;
                    return;
                }
            }
        }

        /// <summary>
        /// Sizes each entry's text area to the list's width less 55. A list 200 wide gives 145, and
        /// widths of 55 or less keep the previous width.
        /// </summary>
        private void ScrlVwrLeftPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            foreach (ListBox list in SettingsLists)
            {
                foreach (LstItmLeftPanel item in list.Items)
                {
                    if (list.ActualWidth > 55)
                    {
                        item.contentGrid.Width = list.ActualWidth - 55;
                    }
                }
            }
        }

        #endregion

        #region Shortcuts

        public bool ShortcutExists(int section, int setting)
        {
            return shortcuts.Contains(new KeyValuePair<int, int>(section, setting));
        }

        public void AddShortcut(int section, int setting)
        {
            // A pair already present is ignored, so the list is rebuilt and saved only when it
            // changes.
            if (!ShortcutExists(section, setting))
            {
                shortcuts.Add(new KeyValuePair<int, int>(section, setting));
                UpdateShortcutsList();
                SaveMainWindowSettings();
            }
        }

        public void RemoveShortcut(int section, int setting)
        {
            // Rebuilds and saves only when the pair was actually there to remove.
            if (shortcuts.Remove(new KeyValuePair<int, int>(section, setting)))
            {
                UpdateShortcutsList();
                SaveMainWindowSettings();
            }
        }

        /// <summary>
        /// The shortcuts beside the mail, named as their settings pages.
        /// </summary>
        private void UpdateShortcutsList()
        {
            LstBxLPShortcuts.Items.Clear();
            foreach (KeyValuePair<int, int> shortcut in shortcuts)
            {
                // Each shortcut is matched against every settings entry, so it shows the same text
                // and brush as its page. A pair with no matching page adds nothing but stays in
                // the saved list.
                foreach (ListBox list in SettingsLists)
                {
                    foreach (LstItmLeftPanel page in list.Items)
                    {
                        if (page.Section == shortcut.Key && page.Setting == shortcut.Value)
                        {
                            LstBxLPShortcuts.Items.Add(new LstItmLeftPanel
                            {
                                Text = page.Text,
                                SettingIcon = page.SettingIcon,
                                Section = page.Section,
                                Setting = page.Setting,
                                ItemType = LstItmLeftPanel.ItemTypes.Shortcut
                            });
                        }
                    }
                }
            }
            // The shortcuts heading is hidden while there are none.
            TxtBlkLPShortcuts.Visibility = LstBxLPShortcuts.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A shortcut opens its settings page in the settings tab.
        /// </summary>
        private void LstBxLPShortcuts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstItmLeftPanel item = LstBxLPShortcuts.SelectedItem as LstItmLeftPanel;
            if (item == null)
            {
                return;
            }
            // Cleared at once so the same shortcut can be clicked again. The clearing re-enters
            // this handler, which then stops on the null item.
            LstBxLPShortcuts.SelectedIndex = -1;
            ShowSettings(item.Section, item.Setting);
        }

        #endregion

        #region Tabs and the settings window

        /// <summary>
        /// Beside the mail the left panel shows the mail entries. Changes made in the settings
        /// (filters, lists, learning) are applied to the inbox: the filters are taken again and,
        /// when they changed what a message matches, the inbox is re-evaluated.
        /// </summary>
        public void TabItmInbox_Selected(object sender, RoutedEventArgs e)
        {
            // The first selection comes while the window loads, which does the same itself.
            if (e != null && e.OriginalSource != TabItmInbox || !hasUILoaded)
            {
                return;
            }
            StkPnlMailLeftPanel.Visibility = Visibility.Visible;
            StkPnlSettingsLeftPanel.Visibility = Visibility.Collapsed;
            tabSwitchTimer.Stop();
            // Filters are rebuilt on every visit, so renames, colours and order set in the
            // settings show up.
            UpdateLeftPanelFilters();
            // Accounts are rebuilt here only when the flag asks for it, and the flag is cleared
            // once that is done.
            if (CheckInboxAccountsSelection)
            {
                CheckInboxAccountsSelection = false;
                UpdateLeftPanelAccounts();
            }
            ApplyViewFilter();
            if (SpamTools.FilterSettings.NeedsReEvaluating)
            {
                ReEvaluateInbox();
            }
        }

        private void TabItmRecycleBin_Selected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != TabItmRecycleBin)
            {
                return;
            }
            StkPnlMailLeftPanel.Visibility = Visibility.Visible;
            StkPnlSettingsLeftPanel.Visibility = Visibility.Collapsed;
            // The recycle bin rebuilds its accounts on every visit, whatever the flag says, and
            // clears the flag.
            CheckRecycleBinAccountsSelection = false;
            UpdateLeftPanelAccounts();
            ApplyViewFilter();
        }

        private void TabItmSettings_Selected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != TabItmSettings)
            {
                return;
            }
            StkPnlMailLeftPanel.Visibility = Visibility.Collapsed;
            StkPnlSettingsLeftPanel.Visibility = Visibility.Visible;
            // Puts the shared pages into the tab only while no settings window holds them and the
            // tab does not already show them.
            if (App.MWPSettings != null && CtlSettingsHost.Content != App.MWPSettings && SettingsWnd == null)
            {
                CtlSettingsHost.Content = App.MWPSettings;
            }
        }

        /// <summary>
        /// Opens a settings page: in the settings window when it is open, else in the settings tab.
        /// </summary>
        public void ShowSettings(int section, int setting)
        {
            // Without a window, selecting the tab runs TabItmSettings_Selected, which hosts the
            // pages before they are told which page to show.
            if (SettingsWnd == null)
            {
                TabItmSettings.IsSelected = true;
            }
            else
            {
                SettingsWnd.Activate();
            }
            if (App.MWPSettings != null)
            {
                App.MWPSettings.SelectCurrentSetting(section, setting);
            }
            // Brings the left panel's selection into line with the page just requested.
            CheckSettingSelection(section, setting);
        }

        private void MnuItmSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettings(-1, -1);
        }

        /// <summary>
        /// The settings pages move to a window of their own, which takes over the settings lists'
        /// state; they come back to the settings tab when it closes.
        /// </summary>
        private void BtnSettingsWindow_Click(object sender, RoutedEventArgs e)
        {
            // Only one settings window is opened at a time, and only once the pages exist.
            if (SettingsWnd != null || App.MWPSettings == null)
            {
                return;
            }
            // The pages must leave the tab host first, because a WPF element can have only one
            // logical parent, and adding it to the window's panel would otherwise throw.
            CtlSettingsHost.Content = null;
            SettingsWnd = new Settings();
            SettingsWnd.SettingsNav = App.MWPSettings;
            SettingsWnd.Owner = this;
            SettingsWnd.FontFamily = FontFamily;
            SettingsWnd.stkpnlSettingsContent.Children.Add(App.MWPSettings);
            SettingsWnd.Closed += SettingsWnd_Closed;
            // Switches to the inbox because the settings tab is now empty.
            TabItmInbox.IsSelected = true;
            SettingsWnd.Show();
        }

        private void SettingsWnd_Closed(object sender, EventArgs e)
        {
            if (SettingsWnd != null)
            {
                // Takes the pages out of the window so the settings tab can host them again.
                // Setting the field to null lets the check in TabItmSettings_Selected pass.
                SettingsWnd.stkpnlSettingsContent.Children.Remove(App.MWPSettings);
                SettingsWnd = null;
            }
            if (TabItmInbox.IsSelected)
            {
                // If the inbox is already selected, no Selected event fires, so it is called with
                // null to apply settings changes now.
                TabItmInbox_Selected(null, null);
            }
        }

        #endregion
    }
}
