/*
 * Runs a WPF settings panel for automatic update checks and prepares the files an external updater
 * reads. Check settings are held in static fields so static callers can read them. Those fields
 * are loaded from and saved to the Updates node of the shared general-settings XML document. The
 * download folder and frequency are also mirrored into a key=value INI file in the user app-data
 * directory. UpdateConfigINI refreshes that INI, can replace the update feed URL with a filtered
 * local copy, and removes a stale updates.aiu file. LoadSettings must run before edits are
 * tracked, because SettingsChanged and the combo handler are gated by flags that it sets.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Net;
using System.Xml;
using System.Windows.Markup;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Threading;
using System.Security.Cryptography;
using static MailWasherPro.MWPEventDelegates;

namespace MailWasherPro
{
    public partial class Update : UserControl
    {
        #region Constants

        /// <summary>
        /// XPath-style section passed as the first argument to every App.FindLanguageString call
        /// that reads this panel's labels, help texts and feedback.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/UpdateSettings";
        /// <summary>
        /// Each feed constant is a remote text file of [Update...] sections, and UpdateConfigINI
        /// writes one of them into the INI URL key.
        /// </summary>
        private const string UpdateURLPro = "https://downloads.example/downloads/mailwasher_pro/update/updates.txt";
        private const string UpdateURLFreePro = "https://cdn.example/downloads/mailwasher_free/intermediate-update-check/updates.txt";
        private const string UpdateURLFree = "https://downloads.example/downloads/mailwasher_free/update-check/updates.txt";

        #endregion Constants

        #region Private Fields

        /// <summary>
        /// Full paths built once in the static constructor. The .ini holds the updater's key=value
        /// settings, and the .txt holds the filtered update feed that UpdateConfigINI writes.
        /// </summary>
        private static string updatesConfigFile;
        private static string updatesContentFile;
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        /// <summary>
        /// Localised "unsaved changes" text. It stays null until BindToLanguageFile runs, so
        /// DisplayUnsavedReminder shows nothing before that.
        /// </summary>
        private static string unsavedReminder;
        /// <summary>
        /// True between a SettingsChanged call and the next Save or LoadSettings.
        /// UserControl_Unloaded reads it to decide whether to keep the reminder text.
        /// </summary>
        private bool isUnsaved;
        /// <summary>
        /// Set by the first LoadSettings. Until then, combo selection changes (including those
        /// raised while XAML initialises) do not mark the panel unsaved.
        /// </summary>
        private bool hasLoaded;
        /// <summary>
        /// These three statics are shared by every instance and exposed through the static
        /// properties below. Save, CreateUpdatesNode, UpdateNextUpdateCheck and LoadSettings keep
        /// them in step with the XML.
        /// </summary>
        private static bool automaticUpdateEnabled;
        private static int checkFrequency;
        private static DateTime nextUpdateCheck;
        /// <summary>
        /// Exact format for NextUpdateCheck in the XML: day, month, four-digit year, a space, then
        /// 24-hour hours, minutes and seconds with no separators. LoadSettings parses with the same
        /// pattern, so the two must stay identical.
        /// </summary>
        private const string DateTimeFormat = "ddMMyyyy HHmmss";
        /// <summary>
        /// Backing value for UpdateView, used when the combo box is absent or has no selection.
        /// </summary>
        private int updateView;
        #endregion Private Fields

        #region Public Events

        public event BooleanEventDelegate SaveStateChanged;
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        #endregion Public Events

        #region Public Properties

        /// <summary>
        /// Combo index for how many update notes to show: 0 latest, 1 last three, 2 all. This is
        /// the same mapping GetUpdateView and CreateUpdatesNode use.
        /// </summary>
        public int UpdateView
        {
            get
            {
                // The getter refreshes the stored value from the combo when it has a selection, so
                // a live UI choice wins over an earlier assignment.
                if (cmbbxNumberOfUpdates != null)
                {
                    if (cmbbxNumberOfUpdates.SelectedIndex != -1)
                    {
                        updateView = cmbbxNumberOfUpdates.SelectedIndex;
                    }
                }
                return updateView;
            }
            set
            {
                updateView = value;
                // Values outside 0 to 2 are still stored but are not pushed to the combo, because
                // the combo holds only three items.
                if (cmbbxNumberOfUpdates != null && value >= 0 && value <= 2)
                {
                    cmbbxNumberOfUpdates.SelectedIndex = value;
                }
            }
        }
        #endregion Public Properties
        /// <summary>
        /// Cleared by LoadSettings while it fills the controls, so programmatic changes do not
        /// enable Save or raise SaveStateChanged.
        /// </summary>
        private bool enableChangedEvents = true;
        /// <summary>
        /// INI key/value pairs loaded by LoadSettings(true). Save overwrites only the
        /// DownloadsFolder and CheckFrequency keys if they are already present, then rewrites the
        /// whole set.
        /// </summary>
        Dictionary<string, string> config = new Dictionary<string, string>();
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list that EnumVisual fills depth-first. UpdateSearchSuggestions clears and
        /// rebuilds it on each call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        /// <summary>
        /// Defaults before any settings are read: checks enabled, every 2 days, and a next-check
        /// time earlier than any real date.
        /// </summary>
        static Update()
        {
            updatesConfigFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "updater.ini";
            updatesContentFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "updater.txt";
            automaticUpdateEnabled = true;
            checkFrequency = 2;
            nextUpdateCheck = DateTime.MinValue;
        }

        public Update()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the save button and feedback block
            // belong to the SaveSettingsUpdate child created there.
            AttachSaveSettingsControls();
            ChkBxAutoCheck.IsChecked = automaticUpdateEnabled;
        }

        private void AttachSaveSettingsControls()
        {
            // Takes the button and text block out of the shared save/feedback control so this
            // panel can enable the button and write feedback directly.
            BtnSave = SaveSettingsUpdate.SaveButton;
            BtnSave.Click += BtnSave_Click;
            TxtBlkFeedback = SaveSettingsUpdate.Feedback;
        }

        /// <summary>
        /// Fills every label from the language file. It also refreshes the static unsavedReminder
        /// and the child save control's own texts.
        /// </summary>
        public void BindToLanguageFile()
        {
            string txtHeader = "";
            TxtBlkAutoCheckLabel.Text = App.FindLanguageString(LanguageXMLSection, "CheckForUpdate", "@Text");
            TxtBlkFrequencyPrefix.Text = App.FindLanguageString(LanguageXMLSection, "CheckFrequency", "@Prefix");
            TxtBlkFrequencySuffix.Text = App.FindLanguageString(LanguageXMLSection, "CheckFrequency", "@Suffix");
            TxtBlkDownloadToLabel.Text = App.FindLanguageString(LanguageXMLSection, "DownloadTo", "@Text");
            BtnBrowse.Content = App.FindLanguageString(LanguageXMLSection, "DownloadTo/Browse", "@Text");
            TxtBlkGoToFolder.Text = App.FindLanguageString(LanguageXMLSection, "DownloadTo/GoToFolder", "@Text");
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            txtHeader = App.FindLanguageString(LanguageXMLSection, "@Text");
            txtblcHeader.Text = txtHeader;
            // The header is shown upper-cased with the current culture. An empty or null lookup
            // result is assigned as it is, because ToUpper on null would throw.
            if (!String.IsNullOrEmpty(txtHeader))
            {
                txtblcHeader.Text = txtHeader.ToUpper();
            }
            txtblkNumberOfUpdates.Text = App.FindLanguageString(LanguageXMLSection, "UpdateView", "@Text");
            cmbbxNumberOfUpdatesLatest.Content = App.FindLanguageString(LanguageXMLSection, "UpdateView/Latest", "@Text");
            cmbbxNumberOfUpdatesLast3.Content = App.FindLanguageString(LanguageXMLSection, "UpdateView/Last3", "@Text");
            cmbbxNumberOfUpdatesAll.Content = App.FindLanguageString(LanguageXMLSection, "UpdateView/AllUpdates", "@Text");
            SaveSettingsUpdate.BindToLanguageFile();
        }
        
        public static bool AutomaticUpdateEnabled => automaticUpdateEnabled;
        public static int CheckFrequency => checkFrequency;
        public static DateTime NextUpdateCheck => nextUpdateCheck;

        /// <summary>
        /// Saves only when the frequency box holds text that App.StringToInt turns into a value
        /// above zero. Otherwise it shows a red localised error and nothing is written.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string text = TxtBxFrequencyValue.Text;
            if (!string.IsNullOrEmpty(text) && App.StringToInt(text) > 0)
            {
                Save();
            }
            else
            {
                TxtBlkFeedback.Text = App.FindLanguageString(LanguageXMLSection, "Feedback", "InvalidFrequency");
                TxtBlkFeedback.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Persists in this order: the Updates node in the general-settings XML, then the INI
        /// (known keys only), then the auto-check switch on the main window, then the UI save
        /// state. An exception anywhere in the outer try is logged, and the feedback, button and
        /// isUnsaved are left as they were.
        /// </summary>
        public void Save()
        {
            try
            {
                // An empty frequency box is refilled from the current static frequency, so the XML
                // and INI never receive an empty CheckFrequency.
                if (String.IsNullOrEmpty(TxtBxFrequencyValue.Text))
                {
                    TxtBxFrequencyValue.Text = checkFrequency.ToString();
                }
                XmlDocument auDoc = GeneralSettings.GeneralSettingsXML;
                if (auDoc != null)
                {
                    XmlNode root = auDoc.SelectSingleNode("GeneralSettings");
                    XmlNode updatesNode = root.SelectSingleNode("Updates");
                    // CreateUpdatesNode builds a fresh node from the controls and may move
                    // nextUpdateCheck. The old Updates node is replaced whole rather than edited.
                    XmlNode node = CreateUpdatesNode(auDoc);
                    if (updatesNode == null)
                    {
                        root.AppendChild(node);
                    }
                    else
                    {
                        root.ReplaceChild(node, updatesNode);
                    }
                }
                else
                {
                    // With no loaded settings document, a new one holding only
                    // GeneralSettings/Updates is built. It is written to the settings file but is
                    // not assigned back to GeneralSettings.GeneralSettingsXML.
                    auDoc = new XmlDocument();
                    XmlElement genNode = auDoc.CreateElement("GeneralSettings");
                    auDoc.AppendChild(genNode);
                    genNode.AppendChild(CreateUpdatesNode(auDoc));
                }

                // File write failures are only logged here, so the INI write and success feedback
                // below still run.
                try
                {
                    auDoc.Save(GeneralSettings.GeneralSettingsFile);
                }
                catch (UnauthorizedAccessException ex)
                {
                    App.LogInfo($"GeneralSettings: Access denied. Check file permissions or Read-only attribute ({ex.Message}).");
                }
                catch (IOException ex)
                {
                    App.LogInfo($"GeneralSettings: File is in use by another process or path is a directory ({ex.Message}).");
                }
                catch (Exception ex)
                {
                    App.LogInfo($"GeneralSettings: Critical save error  ({ex.Message}).");
                }

                // Only keys already read from the INI are updated. If LoadSettings never loaded
                // the INI, config is empty and no INI file is written.
                if(config.ContainsKey("DownloadsFolder"))
                {
                    config["DownloadsFolder"] = TxtBxDownloadPath.Text;
                }

                if (config.ContainsKey("CheckFrequency"))
                {
                    config["CheckFrequency"] = TxtBxFrequencyValue.Text;
                }
                if (config.Count > 0)
                {
                    SaveConfigINI(config);
                }
                // The new switch state decides whether the main window restarts or stops its
                // automatic update checks.
                automaticUpdateEnabled = ChkBxAutoCheck.IsChecked.Value;
                if (automaticUpdateEnabled)
                {
                    App.MWPMainWindow.AutoUpdateCheck();
                }
                else
                {
                    App.MWPMainWindow.DisableAutoUpdate();
                }
                TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
                TxtBlkFeedback.Foreground = Brushes.Green;
                BtnSave.IsEnabled = false;
                isUnsaved = false;
                // Passing true tells listeners that the panel now has no pending changes.
                // SettingsChanged sends false for the opposite case.
                SaveStateChanged?.Invoke(this, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                App.LogInfo($"Update: Access denied. Check file permissions or Read-only attribute ({ex.Message}).");
            }
            catch (IOException ex)
            {
                App.LogInfo($"Update: File is in use by another process or path is a directory ({ex.Message}).");
            }
            catch (Exception ex)
            {
                App.LogInfo($"Update: Critical save error  ({ex.Message}).");
            }
        }

        /// <summary>
        /// Builds an Updates element with Enable, CheckFrequency, DownloadPath, NextUpdateCheck and
        /// UpdateView children, all read from the current controls. As a side effect it can change
        /// the static frequency and next-check time and reset the main window's update timer.
        /// </summary>
        private XmlNode CreateUpdatesNode(XmlDocument doc)
        {
            XmlElement updateNode = doc.CreateElement("Updates");
            XmlElement node = doc.CreateElement("Enable");
            node.InnerText = ChkBxAutoCheck.IsChecked.Value.ToString();
            updateNode.AppendChild(node);

            node = doc.CreateElement("CheckFrequency");
            node.InnerText = TxtBxFrequencyValue.Text;
            updateNode.AppendChild(node);

            node = doc.CreateElement("DownloadPath");
            node.InnerText = TxtBxDownloadPath.Text;
            updateNode.AppendChild(node);

            node = doc.CreateElement("NextUpdateCheck");
            int freq = App.StringToInt(TxtBxFrequencyValue.Text);
            // The next check is moved only when the frequency really changes to a positive value.
            // For example, going from 2 to 7 sets the next check to now plus 7 days. Re-saving an
            // unchanged 2 keeps the existing next-check time.
            if (checkFrequency != freq && freq > 0)
            {
                nextUpdateCheck = DateTime.Now.AddDays(freq);
                checkFrequency = freq;
                App.MWPMainWindow.ResetUpdateTimer();
            }
            node.InnerText = nextUpdateCheck.ToString(DateTimeFormat);
            updateNode.AppendChild(node);

            node = doc.CreateElement("UpdateView");
            // Writes the same words that LoadSettings and GetUpdateView read back. With no
            // selection (index -1) the UpdateView element is left empty, and GetUpdateView then
            // treats it as 0.
            switch (cmbbxNumberOfUpdates.SelectedIndex)
            {
                case 0:
                    node.InnerText = "latest";
                    break;
                case 1:
                    node.InnerText = "last3";
                    break;
                case 2:
                    node.InnerText = "all";
                    break;
            }
            updateNode.AppendChild(node);

            return updateNode;
        }

        /// <summary>
        /// Static helper that pushes the next check forward by the current frequency from now and
        /// writes it into the loaded settings document. The in-memory value changes even if the
        /// file write then fails and is only logged. Nothing happens when no settings document is
        /// loaded.
        /// </summary>
        public static void UpdateNextUpdateCheck()
        {
            XmlDocument doc = GeneralSettings.GeneralSettingsXML;
            if (doc != null)
            {
                XmlNode auNode = App.GetNodeFromPath(doc, "GeneralSettings/Updates/NextUpdateCheck");
                nextUpdateCheck = DateTime.Now.AddDays(checkFrequency);
                auNode.InnerText = nextUpdateCheck.ToString(DateTimeFormat);

                try
                {
                    doc.Save(GeneralSettings.GeneralSettingsFile);
                }
                catch (UnauthorizedAccessException ex)
                {
                    App.LogInfo($"GeneralSettings: Access denied. Check file permissions or Read-only attribute ({ex.Message}).");
                }
                catch (IOException ex)
                {
                    App.LogInfo($"GeneralSettings: File is in use by another process or path is a directory ({ex.Message}).");
                }
                catch (Exception)
                {
                    App.LogError("Cannot save next update check");
                }
            }
        }

        /// <summary>
        /// Copies the Updates node into the statics and controls, and, when loadConfig is true,
        /// reads the INI into config and the download-path and frequency boxes. It finishes by
        /// marking the panel clean and loaded.
        /// </summary>
        public void LoadSettings(bool loadConfig)
        {
            // Setting control values below fires TextChanged and SelectionChanged. This flag makes
            // SettingsChanged ignore them.
            enableChangedEvents = false;
            XmlDocument auDoc = GeneralSettings.GeneralSettingsXML;
            if (auDoc != null)
            {
                XmlNode auNode = auDoc.SelectSingleNode("GeneralSettings/Updates");
                if (auNode != null)
                {
                    XmlNode node = auNode.SelectSingleNode("Enable");
                    if (node != null)
                    {
                        // An Enable value that does not parse becomes false, which switches
                        // automatic checks off.
                        Boolean.TryParse(node.InnerText, out Boolean val);
                        automaticUpdateEnabled = val;
                        ChkBxAutoCheck.IsChecked = automaticUpdateEnabled;
                    }
                    node = auNode.SelectSingleNode("CheckFrequency");
                    if (node != null)
                    {
                        // A frequency that does not parse keeps the previous static value. This
                        // value feeds the next-check arithmetic, while the text box is filled from
                        // the INI below.
                        if (int.TryParse(node.InnerText, out int updateFreqVal))
                        {
                            checkFrequency = updateFreqVal;
                        }
                    }
                    node = auNode.SelectSingleNode("NextUpdateCheck");
                    if (node != null)
                    {
                        // Must match DateTimeFormat exactly. A value in any other shape throws
                        // FormatException, which is not caught in this method.
                        nextUpdateCheck = DateTime.ParseExact(node.InnerText, DateTimeFormat, CultureInfo.CurrentCulture);
                    }
                    node = auNode.SelectSingleNode("UpdateView");
                    if (node != null)
                    {
                        // Any word other than all, last3 or latest leaves the combo's current
                        // selection unchanged.
                        if (node.InnerText == "all")
                        {
                            cmbbxNumberOfUpdatesAll.IsSelected = true;
                        }
                        if (node.InnerText == "last3")
                        {
                            cmbbxNumberOfUpdatesLast3.IsSelected = true;
                        }
                        if (node.InnerText == "latest")
                        {
                            cmbbxNumberOfUpdatesLatest.IsSelected = true;
                        }
                    }

                }
            }

            if (loadConfig)
            {
                // Rebuilds config from disk. INI values then override the download path and the
                // frequency box, and the tooltip shows the full path for long values.
                LoadConfigINI(config);
                if(config.ContainsKey("DownloadsFolder"))
                {
                    TxtBxDownloadPath.Text = config["DownloadsFolder"];
                    TxtBxDownloadPath.ToolTip = TxtBxDownloadPath.Text;
                }
                if (config.ContainsKey("CheckFrequency"))
                {
                    TxtBxFrequencyValue.Text = config["CheckFrequency"];
                }
            }
            // Resets to a clean state after loading. hasLoaded turns on the combo handler from now
            // on.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            enableChangedEvents = true;
            hasLoaded = true;
        }

        /// <summary>
        /// Reads an INI whose first line must be exactly [General], followed by key=value lines up
        /// to the first empty line or end of file. Each line is split at its first '=', so "a=b=c"
        /// gives key a and value b=c. Lines with no '=' are skipped. A repeated key makes
        /// Dictionary.Add throw, and a missing user file makes the StreamReader constructor throw.
        /// Neither is caught here.
        /// </summary>
        public static void LoadConfigINI(Dictionary<string, string> storeConfig)
        {
            storeConfig.Clear();
            using (StreamReader file = new StreamReader(updatesConfigFile))
            {
                string line;
                line = file.ReadLine();
                // A missing header, including an empty file where ReadLine returns null, is
                // treated as corruption and handled by the restore branch below.
                if (String.Equals(line, "[General]"))
                {
                    line = file.ReadLine();
                    while (line != null && line.Length > 0)
                    {
                        int index = line.IndexOf('=');
                        if (index > -1)
                        {
                            storeConfig.Add(line.Substring(0, index), line.Substring(index + 1, line.Length - (index + 1)));
                        }

                        line = file.ReadLine();
                    }
                }
                else
                {
                    // The file is corrupted, try to restore from app dir
                    try
                    {
                        // The reader is closed first so its handle does not block the delete. The
                        // copy in the common app-data directory then replaces the user file, and
                        // is parsed with the same rules as above.
                        file.Close();
                        File.Delete(updatesConfigFile);
                        File.Copy(App.MWPCommonAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "updater.ini", updatesConfigFile);
                        using (StreamReader restored = new StreamReader(updatesConfigFile))
                        {
                            if (String.Equals(restored.ReadLine(), "[General]"))
                            {
                                for (line = restored.ReadLine(); line != null && line.Length > 0; line = restored.ReadLine())
                                {
                                    int index = line.IndexOf('=');
                                    if (index > -1)
                                    {
                                        storeConfig.Add(line.Substring(0, index), line.Substring(index + 1));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed restore is only logged. storeConfig may then be empty or partly
                        // filled.
                        App.LogExceptionError(e);
                    }
                }
            }
        }
        /// <summary>
        /// Overwrites the INI with the header and one key=value line per entry in dictionary order.
        /// No blank lines are written, so LoadConfigINI reads every entry back.
        /// </summary>
        private static void SaveConfigINI(Dictionary<string, string> configFields)
        {
            using (StreamWriter file = new StreamWriter(updatesConfigFile, false))
            {
                file.WriteLine("[General]");
                foreach (KeyValuePair<string, string> kvp in configFields)
                {
                    file.WriteLine(kvp.Key + "=" + kvp.Value);
                }
            }
        }

        /// <summary>
        /// Maps the saved UpdateView word to 0 for latest, 1 for last3 and 2 for all. A missing
        /// document or node, an empty or unknown word, or any exception all give 0.
        /// </summary>
        public static int GetUpdateView()
        {
            int updateView = 0;
            try
            {
                XmlDocument auDoc = GeneralSettings.GeneralSettingsXML;
                if (auDoc != null)
                {
                    XmlNode auNode = auDoc.SelectSingleNode("GeneralSettings/Updates/UpdateView");
                    if (auNode != null)
                    {
                        if (!string.IsNullOrEmpty(auNode.InnerText))
                        {
                            if (auNode.InnerText == "latest")
                            {
                                updateView = 0;
                            }
                            if (auNode.InnerText == "last3")
                            {
                                updateView = 1;
                            }
                            if (auNode.InnerText == "all")
                            {
                                updateView = 2;
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return updateView;
        }
        
        /// <summary>
        /// Scans a feed made of [Update...] sections and returns the text of those whose Version
        /// line is newer than App.MWPVersion. It examines at most count sections and returns them
        /// in feed order. Each Version value has everything up to and including its first dot
        /// removed before comparison, so "Version=4.12.3" compares as 12.3. This matches the
        /// Minor.Build.Revision form written to the INI.
        /// </summary>
        private static string[] GetFirstNUpdateSectionsFromText(string content, int count)
        {
            var sectionList = new List<string>();
            var sb = new StringBuilder();
            int sectionCount = 0;
            bool capture = false;
            string remoteVer = "";
            string localVer = App.MWPVersion;

            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                // remoteVer keeps the latest Version line seen. When a section closes at the next
                // [Update header, it therefore holds that section's own version.
                if (line.StartsWith("Version="))
                {
                    remoteVer = line;
                    remoteVer = remoteVer.Replace("Version=", "");
                    if(!String.IsNullOrEmpty(remoteVer))
                    {
                        remoteVer = remoteVer.Trim();
                    }
                    int idx = remoteVer.IndexOf(".");
                    if(idx != -1)
                    {
                        remoteVer = remoteVer.Substring(idx + 1, remoteVer.Length - (idx + 1));
                    }
                }
                if (line.StartsWith("[Update"))
                {
                    // Closing the previous section. It is added only if its version is newer, but
                    // it counts toward the limit either way. For example, with count 3, local 12.3
                    // and sections 12.5, 12.4, 12.3, two sections are returned. A version string
                    // that System.Version cannot parse throws here, and the caller's catch logs
                    // it.
                    if (capture && sb.Length > 0)
                    {
                        if (!String.IsNullOrEmpty(remoteVer) && !String.IsNullOrEmpty(localVer))
                        {
                            Version rver = new Version(remoteVer);
                            Version lver = new Version(localVer);
                            if (rver > lver)
                            {
                                sectionList.Add(sb.ToString());
                            }
                        }
                        sectionCount++;
                        // When the limit is reached the loop stops before clearing sb. The final
                        // check below then fails on sectionCount < count, so the last closed
                        // section is not added a second time.
                        if (sectionCount >= count)
                        {
                            break;
                        }
                        sb.Clear();
                    }
                    capture = true;
                }
                // Lines before the first [Update header are not captured. A Version line among
                // them still sets remoteVer.
                if (capture)
                {
                    sb.AppendLine(line);
                }
            }

            // Add last section
            if (capture && sectionCount < count && sb.Length > 0
                && !String.IsNullOrEmpty(remoteVer) && !String.IsNullOrEmpty(localVer)
                && new Version(remoteVer) > new Version(localVer))
            {
                sectionList.Add(sb.ToString());
            }

            return sectionList.ToArray();
        }

        /// <summary>
        /// Refreshes the updater INI. It rewrites AppDir and ApplicationVersion when those keys
        /// exist, and always sets ApplicationName and URL. For the latest and last-three views it
        /// downloads the feed, keeps the newer sections in a local file, and points URL at that
        /// file. It then saves the INI and deletes any updates.aiu in the download folder.
        /// Exceptions not handled inside are logged by the outer catch.
        /// </summary>
        public static void UpdateConfigINI()
        {
            App.LogInfo("Updating INI file");
            Dictionary<string, string> storeConfig = new Dictionary<string, string>();
            try
            {
                App.LogInfo("Loading INI config options");
                LoadConfigINI(storeConfig);

                if (storeConfig.ContainsKey("AppDir"))
                {
                    App.LogInfo("Updating app directory");
                    string appdir = Assembly.GetExecutingAssembly().Location;
                    // The executable's path is cut after its last backslash, so the directory
                    // keeps its trailing backslash, for example "...\Folder\App.exe" becomes
                    // "...\Folder\".
                    appdir = appdir.Substring(0, appdir.LastIndexOf('\\')) + "\\";
                    storeConfig["AppDir"] = appdir;
                }

                if (storeConfig.ContainsKey("ApplicationVersion"))
                {
                    App.LogInfo("Updating application version");
                    Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                    storeConfig["ApplicationVersion"] = String.Format("{0}.{1}.{2}", ver.Minor, ver.Build, ver.Revision);
                }
                App.LogInfo("Updating url");
                string appName = Assembly.GetExecutingAssembly().GetName().Name;
                storeConfig["ApplicationName"] = appName;
                string updUrl = null;
                // URL starts as the remote feed for the edition in use. It keeps that value for
                // the "all" view, or when the download fails or returns an empty body.
                if (App.IsFreeVersion)
                {
                    storeConfig["URL"] = UpdateURLFree;
                    updUrl = UpdateURLFree;
                }
                else
                {
                    storeConfig["URL"] = UpdateURLPro;
                    updUrl = UpdateURLPro;
                }


                int updateView = GetUpdateView();
                try
                {
                    // The old filtered feed is removed before fetching, so a failed download
                    // cannot leave outdated content for the updater to read. A failed delete is
                    // ignored.
                    if (File.Exists(updatesContentFile))
                    {
                        File.Delete(updatesContentFile);
                    }
                }
                catch
                {

                }
                if (updUrl != null && !String.IsNullOrEmpty(updUrl))
                {
                    // View 2 (all) skips filtering entirely and lets the updater read the whole
                    // remote feed.
                    if (updateView == 0 || updateView == 1)
                    {
                        try
                        {
                            // Connect to the web server and request the source code of our file.
                            WebRequest webRequest = WebRequest.Create(updUrl);
                            webRequest.Method = "GET";
                            using (WebResponse webResponse = webRequest.GetResponse())
                            using (Stream webStream = webResponse.GetResponseStream())
                            using (StreamReader responseReader = new StreamReader(webStream))
                            {
                                string response = responseReader.ReadToEnd();

                                if (!string.IsNullOrEmpty(response))
                                {
                                    // The view sets how many sections are examined: 1 for latest,
                                    // 3 for the last three.
                                    int count = 1;
                                    if (updateView == 1)
                                    {
                                        count = 3;
                                    }
                                    var sections = GetFirstNUpdateSectionsFromText(response, count);
                                    try
                                    {
                                        if (File.Exists(updatesContentFile))
                                        {
                                            File.Delete(updatesContentFile);
                                        }
                                    }
                                    catch
                                    {

                                    }
                                    string newContent = null;
                                    if (sections != null && sections.Length > 0)
                                    {
                                        // Both layouts start with the same header line and a blank
                                        // line. The latest view writes the first section and a
                                        // trailing line break. The last-three view writes each
                                        // section followed by a blank line.
                                        if (updateView == 0)
                                        {
                                            newContent = ";aiu;\r\n\r\n" + sections[0] + "\r\n";
                                        }
                                        else
                                        {
                                            newContent = ";aiu;\r\n\r\n";
                                            foreach (string section in sections)
                                            {
                                                newContent += section + "\r\n\r\n";
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(newContent))
                                        {
                                            File.WriteAllText(updatesContentFile, newContent);
                                            storeConfig["URL"] = "file://" + updatesContentFile;
                                        }
                                    }
                                    else
                                    {
                                        // When no section is newer, a file holding only the header
                                        // is still written, and URL points at it instead of the
                                        // remote feed.
                                        newContent = ";aiu;\r\n\r\n";
                                        File.WriteAllText(updatesContentFile, newContent);
                                        storeConfig["URL"] = "file://" + updatesContentFile;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Network, parse or write errors are logged only. The INI is still
                            // saved below with whichever URL was set last.
                            App.LogInfo("Update content file errro: " + e.Message);
                        }
                    }
                }

                // The INI is saved before updates.aiu is handled, so a failure in that cleanup
                // does not lose the new URL and version values.
                if (storeConfig.Count > 0)
                {
                    SaveConfigINI(storeConfig);
                }

                if (storeConfig.ContainsKey("DownloadsFolder"))
                {
                    string aiuFile = storeConfig["DownloadsFolder"];
                    if (!aiuFile.EndsWith("\\"))
                    {
                        aiuFile += "\\";
                    }
                    aiuFile += "updates.aiu";
                    App.LogInfo("Path to updates.aiu file: " + aiuFile);
                    if (File.Exists(aiuFile))
                    {
                        FileAttributes attributes = File.GetAttributes(aiuFile);
                        // Reset readonly flag if set
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            attributes = attributes & ~FileAttributes.ReadOnly;
                            App.LogInfo("Removing read-only attribute of file");
                            File.SetAttributes(aiuFile, attributes);
                        }
                        // If the first delete fails, ownership is taken and the delete retried
                        // once. A second failure goes to the outer catch and is logged.
                        try
                        {
                            App.LogInfo("Deleting updates.aiu file");
                            File.Delete(aiuFile);
                            App.LogInfo("updates.aiu file deleted");
                        }
                        catch (Exception)
                        {
                            App.LogInfo("Could not delete file, try setting ownership");
                            App.LogInfo("Taking ownership of updates.aiu file");
                            TakeOwnershipOfFile(aiuFile);
                            App.LogInfo("Deleting updates.aiu file");
                            File.Delete(aiuFile);
                            App.LogInfo("updates.aiu file deleted");
                        }
                    }
                    else
                    {
                        App.LogInfo("updates.aiu file does not exist");
                    }

                }
                else
                {
                    App.LogInfo("Cannot find download folder entry in configuration");
                }
            }
            catch (Exception e)
            {
                App.LogExceptionError(e);
            }
        }

        /// <summary>
        /// Enables the take-ownership privilege for the life of the using block. It then applies a
        /// security descriptor that makes the current user owner with full control of the file.
        /// Errors are logged, and the privilege enabler is still disposed.
        /// </summary>
        private static void TakeOwnershipOfFile(string file)
        {
            using (new ProcessPrivileges.PrivilegeEnabler(Process.GetCurrentProcess(), ProcessPrivileges.Privilege.TakeOwnership))
            {
                try
                {
                    System.Security.Principal.SecurityIdentifier sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                    System.Security.AccessControl.FileSecurity security = new System.Security.AccessControl.FileSecurity();
                    security.SetAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    security.SetOwner(sid);
                    File.SetAccessControl(file, security);
                }
                catch (Exception e)
                {
                    App.LogExceptionError(e);
                }
            }
        }

        /// <summary>
        /// Keeps the unsaved reminder visible across unloads, but clears stale success or error
        /// feedback.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!isUnsaved)
            {
                TxtBlkFeedback.Text = null;
            }
        }

        /// <summary>
        /// Called by control change events and by BtnBrowse_Click. It enables Save, shows the
        /// reminder and tells listeners there are unsaved changes. BtnSave is null until the
        /// constructor has attached it, so the null checks cover events raised during
        /// InitializeComponent.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                if (BtnSave != null)
                {
                    BtnSave.IsEnabled = true;
                }
                if (SaveSettingsUpdate != null)
                {
                    DisplayUnsavedReminder();
                }
                if (SaveStateChanged != null)
                {
                    SaveStateChanged(this, false);
                }
                isUnsaved = true;
            }
        }

        /// <summary>
        /// Writes through the child control's feedback properties using the shared unsaved colour,
        /// rather than TxtBlkFeedback directly.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            SaveSettingsUpdate.FeedbackText = unsavedReminder;
            SaveSettingsUpdate.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        #region Help Contents

        /// <summary>
        /// Every help handler below uses this method. Hover sends Update without making it the
        /// default, focus sends Update as the default, DefaultHelpInfo sends Default, and LostFocus
        /// sends Reset, each with no text.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        private void ChkBxAutoCheck_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CheckForUpdate", "Help"), false);
        }

        private void TxtBxFrequencyValue_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CheckFrequency", "Help"), false);
        }

        private void TxtBxFrequencyValue_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "CheckFrequency", "Help"), true);
        }

        private void TxtBxDownloadPath_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DownloadTo", "Help"), false);
        }

        private void BtnBrowse_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DownloadTo/Browse", "Help"), false);
        }

        private void BtnBrowse_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DownloadTo/Browse", "Help"), true);
        }

        /// <summary>
        /// Lets the user pick a folder and stores it with a trailing separator, then marks the
        /// panel unsaved. A cancelled dialog changes nothing.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.ShowNewFolderButton = true;
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string folderPath = folderBrowser.SelectedPath;
                // Add trailing slash if missing
                if (!folderPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    folderPath += System.IO.Path.DirectorySeparatorChar.ToString();
                }
                TxtBxDownloadPath.Text = folderPath;
                TxtBxDownloadPath.ToolTip = TxtBxDownloadPath.Text;
                SettingsChanged(null, null);
            }
        }
        #endregion Help Contents

        /// <summary>
        /// When both main-window and settings objects exist, refreshes the shortcuts button and
        /// tells the main window which General settings entry is shown.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.General, 5);
            }
        }

        /// <summary>
        /// Blocks any single typed character that is not a digit. Longer text compositions are not
        /// checked here, so BtnSave_Click's positive-number check remains the final guard.
        /// </summary>
        private void TxtBxFrequencyValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;
            if ((text.Length == 1) && (!Char.IsDigit(text, 0)))
            {
                e.Handled = true;
            }
        }

        private void TxtBxFrequencyValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            SettingsChanged(sender, e);
        }

        private void BtnGoToFolder_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DownloadTo/GoToFolder", "Help"), false);
        }

        private void BtnGoToFolder_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DownloadTo/GoToFolder", "Help"), true);
        }
        /// <summary>
        /// Opens the download folder in Explorer by passing the text box path as its argument,
        /// without the shell. Start failures are logged with the path.
        /// </summary>
        private void BtnGoToFolder_Click(object sender, RoutedEventArgs e)
        {
            string winexplorer = App.GetFullSystemFilename("explorer.exe");
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = winexplorer,
                Arguments = TxtBxDownloadPath.Text,
                UseShellExecute = false
            };
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                App.LogError("Error going to download directory: " + TxtBxDownloadPath.Text);
                App.LogError(ex.Message);
            }
        }
        /// <summary>
        /// Appends all descendants of myVisual to visualList depth-first, each parent before its
        /// children. Any exception stops the walk and leaves the list partly filled.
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
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Rebuilds SearchSuggestions from the visible text of this panel's controls. Combo and
        /// list boxes add one entry per item, and other controls add one entry each. An exception,
        /// such as a control whose content is null, stops collecting and keeps what was gathered so
        /// far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(this.LayoutRoot);
            string suggestion = "";
            try
            {
                foreach (Visual v in visualList)
                {
                    // These checks are not exclusive. When a visual matches more than one type,
                    // the last match decides the suggestion.
                    if (v is Label l)
                        suggestion = l.Content.ToString();
                    if (v is CheckBox cb)
                        suggestion = cb.Content.ToString();
                    if (v is GroupBox gb)
                        suggestion = gb.Header.ToString();
                    if (v is TextBlock tb)
                    {
                        suggestion = tb.Text.ToString();
                    }
                    if (v is RadioButton rb)
                    {
                        suggestion = rb.Content.ToString();
                    }
                    if (v is Button b)
                    {
                        suggestion = b.Content.ToString();
                    }
                    if (v is TextBox txb)
                    {
                        suggestion = txb.Text.ToString();
                    }
                    if (v is ComboBox cbx)
                    {
                        if (cbx.Items.Count > 0)
                        {
                            for (int i = 0; i < cbx.Items.Count; i++)
                            {
                                if (cbx.Items[i] is ComboBoxItem)
                                {
                                    var cbxItem = (ComboBoxItem)cbx.Items[i];
                                    if (cbxItem != null)
                                    {
                                        suggestion = cbxItem.Content.ToString();
                                    }
                                }
                                else if (cbx.Items[i] is string)
                                {
                                    suggestion = cbx.Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(suggestion))
                                {
                                    SearchSuggestions.Add(suggestion);
                                }
                            }
                        }
                        // Each item was already added inside the loop, so the shared variable is
                        // reset to stop the final check adding the last item twice.
                        suggestion = "";
                    }
                    if (v is ListBox list)
                    {
                        if (list.Items.Count > 0)
                        {
                            for (int i = 0; i < list.Items.Count; i++)
                            {
                                if (list.Items[i] is ListBoxItem)
                                {
                                    var listItem = (ListBoxItem)list.Items[i];
                                    if (listItem != null)
                                    {
                                        suggestion = listItem.Content.ToString();
                                    }
                                }
                                else if (list.Items[i] is string)
                                {
                                    suggestion = list.Items[i].ToString();
                                }
                                if (!string.IsNullOrEmpty(suggestion))
                                {
                                    SearchSuggestions.Add(suggestion);
                                }
                            }
                            suggestion = "";
                        }
                    }
                    if (!string.IsNullOrEmpty(suggestion))
                    {
                        SearchSuggestions.Add(suggestion);
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Applies a uniform zoom through LayoutTransform, so layout is recalculated at the new
        /// size. For example, 1.5 shows the panel at 150%.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transforms = new TransformGroup();
            transforms.Children.Add(scaleTransform);
            this.LayoutRoot.LayoutTransform = transforms;
        }

        /// <summary>
        /// Ignored before the first LoadSettings, so the combo's initial selection does not mark
        /// the panel unsaved. During later reloads enableChangedEvents suppresses it instead.
        /// </summary>
        private void cmbbxNumberOfUpdates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(hasLoaded)
            {
                SettingsChanged(sender, e);
            }
        }
    }
}
