/*
 * Provides the search bar above the mail grid: a text box whose edits are debounced into
 * SearchRequest events, and two period combo boxes whose selections raise PeriodChanged. The main
 * combo is shown for the inbox and an alternate one for the recycle bin. Typing restarts a
 * one-shot timer whose callback arrives on a pool thread. The request is then marshalled to the UI
 * thread and raised only while allowSearch is set. The owner reports results back through
 * SetResultMessage, which colours the borders of the active filters and copies the count into the
 * main window's tab labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Threading;

namespace MailWasherPro
{
    public partial class SearchMailGrid : UserControl
    {
        /// <summary>
        /// Carries the search text with each single quote doubled, the escaping used inside
        /// single-quoted literals, so it's becomes it''s; Reset marks a request that clears the
        /// search instead of applying typed text.
        /// </summary>
        public class SearchRequestEventArgs : EventArgs
        {
            string text;
            bool reset;

            public SearchRequestEventArgs(string searchStr, bool reset)
            {
                // searchStr must not be null; the IndexOf check skips Replace when there is
                // nothing to escape.
                this.text = (searchStr.IndexOf('\'') == -1) ? searchStr : searchStr.Replace("'", "''");
                this.reset = reset;
            }

            public string Text
            {
                get { return text; }
            }

            public bool Reset
            {
                get { return reset; }
            }
        }

        /// <summary>
        /// Declaration order matters: InitPeriodList tags the combo items with these values in this
        /// order, so the nth ComboBoxItem stands for value n.
        /// </summary>
        public enum Period
        {
            Today = 0,
            Week = 1,
            Month = 2,
            ThisYear = 3,
            All = 4
        }

        public enum SearchDomain
        {
            Inbox = 0,
            RecycleBin = 1
        }


        public delegate void SearchRequestDelegate(object sender, SearchRequestEventArgs args);

        public delegate void PeriodChangeDelegate(object sender, Period newPeriod);


        public event SearchRequestDelegate SearchRequest;

        public event PeriodChangeDelegate PeriodChanged;

        /// <summary>
        /// CloseRequest is raised by the close button, and StopRequest by both the stop button and
        /// the stop text.
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate CloseRequest;

        public event MWPEventDelegates.NoArgEventDelegate StopRequest;

       


        /// <summary>
        /// Debounce interval in milliseconds; a search fires only after 300 ms with no further text
        /// change.
        /// </summary>
        const int searchDelay = 300;
        /// <summary>
        /// One-shot timer that each text change re-arms; its callback runs on a thread-pool thread,
        /// not the UI thread.
        /// </summary>
        private Timer searchDelayTimer;
        private SearchDomain domain;
        /// <summary>
        /// RaiseSearchRequestEvent checks this flag and skips raising while it is false; it is
        /// cleared while a handler runs and during ResetPeriod.
        /// </summary>
        private bool allowSearch = true;
        /// <summary>
        /// searchingText and searchingPeriod record which filters are active, so SetResultMessage
        /// knows which borders to colour.
        /// </summary>
        private bool searchingText;
        private bool searchingPeriod;
        private static SolidColorBrush outerBorderDefaultBrush = new SolidColorBrush(Color.FromRgb(202, 202, 202));


        public SearchMailGrid()
        {
            this.InitializeComponent();


            // In dark high-contrast mode the alternate grid turns black and the main combo drops
            // its custom style, falling back to the default style.
            if (App.IsHighContrastDark)
            {
                GrdPeriodAlt.Background = Brushes.Black;
                CmbBxPeriod.Style = null;
            }

            // assign tags programatically to allow items to be moved
            InitPeriodList(CmbBxPeriod.Items);
            InitPeriodList(CmbBxPeriodAlt.Items);

            // This constructor leaves the timer with an infinite due time, so it stays idle until
            // TxtBxSearch_TextChanged arms it.
            searchDelayTimer = new Timer(SearchDelayTimerCallback);
        }
        

        /// <summary>
        /// Tags each ComboBoxItem in display order with the next Period value and skips entries of
        /// other types. For example, items Today, a non-ComboBoxItem, then Week get tags 0 and 1.
        /// Reordering items in XAML therefore changes which period each position stands for, while
        /// the Tag-based getters keep working.
        /// </summary>
        private void InitPeriodList(ItemCollection collection)
        {
            Period[] periodValues = Enum.GetValues(typeof(Period)) as Period[];
            int itemTagsSet = 0;
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i] is ComboBoxItem)
                {
                    ((ComboBoxItem)collection[i]).Tag = periodValues[itemTagsSet++];
                }
            }
        }



        /// <summary>
        /// The getter reads the selected item's Tag and defaults to All when nothing is selected;
        /// the setter picks items by name, so it does not depend on item order.
        /// </summary>
        public Period TimePeriod
        {
            get
            {
                Period period = Period.All;
                if (CmbBxPeriod.SelectedItem != null)
                {
                    period = (Period)((ComboBoxItem)CmbBxPeriod.SelectedItem).Tag;
                }
                return period;
            }
            set
            {
                switch (value)
                {
                    case Period.All:
                        CmbBxPeriod.SelectedItem = CmbBxItmAll;
                        break;

                    case Period.Month:
                        CmbBxPeriod.SelectedItem = CmbBxItmMonth;
                        break;

                    case Period.ThisYear:
                        CmbBxPeriod.SelectedItem = CmbBxItmThisYear;
                        break;

                    case Period.Today:
                        CmbBxPeriod.SelectedItem = CmbBxItmToday;
                        break;

                    case Period.Week:
                        CmbBxPeriod.SelectedItem = CmbBxItmWeek;
                        break;

                    // Reached only by a value outside the enum; the selection is cleared, so the
                    // getter then reports All.
                    default:
                        CmbBxPeriod.SelectedItem = null;
                        break;
                }
            }
        }

        public bool IsTimePeriodAltEnabled
        {
            set
            {
                CmbBxPeriodAlt.IsEnabled = value;
            }
        }

        /// <summary>
        /// Works like TimePeriod for the recycle-bin combo, but has no setter and defaults to Today
        /// when nothing is selected.
        /// </summary>
        public Period TimePeriodAlt
        {
            get
            {
                Period period = Period.Today;
                if (CmbBxPeriodAlt.SelectedItem != null)
                {
                    period = (Period)((ComboBoxItem)CmbBxPeriodAlt.SelectedItem).Tag;
                }
                return period;
            }
        }

        /// <summary>
        /// Returns the combo for the current domain to its default, All for the inbox or Today for
        /// the recycle bin, with allowSearch cleared, so RaiseSearchRequestEvent skips any search
        /// request made while the selection changes.
        /// </summary>
        public void ResetPeriod()
        {
            allowSearch = false;
            if (domain == SearchDomain.Inbox)
            {
                CmbBxPeriod.SelectedItem = CmbBxItmAll;
            }
            else
            {
                CmbBxPeriodAlt.SelectedItem = CmbBxItmTodayAlt;
            }
            allowSearch = true;
        }

        /// <summary>
        /// Shows only the period selector for the chosen domain. BindToLanguageFile reads domain to
        /// pick its feedback strings, so Domain has to be set before binding for those strings to
        /// match.
        /// </summary>
        public SearchDomain Domain
        {
            set
            {
                domain = value;
                if (domain == SearchDomain.Inbox)
                {
                    CmbBxPeriod.Visibility = Visibility.Visible;
                    GrdPeriodAlt.Visibility = Visibility.Collapsed;
                }
                else
                {
                    CmbBxPeriod.Visibility = Visibility.Collapsed;
                    GrdPeriodAlt.Visibility = Visibility.Visible;
                }
            }
            get
            {
                return domain;
            }
        }



        /// <summary>
        /// Fills the overlay hint, the period captions of both combos, the stop caption and the
        /// feedback prefix and suffix. The hint's [$From] and [$Subject] placeholders become the
        /// quoted column header names, so "Search [$From]" with header From becomes "Search
        /// 'From'".
        /// </summary>
        public void BindToLanguageFile()
        {
            string languageBase = "Language/MailGrid";
            // top bar
            string overlayText = App.FindLanguageString(languageBase, "SearchBar", "SearchOverlay");
            overlayText = overlayText.Replace("[$From]", "'" + App.FindLanguageString(languageBase, "ColumnHeaders", "From") + "'");
            overlayText = overlayText.Replace("[$Subject]", "'" + App.FindLanguageString(languageBase, "ColumnHeaders", "Subject") + "'");
            TxtBlkFromOverlay.Text = overlayText;
            CmbBxItmWeek.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriods", "ThisWeek");
            CmbBxItmToday.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriods", "Today");
            CmbBxItmThisYear.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriods", "ThisYear");
            CmbBxItmMonth.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriods", "ThisMonth");
            CmbBxItmAll.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriods", "All");
            CmbBxItmWeekAlt.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "ThisWeek");
            CmbBxItmTodayAlt.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "Today");
            CmbBxItmThisYearAlt.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "ThisYear");
            CmbBxItmMonthAlt.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "ThisMonth");
            CmbBxItmAllAlt.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "All");
            BtnStop.Content = App.FindLanguageString(languageBase, "SearchBar/TimePeriodsRecycle", "@StopText");
            // Refreshes the text block bound to the alternate selection so it shows the newly
            // loaded caption without waiting for a selection change.
            TxtBlkSelectedPeriodAlt.GetBindingExpression(TextBlock.TextProperty).UpdateTarget();
            // The found-count prefix and suffix come from an Inbox or RecycleBin sub-path, chosen
            // by the domain at the time of the call.
            languageBase += "/SearchBar/Feedback/Found";
            if (domain == SearchDomain.Inbox)
            {
                languageBase += "/Inbox";
            }
            else
            {
                languageBase += "/RecycleBin";
            }
            TxtBlkValueTextPrefix.Text = App.FindLanguageString(languageBase, "@Prefix");
            TxtBlkValueTextSuffix.Text = App.FindLanguageString(languageBase, "@Suffix");
        }
        

        /// <summary>
        /// Clears the box and raises SearchRequest at once with empty text and Reset set, bypassing
        /// the debounce and allowSearch; a SearchRequest handler must already be attached.
        /// </summary>
        public void ResetSearch()
        {
            TxtBxSearch.Clear();
            // Must come after Clear: clearing non-empty text raises TextChanged, which re-arms the
            // timer, and this call disarms it so no extra search follows.
            searchDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
            SearchRequestEventArgs args = new SearchRequestEventArgs("", true);
            SearchRequest(this, args);
        }

        private void SearchDelayTimerCallback(object o)
        {
            XThreadRaiseSearchRequestEvent();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the raise synchronously on the UI thread, which is required
        /// because RaiseSearchRequestEvent reads TxtBxSearch.Text, a WPF property owned by that
        /// thread.
        /// </summary>
        private void XThreadRaiseSearchRequestEvent()
        {
            if (!App.IsMainThread)
            {
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(RaiseSearchRequestEvent), null);
            }
            else
            {
                RaiseSearchRequestEvent();
            }
        }

        private void RaiseSearchRequestEvent()
        {
            // allowSearch is cleared around the handler call, so a request arriving while one is
            // being handled is dropped instead of nested.
            if ((SearchRequest != null) && (allowSearch))
            {
                allowSearch = false;
                // Trimmed, so surrounding spaces alone don't change the query; quotes are doubled
                // by the args constructor.
                SearchRequestEventArgs args = new SearchRequestEventArgs(TxtBxSearch.Text.Trim(), false);
                SearchRequest(this, args);
                allowSearch = true;
            }
        }

        /// <summary>
        /// When true, the search box is disabled and dimmed, and the alternate period selector and
        /// its label are hidden in favour of the stop button; false restores them.
        /// </summary>
        public bool AllowStop
        {
            set
            {
                if (value == true)
                {
                    TxtBxSearch.IsEnabled = false;
                    TxtBxSearch.Opacity = 0.5;
                    CmbBxPeriodAlt.Visibility = TxtBlkSelectedPeriodAlt.Visibility = Visibility.Collapsed;
                    BtnStop.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtBxSearch.IsEnabled = true;
                    TxtBxSearch.Opacity = 1;
                    CmbBxPeriodAlt.Visibility = TxtBlkSelectedPeriodAlt.Visibility = Visibility.Visible;
                    BtnStop.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Clearing raises TextChanged, so this also schedules a debounced search with empty text.
        /// </summary>
        private void BtnClearFrom_Click(object sender, RoutedEventArgs e)
        {
            TxtBxSearch.Clear();
            TxtBlkFromOverlay.Visibility = Visibility.Visible;
            BtnClearFrom.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each change restarts the 300 ms countdown, so rapid typing yields one search after the
        /// last keystroke. For example, five letters typed 100 ms apart raise a single request 300
        /// ms after the fifth.
        /// </summary>
        private void TxtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(TxtBxSearch.Text))
            {
                searchingText = false;
            }
            else
            {
                searchingText = true;
            }
            searchDelayTimer.Change(searchDelay, Timeout.Infinite);
        }

        /// <summary>
        /// Only the inbox combo updates searchingPeriod, and any selection other than All counts as
        /// an active period filter; PeriodChanged receives the Tag-derived period.
        /// </summary>
        private void CmbBxPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object selectedItem = CmbBxPeriod.SelectedItem;
            if (selectedItem != null)
            {
                if (domain == SearchDomain.Inbox)
                {
                    // searching for all is not the same as searching for all without blue border
                    searchingPeriod = (selectedItem != CmbBxItmAll);
                }
                if (PeriodChanged != null)
                {
                    PeriodChanged.Invoke(this, TimePeriod);
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseRequest != null)
            {
                CloseRequest.Invoke(this);
            }
        }

        /// <summary>
        /// With a brush, the search-box border is coloured only while text is being searched, and
        /// the period border only while a period filter is active. A null brush clears both
        /// borders.
        /// </summary>
        public void SetResultMessage(string count, Brush colour)
        {
            if (colour != null)
            {
                if (searchingText)
                {
                    BdrFrom.BorderBrush = colour;
                }
                else
                {
                    BdrFrom.BorderBrush = null;
                }
                if (searchingPeriod)
                {
                    BdrPeriod.BorderBrush = colour;
                }
                else
                {
                    BdrPeriod.BorderBrush = null;
                }
            }
            else
            {
                BdrFrom.BorderBrush = null;
                BdrPeriod.BorderBrush = null;
            }

            // set the results message (if inbox not selected, keep updating now so it is correct when user returns)
            TxtBlkDisplayValue.Text = count;
            // The count is also copied into the main window's label for whichever tab is selected,
            // even when the grid itself is not on screen.
            if (App.MWPMainWindow != null)
            {
                if (App.MWPMainWindow.TabItmInbox.IsSelected)
                {
                    // Compared as text, so only the exact strings "0" and "0/0" count as no
                    // results; "0 / 0" would fall through to the next branch.
                    if(count == "0" || count == "0/0")
                    {
                        App.MWPMainWindow.txtblcSearch.Margin = new Thickness(15, 0, 0, 0);
                    }
                    else if (!string.IsNullOrEmpty(TxtBxSearch.Text))
                    {
                        App.MWPMainWindow.TxtBlkInboxSearchDisplayValue.Text = count;
                        App.MWPMainWindow.txtblcSearch.Margin = new Thickness(0, 0, 0, 0);
                    }
                    else
                    {
                        App.MWPMainWindow.txtblcSearch.Margin = new Thickness(15, 0, 0, 0);
                    }                   
                }
                // Works like the inbox branch, except that an active search sets only the count
                // text and leaves the margin unchanged.
                if (App.MWPMainWindow.TabItmRecycleBin.IsSelected)
                {
                    if (count == "0" || count == "0/0")
                    {
                        App.MWPMainWindow.txtblcSearchRecycleBin.Margin = new Thickness(15, 0, 0, 0);
                    }
                    else if(!string.IsNullOrEmpty(TxtBxSearch.Text))
                    {
                        App.MWPMainWindow.TxtBlkRecycleBinSearchDisplayValue.Text = count;
                    }
                    else
                    {
                        App.MWPMainWindow.txtblcSearchRecycleBin.Margin = new Thickness(15, 0, 0, 0);
                    }
                }
                
            }
        }

        private void TxtBxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtBlkFromOverlay.Visibility = Visibility.Hidden;
            BtnClearFrom.Visibility = Visibility.Visible;
        }

        

        private void TxtBxSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            BdrFrom.RenderTransform = null;
            // empty text can be left by clicking X, which will have reset the overlay
            if (TxtBxSearch.Text.Trim().Length == 0)
            {
                // Clearing whitespace-only text raises TextChanged, which schedules a debounced
                // search with empty text.
                TxtBxSearch.Clear();
                TxtBlkFromOverlay.Visibility = Visibility.Visible;
                BtnClearFrom.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Opens the alternate drop-down from its label and marks the click handled so it goes no
        /// further; a disabled combo ignores the click.
        /// </summary>
        private void TxtBlkSelectedPeriodAlt_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CmbBxPeriodAlt.IsEnabled)
            {
                CmbBxPeriodAlt.IsDropDownOpen = true;
                e.Handled = true;
            }
        }

        private void SelectedPeriodAlt_MouseEnter(object sender, MouseEventArgs e)
        {
            if ((CmbBxPeriodAlt.IsEnabled) && (RectComboBoxAltToggle != null))
            {
                RectComboBoxAltToggle.Opacity = 1;
            }
        }

        private void SelectedPeriodAlt_MouseLeave(object sender, MouseEventArgs e)
        {
            if ((CmbBxPeriodAlt.IsEnabled) && (RectComboBoxAltToggle != null))
            {
                RectComboBoxAltToggle.Opacity = 0.01;
            }
        }

        

        private Rectangle rectComboBoxAltToggle;

        /// <summary>
        /// Finds the rectangle inside the combo template's toggle button on first use and caches
        /// it; if the named parts are not found it returns null and tries again on the next call.
        /// </summary>
        private Rectangle RectComboBoxAltToggle
        {
            get
            {
                if (rectComboBoxAltToggle == null)
                {
                    // find internal toggle rectangle
                    ToggleButton toggle = CmbBxPeriodAlt.Template.FindName("ToggleButton", CmbBxPeriodAlt) as ToggleButton;
                    if (toggle != null)
                    {
                        rectComboBoxAltToggle = toggle.Template.FindName("Rectangle", toggle) as Rectangle;
                    }
                }
                return rectComboBoxAltToggle;
            }
        }

        /// <summary>
        /// Unlike the inbox handler, this leaves searchingPeriod unchanged, so it does not alter
        /// how SetResultMessage colours BdrPeriod.
        /// </summary>
        private void CmbBxPeriodAlt_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbBxPeriodAlt.SelectedItem != null)
            {
                if (PeriodChanged != null)
                {
                    PeriodChanged.Invoke(this, TimePeriodAlt);
                }
            }
        }

        private void TxtBlkStop_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (StopRequest != null)
            {
                StopRequest.Invoke(this);
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            if (StopRequest != null)
            {
                StopRequest.Invoke(this);
            }
        }

        public bool IsSearchBoxFocused
        {
            get
            {
                return (TxtBxSearch.IsFocused);
            }
        }

        /// <summary>
        /// Returns the raw text, neither trimmed nor quote-escaped, unlike the text sent in
        /// SearchRequest.
        /// </summary>
        public string SearchBoxText
        {
            get { return TxtBxSearch.Text; }
        }


        /// <summary>
        /// Raises PeriodChanged again with the current recycle-bin period so a subscriber can
        /// refresh without a selection change. It does nothing in inbox mode or when nothing is
        /// selected, and exceptions from handlers are logged instead of propagated.
        /// </summary>
        public void UpdateRecycleBinTodayEmails()
        {
            try
            {
                if ((CmbBxPeriodAlt.SelectedItem != null) && (domain == SearchDomain.RecycleBin))
                {
                    // This reads CmbBxPeriodAlt, the recycle bin list, matching the domain here.
                    PeriodChanged?.Invoke(this, TimePeriodAlt);
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

    }
}
