/*
 * Backs a settings page for the Recycle Bin view: it lets the user choose which Recycle Bin grid
 * columns are shown and in what order, toggle the classification sidebar, and set two account-list
 * options. The constructor builds one list item per known column into gridColumns, and each time
 * the page becomes visible LoadColumnsFromRecycleBin fills LstBxColumns from those items in the
 * grid's current display order. Edits set the changed flag and raise SettingsChanged.
 * UpdateRecycleBinSettings later pushes the list order and visibility back to the main window grid
 * and writes the account options into the shared display settings XML, which LoadSettings reads
 * back. BindToLanguageFile relabels the items already in gridColumns, so it needs the constructor
 * to have run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

using Xceed.Wpf.DataGrid;


namespace MailWasherPro
{

    public partial class RecycleBinDisplaySettings : UserControl
    {
        /// <summary>
        /// Set to true by the change handlers, but only while a SettingsChanged handler is
        /// attached; nothing in this class resets it except the constructor, so callers clear it
        /// through Changed.
        /// </summary>
        private Boolean changed = false;

        /// <summary>
        /// One reusable item per known column, keyed by grid field name; the same objects are moved
        /// in and out of LstBxColumns, so their checkbox state carries across reloads. Grid columns
        /// whose field name is not a key here never appear in the list.
        /// </summary>
        private Dictionary<String, InboxDisplaySettings.ColumnListBoxItem> gridColumns = new Dictionary<String, InboxDisplaySettings.ColumnListBoxItem>();

        public event EventHandler SettingsChanged;

        /// <summary>
        /// Section paths passed to App.FindLanguageString for the column chooser texts and the
        /// page's own texts.
        /// </summary>
        private const string ColumnChooserXMLSection = "Language/SettingsTab/DisplaySettings/ColumnChooser";
        private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings/RecycleBinDisplay";

        /// <summary>
        /// Static, so the value is shared by every instance and readable without one; LoadSettings
        /// updates it from the saved XML.
        /// </summary>
        static private bool hideEmptyAccounts = true;
        static public bool HideEmptyAccounts
        {
            get { return hideEmptyAccounts; }
            set { hideEmptyAccounts = value; }
        }

        /// <summary>
        /// Static like HideEmptyAccounts; set by LoadSettings from the XML and by
        /// UpdateRecycleBinSettings from the checkbox.
        /// </summary>
        static private bool selectAccounts = false;
        static public bool SelectAccounts
        {
            get { return selectAccounts; }
            set { selectAccounts = value; }
        }

        /// <summary>
        /// Filled by UpdateSearchSuggestions with the texts found on this page and cleared at the
        /// start of each run.
        /// </summary>
        public List<String> SearchSuggestions = new List<String>();

        /// <summary>
        /// Scratch list that EnumVisual fills during UpdateSearchSuggestions.
        /// </summary>
        List<Visual> visualList = new List<Visual>();

        public RecycleBinDisplaySettings()
        {
            InitializeComponent();

            changed = false;

            // Must run before BindToLanguageFile or LoadColumnsFromRecycleBin, because both index
            // gridColumns by field name.
            InitColumnChooser();
        }

        public void BindToLanguageFile()
        {
            String languageString = "";

            // update general strings

            languageString = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            // The raw string is assigned first, so an empty result still clears the title; only a
            // non-empty result is upper-cased.
            txtblkTitle.Text = languageString;
            if (!String.IsNullOrEmpty(languageString))
            {
                txtblkTitle.Text = languageString.ToUpper();
            }
            TxtBlkShowSidebar.Text = App.FindLanguageString(LanguageXMLSection, "ShowSidebar", "@Text");

            // The column manager caption is only refreshed while the main window exists.
            if (App.MWPMainWindow != null)
            {
                TxtBlcColumnManager.Text = App.FindLanguageString(ColumnChooserXMLSection, "@Text");
            }

            TxtBlkOrderLabel.Text = App.FindLanguageString(ColumnChooserXMLSection, "Order", "@Text");

            TxtBlcHideEmptyAccounts.Text = App.FindLanguageString(LanguageXMLSection, "HideEmptyAccounts", "@Text");
            TxtBlcSelectAccounts.Text = App.FindLanguageString(LanguageXMLSection, "SelectAccounts", "@Text");

            //update column names

            const string ColumnSection = "Language/MailGrid/ColumnHeaders";

            // Every key indexed here was added by InitColumnChooser; a key missing from
            // gridColumns would throw KeyNotFoundException.
            gridColumns["Restored"].TextContent = App.FindLanguageString(ColumnSection, "Restored");
            gridColumns["Status"].TextContent = App.FindLanguageString(ColumnSection, "Status");
            gridColumns["Attachment"].TextContent = App.FindLanguageString(ColumnSection, "Attachment");
            gridColumns["Size"].TextContent = App.FindLanguageString(ColumnSection, "Size");
            gridColumns["From"].TextContent = App.FindLanguageString(ColumnSection, "From");
            gridColumns["Sender"].TextContent = App.FindLanguageString(ColumnSection, "Sender");
            gridColumns["To"].TextContent = App.FindLanguageString(ColumnSection, "To");
            gridColumns["Subject"].TextContent = App.FindLanguageString(ColumnSection, "Subject");
            gridColumns["Sent"].TextContent = App.FindLanguageString(ColumnSection, "Sent");
            gridColumns["Account"].TextContent = App.FindLanguageString(ColumnSection, "Account");
            gridColumns["MarkAsRead"].TextContent = App.FindLanguageString(ColumnSection, "MarkAsRead");
            gridColumns["Received"].TextContent = App.FindLanguageString(ColumnSection, "Received");
            gridColumns["DeleteDate"].TextContent = App.FindLanguageString(ColumnSection, "DeleteDate");
            gridColumns["FriendMatch"].TextContent = App.FindLanguageString(ColumnSection, "FriendMatch");
            gridColumns["BlacklistMatch"].TextContent = App.FindLanguageString(ColumnSection, "BlacklistMatch");
            gridColumns["Domain"].TextContent = App.FindLanguageString(ColumnSection, "Domain");
            gridColumns["CategoryName"].TextContent = App.FindLanguageString(ColumnSection, "CategoryName");
        }

        private void InitColumnChooser()
        {
            // Dictionary.Add throws on a duplicate key, so each field name can appear only once in
            // this list.
            gridColumns.Add("Restored", CreateColumnListBoxItem("Restored"));
            gridColumns.Add("Status", CreateColumnListBoxItem("Status"));
            gridColumns.Add("Attachment", CreateColumnListBoxItem("Attachment"));
            gridColumns.Add("Size", CreateColumnListBoxItem("Size"));
            gridColumns.Add("From", CreateColumnListBoxItem("From"));
            gridColumns.Add("Sender", CreateColumnListBoxItem("Sender"));
            gridColumns.Add("To", CreateColumnListBoxItem("To"));
            gridColumns.Add("Subject", CreateColumnListBoxItem("Subject"));
            gridColumns.Add("Sent", CreateColumnListBoxItem("Sent"));
            gridColumns.Add("Account", CreateColumnListBoxItem("Account"));
            gridColumns.Add("MarkAsRead", CreateColumnListBoxItem("MarkAsRead"));
            gridColumns.Add("Received", CreateColumnListBoxItem("Received"));
            gridColumns.Add("DeleteDate", CreateColumnListBoxItem("DeleteDate"));
            gridColumns.Add("FriendMatch", CreateColumnListBoxItem("FriendMatch"));
            gridColumns.Add("BlacklistMatch", CreateColumnListBoxItem("BlacklistMatch"));
            gridColumns.Add("Domain", CreateColumnListBoxItem("Domain"));
            gridColumns.Add("CategoryName", CreateColumnListBoxItem("CategoryName"));
        }


        private InboxDisplaySettings.ColumnListBoxItem CreateColumnListBoxItem(String fieldName)
        {
            // The visibility checkbox click is wired to SettingsModified, so toggling a column
            // marks the page changed; the CheckBoxStyle resource is looked up from this control,
            // and the as cast yields null if it is not a Style.
            InboxDisplaySettings.ColumnListBoxItem item = new InboxDisplaySettings.ColumnListBoxItem(fieldName);
            item.ColumnVisibleCheckBox.Click += SettingsModified;
            item.ColumnVisibleCheckBox.Style = this.FindResource("CheckBoxStyle") as Style;
            return item;
        }

        /// <summary>
        /// Callers can clear the flag after saving; the change handlers only ever set it to true.
        /// </summary>
        public Boolean Changed
        {
            get { return changed; }
            set { changed = value; }
        }

        /// <summary>
        /// Wraps the values into HelpInfoEventArgs and raises UpdateHelpInfo; nothing happens when
        /// no handler is attached.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, String text, Boolean setAsDefault)
        {
            UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        /// <summary>
        /// Restores the default help text; this and LostFocus_DefaultHelpInfo raise the same
        /// request and differ only in handler signature.
        /// </summary>
        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_DefaultHelpInfo(object sender, System.Windows.RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        /// <summary>
        /// Sends a Reset request rather than Default when focus leaves a control.
        /// </summary>
        private void LostFocus_ResetHelpInfo(object sender, System.Windows.RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Carries the help text requests raised by the hover, focus and leave handlers on this
        /// page.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Shared handler for the column checkbox clicks and the move buttons, which pass null for
        /// both sender and args. The flag is only raised when someone listens, so without a
        /// subscriber the page stays unchanged.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            if (SettingsChanged != null)
            {
                changed = true;
                SettingsChanged(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// update MWP Display settings from the values in this page
        /// </summary>
        public void UpdateRecycleBinSettings()
        {
            // Tag holds the sidebar state recorded in UserControl_Loaded; the main window is only
            // told when the checkbox now differs from it, and nothing happens if Tag was never
            // set.
            if (ChkBxShowSidebar.Tag != null)
            {
                if (!ChkBxShowSidebar.Tag.Equals(ChkBxShowSidebar.IsChecked.Value))
                {
                    App.MWPMainWindow.RecycleBinClassificationInfoVisible = ChkBxShowSidebar.IsChecked.Value;
                }
            }

            // Column order and visibility are applied to the grid before the XML is written.
            UpdateRecycleBinColumns();

            //check if DisplaySettings xml node has been created
            //YES: just replace the child node
            //NO: create DisplaySettings node & then child node
            XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;
            // When a document already exists, only the RecycleBinDisplay child is swapped for a
            // freshly built one, leaving other display sections in place; otherwise a new document
            // holding just this section becomes the shared DisplaySettingsXML.
            if (doc != null)
            {
                XmlNode displaySettingsNode = doc.SelectSingleNode("DisplaySettings");
                if (displaySettingsNode == null)
                {
                    //doc should contain a displaysettings node
                    displaySettingsNode = doc.CreateElement("DisplaySettings");
                    doc.AppendChild(displaySettingsNode);
                }
                //check whether RecycleBinDisplay node exists in the XML
                XmlNode recycleBinDisplayNode = displaySettingsNode.SelectSingleNode("RecycleBinDisplay");
                // Built from doc because an XML node can only be inserted into the document that
                // created it.
                XmlNode updatedNode = CreateRecycleBinDisplayNode(doc);
                if (recycleBinDisplayNode == null)
                {
                    displaySettingsNode.AppendChild(updatedNode);
                }
                else
                {
                    displaySettingsNode.ReplaceChild(updatedNode, recycleBinDisplayNode);
                }
            }
            else
            {
                doc = new XmlDocument();
                XmlNode displaySettingsNode = doc.CreateElement("DisplaySettings");
                doc.AppendChild(displaySettingsNode);
                displaySettingsNode.AppendChild(CreateRecycleBinDisplayNode(doc));

                DisplaySettingsLayout.DisplaySettingsXML = doc;
            }

            // The static SelectAccounts follows the checkbox here, and the accounts pane then gets
            // the inverse of the hide checkbox: a checked box passes false to
            // UpdateRecycleBinLPAccountsVisibility.
            selectAccounts = ChkBxSelectAccounts.IsChecked.Value;

            //update accounts list
            App.MWPMainWindow.UpdateRecycleBinLPAccountsVisibility(!ChkBxHideEmptyAccounts.IsChecked.Value);
            App.MWPMainWindow.CheckRecycleBinAccountsSelection = true;
        }

        private XmlNode CreateRecycleBinDisplayNode(XmlDocument doc)
        {
            // Builds a RecycleBinDisplay element with HideEmptyAccounts and SelectAccounts
            // children whose text is True or False from Boolean.ToString, which Boolean.TryParse
            // in LoadSettings reads back.
            XmlElement recycleBinDisplayNode = doc.CreateElement("RecycleBinDisplay");

            XmlElement HideNode = doc.CreateElement("HideEmptyAccounts");
            HideNode.InnerText = ChkBxHideEmptyAccounts.IsChecked.Value.ToString();
            recycleBinDisplayNode.AppendChild(HideNode);

            HideNode = doc.CreateElement("SelectAccounts");
            HideNode.InnerText = ChkBxSelectAccounts.IsChecked.Value.ToString();
            recycleBinDisplayNode.AppendChild(HideNode);

            return recycleBinDisplayNode;
        }

        public void UpdateRecycleBinColumns()
        {
            //update main window recycle bin grid with updated column set
            MWPMainWindow mwp = App.MWPMainWindow;
            if (mwp != null)
            {
                ItemCollection items = LstBxColumns.Items;
                ColumnCollection recycleBinColumns = mwp.RecycleBinColumns;
                // The list order becomes the grid order: with three list items the columns get
                // VisiblePosition 1, 2 and 3 from top to bottom, whether shown or hidden.
                int position = 1;
                foreach (InboxDisplaySettings.ColumnListBoxItem item in items)
                {
                    // Looks the grid column up by the item's field name; each listed item was
                    // placed there from a grid column by LoadColumnsFromRecycleBin.
                    ColumnBase col = recycleBinColumns[item.FieldName];
                    col.Visible = item.ColumnVisible;
                    col.VisiblePosition = position++;
                }
            }
        }

        /// <summary>
        /// load column list from the Recycle Bin grid columns
        /// </summary>
        private void LoadColumnsFromRecycleBin()
        {
            MWPMainWindow mwp = App.MWPMainWindow;
            if (mwp != null)
            {
                // Keyed by VisiblePosition so enumeration yields the columns in display order; Add
                // throws ArgumentException if two listed columns share a position.
                SortedDictionary<int, ColumnBase> visibleColumns = new SortedDictionary<int, ColumnBase>();
                ItemCollection items = LstBxColumns.Items;
                // The list is rebuilt from scratch, so any reordering not yet applied through
                // UpdateRecycleBinColumns is replaced by the grid's current order.
                items.Clear();
                InboxDisplaySettings.ColumnListBoxItem item;

                foreach (ColumnBase col in mwp.RecycleBinColumns)
                {
                    if (gridColumns.ContainsKey(col.FieldName))
                    {
                        visibleColumns.Add(col.VisiblePosition, col);
                    }
                }
                foreach (ColumnBase col in visibleColumns.Values)
                {
                    item = gridColumns[col.FieldName];
                    // The item's checkbox is reset to the grid's current visibility before the
                    // item is listed.
                    item.ColumnVisible = col.Visible;
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// This reloads column info from the RecycleBin each time the screen is made visible
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool; the reload happens only when the page becomes visible, not
            // when it is hidden.
            if (e.NewValue.Equals(true))
            {
                LoadColumnsFromRecycleBin();
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            int itemLoc = LstBxColumns.SelectedIndex;
            ItemCollection items = LstBxColumns.Items;
            // itemLoc > 0 rules out both no selection (-1) and the top item; for index 2 the item
            // is removed and reinserted at index 1.
            if (itemLoc > 0)
            {
                Object item = items[itemLoc];
                items.RemoveAt(itemLoc);
                items.Insert(itemLoc - 1, item);
                // Reselecting the moved item keeps it selected, so repeated clicks keep moving the
                // same column.
                LstBxColumns.SelectedItem = item;
                LstBxColumns.ScrollIntoView(item);
                SettingsModified(null, null);
            }
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            int itemLoc = LstBxColumns.SelectedIndex;
            ItemCollection items = LstBxColumns.Items;
            // With five items, index 4 is the last and is rejected, as is -1 for no selection;
            // index 1 would move to 2.
            if (itemLoc > -1 && itemLoc < items.Count - 1)
            {
                Object item = items[itemLoc];
                items.RemoveAt(itemLoc);
                items.Insert(itemLoc + 1, item);
                LstBxColumns.SelectedItem = item;
                LstBxColumns.ScrollIntoView(item);
                SettingsModified(null, null);
            }
        }

        private void BtnMoveUp_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering updates the help text without making it the default, while the matching
            // focus handlers pass true.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveUp", "Help"), false);
        }

        private void BtnMoveUp_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveUp", "Help"), true);
        }

        private void BtnMoveDown_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveDown", "Help"), false);
        }

        private void BtnMoveDown_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveDown", "Help"), true);
        }

        private void ChkBxShowSidebar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same hover pattern for the sidebar checkbox, using the page's own language section.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ShowSidebar", "Help"), false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MWPMainWindow mwp = App.MWPMainWindow;
            if (mwp != null)
            {
                // Tag and IsChecked receive the same value; Tag is the baseline
                // UpdateRecycleBinSettings compares against to see whether the sidebar setting
                // changed.
                ChkBxShowSidebar.Tag = ChkBxShowSidebar.IsChecked = mwp.RecycleBinClassificationInfoVisible;
            }

            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // Refreshes the keyboard shortcuts button state held by the shared display
                // settings layout.
                DisplaySettingsLayout ds = App.MWPSettings.MWPDisplaySettings;

                // set keyboard shortcuts state
                ds.UpdateShortcutsButtonState();
            }
        }

        /// <summary>
        /// Reads the Recycle Bin display settings from the display settings XML and updates the checkboxes accordingly.
        /// </summary>
        public void LoadSettings()
        {
            // Reads the saved section back; a missing document, section or child, or text that is
            // not a valid boolean, leaves that checkbox and its static value as they were.
            XmlDocument doc = DisplaySettingsLayout.DisplaySettingsXML;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("DisplaySettings/RecycleBinDisplay");
                if (node != null)
                {
                    XmlNode child = node.SelectSingleNode("HideEmptyAccounts");

                    Boolean retrieved;
                    if (child != null && Boolean.TryParse(child.InnerText, out retrieved))
                    {
                        ChkBxHideEmptyAccounts.IsChecked = retrieved;
                        hideEmptyAccounts = retrieved;
                    }

                    child = node.SelectSingleNode("SelectAccounts");
                    if (child != null && Boolean.TryParse(child.InnerText, out retrieved))
                    {
                        ChkBxSelectAccounts.IsChecked = retrieved;
                        SelectAccounts = retrieved;
                    }
                }
            }
        }

        /// <summary>
        /// triggered when a user clicks the ChkBxHideEmptyAccounts checkbox on this page
        /// </summary>
        private void ChkBxHideEmptyAccounts_Click(object sender, RoutedEventArgs e)
        {
            // Same flag and event logic as SettingsModified, for the hide empty accounts checkbox.
            if (SettingsChanged != null)
            {
                changed = true;
                SettingsChanged(sender, EventArgs.Empty);
            }
        }

        private void EnumVisual(Visual myVisual)
        {
            try
            {
                // Depth-first walk in which each child is added before its own children, so
                // visualList holds the tree in pre-order; any exception ends the walk silently and
                // leaves the list partial.
                for (Int32 visualIndex = 0; visualIndex < VisualTreeHelper.GetChildrenCount(myVisual); visualIndex++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, visualIndex);
                    visualList.Add(childVisual);

                    // recursive call to get children of every child visual
                    EnumVisual(childVisual);
                }
            }
            catch (Exception) { }
        }

        public void UpdateSearchSuggestions()
        {
            // Both lists are cleared so repeated calls do not pile up old entries.
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);

            String strTemp = "";
            try
            {
                foreach (Visual visual in visualList)
                {
                    // When a visual passes several of these checks, the last matching one sets the
                    // text; an exception from a null content or header ends the whole collection
                    // through the catch below.
                    if (visual is Label) { strTemp = (visual as Label).Content.ToString(); }
                    if (visual is CheckBox) { strTemp = (visual as CheckBox).Content.ToString(); }
                    if (visual is GroupBox) { strTemp = (visual as GroupBox).Header.ToString(); }
                    if (visual is TextBlock) { strTemp = (visual as TextBlock).Text.ToString(); }
                    if (visual is RadioButton) { strTemp = (visual as RadioButton).Content.ToString(); }
                    if (visual is Button) { strTemp = (visual as Button).Content.ToString(); }
                    if (visual is TextBox) { strTemp = (visual as TextBox).Text.ToString(); }
                    // Every ComboBoxItem content and every string item is added, and strTemp is
                    // then cleared so the final check below does not add the last item twice.
                    if (visual is ComboBox)
                    {
                        if ((visual as ComboBox).Items.Count > 0)
                        {
                            for (Int32 objCount = 0; objCount < (visual as ComboBox).Items.Count; objCount++)
                            {
                                if ((visual as ComboBox).Items[objCount] is ComboBoxItem)
                                {
                                    ComboBoxItem objComboBoxItem = (ComboBoxItem)(visual as ComboBox).Items[objCount];
                                    if (objComboBoxItem != null)
                                    {
                                        strTemp = objComboBoxItem.Content.ToString();
                                    }
                                }
                                else if ((visual as ComboBox).Items[objCount] is String)
                                {
                                    strTemp = (visual as ComboBox).Items[objCount].ToString();
                                }
                                if (!String.IsNullOrEmpty(strTemp))
                                {
                                    SearchSuggestions.Add(strTemp);
                                }
                            }
                        }
                        strTemp = "";
                    }
                    // ListBoxItem and string items are read the same way as for ComboBox, again
                    // clearing strTemp afterwards.
                    if (visual is ListBox && (visual as ListBox).Items.Count > 0)
                    {
                        for (Int32 objCount = 0; objCount < (visual as ListBox).Items.Count; objCount++)
                        {
                            if ((visual as ListBox).Items[objCount] is ListBoxItem)
                            {
                                ListBoxItem objListBoxItem = (ListBoxItem)(visual as ListBox).Items[objCount];
                                if (objListBoxItem != null)
                                {
                                    strTemp = objListBoxItem.Content.ToString();
                                }
                            }
                            else if ((visual as ListBox).Items[objCount] is String)
                            {
                                strTemp = (visual as ListBox).Items[objCount].ToString();
                            }
                            if (!String.IsNullOrEmpty(strTemp))
                            {
                                SearchSuggestions.Add(strTemp);
                            }
                        }
                        strTemp = "";
                    }
                    // Adds the text picked up from a single-text control such as a label or
                    // checkbox.
                    if (!String.IsNullOrEmpty(strTemp))
                    {
                        SearchSuggestions.Add(strTemp);
                    }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Actually resize the panel (language change etc)
        /// </summary>
        /// <param name="scale"></param>
        public void UpdateScale(double scale)
        {
            // A scale of 1.25 enlarges the whole page by 25% in both directions; LayoutTransform,
            // unlike RenderTransform, makes the surrounding layout measure the scaled size.
            ScaleTransform myScaleTransform = new ScaleTransform();
            myScaleTransform.ScaleX = scale;
            myScaleTransform.ScaleY = scale;
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(myScaleTransform);

            LayoutRoot.LayoutTransform = tg;
        }

        private void ChkBxSelectAccount_Click(object sender, RoutedEventArgs e)
        {
            // Same flag and event logic as SettingsModified, for the select accounts checkbox.
            if (SettingsChanged != null)
            {
                changed = true;
                SettingsChanged(sender, EventArgs.Empty);
            }
        }
    }
}
