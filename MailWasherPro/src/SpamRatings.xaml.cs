using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.IO;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SpamRatings.xaml
    /// </summary>
    public partial class SpamRatings : UserControl
    {
        #region global variables

        /// <summary>
        /// Boolean stops saved change and unsaved changed activaitons from
        /// being invoked when loading the settings
        /// </summary>
        private bool enableChangedEvents = true;

        // This document is shared among all SpamRatings instances,
        // to allow sharing the values between all SpamRatings instances
        private static XmlDocument spamToolsDocument;

        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/SpamRatings";

        // reminder shown when there are unsaved changes
        private static string unsavedReminder;

        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        
        //used to track if changes are unsaved
        private bool isUnsaved;

        // Auto delete values above this threshold show a warning
        private const int AutoDeleteWarningThreshold = -50;

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// this event notifies subscribed methods when the burger icons save button
        /// becomes inactive in respons to the setting being saved or activated
        /// due to some setting becomming unsaved
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;

        #endregion

        /// <summary>
        /// Initializes the SpamRatings class and associated components.
        /// Initializes the spam tools document, sets the default auto delete value,
        /// initializes the sliders, attaches save settings controls, and loads the settings
        /// </summary>
        public SpamRatings()
        {
            // The document is static but rebuilt by every constructor, so all SpamRatings
            // instances share whichever copy the most recent instance loaded or created.
            spamToolsDocument = new XmlDocument();

            // Any read or parse failure falls back to a fresh default document, which
            // CreateNewSpamToolsDocument also writes over the settings file.
            try 
            {
                if (File.Exists(SpamTools.SpamToolSettingsFile))
                {
                    App.LogInfo("Loading spam tools document");
                    spamToolsDocument.Load(SpamTools.SpamToolSettingsFile);
                    App.LogInfo("Successfully loaded spam tools document");
                }
                else
                {
                    App.LogInfo("No spam tool settings found, generating defaults");

                    CreateNewSpamToolsDocument();
                }
            }
            catch(Exception ex)
            {
                App.LogInfo("No valid spam tool settings found, generating defaults");
                App.LogExceptionError(ex);
                CreateNewSpamToolsDocument();
            }

            // InitializeComponent runs after the document exists because LoadSettings, called
            // later in this constructor, reads it into the named controls.
            InitializeComponent();

            // These are set before InitSliders attaches SldrAutoDelete_ValueChanged, so this first
            // value neither marks the panel unsaved nor updates the text box; the text is set by
            // hand for that reason.
            SldrAutoDelete.Value = -200;
            TxtBxAutoDeleteValue.Text = (-200).ToString();

            // Order matters: InitSliders hooks the change handlers, AttachSaveSettingsControls
            // fills BtnSave and TxtBlkFeedback, and LoadSettings needs both because it writes to
            // them.
            InitSliders();
            AttachSaveSettingsControls();
            // If the stored auto delete value is also -200, LoadSettings causes no ValueChanged,
            // so the warning icon is set again in UserControl_Loaded.
            LoadSettings();
        }


        #region Set up sliders

        /// <summary>
        /// Initialize all sliders
        /// </summary>
        private void InitSliders()
        {
            // Set the default values
            SpmRtngSldrBlackList.DefaultValue = -200;
            // These defaults match those written by CreateNewSpamToolsDocument and the fallbacks
            // in LoadSettings: -200, -150 and -50.
            SpmRtngSldrFirstAlert.DefaultValue = -150;
            SpmRtngSldrOrigin.DefaultValue = -50;

            // Set a delegate to be invoked when any change is detected on any SpamRatingSlider
            SpmRtngSldrBlackList.SliderChanged += SettingsChangedHandler;
            // The reset button and slider inside each SpamRatingSlider get the same help-text
            // wiring that the XAML gives to the friends list and auto delete controls.
            SpmRtngSldrBlackList.BtnReset.MouseEnter += BtnResetBL_MouseEnter;
            SpmRtngSldrBlackList.BtnReset.MouseLeave += DefaultHelpInfo;
            SpmRtngSldrBlackList.BtnReset.GotFocus += BtnResetBL_GotFocus;
            SpmRtngSldrBlackList.BtnReset.LostFocus += LostFocus_ResetHelpInfo;
            SpmRtngSldrBlackList.SldrSpamTool.MouseEnter += SldrBlacklist_MouseEnter;
            SpmRtngSldrBlackList.SldrSpamTool.MouseLeave += DefaultHelpInfo;

            SpmRtngSldrFirstAlert.SliderChanged += SettingsChangedHandler;
            SpmRtngSldrFirstAlert.BtnReset.MouseEnter += BtnResetFA_MouseEnter;
            SpmRtngSldrFirstAlert.BtnReset.MouseLeave += DefaultHelpInfo;
            SpmRtngSldrFirstAlert.BtnReset.GotFocus += BtnResetFA_GotFocus;
            SpmRtngSldrFirstAlert.BtnReset.LostFocus += LostFocus_ResetHelpInfo;
            SpmRtngSldrFirstAlert.SldrSpamTool.MouseEnter += SldrFirstAlert_MouseEnter;
            SpmRtngSldrFirstAlert.SldrSpamTool.MouseLeave += DefaultHelpInfo;

            SpmRtngSldrOrigin.SliderChanged += SettingsChangedHandler;
            SpmRtngSldrOrigin.BtnReset.MouseEnter += BtnResetRBL_MouseEnter;
            SpmRtngSldrOrigin.BtnReset.MouseLeave += DefaultHelpInfo;
            SpmRtngSldrOrigin.BtnReset.GotFocus += BtnResetRBL_GotFocus;
            SpmRtngSldrOrigin.BtnReset.LostFocus += LostFocus_ResetHelpInfo;
            SpmRtngSldrOrigin.SldrSpamTool.MouseEnter += SldrRBL_MouseEnter;
            SpmRtngSldrOrigin.SldrSpamTool.MouseLeave += DefaultHelpInfo;

            // This is hooked in code, not XAML, so that the constructor's first assignment of -200
            // runs before any handler is attached.
            SldrAutoDelete.ValueChanged += SldrAutoDelete_ValueChanged;
        }

        /// <summary>
        /// Attach the save and feedback controls to the save settings button and textblock
        /// </summary>
        private void AttachSaveSettingsControls()
        {
            // BtnSave and TxtBlkFeedback stay null until this runs, which is why
            // SettingsChangedHandler and UserControl_Unloaded check them for null.
            BtnSave = SaveSettingsSpamRatings.SaveButton;
            BtnSave.Click += BtnSave_Click;
            TxtBlkFeedback = SaveSettingsSpamRatings.Feedback; 
        }
 


        #endregion

        #region Settings Change

        /// <summary>
        /// Bind the text content to the language file.
        /// Customizes various UI elements with language-specific strings such as titles,
        /// button contents, and feedback messages based on the
        /// selected language
        /// 
        ///  Note that this method is invoked by the burger icon buttons
        /// </summary>
        public void BindToLanguageFile()
        {
            string title = "";
            // The title and the reset button captions are upper-cased; a null or empty lookup is
            // left as it is rather than calling ToUpper on it.
            title = App.FindLanguageString(LanguageXMLSection, "@Text");
            if (!string.IsNullOrEmpty(title)) {
                title = title.ToUpper();
            }
            txtblkTitle.Text = title;
            TxtBlcFriendsList.Text = App.FindLanguageString(LanguageXMLSection, "FriendsList", "@Text");

            BtnResetFL.Content = App.FindLanguageString(LanguageXMLSection, "FriendsList/Reset", "@Text");
            title = App.FindLanguageString(LanguageXMLSection, "FriendsList/Reset", "@Text");
            if (!string.IsNullOrEmpty(title)) {
                title = title.ToUpper();
            }
            BtnResetFL.Content = title;


            SpmRtngSldrBlackList.HeaderText = App.FindLanguageString(LanguageXMLSection, "Blacklist", "@Text");
            SpmRtngSldrBlackList.ResetText = App.FindLanguageString(LanguageXMLSection, "Blacklist/Reset", "@Text");

            SpmRtngSldrFirstAlert.HeaderText = App.FindLanguageString(LanguageXMLSection, "FirstAlert", "@Text");
            SpmRtngSldrFirstAlert.ResetText = App.FindLanguageString(LanguageXMLSection, "FirstAlert/Reset", "@Text");

            SpmRtngSldrOrigin.HeaderText = App.FindLanguageString(LanguageXMLSection, "RBL", "@Text");
            SpmRtngSldrOrigin.ResetText = App.FindLanguageString(LanguageXMLSection, "RBL/Reset", "@Text");

            TxtBlkAutoDelete.Text = App.FindLanguageString(LanguageXMLSection, "AutoDelete", "@Text");
            TxtBlkAutoDeleteWarning.Text = App.FindLanguageString(LanguageXMLSection, "AutoDelete", "Warning");
            BtnResetAutoDelete.Content = App.FindLanguageString(LanguageXMLSection, "AutoDelete/Reset", "@Text");
            title = App.FindLanguageString(LanguageXMLSection, "AutoDelete/Reset", "@Text");

            if (!string.IsNullOrEmpty(title)) {
                title = title.ToUpper();
            }

            BtnResetAutoDelete.Content = title;
            BtnSave.Content = App.FindLanguageString(LanguageXMLSection, "SaveButton", "@Text");
            // unsavedReminder is static, so every instance shows the text set by the latest call
            // here.
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            SaveSettingsSpamRatings.BindToLanguageFile();
        }

        /// <summary>
        /// Create a valid default spamToolsDocument
        /// </summary>
        private void CreateNewSpamToolsDocument()
        {
            // The element names created here are the paths that LoadSettings and
            // UpdateSpamToolsDocument read, under SpamToolSettings/SpamRatings.
            System.Xml.XmlElement spamToolSettings = spamToolsDocument.CreateElement("SpamToolSettings");
            spamToolsDocument.AppendChild(spamToolSettings);

            System.Xml.XmlElement spamRatings = spamToolsDocument.CreateElement("SpamRatings");
            spamToolSettings.AppendChild(spamRatings);

            System.Xml.XmlElement friendsList = spamToolsDocument.CreateElement("FriendsListWeight");
            // Friends list weight is stored positive; the other weights and the auto delete
            // threshold are stored negative.
            friendsList.InnerText = 200.ToString();
            spamRatings.AppendChild(friendsList);


            System.Xml.XmlElement blackList = spamToolsDocument.CreateElement("BlacklistWeight");
            blackList.InnerText = (-200).ToString();
            spamRatings.AppendChild(blackList);

            System.Xml.XmlElement firstAlert = spamToolsDocument.CreateElement("FirstAlert");
            firstAlert.InnerText = (-150).ToString();
            spamRatings.AppendChild(firstAlert);

            System.Xml.XmlElement RBL = spamToolsDocument.CreateElement("RBL");
            RBL.InnerText = (-50).ToString();
            spamRatings.AppendChild(RBL);

            System.Xml.XmlElement autoDelete = spamToolsDocument.CreateElement("AutoDelete");
            // Auto delete starts disabled; the Enable attribute holds "True" or "False" as written
            // by Boolean.ToString.
            autoDelete.SetAttribute("Enable", Boolean.FalseString);
            autoDelete.InnerText = (-200).ToString();
            spamRatings.AppendChild(autoDelete);

            // The defaults are saved at once, so a missing or unreadable file is replaced with a
            // valid one the first time the control is built.
            spamToolsDocument.Save(SpamTools.SpamToolSettingsFile);
        }


        #endregion

        #region Settings

        /// <summary>
        /// Updates the spam filter values based on the current settings.
        /// Handles the click event of the Save button in the SpamRatings UserControl.
        /// Changes the cursor to "Wait" while saving, then restores the original cursor.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor covers both the file write and the inbox refresh, and the earlier
            // cursor is restored afterwards.
            Cursor burgerInitialCursor = Cursor;
            Cursor = Cursors.Wait;
            
            Save();
            // The inbox rows are refreshed after Save because Save has just pushed the new weights
            // into FilterWeights.
            App.MWPMainWindow.UpdateInboxTableRows();

            Cursor = burgerInitialCursor;
        }

        /// <summary>
        /// This method updates the spamToolsDocument, saves it to a file, updates the feedback text,
        /// and disables the BtnSave button.
        /// </summary>
        public void Save()
        {
            // The document is updated before it is written, so the file always holds the current
            // slider values.
            UpdateSpamToolsDocument();
            spamToolsDocument.Save(SpamTools.SpamToolSettingsFile);

            TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            TxtBlkFeedback.Foreground = Brushes.Green;
            BtnSave.IsEnabled = false;

            // true tells subscribers that everything is saved and the burger save button can be
            // disabled; SettingsChangedHandler sends false.
            SaveStateChanged?.Invoke(this, true);

            isUnsaved = false;
        }

        /// <summary>
        /// Updates the spamToolsDocument XML document with the current spam rating values.
        /// </summary>
        private void UpdateSpamToolsDocument()
        {
            // The SpamRatings node is assumed to exist, since the constructor always loads or
            // creates the document.
            XmlNode spamRatingsNode = spamToolsDocument.SelectSingleNode("SpamToolSettings/SpamRatings");
            XmlNode friendsListNode = spamRatingsNode.SelectSingleNode("FriendsListWeight");

            // The friends slider snaps to whole ticks, so rounding only removes floating point
            // noise: 199.9999 gives 200.
            int friendsListValue = (int)Math.Round(SldrFriendsList.Value);
            // Each missing element is created on demand, so a file that lacks some entries is
            // completed on the next save.
            if (friendsListNode == null) {
                friendsListNode = spamToolsDocument.CreateElement("FriendsListWeight");
                spamRatingsNode.AppendChild(friendsListNode);
            }
            friendsListNode.InnerText = friendsListValue.ToString();
            // FilterWeights is updated together with the document, so the weights in use match
            // what was written.
            FilterWeights.FriendsListWeight = friendsListValue;

            XmlNode blackList = spamRatingsNode.SelectSingleNode("BlacklistWeight");
            int blacklistValue = SpmRtngSldrBlackList.SliderValue;
            if (blackList == null) {
                blackList = spamToolsDocument.CreateElement("BlacklistWeight");
                spamRatingsNode.AppendChild(blackList);
            }
            blackList.InnerText = blacklistValue.ToString();
            FilterWeights.BlacklistWeight = blacklistValue;

            // *** FIRST ALERT
            XmlNode firstAlertNode = spamRatingsNode.SelectSingleNode("FirstAlert");
            int firstAlertValue = SpmRtngSldrFirstAlert.SliderValue;
            if (firstAlertNode == null) {
                firstAlertNode = spamToolsDocument.CreateElement("FirstAlert");
                spamRatingsNode.AppendChild(firstAlertNode);
            }

            firstAlertNode.InnerText = firstAlertValue.ToString();
            FilterWeights.FirstAlertWeight = firstAlertValue;

            // *** RBL
            XmlNode rblListNode = spamRatingsNode.SelectSingleNode("RBL");
            int rblValue = SpmRtngSldrOrigin.SliderValue;
            if (rblListNode == null) {
                rblListNode = spamToolsDocument.CreateElement("RBL");
                spamRatingsNode.AppendChild(rblListNode);
            }

            rblListNode.InnerText =  rblValue.ToString();
            FilterWeights.RBLWeight = rblValue;

            // *** AUTODELETE
            bool autoDeleteEnabled = ChkBxAutoDelete.IsChecked.Value;
            // "as XmlElement" is used because SetAttribute exists only on XmlElement.
            XmlElement autoDeleteElem = spamRatingsNode.SelectSingleNode("AutoDelete") as XmlElement;
            // A plain cast truncates toward zero, e.g. -120.6 gives -120; with tick snapping the
            // value is normally a whole number.
            int autoDeleteValue = (int)SldrAutoDelete.Value;

            if (autoDeleteElem == null) {
                autoDeleteElem = spamToolsDocument.CreateElement("AutoDelete");
                spamRatingsNode.AppendChild(autoDeleteElem);
            }

            // Boolean.ToString writes "True" or "False", which Boolean.TryParse reads back in
            // LoadSettings.
            autoDeleteElem.SetAttribute("Enable", autoDeleteEnabled.ToString());
            autoDeleteElem.InnerText = autoDeleteValue.ToString();
            // When auto delete is off, FilterWeights gets 0 and the threshold stays only in the
            // file, so turning it on again restores the old value.
            FilterWeights.AutoDeleteValue = autoDeleteEnabled ? autoDeleteValue : 0;
        }

        /// <summary>
        /// This method loads the spam rating settings from the XML document and updates the UI accordingly.
        /// </summary>
        public void LoadSettings()
        {
            // Loading assumes the same node layout that CreateNewSpamToolsDocument writes.
            XmlNode spamRatingsNode = spamToolsDocument.SelectSingleNode("SpamToolSettings/SpamRatings");

            XmlNode friendsListNode = spamRatingsNode.SelectSingleNode("FriendsListWeight");
            // Change events are suppressed while the controls are filled, so loading does not
            // enable the save button or show the unsaved reminder; they are switched back on at
            // the end.
            enableChangedEvents = false;
            if (friendsListNode != null) 
            {
                double userValue;
                // If parsing fails, userValue is 0, so unreadable text becomes a weight of 0
                // instead of the default.
                double.TryParse(friendsListNode.InnerText, out userValue);
                
                // The friends list weight is kept non-negative: a stored "-150" loads as 150.
                if (userValue < 0) {
                    userValue = -userValue;
                }

                SldrFriendsList.Value = userValue;
                // The cast truncates, e.g. 120.7 gives 120, while the slider keeps the double.
                FilterWeights.FriendsListWeight = (int)userValue;
            }
            else {
                // When the element is missing, the slider and FilterWeights both get the default
                // of 200.
                SldrFriendsList.Value = FilterWeights.FriendsListWeight = 200;
            }

            XmlNode blackListNode = spamRatingsNode.SelectSingleNode("BlacklistWeight");
            if (blackListNode != null) {
                int blacklistWeight;
                // A failed parse leaves 0 here as well.
                int.TryParse(blackListNode.InnerText, out blacklistWeight);
                
                // Blacklist, first alert and origin weights are kept non-positive: a stored "200"
                // loads as -200.
                if (blacklistWeight > 0) {
                    blacklistWeight = -blacklistWeight;
                }

                SpmRtngSldrBlackList.SliderValue = blacklistWeight;
                FilterWeights.BlacklistWeight = blacklistWeight;
            }
            else {
                SpmRtngSldrBlackList.SliderValue = FilterWeights.BlacklistWeight = -200;
            }

            XmlNode firstAlertNode = spamRatingsNode.SelectSingleNode("FirstAlert");
            if (firstAlertNode != null) {
                int firstAlertWeight;
                int.TryParse(firstAlertNode.InnerText, out firstAlertWeight);
                
                if (firstAlertWeight > 0) {
                    firstAlertWeight = -firstAlertWeight;
                }

                SpmRtngSldrFirstAlert.SliderValue = firstAlertWeight;
                FilterWeights.FirstAlertWeight = firstAlertWeight;
            }
            else {
                SpmRtngSldrFirstAlert.SliderValue = FilterWeights.FirstAlertWeight = -150;
            }

            XmlNode rblListNode = spamRatingsNode.SelectSingleNode("RBL");
            if (rblListNode != null) {
                int rblWeight;  
                int.TryParse(rblListNode.InnerText, out rblWeight);
                
               if (rblWeight > 0) {
                    rblWeight = -rblWeight;
               }

                SpmRtngSldrOrigin.SliderValue = rblWeight;
                FilterWeights.RBLWeight = rblWeight;
            }
            else {
                SpmRtngSldrOrigin.SliderValue = FilterWeights.RBLWeight = -50;
            }

            XmlNode autoDeleteNode = spamRatingsNode.SelectSingleNode("AutoDelete");
            if (autoDeleteNode != null) {
                bool autoDeleteEnabled = false;
                // A missing Enable attribute, or one that does not parse, leaves auto delete
                // disabled.
                XmlNode autoDeleteEnableNode = autoDeleteNode.Attributes.GetNamedItem("Enable");
               
                if (autoDeleteEnableNode != null)
                    Boolean.TryParse(autoDeleteEnableNode.Value, out autoDeleteEnabled);

                int autoDeleteValue;
                // Text that does not parse gives 0, and the slider range of -500 to 0 then holds
                // it at 0.
                int.TryParse(autoDeleteNode.InnerText, out autoDeleteValue);

                ChkBxAutoDelete.IsChecked = autoDeleteEnabled;
                SldrAutoDelete.Value = autoDeleteValue;
                
                // When disabled, FilterWeights.AutoDeleteValue is left as it is here, unlike
                // UpdateSpamToolsDocument, which writes 0.
                if (autoDeleteEnabled == true)
                    FilterWeights.AutoDeleteValue = autoDeleteValue;
            }
            else {
                ChkBxAutoDelete.IsChecked = false;
                SldrAutoDelete.Value = -200;
                // The text box is set directly as well, because ValueChanged does not fire if the
                // slider already holds -200.
                TxtBxAutoDeleteValue.Text = (-200).ToString();
            }

            // After a load the panel counts as saved: the save button is disabled and the feedback
            // cleared before change events are turned back on.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            enableChangedEvents = true;
        }

        /// <summary>
        /// invoked when a setting that needs saving is changed
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for a routed event</param>
        private void SettingsChangedHandler(object sender, RoutedEventArgs e)
        {
            // This returns early while LoadSettings is filling the controls.
            if (enableChangedEvents == false) {
                return;
            }

            // The null checks cover calls made before AttachSaveSettingsControls, for example
            // ValueChanged on the friends slider, which is wired in XAML and can fire during
            // InitializeComponent.
            if (TxtBlkFeedback != null) {
                DisplayUnsavedReminder();
            }

            if (BtnSave != null) {
                BtnSave.IsEnabled = true;
            }

            // false tells subscribers there are unsaved changes; isUnsaved keeps the feedback from
            // being cleared when the control is unloaded.
            SaveStateChanged?.Invoke(this, false);
            isUnsaved = true;
        }

        /// <summary>
        /// Displays a reminder message indicating that there are unsaved changes.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            TxtBlkFeedback.Text = unsavedReminder;
            TxtBlkFeedback.Foreground = EmailAccountSettingsTabLayout.UnsavedColour;
        }
        #endregion

        #region Slider control events


        /// <summary>
        /// Empty handler for the Initialized event of the user control
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for the event</param>
        private void UserControl_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handle the Slider.ValueChanged of the friends list slider and call the
        /// SettingsChangedHandler
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for the value changed event</param>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The friends list slider is wired to this in XAML; the SpamRatingSlider controls
            // report changes through SliderChanged instead.
            SettingsChangedHandler(sender, e);
        }

        /// <summary>
        /// Resets the value of the slider SldrFriendsList to 200
        /// Handle the reset button click
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for a routed event</param>
        private void BtnResetFL_Click(object sender, RoutedEventArgs e)
        {
           // Setting the value raises ValueChanged, so a reset marks the panel unsaved unless it
           // already holds 200.
           SldrFriendsList.Value = 200;
        }

        #endregion

        #region Set HelpInfo

        /// <summary>
        /// Invokes the UpdateHelpInfo event with the specified parameters.
        /// </summary>
        /// <param name="modType">The type of modification performed in the help information event.</param>
        /// <param name="text">The text to be displayed in the help information event.</param>
        /// <param name="setAsDefault">A boolean value indicating whether the help information event should be set as the default.</param>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, 
                                              bool setAsDefault)
        {
           // setAsDefault is true for focus events and false for mouse hover, so keyboard focus
           // can set the help text that remains in place.
           UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        /// <summary>
        /// Restores the helpInfo to default text
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for an input device event that occurs when the mouse pointer leaves the bounds of an element</param>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            // Mouse leave sends Default, while focus loss in LostFocus_ResetHelpInfo sends Reset,
            // so the two go back to different help texts.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, 
            null, false);
        }

        /// <summary>
        /// Handle the lost focus event by restoring the helpInfo to default text
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for a routed event</param>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset,
            null, false);
        }

        /// <summary>
        /// Displays the help information about the "Reset" button for the friends list when the mouse enters the button area.
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnResetFL_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "FriendsList/Reset", "Help"), false);
        }

        /// <summary>
        /// Invoke the update help info delegate when the reset button for the friends list has focus
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetFL_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
            App.FindLanguageString(LanguageXMLSection, "FriendsList/Reset", "Help"), true);
        }

        /// <summary>
        /// Invokes the update help info delegate when the mouse enters the reset button for the blacklist.
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnResetBL_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "Blacklist/Reset", "Help"), false);
        }

        /// <summary>
        /// When the reset button of the blacklist slider gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetBL_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "Blacklist/Reset", "Help"), true);
        }

        /// <summary>
        /// When the mouse enters the reset button of the first alert slider
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnResetFA_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "FirstAlert/Reset", "Help"), false);
        }

        /// <summary>
        /// When the reset button of the first alert slider gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetFA_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "FirstAlert/Reset", "Help"), true);
        }

         /// <summary>
         /// When the mouse enters the reset button of the realtime blackhole list slider
        /// the update help info delegate is invoked
         /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnResetRBL_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "RBL/Reset", "Help"), false);
           
        }

        /// <summary>
        /// When the reset button of the realtime blackhole list slider gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetRBL_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "RBL/Reset", "Help"), true);
        }

        /// <summary>
        /// When the mouse enters the auto delete checkbox
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void ChkBxAutoDelete_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "AutoDelete/Checkbox", "Help"), false);
        }

        /// <summary>
        /// When the auto delete checkbox gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void ChkBxAutoDelete_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "AutoDelete/Checkbox", "Help"), true);
        }

        /// <summary>
        /// When the mouse enters the reset button of the auto delete slider
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnResetAutoDelete_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
            App.FindLanguageString(LanguageXMLSection, "AutoDelete/Reset", "Help"), false);
        }

        /// <summary>
        /// When the reset button of the auto delete slider gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetAutoDelete_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "AutoDelete/Reset", "Help"), true);
        }

        /// <summary>
        /// When the mouse enters the save button
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured or
        /// when a mouse button is pressed.</param>
        private void BtnSave_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "SaveButton", "Help"), false);
        }

        /// <summary>
        /// When the save button gains the focus
        /// the update help info delegate is invoked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnSave_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "SaveButton", "Help"), true);
        }

        /// <summary>
        /// The control is unloaded when another spam tool control is loaded; the feedback text is cleared
        /// only if there are no unsaved changes
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The feedback is kept while changes are unsaved, so the unsaved reminder still shows
            // when another spam tool control is shown.
            if (isUnsaved == false && TxtBlkFeedback != null) {
                TxtBlkFeedback.Text = null;
            }
        }

        /// <summary>
        /// Handles the mouse entering the slider, 
        /// helpinfo will update with its help string
        /// </summary>
        /// <param name="sender">Reference to the slider invoking the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured</param>
        private void SldrFriendsList_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                      App.FindLanguageString(LanguageXMLSection, "FriendsList", "Help"), false);
        }

        /// <summary>
        /// Handles the mouse entering the slider, 
        /// helpinfo will update with its help string
        /// </summary>
        /// <param name="sender">Reference to the slider invoking the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured</param>
        private void SldrBlacklist_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                      App.FindLanguageString(LanguageXMLSection, "Blacklist", "Help"), false);
        }

        /// <summary>
        /// Handles the mouse entering the slider, 
        /// helpinfo will update with its help string
        /// </summary>
        /// <param name="sender">Reference to the slider invoking the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured</param>
        private void SldrFirstAlert_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                      App.FindLanguageString(LanguageXMLSection, "FirstAlert", "Help"), false);
        }

        /// <summary>
        /// Handles the mouse entering the slider, 
        /// helpinfo will update with its help string
        /// </summary>
        /// <param name="sender">Reference to the slider invoking the event</param>
        /// <param name="e">Contains the coordinates of the mouse pointer when the mouse is captured</param>
        private void SldrRBL_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
                                      App.FindLanguageString(LanguageXMLSection, "RBL", "Help"), false);
        }

        #endregion

        #region Auto delete value verification and event handling



        /// <summary>
        /// This event handler is triggered when there is a preview text input event in the TxtBxAutoDeleteValue textbox.
        /// It checks if the input character is a valid digit and handles the event accordingly.
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for a text composition event.</param>
        private void TxtBxAutoDeleteValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            String text = e.Text;
           
            // Only single-character input is checked; each single non-digit character, including
            // '-', is rejected.
            if (text.Length != 1)
                return;
          
            if (Char.IsDigit(text[0]) == false) 
                e.Handled = true;
        }

        /// <summary>
        /// This method is an event handler for the value changed event of the auto delete slider.
        /// It updates the visibility of a rectangle and sets the text of a textbox based on the value of the slider.
        /// </summary>
        /// <param name="sender">Reference to the slider invoking the event</param>
        /// <param name="e">event data for the value changed event, including the new and old values of the slider.</param>
        private void SldrAutoDelete_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The warning icon shows only above -50: -40 shows it, -50 and -200 do not.
            RectAutoDeleteWarning.Visibility = 
            e.NewValue > AutoDeleteWarningThreshold ? Visibility.Visible : Visibility.Collapsed;

            // The text box follows the slider as a whole number, and the change marks the panel
            // unsaved.
            TxtBxAutoDeleteValue.Text = SldrAutoDelete.Value.ToString("F0");
            SettingsChangedHandler(sender, e);
        }

        /// <summary>
        /// This method is an event handler for the TxtBxAutoDeleteValue textbox.
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Event data for a Keyboard input event. This is a routed event that
        /// occurs when a key is pressed or released.</param>
        private void TxtBxAutoDeleteValue_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) {
                // Enter applies the typed value, and marking the key handled stops it from
                // reaching other handlers.
                SetAutoDeleteValue(TxtBxAutoDeleteValue.Text);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets the value of the automatic deletion slider based on the input string value.
        /// </summary>
        /// <param name="valueStr">The string representation of the value to set.</param>
        private void SetAutoDeleteValue(string valueStr)
        {
            // Empty text leaves the slider as it is instead of setting it to 0.
            if (!string.IsNullOrEmpty(valueStr)) {
                int userValue;
                // A failed parse gives 0, and the slider's -500 to 0 range clamps the rest: "300"
                // becomes 0 and "-900" becomes -500.
                Int32.TryParse(valueStr, out userValue);
                // Setting the slider raises ValueChanged, which rewrites the text box with the
                // clamped value and updates the warning.
                SldrAutoDelete.Value = userValue;
            }
        }

        /// <summary>
        /// Reset the auto delete value when the reset button is clicked
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void BtnResetAutoDelete_Click(object sender, RoutedEventArgs e)
        {
            App.LogInfo("Reset auto delete value clicked");
            // Like BtnResetFL_Click, this marks the panel unsaved through ValueChanged unless the
            // value is already -200.
            SldrAutoDelete.Value = -200;
        }

        /// <summary>
        /// This method is called when the user focus is lost on TxtBxAutoDeleteValue.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event data.</param>
        private void TxtBxAutoDeleteValue_LostFocus(object sender, RoutedEventArgs e)
        {
           // Leaving the box applies the text the same way Enter does.
           SetAutoDeleteValue(TxtBxAutoDeleteValue.Text);
        }

        /// <summary>
        /// Performs additional setup when the spam rating view is loaded, called after initialize component
        /// </summary>
        /// <param name="sender">Reference to the UI element the invokes the event</param>
        /// <param name="e">Contains state information and event data associated with a routed event.</param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The warning icon is set here because no ValueChanged fires when the loaded value
            // equals the constructor's -200.
            RectAutoDeleteWarning.Visibility =
            SldrAutoDelete.Value > AutoDeleteWarningThreshold ? Visibility.Visible : Visibility.Collapsed;

            // Without the main window and settings, only the warning icon is updated.
            if (App.MWPMainWindow == null || App.MWPSettings == null) {
                return;
            }

            // The spam tools shortcut buttons are brought in line with this panel each time it is
            // loaded.
            App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();

            App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, (int)SpamTools.SubSetting.SpamRatings);
        }

        #endregion

        #region Show auto delete warning

        /// <summary>
        /// This method is an event handler for the IsVisibleChanged event of the RectAutoDeleteWarning control.
        /// It is called when the visibility state of the RectAutoDeleteWarning control changes.
        /// </summary>
        private void RectAutoDeleteWarning_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }

        #endregion

        #region Update src translation
        /// <summary>
        /// visualList is refilled by each UpdateSearchSuggestions call and is only used there.
        /// </summary>
        List<Visual> visualList = new List<Visual>();
        /// <summary>
        /// populate the visualList list with all visual elements on the user control
        /// </summary>
        /// <param name="myVisual">The myVisual parameter is of type Visual and represents the root visual element to
        /// start enumerating from.</param>
        private void EnumVisual(Visual myVisual)
        {
            try 
            {
                // The walk is depth-first, adding each parent before its children, and it reaches
                // only elements already in the visual tree.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    EnumVisual(childVisual);
                }
            }//try
            catch{}
        }
        #endregion

        #region Fuzzy search suggestion

        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// The method `UpdateSearchSuggestions()` is used to update the search suggestions for the
        /// `SpamRatings` user control. 
        /// It clears the existing search suggestions and visual list, 
        /// then enumerates the visual elements of the user control. 
        /// It iterates through each visual element and checks its type. 
        /// If the visual element is a `Label`, `CheckBox`, `GroupBox`, `TextBlock`, `RadioButton`, `Button`, `TextBox`, `ComboBox`,
        /// or `ListBox`, it appends the corresponding string to the `SearchSuggestions` list. 
        /// The `SearchSuggestions` list is then used for fuzzy search suggestions in the search box.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            // Only elements under StkPnlRoot are gathered, and the list is cleared first so
            // suggestions are not added twice.
            EnumVisual(StkPnlRoot);//populate the visualList list
            
            string text = "";
            try
            {
                foreach (Visual visual in visualList)
                {
                    if (visual is Label)
                        text = (visual as Label).Content.ToString();
                    if (visual is CheckBox)
                        text = (visual as CheckBox).Content.ToString();
                    if (visual is GroupBox)
                        text = (visual as GroupBox).Header.ToString();
                    if (visual is TextBlock)
                        text = (visual as TextBlock).Text.ToString();
                    if (visual is RadioButton)
                        text = (visual as RadioButton).Content.ToString();
                    if (visual is Button)
                        text = (visual as Button).Content.ToString();
                    if (visual is TextBox)
                        text = (visual as TextBox).Text.ToString();
                    if (visual is ComboBox)
                    {
                        if ((visual as ComboBox).Items.Count > 0)
                        {
                            // Each ComboBoxItem or string entry becomes its own suggestion, not
                            // just the selected one.
                            for (int i = 0; i < (visual as ComboBox).Items.Count; i++)
                            {
                                if ((visual as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)(visual as ComboBox).Items[i];
                                    if (item != null) text = item.Content.ToString();
                                }
                                else if ((visual as ComboBox).Items[i] is string)
                                {
                                    text = (visual as ComboBox).Items[i].ToString();
                                }
                                if(!string.IsNullOrEmpty(text))
                                    SearchSuggestions.Add(text);
                            }//for
                        }
                        // text is cleared so the items are not added a second time by the check
                        // after the type tests.
                        text = "";
                    }//if
                    if (visual is ListBox)
                    {
                        if ((visual as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (visual as ListBox).Items.Count; i++)
                            {
                                if ((visual as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)(visual as ListBox).Items[i];
                                    if (item != null) text = item.Content.ToString();
                                }
                                else if ((visual as ListBox).Items[i] is string)
                                {
                                    text = (visual as ListBox).Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(text))
                                    SearchSuggestions.Add(text);
                            }//for
                            text = "";
                        }
                    }//if
                    // Blank strings are never added to SearchSuggestions.
                    if (!String.IsNullOrEmpty(text))
                        SearchSuggestions.Add(text);
                }//foreach
            }//try
            catch{}
        }//UpdateSearchSuggestions

        /// <summary>
        /// This C# function adds a ScaleTransform to the LayoutTransform of a StkPnlRoot control.
        /// </summary>
        /// <param name="scale">The "scale" parameter is a double value that represents the scaling factor to be
        /// applied to the transformation..</param>
        public void UpdateScale(double scale)
        {
            // A new transform replaces the old one each time, so scales do not build up: calling
            // with 1.25 twice leaves the scale at 1.25, not 1.5625.
            ScaleTransform sc = new ScaleTransform();
            sc.ScaleX = scale;
            sc.ScaleY = scale;
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(sc);
            StkPnlRoot.LayoutTransform = tg;
        }

        #endregion
    }
}
