/*
 * Shows and manages a list of spam reporting services held in one static list, which every
 * instance of this control and the static lookup methods share. Loading reads an XML file from the
 * user's app data directory and drops services whose names repeat case-insensitively. When no
 * document can be read, it writes a default set instead. Add, edit, delete, reorder and enable
 * actions change that list, refresh the list box bound to it, and then either save at once or set
 * a dirty flag that is saved when the control unloads. Adding and editing open a separate settings
 * panel, while AddService and UpdateService store a finished service. The control also gathers the
 * text shown in its visual tree as search suggestions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MWP_API;
using EAGetMail;

using MailWasherPro.Models;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamReporting.xaml
    /// </summary>
    public partial class SpamReporting : UserControl
    {
        public delegate void EditServiceEventDelegate(object sender, ReportingService service);

        /// <summary>
        /// Full path of the services file, made from the app data directory and a fixed file name;
        /// LoadSettings, CreateDefaultReportingServices and Save all read or write this one file.
        /// </summary>
        private static readonly string SpamReportingFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "SpamReporting.xml";

        /// <summary>
        /// Base path in the language file for every text this control looks up; the message prompt
        /// sections used by delete and the address checks extend it.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/SpamReporting";

        /// <summary>
        /// Cleared for the length of LoadSettings, so that SettingsChangedEvent does not mark the
        /// control dirty while the list is being rebuilt.
        /// </summary>
        private bool enableChangedEvents = true;

        /// <summary>
        /// Raised only through InvokeUpdateHelpInfoEvent, which skips the call when nothing is
        /// subscribed.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Rebuilt from scratch by each call to UpdateSearchSuggestions.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills with every descendant of LayoutRoot;
        /// UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        
        /// <summary>
        /// Dirty flag. Reorders, checkbox enables and settings events set it; Save and a successful
        /// load clear it; the Unloaded handler saves only while it is set.
        /// </summary>
        bool hasChanged = false;
        /// <summary>
        /// Stays at 2 unless the loaded file's root carries a non-empty MaxAge attribute.
        /// </summary>
        static int maxEmailAge = 2;

        // Amount of days that a message can be old, before it can be reported.

        static List<ReportingService> serviceList = new List<ReportingService>();

        public const int MaxReportEmailSize = 40000;        // Microsoft recommends a maximum size of 42,000 bytes for mailto: Requests

        public const int MaxReportsPerMessage = 20;



        /// <summary>
        /// Binds the list box straight to the static list. List&lt;T&gt; raises no change
        /// notifications, so every change made elsewhere in this control is followed by
        /// Items.Refresh.
        /// </summary>
        public SpamReporting()
        {
            InitializeComponent();

            // Clear the resource list if we are using HighContrast
            if (App.IsHighContrastDark) Resources.Clear();

            // WPF refuses to set ItemsSource while the Items collection still has entries, so it
            // is emptied first.
            LstBxServiceItems.Items.Clear();
            LstBxServiceItems.ItemsSource = serviceList;
        }

        #region Methods and Properties

        /// <summary>
        /// Returns the shared list itself, not a copy, so changes made by a caller show up in the
        /// list box after its next refresh.
        /// </summary>
        public static List<ReportingService> ServiceList { get { return serviceList; } }
        public static int MaxEmailAge { get { return maxEmailAge; } }

        /// <summary>
        /// Adds a ReportingService to the list, and refreshes the ListView
        /// </summary>
        /// <param name="service">ReportingService to Add. The ReportingService Enabled property is set to true.</param>
        public void AddService(ReportingService service)
        {
            // A null service is ignored without any message.
            if (service != null)
            {
                // Enabled is forced on, whatever the caller set, before the service joins the
                // list.
                service.Enabled = true;
                serviceList.Add(service);
                LstBxServiceItems.Items.Refresh();
                // Saves straight away, which writes any pending reorders too and clears
                // hasChanged; the inbox grid is refreshed after the file is written.
                Save();
                App.MWPMainWindow.RefreshInboxGrid();
            }
        }

        // These next two functions are used by Junk Filing.   Done this way so that it uses the same list as the service
        // list settings.   Just makes more sense this way than trying to maintain two lists or a common superset list.
        public static ReportingService GetService(string name)
        {
            // A null or empty name returns null. Otherwise the first service whose name matches,
            // ignoring case, is returned.
            if (!string.IsNullOrEmpty(name))
            {
                // Find the filter defined by the name and return it.
                foreach (ReportingService a in serviceList)
                {
                    if (name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) return a;
                }
            }
            return null;    // Name was invalid or filter could not be found.
        }

        // Used to get a list of services that share the same symbol
        public static List<ReportingService> GetServiceBySymbol(string symbol)
        {
            // With no symbol or no match, the result is an empty list rather than null, so callers
            // can loop over it without a check.
            List<ReportingService> a = new List<ReportingService>();

            if (!string.IsNullOrEmpty(symbol))
            {
                // Find the all filters defined by the symbol and return them
                foreach (ReportingService f in serviceList)
                {
                    if (symbol.Equals(f.SymbolText, StringComparison.OrdinalIgnoreCase)) a.Add(f);
                }
            }
            return a;    
        }

        // This next function allows direct access to the filter in the filter list by index (used by WinAccount - IdentifyFillScanningForm).
        public static ReportingService GetService(int index)
        {
            // Out-of-range indexes, negative ones included, give null rather than an exception.
            if ((index < 0) || (index >= serviceList.Count)) return null;   // Index is out of range, return null to let the user know

            return serviceList[index];
        }

        /// <summary>
        /// Counts positions until a name matches, ignoring case. With services [Alpha, Beta], the
        /// name "beta" returns 1 and "gamma" returns -1.
        /// </summary>
        public static int GetServiceIndex(string name)
        {
            int index = 0;

            foreach (ReportingService a in serviceList)
            {
                if (a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return index;    // We located the index.  Return it.

                index ++; 
            }

            return -1;  // We do not have a match.   
        }

        /// <summary>
        /// Same scan as GetServiceIndex but compares the EmailTo address, ignoring case; with no
        /// match it returns -1.
        /// </summary>
        public static int GetServiceIndexByEmail(string email)
        {
            int index = 0;

            foreach (ReportingService a in serviceList)
            {
                if (a.EmailTo.Equals(email, StringComparison.OrdinalIgnoreCase)) return index;    // We located the index.  Return it.

                index++;
            }

            return -1;  // We do not have a match.   
        }

        public void BindToLanguageFile()
        {
            // Because these items are being generated dynamically, we need to manage them directly.
            // An event in SettingsSpamTools manages the XMLLanguageFile.LanguageChanged event
            
            // XML Elements
            string s = "";

            // The title is upper-cased only when a string was found; whatever FindLanguageString
            // returned is assigned either way.
            s = App.FindLanguageString(LanguageXMLSection, "@Text");
            if (!string.IsNullOrEmpty(s)) s = s.ToUpper();
            this.txtblkTitle.Text = s;

            // Due to how GB renders the caption text, once a title case word has a line feed, no other character will
            // be title case capitalized. As such, ALL add items buttons have been upper cased.

            BtnAddService.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "AddServiceButton", "@Text");

            TxtBlkServiceOrder.Text = App.FindLanguageString(LanguageXMLSection, "ServiceOrder", "@Text");

            // The too-old tooltip text is stored on the converter's static property, so every
            // converter use picks up the current language.
            ReportingAgeToolTipConverter.TooOldString = App.FindLanguageString(LanguageXMLSection, "MaxAgeToolTip");
        }

        #endregion

        #region Events

        /// <summary>
        /// Marks the control dirty unless LoadSettings is running.
        /// </summary>
        private void SettingsChangedEvent(object sender, RoutedEventArgs e)
        {
            if (!enableChangedEvents) return;
            hasChanged = true;
        }

        /// <summary>
        /// Writes the starting service set when no services file could be read. The first service
        /// is always created. A second one is added only when the operating system's current region
        /// is Australia. Both start disabled, are appended to the shared list, and are written to
        /// the file, so the next load reads them back from disk.
        /// </summary>
        void CreateDefaultReportingServices()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = doc.CreateElement("ReportingServices");
            doc.AppendChild(root);

            ReportingService a = new ReportingService("SpamCop : www.spamcop.net");
            a.EmailTo = "submit.[uid]@spam.spamcop.net";
            a.Enabled = false;
            a.SymbolColour = "#FF1A19B3";
            a.SymbolText = "s";
            serviceList.Add(a);
            root.AppendChild(a.ToXmlElement(doc));

            // RegionInfo.CurrentRegion follows the user's regional settings, not the language the
            // program runs in.
            if (RegionInfo.CurrentRegion.TwoLetterISORegionName.Equals("AU", StringComparison.OrdinalIgnoreCase))
            {
                a = new ReportingService("(AU) Communications and Media Authority");
                a.EmailTo = "mailwasher@submit.spam.acma.gov.au";
                a.Enabled = false;
                a.SymbolColour = "#FFCC0098";
                a.TextColour = Filter.FilterTextColour.White;
                a.SymbolText = "a";
                serviceList.Add(a);
                root.AppendChild(a.ToXmlElement(doc));
            }

            try
            {
                // A failed write is logged and swallowed here, so startup carries on with the
                // defaults held in memory.
                doc.Save(SpamReportingFile);
            }
            catch (Exception e)
            {
                App.LogExceptionError(e);
            }
        }

        // Load the list of reporting services
        public void LoadSettings()
        {
            // From here to the end of the method, change events are ignored so that rebuilding the
            // list is not counted as a user edit.
            enableChangedEvents = false;

            // Only a null document leads to the defaults. A document without a ReportingServices
            // root leaves the list as it was, though hasChanged is still cleared.
            System.Xml.XmlDocument doc = App.GetDocumentFromFile(SpamReportingFile);
            if (doc != null)
            {
                System.Xml.XmlNode temp = doc.SelectSingleNode("ReportingServices");
                if (temp != null)
                {
                    // The list is static and may still hold entries from an earlier load, so it is
                    // emptied before it is filled again.
                    serviceList.Clear();

                    string s = ((System.Xml.XmlElement)temp).GetAttribute("MaxAge");
                    // An absent or empty attribute leaves the current maximum age unchanged.
                    if (!string.IsNullOrEmpty(s)) maxEmailAge = int.Parse(s);

                    System.Xml.XmlNodeList nl = temp.SelectNodes("Service");

                    ReportingService r;
                    string serviceString;
                    // Holds lower-cased names already kept, so the first service with a given name
                    // wins. With Alpha followed by alpha in the file, only Alpha is loaded.
                    HashSet<string> servicesFound = new HashSet<string>();

                    foreach (System.Xml.XmlNode child in nl)
                    {
                        r = new ReportingService(child);

                        serviceString = r.Name.ToLower();
                        if (!servicesFound.Contains(serviceString))
                        {
                            serviceList.Add(r);
                            servicesFound.Add(serviceString);
                        }
                    }
                    
                    // Needed because the bound List<T> does not tell the list box that its
                    // contents changed.
                    LstBxServiceItems.Items.Refresh();
                }
                hasChanged = false;
            }
            else
            {                
                CreateDefaultReportingServices();
            }
            
            enableChangedEvents = true;
        }

        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            // Passes on the kind of change, the help text and whether that text becomes the
            // default shown.
            if(UpdateHelpInfo != null) UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Sent on mouse leave to go back to the stored default help text; no text is passed.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // Sent on focus loss as a Reset; no text is passed.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        private void ServiceItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click count above one opens the editor.
            if (e.ClickCount > 1)  ServiceItem_EditClicked(sender, e);            
        }

        // Edit:
        private void ServiceItem_EditClicked(object sender, RoutedEventArgs e)
        {
            // Null when no row is selected; EditService then does nothing.
            ReportingService a = LstBxServiceItems.SelectedItem as ReportingService;

            EditService(a);

           
        }
        
        /// <summary>
        /// Fills the shared settings panel with a service and shows it. The panel is cleared,
        /// rescaled and given its language texts before LoadService, so the service's values are
        /// the last ones written into it. The panel is then made visible, the import, export and
        /// filter panels are hidden, and the extra grid is shown. Nothing happens when the service
        /// or the settings window is null.
        /// </summary>
        public void EditService(ReportingService service)
        {
            if ((service !=  null)  && App.MWPSettings != null)
            {
                
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.ClearAll();
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.UpdateScale();
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.BindToLanguageFile();
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.LoadService(service);
                App.MWPSettings.MWPSpamTools.SpamReportingVisible = true;
                App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = Visibility.Hidden;
                App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = Visibility.Hidden;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Hidden;
                
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                        
            }
        }
        

        // Delete
        private void ServiceItem_DeleteClicked(object sender, RoutedEventArgs e)
        {
            ReportingService a = LstBxServiceItems.SelectedItem as ReportingService;

            if (a != null)
            {
                // Confirm with the user that they want to delete the service
                string section = LanguageXMLSection + "/Feedback/MessagePrompts/RemoveConfirmation";

                // Ask the user if they really want to delete the service
                MessagePrompt prompt = new MessagePrompt(App.MWPMainWindow,
                                                         App.FindLanguageString(section, "Message"),
                                                         null,
                                                         App.FindLanguageString(section, "@OKText"),
                                                         App.FindLanguageString(section, "@CancelText"),
                                                         null,
                                                         MessagePrompt.MessagePromptIcon.Warning);

                // ShowDialog returns a nullable bool, and this cast treats only true as
                // confirmation.
                if ((bool)prompt.ShowDialog())
                {
                    // Remove the rule from the list
                    int index = serviceList.IndexOf(a);
                    serviceList.Remove(a);
                    LstBxServiceItems.Items.Refresh();

                    // Select the item that appears to line-up with the previously selected index
                    if (index < serviceList.Count)
                    {
                        LstBxServiceItems.SelectedIndex = index;
                    }
                    else
                    {
                        // Keeps the selection at the same position where possible. Deleting index
                        // 2 of three leaves two services, so index 1 is selected. Deleting the
                        // only service gives -1, which clears the selection.
                        LstBxServiceItems.SelectedIndex = index - 1;
                    }

                    // Deletion is saved at once rather than left to the dirty flag.
                    Save();

                    App.MWPMainWindow.RefreshInboxGrid();
                    
                }
            }
        }

        private void ServiceItem_ServiceEnabledChanged(object sender, RoutedEventArgs e)
        {
            // Only marks the control dirty; the file is written on unload or by the next Save.
            hasChanged = true;
        }
        #endregion

        private void BtnEdit_Loaded(object sender, RoutedEventArgs e)
        {
            string temp = App.FindLanguageString(LanguageXMLSection, "EditButton", "@Text");
            // Buttons are upper-cased here just as the add button is in BindToLanguageFile; an
            // empty or missing string is assigned without change.
            if (!string.IsNullOrEmpty(temp)) temp = temp.ToUpper();
            ((Button)sender).Content = temp;
        }

        private void BtnDelete_Loaded(object sender, RoutedEventArgs e)
        {
            string temp = App.FindLanguageString(LanguageXMLSection, "DeleteButton", "@Text");
            if (!string.IsNullOrEmpty(temp)) temp = temp.ToUpper();
            ((Button)sender).Content = temp;
        }

        #region Service List Buttons

        /// <summary>
        /// Swaps the selected service with the one above it. The first row is left alone. The
        /// change is not saved at once; it only sets hasChanged.
        /// </summary>
        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            ReportingService a = LstBxServiceItems.SelectedItem as ReportingService;

            if (a != null)
            {
                int index = serviceList.IndexOf(a);

                if (index > 0)
                {
                    serviceList[index] = serviceList[index - 1];
                    serviceList[index - 1] = a;
                    LstBxServiceItems.Items.Refresh();
                    // Refresh can lose the selection, so the moved service is selected again to
                    // allow repeated moves.
                    LstBxServiceItems.SelectedItem = a;

                    hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Swaps the selected service with the one below it; the last row fails the bound check and
        /// is left alone.
        /// </summary>
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            ReportingService a = LstBxServiceItems.SelectedItem as ReportingService;

            if (a != null)
            {
                int index = serviceList.IndexOf(a);

                if (index < serviceList.Count - 1)
                {
                    serviceList[index] = serviceList[index + 1];
                    serviceList[index + 1] = a;
                    LstBxServiceItems.Items.Refresh();
                    LstBxServiceItems.SelectedItem = a;

                    hasChanged = true;
                }
            }
        }
        #endregion

        public void UpdateService(ReportingService oldService, ReportingService newService)
        {
            // Found by reference, so oldService must be the same object that is in the list, not
            // an equal copy.
            int index = serviceList.IndexOf(oldService);

            // When the old service is no longer listed, the error is logged and shown to the user,
            // and the list and file stay as they were.
            if (index == -1)
            {
                App.LogError("An error has occurred while updating a reporting service");
                MessageBox.Show("An error has occurred updating a reporting service");
                return;
            }

            // The replacement keeps the old service's position, so the reporting order is
            // unchanged.
            serviceList[index] = newService;
            Save();

            App.MWPMainWindow.RefreshInboxGrid();

            // The old object is gone from the list, so the selection is cleared before the refresh
            // and then set to the replacement.
            LstBxServiceItems.SelectedItem = null;
            LstBxServiceItems.Items.Refresh();
            LstBxServiceItems.SelectedItem = newService;
        }

        public bool HasChanged { get { return hasChanged; } }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Saves on unload only when something changed since the last load or save.
            if (hasChanged) Save();
        }

        /// <summary>
        /// Rebuilds the whole file from the list in its current order. Each save replaces the
        /// previous file completely. Errors from writing the file are not caught here, unlike in
        /// CreateDefaultReportingServices.
        /// </summary>
        public void Save()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = doc.CreateElement("ReportingServices");
            doc.AppendChild(root);

            foreach (ReportingService a in serviceList)
            {
                root.AppendChild(a.ToXmlElement(doc));
            }

            hasChanged = false;
            doc.Save(SpamReportingFile);
        }

        /// <summary>
        /// Builds the same document as Save but neither writes it nor touches hasChanged.
        /// </summary>
        System.Xml.XmlDocument GetServicesXML()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = doc.CreateElement("ReportingServices");
            doc.AppendChild(root);

            foreach (ReportingService a in serviceList)
            {
                root.AppendChild(a.ToXmlElement(doc));
            }

            return doc;
        }

        /// <summary>
        /// Opens the settings panel in the same way as EditService but loads no service, so it
        /// starts from the state ClearAll leaves.
        /// </summary>
        private void BtnAddService_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.ClearAll();
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.UpdateScale();
                App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.BindToLanguageFile();
                App.MWPSettings.MWPSpamTools.SpamReportingVisible = true;
                App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = Visibility.Hidden;
                App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = Visibility.Hidden;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Hidden;
            
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                
                
                
            }
        }
        
        private void BtnAddService_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering only shows the help text (setAsDefault false), so DefaultHelpInfo can bring
            // back the earlier default on mouse leave.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                                                    App.FindLanguageString(LanguageXMLSection, "AddServiceButton", "Help"), false);
        }


        private void BtnAddService_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus makes this help text the default until focus is lost and
            // LostFocus_ResetHelpInfo runs.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                                                    App.FindLanguageString(LanguageXMLSection, "AddServiceButton", "Help"), true);
  
        }
        private void BtnMoveUp_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same hover behaviour as the add button, using the move-up help text.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                                                    App.FindLanguageString(LanguageXMLSection, "ServiceOrder/MoveUp", "Help"), false);
  
        }

        private void BtnMoveUp_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus makes the move-up help text the default.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                                                    App.FindLanguageString(LanguageXMLSection, "ServiceOrder/MoveUp", "Help"), true);

        }


        private void BtnMoveDown_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hover help for the move-down button; it is not kept as the default.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                                                            App.FindLanguageString(LanguageXMLSection, "ServiceOrder/MoveDown", "Help"), false);
  
        }


        private void BtnMoveDown_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus makes the move-down help text the default.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                                                    App.FindLanguageString(LanguageXMLSection, "ServiceOrder/MoveDown", "Help"), true);

        }

        /// <summary>
        /// Runs before the checkbox toggles. Turning a service off passes through untouched.
        /// Turning one on is always marked handled, so the checkbox's own toggle never runs.
        /// Enabled is set only after both address checks pass, and the refresh then shows the new
        /// state.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;

            if (checkBox != null)
            {
                // Only respond when enabling a reporting service
                if (!checkBox.IsChecked.Value)
                {
                    // Each row's data context is the ReportingService it displays.
                    ReportingService service = checkBox.DataContext as ReportingService;

                    // Prevent a checked event (which will just be undone automatically), and setting hasChanagd to true
                    if (service != null)
                    {
                        // A failed address check leaves the service disabled; the warning has
                        // already been shown by CheckSpamCopEmail.
                        if(!CheckSpamCopEmail(service.EmailTo))
                        {
                            // Stop the change event from occurring on the checkbox, since we may disallow the setting of Enabled to true.
                            e.Handled = true;
                            return;
                        }

                        // False only when the user cancels the disclosure prompt for the fixed
                        // ACMA address; every other address passes.
                        if (CheckACMA(service.EmailTo))
                        {
                            service.Enabled = true;

                            // Make sure the ListBox updates to show the change, and set the hasChanged property to true for saving settings
                            LstBxServiceItems.Items.Refresh();
                            hasChanged = true;
                        }

                        // Stop the checkbox change
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for any other address, null included. For the one fixed ACMA submission
        /// address, it shows an agree-or-cancel prompt with fixed English text and returns false
        /// unless the user agrees.
        /// </summary>
        public bool CheckACMA(string email)
        {
            bool result = true;

            if (email != null && email.Equals("mailwasher@submit.spam.acma.gov.au", StringComparison.OrdinalIgnoreCase))
            {
                string message = "Be advised that the spam you report to the AMCA is not sent anonymously and may be shared amongst other regulatory services both nationally and internationally without your knowledge." + 
                                    "   We remind people to be cautious about who they report spam to and takes no responsibility for any emails which are incorrectly reported.";

                // Ask the user to agree to the warning
                MessagePrompt prompt = new MessagePrompt(App.MWPMainWindow, message, 
                                                            "Warning", "I _agree", 
                                                            "_Cancel", null, 
                                                            MessagePrompt.MessagePromptIcon.None)
                    { Height = 250 };

                // A cancelled or closed dialog is treated as refusal.
                if (!(bool)prompt.ShowDialog())
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Checks only addresses that contain the SpamCop name, ignoring case. If the user-id
        /// placeholder is still in the address, or the address does not start with submit or quick
        /// and end with the SpamCop spam domain, it shows a warning and returns false. For example,
        /// the default SpamCop service from CreateDefaultReportingServices still holds the
        /// placeholder, so enabling it unedited shows the invalid-UID prompt.
        /// </summary>
        public static bool CheckSpamCopEmail(string email)
        {
            bool result = true;

            // Check and warn, if SpamCop [UID] needed
            if (email != null && email.IndexOf("SpamCop", StringComparison.OrdinalIgnoreCase) > -1)
            {
                string section = null;

                // The placeholder check comes first, so an address that is still a template gets
                // the more specific message.
                if (email.Contains("[uid]"))
                {
                    section = LanguageXMLSection + "/Feedback/MessagePrompts/InvalidSpamCopUID";
                }
                else if (!((email.StartsWith("submit", StringComparison.OrdinalIgnoreCase) ||
                            email.StartsWith("quick")) &&
                            email.EndsWith("@spam.spamcop.net")))
                {
                    section = LanguageXMLSection + "/Feedback/MessagePrompts/InvalidSpamCopEmail";
                }

                if(section != null)
                {
                    result = false;

                    MessagePrompt prompt = new MessagePrompt(App.MWPMainWindow,
                                                            App.FindLanguageString(section, "Message"),
                                                            null,
                                                            App.FindLanguageString(section, "@OKText"),
                                                            null,
                                                            null,
                                                            MessagePrompt.MessagePromptIcon.Warning);
                    // The prompt has only an OK button, so its result is ignored and the method
                    // returns false in either case.
                    prompt.ShowDialog();
                }
            }

            return result;
        }

        #region Search Suggestions Functions

        /// <summary>
        /// Depth-first walk that appends each descendant before its own children. An exception
        /// inside one level's loop is swallowed there, so the walk goes on with the parent's next
        /// child.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    visualList.Add(childVisual);
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Collects the texts shown in the layout for search. EnumVisual flattens the tree, then
        /// each visual's text is taken from the property that fits its type. Combo box and list box
        /// items are added one at a time. Any exception, such as null content, ends the loop and
        /// keeps only the suggestions gathered so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);

            // Strore the added text here, to prevent duplicates
            string text = "";

            try
            {
                foreach (Visual t in visualList)
                {

                    if (t is Label)
                    {
                        text = ((Label)t).Content.ToString();
                    }

                    if (t is CheckBox)
                    {
                        text = ((CheckBox)t).Content.ToString();
                    }

                    if (t is GroupBox)
                    {
                        text = ((GroupBox)t).Header.ToString();
                    }

                    if (t is TextBlock)
                    {
                        text = ((TextBlock)t).Text.ToString();
                    }

                    if (t is RadioButton)
                    {
                        text = ((RadioButton)t).Content.ToString();
                    }

                    if (t is Button)
                    {
                        text = ((Button)t).Content.ToString();
                    }

                    if (t is TextBox)
                    {
                        text = ((TextBox)t).Text.ToString();
                    }

                    // Each ComboBoxItem's content or plain string item is added on its own; text
                    // is reset afterwards so the final check does not add the last item again.
                    if (t is ComboBox)
                    {
                        if (((ComboBox)t).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ComboBox)t).Items.Count; i++)
                            {
                                if (((ComboBox)t).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)((ComboBox)t).Items[i];
                                    if (item != null) text = item.Content.ToString();
                                }

                                else if (((ComboBox)t).Items[i] is string) text = ((ComboBox)t).Items[i].ToString();

                                if (!string.IsNullOrEmpty(text)) SearchSuggestions.Add(text);
                            }
                        }

                        // reset text as the run of the combo box is now complete.
                        text = "";
                    }
                    // Same item walk as for combo boxes; text is reset only when the list box had
                    // items.
                    if (t is ListBox)
                    {
                        if (((ListBox)t).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ListBox)t).Items.Count; i++)
                            {
                                if (((ListBox)t).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)((ListBox)t).Items[i];
                                    if (item != null) text = item.Content.ToString();
                                }

                                else if (((ListBox)t).Items[i] is string) text = ((ListBox)t).Items[i].ToString();

                                if (!string.IsNullOrEmpty(text)) SearchSuggestions.Add(text);
                            }

                            // reset text as the run of the list box is now complete.
                            text = "";
                        }
                    }

                    // Adds the text of a single-text control, skipping null or empty values.
                    if (!string.IsNullOrEmpty(text)) SearchSuggestions.Add(text);
                }
            }
            catch
            {
                ;
            }
        }
        #endregion

        /// <summary>
        /// Scales the whole layout evenly, so 1.25 draws everything at 125 percent. LayoutTransform
        /// is used so that the scaled size also changes layout, which a render transform would not
        /// do.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform xform = new ScaleTransform();
            xform.ScaleX = scale;
            xform.ScaleY = scale;

            TransformGroup group = new TransformGroup();
            group.Children.Add(xform);

            LayoutRoot.LayoutTransform = group;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                // Tells the main window that the spam reporting page of the settings section is
                // showing, passing both enum values as ints, and then updates the spam tools
                // shortcut buttons.
                App.MWPMainWindow.CheckSettingSelection((int)App.SpamToolsSettings.SpamReporting,
                                                         (int)App.MainWindowSettings.Settings);
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();
            }
        }
    }
}
