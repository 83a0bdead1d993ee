/*
 * Provides the settings panel where the user picks, orders and enables RBL servers and sets the
 * RBL options for cache days, hiding emails and auto-deleting. A static list of RBLListBoxItem
 * entries is shared by every instance and bound to LstBxServers. LoadSettings fills that list and
 * the option controls from RBLSettings.xml, and SaveRBLServers writes them back, pushes an
 * RBLknobs document through App.MailAPI and resizes MaxRBLthreads. Two flags track pending work:
 * isUnsaved for option edits shown in the save bar, and serversChanged for list edits, which are
 * persisted on the next save, add, remove or unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using MWP_API;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using HtmlAgilityPack;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for OriginOfSpam.xaml
    /// </summary>
    public partial class OriginOfSpam : UserControl
    {
        /// <summary>
        /// Per-user file holding the chosen servers and options. LoadSettings reads it, and
        /// SaveRBLServersXML rewrites it whole; LoadSettings also writes a fresh one when none
        /// could be read.
        /// </summary>
        public static readonly string RBLSettingsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "RBLSettings.xml";
        /// <summary>
        /// Raised with help text when the mouse enters a described control or focus reaches it.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged; //send an event when a save is performed

        /// <summary>
        /// Shared catalogue of known servers and rejected IP masks; it fills the server-name combo
        /// box and the RejectedIPs knob.
        /// </summary>
        public static readonly string ServerListFile = App.MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "DNSBLServerList.xml";
        /// <summary>
        /// Static, so the catalogue is read from disk once per process and reused by every
        /// instance; while it stays null, LoadSettings and LoadFromServerList try to load it again
        /// on each call.
        /// </summary>
        private static XmlDocument serverListDocument = null;

        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/RBL";
        /// <summary>
        /// Static text shown in the save bar for unsaved option edits; only BindToLanguageFile
        /// fills it, so before that call the reminder is null.
        /// </summary>
        private static string unsavedReminder = null;

        // number of RBLs enabled for checking. This changes when the user checks or unchecks a server and then saves the settings
        private static int numRBLsChecked = 0;
        /// <summary>
        /// Multiplier for the MaxRBLthreads setting: SaveRBLServers writes max(checked servers, 1)
        /// times this value.
        /// </summary>
        public const int MaxRBLThreadFactor = 5;

        //Options
        private static bool hideEmails = false;
        /// <summary>
        /// The option statics mirror the last loaded or last written settings: LoadSettings sets
        /// them from the file, and CreateRBLSettingsXML copies the current control states into
        /// them; other code reads them through the public static properties below.
        /// </summary>
        private static MailGridAndPreview.HideEmailOptions hideEmailOption = MailGridAndPreview.HideEmailOptions.MarkedForDelete;
        private static bool autoDelete = false;
        /// <summary>
        /// Cache days restored by the reset button.
        /// </summary>
        public const int DefaultCacheDays = 3;
        
        /// <summary>
        /// Set by option edits through SettingsChangedEvent and cleared by Save and LoadSettings;
        /// server-list edits do not set it.
        /// </summary>
        private bool isUnsaved = false;
        /// <summary>
        /// Set by server-list edits (add, remove, move, check toggle) and forced by the save
        /// button; SaveRBLServers does nothing unless it is true, and it clears the flag after
        /// writing.
        /// </summary>
        private bool serversChanged;
        /// <summary>
        /// Held false while LoadSettings fills the controls, so value changes made by code are not
        /// taken as user edits.
        /// </summary>
        private bool enableChangedEvents = true;
        /// <summary>
        /// True until the first LoadSettings completes; while it is true, SendRBLListToServer skips
        /// purging the cache.
        /// </summary>
        private bool initialLoad = true;

        public bool IsUnsaved { get { return isUnsaved; } }
        public static int NumRBLsChecked { get { return numRBLsChecked; } }
        public static bool HideEmails { get { return hideEmails; } }
        public static bool AutoDelete { get { return autoDelete; } }
        public static MailGridAndPreview.HideEmailOptions HideEmailOptions { get { return hideEmailOption; } }

        //list box item with an enable check box and editable server fields
        private class RBLListBoxItem : ListBoxItem
        {
            #region Events
            /// <summary>
            /// Raised only when the user clicks the check box; setting IsChecked from code raises
            /// no Click, so it does not reach this event.
            /// </summary>
            public event RoutedEventHandler CheckChanged;

            #endregion

            #region Fields
            /// <summary>
            /// The constructor checks this box by default, so an item whose file entry has no
            /// Enable attribute stays enabled.
            /// </summary>
            CheckBox chkEnabled = new CheckBox();
            /// <summary>
            /// Inline editor holding the server name and address together with the save and delete
            /// buttons; the accessors below forward to it.
            /// </summary>
            RBLLstBxItmInlineManage editFields = new RBLLstBxItmInlineManage();
            private Brush editsForeground;
            #endregion

            #region Construction
            //constructor
            public RBLListBoxItem()
            {
                // Two-column layout: an Auto column sized to the check box and a Star column that
                // gives the editor the remaining width.
                Grid myGrid = new Grid();

                ColumnDefinition myColumn = new ColumnDefinition();
                myColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Auto));
                myGrid.ColumnDefinitions.Add(myColumn);

                myColumn = new ColumnDefinition();
                myColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
                myGrid.ColumnDefinitions.Add(myColumn);

                //check box
                chkEnabled.VerticalAlignment = VerticalAlignment.Center;
                chkEnabled.Margin = new Thickness(0);
                chkEnabled.Click += new RoutedEventHandler(chkEnabled_Click);
                chkEnabled.IsChecked = true;
                // FindResource throws if the key cannot be resolved, so the CheckBoxStyle resource
                // must be reachable whenever items are created.
                chkEnabled.Style = FindResource("CheckBoxStyle") as Style;
                Grid.SetColumn(chkEnabled, 0);

                //editable fields
                editFields.SetButtonsVisible(false); //make sure they're invisible at default
                Grid.SetColumn(editFields, 1);

                myGrid.Children.Add(chkEnabled);
                myGrid.Children.Add(editFields);

                Content = myGrid;
                // Stretch lets the Star column widen with the list box instead of shrinking to its
                // content.
                HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // The settings item style is applied only once the main window exists; otherwise
                // the default ListBoxItem style stays.
                if (App.MWPMainWindow != null)
                {
                    Style = FindResource("ListBoxItemSettings1") as Style;
                }
            }

            /// <summary>
            /// Forwards the click with the check box as sender, so CheckChanged handlers receive
            /// the CheckBox, not this item.
            /// </summary>
            private void chkEnabled_Click(object sender, RoutedEventArgs e)
            {
                if (this.CheckChanged != null)
                {
                    CheckChanged(sender, e);
                }
            }
            #endregion

            #region Accessor Functions
            public string ServerName
            {
                get { return editFields.ServerName; }
                set { editFields.ServerName = value; }
            }

            public string ServerNameOld
            {
                get { return editFields.OldName; }
            }

            public string ServerAddress
            {
                get { return editFields.ServerAddress; }
                set { editFields.ServerAddress = value; }
            }

            public string ServerAddressOld
            {
                get { return editFields.OldAddress; }
            }

            /// <summary>
            /// Handlers attach to the inner editor's buttons; CreateRBLListBoxItem wires delete to
            /// BtnRemove_Click, which acts on the list box's current selection.
            /// </summary>
            public void AttachSaveEvent(RoutedEventHandler handler)
            {
                editFields.SaveClick += handler;
            }

            public void AttachDeleteEvent(RoutedEventHandler handler)
            {
                editFields.DeleteClick += handler;
            }

            /// <summary>
            /// Write-only; selection changes also toggle the buttons through OnSelected and
            /// OnUnselected.
            /// </summary>
            public bool EditButtonsVisible
            {
                set { editFields.SetButtonsVisible(value); }
            }
            #endregion

            #region Overridden Functions

            /// <summary>
            /// Leaving an item discards any uncommitted edit in its editor and hides its buttons,
            /// so pending inline edits do not survive a selection change.
            /// </summary>
            protected override void OnUnselected(RoutedEventArgs e)
            {
                if (editFields.Changed)
                {
                    editFields.CancelChanges();
                }
                editFields.SetButtonsVisible(false);
                base.OnUnselected(e);
            }

            protected override void OnSelected(RoutedEventArgs e)
            {
                editFields.SetButtonsVisible(true);
                base.OnSelected(e);
            }
            #endregion

            /// <summary>
            /// Reads the nullable IsChecked through Value, which throws if it is ever null; it
            /// starts as true and is only set from bool values in this code.
            /// </summary>
            public bool IsChecked
            {
                get { return chkEnabled.IsChecked.Value; }
                set { chkEnabled.IsChecked = value; }
            }

            /// <summary>
            /// Setting it recolours both editor text boxes; LstBoxItm_Unselected uses it to restore
            /// the normal text brush.
            /// </summary>
            public Brush EditsForeground
            {
                get
                {
                    return editsForeground;
                }

                set
                {
                    this.editsForeground = value;
                    editFields.TxtBxAddress.Foreground = editsForeground;
                    editFields.TxtBxName.Foreground = editsForeground;
                }
            }
        }
        /// <summary>
        /// Entry for the server-name combo box: ToString returns Name, so the combo box shows the
        /// name, and Address fills the address box when the entry is picked.
        /// </summary>
        class RBLServerItem
        {
            public string Name { get; set; }
            public string Address { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Static list shared by all instances and bound as ItemsSource; its order is the server
        /// priority sent to the mail API. A plain List raises no change notifications, so each edit
        /// is followed by LstBxServers.Items.Refresh().
        /// </summary>
        static List<RBLListBoxItem> listBoxItems = new List<RBLListBoxItem>();

        public OriginOfSpam()
        {
            InitializeComponent();
            // Items must be empty before ItemsSource is set, or WPF throws
            // InvalidOperationException.
            LstBxServers.Items.Clear();
            LstBxServers.ItemsSource = listBoxItems;
        }

        /// <summary>
        /// Looks up a display name by address over the shared list, ignoring letter case. The loop
        /// does not stop at a match, so with duplicate addresses the last one wins; with no match
        /// or an empty list it returns null. Only entries present after LoadSettings has run can be
        /// found.
        /// </summary>
        public static string FindNameFromAddress(string address)
        {
            string toReturn = null;
            foreach (RBLListBoxItem lbi in listBoxItems)
            {
                if (string.Equals(lbi.ServerAddress, address, StringComparison.OrdinalIgnoreCase))
                {
                    toReturn = lbi.ServerName;
                }
            }
            return toReturn;
        }


        //used to set the descriptive strings when loaded or a new language is selected
        public void BindToLanguageFile()
        {
            //---------SERVER LISTS TAB------------
            string toCapitalise = "";
            // Fills every caption from the language file; runs on load and on a language change.
            // The title reuses the server-tab caption in upper case, and ToUpper is skipped for a
            // null or empty string.
            toCapitalise = App.FindLanguageString(LanguageXMLSection, "ServerListTab", "@Text");
            if (!string.IsNullOrEmpty(toCapitalise))
            {
                toCapitalise = toCapitalise.ToUpper();
            }
            txtblkTitle.Text = toCapitalise;
            TxtBlcRBLServers.Text = App.FindLanguageString(LanguageXMLSection, "ServerListTab", "@Text");
            TxtBlcOptions.Text = App.FindLanguageString(LanguageXMLSection, "OptionsTab", "@Text");
            
            BtnAdd.Content = App.FindLanguageString(LanguageXMLSection, "ServerListTab/AddButton", "@Text");
            LblServerAddress.Content = App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerAddress", "@Text");
            LblServerName.Content = App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerName", "@Text");
            TxtBlkPriority.Text = App.FindLanguageString(LanguageXMLSection, "ServerListTab/Priority", "@Text");

            //--------OPTIONS TAB-----------
            string tabName =  "Language/SettingsTab/SpamTools/RBL/OptionsTab";
            TxtBlkHideEmails.Text = App.FindLanguageString(tabName, "HideEmails", "@Text");
            CmbBxItmHideDefault.Content = App.FindLanguageString(tabName, "HideEmails/Options/Default", "@Text");
            CmbBxItmHideAll.Content = App.FindLanguageString(tabName, "HideEmails/Options/All", "@Text");
            TxtBlkAutoDelete.Text = App.FindLanguageString(tabName, "AutoDelete", "@Text");

            // From here tabName points at the Cache group, so the lookups below read its children.
            tabName += "/Cache";
            GrpBxCachRBL.Header = App.FindLanguageString(tabName, "@Header").ToUpper();
            toCapitalise = App.FindLanguageString(tabName, "@Header").ToUpper();
            if (!string.IsNullOrEmpty(toCapitalise))
            {
                toCapitalise = toCapitalise.ToUpper();
            }
            // The recognised-spam title shows the cache group header in upper case.
            txtblkRecognizedSpam.Text = toCapitalise;
            LblCacheRBL.Content = App.FindLanguageString(tabName, "@Text");
            LblMin.Content = App.FindLanguageString(tabName, "Min", "@Text");
            LblMax.Content = App.FindLanguageString(tabName, "Max", "@Text");
            BtnReset.Content = App.FindLanguageString(tabName, "Reset", "@Text");

            // The reset button label is set again here in upper case, replacing the assignment
            // above.
            toCapitalise = App.FindLanguageString(tabName, "Reset", "@Text");
            if (!string.IsNullOrEmpty(toCapitalise))
            {
                toCapitalise = toCapitalise.ToUpper();
            }
            BtnReset.Content = toCapitalise;
               
            // Cached in the static field that DisplayUnsavedReminder reads.
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");

            //----------COMMON BOTTOM OPTIONS-----------
            SaveSettingsRBL.BindToLanguageFile();
        }

        /// <summary>
        /// Marks an option edit as unsaved: it enables Save, shows the reminder, raises
        /// SaveStateChanged(false) and sets isUnsaved. The SaveSettingsRBL null check covers calls
        /// made before that field is assigned during InitializeComponent, and enableChangedEvents
        /// mutes the calls that LoadSettings causes.
        /// </summary>
        private void SettingsChangedEvent(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents && SaveSettingsRBL != null)
            {
                SaveSettingsRBL.SaveEnabled = true;
                DisplayUnsavedReminder();
                if (this.SaveStateChanged != null)
                SaveStateChanged(this, false); 
                isUnsaved = true;
            }
        }

        void DisplayUnsavedReminder()
        {
            SaveSettingsRBL.FeedbackText = unsavedReminder;
            SaveSettingsRBL.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        /// <summary>
        /// Builds an RBLservices element with one RBLservice for each checked item, in list order,
        /// holding its address as ServiceURL and RBLdeepScan 0. numSelected counts them; for
        /// example, five items with two checked give two RBLservice children and numSelected 2.
        /// Nodes are created from doc because XmlDocument will not insert nodes that belong to
        /// another document.
        /// </summary>
        XmlNode CreateRBLServicesNode(XmlDocument doc, out int numSelected)
        {
            XmlNode toReturn = doc.CreateElement("RBLservices");

            numSelected = 0;

            foreach (RBLListBoxItem serverItem in listBoxItems)
            {
                if (serverItem.IsChecked)
                {
                    numSelected += 1;
                    XmlNode rblServiceNode = doc.CreateElement("RBLservice");
                    XmlNode aChild = doc.CreateElement("ServiceURL");
                    aChild.InnerText = serverItem.ServerAddress;
                    rblServiceNode.AppendChild(aChild);

                    aChild = doc.CreateElement("RBLdeepScan");
                    aChild.InnerText = "0";
                    rblServiceNode.AppendChild(aChild);

                    toReturn.AppendChild(rblServiceNode);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Generates the RBL settings containing the RBLs selected for checking and sends it to the server.
        /// </summary>
        private void SendRBLListToServer()
        {
            // Reads the current knobs from the API, edits them in place and writes the whole
            // document back with SetRBLknobsXml as the last step. An exception anywhere leaves the
            // API's knobs unchanged, but a purge already issued stays done.
            MWPapi api = App.MailAPI;
            XmlDocument rblList = null;

            try
            {
                rblList = api.GetRBLknobsXml();
                int numSelected;

                XmlNode knobsNode = rblList.SelectSingleNode("RBLknobs");
                XmlNode child = knobsNode.SelectSingleNode("RBLmaxCacheDays");

                if (child != null)
                {
                    // Format "0" rounds the slider value to a whole number; for example, 2.6 is
                    // written as "3".
                    child.InnerText = SldrCache.Value.ToString("0");
                }

                // Purging is skipped during the first load, so reading settings at startup leaves
                // cached results in place.
                if (!initialLoad)
                {
                    //purge any currently cached if cache is to be disabled
                    if (SldrCache.Value == 0f)
                    {
                        // A cache of 0 days clears the whole cache; any other value purges by
                        // range, using the value truncated to an int.
                        api.PurgeRBLcache();
                    }
                    else
                    {
                        api.PurgeRBLrange((int)SldrCache.Value);
                    }
                }


                // The cache is switched off exactly when the slider is 0, the same case that
                // purges everything above.
                child = knobsNode.SelectSingleNode("RBLcacheEnable");
                if (child != null)
                {
                    //off if the cache is set to zero
                    child.InnerText = (SldrCache.Value > 0.0f) ? "1" : "0";
                }

                //replace service list nodes
                int listCount = listBoxItems.Count;
                XmlNode enabledNode = knobsNode.SelectSingleNode("RBLenable");
                // The services node is rebuilt only when the list has entries, and RBLenable is 1
                // only if at least one entry is checked.
                if (listCount > 0)
                {
                    XmlNode RBLServices = CreateRBLServicesNode(rblList, out numSelected);
                    // The checked count is stored here, and SaveRBLServers reads it straight
                    // afterwards to size MaxRBLthreads, so this call must come first.
                    numRBLsChecked = numSelected;

                    if (enabledNode != null)
                    {
                        //enable only if services are checked
                        enabledNode.InnerText = (numSelected > 0) ? "1" : "0";
                    }

                    //replace by child or append if new
                    child = knobsNode.SelectSingleNode("RBLservices");
                    if (child != null)
                    {
                        // ReplaceChild keeps the node's position among the knobs; AppendChild adds
                        // it at the end when the document had none.
                        knobsNode.ReplaceChild(RBLServices, child);
                    }
                    else
                    {
                        knobsNode.AppendChild(RBLServices);
                    }
                }
                else
                {
                    // With an empty list, the existing RBLservices node is left as it was, but
                    // RBLenable is set to 0 and the checked count is reset.
                    if (enabledNode != null)
                    {
                        enabledNode.InnerText = "0";
                    }
                    numRBLsChecked = 0;
                }


                child = knobsNode.SelectSingleNode("RejectedIPs");

                // Update the rejected IP list from the server list document
                if (serverListDocument != null && child != null)
                {
                    // RejectedIPs is rebuilt only when the catalogue is loaded and the knobs
                    // already contain that node; otherwise the existing list is sent unchanged.
                    knobsNode.ReplaceChild(CreateRejectedIPsNode(rblList), child);
                }

                api.SetRBLknobsXml(rblList);
            }
            catch (Exception exception)
            {
                // Logs a message, then the partly edited knobs XML if it was fetched, then the
                // exception.
                App.LogInfo("Error occurred while customising RBL settings");
                if (rblList != null)
                {
                    App.LogInfo(rblList.OuterXml);
                }
                
                App.LogExceptionError(exception);
            }
        }

        /// <summary>
        /// Creates an XMLNode with the rejected IP list
        /// </summary>
        /// <param name="doc"></param>
        /// <returns>The RejectedIPs XmlNode</returns>
        private XmlNode CreateRejectedIPsNode(XmlDocument doc)
        {
            //create our element
            XmlElement RejectedIPs = doc.CreateElement("RejectedIPs");
            
            XmlElement rejectedIP;
            // Copies each child of DNSBLServerList/RejectedIPs into a RejectedIP element whose
            // Mask child holds that child's text; two catalogue entries yield two RejectedIP
            // elements. Without that section the result is an empty RejectedIPs element. The
            // caller must make sure serverListDocument is not null.
            XmlNode rejectedIpNodes = serverListDocument.SelectSingleNode("DNSBLServerList/RejectedIPs");
            
            if (rejectedIpNodes != null)
            {
                // add entries from local config xml
                foreach (XmlNode ip in rejectedIpNodes.ChildNodes)
                {
                    rejectedIP = doc.CreateElement("RejectedIP");
                    rejectedIP.InnerXml = "<Mask>" + ip.InnerText + "</Mask>";
                    RejectedIPs.AppendChild(rejectedIP);
                }
            }
            return RejectedIPs;
        }

        /// <summary>
        /// Shows the wait cursor while saving. It forces a full save only when options are unsaved,
        /// and it shows the success message either way.
        /// </summary>
        private void SaveSettingsRBL_SaveClick(object sender, RoutedEventArgs e)
        {
            Cursor temp = this.Cursor;
            this.Cursor = Cursors.Wait;
            if (isUnsaved)
            {
                // Forcing serversChanged makes SaveRBLServers run, because that is the step that
                // writes the option attributes into RBLSettings.xml.
                serversChanged = true;
                Save();
            }
            SaveSettingsRBL.DisplaySaveSuccess();
            this.Cursor = temp;
        }

        /// <summary>
        /// Raises SaveStateChanged(true), clears the unsaved state and disables Save, then calls
        /// SaveRBLServers, which writes nothing unless serversChanged is already set; the save
        /// button and RemoveSelected set it first.
        /// </summary>
        public void Save()
        {
            //send to server
            if (this.SaveStateChanged != null)
            SaveStateChanged(this, true); //send event that the settings are saved
           isUnsaved = false;
        SaveSettingsRBL.SaveEnabled = false;
            SaveRBLServers();
        }
        /// <summary>
        /// Creates an item with this control's selection, check and delete handlers attached; items
        /// made here have their check box and delete button wired back to this control.
        /// </summary>
        RBLListBoxItem CreateRBLListBoxItem()
        {
            RBLListBoxItem item = new RBLListBoxItem();
            item.Selected += new RoutedEventHandler(ListItem_Selected);
            item.Unselected += new RoutedEventHandler(ListItem_Unselected);
            item.CheckChanged += new RoutedEventHandler(ListItem_CheckChanged);
            item.AttachDeleteEvent(new RoutedEventHandler(BtnRemove_Click));
            return item;
        }

        /// <summary>
        /// A check toggle marks only the server list as changed; it neither enables Save nor sets
        /// isUnsaved, so the new state is persisted by the next save, add, remove or unload.
        /// </summary>
        void ListItem_CheckChanged(object sender, RoutedEventArgs args)
        {
            if (enableChangedEvents)
            {
                serversChanged = true;
                
            }
        }

        /// <summary>
        /// Rebuilds the shared list and the option controls from RBLSettings.xml, with change
        /// events muted so nothing is marked unsaved. The server catalogue is loaded first if it is
        /// not yet in memory. With sendToApp true the resulting knobs are pushed to the mail API.
        /// The shared list is cleared first, so a missing or unreadable file leaves no servers.
        /// </summary>
        public void LoadSettings(bool sendToApp)
        {
            enableChangedEvents = false;
            listBoxItems.Clear();

            //set default values
            bool rblEnabled = false;

            bool restoreServerList = (serverListDocument == null);

            // Load the server list file first
            if (restoreServerList)
            {
                serverListDocument = App.GetDocumentFromFile(ServerListFile);
            }

            // A null result here skips all parsing and leads to writing a new file below.
            XmlDocument doc = App.GetDocumentFromFile(RBLSettingsFile);

            if (doc != null)
            {
                XmlNode attr;
                // The root is read as RBLSettings; each attribute is optional, and a missing one
                // leaves the control's current value.
                XmlNode RBLSettingsNode = doc.SelectSingleNode("RBLSettings");

                //cache
                attr = RBLSettingsNode.Attributes.GetNamedItem("Cache");
                double chk;
                if (attr != null && double.TryParse(attr.Value, out chk))
                {
                    // Setting the slider raises ValueChanged, which updates the text box, while
                    // SettingsChangedEvent stays muted by enableChangedEvents.
                    SldrCache.Value = chk;
                }

                //hideemails
                attr = RBLSettingsNode.Attributes.GetNamedItem("HideEmails");
                // TryParse writes straight into the static field and sets it to false when the
                // text is not a bool, but the check box changes only on success. bool.ToString
                // writes "True" or "False", which TryParse reads back regardless of letter case.
                if (attr != null && bool.TryParse(attr.Value, out hideEmails))
                {
                    ChkBxHideEmails.IsChecked = hideEmails;
                }

                attr = RBLSettingsNode.Attributes.GetNamedItem("HideEmailOption");
                MailGridAndPreview.HideEmailOptions option;
                // Enum parsing ignores case; only All changes the combo box selection, and any
                // other parsed value leaves the combo box as it is.
                if (attr != null && Enum.TryParse(attr.InnerText, true, out option))
                {
                    OriginOfSpam.hideEmailOption = option;
                    if (option == MailGridAndPreview.HideEmailOptions.All)
                    {
                        CmbBxHideEmailsOption.SelectedItem = CmbBxItmHideAll;
                    }
                }

                //auto delete
                attr = RBLSettingsNode.Attributes.GetNamedItem("AutoDelete");
                if (attr != null && bool.TryParse(attr.Value, out autoDelete))
                {
                    ChkBxAutoDelete.IsChecked = autoDelete;
                }

                XmlNode serverList = RBLSettingsNode.SelectSingleNode("Servers");

                if (serverList != null)
                {
                    // Each Server element becomes a new item in file order, which is the stored
                    // priority order. If Enable is absent the default checked state is kept; if
                    // its text does not parse, the item is unchecked.
                    foreach (XmlNode aServerNode in serverList.SelectNodes("Server"))
                    {
                        RBLListBoxItem newItem = CreateRBLListBoxItem();
                        attr = aServerNode.Attributes.GetNamedItem("Enable");
                        if (attr != null)
                        {
                            bool enabled;
                            Boolean.TryParse(attr.Value, out enabled);
                            newItem.IsChecked = enabled;
                        }

                        attr = aServerNode.SelectSingleNode("Name");
                        if (attr != null)
                        {
                            newItem.ServerName = attr.InnerText;
                        }

                        attr = aServerNode.SelectSingleNode("Address");
                        if (attr != null)
                        {
                            newItem.ServerAddress = attr.InnerText;
                        }
                        
                        // These handlers come on top of the ones CreateRBLListBoxItem attaches;
                        // LstBoxItm_Unselected restores the editor text colour.
                        newItem.Selected += new RoutedEventHandler(LstBoxItm_Selected);
                        newItem.Unselected += new RoutedEventHandler(LstBoxItm_Unselected);

                        //add to list
                        listBoxItems.Add(newItem);
                    }
                }
                // Set whenever the file loaded, so a new file is written only when none could be
                // read.
                rblEnabled = true;
            }

            //create a new settings file if none could be loaded
            if (!rblEnabled)
            {
                //create a new xml file
                doc = CreateRBLSettingsXML();
                // The new file is built from the current control values and the now empty list, so
                // it holds the options but no servers.
                doc.Save(RBLSettingsFile);
            }

            //persist the results
            SaveSettingsRBL.SaveEnabled = false; //can't save if you just loaded
            SaveSettingsRBL.FeedbackText = null;
            isUnsaved = false;
            // Sending happens before initialLoad is cleared, so the push during the first load
            // never purges the cache.
            if (sendToApp)
            {
                SendRBLListToServer();
            }

            enableChangedEvents = true;
            // Refresh is needed because the bound List raised no notifications while items were
            // added.
            LstBxServers.Items.Refresh();

            initialLoad = false;
        }

        /// <summary>
        /// Returns every address in lower case, in list order; an item whose ServerAddress is null
        /// would throw here.
        /// </summary>
        List<String> GetCurrentAddresses()
        {
            List<string> toReturn = new List<string>();
            foreach (RBLListBoxItem item in listBoxItems)
            {
                toReturn.Add(item.ServerAddress.ToLower());
            }
            return toReturn;
        }

        // Load the List of known servers from predefined list file.
        private void LoadFromServerList()
        {
            // Loads the catalogue on demand if LoadSettings has not already done so.
            if (serverListDocument == null)
            {
                serverListDocument = App.GetDocumentFromFile(ServerListFile);
            }

            if (serverListDocument != null)
            {
                XmlNode serverList = serverListDocument.SelectSingleNode("DNSBLServerList");

                // A Server element needs an Address attribute to be listed; Name is optional.
                // Items are appended, so UserControl_Loaded calls this only while the combo box is
                // empty, which stops the entries doubling.
                if (serverList != null && serverList.HasChildNodes)
                {
                    foreach (var node in serverList.SelectNodes("Server"))
                    {
                        var attrs = ((XmlNode)node).Attributes;

                        var attr = attrs.GetNamedItem("Address");
                        if (attr != null)
                        {
                            RBLServerItem item = new RBLServerItem();
                            item.Address = attr.Value;

                            attr = attrs.GetNamedItem("Name");
                            if (attr != null)
                            {
                                item.Name = attr.Value;
                            }

                            //add item to combobox
                            CmbBxServerName.Items.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serialises the current options and the shared list, in order, into a new RBLSettings
        /// document. It also copies the check box and combo box states into the option statics, so
        /// the public HideEmails, HideEmailOptions and AutoDelete values change only when this runs
        /// or when LoadSettings reads the file.
        /// </summary>
        private XmlDocument CreateRBLSettingsXML()
        {
            //initialise XML
            XmlDocument doc = new XmlDocument();
            XmlElement RBLSettingsNode = doc.CreateElement("RBLSettings");
            // Cache is written as a whole number, rounded by format "0".
            RBLSettingsNode.SetAttribute("Cache", SldrCache.Value.ToString("0"));
            hideEmails = ChkBxHideEmails.IsChecked.Value;
            RBLSettingsNode.SetAttribute("HideEmails", hideEmails.ToString());
            // Any combo selection other than the All item is stored as MarkedForDelete.
            hideEmailOption = CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideAll ? MailGridAndPreview.HideEmailOptions.All : MailGridAndPreview.HideEmailOptions.MarkedForDelete;
            RBLSettingsNode.SetAttribute("HideEmailOption", hideEmailOption.ToString());
            autoDelete = ChkBxAutoDelete.IsChecked.Value;
            RBLSettingsNode.SetAttribute("AutoDelete", autoDelete.ToString());

            XmlElement serversNode = doc.CreateElement("Servers");
            doc.AppendChild(RBLSettingsNode);
            RBLSettingsNode.AppendChild(serversNode);

            foreach (RBLListBoxItem item in listBoxItems)
            {
                XmlElement serverNode = doc.CreateElement("Server");
                serverNode.SetAttribute("Enable", item.IsChecked.ToString());
                
                XmlElement nameNode = doc.CreateElement("Name");
                nameNode.InnerText = item.ServerName;
                serverNode.AppendChild(nameNode);

                nameNode = doc.CreateElement("Address");
                nameNode.InnerText = item.ServerAddress;
                serverNode.AppendChild(nameNode);

                serversNode.AppendChild(serverNode);
            }

            return doc;
        }

        /// <summary>
        /// Adds a server from the name and address boxes, or renames an existing item whose address
        /// matches. It then selects the item, saves at once through SaveRBLServers and clears the
        /// inputs. isUnsaved is not touched.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string servName = CmbBxServerName.Text;
            string servAdd = TxtBxServerAddress.Text;

            RBLListBoxItem item = null;
            RBLListBoxItem itemToRestore = null;

            //find existing item by address
            foreach (RBLListBoxItem rblItem in listBoxItems)
            {
                // String.Equals here is ordinal and case-sensitive, unlike FindNameFromAddress, so
                // addresses that differ only in letter case are added as separate items.
                if (rblItem.ServerAddress.Equals(servAdd))
                {
                    itemToRestore = rblItem;
                    break;
                }
            }

            this.Cursor = Cursors.Wait;
            if (itemToRestore == null)
            {
                item = CreateRBLListBoxItem();
                item.ServerName = servName;
                item.ServerAddress = servAdd;
                item.Selected += new RoutedEventHandler(LstBoxItm_Selected);
                item.Unselected += new RoutedEventHandler(LstBoxItm_Unselected);

                //New adds
                listBoxItems.Add(item);
            }
            else 
            {
                //existing item will be restored
                item = itemToRestore;
                // For a matched address only the name is updated; the item's checked state and
                // position are kept.
                item.ServerName = servName;

            }

            LstBxServers.Items.Refresh();
            LstBxServers.SelectedItem = item;
            serversChanged = true;
            SaveRBLServers();
            // A null Cursor clears the local value, so the control falls back to its inherited
            // cursor.
            this.Cursor = null;

            //clear entries
            TxtBxServerAddress.Clear();
            CmbBxServerName.SelectedItem = null;
            CmbBxServerName.Text = null;
        }

        private void ListItem_Unselected(object sender, RoutedEventArgs e)
        {

        }

        private void ListItem_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void TxtBxServerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Add is enabled only when both the name text and the address text are non-empty; both
            // TextChanged handlers apply the same rule.
            BtnAdd.IsEnabled = !(string.IsNullOrEmpty(CmbBxServerName.Text) || string.IsNullOrEmpty(TxtBxServerAddress.Text));
        }

        private void TxtBxServerAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            BtnAdd.IsEnabled = !(string.IsNullOrEmpty(CmbBxServerName.Text) || string.IsNullOrEmpty(TxtBxServerAddress.Text));
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelected();
        }
        
        /// <summary>
        /// Asks for confirmation, then removes the selected item and keeps a nearby selection:
        /// removing index 2 of three items leaves two, so index 1 is selected; removing the only
        /// item sets index -1, which clears the selection. It then saves at once through Save with
        /// serversChanged set. Nothing happens if the dialog is declined or nothing is selected.
        /// </summary>
        void RemoveSelected()
        {
            string msgQuestionPath = "Language/SettingsTab/SpamTools/RBL/ServerListTab/Feedback/MessagePrompts";
            var confirmationMessage = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(msgQuestionPath, "RemoveConfirmation", "Message"), null, App.FindLanguageString(msgQuestionPath, "RemoveConfirmation", "@OKText"), App.FindLanguageString(msgQuestionPath, "RemoveConfirmation", "@CancelText"), null,  MessagePrompt.MessagePromptIcon.Warning);

            if (confirmationMessage.ShowDialog().Value)
            {
                RBLListBoxItem item = LstBxServers.SelectedItem as RBLListBoxItem;
                if (item != null)
                {
                    this.Cursor = Cursors.Wait;
                    int index = LstBxServers.SelectedIndex;
                    listBoxItems.Remove(item);
                    LstBxServers.Items.Refresh();
                    int numItems = listBoxItems.Count;
                    if (index < numItems)
                    {
                        LstBxServers.SelectedIndex = index;
                    }
                    else
                    {
                        LstBxServers.SelectedIndex = index - 1;
                    }

                    serversChanged = true;
                    Save();
                    this.Cursor = null;
                }
            }
        }
        /// <summary>
        /// Runs only when serversChanged is set. It writes RBLSettings.xml, pushes the knobs, sets
        /// SETTINGS/MaxRBLthreads from the count SendRBLListToServer just stored, and finally
        /// clears the flag. The thread count depends on that count being current, so the order
        /// matters.
        /// </summary>
        private void SaveRBLServers()
        {
            if (serversChanged)
            {
                SaveRBLServersXML();
                SendRBLListToServer();

                // Ensure the maxRBLthreads property remain to a reasonable size
                XmlDocument SettingsDoc = App.MailAPI.GetSettingXml();
                XmlNode maxRBLthreadsNode = SettingsDoc.SelectSingleNode("SETTINGS/MaxRBLthreads");
                // For example, 4 checked servers give 4 × 5 = 20; with none checked the count is
                // treated as 1, giving 5.
                maxRBLthreadsNode.InnerText = ((numRBLsChecked > 0 ? numRBLsChecked : 1) * MaxRBLThreadFactor).ToString();

                App.MailAPI.SetSettingXml(SettingsDoc);
                serversChanged = false;
            }
        }

        public bool ServersChanged
        {
            get { return serversChanged; }
        }

        /// <summary>
        /// Overwrites the whole settings file with the current options and server list.
        /// </summary>
        public void SaveRBLServersXML()
        {
            XmlDocument doc = CreateRBLSettingsXML();
            doc.Save(RBLSettingsFile);
        }

        /// <summary>
        /// On unload the feedback line is cleared unless options are pending. List edits such as
        /// moves or check toggles, which set only serversChanged, are persisted here.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!isUnsaved)
            {
                SaveSettingsRBL.FeedbackText = null;
            }
            if (serversChanged)
            {
                SaveRBLServers();
            }
        }

        #region Generic Help Info

        /// <summary>
        /// Copies the event into a local first, so a handler removed between the null check and the
        /// call cannot cause a NullReferenceException.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            var handler = UpdateHelpInfo;

            if (handler != null)
            {
                handler(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        /// <summary>
        /// Asks the host to show its default help text.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        //when focus is lost from the help text, this resets the display to what it was before the focus changes
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        #endregion

        #region ServersTab Controls' Help Text

        #region Button Help Events
        /// <summary>
        /// MouseEnter handlers pass setAsDefault false, while the matching GotFocus handlers pass
        /// true; the same pairing holds for every help handler below.
        /// </summary>
        private void BtnAdd_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/AddButton", "Help"), false);
        }

        private void BtnAdd_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/AddButton", "Help"), true);
        }

        #endregion

        #region ServerName Events

        private void ServerName_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerName", "Help"), false);
        }

        private void TxtBxServerName_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerName", "Help"), true);
        }
        #endregion

        #region ServerAddress Events

        private void ServerAddress_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerAddress", "Help"), false);
        }

        private void TxtBxServerAddress_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/ServerAddress", "Help"), true);
        }
        #endregion

        #region Cache Help Events
       
        /// <summary>
        /// Keeps the text box in step with the slider, rounded to a whole number, and reports an
        /// option edit. TxtBxCacheTime can still be null when ValueChanged fires before that field
        /// is assigned during InitializeComponent.
        /// </summary>
        private void SldrCache_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtBxCacheTime != null)
            {
                TxtBxCacheTime.Text = e.NewValue.ToString("0");
            }
            SettingsChangedEvent(sender, e);

        }
        #endregion

        #region UserControl_Loaded
        /// <summary>
        /// Fills the server-name combo box only while it is empty. When the main window and
        /// settings globals both exist, it refreshes the spam-tools shortcut state and marks the
        /// RBL sub-setting as selected.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (CmbBxServerName.Items.Count == 0)
            {
                LoadFromServerList();
            }

            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();
                    App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, (int)SpamTools.SubSetting.RBL);
            }



        }
        #endregion

        #endregion

        #region Server List Tab Events
        /// <summary>
        /// Picking a known server fills the address box, but only when the entry has a name.
        /// Marking the event handled stops this SelectionChanged from bubbling to enclosing
        /// elements.
        /// </summary>
        private void CmbBxServerName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RBLServerItem item = CmbBxServerName.SelectedItem as RBLServerItem;
            if (item != null)
            {
                if (item.Name != null)
                {
                    TxtBxServerAddress.Text = item.Address;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Allows digits only to be entered by the user.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TxtBxCacheTime_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts input only when it is a single digit character, so signs, decimal separators
            // and letters typed here never reach the text box.
            string entry = e.Text;
            if (entry != null && entry.Length == 1 && char.IsDigit(entry, 0))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the typed value when focus leaves the box and makes Save the default button
        /// again.
        /// </summary>
        private void TxtBxCacheTime_LostFocus(object sender, RoutedEventArgs e)
        {
            SetSliderFromText(TxtBxCacheTime.Text);
            SaveSettingsRBL.SaveButton.IsDefault = true;
        }

        private void TxtBxCacheTime_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SetSliderFromText(TxtBxCacheTime.Text);
            }
        }

        /// <summary>
        /// Parses the text and moves the slider, capping anything above 7 at 7 and rewriting the
        /// text; for example, "12" becomes 7. Empty text is left alone, and text that does not
        /// parse is replaced by the slider's current value. A changed slider value raises
        /// ValueChanged, which marks the options unsaved.
        /// </summary>
        private void SetSliderFromText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                double val;
                if (double.TryParse(text, out val))
                {
                    if (val > 7.0)
                    {
                        val = 7.0;
                        TxtBxCacheTime.Text = val.ToString();
                    }
                    SldrCache.Value = val;
                }
                else
                {
                    TxtBxCacheTime.Text = SldrCache.Value.ToString();
                }
            }
        }

        private void TxtBxCacheTime_GotFocus(object sender, RoutedEventArgs e)
        {
            // If the user puts focus on this field then the RBL options 
            // "Save" should 'break the focus & default chain' and take the
            // look and feel of the 'secondary option'
            SaveSettingsRBL.SaveButton.IsDefault = false;
        }

        /// <summary>
        /// If the slider was elsewhere, moving it back to 3 raises ValueChanged, so the reset
        /// counts as an unsaved option edit.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            SldrCache.Value = DefaultCacheDays; //default cache
        }

        #endregion

        #region Priority ListBox Events
        private void BtnMoveUp_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/Priority/MoveUp", "Help"), false);
        }

        private void BtnMoveUp_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/Priority/MoveUp", "Help"), true);
        }

        /// <summary>
        /// Swaps the selected item with the one above; [A, B, C] with C selected becomes [A, C, B].
        /// List order is the priority sent as RBLservices, so the move sets serversChanged, and it
        /// is persisted by the next save or on unload.
        /// </summary>
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            RBLListBoxItem item = LstBxServers.SelectedItem as RBLListBoxItem;

            if (item != null)
            {
                int index = listBoxItems.IndexOf(item);
                if (index > 0)
                {
                    listBoxItems[index] = listBoxItems[index - 1];
                    listBoxItems[index - 1] = item;
                    LstBxServers.Items.Refresh();
                    LstBxServers.SelectedItem = item;
                    LstBxServers.ScrollIntoView(item);
                    serversChanged = true;
                }
            }
        }
        private void BtnMoveDown_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/Priority/MoveDown", "Help"), false);
        }

        private void BtnMoveDown_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ServerListTab/Priority/MoveDown", "Help"), true);
        }
        /// <summary>
        /// Mirrors BtnMoveUp_Click: swaps the selection with the item below, unless it is already
        /// last.
        /// </summary>
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            RBLListBoxItem item = LstBxServers.SelectedItem as RBLListBoxItem;

            if (item != null)
            {
                int index = listBoxItems.IndexOf(item);
                if (index < listBoxItems.Count - 1)
                {
                    listBoxItems[index] = listBoxItems[index + 1];
                    listBoxItems[index + 1] = item;
                    LstBxServers.Items.Refresh();
                    LstBxServers.SelectedItem = item;
                    LstBxServers.ScrollIntoView(item);
                    serversChanged = true;
                }
            }
        }

        /// <summary>
        /// Delete, once the key event reaches this control, starts the confirm-and-remove flow for
        /// the selected server.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                RemoveSelected();
            }
        }
        #endregion
        #region Options Tab Events

        #region HideEmails
        private void ChkBxHideEmails_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "OptionsTab/HideEmails", "Help"), false);
        }

        /// <summary>
        /// A change of the hide option counts as an unsaved option edit.
        /// </summary>
        private void CmbBxHideEmailsOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChangedEvent(sender, e);
        }

        private void CmbBxHideEmailsOption_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "OptionsTab/HideEmails/Options", "Help"), false);
        }
        #endregion

        #region AutoDelete
        private void ChkBxAutoDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "OptionsTab/AutoDelete", "Help"), false);
        }
        #endregion

        #endregion

        #region TabItem Events
        #region RBL Servers Tab
        private void TabItmRBLServers_Unselected(object sender, RoutedEventArgs e)
        {
            UpdateTabHeaderBorders();
        }

        private void TabItmRBLServers_Selected(object sender, RoutedEventArgs e)
        {
            UpdateTabHeaderBorders();
        }

        #endregion

        #region Options Tab
        private void TabItmOptions_Unselected(object sender, RoutedEventArgs e)
        {
            UpdateTabHeaderBorders();
        }

        private void TabItmOptions_Selected(object sender, RoutedEventArgs e)
        {
            UpdateTabHeaderBorders();
        }
        #endregion

        /// <summary>
        /// Gives the selected tab header no border and the other header a 2-unit bottom edge plus a
        /// side edge (left on the options header, right on the servers header). The null checks
        /// cover selection events raised before these fields are assigned during
        /// InitializeComponent.
        /// </summary>
        private void UpdateTabHeaderBorders()
        {
            if (TabItmRBLServers != null && TabItmOptions != null && brdRBLServers != null && brdOptions != null)
            {
                if (TabItmRBLServers.IsSelected)
                {
                    brdRBLServers.BorderThickness = new Thickness(0, 0, 0, 0);

                    brdOptions.BorderThickness = new Thickness(2, 0, 0, 2);
                }

                if (TabItmOptions.IsSelected)
                {
                    brdRBLServers.BorderThickness = new Thickness(0, 0, 2, 2);

                    brdOptions.BorderThickness = new Thickness(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Splits the tab control width evenly between the two header grids. The int cast drops the
        /// fraction before the integer division, so 301.6 becomes 301 and then 150. The split is
        /// skipped while the width is still 0.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TabCtrlContent.ActualWidth > 0)
            {
                double tabItemWidth = (int)TabCtrlContent.ActualWidth / 2;
                grdRBLServers.Width = tabItemWidth;
                grdOptions.Width = tabItemWidth;
            }
        }

        #endregion

        #region ListBoxItem Events
        private void LstBoxItm_Selected(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Restores the editor text to the main window's normal foreground whenever an item loses
        /// selection.
        /// </summary>
        private void LstBoxItm_Unselected(object sender, RoutedEventArgs e)
        {
            if (sender is RBLListBoxItem)
            {
                var lbi = sender as RBLListBoxItem;

                if (lbi != null)
                {
                    lbi.EditsForeground = FindResource("MainWindowTextForeground") as Brush;
                }
            }
        }
        #endregion

        // Visual Tree enumeration. The root is the layout root of this control.
        List<Visual> visualList = new List<Visual>();
        /// <summary>
        /// Depth-first walk that appends every visual below myVisual to visualList, each parent
        /// before its children. An exception stops the loop at that level only; the caller's loop
        /// carries on with its next sibling.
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

                    // Do processing of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Filled by UpdateSearchSuggestions with the texts found in this control.
        /// </summary>
        public List<String> SearchSuggestions = new List<string>();

        /// <summary>
        /// Rebuilds SearchSuggestions from the current visual tree under LayoutRoot. Labels, check
        /// boxes, group headers, text blocks, radio buttons, buttons and text boxes add their text.
        /// Combo boxes and list boxes add each item that is a ComboBoxItem or ListBoxItem, or a
        /// string. Only visuals currently in the tree are seen, and any exception ends the scan
        /// while keeping what was gathered.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);


            string str = "";
            try
            {
                foreach (var item in visualList)
                {
                    if (item is Label)
                    {
                        str = ((item as Label).Content).ToString();
                    }
                    if (item is CheckBox)
                    {
                        str = ((item as CheckBox).Content).ToString();
                    }
                    if (item is GroupBox)
                    {
                        str = ((item as GroupBox).Header).ToString();
                    }
                    if (item is TextBlock)
                    {
                        str = ((item as TextBlock).Text).ToString();
                    }
                    if (item is RadioButton)
                    {
                        str = ((item as RadioButton).Content).ToString();
                    }
                    if (item is Button)
                    {
                        str = ((item as Button).Content).ToString();
                    }
                    if (item is TextBox)
                    {
                        str = ((item as TextBox).Text).ToString();
                    }
                    if (item is ComboBox)
                    {
                        if ((item as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (item as ComboBox).Items.Count; i++)
                            {
                                if ((item as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem comboBoxItem = (ComboBoxItem)(item as ComboBox).Items[i];
                                    if (comboBoxItem != null)
                                    {
                                        str = comboBoxItem.Content.ToString();
                                    }
                                }
                                else if ((item as ComboBox).Items[i] is string)
                                {
                                    str = (item as ComboBox).Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(str))
                                {
                                    SearchSuggestions.Add(str);
                                }
                            }
                        }
                        // Resetting str stops the combo box's last item from being added a second
                        // time by the general check below.
                        str = "";
                    }

                    if (item is ListBox && (item as ListBox).Items.Count > 0)
                    {
                        for (int i = 0; i < (item as ListBox).Items.Count; i++)
                        {
                            if ((item as ListBox).Items[i] is ListBoxItem)
                            {
                                ListBoxItem listBoxItem = (ListBoxItem)(item as ListBox).Items[i];
                                if (listBoxItem != null)
                                {
                                    str = listBoxItem.Content.ToString();
                                }
                            }
                            else if ((item as ListBox).Items[i] is string)
                            {
                                str = (item as ListBox).Items[i].ToString();
                            }
                            if (!string.IsNullOrEmpty(str))
                            {
                                SearchSuggestions.Add(str);
                            }
                        }
                        str = "";
                    }

                    if (!string.IsNullOrEmpty(str))
                    {
                        SearchSuggestions.Add(str);
                    }
                }
            }
            catch { }
        }

        //Update ScaleTransform of Layout Root
        public void UpdateScale(double scale)
        {
            // Applies a uniform scale as a LayoutTransform, so the surrounding layout makes room
            // for the scaled size; 1.25 enlarges everything by a quarter. Each call replaces the
            // previous transform instead of compounding it.
            ScaleTransform LayoutRootScale = new ScaleTransform();
            LayoutRootScale.ScaleX = scale;
            LayoutRootScale.ScaleY = scale;
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(LayoutRootScale);
            LayoutRoot.LayoutTransform = transform;
        }

    }
}
