/*
 * Backs the inbox display page of the settings window. LoadSettings reads the InboxDisplay element
 * of the shared display-settings XML into check boxes and static fields. UpdateSettingsXML
 * rebuilds that element from the controls and pushes the values to the main window. Other code
 * reads the current values through the static properties, so they are shared by every instance. A
 * column chooser reuses one fixed set of list box rows, ordered from the inbox grid's visible
 * positions whenever the page becomes visible and written back in list order by
 * UpdateInboxColumns. The enableSettingsChangedEvent flag stops SettingsChanged while controls are
 * set from code.
 */
using System;
using System.Collections.Generic;
using Xceed.Wpf.DataGrid;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Diagnostics;
using MailWasherPro.SettingsControls.SpamTools;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for InboxDisplaySettings.xaml
    /// </summary>
    public partial class InboxDisplaySettings : UserControl
    {
        #region Class 
        /// <summary>
        /// A chooser row: a check box and a label side by side in a stack panel inside a grid.
        /// FieldName ties the row to an inbox grid column of the same field name.
        /// </summary>
        public class ColumnListBoxItem : ListBoxItem
        {
            private CheckBox chkBxEnable;
            private TextBlock txtBlkLabel;
            /// <summary>
            /// Protected so a derived row can append further controls after the label.
            /// </summary>
            protected StackPanel panel;
            private string fieldName;

            public ColumnListBoxItem(string fieldName)
            {
                this.fieldName = fieldName;
                Grid grdMainGrid = new Grid();
                // A transparent background, unlike a null one, lets the whole grid area take mouse
                // hits, not just the check box and text.
                grdMainGrid.Background = Brushes.Transparent;
                panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Margin = new Thickness(3, 3, 3, 3);
                grdMainGrid.Children.Add(panel);
                chkBxEnable = new CheckBox();
                chkBxEnable.HorizontalAlignment = HorizontalAlignment.Left;
                chkBxEnable.VerticalAlignment = VerticalAlignment.Center;
                // FindResource throws when the key is in no reachable resource dictionary, so this
                // style must be defined. Unlike the item style below, it is looked up even when no
                // main window exists.
                chkBxEnable.Style = this.FindResource("CheckBoxStyle") as Style;
                panel.Children.Add(chkBxEnable);
                txtBlkLabel = new TextBlock();
                txtBlkLabel.Margin = new Thickness(0, 0, 0, 0);
                txtBlkLabel.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(txtBlkLabel);
                this.Content = grdMainGrid;
                // The item style is only applied once the main window exists.
                if (App.MWPMainWindow != null)
                    this.Style = this.FindResource("ListBoxItemSettings1") as Style;
            }

            public string FieldName
            {
                get { return fieldName; }
            }
            public CheckBox ColumnVisibleCheckBox
            {
                get { return chkBxEnable; }
            }

            /// <summary>
            /// Reads IsChecked.Value, so the check box must not be left in the indeterminate (null)
            /// state.
            /// </summary>
            public bool ColumnVisible
            {
                get { return chkBxEnable.IsChecked.Value; }
                set {chkBxEnable.IsChecked = value;}
            }

            /// <summary>
            /// Write-only; BindToLanguageFile fills it from the grid's column header strings.
            /// </summary>
            public string TextContent
            {
                set { txtBlkLabel.Text = value; }
            }
        }

        /// <summary>
        /// A chooser row that adds a combo box after the label; its check box is wired the same way
        /// by CreateOptionColumnListBoxItem.
        /// </summary>
        public class OptionColumnListBoxItem : ColumnListBoxItem
        {
            private ComboBox cmbBxOptions;

            public OptionColumnListBoxItem(string fieldName)
                : base(fieldName)
            {
                cmbBxOptions = new ComboBox();
                cmbBxOptions.Margin = new Thickness(0, 0, 0, 0);
                panel.Children.Add(cmbBxOptions);
                if (App.MWPMainWindow != null)
                    cmbBxOptions.Style = this.FindResource("ComboBoxStyleCheckMail") as Style;
            }

            public ComboBox OptionsComboBox
            {
                get { return cmbBxOptions; }
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Set to true by SettingsModified and the click handlers; only outside code clears it,
        /// through Changed.
        /// </summary>
        private bool changed;
        /// <summary>
        /// XPath of this page's strings in the language file; the second constant is the column
        /// chooser's section.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings/InboxDisplay";
        private const string ColumnChooserXMLSection = "Language/SettingsTab/DisplaySettings/ColumnChooser";

        /// <summary>
        /// One row per known inbox field, keyed by field name, built once in the constructor and
        /// reused. LoadColumnsFromInbox shows only inbox columns whose FieldName is a key here.
        /// </summary>
        private Dictionary<string, ColumnListBoxItem> gridColumns;

        #endregion Fields

        #region Events

        /// <summary>
        /// Raised for user edits only while enableSettingsChangedEvent is true; see
        /// SettingsModified.
        /// </summary>
        public event EventHandler SettingsChanged;

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        #endregion Events

        #region Constructors

        /// <summary>
        /// InitializeComponent must run first so the XAML elements and resources exist before the
        /// chooser rows look up their styles.
        /// </summary>
        public InboxDisplaySettings()
        {
            this.InitializeComponent();
            this.changed = false;
            this.gridColumns = new Dictionary<string, ColumnListBoxItem>();

            // Init Columns Chooser:
            InitColumnChooser();
        }
        #endregion Constructors

        #region Enums

        /// <summary>
        /// Saved by member name in the StatusOption element and read back with Enum.Parse.
        /// </summary>
        public enum StatusColumnInfo
        {
            Descriptive,
            Basic,
            Icons
        }

        #endregion Enums

        #region Properties

        /// <summary>
        /// Static, so values are process-wide and shared by all instances; these defaults hold
        /// until LoadSettings finds the matching element.
        /// </summary>
        private static bool boldUnread = false;
        private static bool autoMarkRead = false;
        private static bool showDataFilesButton = true;
        private static StatusColumnInfo statusInfo = StatusColumnInfo.Descriptive;
        /// <summary>
        /// Held in milliseconds while the text box shows seconds; the default 1000 is 1 second.
        /// </summary>
        private static int markAsReadDelay = 1000;
        private static bool useTrashCanIcon = true;
        private static bool hideEmptyAccounts = true;
        private static bool selectAccounts = false;


        public static StatusColumnInfo StatusInfo
        {
            get { return InboxDisplaySettings.statusInfo; }
        }

        public static bool ShowDataFilesButton
        {
            get { return InboxDisplaySettings.showDataFilesButton; }
        }

        public static int MarkAsReadDelay
        {
            get { return InboxDisplaySettings.markAsReadDelay; }
        }

        public static bool AutoMarkRead
        {
            get { return InboxDisplaySettings.autoMarkRead; }
            set { InboxDisplaySettings.autoMarkRead = value; }
        }

        public static bool UseTrashCanIcon
        {
            get { return InboxDisplaySettings.useTrashCanIcon; }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each field name can appear only once.
        /// Insertion order does not set the displayed order; LoadColumnsFromInbox orders rows by
        /// the grid's VisiblePosition.
        /// </summary>
        private void InitColumnChooser()
        {
            // Create an entry for all columns:
            gridColumns.Add("SpamFlag", CreateColumnListBoxItem("SpamFlag"));
            gridColumns.Add("Reporting", CreateColumnListBoxItem("Reporting"));
            gridColumns.Add("DeleteFlag", CreateColumnListBoxItem("DeleteFlag"));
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
            gridColumns.Add("BayesianValue", CreateColumnListBoxItem("BayesianValue"));
            gridColumns.Add("TotalValue", CreateColumnListBoxItem("TotalValue"));
            gridColumns.Add("FriendMatch", CreateColumnListBoxItem("FriendMatch"));
            gridColumns.Add("BlacklistMatch", CreateColumnListBoxItem("BlacklistMatch"));
            gridColumns.Add("Domain", CreateColumnListBoxItem("Domain"));
            gridColumns.Add("CategoryName", CreateColumnListBoxItem("CategoryName"));
        }

        /// <summary>
        /// Every element is optional: a missing element or text that does not parse leaves both the
        /// control and the static field as they were. Change notifications are switched off for the
        /// whole load so setting controls from code does not mark the page changed.
        /// </summary>
        public void LoadSettings()
        {
            this.enableSettingsChangedEvent = false;
            XmlDocument displaySettingsXML = DisplaySettingsLayout.DisplaySettingsXML;
            if (displaySettingsXML != null)
            {
                XmlNode settingsNode = displaySettingsXML.SelectSingleNode("DisplaySettings/InboxDisplay");
                if (settingsNode != null)
                {
                    XmlNode childNode = settingsNode.SelectSingleNode("BoldUnread");
                    if (childNode != null)
                    {
                        Boolean result;
                        if (Boolean.TryParse(childNode.InnerText, out result))
                        {
                            this.ChkBxBoldUnread.IsChecked = result;
                            InboxDisplaySettings.boldUnread = result;
                        }

                    }

                    childNode = settingsNode.SelectSingleNode("AutoMarkRead");
                    if (childNode != null)
                    {
                        Boolean result;
                        if (Boolean.TryParse(childNode.InnerText, out result))
                        {
                            this.ChkBxAutoMarkRead.IsChecked = result;
                            InboxDisplaySettings.autoMarkRead = result;
                            // The Delay attribute is only read when AutoMarkRead itself parses. It
                            // holds whole seconds.
                            String delayString = ((XmlElement)childNode).GetAttribute("Delay");
                            if (String.IsNullOrEmpty(delayString))
                            {
                                // A missing or empty Delay shows 1 second in the box; the static
                                // field and MailGridAndPreview are not set on this branch.
                                this.TxtBxMarkAsReadDelay.Text = "1";
                            }
                            else
                            {
                                int result2;
                                if (Int32.TryParse(delayString, out result2))
                                {
                                    this.TxtBxMarkAsReadDelay.Text = delayString;
                                    // Example: Delay="5" gives 5 * 1000 = 5000 ms, which is also
                                    // copied to MailGridAndPreview. A Delay that does not parse
                                    // leaves the box and both values unchanged.
                                    InboxDisplaySettings.markAsReadDelay = result2*1000;
                                    MailGridAndPreview.MarkAsReadDelay = InboxDisplaySettings.markAsReadDelay;
                                }
                            }
                        }
                    }

                    childNode = settingsNode.SelectSingleNode("UseTrashCanIcon");
                    if (childNode != null)
                    {
                        Boolean result;
                        if (Boolean.TryParse(childNode.InnerText, out result))
                        {
                            InboxDisplaySettings.useTrashCanIcon = result;

                            // The combo selection is chosen by comparing against the two named
                            // items, so those item instances must stay in the combo box.
                            if (InboxDisplaySettings.useTrashCanIcon)
                                this.CmbBxDeleteIcon.SelectedItem = this.CmbBxItmTrashCan;
                            else
                                this.CmbBxDeleteIcon.SelectedItem = this.CmbBxItmClassic;
                        }

                    }

                    childNode = settingsNode.SelectSingleNode("StatusOption");
                    if (childNode != null)
                    {
                        // Enum.Parse is case-sensitive and throws for text that names no member:
                        // "Icons" parses, "icons" does not. No control is set here; only the
                        // static value changes.
                        InboxDisplaySettings.StatusColumnInfo newIndex = (InboxDisplaySettings.StatusColumnInfo)Enum.Parse(typeof(InboxDisplaySettings.StatusColumnInfo), childNode.InnerText);
                        InboxDisplaySettings.statusInfo = newIndex;
                    }

                    childNode = settingsNode.SelectSingleNode("HideEmptyAccounts");
                    if (childNode != null)
                    {
                        Boolean result;
                        if (Boolean.TryParse(childNode.InnerText, out result))
                        {
                            this.ChkBxHideEmptyAccounts.IsChecked = result;
                            InboxDisplaySettings.hideEmptyAccounts = result;
                        }

                    }

                    childNode = settingsNode.SelectSingleNode("SelectAccounts");
                    if (childNode != null)
                    {
                        Boolean result;
                        if (Boolean.TryParse(childNode.InnerText, out result))
                        {
                            this.ChkBxSelectAccounts.IsChecked = result;
                            InboxDisplaySettings.selectAccounts = result;
                        }

                    }
                    
                }
            }

            // Runs even when no XML was found, applying the default or loaded icon choice.
            // App.MWPMainWindow is used without a null check.
            App.MWPMainWindow.SetDeleteIcon(useTrashCanIcon);
            // Turned back on only after all controls have been set.
            this.enableSettingsChangedEvent = true;
        }

        /// <summary>
        /// CreateInboxDisplayNode also refreshes the useTrashCanIcon, hideEmptyAccounts and
        /// selectAccounts statics from the controls, so it must run before the SetDeleteIcon call
        /// further down reads useTrashCanIcon.
        /// </summary>
        public void UpdateSettingsXML()
        {
            // The (bool) cast of a nullable IsChecked throws if the check box is indeterminate.
            FriendView.SetDisableHTMLViewMode((bool)ChkBxDisableHTML.IsChecked);

            XmlDocument displaySettingsXML = DisplaySettingsLayout.DisplaySettingsXML;
            if (displaySettingsXML != null)
            {
                XmlNode displayNode = displaySettingsXML.SelectSingleNode("DisplaySettings");
                // An existing document without a DisplaySettings root gets one added before the
                // inbox node is placed.
                if (displayNode == null)
                {
                    displayNode = displaySettingsXML.CreateElement("DisplaySettings");
                    displaySettingsXML.AppendChild(displayNode);
                }
                XmlNode inboxDisplayNode = displayNode.SelectSingleNode("InboxDisplay");

                // Construct a new node, and either add to the document or replace:
                XmlNode inboxDisplayAltNode = CreateInboxDisplayNode(displaySettingsXML);
                if (inboxDisplayNode == null)
                {
                    displayNode.AppendChild(inboxDisplayAltNode);
                }
                else
                {
                    displayNode.ReplaceChild(inboxDisplayAltNode, inboxDisplayNode);
                }
            }
            else
            {
                // Document doesn't exist. So create and save it:
                displaySettingsXML = new XmlDocument();
                XmlNode displayNode = displaySettingsXML.CreateElement("DisplaySettings");
                displaySettingsXML.AppendChild(displayNode);

                displayNode.AppendChild(CreateInboxDisplayNode(displaySettingsXML));

                // Storing the new document back makes it visible to later LoadSettings and
                // UpdateSettingsXML calls.
                DisplaySettingsLayout.DisplaySettingsXML = displaySettingsXML;
            }
            
            // Process values on this page if they are ready to be used
            
            // Bold Unread
            //
            boldUnread = (bool)this.ChkBxBoldUnread.IsChecked;

            autoMarkRead = (bool)this.ChkBxAutoMarkRead.IsChecked;


            // Tag holds the sidebar state captured in UserControl_Loaded. The main window property
            // is only set when the check box now differs from that state, and not at all if Loaded
            // never stored a value.
            if (ChkBxShowSidebar.Tag != null)
            {
                if (!ChkBxShowSidebar.Tag.Equals(ChkBxShowSidebar.IsChecked.Value))
                    App.MWPMainWindow.InboxClassificationInfoVisible = (bool)ChkBxShowSidebar.IsChecked;
            }

            // Hide/Show empty account in Friends and Blacklist
            App.MWPMainWindow.UpdateInboxLPAccountsVisibility(!((bool)this.ChkBxHideEmptyAccounts.IsChecked));

            // Delete icon
            App.MWPMainWindow.SetDeleteIcon(useTrashCanIcon);

            App.MWPMainWindow.UpdateLeftPanelAccounts();
            App.MWPMainWindow.UpdateInboxLPFiltersVisibility(!((bool)this.ChkBxHideEmptyAccounts.IsChecked));

            // This flag is set on every save, whether or not any account option changed.
            App.MWPMainWindow.CheckInboxAccountsSelection = true;
        }

        /// <summary>
        /// Builds a new InboxDisplay element with six children in a fixed order. Booleans are
        /// written by Boolean.ToString as "True" or "False", which Boolean.TryParse in LoadSettings
        /// reads back without regard to case.
        /// </summary>
        private XmlNode CreateInboxDisplayNode(XmlDocument doc)
        {
            XmlElement inboxDisplayNode = doc.CreateElement("InboxDisplay");

            
            // Bold Unread
            XmlElement newChildNode = doc.CreateElement("BoldUnread");
            newChildNode.InnerText = this.ChkBxBoldUnread.IsChecked.Value.ToString();
            inboxDisplayNode.AppendChild(newChildNode);
            
            // Auto Mark Read
            newChildNode = doc.CreateElement("AutoMarkRead");
            newChildNode.InnerText = this.ChkBxAutoMarkRead.IsChecked.Value.ToString();
            // Integer division back to seconds: 2500 ms is written as "2". An empty delay box
            // leaves the value at 0, which is written as "0" and later loads as 0 ms.
            newChildNode.SetAttribute("Delay", (InboxDisplaySettings.markAsReadDelay/1000).ToString());
            inboxDisplayNode.AppendChild(newChildNode);

            //Delete Icon
            InboxDisplaySettings.useTrashCanIcon = this.CmbBxDeleteIcon.SelectedItem == this.CmbBxItmTrashCan;
            newChildNode = doc.CreateElement("UseTrashCanIcon");
            newChildNode.InnerText = InboxDisplaySettings.useTrashCanIcon.ToString();
            inboxDisplayNode.AppendChild(newChildNode);

            // Status column option
            newChildNode = doc.CreateElement("StatusOption");
            // Writes whatever statusInfo holds, which is "Descriptive" unless LoadSettings read
            // another name.
            newChildNode.InnerText = InboxDisplaySettings.statusInfo.ToString();
            inboxDisplayNode.AppendChild(newChildNode);

            // Hide empty account in filter and friends/blacklist
            InboxDisplaySettings.hideEmptyAccounts = (bool)this.ChkBxHideEmptyAccounts.IsChecked;
            newChildNode = doc.CreateElement("HideEmptyAccounts");
            newChildNode.InnerText = InboxDisplaySettings.hideEmptyAccounts.ToString();
            inboxDisplayNode.AppendChild(newChildNode);

            // Show Select buttons and Checkboxes
            InboxDisplaySettings.selectAccounts = (bool)this.ChkBxSelectAccounts.IsChecked;
            newChildNode = doc.CreateElement("SelectAccounts");
            newChildNode.InnerText = InboxDisplaySettings.selectAccounts.ToString();
            inboxDisplayNode.AppendChild(newChildNode);

            return inboxDisplayNode;
        }

        /// <summary>
        /// Static and shared; UserControl_Loaded copies this value into the check box.
        /// </summary>
        public static bool BoldUnread
        {
            get { return InboxDisplaySettings.boldUnread; }
            set { InboxDisplaySettings.boldUnread = value; }
        }

        public static bool HideEmptyAccounts
        {
            get { return InboxDisplaySettings.hideEmptyAccounts; }
            set { InboxDisplaySettings.hideEmptyAccounts = value; }
        }

        public static bool SelectAccounts
        {
            get { return InboxDisplaySettings.selectAccounts; }
            set { InboxDisplaySettings.selectAccounts = value; }
        }

        /// <summary>
        /// Must run after the constructor: every gridColumns lookup below uses the indexer, which
        /// throws KeyNotFoundException for a key InitColumnChooser did not add.
        /// </summary>
        public void BindToLanguageFile()
        {
            String value = "";

            value = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            // The raw string is shown first, then upper-cased when not empty; an empty string
            // leaves the title blank.
            this.txtblkTitle.Text = value;
            if (!String.IsNullOrEmpty(value))
            {
                this.txtblkTitle.Text = value.ToUpper();
            }
            this.ChkBxShowSidebar.Content = App.FindLanguageString(LanguageXMLSection, "ShowSidebar", "@Text");
            this.ChkBxBoldUnread.Content = App.FindLanguageString(LanguageXMLSection, "BoldUnread", "@Text");


            this.ChkBxDisableHTML.Content = App.FindLanguageString(LanguageXMLSection, "DisableHTML", "@Text");

            this.TxtBlkMarkAsReadDelayPrefix.Text = App.FindLanguageString(LanguageXMLSection, "AutoMarkRead/ReadDelay", "@Prefix");
            this.TxtBlkMarkAsReadDelaySuffix.Text = App.FindLanguageString(LanguageXMLSection, "AutoMarkRead/ReadDelay", "@Suffix");

            //Delete Icons
            if (App.MWPMainWindow != null)
                this.TxtBlcDeleteColumn.Text = App.FindLanguageString(LanguageXMLSection, "DeleteIcon", "@Header").ToUpper();
            this.TxtBlkTrashCan.Text = App.FindLanguageString(LanguageXMLSection, "DeleteIcon/TrashCan", "@Text");
            this.TxtBlkClassic.Text = App.FindLanguageString(LanguageXMLSection, "DeleteIcon/Classic", "@Text");

            this.TxtBlcHideEmptyAccounts.Text = App.FindLanguageString(LanguageXMLSection, "HideEmptyAccounts", "@Text");
            this.TxtBlcSelectAccounts.Text = App.FindLanguageString(LanguageXMLSection, "SelectAccounts", "@Text");
            if (App.MWPMainWindow != null)
                this.TxtBlcColumnManager.Text = App.FindLanguageString(ColumnChooserXMLSection, "@Text");
            this.TxtBlkOrderLabel.Text = App.FindLanguageString(ColumnChooserXMLSection, "Order", "@Text");

            
            // Bind Columns chooser:
            String columnsSection = "Language/MailGrid/ColumnHeaders";
            gridColumns["SpamFlag"].TextContent = App.FindLanguageString(columnsSection, "SpamFlag"); 
            gridColumns["Reporting"].TextContent = App.FindLanguageString(columnsSection, "Reporting"); 
            gridColumns["DeleteFlag"].TextContent = App.FindLanguageString(columnsSection, "DeleteFlag"); 
            gridColumns["Status"].TextContent = App.FindLanguageString(columnsSection, "Status");
            gridColumns["Attachment"].TextContent = App.FindLanguageString(columnsSection, "Attachment");
            gridColumns["Size"].TextContent = App.FindLanguageString(columnsSection, "Size");
            gridColumns["From"].TextContent = App.FindLanguageString(columnsSection, "From");
            gridColumns["Sender"].TextContent = App.FindLanguageString(columnsSection, "Sender");
            gridColumns["To"].TextContent = App.FindLanguageString(columnsSection, "To");
            gridColumns["Subject"].TextContent = App.FindLanguageString(columnsSection, "Subject");
            gridColumns["Sent"].TextContent = App.FindLanguageString(columnsSection, "Sent");
            gridColumns["Account"].TextContent = App.FindLanguageString(columnsSection, "Account");
            gridColumns["MarkAsRead"].TextContent = App.FindLanguageString(columnsSection, "MarkAsRead");
            gridColumns["Received"].TextContent = App.FindLanguageString(columnsSection, "Received");
            gridColumns["BayesianValue"].TextContent = App.FindLanguageString(columnsSection, "BayesianValue");
            gridColumns["TotalValue"].TextContent = App.FindLanguageString(columnsSection, "TotalValue");
            gridColumns["FriendMatch"].TextContent = App.FindLanguageString(columnsSection, "FriendMatch");
            gridColumns["BlacklistMatch"].TextContent = App.FindLanguageString(columnsSection, "BlacklistMatch");
            gridColumns["Domain"].TextContent = App.FindLanguageString(columnsSection, "Domain");
            gridColumns["CategoryName"].TextContent = App.FindLanguageString(columnsSection, "CategoryName");
        }
        #endregion Methods

        #region accessors

        /// <summary>
        /// Lets the settings window read and clear the unsaved-changes flag.
        /// </summary>
        public bool Changed
        {
            get { return this.changed; }
            set { this.changed = value; }
        }

        #endregion Accessors

        #region helper function

        /// <summary>
        /// Does nothing when nobody subscribes. setAsDefault is false for mouse-enter help and true
        /// for keyboard-focus help on the move buttons.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType,
                                               string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null) UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        #endregion

        #region Events

        /// <summary>
        /// Default and Reset are passed through unchanged; how each differs is decided by the
        /// subscriber.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }
        #endregion
        //
        // Bold Unread
        //
        public Boolean MinimiseToTaskbar
        {
            // Reads and writes the bold-unread check box; the cast throws if it is indeterminate.
            get { return (bool)ChkBxBoldUnread.IsChecked; }
            set { ChkBxBoldUnread.IsChecked = value; }
        }

        /// <summary>
        /// The changed flag is only set when SettingsChanged has a subscriber. The move buttons
        /// call this with a null sender and null args, which are forwarded as they are.
        /// </summary>
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            if (this.enableSettingsChangedEvent)
                if (this.SettingsChanged != null)
                {
                    this.changed = true;
                    this.SettingsChanged(sender, EventArgs.Empty);
                }
            
        }

           #region Column Grid Chooser

        
        /// <summary>
        /// Writes the chooser state to the grid: rows are given 1-based VisiblePosition values in
        /// list order, and each row's check box sets Visible. Example: rows Subject, From, Size
        /// become positions 1, 2 and 3. Every item in the list box must be a ColumnListBoxItem for
        /// the foreach cast.
        /// </summary>
        public void UpdateInboxColumns()
        {
            MWPMainWindow mainWindow = App.MWPMainWindow;
            if (mainWindow != null)
            {
                // Get all column boxes:
                ItemCollection chooserItems = LstBxColumns.Items;
                ColumnCollection inboxColumns = mainWindow.InboxColumns;
                
                // Incremented once per row, so the positions are consecutive with no gaps.
                int visiblePosition = 1;
                foreach (ColumnListBoxItem item in chooserItems)
                {
                    ColumnBase selectedColumn = inboxColumns[item.FieldName];
                    selectedColumn.Visible = item.ColumnVisible;
                    selectedColumn.VisiblePosition = visiblePosition++;
                }
                
            }
        }

        /// <summary>
        /// Rebuilds the chooser from the grid, in the grid's current column order.
        /// </summary>
        private void LoadColumnsFromInbox()
        {
            MWPMainWindow mw = App.MWPMainWindow;
            if (mw != null)
            {
                // Create a sorted Dictionary so we can process the columns in order:
                SortedDictionary<int, ColumnBase> orderedColumns = new SortedDictionary<int, ColumnBase>();
                ItemCollection chooserItems = LstBxColumns.Items;

                // Clear all items:
                chooserItems.Clear();
                
                // Collate visible position if available:
                foreach (ColumnBase column in mw.InboxColumns)
                {
                    if (gridColumns.ContainsKey(column.FieldName))
                        orderedColumns.Add(column.VisiblePosition, column);
                }

                foreach (ColumnBase c in orderedColumns.Values)
                {
                    ColumnListBoxItem listBoxItem = gridColumns[c.FieldName];
                    // Setting IsChecked from code does not raise Click, so loading state this way
                    // does not mark the page changed.
                    listBoxItem.ColumnVisible = c.Visible;
                    chooserItems.Add(listBoxItem);
                }
            }
        }

        /// <summary>
        /// Set to false while LoadSettings and UserControl_Loaded set controls from code, so those
        /// changes raise no SettingsChanged.
        /// </summary>
        private bool enableSettingsChangedEvent = true;

        /// <summary>
        /// Copies current state into the controls each time the page loads, with notifications
        /// suppressed.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.enableSettingsChangedEvent = false;
            
            MWPMainWindow mw = App.MWPMainWindow;
            if (mw != null)
            {
                // The assignment stores the same boolean in both IsChecked and Tag; Tag is the
                // baseline UpdateSettingsXML compares against.
                ChkBxShowSidebar.Tag = ChkBxShowSidebar.IsChecked = mw.InboxClassificationInfoVisible;
                ChkBxDisableHTML.IsChecked = FriendView.GetDisableHTMLViewMode();
            }

            // Assigned only when different, so an unchanged box is not touched.
            if (InboxDisplaySettings.boldUnread != (bool)this.ChkBxBoldUnread.IsChecked)
                this.ChkBxBoldUnread.IsChecked = InboxDisplaySettings.boldUnread;

            if (InboxDisplaySettings.autoMarkRead != (bool)this.ChkBxAutoMarkRead.IsChecked)
                this.ChkBxAutoMarkRead.IsChecked = InboxDisplaySettings.autoMarkRead;

            this.enableSettingsChangedEvent = true;

            //Update shortcuts button state if inbox is already loaded:
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // Runs only when both the main window and the settings object exist.
                App.MWPSettings.MWPDisplaySettings.UpdateShortcutsButtonState();
            }
        }

        private void ChkBxBoldUnread_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "BoldUnread", "Help"), false);
        }

        /// <summary>
        /// Converts the seconds in the box to milliseconds. Example: "3" gives 3000. An empty box
        /// sets 0 and returns without flagging a change. Text that Int32.TryParse rejects, such as
        /// a value beyond the int range, leaves the old value. Values above 2147483 seconds
        /// overflow the multiplication, which wraps around in an unchecked context.
        /// </summary>
        private void TxtBxMarkAsReadDelay_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(this.TxtBxMarkAsReadDelay.Text))
            {
                InboxDisplaySettings.markAsReadDelay = 0;
                return;
            }

            int result;
            if (Int32.TryParse(this.TxtBxMarkAsReadDelay.Text, out result))
            {
                InboxDisplaySettings.markAsReadDelay = result*1000;
                SettingsModified(sender, e);
            }

        }

        /// <summary>
        /// Only the first character of each text input is checked; any text that still reaches the
        /// box is re-checked by TryParse in the TextChanged handler. char.IsDigit(string, 0) throws
        /// if e.Text is empty.
        /// </summary>
        private void TxtBxMarkAsReadDelay_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string inText = e.Text;

            if (!char.IsDigit(inText, 0))
            {
                e.Handled = true;
            }
        }

        private void TxtBxMarkAsReadDelay_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Shows the box at half opacity while disabled.
            this.TxtBxMarkAsReadDelay.Opacity = this.TxtBxMarkAsReadDelay.IsEnabled ? 1 : 0.5;
        }

        private void ChkBxAutoMarkRead_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AutoMarkRead", "Help"), false);
        }
        
        #endregion
        #region Column Grid Chooser Event Handling
        /// <summary>
        /// NewValue is a boxed bool, hence Equals(true). The chooser is reloaded each time the page
        /// becomes visible so it follows changes made in the grid itself.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue.Equals(true))
            {
                // Update load the column box when the tab is loaded, in case the inbox has changed:
                LoadColumnsFromInbox();
            }
        }

        /// <summary>
        /// Removing the item from the list changes the selection, so the moved item is selected
        /// again and scrolled into view. Index 0 cannot move up, and -1 (nothing selected) fails
        /// the same test.
        /// </summary>
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            int selected = this.LstBxColumns.SelectedIndex;
            ItemCollection chooserItems = LstBxColumns.Items;

            if (selected > 0)
            {
                var item = chooserItems[selected];
                chooserItems.RemoveAt(selected);
                chooserItems.Insert(selected - 1, item);

                LstBxColumns.SelectedItem = item;
                LstBxColumns.ScrollIntoView(item);

                SettingsModified(null,null);
            }
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            int selected = this.LstBxColumns.SelectedIndex;
            ItemCollection chooserItems = LstBxColumns.Items;

            // -1 means nothing is selected; the last row cannot move further down.
            if (selected > -1 && selected < chooserItems.Count - 1)
            {
                var item = chooserItems[selected];
                chooserItems.RemoveAt(selected);
                chooserItems.Insert(selected + 1, item);

                LstBxColumns.SelectedItem = item;
                LstBxColumns.ScrollIntoView(item);

                SettingsModified(null, null);
            }
        }


        private void BtnMoveUp_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(ColumnChooserXMLSection, "Order/MoveUp", "Help"), false);
        }

        /// <summary>
        /// Keyboard focus sends the same help text as mouse-over, but with setAsDefault true.
        /// </summary>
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

        private void ChkBxShowSidebar_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ShowSidebar", "Help"), false);
        }

        /// <summary>
        /// Wires the check box's Click, which user clicks raise, to SettingsModified so ticking a
        /// column marks the page changed.
        /// </summary>
        private ColumnListBoxItem CreateColumnListBoxItem(String fieldName)
        {
            ColumnListBoxItem item;
            item = new ColumnListBoxItem(fieldName);
            item.ColumnVisibleCheckBox.Click += new System.Windows.RoutedEventHandler(SettingsModified);
            return item;
        }

        private OptionColumnListBoxItem CreateOptionColumnListBoxItem(String fieldName)
        {
            OptionColumnListBoxItem item;
            item = new OptionColumnListBoxItem(fieldName);
            item.ColumnVisibleCheckBox.Click += new System.Windows.RoutedEventHandler(SettingsModified);
            return item;
        }

        /// <summary>
        /// SelectionChanged is a routed event; marking it handled stops it from bubbling to parent
        /// selectors.
        /// </summary>
        private void CmbBxDeleteIcon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsModified(sender,e);
            e.Handled = true;
        }

        private void StatusOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsModified(sender, e);
            e.Handled = true;
        }

        //
        // Disable advanced HTML display option
        //
        private void ChkBxDisableHTML_Click(object sender, RoutedEventArgs e)
        {
            // The same gate as SettingsModified: it has an effect only when notifications are on
            // and someone subscribes.
            if (this.enableSettingsChangedEvent)
                if (this.SettingsChanged != null)
                {
                    this.changed = true;
                    this.SettingsChanged(sender, EventArgs.Empty);
                }
        }

        private void TxtBlkDisableHTML_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DisableHTML", "Help"), false);
        }

        private void ChkBxHideEmptyAccounts_Click(object sender, RoutedEventArgs e)
        {
            if (this.enableSettingsChangedEvent)
                if (this.SettingsChanged != null)
                {
                    this.changed = true;
                    this.SettingsChanged(sender, EventArgs.Empty);
                }
        }

        /// <summary>
        /// Scratch list refilled by each UpdateSearchSuggestions call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        /// <summary>
        /// Depth-first, parent before children. Any exception ends the walk silently and keeps the
        /// visuals found so far.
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

                    // Enumerate children of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Public and replaced wholesale by UpdateSearchSuggestions; empty strings are never added.
        /// </summary>
        public List<String> SearchSuggestions = new List<String>();

        /// <summary>
        /// Walks the whole visual tree under LayoutRoot and collects the visible text of labels,
        /// buttons, check boxes, text blocks and boxes, group box headers, and combo box and list
        /// box items. Any exception stops the scan, keeping the suggestions gathered so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(this.LayoutRoot);

            String sTmp = "";
            try
            {
                foreach(Visual obj in visualList)
                {
                    if (obj is Label)
                        sTmp = (obj as Label).Content.ToString();

                    if (obj is CheckBox)
                        sTmp = (obj as CheckBox).Content.ToString();

                    if (obj is GroupBox)
                        sTmp = (obj as GroupBox).Header.ToString();

                    if (obj is TextBlock)
                        sTmp = (obj as TextBlock).Text.ToString();

                    if (obj is RadioButton)
                        sTmp = (obj as RadioButton).Content.ToString();

                    if (obj is Button)
                        sTmp = (obj as Button).Content.ToString();

                    if (obj is TextBox)
                        sTmp = (obj as TextBox).Text.ToString();

                    // Each ComboBoxItem's content or plain string item is added on its own. sTmp
                    // is then cleared so the check at the end of the loop does not add the last
                    // item again.
                    if (obj is ComboBox)
                    {
                        if ((obj as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (obj as ComboBox).Items.Count; i++)
                            {
                                if ((obj as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)(obj as ComboBox).Items[i];
                                    if (item != null)
                                        sTmp = item.Content.ToString();
                                }
                                else if ((obj as ComboBox).Items[i] is string)
                                {
                                    sTmp = (obj as ComboBox).Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(sTmp))
                                {
                                    SearchSuggestions.Add(sTmp);
                                }
                            }
                        }
                        sTmp = "";
                    }


                    // Handled like combo boxes: each ListBoxItem's content or string item is
                    // added, then sTmp is cleared.
                    if (obj is ListBox && (obj as ListBox).Items.Count > 0)
                    {
                        for (int i = 0; i < (obj as ListBox).Items.Count; i++)
                        {
                            if ((obj as ListBox).Items[i] is ListBoxItem)
                            {
                                ListBoxItem item = (ListBoxItem)(obj as ListBox).Items[i];
                                if (item != null)
                                    sTmp = item.Content.ToString();
                            }
                            else if ((obj as ListBox).Items[i] is string)
                            {
                                 sTmp = (obj as ListBox).Items[i].ToString();
                            }
                            if (!string.IsNullOrEmpty(sTmp))
                            {
                                SearchSuggestions.Add(sTmp);
                            }
                        }
                        sTmp = "";
                    }



                    if (!string.IsNullOrEmpty(sTmp))
                    {
                        SearchSuggestions.Add(sTmp);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// LayoutTransform, unlike RenderTransform, scales during layout, so surrounding space
        /// grows too. Each call replaces the previous transform: 1.25 enlarges the page to 125% in
        /// both directions.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale; scaleTransform.ScaleY = scale;
            TransformGroup TG = new TransformGroup();
            TG.Children.Add(scaleTransform);
            LayoutRoot.LayoutTransform = TG;
        }

        /// <summary>
        /// The same gate as SettingsModified; the value itself is read from the check box on save.
        /// </summary>
        private void ChkBxSelectAccount_Click(object sender, RoutedEventArgs e)
        {
            if (this.enableSettingsChangedEvent)
                if (this.SettingsChanged != null)
                {
                    this.changed = true;
                    this.SettingsChanged(sender, EventArgs.Empty);
                }
        }

        private void ChkBxHideEmptyAccounts_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "HideEmptyAccounts", "Help"), false);
        }

        private void ChkBxSelectAccounts_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "SelectAccounts", "Help"), false);
        }

    }

}
