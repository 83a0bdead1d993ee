/*
 * Backs the performance page of the general settings. It loads the Performance section of the
 * shared general settings XML into checkboxes and two sliders. On save it rebuilds that section
 * from the controls, writes the file, then copies the values into static fields that other code
 * reads through read-only properties. The enableChangedEvents flag is cleared while controls are
 * set from code, so only user edits mark the page unsaved, enable the save button and raise
 * SaveStateChanged. The throttle slider maps to a download line count held in
 * CheckingMail.FetchLines, and the page also supplies help text, localized labels, search
 * suggestions from its visual tree and UI scaling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    public partial class Performance : UserControl
    {
        /// <summary>
        /// Language file section passed as the first argument of most FindLanguageString calls on
        /// this page.
        /// </summary>
        const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/PerformanceSettings";
        /// <summary>
        /// Static, so it is shared by every instance; BindToLanguageFile fills it and
        /// DisplayUnsavedReminder shows it, so the reminder text is null until binding has run.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// When false, SettingsChanged ignores control events; LoadSettings and UserControl_Loaded
        /// clear it while they set controls from code, so loading does not count as an edit.
        /// </summary>
        private bool enableChangedEvents = true;
        /// <summary>
        /// True between a user edit and the next successful save or load; while it is set, Unloaded
        /// keeps the feedback text.
        /// </summary>
        private bool isUnsaved = false;

        #region Visual Controls
        Button BtnSave;
        TextBlock TxtBlkFeedback;
        #endregion

        /// <summary>
        /// Raised with false when an edit makes the page unsaved and with true after a successful
        /// save.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;

        /// <summary>
        /// Rebuilt by UpdateSearchSuggestions from the text of controls on this page.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list filled by EnumVisual and cleared at the start of each suggestion rebuild.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        public Performance()
        {
            InitializeComponent();
            // Must follow InitializeComponent, since the save button and feedback text come from
            // the SaveSettingsPerformance element it creates.
            AttachSaveSettingsControls();
        }
        private void AttachSaveSettingsControls()
        {
            BtnSave = SaveSettingsPerformance.SaveButton;
            BtnSave.Click += new RoutedEventHandler(BtnSave_Click);

            TxtBlkFeedback = SaveSettingsPerformance.Feedback;
        }

        #region Settings
        /// <summary>
        /// The static settings are shared by all instances and change only in LoadSettings and
        /// after a successful Save, not when a checkbox is toggled, so readers always see the last
        /// loaded or saved state.
        /// </summary>
        private static bool lowQAnimation = false;
        public static bool LowQAnimation
        {
            get{ return lowQAnimation; }
        }
        
        private static bool deferredLoading = false;
        public static bool DeferredLoading
        {
            get { return deferredLoading; }
        }
        
        private static bool collapseGroupHeader = false;
        public static bool CollapseGroupHeader
        {
            get { return collapseGroupHeader; }
        }
        
        private static bool noFetchRefresh = false;
        public static bool NoFetchRefresh
        {
            get { return noFetchRefresh; }
        }

        /// <summary>
        /// Starts true, so automation stays disabled unless the settings file says otherwise; the
        /// page shows this value inverted as an enable-screenreaders checkbox.
        /// </summary>
        private static bool disableAutomation = true;

        public static bool DisableAutomation { get => disableAutomation; }

        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        #endregion

        /// <summary>
        /// Reads each child of GeneralSettings/Performance only if it is present, so a missing
        /// element leaves its control and static unchanged. Boolean.TryParse sets the result to
        /// false when the text does not parse, so text like "yes" loads as false. Ends by disabling
        /// the save button and clearing the unsaved state.
        /// </summary>
        public void LoadSettings()
        {
            bool settingResult;
            // Blocks SettingsChanged while checkboxes and sliders are set from the file; restored
            // at the end.
            enableChangedEvents = false;
            XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
            if (xmlDoc != null)
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode("GeneralSettings/Performance");
                if (xmlNode != null)
                {
                    XmlNode node;

                    node = xmlNode.SelectSingleNode("LowQualityAnimation");
                    if (node != null)
                    {
                        Boolean.TryParse(node.InnerText, out settingResult);
                        ChkBxLowQAnimation.IsChecked = lowQAnimation = settingResult;
                        WaitAnimation.LowQuality = settingResult;
                    }

                    node = xmlNode.SelectSingleNode("FastScrolling");
                    if (node != null)
                    {
                        Boolean.TryParse(node.InnerText, out settingResult);
                        ChkBxDeferredLoading.IsChecked = deferredLoading = settingResult;
                        App.MWPMainWindow.SetDeferredLoading(settingResult);
                    }

                    node = xmlNode.SelectSingleNode("CollapseGroupHeaders");
                    if (node != null)
                    {
                        Boolean.TryParse(node.InnerText, out settingResult);
                        ChkBxCollapseGroupHeaders.IsChecked = collapseGroupHeader = settingResult;
                    }

                    node = xmlNode.SelectSingleNode("NoFetchRefresh");
                    if (node != null)
                    {
                        Boolean.TryParse(node.InnerText, out settingResult);
                        ChkBxNoFetchRefresh.IsChecked = noFetchRefresh = settingResult;
                    }

                    node = xmlNode.SelectSingleNode("MailToMaxChars");
                    if (node != null)
                    {
                        double mailToMaxChars;
                        // Double.TryParse accepts group separators, so "1,235", as written by
                        // CreatePerformanceNode in a culture that groups with commas, reads back
                        // as 1235.
                        if (Double.TryParse(node.InnerText, out mailToMaxChars))
                        {
                            // Applied only when strictly inside the slider range, so a value equal
                            // to Minimum or Maximum, or text that does not parse, leaves the
                            // slider and MailPreview.MaxMailToLength as they were.
                            if (mailToMaxChars > SldrMailToCharCount.Minimum && mailToMaxChars < SldrMailToCharCount.Maximum)
                            {
                                SldrMailToCharCount.Value = mailToMaxChars;
                                // The cast truncates, so 250.7 becomes 250.
                                MailPreview.MaxMailToLength = (int)mailToMaxChars;
                            }
                        }
                    }

                    node = xmlNode.SelectSingleNode("DisableAutomation");
                    if (node != null)
                    {
                        Boolean.TryParse(node.InnerText, out settingResult);
                        disableAutomation = settingResult;
                        ChkBxEnableScreenreaders.IsChecked = !disableAutomation; // Enabled, so use opposite of disable.
                    }
                }
            }
            // Runs even when the document or the Performance element is missing, so after any load
            // the page starts in a saved state with no feedback.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            enableChangedEvents = true;
        }

        /// <summary>
        /// Fills labels from the language file and caches the unsaved reminder. The two section
        /// headers are upper-cased and set only when the main window exists. Call this before the
        /// reminder is needed, since DisplayUnsavedReminder reads the cached string.
        /// </summary>
        public void BindToLanguageFile()
        {
            String defaultHeader = "";

            TxtBlkCollapseGroupHeaders.Text = App.FindLanguageString(LanguageXMLSection, "CollapseGroupHeaders", "@Text");
            ChkBxDeferredLoading.Content = App.FindLanguageString(LanguageXMLSection, "FastScrolling", "@Text");
            ChkBxLowQAnimation.Content = App.FindLanguageString(LanguageXMLSection, "LowQualityAnimation", "@Text");
            TxtBlkNoFetchRefresh.Text = App.FindLanguageString(LanguageXMLSection, "NoFetchRefresh", "@Text");
            TxtBlkEnableScreenreaders.Text = App.FindLanguageString(LanguageXMLSection, "EnableScreenreaders", "@Text");

            TxtBlkCountLabel.Text = App.FindLanguageString(LanguageXMLSection, "MailToMaxChars", "@Text");

            if (App.MWPMainWindow != null)
            {
                TxtBlcMailToCount.Text = App.FindLanguageString(LanguageXMLSection, "MailToMaxChars", "@Header").ToUpper();
            }

            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");

            string throttleXMLPath = "Language/SettingsTab/GeneralSettings/CheckMailSettings";

            if (App.MWPMainWindow != null)
            {
                TxtBlcSpamThrottle.Text = App.FindLanguageString(throttleXMLPath, "SpamThrottle", "@Text").ToUpper();
            }
            
            LblDownloadLinesPrefix.Content = App.FindLanguageString(throttleXMLPath, "SpamThrottle/DownloadLines", "@Prefix");
            LblThrottleMax.Content = App.FindLanguageString(throttleXMLPath, "SpamThrottle/Slider", "@MaxText");
            LblThrottleMin.Content = App.FindLanguageString(throttleXMLPath, "SpamThrottle/Slider", "@MinText");
            TxtBlkFANote.Text = App.FindLanguageString(throttleXMLPath, "SpamThrottle", "FANote");
            BtnResetSpamThrottle.Content = App.FindLanguageString(throttleXMLPath, "SpamThrottle/Reset", "@Text");

            // The header is assigned as found and upper-cased only when non-empty, so a null or
            // empty result never reaches ToUpper.
            defaultHeader = App.FindLanguageString(LanguageXMLSection, "@Text");
            txtblcHeader.Text = defaultHeader;

            if (!String.IsNullOrEmpty(defaultHeader))
            {
                txtblcHeader.Text = defaultHeader.ToUpper();
            }
            // Lets the embedded save panel bind its own strings as well.
            SaveSettingsPerformance.BindToLanguageFile();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Rebuilds the Performance element from the current controls and puts it into the settings
        /// document, replacing the old element, appending a new one, or creating a document holding
        /// only GeneralSettings/Performance when none is loaded. It then applies the throttle and
        /// writes the file. Only after the write does it copy control values into the statics, so a
        /// failed write leaves the statics, the save button and isUnsaved as they were. Every
        /// exception is logged and swallowed.
        /// </summary>
        public void Save()
        {
            try
            {
                int throttle;

                App.LogInfo("debug:performance.save");
                XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
                if (xmlDoc != null)
                {
                    XmlNode root = xmlDoc.SelectSingleNode("GeneralSettings");

                    // Check if node in question exists and replace.
                    XmlNode performance = root.SelectSingleNode("Performance");
                    // Built before the branch so the replace and append paths insert the same
                    // freshly created element.
                    XmlNode replacementNode = CreatePerformanceNode(xmlDoc);
                    if (performance == null)
                    {
                        root.AppendChild(replacementNode);
                    }
                    else
                    {
                        root.ReplaceChild(replacementNode, performance);
                    }
                }
                else
                {   // Create Document
                    xmlDoc = new XmlDocument();
                    XmlElement GeneralSettingsNode = xmlDoc.CreateElement("GeneralSettings");
                    xmlDoc.AppendChild(GeneralSettingsNode);
                    GeneralSettingsNode.AppendChild(CreatePerformanceNode(xmlDoc));
                }

                // Apply Throttle
                throttle = ConvertSliderValueToLines(SldrThrottle.Value);
                if (throttle != CheckingMail.FetchLines)
                {
                    CheckingMail.FetchLines = throttle;

                    XmlNode throttleVal = App.GetNodeFromPath(xmlDoc, "GeneralSettings/CheckMail/ThrottleValue");
                    if (throttleVal != null)
                    {
                        // Get selected count as string
                        throttleVal.InnerText = throttle.ToString();
                    }
                }

                // Writes the whole document, so any other sections it holds are written too.
                xmlDoc.Save(GeneralSettings.GeneralSettingsFile);

                TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
                TxtBlkFeedback.Foreground = Brushes.Green;

                // once saved apply settings
                collapseGroupHeader = ChkBxCollapseGroupHeaders.IsChecked.Value;
                deferredLoading = ChkBxDeferredLoading.IsChecked.Value;
                App.MWPMainWindow.SetDeferredLoading(deferredLoading);
                WaitAnimation.LowQuality = lowQAnimation = ChkBxLowQAnimation.IsChecked.Value;
                noFetchRefresh = ChkBxNoFetchRefresh.IsChecked.Value;
                disableAutomation = !ChkBxEnableScreenreaders.IsChecked.Value;
                MailPreview.MaxMailToLength = (int)SldrMailToCharCount.Value;

                BtnSave.IsEnabled = false;
                isUnsaved = false;
                // Tells listeners the page is now saved; the null check skips the call when nobody
                // subscribes.
                if (SaveStateChanged != null)
                {
                    SaveStateChanged(this, true);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // This is the first thing to check: Permissions!
                // It happens often if the file is marked 'Read-only'.
                App.LogInfo("Performance: Access denied. Check file permissions or Read-only attribute (" + ex.Message + ").");
            }
            catch (IOException ex)
            {
                // Usually means the file is being used by another program
                // or the path doesn't exist (Directory Not Found!).
                App.LogInfo("Performance: File is in use by another process or path is a directory (" + ex.Message + ").");
            }
            catch (Exception ex)
            {
                // General fallback for other unexpected crashes.
                App.LogInfo("Performance: Critical save error  (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Builds a detached Performance element owned by doc, with one child per setting named as
        /// LoadSettings reads them. Booleans are written by bool.ToString as "True" or "False",
        /// which Boolean.TryParse reads back case-insensitively. MailToMaxChars uses the N0 format,
        /// which rounds to a whole number and adds group separators in the current culture, so
        /// 1234.6 becomes "1,235" in an English culture. IsChecked.Value throws if a checkbox is
        /// indeterminate, and Save's last catch then logs it.
        /// </summary>
        private XmlNode CreatePerformanceNode(XmlDocument doc)
        {
            XmlElement performance = doc.CreateElement("Performance");

            XmlElement setting = doc.CreateElement("CollapseGroupHeaders");
            setting.InnerText = ChkBxCollapseGroupHeaders.IsChecked.Value.ToString();
            performance.AppendChild(setting);

            setting = doc.CreateElement("FastScrolling");
            setting.InnerText = ChkBxDeferredLoading.IsChecked.Value.ToString();
            performance.AppendChild(setting);

            setting = doc.CreateElement("LowQualityAnimation");
            setting.InnerText = ChkBxLowQAnimation.IsChecked.Value.ToString();
            performance.AppendChild(setting);

            setting = doc.CreateElement("NoFetchRefresh");
            setting.InnerText = ChkBxNoFetchRefresh.IsChecked.Value.ToString();
            performance.AppendChild(setting);

            setting = doc.CreateElement("MailToMaxChars");
            setting.InnerText = SldrMailToCharCount.Value.ToString("N0");
            performance.AppendChild(setting);

            setting = doc.CreateElement("DisableAutomation");
            // Stored inverted: a checked enable-screenreaders box writes DisableAutomation as
            // False.
            setting.InnerText = (!ChkBxEnableScreenreaders.IsChecked.Value).ToString();
            performance.AppendChild(setting);

            return performance;
        }

        /// <summary>
        /// Clears feedback when the page is left, but keeps it while edits are unsaved, so the
        /// reminder still shows on return.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (isUnsaved == false)
            {
                TxtBlkFeedback.Text = null;
            }
        }
        /// <summary>
        /// Syncs the throttle slider with CheckingMail.FetchLines while change events are off, so
        /// this does not mark the page unsaved. When the slider moves and the stored ThrottleValue
        /// text differs from FetchLines, Save runs at once and also writes the current checkbox and
        /// slider states, including any unsaved edits. Because the conversion rounds down to tens,
        /// FetchLines 85 gives slider position 8, and Save converts that back and stores 80 lines.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            enableChangedEvents = false;
            double val = ConvertLinesToSliderValue(CheckingMail.FetchLines);
            if (val != SldrThrottle.Value)
            {
                SldrThrottle.Value = val;
                TxtBlkFeedback.Text = null;
                XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
                if (xmlDoc != null)
                {
                    XmlNode throttleVal = xmlDoc.SelectSingleNode("GeneralSettings/CheckMail/ThrottleValue");
                    if (throttleVal != null)
                    {
                        // Compares the stored text with FetchLines as a string; a save runs only
                        // when they disagree.
                        if (!throttleVal.InnerText.Equals(CheckingMail.FetchLines.ToString()))
                        {
                            Save();
                        }
                    }
                    
                }
            }

            // The note shows only when FirstAlert is enabled, which also selects the reset default
            // for the throttle.
            TxtBlkFANote.Visibility = FirstAlert.FAEnabled ? Visibility.Visible : Visibility.Collapsed;
            enableChangedEvents = true;

            // Both the main window and the settings object are dereferenced inside, so the block
            // is skipped until both are set.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // The pack URI loads the font embedded in the application resources, and the
                // second argument names the family within it.
                FontFamily font = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    // Set Bold Font to match Search Box Button Text
                    TxtBlcSpamThrottle.FontFamily = font;
                    TxtBlcMailToCount.FontFamily = font;
                }

                // Select settings list item to match this form
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.General, 4);

                // Refreshes shortcut editor.
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();
            }
        }
        /// <summary>
        /// Shared handler for every edit on the page, also called directly by the slider handlers.
        /// It does nothing while enableChangedEvents is false. BtnSave is assigned only after
        /// InitializeComponent, so handlers raised while the XAML sets initial values find it null,
        /// which the null checks cover.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                if (BtnSave != null)
                {
                    BtnSave.IsEnabled = true;
                }
                if (SaveSettingsPerformance != null)
                {
                    // Display Unsaved Changes
                    DisplayUnsavedReminder();
                }

                if (SaveStateChanged != null)
                {
                    SaveStateChanged(this, false);
                }
                isUnsaved = true;
            }
        }
        #region SaveSettings
        /// <summary>
        /// Shows the cached reminder in the save panel; its text stays null until
        /// BindToLanguageFile has run.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            SaveSettingsPerformance.FeedbackText = unsavedReminder;
            SaveSettingsPerformance.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }
        #endregion

        #region Help!!
        /// <summary>
        /// Single point through which every help handler raises UpdateHelpInfo; with no subscriber
        /// the call does nothing.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(
                    new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }
        /// <summary>
        /// Default and Reset carry no text, so null is passed.
        /// </summary>
        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        private void ChkBxLowQAnimation_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "LowQualityAnimation", "Help"), false);
        }
        private void ChkBxDeferredScrolling_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "FastScrolling", "Help"), false);
        }
        private void ChkBxCollapseGroupHeaders_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CollapseGroupHeaders", "Help"), false);
        }
        private void ChkBxNoFetchRefresh_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NoFetchRefresh", "Help"), false);
        }

        private void TxtBxDownloadLines_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString("Language/SettingsTab/GeneralSettings/CheckMailSettings", "SpamThrottle/DownloadLines", "Help"), false);
        }

        private void SldrThrottle_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString("Language/SettingsTab/GeneralSettings/CheckMailSettings", "SpamThrottle/Slider", "Help"), false);
        }

        #endregion

        #region Fetch Throttle

        /// <summary>
        /// Shows the line count for the slider position and marks the page unsaved only when that
        /// count differs from the current FetchLines, so returning the slider to the saved position
        /// raises nothing. SettingsChanged still ignores the call while enableChangedEvents is
        /// false.
        /// </summary>
        private void SldrThrottle_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int t = ConvertSliderValueToLines(SldrThrottle.Value);

            // JIC
            if (t < 0)
            {
                // A negative count is displayed as the maximum-position value instead.
                TxtBxDownloadLines.Text = DefaultOfflineCheck.ToString();
            }
            else
            {
                TxtBxDownloadLines.Text = t.ToString();
            }

            if (t != CheckingMail.FetchLines)
            {
                SettingsChanged(null, null);
            }
        }

        /// <summary>
        /// Maps a slider position to lines. The maximum position gives 9999, a positive position is
        /// multiplied by ten and truncated, and zero or less gives 0. For example, 6.37 gives 63
        /// lines, while at Maximum the result is 9999 rather than Maximum times ten.
        /// </summary>
        private int ConvertSliderValueToLines(double value)
        {
            if (value == SldrThrottle.Maximum)
            {
                return DefaultOfflineCheck;
            }
            else if (value > 0)
            {
                return (int)(value * 10);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Inverse of ConvertSliderValueToLines. Counts at or above Maximum times ten, such as
        /// 9999, give Maximum, positive counts are divided by ten, and zero or negative counts give
        /// 0. The integer division rounds down before widening to double, so 85 lines gives 8,
        /// which converts back to 80.
        /// </summary>
        private double ConvertLinesToSliderValue(int lines)
        {
            if (lines >= (SldrThrottle.Maximum * 10))
            {
                return SldrThrottle.Maximum;
            }
            else if (lines > 0)
            {
                return lines / 10;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Line count stored when the slider sits at its maximum; ConvertLinesToSliderValue maps it
        /// back to the maximum position.
        /// </summary>
        private const int DefaultOfflineCheck = 9999;
        /// <summary>
        /// Reset targets: 80 lines when FirstAlert is enabled, otherwise 600.
        /// </summary>
        private const int DefaultFAInLines = 80;
        private const int DefaultLinesDownloaded = 600;

        /// <summary>
        /// Setting the slider raises its ValueChanged handler, which updates the line text and
        /// marks the page unsaved if the count differs from FetchLines. 80 maps to position 8 and
        /// 600 to 60, unless Maximum times ten is at or below that count, in which case the slider
        /// goes to Maximum.
        /// </summary>
        private void BtnResetSpamThrottle_Click(object sender, RoutedEventArgs e)
        {
            SldrThrottle.Value = ConvertLinesToSliderValue(FirstAlert.FAEnabled ? DefaultFAInLines : DefaultLinesDownloaded);
        }

        #endregion // Fetch Throttle

        #region Mail To Character Count
        /// <summary>
        /// Every move marks the page unsaved, while MailPreview.MaxMailToLength changes only on
        /// Save or LoadSettings.
        /// </summary>
        private void SldrMailToCharCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SettingsChanged(sender, e);
        }
        private void SldrMailToCharCount_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MailToMaxChars", "Help"), false);
        }
        #endregion

        #region Screen Readers

        private void ChkBxDisableAutomation_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "EnableScreenreaders", "Help"), false);
        }

        #endregion

        #region Visuals in the tree
        /// <summary>
        /// Depth-first walk that adds every descendant to visualList, each parent before its
        /// children. An exception ends the loop at the level where it occurs, silently, and keeps
        /// what was already added.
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
            catch { } 
        }

        /// <summary>
        /// Collects display text from labels, checkboxes, group boxes, text blocks, radio buttons,
        /// buttons and text boxes, plus each item of combo and list boxes, into SearchSuggestions,
        /// skipping empty strings. An exception, such as one from a control whose Content is null,
        /// ends the scan silently and keeps the suggestions added so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);
            // Holds the text for the current visual, which is added once at the end of the loop
            // body.
            string str = "";

            try
            {
                foreach (Visual vis in visualList)
                {
                    if (vis is Label)
                    {
                        str = (vis as Label).Content.ToString();
                    }                    
                    if (vis is CheckBox)
                    {
                        str = (vis as CheckBox).Content.ToString();
                    }                    
                    if (vis is GroupBox)
                    {
                        str = (vis as GroupBox).Header.ToString();
                    }                    
                    if (vis is TextBlock)
                    {
                        str = (vis as TextBlock).Text.ToString();
                    }                    
                    if (vis is RadioButton)
                    {
                        str = (vis as RadioButton).Content.ToString();
                    }                    
                    if (vis is Button)
                    {
                        str = (vis as Button).Content.ToString();
                    }

                    if (vis is TextBox)
                    {
                        str = (vis as TextBox).Text.ToString();
                    }
                    if (vis is ComboBox)
                    {
                        if ((vis as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (vis as ComboBox).Items.Count; i++)
                            {
                                if ((vis as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem comboItem = (ComboBoxItem)(vis as ComboBox).Items[i];
                                    if (comboItem != null)
                                    {
                                        str = comboItem.Content.ToString();
                                    }
                                }
                                else if ((vis as ComboBox).Items[i] is String)
                                {
                                    str = (vis as ComboBox).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(str))
                                {
                                    SearchSuggestions.Add(str);
                                }
                            }
                        }
                        // Combo box items were already added inside the loop, so str is cleared to
                        // keep the shared add below from repeating the last item.
                        str = "";
                    }
                    if (vis is ListBox)
                    {
                        if ((vis as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (vis as ListBox).Items.Count; i++)
                            {
                                if ((vis as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem listItem = (ListBoxItem)(vis as ListBox).Items[i];
                                    if (listItem != null)
                                    {
                                        str = listItem.Content.ToString();
                                    }
                                }
                                else if ((vis as ListBox).Items[i] is String)
                                {
                                    str = (vis as ListBox).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(str))
                                {
                                    SearchSuggestions.Add(str);
                                }
                            }
                            str = "";
                        }
                    }

                    if (!String.IsNullOrEmpty(str))
                    {
                        SearchSuggestions.Add(str);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scales the page uniformly through LayoutTransform, which, unlike a render transform,
        /// takes part in measure and arrange, so the surrounding layout makes room; 1.25 draws the
        /// page at 125 percent. Each call replaces the previous transform rather than compounding
        /// it.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            LayoutRoot.LayoutTransform = transformGroup;
        }

        #endregion
    }
}
