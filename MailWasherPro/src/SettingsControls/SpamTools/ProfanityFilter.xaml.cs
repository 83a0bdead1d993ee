/*
 * Runs a WPF settings panel for a word list kept in a text file under the user app-data directory,
 * plus a few on/off filter options kept in an XML settings file. The static array badWords (lines
 * as read from the file) and the static sorted list profanityList (one PFModel per distinct entry)
 * are shared by every instance and by the static scanners FindProfanity and FindSimpleProfanity.
 * Loading the control rebuilds profanityList from badWords, reading the file first if needed. Add,
 * edit, delete and clear act on profanityList, and hiding the control copies it back into badWords
 * and the file. Search typing arms a timer whose callback filters entries on the UI thread, and
 * the option check boxes are read by LoadSettings and written by the save button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro.SettingsControls.SpamTools
{
    public partial class ProfanityFilter : UserControl
    {
        /// <summary>
        /// Root path for every App.FindLanguageString lookup in this control.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/Profanitylist";

        /// <summary>
        /// Kept sorted by PFModel.CompareTo (ordinal, ignoring case), because AddProfanity,
        /// LoadList and the edit handler rely on BinarySearch over it. It stays null until
        /// UserControl_Loaded or LoadList creates it, and the list box's ItemsSource is this same
        /// object.
        /// </summary>
        private static List<PFModel> profanityList;
        /// <summary>
        /// Delay in milliseconds between the last search keystroke and the search.
        /// </summary>
        private const int searchDelay = 300;
        /// <summary>
        /// Built with only a callback, so its due time and period are infinite; it fires only after
        /// TxtBxSearch_TextChanged arms it.
        /// </summary>
        private System.Threading.Timer searchDelayTimer;
        /// <summary>
        /// Set while a timer callback is running a search, so a callback that arrives during that
        /// search is dropped instead of queued.
        /// </summary>
        private bool searchInProgress = false;

        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent to show, default or reset the help text for
        /// whatever the mouse or focus is on.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Static, so the reminder text comes from the most recent BindToLanguageFile call of any
        /// instance; DisplayUnsavedReminder shows it.
        /// </summary>
        private static string unsavedReminder;

        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// While false, SettingsChangedEvent and CheckBoxEnableProfanFilter_Click do nothing;
        /// LoadSettings clears it while it sets controls from the file.
        /// </summary>
        private bool enableChangedEvents = true;
        /// <summary>
        /// Grows with every descendant visual that EnumVisual visits.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        public ProfanityFilter()
        {
            // InitializeComponent must run first because BindToLanguageFile writes into named
            // elements that it creates.
            this.InitializeComponent();
            BindToLanguageFile();
            searchDelayTimer = new System.Threading.Timer(SearchDelayTimerCallback);
        }

        /// <summary>
        /// Signature of ProfanityChanged; the args carry ADDED, DELETED or MODIFIED and the entry
        /// text.
        /// </summary>
        public delegate void ProfanityEventDelegate(ProfanityEventArgs args);

        public event ProfanityEventDelegate ProfanityChanged;

        private delegate string PurgeList();

        /// <summary>
        /// Raised with this control as sender after the clear-list confirmation empties the list.
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate ProfanityPurged;

        /// <summary>
        /// Raised with false when a setting changes and is unsaved, and with true after the options
        /// are written.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;

        /// <summary>
        /// The timer callback runs on a thread-pool thread, but ExecuteSearch touches UI elements,
        /// so it is marshalled to the dispatcher. Dispatcher.Invoke is synchronous, so the caller's
        /// searchInProgress flag stays set until the search has finished.
        /// </summary>
        private void XThreadExecuteSearch()
        {
            if (!App.IsMainThread)
            {
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(ExecuteSearch));
            }
            else
            {
                ExecuteSearch();
            }
        }

        /// <summary>
        /// Timer entry point; the state argument is not used.
        /// </summary>
        private void SearchDelayTimerCallback(object o)
        {
            if (!searchInProgress)
            {
                searchInProgress = true;
                XThreadExecuteSearch();
                searchInProgress = false;
            }
        }

        /// <summary>
        /// Filters by setting each entry's Visible flag and refreshing the list, without removing
        /// anything from profanityList. Matching uses IndexOf(string), which is case-sensitive and
        /// culture-aware. For entries "abc", "xab" and "cd", the search "ab" leaves two visible and
        /// a transparent border; the search "zz" leaves none and turns the border red.
        /// </summary>
        private void ExecuteSearch()
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;
            string searchStr = TxtBxSearch.Text;
            int itemsVisibleCount = 0;
            if (string.IsNullOrEmpty(searchStr))
            {
                // An empty search shows every entry again and counts all of them as visible.
                ResetItemVisibility();
                itemsVisibleCount = profanityList.Count;
                LstBxProfanList.Items.Refresh();
            }
            else
            {
                // update visibility status of individual matches
                foreach (PFModel val in profanityList)
                {
                    if (val.Text.IndexOf(searchStr) > -1)
                    {
                        val.Visible = true;
                        itemsVisibleCount++;
                    }
                    else
                    {
                        val.Visible = false;
                    }
                }
                LstBxProfanList.Items.Refresh();
                // Items[0] is the first entry in the whole list, whatever its Visible flag, so
                // this scrolls to the top.
                if (LstBxProfanList.Items.Count > 0)
                {
                    LstBxProfanList.ScrollIntoView(LstBxProfanList.Items[0]);
                }
            }

            // The border is hidden when there is no search text and is drawn red only when a
            // non-empty search matched nothing.
            if (string.IsNullOrEmpty(searchStr))
            {
                BdrSearchBorder.Visibility = Visibility.Hidden;
            }
            else
            {
                BdrSearchBorder.Visibility = Visibility.Visible;
                if (itemsVisibleCount == 0)
                {
                    BdrSearchBorder.BorderBrush = Brushes.Red;
                }
                else
                {
                    BdrSearchBorder.BorderBrush = Brushes.Transparent;
                }
            }
            // Null drops the local wait cursor, so the inherited cursor is used again.
            this.Cursor = null;
        }

        /// <summary>
        /// Marks every entry visible; the caller refreshes the list.
        /// </summary>
        private void ResetItemVisibility()
        {
            foreach (PFModel val in profanityList)
            {
                val.Visible = true;
            }
        }

        /// <summary>
        /// Returns the new entry, or null when an entry equal to it ignoring case already exists.
        /// The stored text is lowercased, but the ADDED event carries the text exactly as passed.
        /// With ["bad","worse"], adding "Bad" finds "bad" at index 0 and returns null with no
        /// event. An empty string is accepted here; the Add button is disabled for empty input by
        /// TxtBxProfan_TextChanged.
        /// </summary>
        public PFModel AddProfanity(string profanity)
        {
            PFModel profanityObj = new PFModel();
            profanityObj.Text = profanityObj.OldText = profanity.ToLower();
            profanityObj.Visible = true;
            if (profanityList.BinarySearch(profanityObj) < 0)
            {
                profanityList.Add(profanityObj);
                // The entry is appended and then the list is re-sorted, which keeps the order that
                // BinarySearch needs.
                profanityList.Sort();
                // profanityList is a plain List and sends no change notifications, so the bound
                // list box is redrawn by hand after each edit.
                LstBxProfanList.Items.Refresh();
                if (ProfanityChanged != null)
                {
                    // An exception thrown by a subscriber is logged, so the entry still counts as
                    // added.
                    try
                    {
                        ProfanityChanged(new ProfanityEventArgs(ProfanityEventArgs.ModifyType.ADDED, profanity));
                    }
                    catch (Exception exp)
                    {
                        App.LogExceptionError(exp);
                    }
                }
                return profanityObj;
            }
            return null;
        }

        /// <summary>
        /// On success the new entry is scrolled into view and the input box is cleared; on a
        /// duplicate the typed text stays in the box.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string profanity = TxtBxProfanWord.Text;
            PFModel addedProfanity = AddProfanity(profanity);
            if (addedProfanity != null)
            {
                LstBxProfanList.ScrollIntoView(addedProfanity);
                TxtBxProfanWord.Clear();
            }
        }

        /// <summary>
        /// Does nothing for an empty list. The file is not written here;
        /// UserControl_IsVisibleChanged writes the emptied list when the control is hidden.
        /// </summary>
        private void BtnClearList_Click(object sender, RoutedEventArgs e)
        {
            if (profanityList.Count > 0)
            {
                MessagePrompt mp = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "Message"), null, App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "@OKText"), App.FindLanguageString(LanguageXMLSection, "ClearListButton/Confirmation", "@CancelText"), null, MessagePrompt.MessagePromptIcon.Warning);
                // ShowDialog returns a nullable bool, and only a true result clears the list.
                if (mp.ShowDialog().Value)
                {
                    // Mouse.OverrideCursor sets the wait cursor for the whole application until it
                    // is reset to null below.
                    Mouse.OverrideCursor = Cursors.Wait;
                    profanityList.Clear();
                    LstBxProfanList.Items.Refresh();
                    if (ProfanityPurged != null)
                    {
                        ProfanityPurged(this);
                    }
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Saves an inline edit of the selected entry. DeleteSelected removes it (raising DELETED),
        /// then AddProfanity adds LstBxItmInlineManage.newText (raising ADDED when that text is
        /// new).
        /// </summary>
        private void FBLListBoxItem_SaveClick(object sender, RoutedEventArgs e)
        {
            PFModel selected = LstBxProfanList.SelectedItem as PFModel;
            if (selected != null)
            {
                string newText = selected.Text;
                string oldText = selected.OldText;
                DeleteSelected();
                AddProfanity(LstBxItmInlineManage.newText);
                // The block below runs only when both texts are non-empty and differ ignoring
                // case, so a change of letter case alone raises no MODIFIED event.
                if (!string.IsNullOrEmpty(newText) && !string.IsNullOrEmpty(oldText) && !string.Equals(newText, oldText, StringComparison.OrdinalIgnoreCase))
                {
                    if (selected.Tag != null)
                    {
                        selected.Tag = null;
                    }
                    selected.OldText = newText;
                    profanityList.Sort();
                    LstBxProfanList.Items.Refresh();
                    if (ProfanityChanged != null)
                    {
                        ProfanityChanged(new ProfanityEventArgs(ProfanityEventArgs.ModifyType.MODIFIED, newText, oldText));
                    }
                    PFModel newItem = new PFModel(newText);
                    // BinarySearch compares ignoring case, so it finds the stored lowercased entry
                    // for the edited text; a negative result leaves the selection unchanged.
                    int index = profanityList.BinarySearch(newItem);
                    if (index > -1)
                    {
                        LstBxProfanList.SelectedIndex = index;
                    }
                    LstBxProfanList.ScrollIntoView(LstBxProfanList.SelectedItem);
                }
            }

            // When the settings window is visible, the main window's inbox-tab handler is called
            // with null arguments.
            if (App.MWPMainWindow?.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
            {
                App.MWPMainWindow.TabItmInbox_Selected(null, null);
            }
        }

        /// <summary>
        /// Removes the selected entry and keeps a neighbour selected. RemoveAt takes the list box's
        /// SelectedIndex, which matches the index in profanityList because the list box is bound
        /// straight to it and filtering only flips Visible. Deleting index 2 of three entries
        /// leaves two, so the selection moves to index 1. Deleting the only entry leaves -1, which
        /// clears the selection. Any exception in this sequence is logged and not rethrown.
        /// </summary>
        private void FBLListBoxItem_DeleteClick(object sender, RoutedEventArgs e)
        {
            PFModel selected = LstBxProfanList.SelectedItem as PFModel;
            if (selected != null)
            {
                try
                {
                    string selectedValue = selected.Text;
                    int index = LstBxProfanList.SelectedIndex;
                    profanityList.RemoveAt(index);
                    LstBxProfanList.Items.Refresh();
                    if (ProfanityChanged != null)
                    {
                        ProfanityChanged(new ProfanityEventArgs(ProfanityEventArgs.ModifyType.DELETED, selectedValue));
                    }
                    if (index == profanityList.Count)
                    {
                        index--;
                    }
                    LstBxProfanList.SelectedIndex = index;
                    LstBxProfanList.ScrollIntoView(LstBxProfanList.SelectedItem);
                }
                catch (Exception exp)
                {
                    App.LogExceptionError(exp);
                }
            }
        }

        /// <summary>
        /// Raises UpdateHelpInfo only when it has subscribers.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        /// <summary>
        /// Each MouseEnter handler of this kind shows the help text for its own element without
        /// making it the default, because it passes false.
        /// </summary>
        private void BtnClearList_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ClearListButton", "Help"), false);
        }

        private void BtnAdd_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AddButton", "Help"), false);
        }

        /// <summary>
        /// Clearing the box raises TextChanged, which arms the search timer, so the full list comes
        /// back after the delay; the placeholder overlay is shown again.
        /// </summary>
        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtBxSearch.Clear();
            StkPnlSearchOverlay.Visibility = Visibility.Visible;
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Marks the bubbling SelectionChanged event handled so that handlers in enclosing controls
        /// don't see list selection changes.
        /// </summary>
        private void LstBxProfanList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        private void TxtBxProfan_GotFocus(object sender, RoutedEventArgs e)
        {
            // On focus the help text is passed with setAsDefault true; on mouse-over the same text
            // is passed with false.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ProfanityList", "Help"), true);
        }

        private void TxtBxProfan_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ProfanityList", "Help"), false);
        }

        private void TxtBxProfan_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps Add disabled while the input box is empty.
            BtnAdd.IsEnabled = !string.IsNullOrEmpty(TxtBxProfanWord.Text);
        }

        /// <summary>
        /// The overlay acts as a placeholder prompt, hidden while the search box has focus.
        /// </summary>
        private void TxtBxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            StkPnlSearchOverlay.Visibility = Visibility.Hidden;
        }

        private void TxtBxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // After focus leaves, the placeholder comes back only when the search box is empty.
            StkPnlSearchOverlay.Visibility = string.IsNullOrEmpty(TxtBxSearch.Text) ? Visibility.Visible : Visibility.Hidden;
        }

        private void TxtBxSearch_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Search/Prompt", "Help"), false);
        }

        private void TxtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke restarts a 300 ms one-shot timer (no repeat).
            // Typing "abc" quickly therefore runs one search, 300 ms after the "c".
            searchDelayTimer.Change(searchDelay, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Fills every caption from the language file. Headings and button captions are uppercased,
        /// and a null or empty lookup is assigned unchanged.
        /// </summary>
        public void BindToLanguageFile()
        {
            string s = "";

            s = App.FindLanguageString(LanguageXMLSection, "@ProfanityText");
            if (!string.IsNullOrEmpty(s))
            {
                s = s.ToUpper();
            }
            txtblkTitle.Text = s;


            BtnAdd.Content = App.FindLanguageString(LanguageXMLSection, "AddButton", "@Text");

            s = App.FindLanguageString(LanguageXMLSection, "AddButton", "@Text");
            if (!string.IsNullOrEmpty(s))
            {
                s = s.ToUpper();
            }
            // This uppercased value is the one the Add button keeps.
            BtnAdd.Content = s;


            s = App.FindLanguageString(LanguageXMLSection, "ClearListButton", "@Text");
            if (!string.IsNullOrEmpty(s))
            {
                s = s.ToUpper();
            }
            BtnClearList.Content = s;

            TxtBlkSearchOverlay.Text = App.FindLanguageString(LanguageXMLSection, "Search/Prompt", "@Text");

            CheckBoxEnableProfanFilter.Content = App.FindLanguageString(LanguageXMLSection, "CheckBoxEnableProfanFilter", "@Content");
            WildCardHintLabel.Content = App.FindLanguageString(LanguageXMLSection, "WildCardHintLabel", "@Content");
            // Options
            string section = LanguageXMLSection + "/Options";
            s = App.FindLanguageString(section, "@Text");
            if (!string.IsNullOrEmpty(s))
            {
                s = s.ToUpper();
            }
            txtblkOptions.Text = s;
            RadioButtonWord.Content = App.FindLanguageString(section, "/Word", "@Content");
            RadioButtonBEE.Content = App.FindLanguageString(section, "/BEE", "@Content");
            TxtBlkBlurProfHeader.Text = App.FindLanguageString(section, "/BlurProf", "@Text");
            TxtBlkStatusColumn.Text = App.FindLanguageString(section, "/StatusColumn", "@Text");

            MWPSaveSettingsPF.SaveButton.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters", "SaveButton", "@Text");
            s = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters", "SaveButton", "@Text");
            if (!string.IsNullOrEmpty(s))
            {
                s = s.ToUpper();
            }
            // The save button takes its caption from the Filters section, shared with another
            // settings page.
            MWPSaveSettingsPF.SaveButton.Content = s;
            section = LanguageXMLSection;
            unsavedReminder = App.FindLanguageString(section, "Warnings", "UnsavedReminder");
        }

        /// <summary>
        /// The word list exactly as read from the file, with duplicates and in file order, or
        /// rebuilt from profanityList when the control hides. Null means not loaded yet or no file,
        /// and then each scanner call tries LoadList again.
        /// </summary>
        private static string[] badWords;
        /// <summary>
        /// Returns match positions in the padded, lowercased copy of the text, where every position
        /// is one more than in the original because of the leading space. For "a bad day" with the
        /// entry "bad", the padded text is " a bad day ", the match is at 3 (original position 2),
        /// and both neighbours are spaces, so 3 is returned. Plain entries return every bounded
        /// occurrence; wildcard entries return only their first regex match. With no list loaded
        /// the result is empty.
        /// </summary>
        public static List<int> FindProfanity(string text)
        {
            if (badWords == null)
            {
                LoadList();
            }
            List<int> indexes = new List<int>();
            if (badWords != null)
            {
                // separatorsInText starts with a space and gets each separator that actually
                // occurs in the text. A neighbour character can only pass the boundary test if it
                // is in separatorsInText. For "hi,bad" separatorsInText becomes " ,".
                string separators = "!@#$%^&*()_+|\\~.,/[]{}\n\r\t`'; ";
                string separatorsInText = " ";
                for (int i = 0; i < separators.Length; i++)
                {
                    if (text.IndexOf(separators[i]) != -1 && separatorsInText.IndexOf(separators[i]) == -1)
                    {
                        separatorsInText = separatorsInText + separators[i];
                    }
                }
                // Padding with spaces lets a word at the very start or end of the text pass the
                // neighbour test. Plain entries are then matched against this lowercased text
                // exactly as stored.
                text = " " + text.ToLower() + " ";
                int foundIndex = -1;
                foreach (string badWord in badWords)
                {
                    if (badWord.Length > 0)
                    {
                        if (!badWord.Contains("*"))
                        {
                            foundIndex = text.IndexOf(badWord);
                            char spaceBefore = '\0';
                            char spaceAfter = '\0';
                            if (foundIndex != -1)
                            {
                                // Because the padded text begins with a space, a match at index 0
                                // is possible only for an entry that itself starts with a space;
                                // the start then counts as a separator.
                                if (foundIndex == 0)
                                {
                                    spaceBefore = ' ';
                                    if (foundIndex + badWord.Length < text.Length)
                                    {
                                        spaceAfter = text[foundIndex + badWord.Length];
                                        if (spaceAfter != 0 && spaceBefore != 0 && separatorsInText.IndexOf(spaceBefore) != -1 && separatorsInText.IndexOf(spaceAfter) != -1)
                                        {
                                            indexes.Add(foundIndex);
                                        }
                                    }
                                }
                                else if (foundIndex + badWord.Length < text.Length)
                                {
                                    spaceBefore = text[foundIndex - 1];
                                    spaceAfter = text[foundIndex + badWord.Length];
                                    if (spaceAfter != 0 && spaceBefore != 0 && separatorsInText.IndexOf(spaceBefore) != -1 && separatorsInText.IndexOf(spaceAfter) != -1)
                                    {
                                        indexes.Add(foundIndex);
                                    }
                                }
                                // The search restarts one character past the last match, so
                                // overlapping occurrences are each tested too.
                                foundIndex = foundIndex + 1;
                                foundIndex = text.IndexOf(badWord, foundIndex);
                                if (foundIndex != -1)
                                {
                                    // Same neighbour test as above, repeated for every later
                                    // occurrence until IndexOf returns -1.
                                    do
                                    {
                                        if (foundIndex == 0)
                                        {
                                            spaceBefore = ' ';
                                            if (foundIndex + badWord.Length < text.Length)
                                            {
                                                spaceAfter = text[foundIndex + badWord.Length];
                                                if (spaceAfter != 0 && spaceBefore != 0 && separatorsInText.IndexOf(spaceBefore) != -1 && separatorsInText.IndexOf(spaceAfter) != -1)
                                                {
                                                    indexes.Add(foundIndex);
                                                }
                                            }
                                        }
                                        else if (foundIndex + badWord.Length < text.Length)
                                        {
                                            spaceBefore = text[foundIndex - 1];
                                            spaceAfter = text[foundIndex + badWord.Length];
                                            if (spaceAfter != 0 && spaceBefore != 0 && separatorsInText.IndexOf(spaceBefore) != -1 && separatorsInText.IndexOf(spaceAfter) != -1)
                                            {
                                                indexes.Add(foundIndex);
                                            }
                                        }
                                        foundIndex = foundIndex + 1;
                                        foundIndex = text.IndexOf(badWord, foundIndex);
                                    } while (foundIndex != -1);
                                }
                            }
                        }
                        else
                        {
                            // Convert the wildcard pattern into a regular expression. A wildcard
                            // stays inside one word: "f*ck" matches "fuck" but not "if you pick".
                            string pattern = @"(?<!\w)" + Regex.Escape(badWord).Replace("\\*", @"\w*").Replace("\\?", ".") + @"(?!\w)";
                            // Each Match call is limited to 500 ms; past that the regex engine
                            // throws RegexMatchTimeoutException, which this method does not catch.
                            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
                            Match match = regex.Match(text);
                            if (match.Success)
                            {
                                indexes.Add(match.Index);
                            }
                        }
                    }
                }

            }
            return indexes;
        }

        /// <summary>
        /// A faster yes/no test: true only if some entry appears with a single space on each side
        /// in the padded, lowercased text. Next to punctuation it fails, so in "so bad." the entry
        /// "bad" is not found, and '*' and '?' are matched literally.
        /// </summary>
        public static bool FindSimpleProfanity(string text)
        {
            if (badWords == null)
            {
                LoadList();
            }
            if (badWords != null)
            {
                text = " " + text.ToLower() + " ";
                foreach (string badWord in badWords)
                {
                    if (badWord.Length > 0 && text.Contains(" " + badWord + " "))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses badwordsge.txt or badwordspl.txt when the current language name is exactly
        /// German or Polish (ignoring case), otherwise badwords.txt. If the file is missing,
        /// badWords stays null and profanityList is left as it was. Otherwise profanityList is
        /// rebuilt deduplicated and sorted: lines "Bad", "bad", "apple" give ["apple","Bad"],
        /// because "bad" compares equal to "Bad" and is skipped.
        /// </summary>
        private static void LoadList()
        {
            string profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwords.txt";
            badWords = null;
            if (!string.IsNullOrEmpty(App.CurrentLanguage) && App.CurrentLanguage.Equals("Deutsch (German)", StringComparison.OrdinalIgnoreCase))
            {
                profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwordsge.txt";
            }
            if (!string.IsNullOrEmpty(App.CurrentLanguage) && App.CurrentLanguage.Equals("Polski (Polish)", StringComparison.OrdinalIgnoreCase))
            {
                profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwordspl.txt";
            }
            if (File.Exists(profFile))
            {
                badWords = File.ReadAllLines(profFile);
            }
            if (badWords != null)
            {
                if (profanityList == null)
                {
                    profanityList = new List<PFModel>();
                }
                else
                {
                    profanityList.Clear();
                }

                for (int i = 0; i < badWords.Length; i++)
                {
                    PFModel profanityObj = new PFModel();
                    profanityObj.Text = profanityObj.OldText = badWords[i];
                    profanityObj.Visible = true;
                    // Each line is inserted at its sorted position, so BinarySearch gives a
                    // correct duplicate check.
                    int pos = profanityList.BinarySearch(profanityObj);
                    if (pos < 0)
                    {
                        profanityList.Insert(~pos, profanityObj);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the shared list from badWords every time the control loads, using the same
        /// sorted, case-insensitive deduplication as LoadList. When LoadList runs just above it has
        /// already filled the list, so the loop then finds every entry present and inserts nothing.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (profanityList == null)
            {
                profanityList = new List<PFModel>();
            }
            else
            {
                profanityList.Clear();
            }
            if (badWords == null)
            {
                LoadList();
            }
            if (badWords != null)
            {
                for (int i = 0; i < badWords.Length; i++)
                {
                    PFModel profanityObj = new PFModel();
                    profanityObj.Text = profanityObj.OldText = badWords[i];
                    profanityObj.Visible = true;
                    int pos = profanityList.BinarySearch(profanityObj);
                    if (pos < 0)
                    {
                        profanityList.Insert(~pos, profanityObj);
                    }
                }
            }
            // Binds the list box to the shared list object itself, which is why every later edit
            // ends with Items.Refresh.
            this.LstBxProfanList.ItemsSource = profanityList;

            // Only when the main window and settings exist, the spam-tools settings object and the
            // main window are called with the SpamTools section and Profanity sub-setting ids.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, (int)MailWasherPro.SpamTools.SubSetting.Profanity);
            }
        }

        /// <summary>
        /// Runs when the control becomes hidden. badWords is rebuilt from the list first, so
        /// FindProfanity and FindSimpleProfanity use the edits at once. The file name is chosen as
        /// in LoadList, and the file is rewritten only when it already exists; otherwise the edits
        /// last only in memory.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (App.MWPMainWindow != null && Equals(e.NewValue, false))
            {
                badWords = new string[profanityList.Count];
                for (int i = 0; i < profanityList.Count; i++)
                {
                    badWords[i] = profanityList[i].Text;
                }
                string profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwords.txt";
                if (!string.IsNullOrEmpty(App.CurrentLanguage) && App.CurrentLanguage.Equals("Deutsch (German)", StringComparison.OrdinalIgnoreCase))
                {
                    profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwordsge.txt";
                }
                if (!string.IsNullOrEmpty(App.CurrentLanguage) && App.CurrentLanguage.Equals("Polski (Polish)", StringComparison.OrdinalIgnoreCase))
                {
                    profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwordspl.txt";
                }
                if (File.Exists(profFile))
                {
                    File.WriteAllLines(profFile, badWords);
                }
            }
        }

        private void LstBxItmInlineManage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            // Delete acts on the selected list entry unless focus is in a text box of this
            // control.
            if (key == Key.Delete && !(e.OriginalSource is TextBox))
            {
                DeleteSelected();
            }
        }

        /// <summary>
        /// Same removal and re-selection as FBLListBoxItem_DeleteClick; it is called by the Delete
        /// key and by the inline edit save, and it raises DELETED.
        /// </summary>
        private void DeleteSelected()
        {
            PFModel selected = LstBxProfanList.SelectedItem as PFModel;
            if (selected != null)
            {
                try
                {
                    string selectedValue = selected.Text;
                    int index = LstBxProfanList.SelectedIndex;
                    profanityList.RemoveAt(index);
                    LstBxProfanList.Items.Refresh();
                    if (ProfanityChanged != null)
                    {
                        ProfanityChanged(new ProfanityEventArgs(ProfanityEventArgs.ModifyType.DELETED, selectedValue));
                    }
                    if (index == profanityList.Count)
                    {
                        index--;
                    }
                    LstBxProfanList.SelectedIndex = index;
                    LstBxProfanList.ScrollIntoView(LstBxProfanList.SelectedItem);
                }
                catch (Exception e1)
                {
                    App.LogExceptionError(e1);
                }
            }
        }

        /// <summary>
        /// Shared change handler for the option controls: it enables Save, shows the unsaved
        /// reminder and reports an unsaved state with false.
        /// </summary>
        private void SettingsChangedEvent(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents && MWPSaveSettingsPF != null)
            {
                MWPSaveSettingsPF.SaveEnabled = true;
                if (MWPSaveSettingsPF != null)
                {
                    DisplayUnsavedReminder();
                }
                if (SaveStateChanged != null)
                {
                    this.SaveStateChanged(this, false);
                }
            }
        }

        /// <summary>
        /// The reminder text comes from the static field filled by BindToLanguageFile.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            MWPSaveSettingsPF.FeedbackText = unsavedReminder;
            MWPSaveSettingsPF.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        private void ChkBxBlurProf_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Options/BlurProf", "Help"), false);
        }

        private void ChkBxStatusColumn_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Options/StatusColumn", "Help"), false);
        }

        private void RadioButtonWord_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Options/Word", "Help"), false);
        }

        private void RadioButtonBEE_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Options/BEE", "Help"), false);
        }

        /// <summary>
        /// Static copies of the options, set from the file by LoadSettings and from the controls by
        /// CreatePFNode and the save handler, so other code can read them without this control.
        /// </summary>
        public static bool EnablePF, StatusColumn, BlurProfanity, RadWord, RadEmail;

        /// <summary>
        /// Reads a root ProfanityFilter element with an Enable attribute, an Options/StatusColumn
        /// element, and an Options/BlurProf element with an Enable attribute and Word and Email
        /// children. A missing node leaves both its static flag and its control unchanged. Change
        /// events are off throughout, so setting IsChecked here marks nothing unsaved.
        /// </summary>
        public void LoadSettings()
        {
            enableChangedEvents = false;
            System.Xml.XmlDocument doc = App.GetDocumentFromFile(MailWasherPro.SpamTools.ProfanityFilterSettingsFile);
            if (doc != null)
            {
                System.Xml.XmlNode node = null;
                System.Xml.XmlNode wordNode = doc.SelectSingleNode("ProfanityFilter");
                if (wordNode != null)
                {
                    node = wordNode.Attributes.GetNamedItem("Enable");
                    if (node != null)
                    {
                        EnablePF = App.StringToBool(node.Value);
                        CheckBoxEnableProfanFilter.IsChecked = EnablePF;
                    }
                }
                System.Xml.XmlNode options = doc.SelectSingleNode("ProfanityFilter/Options");
                if (options != null)
                {
                    System.Xml.XmlNode val = options.SelectSingleNode("StatusColumn");
                    if (val != null)
                    {
                        StatusColumn = App.StringToBool(val.InnerText);
                        ChkBxStatusColumn.IsChecked = StatusColumn;
                    }
                    val = options.SelectSingleNode("BlurProf");
                    if (val != null)
                    {
                        node = val.Attributes.GetNamedItem("Enable");
                        if (node != null)
                        {
                            BlurProfanity = App.StringToBool(node.Value);
                            ChkBxBlurProf.IsChecked = BlurProfanity;
                        }
                    }
                    val = options.SelectSingleNode("BlurProf/Word");
                    if (val != null)
                    {
                        RadWord = App.StringToBool(val.InnerText);
                        RadioButtonWord.IsChecked = RadWord;
                    }
                    val = options.SelectSingleNode("BlurProf/Email");
                    if (val != null)
                    {
                        RadEmail = App.StringToBool(val.InnerText);
                        RadioButtonBEE.IsChecked = RadEmail;
                    }
                }
            }
            else
            {
                // use defaults so save them
                EnablePF = false;
                CheckBoxEnableProfanFilter.IsChecked = EnablePF;
                StatusColumn = false;
                ChkBxStatusColumn.IsChecked = StatusColumn;
                BlurProfanity = false;
                ChkBxBlurProf.IsChecked = BlurProfanity;
                RadWord = false;
                RadioButtonWord.IsChecked = RadWord;
                RadEmail = true;
                RadioButtonBEE.IsChecked = RadEmail;

                // The save writes the file and raises SaveStateChanged(true); its green feedback
                // text is then cleared below.
                MWPSaveSettingsPF_SaveClick(null, null);
            }

            // Loading always ends in the saved state: Save disabled, no feedback, change events
            // enabled again.
            MWPSaveSettingsPF.SaveEnabled = false;
            MWPSaveSettingsPF.FeedbackText = null;
            enableChangedEvents = true;
        }

        /// <summary>
        /// Updates the Enable attribute and replaces or appends the Options element in the existing
        /// document, or builds a new document with that root. Boolean values are written with
        /// bool.ToString, so they appear as "True" or "False". It ends with Save disabled, green
        /// "saved" feedback and SaveStateChanged(true).
        /// </summary>
        private void MWPSaveSettingsPF_SaveClick(object sender, RoutedEventArgs e)
        {
            _ = App.MailAPI;
            System.Xml.XmlDocument doc = App.GetDocumentFromFile(MailWasherPro.SpamTools.ProfanityFilterSettingsFile);
            if (doc != null)
            {
                System.Xml.XmlNode node = doc.SelectSingleNode("ProfanityFilter");
                System.Xml.XmlAttribute attrib = doc.CreateAttribute("Enable");
                EnablePF = CheckBoxEnableProfanFilter.IsChecked.Value;
                attrib.Value = EnablePF.ToString();
                node.Attributes.SetNamedItem(attrib);
                System.Xml.XmlNode options = node.SelectSingleNode("Options");
                System.Xml.XmlNode newOptions = CreatePFNode(doc);

                if (options == null)
                {
                    node.AppendChild(newOptions);
                }
                else
                {
                    node.ReplaceChild(newOptions, options);
                }
            }
            else
            {
                doc = new System.Xml.XmlDocument();
                System.Xml.XmlElement node = doc.CreateElement("ProfanityFilter");
                EnablePF = CheckBoxEnableProfanFilter.IsChecked.Value;
                node.SetAttribute("Enable", EnablePF.ToString());
                doc.AppendChild(node);
                node.AppendChild(CreatePFNode(doc));
            }
            doc.Save(MailWasherPro.SpamTools.ProfanityFilterSettingsFile);
            MWPSaveSettingsPF.SaveEnabled = false;
            MWPSaveSettingsPF.FeedbackText = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            MWPSaveSettingsPF.FeedbackColour = Brushes.Green;
            if (SaveStateChanged != null)
            {
                SaveStateChanged(this, true);
            }
        }

        /// <summary>
        /// Builds a new Options element from the current control states and, as a side effect,
        /// copies those states into the static flags. Its only caller is the save handler, which
        /// writes the result to the file.
        /// </summary>
        private System.Xml.XmlNode CreatePFNode(System.Xml.XmlDocument doc)
        {
            System.Xml.XmlElement options = doc.CreateElement("Options");
            System.Xml.XmlElement statusColumn = doc.CreateElement("StatusColumn");
            StatusColumn = ChkBxStatusColumn.IsChecked.Value;
            statusColumn.InnerText = StatusColumn.ToString();
            options.AppendChild(statusColumn);
            BlurProfanity = ChkBxBlurProf.IsChecked.Value;
            System.Xml.XmlElement blurProf = doc.CreateElement("BlurProf");
            blurProf.SetAttribute("Enable", BlurProfanity.ToString());
            System.Xml.XmlElement word = doc.CreateElement("Word");
            RadWord = RadioButtonWord.IsChecked.Value;
            word.InnerText = RadWord.ToString();
            blurProf.AppendChild(word);
            word = doc.CreateElement("Email");
            RadEmail = RadioButtonBEE.IsChecked.Value;
            word.InnerText = RadEmail.ToString();
            blurProf.AppendChild(word);
            options.AppendChild(blurProf);
            return options;
        }

        /// <summary>
        /// Same effect as SettingsChangedEvent, wired to the master enable check box.
        /// </summary>
        private void CheckBoxEnableProfanFilter_Click(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents && MWPSaveSettingsPF != null)
            {
                MWPSaveSettingsPF.SaveEnabled = true;
                if (MWPSaveSettingsPF != null)
                {
                    DisplayUnsavedReminder();
                }
                if (!object.ReferenceEquals(SaveStateChanged, null))
                {
                    this.SaveStateChanged(this, false);
                }
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // On Resize
        }

        /// <summary>
        /// Depth-first, parent before children: for a tree A with children B (which has D) and C,
        /// calling this on A appends B, D, C. Each level catches its own exceptions, so a failure
        /// inside one child's subtree does not stop its siblings.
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
                // catch any exceptions and continue
            }
            return;
        }

        public void UpdateSearchSuggestions()
        {
        }

        public void UpdateScale(double scale)
        {

            ScaleTransform ScaleTransform = new ScaleTransform();
            ScaleTransform.ScaleX = scale;
            ScaleTransform.ScaleY = scale;

            TransformGroup myTransformGroup = new TransformGroup();
            myTransformGroup.Children.Add(ScaleTransform);
        }

        /// <summary>
        /// Fits the list into the grid row below the search box with a 5-pixel gap: a row 400 high
        /// with a search row 30 high gives 365. The height is applied only when it comes out
        /// positive, and not before both grids are laid out.
        /// </summary>
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (grddefSearch.ActualHeight > 0.0 && grdList1.ActualHeight > 0.0)
            {
                double height = grdList1.ActualHeight - grddefSearch.ActualHeight - 5.0;
                if (height > 0.0)
                {
                    LstBxProfanList.Height = height;
                }
            }
        }

        /// <summary>
        /// Clears badWords and reads the default or German file. LoadList then clears it again and
        /// reads the file it chooses itself, Polish included, so the final array and the rebuilt
        /// profanityList come from LoadList.
        /// </summary>
        public void UpdateProfanityList()
        {
            badWords = null;
            string profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwords.txt";
            if (!string.IsNullOrEmpty(App.CurrentLanguage) && App.CurrentLanguage.Equals("Deutsch (German)", StringComparison.OrdinalIgnoreCase))
            {
                profFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwordsge.txt";
            }
            if (File.Exists(profFile))
            {
                badWords = File.ReadAllLines(profFile);
            }
            LoadList();
        }

        /// <summary>
        /// One list entry. Equality and ordering both compare Text ordinally ignoring case, and
        /// that shared rule is what makes BinarySearch-based duplicate checks treat "Bad" and "bad"
        /// as one entry. CompareTo returns 1 for anything that is not a PFModel, so such objects
        /// sort before it.
        /// </summary>
        public class PFModel : IComparable
        {
            /// <summary>
            /// The current value, which an inline edit may change.
            /// </summary>
            public string Text { get; set; }

            /// <summary>
            /// The value before an edit; it is passed as the old text in the MODIFIED event.
            /// </summary>
            public string OldText { get; set; }

            /// <summary>
            /// Set and cleared by ExecuteSearch to filter the list without removing entries.
            /// </summary>
            public bool Visible { get; set; }

            public string Tag { get; set; }

            public PFModel()
            {
                Visible = true;
            }

            public PFModel(string text)
            {
                Text = text;
                OldText = text;
                Visible = true;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is PFModel))
                {
                    return false;
                }
                // obj.ToString() returns the other entry's Text, so two entries are equal when
                // their texts match ignoring case.
                return string.Equals(Text, obj.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return Text.GetHashCode();
            }

            public override string ToString()
            {
                return Text;
            }

            public int CompareTo(object obj)
            {
                if (obj is PFModel)
                {
                    return string.Compare(Text, ((PFModel)obj).Text, StringComparison.OrdinalIgnoreCase);
                }
                return 1;
            }
        }
    }
}
