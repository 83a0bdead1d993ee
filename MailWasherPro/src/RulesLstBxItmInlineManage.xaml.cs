/*
 * Provides the editing row for one filter rule, where a user picks the message field, operator and
 * match type and enters an expression, which the class exposes as typed properties. Picking
 * Account or TLD as the field hides the free-text box and shows a checkable drop-down. The
 * drop-down is built from the main window's accounts and their IMAP folder trees, or from the
 * DefaultTLDs list. Closing either drop-down writes the ticked entries back into the expression
 * text, and assigning Expression rebuilds the matching list with its saved entries ticked. Picking
 * Size swaps the operator and type lists to Under/Over and Kilobytes/Megabytes, and leaving Size
 * restores them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    ///     Interaction logic for RulesLstBxItmInlineManage.xaml
    /// </summary>
    public partial class RulesLstBxItmInlineManage : UserControl
    {
        /// <summary>
        /// Backing list for CmbBxAccount. Index 0 is always a collapsed placeholder whose content
        /// serves as the closed combo's summary text, and the account and folder items follow it.
        /// </summary>
        private ObservableCollection<ComboBoxItem> accountItems;
        /// <summary>
        /// Path of Filters.xml in the user's application data directory, built once by the static
        /// constructor.
        /// </summary>
        private static readonly string FiltersFile;
        /// <summary>
        /// Shared by all instances; the constructor and the Account branch of the field handler
        /// clear it.
        /// </summary>
        private static List<EmailAccount> emailAccounts;

        /// <summary>
        /// Backing list for CmbBxTLD. Index 0 is a collapsed placeholder, followed by one
        /// FilterTLDItem per default TLD.
        /// </summary>
        private ObservableCollection<ComboBoxItem> TLDItems;

        /// <summary>
        /// TagItems runs before the selected indexes are set, so the tag-reading properties can map
        /// the chosen items to enum values. The account and TLD collections are created before
        /// anything loads into them.
        /// </summary>
        public RulesLstBxItmInlineManage()
        {
            InitializeComponent();
            TagItems();
            BindToLanguageFile();
            CmbBxField.SelectedIndex = 0;
            CmbBxOperator.SelectedIndex = 0;
            // An index of -1 means no group operator, which GroupOperator reports as "None".
            CmbBxRuleOperator.SelectedIndex = -1;
            CmbBxType.SelectedIndex = 0;
            accountItems = new ObservableCollection<ComboBoxItem>();
            CmbBxAccount.ItemsSource = accountItems;
            TLDItems = new ObservableCollection<ComboBoxItem>();
            CmbBxTLD.ItemsSource = TLDItems;
            accountItems.Clear();
            emailAccounts.Clear();
            TLDItems.Clear();
            // Fills the account list right away. The rule field is not Account yet at this point,
            // so no saved paths are ticked.
            LoadAccountsForFilter();
        }

        /// <summary>
        /// Must be filled before LoadTLDs runs, because only these values become TLD items. An
        /// empty list gives a drop-down that holds just the placeholder.
        /// </summary>
        public List<string> DefaultTLDs
        {
            get { return defaultTLDs; }
            set { defaultTLDs = value; }
        }

        private List<string> defaultTLDs = new List<string>();


        static RulesLstBxItmInlineManage()
        {
            emailAccounts = new List<EmailAccount>();
            // Joins the directory and file name with the platform separator character.
            FiltersFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Filters.xml";
        }

        /// <summary>
        /// Stores the matching enum value in each XAML combo item's Tag. RuleField, RuleOperator
        /// and RuleType read these tags, and FilterSettings.FindEnumTaggedComboBoxItem searches
        /// them when the properties are set.
        /// </summary>
        private void TagItems()
        {
            CmbBxItmFieldAccount.Tag = FilterRule.RuleFields.Account;
            CmbBxItmFieldAll.Tag = FilterRule.RuleFields.EntireMessage;
            CmbBxItmFieldBody.Tag = FilterRule.RuleFields.Body;
            CmbBxItmFieldCc.Tag = FilterRule.RuleFields.Cc;
            CmbBxItmFieldBcc.Tag = FilterRule.RuleFields.Bcc;
            CmbBxItmFieldFrom.Tag = FilterRule.RuleFields.From;
            CmbBxItmFieldHeader.Tag = FilterRule.RuleFields.Header;
            CmbBxItmFieldReceived.Tag = FilterRule.RuleFields.Received;
            CmbBxItmFieldReturnPath.Tag = FilterRule.RuleFields.ReturnPath;
            CmbBxItmFieldSize.Tag = FilterRule.RuleFields.Size;
            CmbBxItmFieldSubject.Tag = FilterRule.RuleFields.Subject;
            CmbBxItmFieldTo.Tag = FilterRule.RuleFields.To;
            CmbBxItmFieldReplyTo.Tag = FilterRule.RuleFields.ReplyTo;
            CmbBxItmFieldDeliveredTo.Tag = FilterRule.RuleFields.DeliveredTo;
            CmbBxItmFieldDomain.Tag = FilterRule.RuleFields.Domain;
            CmbBxItmFieldTLD.Tag = FilterRule.RuleFields.TLD;

            // Contains, Is and NotContain are the operators for text fields. Under and Over are
            // tagged on the items the field handler builds for Size.
            CmbBxItmOpContains.Tag = FilterRule.RuleOperators.Contains;
            CmbBxItmOpIs.Tag = FilterRule.RuleOperators.Is;
            CmbBxItmOpNotContains.Tag = FilterRule.RuleOperators.NotContain;

            CmbBxItmTypePlainText.Tag = FilterRule.RuleTypes.PlainText;
            CmbBxItmTypeRegEx.Tag = FilterRule.RuleTypes.RegEx;
        }

        /// <summary>
        /// Sets all three text operators to visible, so choosing RegEx keeps Is, Doesn't contain
        /// and Contains on offer.
        /// </summary>
        private void CmbBxTypeRegEx_Selected(object sender, RoutedEventArgs e)
        {
            Visibility visibility = Visibility.Visible;
            CmbBxItmOpIs.Visibility = CmbBxItmOpNotContains.Visibility = visibility = Visibility.Visible;
            CmbBxItmOpContains.Visibility = visibility;
        }

        /// <summary>
        ///     Aendert alle Text in der ausgewaehlten Sprache
        ///     Changes all text in the selected language
        /// </summary>
        public void BindToLanguageFile()
        {
            // Every lookup shares this language-file path and adds a group name and a key.
            var lngString = "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules";
            CmbBxItmFieldAccount.Content = App.FindLanguageString(lngString, "FilterFields", "Account");
            CmbBxItmFieldBody.Content = App.FindLanguageString(lngString, "FilterFields", "Body");
            CmbBxItmFieldCc.Content = App.FindLanguageString(lngString, "FilterFields", "Cc");
            CmbBxItmFieldBcc.Content = App.FindLanguageString(lngString, "FilterFields", "Bcc");
            CmbBxItmFieldAll.Content = App.FindLanguageString(lngString, "FilterFields", "EntireMesage");
            CmbBxItmFieldFrom.Content = App.FindLanguageString(lngString, "FilterFields", "From");
            CmbBxItmFieldHeader.Content = App.FindLanguageString(lngString, "FilterFields", "Header");
            CmbBxItmFieldReceived.Content = App.FindLanguageString(lngString, "FilterFields", "Received");
            CmbBxItmFieldReturnPath.Content = App.FindLanguageString(lngString, "FilterFields", "ReturnPath");
            CmbBxItmFieldSize.Content = App.FindLanguageString(lngString, "FilterFields", "Size");
            CmbBxItmFieldSubject.Content = App.FindLanguageString(lngString, "FilterFields", "Subject");
            CmbBxItmFieldTo.Content = App.FindLanguageString(lngString, "FilterFields", "To");
            CmbBxItmFieldReplyTo.Content = App.FindLanguageString(lngString, "FilterFields", "ReplyTo");
            CmbBxItmFieldDeliveredTo.Content = App.FindLanguageString(lngString, "FilterFields", "DeliveredTo");
            CmbBxItmOpContains.Content = App.FindLanguageString(lngString, "Operators", "Contains");
            CmbBxItmOpIs.Content = App.FindLanguageString(lngString, "Operators", "Is");
            CmbBxItmOpNotContains.Content = App.FindLanguageString(lngString, "Operators", "NotContain");
            CmbBxItmTypePlainText.Content = App.FindLanguageString(lngString, "Types", "PlainText");
            CmbBxItmTypeRegEx.Content = App.FindLanguageString(lngString, "Types", "RegEx");
            txtblkExpression.Text = App.FindLanguageString(
                "Language/SettingsTab/SpamTools/Filters/FilterTab/StandardRuleOverlayText", "@Text");
        }


        #region IDs of listboxitem

        /// <summary>
        /// Write-only. It shows the given number as text in the row's position block.
        /// </summary>
        public int RulePosition
        {
            set { TxtBlkPosition.Text = value.ToString(); }
        }

        /// <summary>
        /// Reads the enum from the selected item's Tag. It falls back to EntireMessage when nothing
        /// is selected or the item has no tag.
        /// </summary>
        public FilterRule.RuleFields RuleField
        {
            get
            {
                var item = CmbBxField.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null)
                    return (FilterRule.RuleFields) item.Tag;
                return FilterRule.RuleFields.EntireMessage;
            }
            // Setting the field fires CmbBxField_SelectionChanged, which switches the visible
            // editors. For TLD, set it before Expression, or the TLD list will not be rebuilt with
            // the saved values ticked.
            set { CmbBxField.SelectedItem = FilterSettings.FindEnumTaggedComboBoxItem(CmbBxField, value); }
        }

        /// <summary>
        /// Tag-backed like RuleField. With no selection it falls back to Contains. For the Size
        /// field the tags come from the Under/Over items built in the field handler.
        /// </summary>
        public FilterRule.RuleOperators RuleOperator
        {
            get
            {
                var item = CmbBxOperator.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null)
                    return (FilterRule.RuleOperators) item.Tag;
                return FilterRule.RuleOperators.Contains;
            }
            set { CmbBxOperator.SelectedItem = FilterSettings.FindEnumTaggedComboBoxItem(CmbBxOperator, value); }
        }

        public FilterRule.RuleTypes RuleType
        {
            get
            {
                var item = CmbBxType.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null)
                    return (FilterRule.RuleTypes) item.Tag;
                // With no tagged selection the fallback is RegEx, not PlainText.
                return FilterRule.RuleTypes.RegEx;
            }
            set { CmbBxType.SelectedItem = FilterSettings.FindEnumTaggedComboBoxItem(CmbBxType, value); }
        }

        /// <summary>
        /// Maps CmbBxRuleOperator's index to a string: -1 gives "None", 0 gives "And", 1 gives
        /// "Or", 2 gives "Not". Any other index returns the initial "And".
        /// </summary>
        public string GroupOperator
        {
            get
            {
                var lret = "And";
                switch (CmbBxRuleOperator.SelectedIndex)
                {
                    case -1:
                        lret = "None";
                        break;
                    case 0:
                        lret = "And";
                        break;
                    case 1:
                        lret = "Or";
                        break;
                    case 2:
                        lret = "Not";
                        break;
                }

                return lret;
            }
            set
            {
                var val = value;

                // A null or empty value, or any string other than the four names, leaves the
                // current selection unchanged.
                if (!string.IsNullOrEmpty(val))
                    switch (val)
                    {
                        case "None":
                            CmbBxRuleOperator.SelectedIndex = -1;
                            break;
                        case "And":
                            CmbBxRuleOperator.SelectedIndex = 0;
                            break;
                        case "Or":
                            CmbBxRuleOperator.SelectedIndex = 1;
                            break;
                        case "Not":
                            CmbBxRuleOperator.SelectedIndex = 2;
                            break;
                    }
            }
        }

        /// <summary>
        /// Holds the rule text. For Account it is a ";;;;"-terminated list of folder paths, and for
        /// TLD it is a comma-separated list of TLDs.
        /// </summary>
        public string Expression
        {
            get { return TxtBxExpression.Text; }
            set
            {
                TxtBxExpression.Text = value;
                // The overlay is the grey hint text shown over the box while it is empty.
                stkpnlExpressionOverlay.Visibility = string.IsNullOrEmpty(TxtBxExpression.Text)
                    ? Visibility.Visible
                    : Visibility.Hidden;
                // Rebuilds the TLD items so the TLDs in the new value start ticked. The list is
                // cleared first because LoadTLDs only appends.
                if (RuleField == FilterRule.RuleFields.TLD)
                {
                    TLDItems.Clear();
                    LoadTLDs(value);
                }

                // LoadAccountsForFilter reads TxtBxExpression.Text, which is assigned above, so
                // the new paths come out ticked.
                if (RuleField == FilterRule.RuleFields.Account)
                {
                    accountItems.Clear();
                    LoadAccountsForFilter();
                }
            }
        }

        #endregion

        #region EventHandling

        /// <summary>
        /// Same effect as CmbBxTypeRegEx_Selected: all three text operators are made visible.
        /// </summary>
        private void CmbBxItmTypePlainText_Selected(object sender, RoutedEventArgs e)
        {
            Visibility visibility = Visibility.Visible;
            CmbBxItmOpIs.Visibility = CmbBxItmOpNotContains.Visibility = visibility = Visibility.Visible;
            CmbBxItmOpContains.Visibility = visibility;
        }

        #endregion


        /// <summary>
        /// A right-click on the box while it is unfocused selects its whole text.
        /// </summary>
        private void TxtBxExpression_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TxtBxExpression.IsFocused)
                TxtBxExpression.SelectAll();
        }

        private void TxtBxExpression_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The visible editor depends on the field: Account shows CmbBxAccount, TLD shows CmbBxTLD,
        /// and any other field shows the operator, type and free-text controls. Each special list
        /// is cleared and rebuilt on every switch to its field.
        /// </summary>
        private void CmbBxField_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The checks use the x:Name of the selected item. A selection with no ComboBoxItem
            // makes the "as" cast null and the Name access throw.
            if ((CmbBxField.SelectedItem as ComboBoxItem).Name.Equals("CmbBxItmFieldAccount"))
            {
                CmbBxOperator.Visibility = Visibility.Hidden;
                CmbBxType.Visibility = Visibility.Hidden;
                TxtBxExpression.Visibility = Visibility.Hidden;
                CmbBxTLD.Visibility = Visibility.Hidden;
                CmbBxAccount.Visibility = Visibility.Visible;
                emailAccounts.Clear();
                accountItems.Clear();
                LoadAccountsForFilter();
            }
            else if ((CmbBxField.SelectedItem as ComboBoxItem).Name.Equals("CmbBxItmFieldTLD"))
            {
                CmbBxOperator.Visibility = Visibility.Hidden;
                CmbBxType.Visibility = Visibility.Hidden;
                TxtBxExpression.Visibility = Visibility.Hidden;
                CmbBxTLD.Visibility = Visibility.Visible;
                CmbBxAccount.Visibility = Visibility.Hidden;
                TLDItems.Clear();
                LoadTLDs();
            }
            else
            {
                CmbBxOperator.Visibility = Visibility.Visible;
                CmbBxType.Visibility = Visibility.Visible;
                TxtBxExpression.Visibility = Visibility.Visible;
                CmbBxAccount.Visibility = Visibility.Hidden;
                CmbBxTLD.Visibility = Visibility.Hidden;
            }

            // Size needs numeric comparisons, so both combos are refilled with code-built items.
            // Under/Over and Kilobytes/Megabytes carry their enum tags, and the first of each is
            // selected.
            if ((CmbBxField.SelectedItem as ComboBoxItem).Name.Equals("CmbBxItmFieldSize"))
            {
                var lngString = "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules";
                CmbBxOperator.Items.Clear();
                var itm = new ComboBoxItem();
                itm.Name = "CmbBxItmOpUnder";
                itm.Tag = FilterRule.RuleOperators.Under;
                itm.Content = App.FindLanguageString(lngString, "Operators", "Under");
                CmbBxOperator.Items.Add(itm);
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmOpOver";
                itm.Tag = FilterRule.RuleOperators.Over;
                itm.Content = App.FindLanguageString(lngString, "Operators", "Over");
                CmbBxOperator.Items.Add(itm);
                CmbBxOperator.SelectedIndex = 0;
                CmbBxType.Items.Clear();
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmTypeKilobytes";
                itm.Tag = FilterRule.RuleTypes.Kilobytes;
                itm.Content = App.FindLanguageString(lngString, "Types", "Kilobytes");
                CmbBxType.Items.Add(itm);
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmTypeMegabytes";
                itm.Tag = FilterRule.RuleTypes.Megabytes;
                itm.Content = App.FindLanguageString(lngString, "Types", "Megabytes");
                CmbBxType.Items.Add(itm);
                CmbBxType.SelectedIndex = 0;
            }
            else if ((CmbBxOperator.Items[0] as ComboBoxItem).Name.Equals("CmbBxItmOpUnder"))
            {
                // Runs only when the operator list still holds the Size items, detected by its
                // first item's name. It rebuilds the three text operators and two match types with
                // English captions, then re-runs the tagging and localisation methods.
                CmbBxOperator.Items.Clear();
                var itm = new ComboBoxItem();
                itm.Name = "CmbBxItmOpContains";
                itm.Tag = FilterRule.RuleOperators.Contains;
                itm.Content = "Contains";
                CmbBxOperator.Items.Add(itm);
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmOpNotContains";
                itm.Tag = FilterRule.RuleOperators.NotContain;
                itm.Content = "Doesn't contain'";
                CmbBxOperator.Items.Add(itm);
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmOpIs";
                itm.Tag = FilterRule.RuleOperators.Is;
                itm.Content = "Is";
                CmbBxOperator.Items.Add(itm);
                CmbBxOperator.SelectedIndex = 0;
                CmbBxType.Items.Clear();
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmTypePlainText";
                itm.Tag = FilterRule.RuleTypes.PlainText;
                itm.Content = "Plain text";
                CmbBxType.Items.Add(itm);
                itm = new ComboBoxItem();
                itm.Name = "CmbBxItmTypeRegEx";
                itm.Tag = FilterRule.RuleTypes.RegEx;
                itm.Content = "RegEx";
                CmbBxType.Items.Add(itm);
                CmbBxType.SelectedIndex = 0;
                TagItems();
                BindToLanguageFile();
            }
        }


        /// <summary>
        /// Expression is the saved comma-separated TLD text. The method only appends to TLDItems,
        /// so callers clear the list first.
        /// </summary>
        public void LoadTLDs(string Expression = null)
        {
            var savedTLDs = new List<string>();
            if (Expression != null)
                if (Expression.Length > 0)
                {
                    var tldString = Expression;
                    // "com,net" splits into "com" and "net". Text without a comma is one entry.
                    // Entries are kept as they stand, spaces included.
                    if (tldString.IndexOf(",") != -1)
                    {
                        var parts = tldString.Split(',');
                        if (parts.Length > 0) foreach (var tld in parts) savedTLDs.Add(tld);
                    }
                    else
                    {
                        savedTLDs.Add(tldString);
                    }
                }

            // Placeholder at index 0. It is collapsed so it never shows in the open list, and once
            // selected its content becomes the closed combo's text.
            var itm = new ComboBoxItem();
            itm.Content = App.FindLanguageString(
                "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/TLD/EmptyText");
            itm.Visibility = Visibility.Collapsed;
            TLDItems.Add(itm);
            if (defaultTLDs.Count > 0)
                foreach (var tld in defaultTLDs)
                {
                    var item = new FilterTLDItem();
                    item.TLD = tld;
                    // Shown upper-case, so the expression written back by UpdateTLDDisplay is
                    // upper-case as well.
                    item.TLD = item.TLD.ToUpper();
                    item.TLDChecked = false;
                    // The match ignores case, so a saved "com" ticks the default "COM". Saved TLDs
                    // that are not in defaultTLDs get no item, and the next display update drops
                    // them from the expression.
                    if (savedTLDs.Count > 0)
                        foreach (var utld in savedTLDs)
                            if (utld.ToUpper().Equals(tld.ToUpper()))
                            {
                                item.TLDChecked = true;
                                break;
                            }

                    TLDItems.Add(item);
                }

            // Selecting the placeholder lets UpdateTLDDisplay's summary appear as the combo's
            // text.
            CmbBxTLD.SelectedIndex = 0;
            UpdateTLDDisplay();
        }

        /// <summary>
        /// Drop-down entry made of a checkbox and a label. Ticking the box marks a TLD as chosen
        /// without changing the combo's selection.
        /// </summary>
        private class FilterTLDItem : ComboBoxItem
        {
            private StackPanel sPanel;
            private CheckBox chkBx;
            private TextBlock txtBlk;
            private string _tld;

            public FilterTLDItem()
            {
                sPanel = new StackPanel();
                sPanel.Orientation = Orientation.Horizontal;
                sPanel.VerticalAlignment = VerticalAlignment.Center;
                chkBx = new CheckBox();
                chkBx.HorizontalAlignment = HorizontalAlignment.Left;
                chkBx.VerticalAlignment = VerticalAlignment.Center;
                chkBx.IsChecked = false;
                // FindResource resolves CheckBoxStyle when the item is built, so the resource has
                // to be reachable from the item or the application. Otherwise the lookup throws.
                chkBx.Style = FindResource("CheckBoxStyle") as Style;
                chkBx.Margin = new Thickness(10, 0, 0, 0);
                chkBx.Padding = new Thickness();
                txtBlk = new TextBlock();
                txtBlk.Text = "";
                txtBlk.Margin = new Thickness(10, 0, 10, 0);
                txtBlk.VerticalAlignment = VerticalAlignment.Center;
                sPanel.Children.Add(chkBx);
                sPanel.Children.Add(txtBlk);
                Content = sPanel;
            }

            /// <summary>
            /// Keeps the text and the label in step.
            /// </summary>
            public string TLD
            {
                get { return _tld; }
                set
                {
                    _tld = value;
                    txtBlk.Text = value;
                }
            }

            /// <summary>
            /// Unboxes the checkbox's nullable IsChecked into a plain bool.
            /// </summary>
            public bool TLDChecked
            {
                get { return (bool) chkBx.IsChecked; }
                set { chkBx.IsChecked = value; }
            }
        }

        /// <summary>
        /// Adds the placeholder and then one item per valid account. Each IMAP account's folder
        /// tree goes directly below it. Items whose FullName appears in the saved expression start
        /// ticked. The method only appends, so callers clear accountItems first.
        /// </summary>
        public async void LoadAccountsForFilter()
        {
            // Paths already saved in the expression start ticked.
            var checkedPaths = new HashSet<string>();
            // Saved paths are read only when the field is Account. "Work;;;;Work/Archive;;;;"
            // gives "Work" and "Work/Archive", and the empty entry after the last separator is
            // dropped.
            if (RuleField == FilterRule.RuleFields.Account && !string.IsNullOrEmpty(TxtBxExpression.Text))
                foreach (var savedPath in TxtBxExpression.Text.Split(new[] {";;;;"}, StringSplitOptions.RemoveEmptyEntries))
                    checkedPaths.Add(savedPath);

            // Placeholder item shown as the collapsed selection
            var fillerItem = new ComboBoxItem
            {
                Content = App.FindLanguageString(
                    "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Account/EmptyText"),
                Visibility = Visibility.Collapsed
            };
            // Added before the early return, so even with no accounts index 0 is the placeholder
            // that the display code relies on.
            accountItems.Add(fillerItem);

            // Null when the main window or its account list is missing, and in that case only the
            // placeholder remains.
            var accountsSnapshot = App.MWPMainWindow?.Accounts;
            if (accountsSnapshot == null || accountsSnapshot.Count == 0) return;

            foreach (var account in accountsSnapshot)
            {
                // An account with no name or no UID gets no item.
                if (string.IsNullOrEmpty(account.AccountName) || string.IsNullOrEmpty(account.UID))
                    continue; // Skip invalid accounts

                // Both plain and SSL IMAP count as IMAP. Only those accounts show folders.
                var isImap = account.IncomingType == EmailAccount.ServerType.IMAP ||
                             account.IncomingType == EmailAccount.ServerType.IMAP_SSL;

                // A top-level account item has level 0 and no parent, and its FullName is the bare
                // account name, which is the form UpdateAccountDisplay writes for a ticked
                // account.
                var accountItem = CreateItem(
                    account.AccountName,
                    account.UID,
                    isImap,
                    null,
                    account.AccountName,
                    0,
                    checkedPaths);

                accountItems.Add(accountItem);

                // Add IMAP folders below the account
                if (isImap && account.IMAPFolders?.HasChildNodes == true)
                {
                    // Shows the plus/minus expander. Its folders start collapsed, as CreateItem
                    // sets.
                    accountItem.ExpanderVisible = true;
                    AddFolderItems(
                        account.IMAPFolders.ChildNodes,
                        accountItem,
                        account.AccountName,
                        account.UID,
                        1,
                        checkedPaths);
                }
            }
        }

        /// <summary>
        /// Walks the folder XML depth-first and adds each folder both to its parent's ChildItems,
        /// for expanding, and to the flat accountItems list, so folders follow their parent in the
        /// drop-down. Levels 1 to 3 are built, matching the three levels that Expanded toggles.
        /// </summary>
        private void AddFolderItems(XmlNodeList nodes, RulesLstBxItmInlineManage.FilterAccountItem parent,
            string accountName, string accountId, int level, HashSet<string> checkedPaths)
        {
            // Depth cap: folders nested deeper than three levels below the account are not listed.
            if (level > 3) return;

            foreach (XmlNode node in nodes)
            {
                // Nodes without a Name attribute, text nodes included, are skipped.
                var nameAttr = node.Attributes?["Name"];
                if (nameAttr == null) continue;

                // Skip INBOX if it has no children
                if (nameAttr.Value.Equals("INBOX", StringComparison.OrdinalIgnoreCase) && !node.HasChildNodes)
                    continue;

                // Writes "&" as "&-", the form IMAP mailbox names use for a literal ampersand. The
                // same text is used for FullName and Folder, so saved paths match what
                // UpdateAccountDisplay builds.
                var encodedName = nameAttr.Value.Replace("&", "&-");
                // For example, folder "Receipts" under "INBOX" of account "Work" gets
                // "Work/INBOX/Receipts".
                var fullName = $"{parent.FullName}/{encodedName}";

                var item = CreateItem(
                    accountName,
                    accountId,
                    true,
                    parent,
                    fullName,
                    level,
                    checkedPaths);

                // Set after CreateItem, so the label shows the folder name rather than the account
                // name.
                item.Folder = encodedName;

                // Add as child to parent item
                parent.ChildItems.Add(item);
                // Items go into the flat list in depth-first order, so each folder appears
                // directly after its parent.
                accountItems.Add(item);

                // Recurse
                if (node.HasChildNodes)
                    AddFolderItems(node.ChildNodes, item, accountName, accountId, level + 1, checkedPaths);
            }

            // Runs at the end of every call, recursive ones included. An account without folders
            // never reaches this, so the summary stays at the placeholder text.
            CmbBxAccount.SelectedIndex = 0;
            UpdateAccountDisplay();
        }

        /// <summary>
        /// Builds one account or folder entry. It is ticked when its full path is among the saved
        /// paths.
        /// </summary>
        private RulesLstBxItmInlineManage.FilterAccountItem CreateItem(string accountName, string accountId, bool imap,
            RulesLstBxItmInlineManage.FilterAccountItem parent, string fullName, int level,
            HashSet<string> checkedPaths)
        {
            // Only level-0 account items start visible. Folders stay collapsed until an ancestor
            // is expanded.
            return new RulesLstBxItmInlineManage.FilterAccountItem
            {
                AccountName = accountName,
                AccountId = accountId,
                AccountChecked = checkedPaths.Contains(fullName),
                Imap = imap,
                FullName = fullName,
                Level = level,
                ParentItem = parent,
                Visibility = level == 0 ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Joins the ticked TLDs into the expression and the closed combo's text. "COM" and "NET"
        /// give "COM,NET". When nothing is ticked it restores the placeholder text and leaves the
        /// expression as it was.
        /// </summary>
        private void UpdateTLDDisplay()
        {
            // Never true after LoadTLDs, which always adds the placeholder first.
            if (TLDItems.Count == 0)
            {
                CmbBxTLD.SelectedIndex = 0;
                return;
            }

            // Items are read in list order, which is the order of DefaultTLDs, so the output does
            // not depend on the order of the saved text.
            var val = "";
            var checkedTLDs = new List<string>();
            foreach (var itm in TLDItems)
                if (itm is FilterTLDItem && (itm as FilterTLDItem).TLDChecked)
                    checkedTLDs.Add((itm as FilterTLDItem).TLD);

            if (checkedTLDs.Count > 0)
                for (var i = 0; i < checkedTLDs.Count; i++)
                {
                    val += checkedTLDs[i];
                    if (i < checkedTLDs.Count - 1) val += ",";
                }

            // TLDItems[0] is the placeholder. Changing its content changes what the closed combo
            // shows.
            if (val.Length > 0)
            {
                var itm = TLDItems[0];
                itm.Content = val;
                itm.Visibility = Visibility.Collapsed;
                // Writes straight into the hidden text box, which is where Expression reads from.
                TxtBxExpression.Text = val;
                stkpnlExpressionOverlay.Visibility = string.IsNullOrEmpty(TxtBxExpression.Text)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
            else
            {
                // Nothing is ticked, so the placeholder's hint text returns.
                var itm = TLDItems[0];
                itm.Content =
                    App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/TLD/EmptyText");
                itm.Visibility = Visibility.Collapsed;
                CmbBxTLD.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Ticking boxes does not change the selection, so the expression is rebuilt when the
        /// drop-down closes.
        /// </summary>
        private void CmbBxTLD_DropDownClosed(object sender, EventArgs e)
        {
            UpdateTLDDisplay();
        }

        /// <summary>
        /// Collects the path of every ticked item and joins them into the expression, putting
        /// ";;;;" after each one. A ticked account alone gives "Work;;;;". Adding its ticked folder
        /// INBOX/Receipts gives "Work;;;;Work/INBOX/Receipts;;;;".
        /// </summary>
        private void UpdateAccountDisplay()
        {
            // Never true after LoadAccountsForFilter, which always adds the placeholder first.
            if (accountItems.Count == 0)
            {
                CmbBxAccount.SelectedIndex = 0;
                return;
            }

            var val = "";
            var checkedAccounts = new List<string>();
            var checkedItemCount = 0;
            var path = "";
            // Only FilterAccountItem entries are checked, so the placeholder is skipped.
            foreach (var itm in accountItems)
                if (itm is FilterAccountItem)
                {
                    path = "";
                    var item = itm as FilterAccountItem;
                    if (item.AccountChecked)
                    {
                        // A top-level item's path is just the account name.
                        if (item.ParentItem == null)
                        {
                            path = item.AccountName;
                        }
                        else
                        {
                            // Gathers the item and its ancestors, then writes them root first. The
                            // root has no Folder, so its account name is written there, giving the
                            // same string as FullName.
                            var elements = new List<FilterAccountItem>();
                            var parentItem = item.ParentItem;
                            elements.Add(item);
                            while (parentItem != null)
                            {
                                elements.Add(parentItem);
                                parentItem = parentItem.ParentItem;
                            }

                            // For elements [Receipts, INBOX, Work] the loop runs from i = 2 down
                            // to 0 and writes "Work/INBOX/Receipts", with no "/" after the last
                            // element.
                            if (elements.Count > 0)
                                for (var i = elements.Count - 1; i >= 0; i--)
                                {
                                    if (!string.IsNullOrEmpty(elements[i].Folder))
                                        path += elements[i].Folder;
                                    else
                                        path += elements[i].AccountName;
                                    if (i > 0) path += "/";
                                }
                        }

                        // Counts ticked items of any level, so a ticked account and one ticked
                        // folder give 2.
                        checkedItemCount++;
                    }

                    // path is reset for each item and filled only when it is ticked, so only
                    // ticked items are added.
                    if (!string.IsNullOrEmpty(path)) checkedAccounts.Add(path);
                }

            // The separator goes after every path, the last one included. The reader splits with
            // RemoveEmptyEntries, so the trailing empty entry is dropped.
            if (checkedAccounts.Count > 0)
                for (var i = 0; i < checkedAccounts.Count; i++)
                {
                    val += checkedAccounts[i];
                    val += ";;;;";
                }

            // As with TLDs, an empty selection leaves the expression unchanged and only resets the
            // summary text.
            if (checkedItemCount > 0)
            {
                var itm = accountItems[0];
                // This caption is hard-coded English and not looked up in the language file.
                itm.Content = "Folders selected: " + checkedItemCount;
                itm.Visibility = Visibility.Collapsed;
                // The expression is kept in the hidden text box, so Expression returns it.
                TxtBxExpression.Text = val;
                stkpnlExpressionOverlay.Visibility = string.IsNullOrEmpty(TxtBxExpression.Text)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
            else
            {
                var itm = accountItems[0];
                itm.Content =
                    App.FindLanguageString(
                        "Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Account/EmptyText");
                itm.Visibility = Visibility.Collapsed;
                CmbBxAccount.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Ticking boxes does not change the selection, so the paths are gathered when the
        /// drop-down closes.
        /// </summary>
        private void CmbBxAccount_DropDownClosed(object sender, EventArgs e)
        {
            UpdateAccountDisplay();
        }

        /// <summary>
        /// Swaps the delete button to its hover brushes. The cast assumes the handler is attached
        /// to a Button.
        /// </summary>
        private void BtnDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSRemoveButtonMouseOverBackground") as Brush;
            (sender as Button).BorderBrush = FindResource("FSRemoveButtonMouseOverBorder") as Brush;
        }

        /// <summary>
        /// Restores the delete button's normal brushes.
        /// </summary>
        private void BtnDelete_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSRemoveButtonBackground") as Brush;
            (sender as Button).BorderBrush = FindResource("FSRemoveButtonBorder") as Brush;
        }

        /// <summary>
        /// Hides the hint overlay while the box has focus, so it does not cover typing.
        /// </summary>
        private void TxtBxExpression_GotFocus(object sender, RoutedEventArgs e)
        {
            stkpnlExpressionOverlay.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Brings the hint back only if the box was left empty.
        /// </summary>
        private void TxtBxExpression_LostFocus(object sender, RoutedEventArgs e)
        {
            stkpnlExpressionOverlay.Visibility = string.IsNullOrEmpty(TxtBxExpression.Text)
                ? Visibility.Visible
                : Visibility.Hidden;
        }

        /// <summary>
        /// Drop-down entry for an account or IMAP folder. It has a checkbox, an expander square and
        /// a label indented by level, and links to its parent and children so paths can be built
        /// and subtrees shown or hidden.
        /// </summary>
        public class FilterAccountItem : ComboBoxItem
        {
            /// <summary>
            /// Direct children only. Deeper descendants are reached through each child's own list.
            /// </summary>
            public List<FilterAccountItem> ChildItems;
            private string _accountId;
            private string _accountName;
            private string _folder;
            private bool _imap;
            private int _level;
            private FilterAccountItem _parentItem;
            private string _fullname;
            private StackPanel sPanel;
            private CheckBox chkBx;
            private TextBlock txtBlk;
            /// <summary>
            /// The plus/minus square. It stays collapsed unless ExpanderVisible is set.
            /// </summary>
            private Rectangle expRect;

            public FilterAccountItem()
            {
                ChildItems = new List<FilterAccountItem>();
                sPanel = new StackPanel();
                sPanel.Orientation = Orientation.Horizontal;
                sPanel.VerticalAlignment = VerticalAlignment.Center;
                chkBx = new CheckBox();
                chkBx.Margin = new Thickness(5, 0, 0, 0);
                chkBx.HorizontalAlignment = HorizontalAlignment.Left;
                chkBx.VerticalAlignment = VerticalAlignment.Center;
                chkBx.IsChecked = false;
                chkBx.Style = FindResource("CheckBoxStyle") as Style;
                txtBlk = new TextBlock();
                txtBlk.Text = "";
                txtBlk.Margin = new Thickness(5, 0, 5, 0);
                txtBlk.VerticalAlignment = VerticalAlignment.Center;
                // Marking the label's preview clicks handled stops them routing on to the item.
                txtBlk.PreviewMouseLeftButtonDown += txtBlk_PreviewMouseLeftButtonDown;
                txtBlk.PreviewMouseLeftButtonUp += txtBlk_PreviewMouseLeftButtonUp;
                expRect = new Rectangle();
                expRect.Fill = FindResource("ExpanderPlus") as Brush;
                expRect.Width = 12;
                expRect.Height = 12;
                expRect.Margin = new Thickness(5, 2, 0, 0);
                expRect.VerticalAlignment = VerticalAlignment.Center;
                // A press on the square toggles Expanded. The release is marked handled too, so
                // neither reaches the combo item.
                expRect.PreviewMouseLeftButtonDown += ExpRect_PreviewMouseLeftButtonDown;
                expRect.PreviewMouseLeftButtonUp += ExpRect_PreviewMouseLeftButtonUp;
                // Hidden by default. Only IMAP accounts with folders turn it on.
                expRect.Visibility = Visibility.Collapsed;
                sPanel.Children.Add(chkBx);
                sPanel.Children.Add(expRect);
                sPanel.Children.Add(txtBlk);
                _accountId = "";
                _accountName = "";
                _folder = "";
                _imap = false;
                _level = 0;
                _parentItem = null;
                _expanded = false;
                _expanderVisible = false;
                Content = sPanel;
            }

            /// <summary>
            /// Marks the release on the label handled, matching the press handler below.
            /// </summary>
            private void txtBlk_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
            }

            private void txtBlk_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
            }

            private void ExpRect_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
            }

            /// <summary>
            /// Flips Expanded and marks the click handled, so pressing the square only opens or
            /// closes the subtree.
            /// </summary>
            private void ExpRect_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                if (Expanded)
                    Expanded = false;
                else
                    Expanded = true;
                e.Handled = true;
            }

            private bool _expanded;

            /// <summary>
            /// Swaps the square's brush and shows or hides descendants up to three levels down.
            /// Collapsing hides the whole subtree. Expanding shows all of it, including folders
            /// under sub-items whose own Expanded is still false.
            /// </summary>
            public bool Expanded
            {
                get { return _expanded; }
                set
                {
                    // The starting value is always overwritten by one of the two branches below.
                    Visibility visibility = Visibility.Collapsed;
                    _expanded = value;
                    if (!value)
                    {
                        expRect.Fill = FindResource("ExpanderPlus") as Brush;
                        visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        expRect.Fill = FindResource("ExpanderMinus") as Brush;
                        visibility = Visibility.Visible;
                    }

                    // The three nested loops reach children, grandchildren and
                    // great-grandchildren, the same depth that AddFolderItems builds below a
                    // level-0 account.
                    if (ChildItems.Count > 0)
                        for (var i = 0; i < ChildItems.Count; i++)
                        {
                            ChildItems[i].Visibility = visibility;
                            if (ChildItems[i].ChildItems.Count > 0)
                                for (var j = 0; j < ChildItems[i].ChildItems.Count; j++)
                                {
                                    ChildItems[i].ChildItems[j].Visibility = visibility;
                                    if (ChildItems[i].ChildItems[j].ChildItems.Count > 0)
                                        for (var k = 0; k < ChildItems[i].ChildItems[j].ChildItems.Count; k++)
                                            ChildItems[i].ChildItems[j].ChildItems[k].Visibility = visibility;
                                }
                        }
                }
            }

            private bool _expanderVisible;

            /// <summary>
            /// Only toggles the square's visibility. The children themselves are unaffected.
            /// </summary>
            public bool ExpanderVisible
            {
                get { return _expanderVisible; }
                set
                {
                    _expanderVisible = value;
                    if (value)
                    {
                        expRect.Visibility = Visibility.Visible;
                        return;
                    }

                    expRect.Visibility = Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Writes the label too. For folder items the later Folder assignment overwrites the
            /// label.
            /// </summary>
            public string AccountName
            {
                get { return _accountName; }
                set
                {
                    _accountName = value;
                    txtBlk.Text = value;
                }
            }

            /// <summary>
            /// Unboxes the checkbox's nullable IsChecked into a plain bool.
            /// </summary>
            public bool AccountChecked
            {
                get { return (bool) chkBx.IsChecked; }
                set { chkBx.IsChecked = value; }
            }

            public string AccountId
            {
                get { return _accountId; }
                set { _accountId = value; }
            }

            /// <summary>
            /// Empty for account items. UpdateAccountDisplay uses that to fall back to AccountName
            /// when building paths.
            /// </summary>
            public string Folder
            {
                get { return _folder; }
                set
                {
                    _folder = value;
                    txtBlk.Text = value;
                }
            }

            /// <summary>
            /// Indents the checkbox by 20 pixels per level: level 0 gives a left margin of 5 and
            /// level 2 gives 45.
            /// </summary>
            public int Level
            {
                get { return _level; }
                set
                {
                    _level = value;
                    chkBx.Margin = new Thickness(5 + _level * 20, 0, 0, 0);
                }
            }

            public bool Imap
            {
                get { return _imap; }
                set { _imap = value; }
            }

            /// <summary>
            /// Null for top-level account items. UpdateAccountDisplay follows this chain up to the
            /// root.
            /// </summary>
            public FilterAccountItem ParentItem
            {
                get { return _parentItem; }
                set { _parentItem = value; }
            }

            /// <summary>
            /// The slash-joined path from the account name down, compared with the saved paths in
            /// CreateItem.
            /// </summary>
            public string FullName
            {
                get { return _fullname; }
                set { _fullname = value; }
            }
        }
    }
}
