/*
 * Code-behind for a WPF user control that edits a filter: its labels and colours, its type (which
 * follows a rating slider), a list of rules, override options and a test area. The constructor
 * binds the rules list box to the group collection and creates a thread-pool timer that stays idle
 * until started, then refreshes a progress text through the dispatcher. Adding a rule runs
 * GetInsertIndex, then a Create method that wires the item's focus and delete events, then
 * AddListItem, which inserts into ruleItems, renumbers later rules with 1-based positions and
 * applies RuleLimit. Deleting runs the reverse path through RuleItem_DeleteClicked. Group lookup
 * and removal search top-level groups and one level of subgroups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Schema;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FilterSettings.xaml
    /// </summary>
    public partial class FilterSettings : UserControl
    {


        private ObservableCollection<ListBoxItem> testRuleItems;


        /// <summary>
        /// Backing store for AccountItems. The constructor creates it empty, and the property
        /// setter can replace it with a different collection instance.
        /// </summary>
        private ObservableCollection<ComboBoxItem> accountItems;




        private MailWasherPro.Data.EmailDataSet.EmailTableDataTable inboxTable;

        private Xceed.Wpf.DataGrid.DataGridCollectionViewBase dataGridSource;

        private const double MinRowHeight = 21.0;

        private ScrollViewer svDatagrid;

        private bool filterTestRunning;

        private System.Threading.Timer updateStatusTimer;

        private System.Windows.Documents.Paragraph rPara;

        /// <summary>
        /// Sample message in raw form: CRLF-terminated headers, one empty line that ends the header
        /// block, then a plain-text body.
        /// </summary>
        private string rawEmailText = "From: \"sender@mail.com\" <sender@mail.com>\r\n" +
                                    "To: name@mail.com\r\n" +
                                    "Subject: test email\r\n" +
                                    "Date: Tue, 14 Jul 2026 05:30:00 +0300\r\n" +
                                    "MIME-Version: 1.0\r\n" +
                                    "Content-Type: text/plain; charset=utf-8\r\n" +
                                    "\r\n" +
                                    "This is a test body containing words like test.";

        private double currentRowHeight = -1.0;

        private List<Tuple<string, string>> emailsIDs = new List<Tuple<string, string>>();

        /// <summary>
        /// Hands out the same collection instance held in accountItems, so callers that add to it
        /// change what this control holds.
        /// </summary>
        public ObservableCollection<ComboBoxItem> AccountItems
        {
            get { return accountItems; }
            set { accountItems = value; }
        }

        public FilterSettings()
        {
            // Must run first, because every later step touches named XAML elements such as
            // LstBxRules and TxtBlcProgress.
            InitializeComponent();

            // pair loaded rule with new rule item in list box, so first we need to clear our list box from any leftover sample rules used during testing
            LstBxRules.Items.Clear();

            // our rule list items
            ruleItems = new ObservableCollection<ListBoxItem>();

            // our group list items
            groupItems = new ObservableCollection<ListBoxItem>();

            // bind it to the UI
            LstBxRules.ItemsSource = groupItems;

            // We need a dummy list box as there's a bug with a live shaping datagrid with a live shaping list box! 
            testRuleItems = new ObservableCollection<ListBoxItem>();

            // Starts empty; the timer callback leaves an empty text untouched, so progress updates
            // only begin once some other code writes a "filters running" text here.
            TxtBlcProgress.Text = "";

            //updatestatusTimer
            updateStatusTimer = new System.Threading.Timer(updateStatusTimerCallback);
            // Due time and period are both infinite, so the callback never runs until some caller
            // calls Change with finite values.
            updateStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);


            accountItems = new ObservableCollection<ComboBoxItem>();

            GetDefaultTLDs();

            // handle slider
            EmlRtSldrRating.slider.ValueChanged += this.EmailRatingSlider_ValueChanged;
        }

        /// --------------------------------------------------------------
        /// <summary>
        /// Update the status progress with number of running dots
        /// </summary>
        /// --------------------------------------------------------------
        private void updateStatusTimerCallback(object state)
        {
            // The timer callback runs on a thread-pool thread, so TxtBlcProgress is read and
            // written only inside Dispatcher.Invoke. Invoke blocks until the UI thread has run the
            // lambda, so currentText is filled before it is checked below.
            if (TxtBlcProgress != null)
            {
                string currentText = "";
                string newText = "";

                this.Dispatcher.Invoke(() =>
                {
                    currentText = TxtBlcProgress.Text;
                });

                if (!string.IsNullOrEmpty(currentText))
                {
                    // The match ignores case through ToLower; any other text, including an empty
                    // one, is left as it is.
                    if (currentText.ToLower().Contains("filters running"))
                    {
                        // Counts every '.' in the whole text, not only trailing ones, so dots
                        // elsewhere in the message add to the count.
                        int count = 0;
                        for (int i = 0; i < currentText.Length; ++i)
                        {
                            if (currentText[i] == '.')
                            {
                                count += 1;
                            }
                        }


                        // Counts from 0 to 3 each set newText to the FilterProgressRunning
                        // language string. Any larger count leaves newText empty, so nothing is
                        // written. Example: a text with four dots in total gets no update.
                        switch (count)
                        {
                            case 0:
                                {
                                    newText = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/FilterProgressRunning", "@Text");
                                    break;
                                }
                            case 1:
                                {
                                    newText = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/FilterProgressRunning", "@Text");
                                    break;
                                }
                            case 2:
                                {
                                    newText = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/FilterProgressRunning", "@Text");
                                    break;
                                }
                            case 3:
                                {
                                    newText = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/FilterProgressRunning", "@Text");
                                    break;
                                }
                        }
                    }
                }

                // Skips the second dispatcher call when no new text was chosen.
                if (!string.IsNullOrEmpty(newText))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        TxtBlcProgress.Text = newText;
                    });
                }
            }

        }

        /// <summary>
        /// Clears both colour-picker toggle buttons, which is the same step the colour handlers
        /// take after a colour has been picked.
        /// </summary>
        public void CollapsePopups()
        {
            TglBtnFilterColourPicker.IsChecked = false;
            TglBtnTxtColourPicker.IsChecked = false;
        }

        /// <summary>
        /// Keeps the filter type combo box in step with the rating slider by the sign of the new
        /// value. Example: 3 selects Good, -2 selects Spam and 0 selects Unknown.
        /// </summary>
        private void EmailRatingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e.NewValue != e.OldValue)
            {
                double val = e.NewValue;
                // AllowChange stays false until the selection below has been set. WPF raises
                // SelectionChanged synchronously when SelectedItem is assigned, so any handler
                // reached from here sees the flag cleared.
                EmlRtSldrRating.AllowChange = false;
                ComboBoxItem currentSelection = CmbBxFilterType.SelectedItem as ComboBoxItem;

                if (val > 0)
                {
                    // The selection is assigned only when it differs, so an unchanged type raises
                    // no selection event.
                    if (currentSelection != CmbBxItmGood)
                    {
                        CmbBxFilterType.SelectedItem = CmbBxItmGood;
                    }
                }
                else if ( val < 0 )
                {
                    if (currentSelection != CmbBxItmSpam)
                    {
                        CmbBxFilterType.SelectedItem = CmbBxItmSpam;
                    }
                }
                else
                {
                    if (currentSelection != CmbBxItmUnknown)
                    {
                        CmbBxFilterType.SelectedItem = CmbBxItmUnknown;
                    }
                }

                EmlRtSldrRating.AllowChange = true;
            }
        }

        /// <summary>
        /// Returns the first ComboBoxItem whose Tag equals searchTag, or null if none does. Entries
        /// that are not ComboBoxItem are skipped. Boxed enums compare by both enum type and value,
        /// so a tag of a different enum type with the same number does not match.
        /// </summary>
        public static ComboBoxItem FindEnumTaggedComboBoxItem(ComboBox control, Enum searchTag)
        {
            foreach (object item in control.Items)
            {
                if (item is ComboBoxItem)
                {
                    ComboBoxItem cbi = (ComboBoxItem)item;
                    if (object.Equals(cbi.Tag, searchTag))
                        return cbi;
                }
            }
            return null;
        }

        /// --------------------------------------------------------------
        /// <summary>
        /// Iterates through all UI elements and binds the content to the
        /// appropriate keys within the language file
        /// </summary>
        /// --------------------------------------------------------------
        public void BindToLanguageFile()
        {
            // Each block sets sectionKey to the XPath-like prefix of its language section. Some
            // blocks append a child name to the previous key, and the others reset it to a full
            // path.
            string sectionKey = "Language/SettingsTab/SpamTools/Filters/FilterTab";

            TxtBlcFilter.Text = App.FindLanguageStringUppercase(sectionKey, "@Text");

            // handle general section
            sectionKey = sectionKey + "/General";
            // From here until the rules block, sectionKey ends in "/General".
            TxtBlkNameLabel.Text = App.FindLanguageString(sectionKey, "Name", "@Text");
            TxtBlkDescriptionLabel.Text = App.FindLanguageString(sectionKey, "Description", "@Text");
            TxtBlkTextColourPicker.Text = App.FindLanguageString(sectionKey, "TextColourPicker", "@Text");
            TxtBlkBackgroundColourPicker.Text = App.FindLanguageString(sectionKey, "BackgroundColourPicker", "@Text");
            txtblkPreview.Text = App.FindLanguageString(sectionKey, "Preview", "@Text");

            TxtBlkFilterTypeLabel.Text = App.FindLanguageString(sectionKey, "FilterType", "@Text");
            CmbBxItmGood.Content = App.FindLanguageString(sectionKey, "FilterType", "Good");
            CmbBxItmSpam.Content = App.FindLanguageString(sectionKey, "FilterType", "Spam");
            CmbBxItmUnknown.Content = App.FindLanguageString(sectionKey, "FilterType", "Unknown");

            // handle rules
            sectionKey = "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules";
            // The "[$Value]" placeholder in the language text is replaced with RuleLimit, so the
            // message shows the same limit that AddListItem applies.
            TxtBlkFeedback.Text = App.FindLanguageString(sectionKey, "Feedback", "RuleLimitReached").Replace("[$Value]", RuleLimit.ToString());
            TxtBlkPriorityLabel.Text = App.FindLanguageString(sectionKey, "Priority", "@Text");
            
            // ToUpper uses the current culture, so the casing of these labels follows the UI
            // culture.
            TxtBlkMatchLogicPrefix.Text = App.FindLanguageString(sectionKey, "MatchLogic", "@Prefix").ToUpper();
            TxtBlkMatchLogicSuffix.Text = App.FindLanguageString(sectionKey, "MatchLogic", "@Suffix").ToUpper();
            CmbBxItmMatchAny.Content = App.FindLanguageString(sectionKey, "MatchLogic", "Any").ToUpper();
            CmbBxItmMatchAll.Content = App.FindLanguageString(sectionKey, "MatchLogic", "All").ToUpper();

            // handle overrides
            sectionKey = "Language/SettingsTab/SpamTools/Filters/OverridesTab";
            TxtBlcOverrides.Text = App.FindLanguageStringUppercase(sectionKey, "@Text");
            txtblkWeighting.Text = App.FindLanguageStringUppercase(sectionKey, "Weighting", "@Text");
            txtblkOverrides.Text = App.FindLanguageString(sectionKey, "Overrides", "@Text");

            // Appends to the OverridesTab key, so the delete options and check boxes below are
            // read from its Overrides child.
            sectionKey = sectionKey + "/Overrides";
            CmbBxItmNone.Content = App.FindLanguageString(sectionKey, "Delete", "None");
            CmbBxItmAlwaysDelete.Content = App.FindLanguageString(sectionKey, "Delete", "Always");
            CmbBxItmNeverDelete.Content = App.FindLanguageString(sectionKey, "Delete", "Never");
            CmbBxItmAutoDelete.Content = App.FindLanguageString(sectionKey, "Delete", "Auto");
            ChkBxBlinkIcon.Content = App.FindLanguageString(sectionKey, "BlinkIcon", "@Text");
            ChkBxPlaySound.Content = App.FindLanguageString(sectionKey, "PlaySound", "@Text");

            // handle hide emails
            sectionKey = "Language/SettingsTab/SpamTools/Filters/OverridesTab/HideEmail";
            TxtBlkHideEmails.Text = App.FindLanguageString(sectionKey, "@Text");
            CmbBxItmHideAll.Content = App.FindLanguageString(sectionKey, "Options/All", "@Text");
            CmbBxItmHideDeleted.Content = App.FindLanguageString(sectionKey, "Options/MarkedForDelete", "@Text");
            CmbBxItmHideNotDeleted.Content = App.FindLanguageString(sectionKey, "Options/NotMarkedForDelete", "@Text");


            // handle test
            sectionKey = "Language/SettingsTab/SpamTools/Filters/TestTab";
            TxtBlcTest.Text = App.FindLanguageStringUppercase(sectionKey, "@Text");
            RdoTestExisting.Content = App.FindLanguageString(sectionKey + "/TestFilterExistingEmail", "@Text");
            RdoTestAny.Content = App.FindLanguageString(sectionKey + "/TestFilterAnyText", "@Text");
            BtnRunTest.Content = App.FindLanguageStringUppercase(sectionKey + "/RunTest", "@Text");

            // handle buttons
            BtnSave.Content = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonSave", "@Text");
            BtnCancel.Content = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonCancel", "@Text");
            txtblkAddRule.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddRule", "@Text");
            txtblkAddSpamToolRule.Text= App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddSpamToolsRule", "@Text");
            txtblkAddCharsetRule.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddCharsetRule", "@Text");
            txtblkAddFileTypeRule.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddFileTypeRule", "@Text");
        }

        private void MoveZIndexUp(object sender, MouseEventArgs e)
        {
        }

        private void MoveZIndexDown(object sender, MouseEventArgs e)
        {
        }

        #region Filter Priority
        /// <summary>
        /// Scales R, G and B by coef and keeps alpha. The byte cast drops the fraction. Example: R
        /// = 200 with coef 0.75 gives 150, so a coef between 0 and 1 darkens the colour.
        /// </summary>
        private System.Windows.Media.Color ChangeLightness(System.Windows.Media.Color color, float coef)
        {
            return System.Windows.Media.Color.FromArgb(
                color.A,
                (byte)(color.R * coef),
                (byte)(color.G * coef),
                (byte)(color.B * coef));
        }

        #endregion

        /// <summary>
        /// Shows the picked background colour in both selected-colour swatches and in the preview
        /// box, then clears the picker toggle. The fill is taken from the Rectangle that forms the
        /// radio button's content, and buttons with any other content change nothing.
        /// </summary>
        private void RdoButtonFilterColour_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rdoButton = sender as RadioButton;
            if (rdoButton != null)
            {
                // The colour buttons sit in separate StackPanels, and WPF groups radio buttons
                // without a GroupName by their parent panel, so the other panels would keep their
                // checked button unless it is cleared here.
                UncheckColours(rdoButton);
                Rectangle rect = rdoButton.Content as Rectangle;
                if (rect != null)
                {
                    RectFilterColourSelected.Fill = rect.Fill;
                    // Stroke reuses the fill brush, so each swatch's outline matches its colour.
                    RectFilterColourSelected.Stroke = RectFilterColourSelected.Fill;
                    RectFilterColourSelected1.Fill = RectFilterColourSelected.Fill;
                    RectFilterColourSelected1.Stroke = RectFilterColourSelected.Fill;
                    txtbxPreview.Background = RectFilterColourSelected.Fill;
                    TglBtnFilterColourPicker.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Unchecks every colour radio button except selected. The foreach casts assume that every
        /// child of StkPnlColourPicker is a StackPanel and every child of those is a RadioButton;
        /// any other child type throws InvalidCastException.
        /// </summary>
        private void UncheckColours(RadioButton selected)
        {
            foreach (StackPanel sp in StkPnlColourPicker.Children)
            {
                foreach (RadioButton rdoButton in sp.Children)
                {
                    if (rdoButton!= selected)
                    {
                        rdoButton.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the text colour swatch from the Rectangle content of the clicked button and
        /// clears its toggle. This handler does not call UncheckColours.
        /// </summary>
        private void RdoButtonTxtColour_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rdoButton = sender as RadioButton;
            if (rdoButton != null)
            {
                Rectangle rect = rdoButton.Content as Rectangle;
                if (rect != null) 
                {
                    RectTxtColourSelected.Fill = rect.Fill;
                    TglBtnTxtColourPicker.IsChecked = false;
                }
            }
        }

        #region Rules
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            AddStandardRuleItem();
        }

        /// <summary>
        /// Inserts the new rule just after the selected rule, or at the end when nothing is
        /// selected. Position is index + 1 because rule positions are 1-based. Example: with three
        /// rules and the second selected, index is 2, the new rule gets position 3, and rule 2 acts
        /// as parent.
        /// </summary>
        private void AddStandardRuleItem()
        {
            int index = GetInsertIndex();
            RulesListItem newItem = CreateNewRule(index + 1);
            newItem.DefaultTLDs = defaultTLDs;

            #region determine whether to take values from parent item
            ListBoxItem parentItem = null;
            // ruleItems[index - 1] is the item just before the insert point, either the selected
            // item or the last one; at index 0 there is no item before it, so no values are
            // copied.
            if (index > 0)
            {
                parentItem = ruleItems[index - 1];
            }
            // Only a standard rule passes on its field, operator and type, so a run of similar
            // rules can be built quickly. Other rule kinds leave the new item's own values in
            // place.
            if (parentItem != null && parentItem is RulesListItem)
            {
                RulesListItem parent = (RulesListItem)parentItem;
                newItem.RuleField = parent.RuleField;
                newItem.RuleOperator = parent.RuleOperator;
                newItem.RuleType = parent.RuleType;
            }
            #endregion

            AddListItem(newItem, index);
        }

        #region Rule Item MouseDown (Standard, CharSet, Language)
        private void CmbBxItmRuleStandard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AddStandardRuleItem();
        }


        // Check if this rule set already exists in our filter
        private void CmbBxItmRuleCharSet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A filter holds at most one charset rule. If one exists it is selected and scrolled
            // into view instead of adding a second one.
            ListBoxItem charSetRuleItem = null;

            foreach (ListBoxItem item in ruleItems)
            {
                if (item is CharSetRuleItem)
                {
                    charSetRuleItem = item;
                    break;
                }
            }

            if (charSetRuleItem == null)
            {
                int insertIndex = GetInsertIndex();
                CharSetRuleItem newItem = CreateNewCharSetRule(insertIndex + 1);
                AddListItem(newItem, insertIndex);
            }
            else
            {
                LstBxRules.SelectedItem = charSetRuleItem;
                LstBxRules.ScrollIntoView(charSetRuleItem);
            }
        }



        // Check if this rule set already exists in our filter
        private void CmbBxItmRuleLanguage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same one-per-filter rule as the charset handler. This one runs on the preview
            // (tunnelling) mouse-down event, so it fires before child elements handle the click.
            ListBoxItem languageRuleItem = null;
            foreach (ListBoxItem item in ruleItems)
            {
                if (item is LanguageRuleItem)
                {
                    languageRuleItem = item;
                    break;
                }
            }

            if (languageRuleItem == null)
            {
                int insertIndex = GetInsertIndex();
                LanguageRuleItem newItem = CreateNewLanguageRule(insertIndex + 1);
                AddListItem(newItem, insertIndex);
            }
            else
            {
                LstBxRules.SelectedItem = languageRuleItem;
                LstBxRules.ScrollIntoView(languageRuleItem);
            }
        }

        private void CmbBxItmRuleSpamTool_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // as we can add as many spam tool rules as we want, we don't need to check if we have one already in our filter
            int insertIndex = GetInsertIndex();
            // Spam tool rules use the same insert-after-selection placement as the other rule
            // kinds.
            SpamToolRuleItem newItem = CreateNewSpamToolRule(insertIndex + 1);
            AddListItem(newItem, insertIndex);
        }

        // Check if this rule set already exists in our filter
        private void CmbBxItmRuleFileType_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same one-per-filter rule as the charset and language handlers, for file type rules.
            ListBoxItem fileTypeRuleItem = null;

            foreach (ListBoxItem item in ruleItems)
            {
                if (item is FileTypeRuleItem)
                {
                    fileTypeRuleItem = item;
                    break;
                }
            }

            if (fileTypeRuleItem == null)
            {
                int insertIndex = GetInsertIndex();
                FileTypeRuleItem newItem = CreateNewFileTypeRule(insertIndex + 1);
                AddListItem(newItem, insertIndex);
            }
            else
            {
                LstBxRules.SelectedItem = fileTypeRuleItem;
                LstBxRules.ScrollIntoView(fileTypeRuleItem);
            }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Note that the selected item of LstBxRules is looked up in ruleItems, and Count also
        /// comes from ruleItems.
        /// </summary>
        private int GetInsertIndex()
        {
            // Defaults to appending. When the list box selection is found in ruleItems, the new
            // item goes just after it. Example: selected item at index 1 gives insert index 2. A
            // selection that is not in ruleItems gives -1 and falls back to the end.
            int insertIndex = ruleItems.Count;
            int selectedIndex = ruleItems.IndexOf(LstBxRules.SelectedItem as ListBoxItem);
            if (selectedIndex >= 0)
            {
                insertIndex = selectedIndex + 1;
            }
            return insertIndex;
        }

        /// <summary>
        /// Adds the item to our list box
        /// </summary>
        /// <param name="newItem"></param>
        /// <param name="index"></param>
        private void AddListItem(ListBoxItem newItem, int index)
        {
            // A negative index or one equal to Count appends. Any other index must lie within
            // 0..Count-1, or Insert throws ArgumentOutOfRangeException.
            if (index < 0 || index == ruleItems.Count)
            {
                ruleItems.Add(newItem);
            }
            else
            {
                // The inserted item already carries position index + 1 from its Create call, so
                // renumbering starts at the next slot.
                ruleItems.Insert(index, newItem);

                // update position number if we inserted inbetween rules - just update the following rules
                for (int i = index + 1; i < ruleItems.Count; ++i)
                {
                    // Positions follow list index (i + 1), not a running count of rule items, so
                    // items that are not IRuleItem still take up a number. Example: inserting at
                    // index 2 into four items turns the old positions 3 and 4 into 4 and 5.
                    if (ruleItems[i] is IRuleItem)
                    { 
                        ((IRuleItem)ruleItems[i]).RulePosition = i + 1;
                    }
                }
            }

            // show selected item
            LstBxRules.SelectedItem = newItem;
            // Selecting the new item and scrolling to it lets the user edit it right away.
            LstBxRules.ScrollIntoView(newItem);


            // handle limit
            if (ruleItems.Count >= RuleLimit)
            {
                // Reaching RuleLimit disables the add button and shows the limit message. This
                // method only disables; it never re-enables them.
                BtnAddRule.IsEnabled = false;
                TxtBlkFeedback.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Creates a new rule item
        /// </summary>
        /// <param name="pos">the index position of our item</param>
        /// <returns>new rule item</returns>
        private RulesListItem CreateNewRule(int pos = 0)
        {
            // Each Create method wires GotFocus and DeleteClicked, so clicking into a rule selects
            // it and its delete button runs RuleItem_DeleteClicked. Only standard rules get the
            // default TLD list.
            RulesListItem newItem = new RulesListItem() {  DefaultTLDs = defaultTLDs, RulePosition = pos };
            newItem.GotFocus += this.RuleItem_GotFocus;
            newItem.DeleteClicked += this.RuleItem_DeleteClicked;
            return newItem;
        }

        /// <summary>
        /// Creates a new language rule item
        /// </summary>
        /// <param name="pos">the index position of our item</param>
        /// <returns>new language rule item</returns>
        private LanguageRuleItem CreateNewLanguageRule(int pos)
        {
            // Unlike the other Create methods, pos has no default value here.
            LanguageRuleItem newItem = new LanguageRuleItem() { RulePosition = pos };
            newItem.GotFocus += this.RuleItem_GotFocus;
            newItem.DeleteClicked += this.RuleItem_DeleteClicked;
            return newItem;
        }

        /// <summary>
        /// Creates a new char set rule item
        /// </summary>
        /// <param name="pos">the index position of our item</param>
        /// <returns>new charset rule item</returns>
        private CharSetRuleItem CreateNewCharSetRule(int pos = 0)
        {
            CharSetRuleItem newItem = new CharSetRuleItem() { RulePosition = pos };
            newItem.GotFocus += this.RuleItem_GotFocus;
            newItem.DeleteClicked += this.RuleItem_DeleteClicked;
            return newItem;
        }

        /// <summary>
        /// Creates a new spam tool rule item
        /// </summary>
        /// <param name="pos">the index position of our item</param>
        /// <returns>new spam tool rule item</returns>
        private SpamToolRuleItem CreateNewSpamToolRule(int pos = 0)
        {
            SpamToolRuleItem newItem = new SpamToolRuleItem() { RulePosition = pos };
            newItem.GotFocus += this.RuleItem_GotFocus;
            newItem.DeleteClicked += this.RuleItem_DeleteClicked;
            return newItem;
        }

        /// <summary>
        /// Creates a new file type rule item
        /// </summary>
        /// <param name="pos">the index position of our item</param>
        /// <returns>new file type rule item</returns>
        private FileTypeRuleItem CreateNewFileTypeRule(int pos = 0)
        {
            FileTypeRuleItem newItem = new FileTypeRuleItem() { RulePosition = pos };
            newItem.GotFocus += this.RuleItem_GotFocus;
            newItem.DeleteClicked += this.RuleItem_DeleteClicked;
            return newItem;
        }
        #endregion

        /// <summary>
        /// Finds the group whose Rules contains item, checking each top-level group and then its
        /// direct subgroups; deeper nesting is not searched. groupIndex is always the top-level
        /// index, even when the match is in a subgroup. Returns null with groupIndex -1 when no
        /// group holds the item.
        /// </summary>
        private FilterGroup GetFilterGroupByRule(ListBoxItem item, out int groupIndex)
        {
            int ruleIndex = -1;
            int i = -1;
            foreach (ListBoxItem grp in groupItems)
            {
                i += 1;
                FilterGroup g = grp.Content as FilterGroup;
                if (g != null)
                {
                    ruleIndex = g.Rules.IndexOf(item);
                    if (ruleIndex >= 0 && ruleIndex < g.Rules.Count)
                    {
                        groupIndex = i;
                        return g;
                    }
                    else if (g.Groups.Count > 0)
                    {
                        foreach (ListBoxItem subGrp in g.Groups)
                        {
                            FilterGroup sg = subGrp.Content as FilterGroup;
                            if (sg != null)
                            {
                                ruleIndex = sg.Rules.IndexOf(item);
                                if (ruleIndex >= 0 && ruleIndex < sg.Rules.Count)
                                {
                                    groupIndex = i;
                                    return sg;
                                }
                            }
                        }
                    }
                }
            }

            groupIndex = -1;
            return null;
        }

        private void RemoveGroup(FilterGroup group)
        {
            // A null group or an empty group list leaves everything, including the add-button
            // visibility, unchanged.
            if (group == null) return;

            if (groupItems.Count== 0) return;


            int groupIndex = -1;
         
            // Top-level groups are matched first with Equals; only if none matches are the
            // subgroups searched.
            for (int i = 0; i < groupItems.Count; ++i)
            {
                FilterGroup g = groupItems[i].Content as FilterGroup;
                if (g != null && g.Equals(group))
                {
                    groupIndex = i;
                    break;
                }
            }
            if (groupIndex != -1 && groupIndex < groupItems.Count)
            {
                groupItems.RemoveAt(groupIndex);
            }
            else
            {
                // Walks each top-level group's direct subgroups, removes the first match and
                // stops. Subgroups nested deeper are not reached.
                foreach (ListBoxItem lbi in groupItems)
                {
                    FilterGroup g = lbi.Content as FilterGroup;
                    if (g != null && g.Groups.Count > 0)
                    {
                        for (int i = 0; i < g.Groups.Count; ++i)
                        {
                            FilterGroup subGroup = g.Groups[i].Content as FilterGroup;
                            if (subGroup != null && subGroup.Equals(group))
                            {
                                groupIndex = i;
                                break;
                            }
                        }
                        if (groupIndex != -1 && groupIndex < g.Groups.Count)
                        {
                            g.Groups.RemoveAt(groupIndex);
                            break;
                        }
                    }
                }
            }
            
            // Once no top-level groups remain, the filter add button is shown again.
            if (groupItems.Count == 0)
            {
                GrdFilterAddButton.Visibility = Visibility.Visible;
            }
            
        }

        /// <summary>
        /// Removes a deleted rule from its owning group and from ruleItems. Each of the five rule
        /// kinds is handled by its own type check because each exposes Group separately.
        /// UpdateBorders runs after each group removal so the group redraws without the rule.
        /// </summary>
        private void RuleItem_DeleteClicked(object sender)
        {
            ListBoxItem item = sender as ListBoxItem;
            if (item != null)
            {
                if (item is RulesListItem)
                {
                    RulesListItem ruleItem = item as RulesListItem;
                    if (ruleItem != null)
                    {
                        FilterGroup grp = ruleItem.Group;
                        if (grp != null)
                        {
                            grp.Rules.Remove(ruleItem);
                            grp.UpdateBorders();
                        }
                    }
                }
                if (item is SpamToolRuleItem)
                {
                    SpamToolRuleItem ruleItem = item as SpamToolRuleItem;
                    if (ruleItem != null)
                    {
                        FilterGroup grp = ruleItem.Group;
                        if (grp != null)
                        {
                            grp.Rules.Remove(ruleItem);
                            grp.UpdateBorders();
                        }
                    }
                }
                if (item is LanguageRuleItem)
                {
                    LanguageRuleItem ruleItem = item as LanguageRuleItem;
                    if (ruleItem != null)
                    {
                        FilterGroup grp = ruleItem.Group;
                        if (grp != null)
                        {
                            grp.Rules.Remove(ruleItem);
                            grp.UpdateBorders();
                        }
                    }
                }
                if (item is CharSetRuleItem)
                {
                    CharSetRuleItem ruleItem = item as CharSetRuleItem;
                    if (ruleItem != null)
                    {
                        FilterGroup grp = ruleItem.Group;
                        if (grp != null)
                        {
                            grp.Rules.Remove(ruleItem);
                            grp.UpdateBorders();
                        }
                    }
                }
                if (item is FileTypeRuleItem)
                {
                    FileTypeRuleItem ruleItem = item as FileTypeRuleItem;
                    if (ruleItem != null)
                    {
                        FilterGroup grp = ruleItem.Group;
                        if (grp != null)
                        {
                            grp.Rules.Remove(ruleItem);
                            grp.UpdateBorders();
                        }
                    }
                }
                // Removal from ruleItems happens even when the rule had no group. An item not
                // found in ruleItems is only dropped from its group.
                int removedIndex = ruleItems.IndexOf(item);
                if (removedIndex >= 0)
                {
                    ruleItems.RemoveAt(removedIndex);
                    // Renumbering starts at the removed slot, because every later item moves up by
                    // one. Example: removing index 1 from four items gives the items now at
                    // indexes 1 and 2 the positions 2 and 3.
                    for (int i = removedIndex; i < ruleItems.Count; ++i)
                    {
                        if (ruleItems[i] is IRuleItem)
                        {
                            ((IRuleItem)ruleItems[i]).RulePosition = i + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GotFocus is a bubbling routed event and is attached to the rule item, so focus on any
        /// control inside a rule selects that rule. The comparison avoids setting the selection
        /// again when it is already this item.
        /// </summary>
        private void RuleItem_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender != null && LstBxRules.SelectedItem != sender)
            {
                LstBxRules.SelectedItem = sender;
            }
        }
        #endregion
    }
}
