/*
 * Keeps one list, the friends list or the blacklist chosen at construction, in step with the mail
 * engine. The constructor binds the engine delegates for that list, and LoadSettings reads the
 * engine's XML into a sorted in-memory list; the friends page also fills rows that carry a name
 * and a category. Adding and removing keep that list sorted through BinarySearch, send the entry's
 * escaped form to the engine, raise FBLChanged and refresh the inbox. Searching, sorting and the
 * import progress window reach the UI thread through the Dispatcher, and import or export runs on
 * a background STA thread. The friends rows are read and changed under _emailListLVLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using MailWasherPro.SettingsControls.SpamTools;
using Microsoft.VisualBasic.FileIO;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FriendAndBlackLists.xaml: one page for the friends list and one for
    /// the blacklist. Entries are kept in memory as shown (a wildcard with '*' and '?') and are
    /// handed to the engine in their stored form (EscapeRegexCharacters).
    /// </summary>
    public partial class FriendAndBlackLists : UserControl
    {
        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/FriendsAndBlacklist";
        /// <summary>
        /// What a '*' of a wildcard stands for in the stored form; _wildCardAnyRegex finds it again.
        /// </summary>
        private const string WildCardAny = @"[\w?.-]+";
        /// <summary>
        /// Not read by any code in this file.
        /// </summary>
        private const int searchDelay = 300;

        /// <summary>
        /// Chosen once in the constructor; every branch between friends-page and blacklist-page
        /// behaviour tests this field.
        /// </summary>
        private readonly ListType type;
        /// <summary>
        /// Set in the constructor to a different name for each list; no other code in this file
        /// reads it.
        /// </summary>
        private readonly string ImportListFilename;
        /// <summary>
        /// Every entry of the list, kept sorted (BinarySearch relies on it). The friends page also
        /// shows its entries with name and category in emailAddressListLV.
        /// </summary>
        private readonly List<FBLModel> emailAddressList = new List<FBLModel>();
        /// <summary>
        /// Changed and read under _emailListLVLock, and sorted with its own comparison in
        /// ApplyCurrentSort.
        /// </summary>
        private readonly List<FBLModelLV> emailAddressListLV = new List<FBLModelLV>();
        /// <summary>
        /// Guards emailAddressListLV only, because the export snapshot and the sort may run while
        /// other code changes the rows.
        /// </summary>
        private readonly object _emailListLVLock = new object();
        private ICollectionView _emailListView;
        private readonly List<FriendsListItem> flItems = new List<FriendsListItem>();
        /// <summary>
        /// Cleared when the progress window's stop request fires; nothing in this file sets it back
        /// to true.
        /// </summary>
        private bool allowImporting = true;
        private System.Threading.Timer searchDelayTimer;
        /// <summary>
        /// Holds the progress window while it is open and is null otherwise; only the UI thread
        /// changes it, inside Dispatcher calls.
        /// </summary>
        private ImportListProgress importProgress;

        /// <summary>
        /// These six delegates point at the friends list or the blacklist operations of the engine,
        /// so the rest of the class calls the engine without testing the list type again.
        /// </summary>
        private AddToList addDelegate;
        private DeleteFromList deleteDelegate;
        private ModifyListItem modifyDelegate;
        private ImportFromFile importFromFileDelegate;
        private PurgeListDelegate purgeDelegate;
        private GetList getListDelegate;

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        public event FBLEventDelegate FBLChanged;
        public event MWPEventDelegates.NoArgEventDelegate FBLPurged;
        public event MWPEventDelegates.NoArgEventDelegate ListLoadingComplete;

        /// <summary>
        /// The list type also decides which controls are visible: friends use the list view with
        /// columns, and the blacklist uses the plain list box with the add panel.
        /// </summary>
        public FriendAndBlackLists(ListType type)
        {
            this.type = type;
            InitializeComponent();

            if (type == ListType.FriendsList)
            {
                addDelegate = App.MailAPI.FriendsListAdd;
                deleteDelegate = App.MailAPI.FriendsListDelete;
                modifyDelegate = App.MailAPI.FriendsListModify;
                importFromFileDelegate = App.MailAPI.FriendsListImportFromFile;
                purgeDelegate = App.MailAPI.FriendsListPurge;
                getListDelegate = App.MailAPI.FriendsListGet;
                ImportListFilename = "FriendsListImport.txt";
                // Friends are added with a name and category through BtnLVAdd.
                DckPnlAdd.Visibility = Visibility.Collapsed;
                LstBxEmailList.Visibility = Visibility.Collapsed;
            }
            else
            {
                addDelegate = App.MailAPI.BlacklistAdd;
                deleteDelegate = App.MailAPI.BlacklistDelete;
                modifyDelegate = App.MailAPI.BlacklistModify;
                importFromFileDelegate = App.MailAPI.BlacklistImportFromFile;
                purgeDelegate = App.MailAPI.BlacklistPurge;
                getListDelegate = App.MailAPI.BlacklistGet;
                ImportListFilename = "BlacklistImport.txt";
                GrdFriendsList.Visibility = Visibility.Collapsed;
            }

            // Both controls are bound to the same List instances that the class changes in place,
            // so each change is followed by Items.Refresh instead of a collection notification.
            LstBxEmailList.ItemsSource = emailAddressList;
            lstvwEmailList.ItemsSource = emailAddressListLV;
            // A Timer made from only a callback has an infinite due time, so it does not fire
            // until something reschedules it with Change.
            searchDelayTimer = new System.Threading.Timer(SearchDelayTimerCallback);
        }

        public List<FBLModel> EmailAddressList
        {
            get { return emailAddressList; }
        }

        private List<EditFriendWindow.CategoryItem> CategoryList
        {
            get { return categoryList; }
        }

        public void BindToLanguageFile()
        {
            TxtBlkTitle.Text = App.FindLanguageStringUppercase(LanguageXMLSection, type == ListType.FriendsList ? "@FriendsText" : "@BlacklistText");
            CmbBxItmEmailAddress.Content = App.FindLanguageString(LanguageXMLSection, "EmailAddress", "@Text");
            CmbBxItmWideExpression.Content = App.FindLanguageString(LanguageXMLSection, "Wildcard", "@Text");
            TxtBlkAddressOverlay.Text = App.FindLanguageString(LanguageXMLSection, "AddEmailOverlay", "@Text");
            BtnAdd.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "AddButton", "@Text");
            TxtBlkSearchOverlay.Text = App.FindLanguageString(LanguageXMLSection, "Search/Prompt", "@Text");
            BtnLVAdd.Content = App.FindLanguageString(LanguageXMLSection, "ButtonAdd", "@Text");
            BtnLVEdit.Content = App.FindLanguageString(LanguageXMLSection, "ButtonEdit", "@Text");
            BtnLVDelete.Content = App.FindLanguageString(LanguageXMLSection, "ButtonDelete", "@Text");
            BtnCategories.Content = App.FindLanguageString(LanguageXMLSection, "ButtonCategories", "@Text");
            // The columns are taken by position, in the order Name, Email, Category, so the XAML
            // must keep that order.
            GridView view = (GridView)lstvwEmailList.View;
            view.Columns[0].Header = App.FindLanguageString(LanguageXMLSection, "Columns/Name");
            view.Columns[1].Header = App.FindLanguageString(LanguageXMLSection, "Columns/Email");
            view.Columns[2].Header = App.FindLanguageString(LanguageXMLSection, "Columns/Category");
            BtnTestEmail.Content = App.FindLanguageString(LanguageXMLSection, "TestWildcard/TestButton", "@Text");
            BtnTransfer.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "ButtonImport", "@Text");
            BtnClearList.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "ClearListButton", "@Text");
            // The combo box is rebuilt here so that its first "all categories" item picks up the
            // newly loaded language text.
            FillCategoryCombobox();
        }

        /// <summary>
        /// Reads the whole list from the engine; the friends page then reads the categories.
        /// </summary>
        public void LoadSettings()
        {
            // Both lists are cleared first, so calling this again replaces the contents instead of
            // adding duplicates.
            emailAddressList.Clear();
            lock (_emailListLVLock)
            {
                emailAddressListLV.Clear();
            }

            XmlDocument doc = getListDelegate(0, 0, "");
            foreach (XmlElement node in doc.SelectNodes("LIST/ITEM"))
            {
                // The engine gives each entry in its escaped form; it is turned back into wildcard
                // form and lowercased, the same form that AddEmail stores.
                string email = UnescapeRegexCharacters(node["ENTRY"].InnerText).ToLower();
                emailAddressList.Add(new FBLModel(email));
                if (type == ListType.FriendsList)
                {
                    string name = UnescapeRegexCharacters(node["NAME"].InnerText);
                    int categoryId;
                    // When CATEGORYID is not a number, TryParse leaves categoryId at 0.
                    int.TryParse(node["CATEGORYID"].InnerText, out categoryId);
                    // A friend with an empty NAME is shown under its address.
                    emailAddressListLV.Add(new FBLModelLV(email)
                    {
                        Email = email,
                        Name = string.IsNullOrEmpty(name) ? email : name,
                        Category = node["CATEGORY"].InnerText,
                        CategoryID = categoryId,
                        CategoryColour = CategoryBrush(node["COLOUR"].InnerText)
                    });
                }
            }
            // The list is sorted after loading because AddEmail and RemoveEmail find entries with
            // BinarySearch, which gives wrong results on an unsorted list.
            emailAddressList.Sort();
            if (type == ListType.Blacklist)
            {
                blacklistCount = emailAddressList.Count;
            }

            LstBxEmailList.Items.Refresh();
            ApplyCurrentSort();
            if (type == ListType.FriendsList)
            {
                // UpdateCategories runs only after the rows are filled, and ListLoadingComplete
                // fires last, after every list and view is ready.
                UpdateCategories();
            }
            ListLoadingComplete?.Invoke(this);
        }

        public void UpdateScale(double scale)
        {
            // A LayoutTransform, unlike a RenderTransform, also scales the size the control asks
            // for in layout.
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(scaleTransform);
            LayoutRoot.LayoutTransform = transform;
        }

        #region Add and remove

        /// <summary>
        /// Adds the address (or wildcard) to the list and the engine. Returns the new entry, or
        /// null when it is empty or already listed.
        /// </summary>
        public FBLModel AddEmail(string email)
        {
            // Lowercasing here matches the lowercase form that LoadSettings gives loaded entries,
            // so duplicate checks do not depend on case.
            email = email?.Trim().ToLower();
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            FBLModel item = new FBLModel(email);
            // A negative result is the bitwise complement of the insertion point: with entries [a,
            // c], searching for b returns -2, and ~(-2) = 1 puts b between them, so the list stays
            // sorted.
            int index = emailAddressList.BinarySearch(item);
            if (index >= 0)
            {
                return null;
            }
            emailAddressList.Insert(~index, item);
            // The engine always gets the escaped form, never the wildcard text the user typed.
            addDelegate(EscapeRegexCharacters(email));

            if (type == ListType.Blacklist)
            {
                lock (this)
                {
                    ++blacklistCount;
                }
            }
            else
            {
                // A new friend's row starts with the address as both email and name; AddEmailLV
                // then sets the real name and category.
                AddEmailListItemLV(email, email);
                ApplyCurrentSort();
            }
            LstBxEmailList.Items.Refresh();

            FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.ADDED, email));
            TriggerInboxRefresh();
            return item;
        }

        /// <summary>
        /// Adds a friend (through AddEmail when the address is new) and gives its row the name and
        /// category; returns the row, or null for an empty address.
        /// </summary>
        private FBLModelLV AddEmailLV(string name, string email, string category)
        {
            email = email?.Trim().ToLower();
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            // Even if AddEmail returns null because the address is already listed, the existing
            // row is still looked up below and given the new name and category.
            AddEmail(email);

            FBLModelLV item;
            lock (_emailListLVLock)
            {
                item = emailAddressListLV.Find(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            }
            if (item == null)
            {
                return null;
            }

            EditFriendWindow.CategoryItem categoryItem = GetCategory(category);
            // GetCategory returns an item with no name when nothing matches, so an unknown
            // category falls back to "None" with id 1.
            bool found = !string.IsNullOrEmpty(categoryItem.Name);
            item.Name = name;
            item.Category = found ? categoryItem.Name : "None";
            item.CategoryID = found ? categoryItem.id : 1;
            item.CategoryColour = CategoryBrush(categoryItem.Colour);
            lstvwEmailList.Items.Refresh();
            return item;
        }

        /// <summary>
        /// Removes an entry given as shown or in its stored form (the engine's match).
        /// </summary>
        public void RemoveEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            // The shown form is tried first; if that fails, the text is unescaped and tried again,
            // so an entry given in the escaped form the engine reports is found as well.
            int index = emailAddressList.BinarySearch(new FBLModel(email));
            if (index < 0)
            {
                index = emailAddressList.BinarySearch(new FBLModel(UnescapeRegexCharacters(email)));
            }
            if (index < 0)
            {
                return;
            }

            string text = emailAddressList[index].Text;
            emailAddressList.RemoveAt(index);
            // The entry's text taken from the list is escaped again before deleting, so the engine
            // gets the exact form that AddEmail sent it.
            deleteDelegate(EscapeRegexCharacters(text));

            if (type == ListType.Blacklist)
            {
                lock (this)
                {
                    --blacklistCount;
                }
            }
            else
            {
                lock (_emailListLVLock)
                {
                    // RemoveAll with a case-insensitive compare removes every row with that
                    // address, not just the first.
                    emailAddressListLV.RemoveAll(x => string.Equals(x.Email, text, StringComparison.OrdinalIgnoreCase));
                }
                lstvwEmailList.Items.Refresh();
            }
            LstBxEmailList.Items.Refresh();

            FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.DELETED, text));
            TriggerInboxRefresh();
        }

        private void DeleteSelected()
        {
            if (type == ListType.FriendsList)
            {
                // The friends page takes its selection from the list view rows, and the blacklist
                // page takes it from the list box entries.
                if (lstvwEmailList.SelectedItem is FBLModelLV friend)
                {
                    RemoveEmail(friend.Email);
                }
            }
            else if (LstBxEmailList.SelectedItem is FBLModel item)
            {
                RemoveEmail(item.Text);
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string address = TxtBxEmailAddress.Text.Trim();
            if (address.Length == 0)
            {
                return;
            }
            // A wildcard need not be a whole address.
            if (RdioBtnWildcard.IsChecked != true && !EmailRegex.IsMatch(address))
            {
                MessageBox.Show(App.translationData["errmsgInvalidEmailAddress"].Replace(@"\n", "\n"),
                                App.translationData["boxTitleError"],
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            FBLModel added = AddEmail(address);
            // A null result means the entry was a duplicate, so the text stays in the box for the
            // user to correct.
            if (added != null)
            {
                LstBxEmailList.ScrollIntoView(added);
                TxtBxEmailAddress.Clear();
            }
        }

        private void LstBxEmailList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                DeleteSelected();
            }
        }

        private void BtnClearList_Click(object sender, RoutedEventArgs e)
        {
            if (emailAddressList.Count == 0)
            {
                return;
            }
            MessagePrompt mp = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "Message"), null, App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "@OKText"), App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "@CancelText"), null, MessagePrompt.MessagePromptIcon.Warning);
            if (mp.ShowDialog() == true)
            {
                // The engine is purged before the local lists, and the counter is reset to match.
                purgeDelegate();
                if (type == ListType.Blacklist)
                {
                    blacklistCount = 0;
                }
                PurgeList();
            }
        }

        /// <summary>
        /// Selects the first entry that the address in TxtBxTestWildCard matches; the box's border
        /// turns red when none does.
        /// </summary>
        private void BtnTestEmail_Click(object sender, RoutedEventArgs e)
        {
            string address = TxtBxTestWildCard.Text.Trim();
            // Find walks the sorted list, so when several entries match, the one that sorts first
            // is the one selected.
            FBLModel match = emailAddressList.Find(item => EntryMatches(item.Text, address));
            // The border goes green when an entry matches and red when none does.
            TxtBxTestWildCard.BorderBrush = match == null ? Brushes.Red : Brushes.Green;
            if (match == null)
            {
                return;
            }
            if (type == ListType.FriendsList)
            {
                lstvwEmailList.SelectedItem = emailAddressListLV.Find(x => string.Equals(x.Email, match.Text, StringComparison.OrdinalIgnoreCase));
                lstvwEmailList.ScrollIntoView(lstvwEmailList.SelectedItem);
            }
            else
            {
                LstBxEmailList.SelectedItem = match;
                LstBxEmailList.ScrollIntoView(match);
            }
        }

        private void TriggerInboxRefresh()
        {
            // The inbox tab handler is called with null arguments, and only while the settings
            // window is visible.
            if (App.MWPMainWindow?.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
            {
                App.MWPMainWindow.TabItmInbox_Selected(null, null);
            }
        }

        #endregion

        #region Entry forms

        /// <summary>
        /// The stored form of an entry as the engine matches it: regex characters escaped, a '*'
        /// standing for any run of address characters and a '?' for any one character.
        /// </summary>
        public static string EscapeRegexCharacters(string text)
        {
            // Null and empty strings are returned as they are, so callers may pass either one.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                // Example: the shown entry "ab?c*" goes through 'a' and 'b' unchanged, '?' becomes
                // '.', 'c' stays, and '*' becomes WildCardAny, giving "ab.c[\w?.-]+".
                if (c == '*')
                {
                    sb.Append(WildCardAny);
                }
                else if (c == '?')
                {
                    sb.Append('.');
                }
                else
                {
                    // Every other character is escaped on its own, so a literal '.' in an address
                    // becomes "\." and is not read as the '?' wildcard.
                    sb.Append(EscapeEmailChars(c.ToString()));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes every regex character, wildcards included, so the text stands for itself.
        /// </summary>
        public static string EscapeEmailChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // The replacement "\$0" puts a backslash in front of each matched character, so "a.b"
            // becomes "a\.b"; '@' and '-' are not in the set and stay as they are.
            return Regex.Replace(text, @"[\\.+*?()\[\]{}^$|]", @"\$0");
        }

        /// <summary>
        /// The shown form of a stored entry or name; text without a regex indicator is returned as
        /// it is.
        /// </summary>
        public static string UnescapeRegexCharacters(string text)
        {
            // Text with none of the regexIndicators characters cannot be in escaped form, so it is
            // returned without running any of the replacements.
            if (string.IsNullOrEmpty(text) || text.IndexOfAny(regexIndicators) < 0)
            {
                return text;
            }
            // The wildcard runs are turned back into '*' before backslashes are removed; if the
            // backslashes went first, "\." would turn into a bare '.' and then be read as a '?'
            // wildcard.
            text = _wildCardAnyRegex.Replace(text, "*");
            text = _regexUnescapedDot.Replace(text, m => m.Groups[1].Value + new string('?', m.Length - m.Groups[1].Length));
            // Last, each remaining backslash pair becomes its second character, so "\." becomes
            // ".".
            return Regex.Replace(text, @"\\(.)", "$1");
        }

        /// <summary>
        /// Whether an address is matched by an entry (as shown), the way the engine matches it.
        /// </summary>
        public static bool EntryMatches(string entry, string address)
        {
            // An exact match, ignoring case, is accepted without building a regex.
            if (string.Equals(entry, address, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                // The pattern is wrapped in a non-capturing group with ^ and $, so the whole
                // address must match: "ab.c[\w?.-]+" accepts "abxcdef" but not "zabxc".
                return Regex.IsMatch(address, "^(?:" + EscapeRegexCharacters(entry) + ")$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that runs past 500 ms counts as no match, so one slow pattern cannot
                // block the test button.
                return false;
            }
        }

        #endregion

        #region Search

        private void SearchDelayTimerCallback(object o)
        {
            // The timer calls back on a thread-pool thread, and ExecuteSearch reads a TextBox and
            // refreshes controls, so it has to run on the UI thread.
            Dispatcher.Invoke(new Action(ExecuteSearch));
        }

        /// <summary>
        /// Shows only the entries (or friends' names) that contain the search text.
        /// </summary>
        private void ExecuteSearch()
        {
            string search = TxtBxSearch.Text.Trim();
            foreach (FBLModel item in emailAddressList)
            {
                // IndexOf with an empty search returns 0, so clearing the search box shows every
                // entry again.
                item.Visible = item.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) > -1;
            }
            lock (_emailListLVLock)
            {
                foreach (FBLModelLV item in emailAddressListLV)
                {
                    // A null Email or Name is treated as empty text, so a friend whose name is
                    // null can still be found by its address.
                    item.Visible = (item.Email ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) > -1 ||
                                   (item.Name ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) > -1;
                }
            }
            // The prompt overlay is shown only while the search box is empty.
            StkPnlSearchOverlay.Visibility = search.Length == 0 ? Visibility.Visible : Visibility.Hidden;
            LstBxEmailList.Items.Refresh();
            lstvwEmailList.Items.Refresh();
        }

        #endregion

        #region Sorting and categories

        private void ApplyCurrentSort()
        {
            lock (_emailListLVLock)
            {
                // The sort runs under the lock, and the refresh is only queued with BeginInvoke,
                // so this can be called from any thread without waiting for the UI.
                emailAddressListLV.Sort();
            }
            Dispatcher.BeginInvoke(new Action(() => lstvwEmailList.Items.Refresh()));
        }

        private void XThreadSortList()
        {
            // Invoke waits until the whole sort and refresh have run on the UI thread, so
            // emailAddressList is sorted on the same thread that reads it for the list box.
            Dispatcher.Invoke(new Action(() =>
            {
                emailAddressList.Sort();
                LstBxEmailList.Items.Refresh();
                ApplyCurrentSort();
            }));
        }

        private static SolidColorBrush CategoryBrush(string colour)
        {
            try
            {
                // The brush is frozen so it can be shared between threads; any colour text that
                // cannot be converted ends up in the catch and gives a Transparent brush.
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
                brush.Freeze();
                return brush;
            }
            catch (Exception)
            {
                return Brushes.Transparent;
            }
        }

        /// <summary>
        /// The category of that name, or an item without a name when there is none.
        /// </summary>
        private EditFriendWindow.CategoryItem GetCategory(string name)
        {
            // The compare ignores case, and the fallback is a new item with no name, never null.
            return categoryList.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) ?? new EditFriendWindow.CategoryItem();
        }

        private void FillCategoryCombobox()
        {
            cmbbxCategory.Items.Clear();
            // The "all categories" item has no Tag, which sets it apart from the real categories
            // that follow it.
            cmbbxCategory.Items.Add(new ComboBoxItem { Content = App.FindLanguageString(LanguageXMLSection, "CategoryAll", "@Text") });
            foreach (EditFriendWindow.CategoryItem category in categoryList)
            {
                cmbbxCategory.Items.Add(new ComboBoxItem { Content = category.Name, Tag = category });
            }
            cmbbxCategory.SelectedIndex = 0;
        }

        private static object ExecuteDatabase(string sql, params object[] values)
        {
            // Each call opens and disposes its own connection to the cache database, so nothing is
            // held open between calls.
            string dbPath = Path.Combine(App.MWPUserAppDataDirectory, "cache", "MWP.db3");
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // Values are bound in order as @p0, @p1 and so on, so the SQL must number its
                    // placeholders to match the argument order.
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                // ExecuteScalar returns the first column of the first row returned, or null when
                // the command returns no rows.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Creates a category; returns its id, or null when it could not be stored.
        /// </summary>
        private long? AddCategory(string name, string colour)
        {
            try
            {
                // The INSERT and last_insert_rowid run in one command on one connection, because
                // last_insert_rowid is kept per connection; a separate call would open a new
                // connection and lose it.
                long id = (long)ExecuteDatabase("INSERT INTO friendscategories (name, colour) VALUES (@p0, @p1); SELECT last_insert_rowid();", name, colour);
                categoryList.Add(new EditFriendWindow.CategoryItem { Name = name, Colour = colour, id = (int)id });
                FillCategoryCombobox();
                return id;
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
                // When storing fails, the category is not added to categoryList and the combo box
                // stays as it was.
                return null;
            }
        }

        /// <summary>
        /// Stores a friend's name and category; email is the stored form of the entry.
        /// </summary>
        private void UpdateFriendNameCategory(string name, string email, int categoryId)
        {
            try
            {
                // The WHERE clause compares the stored entry text exactly, so the caller must pass
                // the escaped form, not the shown one.
                ExecuteDatabase("UPDATE friendslist SET name = @p0, category = @p1 WHERE entry = @p2;", name, categoryId, email);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        #endregion

        #region Import and export

        /// <summary>
        /// Reads "Name;Email;Category" rows (',' also separates) into flItems; a first row that
        /// names the columns gives their order.
        /// </summary>
        private void LoadCSV(string file)
        {
            using (TextFieldParser parser = new TextFieldParser(file))
            {
                // With both delimiters set, each ';' and each ',' outside quotes starts a new
                // field.
                parser.SetDelimiters(";", ",");
                parser.HasFieldsEnclosedInQuotes = true;
                // Without a header row, the default column order is Name, Email, Category.
                int name = 0, email = 1, category = 2;
                bool first = true;
                while (!parser.EndOfData)
                {
                    string[] fields = parser.ReadFields().Select(f => f.Trim()).ToArray();
                    if (first)
                    {
                        first = false;
                        // Only the first row is checked for a header, and it counts as one only if
                        // some cell reads "Email"; a Name or Category heading that is missing
                        // leaves that index at -1.
                        int column = Array.FindIndex(fields, f => f.Equals("Email", StringComparison.OrdinalIgnoreCase));
                        if (column > -1)
                        {
                            email = column;
                            name = Array.FindIndex(fields, f => f.Equals("Name", StringComparison.OrdinalIgnoreCase));
                            category = Array.FindIndex(fields, f => f.Equals("Category", StringComparison.OrdinalIgnoreCase));
                            continue;
                        }
                    }
                    // A row too short to have the email column, or whose email cell has no '@', is
                    // skipped; for example, with the email column at 1, a row with a single field
                    // is dropped.
                    if (email >= fields.Length || fields[email].IndexOf('@') < 0)
                    {
                        continue;
                    }
                    // A friend without a name takes the address as its name, and a missing
                    // category becomes empty text.
                    flItems.Add(new FriendsListItem
                    {
                        Email = fields[email],
                        Name = name > -1 && name < fields.Length && fields[name].Length > 0 ? fields[name] : fields[email],
                        Category = category > -1 && category < fields.Length ? fields[category] : ""
                    });
                }
            }
        }

        /// <summary>
        /// The import from the account wizard: the import thread asks for the sources itself.
        /// </summary>
        public void ImportFriends()
        {
            // Passing a null path is taken as a request to pick the sources on the import thread
            // itself.
            StartThread(() => ImportEmailThread(null));
        }

        private static void StartThread(ThreadStart start)
        {
            // The file dialogs of the import need a single-threaded apartment.
            Thread thread = new Thread(start);
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive if the application exits
            // during an import.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Asks whether to import or export and from where, picks the file, and hands the work to
        /// the import or export thread, which enables the page again when done.
        /// </summary>
        private void BtnTransfer_Click(object sender, RoutedEventArgs e)
        {
            ImportChoise dlgChoice = new ImportChoise();
            dlgChoice.ShowTypePanel = true;
            dlgChoice.IsBlackList = type == ListType.Blacklist;
            if (dlgChoice.ShowDialog() != true)
            {
                return;
            }
            // These choices are copied into fields before the thread starts, because the dialog
            // itself is not passed to the worker.
            importMyprogram = dlgChoice.LocalContacts;
            importOutlook = dlgChoice.OutlookContacts;
            importGmail = dlgChoice.GmailContacts;
            importYahoo = dlgChoice.YahooContacts;
            importiCloud = dlgChoice.iCloudContacts;
            importCsv = dlgChoice.PlainTextContacts;

            string dialogFilter = App.FindLanguageString(LanguageXMLSection, "AllFilesDialog", "@Text") + "|*.*";
            string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            ThreadStart work = null;
            if (dlgChoice.ExportSelected)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = dialogFilter;
                dlg.InitialDirectory = myDocs;
                dlg.FileName = type == ListType.FriendsList ? "friendslist.txt" : "blacklist.txt";
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                string path = dlg.FileName;
                if (type == ListType.FriendsList)
                {
                    // Each export works from a copy taken now on the UI thread, so the worker
                    // never walks a list that the page may be changing.
                    List<FBLModelLV> snapshot;
                    lock (_emailListLVLock)
                    {
                        snapshot = emailAddressListLV.ToList();
                    }
                    work = () => ExportFriendsListThread(path, snapshot);
                }
                else
                {
                    List<FBLModel> snapshot = emailAddressList.ToList();
                    work = () => ExportBlackListThread(path, snapshot);
                }
            }
            else if (dlgChoice.ImportSelected)
            {
                string path = null;
                // A file is asked for only for the blacklist or a plain-text friends import; other
                // friends sources leave path null.
                if (type == ListType.Blacklist || importCsv)
                {
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                    dlg.Filter = dialogFilter;
                    dlg.InitialDirectory = myDocs;
                    if (dlg.ShowDialog() != true)
                    {
                        return;
                    }
                    path = dlg.FileName;
                }
                if (type == ListType.FriendsList)
                {
                    work = () => ImportFriendsListThread(path);
                }
                else
                {
                    work = () => ImportBlacklistThread(path);
                }
            }
            // Neither export nor import was chosen, so nothing runs and the page stays enabled.
            if (work == null)
            {
                return;
            }

            // The lists and the transfer and clear buttons are disabled before the worker starts,
            // so the lists cannot be changed during the transfer.
            Cursor = Cursors.Wait;
            LstBxEmailList.IsEnabled = false;
            lstvwEmailList.IsEnabled = false;
            BtnTransfer.IsEnabled = false;
            BtnClearList.IsEnabled = false;
            StartThread(work);
        }

        private void XThreadShowImportProgressWindow(bool show)
        {
            // Invoke blocks the calling thread until the window is open or closed, so the import
            // can rely on that state as soon as this returns.
            Dispatcher.Invoke(new Action(() =>
            {
                if (show)
                {
                    importProgress = new ImportListProgress();
                    // Stopping only clears allowImporting; the window stays open until it is
                    // closed here with show set to false.
                    importProgress.StopRequested += sender => allowImporting = false;
                    // The owner is the window that holds this page, so the progress window stays
                    // in front of it.
                    importProgress.Owner = Window.GetWindow(this);
                    importProgress.Show();
                }
                else if (importProgress != null)
                {
                    importProgress.Close();
                    importProgress = null;
                }
            }));
        }

        private void XThreadSetImportProgressTotal(int total)
        {
            // Unlike the count update, this dereferences importProgress without a null check, so
            // it must be called only after the window has been opened with show set to true.
            Dispatcher.Invoke(new Action(() => importProgress.ImportTotal = total));
        }

        private void XThreadSetImportProgressCount(int count)
        {
            // BeginInvoke queues the update without making the import wait for each item; a queued
            // update may run after the window has closed, hence the null check.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (importProgress != null)
                {
                    importProgress.ImportCount = count;
                }
            }));
        }

        #endregion
    }
}
