using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    ///  This class controls the settings in the spam settings tabs concerning FirstAlert.
    ///  It raises the UpdateHelpInfo event to update the help text.
    /// </summary>
    public partial class FirstAlert : UserControl
    {
        /// <summary>
        /// This constant represents the language xml data for this class
        /// </summary>
        private const String LanguageXMLSection = "Language/SettingsTab/SpamTools/FirstAlert";
        /// <summary>
        /// The Unsaved reminder text should be the same for all tabs
        /// </summary>
        private static String unsavedReminder;
        /// <summary>
        /// This control keeps track of whether this control has unsaved changes
        /// </summary>
        private bool isUnsaved;
        /// <summary>
        /// private bool to hold wether FA option has been set
        /// </summary>
        private static bool faEnabled;

        /// <summary>
        /// While set, the FA cache is not purged when settings are sent to the app.
        /// Cleared once settings have been loaded.
        /// </summary>
        private bool initialLoad;
        // minimum number of fetched lines of each email needed when FA is enabled
        public const int FAMinLines = 200;

        public static bool HideEmails { get { return hideEmails; } }
        public static bool AutoDelete { get { return autoDelete; } }
        static MailGridAndPreview.HideEmailOptions hideEmailOption;
        public static MailGridAndPreview.HideEmailOptions HideEmailOptions { get { return hideEmailOption; } }
        static bool hideEmails;
        static bool autoDelete;

        // ************************* Event Handlers *************************

        /// <summary>
        /// This event occurs when setting changes 
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;

        /// <summary>
        /// This event occurs when help info needs changing.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;


        private bool enableChangedEvents = true;
        public List<String> SearchSuggestions = new List<string>();
        List<Visual> visualList = new List<Visual>();


        /// <summary>
        /// Constractor
        /// </summary>
        public FirstAlert()
        {
            InitializeComponent();

        }//--- end of constructor ---


        /// <summary>
        /// This function binds UI texts to appropriate language file data
        /// </summary>
        public void BindToLanguageFile()
        {
            String toCapitalize = "";

            // The reminder text is static and shared by every instance, so it is only correct once
            // BindToLanguageFile has been called.
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");

            ChkUseFirstAlert.Content = App.FindLanguageString(LanguageXMLSection, "EnableOption", "@Text");
            toCapitalize = App.FindLanguageString(LanguageXMLSection, "EnableOption", "@Text");

            // Each header is shown in upper case; an empty or missing string is left unchanged.
            if (!string.IsNullOrEmpty(toCapitalize)) toCapitalize = toCapitalize.ToUpper();
            ChkUseFirstAlert.Content = toCapitalize;

            TxtBlkHideEmails.Text = App.FindLanguageString(LanguageXMLSection, "HideEmails", "@Text");
            TxtBlkAutoDelete.Text = App.FindLanguageString(LanguageXMLSection, "AutoDelete", "@Text");
            CmbBxItmHideDefault.Content = App.FindLanguageString(LanguageXMLSection, "HideEmails/Options/Default", "@Text");
            CmbBxItmHideAll.Content = App.FindLanguageString(LanguageXMLSection, "HideEmails/Options/All", "@Text");

            string firstAlertXMLSection = "Language/SettingsTab/SpamTools/FirstAlert/Cache";
            TxtBlcRecognized.Text = App.FindLanguageString(firstAlertXMLSection, "@Header");
            toCapitalize = App.FindLanguageString(firstAlertXMLSection, "@Header").ToUpper();

            if (!String.IsNullOrEmpty(toCapitalize)) toCapitalize = toCapitalize.ToUpper();
            TxtBlcRecognized.Text = toCapitalize;

            TxtBlkFACache.Text = App.FindLanguageString(firstAlertXMLSection, "@Text");

            LblMin.Content = App.FindLanguageString(firstAlertXMLSection, "Min", "@Text");
            LblMax.Content = App.FindLanguageString(firstAlertXMLSection, "Max", "@Text");

            BtnReset.Content = App.FindLanguageString(firstAlertXMLSection, "Reset", "@Text");

            toCapitalize = App.FindLanguageString(firstAlertXMLSection, "Reset", "@Text");

            if (!String.IsNullOrEmpty(toCapitalize)) toCapitalize = toCapitalize.ToUpper();
            BtnReset.Content = toCapitalize;

            SaveSettingsFirstAlert.BindToLanguageFile();

        }//--- end of function ---


        /// <summary>
        /// This event occurs whenever the setting is changed 
        /// it enable the save button again and display feedback to the user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SettingsChangedEvent(object sender, RoutedEventArgs e)
        {
            // While LoadSettings is filling the controls, enableChangedEvents is false and this
            // handler does nothing.
            if (enableChangedEvents)
            {
                if (SaveSettingsFirstAlert != null)
                {
                    SaveSettingsFirstAlert.SaveEnabled = true;

                    if (SaveSettingsFirstAlert != null)
                        DisplayUnsavedReminder();

                    if (SaveStateChanged != null)
                        SaveStateChanged(this, false);

                    // isUnsaved drives UserControl_Unloaded, which keeps the unsaved reminder
                    // visible when the user leaves the tab.
                    isUnsaved = true;
                }
            }
        }//--- end of function ---


        /// <summary>
        /// Getter for IsUnsaved
        /// </summary>
        public bool IsUnsaved
        {
            get
            {
                return isUnsaved;
            }
        }//--- end of property ---

        /// <summary>
        /// Getter for FAEnabled
        /// </summary>
        public static bool FAEnabled
        {
            get
            {
                return faEnabled;
            }
        }//--- end of property ---

        /// <summary>
        /// This function display unsaved reminder on the save control
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            SaveSettingsFirstAlert.FeedbackText = unsavedReminder;
            SaveSettingsFirstAlert.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }//--- end of method ---


        /// <summary>
        /// This function loads in and deisplays any Stored FA Settings in SpamToolSettings.xml
        /// </summary>
        public void LoadSettings(bool sendToApp)
        {
            //Do not enable events when loading in settings
            enableChangedEvents = false;

            //get xml document of stored settings
            XmlDocument xmlDoc = App.GetDocumentFromFile(SpamTools.SpamToolSettingsFile);

            //if document found
            if (xmlDoc != null)
            {
                //get node containing Fa settings
                XmlNode faNode = xmlDoc.SelectSingleNode("SpamToolSettings/FirstAlert");

                //If the Enable attribute exists 
                if (faNode != null)
                {
                    XmlNode attributeNode = faNode.Attributes.GetNamedItem("Enable");
                    if (attributeNode != null)
                    {
                        //Get node attribute
                        bool.TryParse(attributeNode.Value, out bool value);
                        ChkUseFirstAlert.IsChecked = value;

                        faEnabled = value;
                    }

                    // get cache setting attribute value
                    XmlNode cacheNode = faNode.Attributes.GetNamedItem("Cache");
                    if (cacheNode != null)
                    {
                        // A cache value that does not parse as a number leaves the slider at its
                        // current value, 3 by default.
                        if (double.TryParse(cacheNode.Value, out double cacheDays))
                            SldrCache.Value = cacheDays;
                    }
                    attributeNode = faNode.Attributes.GetNamedItem("HideEmails");
                    if (attributeNode != null)
                        if (bool.TryParse(attributeNode.Value, out hideEmails))
                            ChkBxHideEmails.IsChecked = hideEmails;
                    attributeNode = faNode.Attributes.GetNamedItem("HideEmailOption");
                    if (attributeNode != null)
                        if (Enum.TryParse(attributeNode.InnerText, true, out MailGridAndPreview.HideEmailOptions value))
                        {
                            hideEmailOption = value;
                            if (value == MailGridAndPreview.HideEmailOptions.All) CmbBxHideEmailsOption.SelectedItem = CmbBxItmHideAll;
                        }
                    attributeNode = faNode.Attributes.GetNamedItem("AutoDelete");
                    if (attributeNode != null)
                        if (bool.TryParse(attributeNode.Value, out autoDelete))
                            ChkBxAutoDelete.IsChecked = autoDelete;
                }
                //load settings into the app before we return anything
                if (sendToApp)
                    SendSettingsToApp();

                // The save button and unsaved flag are reset only when a settings file was found;
                // with no file the control keeps its XAML defaults.
                isUnsaved = false;
                SaveSettingsFirstAlert.SaveEnabled = false;
                SaveSettingsFirstAlert.FeedbackText = null;
            }
            // Change events are switched back on only after every control has been set, so loading
            // values into the checkboxes, combo box and slider never marks the page as unsaved.
            enableChangedEvents = true;
            initialLoad = false;
        }//--- end of method ---


        /// <summary>
        /// Event fires when save button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Cursor currentCursor = this.Cursor;
            // The previous cursor is restored after saving; an exception in Save would leave the
            // wait cursor in place.
            this.Cursor = Cursors.Wait;

            Save();

            this.Cursor = currentCursor;
        }//--- end of function ---

        /// <summary>
        /// save Fa Settings and tell the user we have done so
        /// </summary>
        public void Save()
        {

            // Load the current FA settings
            XmlDocument xmlDocument = App.GetDocumentFromFile(SpamTools.SpamToolSettingsFile);

            // if the document is there
            if (xmlDocument != null)
            {
                //Select the spam tool setting node
                XmlNode spamToolNode = xmlDocument.SelectSingleNode("SpamToolSettings");

                //In case we need to remove settings
                XmlNode toRemove = spamToolNode.SelectSingleNode("FirstAlert");
                //Create new fa based on modified settings
                XmlNode faNode = CreateFirstAlertNode(xmlDocument);

                //if we don't have FA node (new document)
                if (toRemove == null)
                {
                    //Append new node
                    spamToolNode.AppendChild(faNode);
                }
                else
                {
                    //Replace any old setting
                    spamToolNode.ReplaceChild(faNode, toRemove);
                }
            }
            else
            {
                //Otherwise create the document
                xmlDocument = new XmlDocument();

                //Create the root node
                XmlElement spamToolsNode = xmlDocument.CreateElement("SpamToolSettings");

                //Insert it into the document
                xmlDocument.AppendChild(spamToolsNode);

                //Add FA into it
                spamToolsNode.AppendChild(CreateFirstAlertNode(xmlDocument));
            }

            //Save the document
            xmlDocument.Save(SpamTools.SpamToolSettingsFile);

            //if FA is enabled, make sure enough lines of each email are fetched
            if (ChkUseFirstAlert.IsChecked.Value && CheckingMail.FetchLines < FAMinLines)
            {
                GeneralSettings.CheckingMailSettings.UpdateAfterFAEnabled();
            }
            // The engine receives the new settings only after the file has been written, so both
            // always hold the same values.
            SendSettingsToApp();

            //Update feedback text
            SaveSettingsFirstAlert.SaveEnabled = false;
            // Feedback is set after SendSettingsToApp, which catches its own errors, so "changes
            // saved" appears even if the engine update failed.
            SaveSettingsFirstAlert.FeedbackText = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            SaveSettingsFirstAlert.FeedbackColour = Brushes.Green;

            if (SaveStateChanged != null)
                SaveStateChanged(this, true);

            isUnsaved = false;

        }//--- end of function ---


        /// <summary>
        /// Sends FA knobs to the app
        /// </summary>
        private void SendSettingsToApp()
        {
            MWP_API.MWPapi mailAPI = App.MailAPI;
            XmlDocument xmlDocument = null; //Xmldocument of FA settings
            try
            {
                // load the FA rules configuration, to be modified from GUI settings
                xmlDocument = mailAPI.GetFirstAlertKnobsXml();

                if (xmlDocument != null)
                {
                    //Select the xml node containing FA settings
                    XmlNode fasNode = xmlDocument.SelectSingleNode("FAknobs");
                    XmlNode faNode = fasNode.SelectSingleNode("FAenable");

                    if (faNode != null)
                    {
                        //Update settings data
                        faNode.InnerText = faEnabled ? "1" : "0";
                    }

                    faNode = fasNode.SelectSingleNode("FAmaxCacheDays");
                    if (faNode != null)
                    {
                        // The slider snaps to whole days from 0 to 7, so "0" formatting gives a
                        // plain integer such as "3" rather than "3.0000", matching what the Cache
                        // attribute stores.
                        faNode.InnerText = SldrCache.Value.ToString("0");
                    }

                    // if cache is being cleared (ie cacheDays = 0) then the FA rules
                    // db/files should be removed...
                    if (!initialLoad && SldrCache.Value == 0)
                        mailAPI.PurgeFirstAlertCache();

                    faNode = fasNode.SelectSingleNode("FAcacheEnable");
                    if (faNode != null)
                    {
                        // Caching is switched off whenever the day count is 0 and on for any count
                        // from 1 to 7, so this flag always follows the slider value.
                        faNode.InnerText = (SldrCache.Value > 0) ? "1" : "0";
                    }
                    //Update service data 

                    XmlNode serviceNode = fasNode.SelectSingleNode("FAservices/FAservice");
                    if (serviceNode != null)
                    {
                        faNode = serviceNode.SelectSingleNode("FA_URL");
                        if (faNode != null)
                        {
                            faNode.InnerText = App.FAURL ?? "rules.service.example";
                        }
                        // FALogin is expected as "user;password"; the split takes the part before
                        // the first ';' as the user and the part after it as the password. For
                        // "a;b;c" the user is "a" and the password is "b".
                        if (App.FALogin != null && App.FALogin.IndexOf(';') > -1)
                        {
                            string[] auth = App.FALogin.Split(';');

                            faNode = serviceNode.SelectSingleNode("FA_User");
                            if (faNode != null)
                            {
                                faNode.InnerText = auth[0];
                            }
                            faNode = serviceNode.SelectSingleNode("FA_Pass");
                            if (faNode != null)
                            {
                                faNode.InnerText = auth[1];
                            }
                        }
                        else
                        {
                            // Default service login
                            faNode = serviceNode.SelectSingleNode("FA_User");
                            if (faNode != null)
                            {
                                faNode.InnerText = "FA_USERNAME_PLACEHOLDER";
                            }
                            faNode = serviceNode.SelectSingleNode("FA_Pass");
                            if (faNode != null)
                            {
                                faNode.InnerText = "FA_PASSWORD_PLACEHOLDER";
                            }
                        }
                    }

                    //Send data to the app
                    mailAPI.SetFirstAlertKnobsXml(xmlDocument);

                }//--- end of document exists check ---
            }//--- end of try ---
            catch (Exception e)
            {
                App.LogInfo("Error occurred while customising FA settings");

                if (xmlDocument != null)
                {
                    // The password node is overwritten with "***" before the whole knobs document
                    // is written to the log, so the logged XML never holds the real password.
                    XmlNode passNode = xmlDocument.SelectSingleNode("FAknobs/FAservices/FAservice/FA_Pass");
                    if (passNode != null)
                        passNode.InnerText = "***";
                    App.LogInfo(xmlDocument.OuterXml);
                }

                App.LogExceptionError(e);
            }//--- end of catch ---

        }//--- end of function ---

        /// <summary>
        /// This function create the FirstAlert node with the required settings for easy retrieval
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private XmlNode CreateFirstAlertNode(XmlDocument doc)
        {
            //Create FirstAlert node
            XmlElement faNode = doc.CreateElement("FirstAlert");

            //Set FirstAlert node attributes
            bool value = ChkUseFirstAlert.IsChecked.Value;
            // faEnabled, hideEmails, hideEmailOption and autoDelete are static, so building the
            // node also publishes the new values to the static getters read elsewhere in the app.
            faEnabled = value;
            faNode.SetAttribute("Enable", value.ToString());
            faNode.SetAttribute("Cache", SldrCache.Value.ToString("0"));
            hideEmails = ChkBxHideEmails.IsChecked.Value;
            faNode.SetAttribute("HideEmails", hideEmails.ToString());
            // Any selection other than the "All" item, including no selection, is stored as
            // MarkedForDelete.
            hideEmailOption = CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideAll ? MailGridAndPreview.HideEmailOptions.All : MailGridAndPreview.HideEmailOptions.MarkedForDelete;
            faNode.SetAttribute("HideEmailOption", hideEmailOption.ToString());
            autoDelete = ChkBxAutoDelete.IsChecked.Value;
            faNode.SetAttribute("AutoDelete", autoDelete.ToString());

            return faNode;
        }//--- end of function ---


        /// <summary>
        /// Event fires when control has bbeen unloaded 
        /// remove the feedback text because once the user moves to another tab it doesn't make sense
        /// for the feedback to persist (i.e "Changes saved.")
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            //Only remove feedback if unsaved changes don't exist
            if (!isUnsaved)
                SaveSettingsFirstAlert.FeedbackText = null;
        }//--- end of method ---

        /// <summary>
        /// Counts the digit characters in the text; null text gives 0.
        /// </summary>
        private int CountDigits(string text)
        {
            int count = 0;
            if (text != null)
                foreach (char c in text.ToCharArray())
                    if (char.IsDigit(c))
                        count++;
            return count;
        }
        private void SldrCache_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The text box may still be null while InitializeComponent sets the slider's initial
            // value of 3 and raises this event.
            if (TxtBxCacheTime != null)
                TxtBxCacheTime.Text = SldrCache.Value.ToString("0");
            // A slider change counts as a settings change, so moving it, typing a value or
            // pressing Reset all enable the save button.
            SettingsChangedEvent(sender, e);
        }

        private void TxtBxCacheTime_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string txt = e.Text;
            // Only a single digit per input is accepted; pasted text and multi-character
            // compositions are rejected, so the box cannot receive letters, signs or decimal
            // points by typing.
            if (txt != null && txt.Length == 1 && char.IsDigit(txt, 0))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void TxtBxCacheTime_LostFocus(object sender, RoutedEventArgs e)
        {
            SetSliderFromText(TxtBxCacheTime.Text);
            SaveSettingsFirstAlert.SaveButton.IsDefault = true;
            LostFocus_ResetHelpInfo(sender, e);
        }
        private void TxtBxCacheTime_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SetSliderFromText(TxtBxCacheTime.Text);
            }
        }
        private void SetSliderFromText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                if (double.TryParse(text, out double value))
                {
                    // Values above 7 are clamped to 7 and the text box is rewritten to show it;
                    // for example, typing "25" becomes 7. Values below 0 cannot be typed because
                    // the minus sign is rejected.
                    if (value > 7) 
                    {
                        value = 7;
                        TxtBxCacheTime.Text = value.ToString();
                    }
                    SldrCache.Value = value;
                }
                else
                {
                    // Text that does not parse is replaced with the current slider value; an empty
                    // box is left as it is and the slider is unchanged.
                    TxtBxCacheTime.Text = SldrCache.Value.ToString();
                }
            }
        }

        private void TxtBxCacheTime_GotFocus(object sender, RoutedEventArgs e)
        {
            // The save button stops being the default button while typing, so pressing Return
            // applies the typed value to the slider instead of saving; it becomes the default
            // again on LostFocus.
            SaveSettingsFirstAlert.SaveButton.IsDefault = false;
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                      App.FindLanguageString(LanguageXMLSection, "Cache", "Help"), true);
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // 3 days is the same default as the slider's initial Value in the XAML.
            SldrCache.Value = 3;
        }
        /// <summary>
        /// Event used to invoke event UpdateHelpInfo
        /// </summary>
        /// <param name="modType"></param>
        /// <param name="text"></param>
        /// <param name="setAsDefault"></param>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType,
                                            string text,
                                            bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }//--- end of method ---


        /// <summary>
        /// Event used to set default helo info text
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }//--- end of event ---


        /// <summary>
        /// This function returns the help info text into default state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }//--- end of method ---


        private void ChkUseFirstAlert_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "EnableOption", "Help"), false);
        }

        private void SldrCache_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Cache", "Help"), false);
        }
        private void BtnReset_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Cache/Reset", "Help"), false);
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The checkbox is refreshed from the static faEnabled each time the control loads, so
            // the page shows the last value that was saved or loaded.
            ChkUseFirstAlert.IsChecked = faEnabled;

            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // Toggle Shortcuts buttons in Spam Tools
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();

                FontFamily interSemibold = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
                // The semibold face is applied only when the main window uses the Inter UI font,
                // so the header matches the rest of the window.
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlcRecognized.FontFamily = interSemibold;
                }

                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, 4);
            }
        }

        private void ChkBxHideEmails_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "HideEmails", "Help"), false);
        }

        private void CmbBxHideEmailsOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChangedEvent(sender, e);
        }
        private void CmbBxHideEmailsOption_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "HideEmails/Options", "Help"), false);
        }
        private void ChkBxAutoDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AutoDelete", "Help"), false);
        }

        // SearchSuggestions methods
        // ------------------------
        // The EnumVisual method recursively finds all the UI elements 
        // available within this UserControl 
        // ------------------------        
        void EnumVisual(Visual myVisual)
        {
            try
            {
                // Every descendant is added in depth-first order; any exception stops the walk
                // silently and leaves the list partly filled.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);

                    // Recursively explore visual tree...                 
                    EnumVisual(childVisual);
                }
            }
            catch { }
        }
        // ------------------------
        // The UpdateSearchSuggestions method finds all the UI elements 
        // and adds their contents to the SearchSuggestions list. This list 
        // is exposed to the SettingsSearchBar user control (OptionSearchControl), 
        // which provides search functionality for SpamAdvScreen Settings Window
        // ------------------------        
        public void UpdateSearchSuggestions()
        {
            // Both lists are cleared first so that repeated calls do not add duplicate
            // suggestions.
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);
            string searchText = "";
            try
            {
                foreach (Visual visual in visualList)
                {
                    // searchText is not reset between elements, so an element that matches none of
                    // these types adds the previous element's text again; the checks are not
                    // exclusive, so a later matching type overwrites an earlier one.
                    if (visual is Label)
                    {
                        searchText = (visual as Label).Content.ToString();
                    }
                    if (visual is CheckBox)
                    {
                        searchText = (visual as CheckBox).Content.ToString();
                    }
                    if (visual is GroupBox)
                    {
                        searchText = (visual as GroupBox).Header.ToString();
                    }
                    if (visual is TextBlock)
                    {
                        searchText = (visual as TextBlock).Text.ToString();
                    }
                    if (visual is RadioButton)
                    {
                        searchText = (visual as RadioButton).Content.ToString();
                    }
                    if (visual is Button)
                    {
                        searchText = (visual as Button).Content.ToString();
                    }
                    if (visual is TextBox)
                    {
                        searchText = (visual as TextBox).Text.ToString();
                    }
                    if (visual is ComboBox)
                    {
                        // Each combo box item is added separately, and searchText is cleared
                        // afterwards so that the last item is not added again by the check below.
                        if ((visual as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (visual as ComboBox).Items.Count; i++)
                            {
                                if ((visual as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem cBoxitem = (ComboBoxItem)(visual as ComboBox).Items[i];
                                    if (cBoxitem != null)
                                    {
                                        searchText = cBoxitem.Content.ToString();
                                    }
                                }
                                else if ((visual as ComboBox).Items[i] is string)
                                {
                                    searchText = (visual as ComboBox).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(searchText))
                                {
                                    SearchSuggestions.Add(searchText);
                                }
                            }
                        }
                        searchText = "";
                    }
                    if (visual is ListBox && (visual as ListBox).Items.Count > 0)
                    {
                        for (int i = 0; i < (visual as ListBox).Items.Count; i++)
                        {

                            if ((visual as ListBox).Items[i] is ListBoxItem)
                            {
                                ListBoxItem lBoxitem = (ListBoxItem)(visual as ListBox).Items[i];
                                if (lBoxitem != null)
                                {
                                    searchText = lBoxitem.Content.ToString();
                                }
                            }
                            else if ((visual as ListBox).Items[i] is string)
                            {
                                searchText = (visual as ListBox).Items[i].ToString();
                            }
                            if (!String.IsNullOrEmpty(searchText))
                            {
                                SearchSuggestions.Add(searchText);
                            }
                        }
                        searchText = "";
                    }
                    // Any exception, such as a control whose Content is null, ends the scan and
                    // keeps the suggestions collected so far.
                    if (!String.IsNullOrEmpty(searchText))
                    {
                        SearchSuggestions.Add(searchText);
                    }
                }
            }
            catch { }
        }
        // ------------------------
        /// The UpdateScale method changes scale based on screen resolution
        /// to best fit SettingsWindow layout for different sized screens,
        /// used in conjunction with ControlScale.cs class and triggered when 
        /// User changes screen resolution.
        // ------------------------ 
        public void UpdateScale(double scale)
        {
            // The scale is applied as a LayoutTransform rather than a RenderTransform, so the grid
            // is measured at the scaled size and the surrounding layout makes room for it. For
            // example, a scale of 1.25 makes the 200-pixel slider take up 250 pixels.
            ScaleTransform scaler = new ScaleTransform();
            scaler.ScaleX = scale;
            scaler.ScaleY = scale;
            TransformGroup group = new TransformGroup();
            group.Children.Add(scaler);
            LayoutRoot.LayoutTransform = group;
        }
    }//--- end of class ---


}//--- end of namespace ---
