/*
 * Shows and edits the Bayesian learning settings, keeping them in a BayesianSettings.xml file and
 * in the mail API. BindToLanguageFile fills the captions. LoadSettings reads the file into the
 * controls, or builds defaults from the API's knobs when the file is absent, empty or unreadable,
 * and can push the result back. User edits go through SettingsChanged, which enables Save and
 * raises SaveStateChanged(false). Save runs UpdateBayesianSettings, which merges the control
 * values into a fresh knobs document from the API, writes it to the file and sends it back. The
 * reset button deletes two learned-word files, saves, purges both recycle bins while waiting for
 * FilterComplete notifications, and then recompiles the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for LearningSettings.xaml
    /// </summary>
    public partial class LearningSettings : UserControl
    {
        /// <summary>
        /// Resolved once, when the type is first used, by joining the user data directory and the
        /// file name with the platform separator. Both loading and saving use this path.
        /// </summary>
        private static readonly string BayesianSettingsFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "BayesianSettings.xml";

        /// <summary>
        /// Prefix for every caption and help lookup in this control except the shared feedback
        /// strings, which use "Language/SettingsTab".
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/SpamTools/Learning"; // XML file language section path
        
        /// <summary>
        /// Set by AttachSaveSettingsControls to the Save button inside the embedded
        /// SaveSettingsLearning control rather than to a control declared in this class's markup.
        /// </summary>
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        /// <summary>
        /// Static, so every instance shares the last text loaded by BindToLanguageFile. Until that
        /// runs, DisplayUnsavedReminder shows whatever this holds at that point.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// Blocks SettingsChanged while control values are set from code. It is false while
        /// InitializeComponent runs and while LoadBayesianSettingsFromXML fills the controls, so
        /// those changes don't count as user edits.
        /// </summary>
        private bool enableChangedEvents;
        private bool isUnsaved;
        /// <summary>
        /// Written by UpdateBayesianSettings and read by Save to decide whether to report success.
        /// </summary>
        private bool bayesianSaveFailed;
        
        /// <summary>
        /// Starts unsignalled. The reset handler clears it before each recycle-bin purge and waits
        /// on it until MailAPIEvents_APINotify sets it on FilterComplete.
        /// </summary>
        private ManualResetEvent resetLearningEvent = new ManualResetEvent(false);

        /// <summary>
        /// Static copies of the last loaded or saved sensitivity and enable state. Other code reads
        /// them through the static properties below without needing an instance.
        /// </summary>
        private static bool highSensitivity = false;
        private static bool learningEnabled = true;        
        
        // Scale definitions
        public const int HighSensitivityScale = 149;
        public const int LowSensitivityScale = 99;

        /// <summary>
        /// Raised by the mouse-enter and focus handlers so the hosting tab can show, reset or
        /// restore the help text.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        /// <summary>
        /// Raised with true after a successful save and with false on each user edit.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;
        /// <summary>
        /// Refilled by UpdateSearchSuggestions with the visible texts of this control.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// Scratch list that EnumVisual fills. UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        public LearningSettings()
        {
            // Must run first: AttachSaveSettingsControls reads SaveSettingsLearning, which exists
            // only after the markup is loaded.
            InitializeComponent();
            AttachSaveSettingsControls();            
            // Enabled last, so that value changes raised while the markup initialises are not
            // treated as edits.
            enableChangedEvents = true;
        }

        public static bool HighSensitivity
        {
            get { return highSensitivity; }
        }

        public static bool LearningEnabled
        {
            get { return learningEnabled; }
        }

        public bool IsUnsaved
        {
            get { return isUnsaved; }
        }

        #region Language
        /// <summary>
        /// Looks up every caption in the language file under LanguageXMLSection and also has the
        /// embedded save control bind its own captions. Call it before the reminder is needed,
        /// because it also loads the unsaved-changes text.
        /// </summary>
        public void BindToLanguageFile()
        {
            string tempString = "";

            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");

            BtnResetLearning.Content = App.FindLanguageString(LanguageXMLSection, "ResetButton", "@Text");
            tempString = App.FindLanguageString(LanguageXMLSection, "ResetButton", "@Text");
            // The null or empty check guards ToUpper. A missing string is assigned to the button
            // unchanged instead of throwing.
            if (!string.IsNullOrEmpty(tempString))
            {
                tempString = tempString.ToUpper();
            }
            BtnResetLearning.Content = tempString;

            TxtBlkSensitivity.Text = App.FindLanguageString(LanguageXMLSection, "Sensitivity", "@Text");
            RdoBtnSensitivityHigh.Content = App.FindLanguageString(LanguageXMLSection, "Sensitivity/High", "@Text");
            RdoBtnSensitivityLow.Content = App.FindLanguageString(LanguageXMLSection, "Sensitivity/Low", "@Text");

            ChkBxEnable.Content = App.FindLanguageString(LanguageXMLSection, "EnableLearning", "@Text");
            tempString = App.FindLanguageString(LanguageXMLSection, "EnableLearning", "@Text");
            // As with the reset button, the enable caption is uppercased only when the lookup
            // returned text.
            if (!string.IsNullOrEmpty(tempString))
            {
                tempString = tempString.ToUpper();
            }
            ChkBxEnable.Content = tempString;

            SaveSettingsLearning.BindToLanguageFile();

            LblMinWordLength.Content = App.FindLanguageString(LanguageXMLSection, "MinWordLength", "@Text");
            LblMaxWordLength.Content = App.FindLanguageString(LanguageXMLSection, "MaxWordLength", "@Text");
            ChkBxUseLowerCase.Content = App.FindLanguageString(LanguageXMLSection, "UseLowerCase", "@Text");
            LblGoodWeight.Content = App.FindLanguageString(LanguageXMLSection, "GoodTokenWeight", "@Text");
            LblMinCountForInclusion.Content = App.FindLanguageString(LanguageXMLSection, "MinCountForInclusion", "@Text");
            LblCertainSpamCount.Content = App.FindLanguageString(LanguageXMLSection, "CertainSpamCount", "@Text");
            LblInterestingWordCount.Content = App.FindLanguageString(LanguageXMLSection, "InterestingWordCount", "@Text");
        }

        /// <summary>
        /// Shows the shared reminder text in the unsaved colour of the tab layout.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            TxtBlkFeedback.Text = unsavedReminder;
            TxtBlkFeedback.Foreground = EmailAccountSettingsTabLayout.UnsavedColour;
        }
        #endregion

        #region Save Content
        /// <summary>
        /// Takes the Save button and feedback text block from the embedded control and routes the
        /// button's clicks to BtnSave_Click.
        /// </summary>
        private void AttachSaveSettingsControls()
        {
            this.BtnSave = SaveSettingsLearning.SaveButton;
            this.BtnSave.Click += new RoutedEventHandler(this.BtnSave_Click);
            this.TxtBlkFeedback = SaveSettingsLearning.Feedback;
        }
        #endregion  
        
        #region Load Settings
        /// <summary>
        /// Fills the controls from the settings file, or from API defaults, and when sendToApp is
        /// true also pushes them to the API through UpdateBayesianSettings. Whatever the push does,
        /// the page is then marked as saved: Save is disabled, feedback is cleared and isUnsaved
        /// becomes false.
        /// </summary>
        public void LoadSettings(bool sendToApp)
        {
            XmlDocument bayesianXML = GetBayesianSettingsDocument();
            LoadBayesianSettingsFromXML(bayesianXML);

            if (sendToApp)
            {
                UpdateBayesianSettings();
            }

            this.BtnSave.IsEnabled = false;
            this.TxtBlkFeedback.Text = null;
            this.isUnsaved = false;
        }        

        /// <summary>
        /// Copies each known knob from the BayesKnobs root into its control. A knob that is missing
        /// leaves its control as it was, except for sensitivity, which falls back to low. Change
        /// events are suppressed for the whole copy.
        /// </summary>
        private void LoadBayesianSettingsFromXML(XmlDocument bayesianXML)
        {
            XmlNode tempNode;

            enableChangedEvents = false;
            XmlNode rootNode = bayesianXML.SelectSingleNode("BayesKnobs");

            tempNode = rootNode.SelectSingleNode("MinWordLength");
            if (tempNode != null)
            {
                TxtBxMinWordLength.Text = tempNode.InnerText;
            }

            tempNode = rootNode.SelectSingleNode("MaxWordLength");
            if (tempNode != null)
            {
                TxtBxMaxWordLength.Text = tempNode.InnerText;
            }

            tempNode = rootNode.SelectSingleNode("UseLowerCase");
            if (tempNode != null)
            {
                int parsed;
                int.TryParse(tempNode.InnerText, out parsed);
                // TryParse leaves parsed at 0 when the text is not an integer, so "1" checks the
                // box while "0" or "abc" clears it.
                ChkBxUseLowerCase.IsChecked = parsed != 0;
            }

            tempNode = rootNode.SelectSingleNode("GoodTokenWeight");
            if (tempNode != null)
            {
                // The value is reformatted with two decimals and a period separator whatever the
                // culture, so a stored 2 shows as 2.00.
                TxtBxGoodTokenWeight.Text = App.StringToDouble(tempNode.InnerText).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            }

            tempNode = rootNode.SelectSingleNode("MinCountForInclusion");
            if (tempNode != null)
            {
                TxtBxMinCountForInclusion.Text = tempNode.InnerText;
            }

            tempNode = rootNode.SelectSingleNode("CertainSpamCount");
            if (tempNode != null)
            {
                TxtBxCertainSpamCount.Text = tempNode.InnerText;
            }

            tempNode = rootNode.SelectSingleNode("InterestingWordCount");
            if (tempNode != null)
            {
                TxtBxInterestingWordCount.Text = tempNode.InnerText;
            }

            // Load our manually added high sensitivity knob
            tempNode = rootNode.SelectSingleNode("HighSensitivity");
            if (tempNode != null)
            {
                // The stored text is a .NET boolean string such as "True" or "False", the form
                // that UpdateBayesianSettings writes.
                if (Boolean.Parse(tempNode.InnerText))
                {
                    RdoBtnSensitivityHigh.IsChecked = true;
                }
                else
                {
                    RdoBtnSensitivityLow.IsChecked = true;
                }
            }
            else
            {
                RdoBtnSensitivityLow.IsChecked = true; // default set to low
            }
            
            // Mirrors the high radio button, so the static value matches what the control shows
            // after loading.
            highSensitivity = RdoBtnSensitivityHigh.IsChecked.Value;

            tempNode = rootNode.SelectSingleNode("BayesianEnable");
            if (tempNode != null)
            {
                // Any text other than "0" counts as enabled. When the node is absent the static
                // keeps its previous value, which starts as true.
                learningEnabled = !tempNode.InnerText.Equals("0");
            }
            ChkBxEnable.IsChecked = learningEnabled;            
            // Re-enabled only after every control is set, so none of the assignments above marks
            // the page unsaved.
            enableChangedEvents = true;
        }

        /// <summary>
        /// Builds the knobs to keep. It starts from the API's current document, overwrites the
        /// fields this page controls plus a few fixed values, writes the result to
        /// BayesianSettingsFile and then sends it back through SetBayesianKnobsXml. Any exception
        /// sets bayesianSaveFailed and is logged, together with the XML when it was retrieved.
        /// </summary>
        private void UpdateBayesianSettings()
        {
            XmlDocument bayesianXML = null;
            // Cleared first so the flag reflects only this run, which Save checks right after the
            // call.
            bayesianSaveFailed = false;
            try
            {
                App.LogInfo("Retriving Bayesian XML from app");
                bayesianXML = App.MailAPI.GetBayesianKnobsXml(); // get the current bayesian knobs settings
                App.LogInfo("Bayesian XML from app retrieved");

                XmlNode rootNode = bayesianXML.SelectSingleNode("BayesKnobs"); // get the base node
                XmlNode tempNode; // we'll be copying across various items, so we only need one temp node

                // Add our manually added high sensitivity knob
                XmlElement sensitivityElement = bayesianXML.CreateElement("HighSensitivity");
                // The statics are refreshed from the controls here, before any file write, so they
                // follow the controls even if a later step throws.
                highSensitivity = RdoBtnSensitivityHigh.IsChecked.Value;
                learningEnabled = ChkBxEnable.IsChecked.Value;
                sensitivityElement.InnerText = highSensitivity.ToString();
                // A new HighSensitivity element is appended to the document just fetched from the
                // API. That is how the sensitivity choice reaches the file that
                // LoadBayesianSettingsFromXML later reads.
                rootNode.AppendChild(sensitivityElement);

                tempNode = rootNode.SelectSingleNode("RegExEnable");
                if (tempNode != null)
                {
                    // Regular expression filtering is always switched on in the saved knobs,
                    // whatever the page shows.
                    tempNode.InnerText = "1";
                }

                tempNode = rootNode.SelectSingleNode("BayesianEnable");
                if (tempNode != null)
                {
                    tempNode.InnerText = learningEnabled ? "1" : "0";
                }               

                // Each numeric box below is copied only when its text parses as a number greater
                // than zero, and the raw text is what gets stored. For example "4" is written,
                // while "0", "-1", "" or "abc" leave the API's value in place.
                double parsed;

                if (double.TryParse(TxtBxMinWordLength.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("MinWordLength");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxMinWordLength.Text;
                        }
                    }
                }

                if (double.TryParse(TxtBxMaxWordLength.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("MaxWordLength");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxMaxWordLength.Text;
                        }
                    }
                }

                tempNode = rootNode.SelectSingleNode("UseLowerCase");
                if (tempNode != null)
                {
                    tempNode.InnerText = ChkBxUseLowerCase.IsChecked.Value ? "1" : "0";
                }

                if (double.TryParse(TxtBxGoodTokenWeight.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("GoodTokenWeight");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxGoodTokenWeight.Text;
                        }
                    }
                }

                if (double.TryParse(TxtBxMinCountForInclusion.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("MinCountForInclusion");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxMinCountForInclusion.Text;
                        }
                    }
                }

                if (double.TryParse(TxtBxCertainSpamCount.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("CertainSpamCount");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxCertainSpamCount.Text;
                        }
                    }
                }

                if (double.TryParse(TxtBxInterestingWordCount.Text, out parsed))
                {
                    if (parsed > 0.0)
                    {
                        tempNode = rootNode.SelectSingleNode("InterestingWordCount");
                        if (tempNode != null)
                        {
                            tempNode.InnerText = TxtBxInterestingWordCount.Text;
                        }
                    }
                }

                // manually set minimums for our learning process            
                tempNode = rootNode.SelectSingleNode("MinGoodWords");
                // Fixed minimums and maximums written on every save. No control on this page
                // offers them.
                if (tempNode != null)
                {
                    tempNode.InnerText = "800";
                }

                tempNode = rootNode.SelectSingleNode("MinBadWords");
                if (tempNode != null)
                {
                    tempNode.InnerText = "800";
                }

                tempNode = rootNode.SelectSingleNode("MaxGoodEmails");
                if (tempNode != null)
                {
                    tempNode.InnerText = "1500";
                }

                tempNode = rootNode.SelectSingleNode("MaxBadEmails");
                if (tempNode != null)
                {
                    tempNode.InnerText = "1500";
                }

                App.LogInfo("Saving Bayesian settings file");
                // The file is written before the API is updated. If the write throws, the catch
                // runs and the API keeps its previous knobs.
                bayesianXML.Save(BayesianSettingsFile); // save the current bayesian settings

                App.LogInfo("Sending Bayesian settings to app");
                App.MailAPI.SetBayesianKnobsXml(bayesianXML); // send the updated bayesian settings back to mailwasher
            }
            catch (Exception ex)
            {
                bayesianSaveFailed = true;
                App.LogInfo("Error occurred while customising Bayesian settings");
                if (bayesianXML != null)
                {
                    App.LogInfo(bayesianXML.OuterXml);
                }
                App.LogExceptionError(ex);
            }               
        }

        /// <summary>
        /// Returns the saved knobs document when the file exists, is non-empty and loads. A missing
        /// or empty file is turned into an exception so that it takes the same fallback as a load
        /// that fails.
        /// </summary>
        private XmlDocument GetBayesianSettingsDocument()
        {
            XmlDocument bayesianXML = new XmlDocument();

            try
            {
                App.LogInfo("Loading Bayesian settings");
                if (File.Exists(BayesianSettingsFile) && new FileInfo(BayesianSettingsFile).Length > 0)
                {
                    bayesianXML.Load(BayesianSettingsFile);
                    App.LogInfo("Successfully loaded Bayesian settings");
                    return bayesianXML;
                }
                else
                {
                    // Thrown on purpose so that the catch below handles a missing file and a
                    // malformed one the same way.
                    throw new FileNotFoundException("BayesianSettings.xml is missing or empty.");
                }
            }
            catch (Exception ex)
            {
                App.LogInfo("No valid Bayesian settings found, using defaults");
                App.LogExceptionError(ex);

                // Fallback to MailAPI default if settings file is missing or invalid
                try
                {
                    // The fallback starts from the API's current knobs and overrides four of them
                    // with defaults. The result is written to the settings file, so later loads
                    // find a file.
                    bayesianXML = App.MailAPI.GetBayesianKnobsXml();
                    XmlNode rootNode = bayesianXML.SelectSingleNode("BayesKnobs");
                    // Without a BayesKnobs root, neither the defaults nor the file write happen,
                    // and the API document is returned as it is.
                    if (rootNode != null)
                    {
                        // Apply default values
                        XmlNode tempNode = rootNode.SelectSingleNode("CertainSpamCount");
                        if (tempNode != null) tempNode.InnerText = "-1";

                        tempNode = rootNode.SelectSingleNode("MinWordLength");
                        if (tempNode != null) tempNode.InnerText = "4";

                        tempNode = rootNode.SelectSingleNode("MaxWordLength");
                        if (tempNode != null) tempNode.InnerText = "30";

                        tempNode = rootNode.SelectSingleNode("InterestingWordCount");
                        if (tempNode != null) tempNode.InnerText = "20";

                        // Save these defaults to the new file with proper encoding
                        bayesianXML.Save(BayesianSettingsFile);
                    }
                }
                catch (Exception ex2)
                {
                    App.LogError("Critical error initializing default Bayesian settings");
                    App.LogExceptionError(ex2);
                }
            }
            // Reached only after the fallback. If the fallback also threw, this is whatever
            // bayesianXML held when the exception occurred.
            return bayesianXML;
        }

        /// <summary>
        /// Runs only after the user confirms. It deletes the two learned-word files under
        /// cache/crypto, saves with the good token weight reset to 2.00, reloads the page without
        /// pushing to the API, purges both recycle bins one after the other, and finally compiles
        /// the filter.
        /// </summary>
        private void BtnResetLearning_Click(object sender, RoutedEventArgs e)
        {
            // pop up a messagebox to confirm, then reset
            string languageTag = "Language/SettingsTab/SpamTools/Learning/Feedback/MessagePrompts/ResetConfirmation";
            MessagePrompt messagePrompt = new MessagePrompt(App.MWPMainWindow, App.FindLanguageString(languageTag, "Message"), null, App.FindLanguageString(languageTag, "@OKText"), App.FindLanguageString(languageTag, "@CancelText"), null, MessagePrompt.MessagePromptIcon.Warning);

            // ShowDialog returns a nullable bool, and Value is true only for the OK choice.
            if (messagePrompt.ShowDialog().Value)
            {
                string bayesianBadFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "crypto" + Path.DirectorySeparatorChar + "BW.0010";
                string bayesianGoodFile = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "crypto" + Path.DirectorySeparatorChar + "GW.0011";

                // The wait cursor is forced application-wide and cleared only at the end of the
                // confirmed path.
                Mouse.OverrideCursor = Cursors.Wait;
                if (File.Exists(bayesianBadFile))
                {
                    File.Delete(bayesianBadFile);
                }

                if (File.Exists(bayesianGoodFile))
                {
                    File.Delete(bayesianGoodFile);
                }

                try
                {
                    TxtBxGoodTokenWeight.Text = "2.00";
                    // Runs the normal save path, including its background forced compile, so the
                    // reset weight reaches both the file and the API.
                    BtnSave_Click(null, null);
                    LoadSettings(false);
                }
                catch { }
                
                MWP_API.MWPapi mailWasherAPI = App.MailAPI;                
                // Cleared before each purge, so a signal left from an earlier notification cannot
                // release the following WaitOne early.
                resetLearningEvent.Reset();
                // The handler is attached only for the two purges and removed afterwards, so
                // FilterComplete events at other times do not touch the event.
                App.MailAPIEvents.APINotify += MailAPIEvents_APINotify; // Subscribe to API events                
                mailWasherAPI.EmptyRecycleBin(MWP_API.eRecycleBinAction.PurgeWhitelist, "*"); // empty the good recycle bin to remove all known bad emails
                // Blocks the click handler's thread until MailAPIEvents_APINotify sees
                // FilterComplete. The second purge therefore starts only after the first has been
                // reported finished.
                resetLearningEvent.WaitOne();
                resetLearningEvent.Reset();
                mailWasherAPI.EmptyRecycleBin(MWP_API.eRecycleBinAction.PurgeBlacklist, "*"); // empty the bad recycle bin to remove all know bad emails
                resetLearningEvent.WaitOne();
                App.MailAPIEvents.APINotify -= MailAPIEvents_APINotify; // Unsubscribe from API events
                mailWasherAPI.CompileFilter(true);
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Reacts only to FilterComplete and ignores all other notification ids.
        /// </summary>
        private void MailAPIEvents_APINotify(object sender, MWP_API.MWPnotifyEventArgs e)
        {
            MWP_API.eNotifyEventId notifyId = e.NotifyID;                      

            if (notifyId == MWP_API.eNotifyEventId.FilterComplete)
            {
                resetLearningEvent.Set();
            }
        }
        #endregion    
    
        #region Save Settings
        /// <summary>
        /// Shows a wait cursor on this control while Save runs, then queues a forced filter compile
        /// in the background and restores the previous cursor. The compile is queued whether or not
        /// Save succeeded.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Cursor curCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            Save();
            App.CompileFilterAsync(forceRecompile: true); // Perform forced compile in the background.
            this.Cursor = curCursor; // Should be back from Wait to what it was before Save was called.
        }

        /// <summary>
        /// On success it disables Save, shows the localised "saved" text in green, raises
        /// SaveStateChanged(true) and clears isUnsaved.
        /// </summary>
        public void Save()
        {
            // save the spam tools settings
            UpdateBayesianSettings();
            if (bayesianSaveFailed)
            {
                // On failure the page stays unsaved: Save stays enabled and the reminder stays
                // visible for another attempt.
                return;
            }
            
            this.BtnSave.IsEnabled = false;
            this.TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            this.TxtBlkFeedback.Foreground = Brushes.Green;
            SaveStateChanged?.Invoke(this, true);
            isUnsaved = false;
        }

        /// <summary>
        /// Shared change handler for the setting controls. Outside loading, it enables Save, shows
        /// the unsaved reminder and raises SaveStateChanged(false) on each change, including
        /// repeated ones.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                // The null checks cover a change arriving before AttachSaveSettingsControls has
                // set these fields.
                if (this.BtnSave != null)
                {
                    this.BtnSave.IsEnabled = true;
                }

                if (this.TxtBlkFeedback != null)
                {
                    DisplayUnsavedReminder();
                }

                SaveStateChanged?.Invoke(this, false);
                isUnsaved = true;
            }
        }
        #endregion   

        /// <summary>
        /// Raised both when the control is shown and when it is hidden. A saved message therefore
        /// disappears on the next visibility change, while an unsaved reminder stays.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only clear feedback if unsaved changes have not been made
            if(!isUnsaved && TxtBlkFeedback != null)
            {
                this.TxtBlkFeedback.Text = null;
            }
        }

        #region Help Info        
        /// <summary>
        /// All help handlers pass through here, and nothing happens when no listener is attached.
        /// The mouse-enter handlers pass setAsDefault false, while the focus handlers pass true.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        /// <summary>
        /// Asks the host to return to its default help text.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // INFO: There is a weird bug that will sometimes cause the text description to not change unless LostFocus is set.
            // It may only occur when mouse exits the control and stays within the client area, followed by tabbing into the control.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        /// <summary>
        /// Each handler from here on sends the "Help" string of its own knob under
        /// LanguageXMLSection. Hovering shows it for now, and focusing also makes it the default.
        /// </summary>
        private void MinWordLength_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinWordLength", "Help"), false);
        }

        private void TxtBxMinWordLength_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinWordLength", "Help"), true);
        }

        private void TxtBxMaxWordLength_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MaxWordLength", "Help"), false);
        }

        private void TxtBxMaxWordLength_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MaxWordLength", "Help"), true);
        }

        private void TxtBxGoodTokenWeight_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "GoodTokenWeight", "Help"), false);
        }

        private void TxtBxGoodTokenWeight_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "GoodTokenWeight", "Help"), true);
        }

        private void ChkBxUseLowerCase_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "UseLowerCase", "Help"), false);
        }

        private void TxtBxMinCountForInclusion_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinCountForInclusion", "Help"), false);
        }

        private void TxtBxMinCountForInclusion_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinCountForInclusion", "Help"), true);
        }

        private void TxtBxCertainSpamCount_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CertainSpamCount", "Help"), false);
        }

        private void TxtBxCertainSpamCount_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CertainSpamCount", "Help"), true);
        }

        private void TxtBxInterestingWordCount_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "InterestingWordCount", "Help"), false);
        }

        private void TxtBxInterestingWordCount_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "InterestingWordCount", "Help"), true);
        }
        
        private void BtnResetLearning_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ResetButton", "Help"), false);
        }

        private void BtnResetLearning_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ResetButton", "Help"), true);
        }

        private void RdoBtnSensitivityLow_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Sensitivity/Low", "Help"), false);
        }

        private void RdoBtnSensitivityHigh_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Sensitivity/High", "Help"), false);
        }

        private void ChkBxEnable_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "EnableLearning", "Help"), false);
        }

        private void ChkBxEnable_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "EnableLearning", "Help"), true);
        }
        #endregion

        #region Search
        /// <summary>
        /// Walks the visual tree depth first and appends every descendant of myVisual to
        /// visualList, parents before their children. An exception ends the loop at that level
        /// only, because each recursive call catches its own errors, so the parent's loop goes on
        /// with its next child.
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
        /// Rebuilds SearchSuggestions from the text of every visual under StkPnlRoot. Labels, check
        /// boxes, radio buttons and buttons give their Content, group boxes their Header, text
        /// blocks and text boxes their Text, and combo and list boxes one entry per item. Empty
        /// strings are skipped.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            // visualList must be filled before the loop below reads it, which is why both lists
            // are cleared first.
            EnumVisual(this.StkPnlRoot);
            string strTemp = "";
            // Any exception inside the loop, such as calling ToString on null Content, ends the
            // scan and keeps the suggestions gathered up to that point.
            try
            {
                foreach (Visual v in visualList)
                {
                    if (v is Label)
                    {
                        strTemp = (v as Label).Content.ToString();
                    }

                    if (v is CheckBox)
                    {
                        strTemp = (v as CheckBox).Content.ToString();
                    }

                    if (v is GroupBox)
                    {
                        strTemp = (v as GroupBox).Header.ToString();
                    }

                    if (v is TextBlock)
                    {
                        strTemp = (v as TextBlock).Text.ToString();
                    }

                    if (v is RadioButton)
                    {
                        strTemp = (v as RadioButton).Content.ToString();
                    }

                    if (v is Button)
                    {
                        strTemp = (v as Button).Content.ToString();
                    }

                    if (v is TextBox)
                    {
                        strTemp = (v as TextBox).Text.ToString();
                    }

                    // Each item is added inside the loop, and strTemp is then cleared so the check
                    // at the end of the loop body does not add the last item a second time.
                    if (v is ComboBox)
                    {
                        if ((v as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ComboBox).Items.Count; i++)
                            {
                                if ((v as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem cmbBoxItem = (ComboBoxItem)(v as ComboBox).Items[i];
                                    if (cmbBoxItem != null)
                                    {
                                        strTemp = cmbBoxItem.Content.ToString();
                                    }
                                }
                                else if ((v as ComboBox).Items[i] is string)
                                {
                                    strTemp = (v as ComboBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(strTemp))
                                {
                                    SearchSuggestions.Add(strTemp);
                                }
                            }
                        }
                        strTemp = "";
                    }

                    // Same handling as for combo boxes, except strTemp is cleared only when the
                    // list has items.
                    if (v is ListBox)
                    {
                        if ((v as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ListBox).Items.Count; i++)
                            {
                                if ((v as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem listBoxItem = (ListBoxItem)(v as ListBox).Items[i];
                                    if (listBoxItem != null)
                                    {
                                        strTemp = listBoxItem.Content.ToString();
                                    }
                                }
                                else if ((v as ListBox).Items[i] is string)
                                {
                                    strTemp = (v as ListBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(strTemp))
                                {
                                    SearchSuggestions.Add(strTemp);
                                }
                            }
                            strTemp = "";
                        }
                    }

                    if (!string.IsNullOrEmpty(strTemp))
                    {
                        SearchSuggestions.Add(strTemp);
                    }
                }
            }
            catch
            {
            }
        }
        #endregion   
        
        /// <summary>
        /// Applies one uniform scale as a layout transform on the root panel, so layout reflows to
        /// the new size. For example, 1.25 makes everything 25% larger in both directions.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform new_transform_part = new ScaleTransform();
            new_transform_part.ScaleX = scale;
            new_transform_part.ScaleY = scale;

            TransformGroup myTransform = new TransformGroup();
            myTransform.Children.Add(new_transform_part);
            this.StkPnlRoot.LayoutTransform = myTransform;
        }

        /// <summary>
        /// Once the control has loaded, and only when the main window exists, it updates the main
        /// window's settings selection for the SpamTools section with index 5 and refreshes the
        /// state of the spam tools shortcut buttons.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.SpamTools, 5);
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();
            }
        }
    }
}
