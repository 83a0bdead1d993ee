/*
 * Loads, edits and saves the CheckMail section of the shared general-settings XML document for the
 * mail-checking settings page. LoadSettings copies the stored values into the check box and into
 * the static fetchLines, which every instance shares. Changes the user makes enable the save
 * button through SettingsChanged, and Save rebuilds the whole section with CreateCheckMailNode and
 * writes the file. UpdateAfterFAEnabled can raise and store fetchLines on its own, without the
 * user saving the page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// General settings page for checking mail. Its values live under GeneralSettings/CheckMail
    /// in GeneralSettings.xml; the lines-to-fetch throttle is set on the Performance page.
    /// </summary>
    public partial class CheckingMail : UserControl
    {
        const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/CheckMailSettings";
        private const string CheckMailPath = "GeneralSettings/CheckMail";
        /// <summary>
        /// Static, so the reminder text set by BindToLanguageFile is shared by every instance and
        /// stays null until that method has run.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// Kept false while LoadSettings sets controls from code, so SettingsChanged ignores those
        /// changes and does not mark the page unsaved.
        /// </summary>
        private bool enableChangedEvents = true;
        private bool isUnsaved = false;

        Button BtnSave;
        TextBlock TxtBlkFeedback;

        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Static and shared by all instances. Stays 600 until a stored ThrottleValue is read, and
        /// keeps its old value when the stored text is not a valid integer.
        /// </summary>
        private static int fetchLines = 600;

        /// <summary>
        /// How many lines of each mail are fetched when checking; 9999 means no limit.
        /// </summary>
        public static int FetchLines
        {
            get { return fetchLines; }
            set { fetchLines = value; }
        }

        public CheckingMail()
        {
            InitializeComponent();
            BtnSave = SaveSettingsCheckMail.SaveButton;
            BtnSave.Click += new RoutedEventHandler(BtnSave_Click);
            TxtBlkFeedback = SaveSettingsCheckMail.Feedback;
        }

        /// <summary>
        /// Reads the section into the page and FetchLines. A document without the section gets
        /// one in memory, so the Performance page finds ThrottleValue to write into.
        /// </summary>
        public void LoadSettings()
        {
            // Every path through this method ends by turning change events back on and clearing
            // the unsaved state, even when there is no settings document.
            enableChangedEvents = false;
            XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
            if (xmlDoc != null)
            {
                XmlNode checkMail = xmlDoc.SelectSingleNode(CheckMailPath);
                if (checkMail == null)
                {
                    XmlNode root = xmlDoc.SelectSingleNode("GeneralSettings");
                    if (root != null)
                    {
                        // The new section is built from the current fetchLines and check box, and
                        // it exists only in memory until something saves the document.
                        root.AppendChild(CreateCheckMailNode(xmlDoc));
                    }
                }
                else
                {
                    int lines;
                    XmlNode node = checkMail.SelectSingleNode("ThrottleValue");
                    if (node != null && int.TryParse(node.InnerText, out lines))
                    {
                        fetchLines = lines;
                    }

                    bool junk;
                    node = checkMail.SelectSingleNode("JunkOption");
                    if (node != null && bool.TryParse(node.InnerText, out junk))
                    {
                        ChkBxJunkOption.IsChecked = junk;
                    }
                }
            }
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            enableChangedEvents = true;
        }

        public void BindToLanguageFile()
        {
            string header = App.FindLanguageString(LanguageXMLSection, "@Text");
            // ToUpper runs only on non-empty text, so a missing string stays null or empty instead
            // of throwing.
            txtblcHeader.Text = string.IsNullOrEmpty(header) ? header : header.ToUpper();
            TxtBlkJunkOption.Text = App.FindLanguageString(LanguageXMLSection, "JunkOption", "@Text");
            txtblkJunkOptionHint.Text = App.FindLanguageString(LanguageXMLSection, "JunkOptionHint", "@Text");
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            SaveSettingsCheckMail.BindToLanguageFile();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        public void Save()
        {
            try
            {
                // A false result means no document was written, so the feedback and the save
                // button keep their unsaved state.
                if (WriteCheckMailNode())
                {
                    TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
                    TxtBlkFeedback.Foreground = Brushes.Green;
                    BtnSave.IsEnabled = false;
                    isUnsaved = false;
                    SaveStateChanged?.Invoke(this, true);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                App.LogInfo("CheckingMail: Access denied. Check file permissions or Read-only attribute (" + ex.Message + ").");
            }
            catch (IOException ex)
            {
                App.LogInfo("CheckingMail: File is in use by another process or path is a directory (" + ex.Message + ").");
            }
            catch (Exception ex)
            {
                App.LogInfo("CheckingMail: Critical save error  (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Replaces the CheckMail section with the page's values and FetchLines, and writes the
        /// file. Returns false when there is no settings document.
        /// </summary>
        private bool WriteCheckMailNode()
        {
            XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
            XmlNode root = xmlDoc?.SelectSingleNode("GeneralSettings");
            if (root == null)
            {
                return false;
            }
            // The old section is replaced with a newly built one, not edited. Any child elements
            // other than ThrottleValue and JunkOption are not carried over.
            XmlNode checkMail = root.SelectSingleNode("CheckMail");
            XmlNode replacementNode = CreateCheckMailNode(xmlDoc);
            if (checkMail == null)
            {
                root.AppendChild(replacementNode);
            }
            else
            {
                root.ReplaceChild(replacementNode, checkMail);
            }
            // The XML document is saved to disk only after it has been updated in memory, so a
            // failed save can leave the in-memory document newer than the file.
            xmlDoc.Save(GeneralSettings.GeneralSettingsFile);
            return true;
        }

        private XmlNode CreateCheckMailNode(XmlDocument doc)
        {
            XmlElement checkMail = doc.CreateElement("CheckMail");

            XmlElement setting = doc.CreateElement("ThrottleValue");
            setting.InnerText = fetchLines.ToString();
            checkMail.AppendChild(setting);

            setting = doc.CreateElement("JunkOption");
            // An indeterminate check box (null) is stored as False. bool.ToString writes True or
            // False, which bool.TryParse in LoadSettings reads back.
            setting.InnerText = (ChkBxJunkOption.IsChecked ?? false).ToString();
            checkMail.AppendChild(setting);

            return checkMail;
        }

        /// <summary>
        /// FirstAlert needs at least FAMinLines of each mail, so turning it on raises the lines
        /// fetched to that and stores it at once.
        /// </summary>
        public void UpdateAfterFAEnabled()
        {
            // This only ever raises the value and never lowers it. For example, a stored 9999 (no
            // limit) is already at least FAMinLines and is left unchanged.
            if (fetchLines < FirstAlert.FAMinLines)
            {
                // The in-memory value is raised before the write is tried, so it stays raised even
                // if saving the file throws.
                fetchLines = FirstAlert.FAMinLines;
                try
                {
                    XmlNode throttleVal = GeneralSettings.GeneralSettingsXML?.SelectSingleNode(CheckMailPath + "/ThrottleValue");
                    if (throttleVal != null)
                    {
                        // Only ThrottleValue is updated here, so a JunkOption change the user has
                        // not saved is not written.
                        throttleVal.InnerText = fetchLines.ToString();
                        GeneralSettings.GeneralSettingsXML.Save(GeneralSettings.GeneralSettingsFile);
                    }
                    else
                    {
                        // When there is no ThrottleValue node, the whole section is written
                        // instead, which also stores the check box's current state.
                        WriteCheckMailNode();
                    }
                }
                catch (Exception ex)
                {
                    App.LogInfo("CheckingMail: Critical save error  (" + ex.Message + ").");
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Leaving the page with unsaved edits keeps the reminder visible. Otherwise the old
            // "saved" message is cleared.
            if (isUnsaved == false)
            {
                TxtBlkFeedback.Text = null;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // Select settings list item to match this form
                App.MWPMainWindow.CheckSettingSelection(0, 1);
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();
            }
        }

        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                BtnSave.IsEnabled = true;
                // The reminder is shown through SaveSettingsCheckMail rather than TxtBlkFeedback,
                // so it also gets the unsaved colour.
                SaveSettingsCheckMail.FeedbackText = unsavedReminder;
                SaveSettingsCheckMail.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
                // Passing false tells listeners the page now has unsaved changes. Save passes true
                // once the file has been written.
                SaveStateChanged?.Invoke(this, false);
                isUnsaved = true;
            }
        }

        #region Help
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Passes no text with the Default type, so the listener shows its default help in
            // place of the hover text.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void ChkBxJunkOption_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "JunkOption", "Help"), false);
        }
        #endregion

        public void UpdateScale(double scale)
        {
            // A scale of 1.0 keeps the original size. Each call replaces the previous transform
            // instead of adding to it.
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            // A LayoutTransform, unlike a RenderTransform, is applied before layout, so the
            // surrounding controls make room for the scaled page.
            LayoutRoot.LayoutTransform = transformGroup;
        }
    }
}
