/*
 * Backs the application-level settings panel: how the main window minimises, whether it starts
 * minimised or with Windows, the restore hotkey, and the UI language and font. LoadSettings copies
 * the Application element of the shared GeneralSettings XML into the controls and into static
 * fields that other code reads through the static properties. User edits go through
 * SettingsChanged, which enables Save, shows the unsaved reminder and raises
 * SaveStateChanged(false). Save rebuilds the Application element, writes the file, pushes the
 * values to the statics and the main window, rewrites the per-user Run registry entry and raises
 * SaveStateChanged(true). The hotkey lives as a KeyCombination in TxtBxRestoreHotKey.Tag and is
 * changed in place by key handlers, loading and reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for ApplicationSettings.xaml
    /// </summary>
    public partial class ApplicationSettings : UserControl
    {
        /// <summary>
        /// Raised with false by SettingsChanged when a control is edited, and with true at the end
        /// of Save once the file is written.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;
        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent by the mouse-enter, focus and lost-focus
        /// handlers, carrying help text looked up in the language file.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// The values are stored in the Tag of the startup combo items, and Save casts the selected
        /// Tag back to this enum. Only None and LaunchOnStartup are given to an item here.
        /// SetStartupOption treats any value other than None as a request to write the Run entry.
        /// </summary>
        public enum StartupOption
        {
            None = 0,
            Optimise = 1,
            LaunchOnStartup = 2,
        }

        public Settings SettingsWnd
        {
            get
            {
                return settingsWnd;
            }
            set
            {
                settingsWnd = value;
            }
        }

        /// <summary>
        /// Section prefix passed as the first argument to App.FindLanguageString for every label,
        /// header and help text of this panel.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/ApplicationSettings";
        /// <summary>
        /// Marker written to the RestoreHotKey element when no hotkey is set; LoadSettings compares
        /// against it case-insensitively. It is distinct from emptyHotkeyStringDisplay, which is
        /// the localised text shown in the box.
        /// </summary>
        private const string emptyHotkeyString = "[None]";
        /// <summary>
        /// Static, so they are shared by every instance and readable through the static properties
        /// without a panel. They change only in LoadSettings and Save (and the constructor for
        /// minimiseOnClose), never on a click alone.
        /// </summary>
        private static bool minimiseOnClose;
        private static bool startMinimised;
        private static bool minimiseOnLaunchMail;

        /// <summary>
        /// Number of keys currently held down in the hotkey box, counted by PreviewKeyDown and
        /// PreviewKeyUp. When it is zero or below, the next key press starts a new combination.
        /// </summary>
        private int hotKeyCount;
        /// <summary>
        /// Set to false while code itself sets checkboxes and combos, so SettingsChanged ignores
        /// those programmatic changes and the panel is not marked unsaved.
        /// </summary>
        private bool enableChangedEvents = true;
        /// <summary>
        /// Filled by UpdateSearchSuggestions with the visible texts of this panel.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// Scratch list that EnumVisual fills; UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();
        private Settings settingsWnd;
        /// <summary>
        /// Both come from the SaveSettingsApplication child control in AttachSaveSettingsControls,
        /// so they are null until the constructor has run that method.
        /// </summary>
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;
        /// <summary>
        /// Starts as the raw marker and is replaced by localised text in BindToLanguageFile; if the
        /// language file gives nothing, an empty or null value is what the box will show.
        /// </summary>
        private static string emptyHotkeyStringDisplay = emptyHotkeyString;
        /// <summary>
        /// Stays null until BindToLanguageFile runs, so DisplayUnsavedReminder shows no text before
        /// then.
        /// </summary>
        private static string unsavedReminder;
        /// <summary>
        /// Set by SettingsChanged and cleared by LoadSettings and Save. UserControl_Unloaded reads
        /// it to decide whether the feedback text may be cleared.
        /// </summary>
        private bool isUnsaved;
        private const int CSIDL_COMMON_STARTUP = 24;

        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// InitializeComponent must run first because every following step reads named controls.
        /// The hotkey box gets an empty KeyCombination that later code mutates rather than
        /// replaces, and the startup items get enum Tags that Save casts back.
        /// </summary>
        public ApplicationSettings()
        {
            InitializeComponent();

            AttachSaveSettingsControls();
            TxtBxRestoreHotKey.Tag = new KeyCombination();
            // Sets both the box and the shared static to true at each construction, overwriting
            // any value a previous LoadSettings left in the static until LoadSettings runs again.
            ChkBxMinimiseOnClose.IsChecked = minimiseOnClose = true;

            //language dependent texts are set in SetText()
            CmbBxItmLaunchOnStartup.Tag = StartupOption.LaunchOnStartup;
            CmbBxItmNoStartup.Tag = StartupOption.None;

            // initialize known UI font options
            InitFontSelector();
        }

        /// <summary>
        /// Fills the font combo with fixed names as plain strings, without checking that they are
        /// installed. Because the items are strings, UserControl_Loaded can select one by the name
        /// the main window returns; a name not in this list leaves nothing selected.
        /// </summary>
        private void InitFontSelector()
        {
            var items = this.CmbBxFontSelector.Items;
            items.Clear();

            // Common UI fonts that might be available on the system
            items.Add("Segoe UI");
            items.Add("Inter UI");
            items.Add("Arial");
            items.Add("Verdana");
            items.Add("Helvetica");
        }

        /// <summary>
        /// Takes the Save button and feedback block from the shared save-bar child control, hooks
        /// the button to Save, and fills the language list once.
        /// </summary>
        private void AttachSaveSettingsControls()
        {
            BtnSave = SaveSettingsApplication.SaveButton;
            BtnSave.Click += BtnSave_Click;

            TxtBlkFeedback = SaveSettingsApplication.Feedback;

            InitLanguageSelector();
        }

        /// <summary>
        /// Init the language combobox. There is no point in doing it twice,
        /// so language combobox initialisation has been moved here.
        /// </summary>
        private void InitLanguageSelector()
        {
            // Keys of the installed-language dictionary become the combo items as plain strings,
            // which CmbBxLanguageSelector_SelectionChanged later hands to
            // App.LoadLanguageDocument.
            Dictionary<string, string> langs = App.GetInstalledLanguages();
            ItemCollection cmbBxItms = this.CmbBxLanguageSelector.Items;
            cmbBxItms.Clear();
            foreach (string key in langs.Keys)
            {
                cmbBxItms.Add(key);
            }
            // The "Pirate" entry is added when the installed list lacks it, so it always appears;
            // when it is already a key it is not listed twice.
            if (!cmbBxItms.Contains("Pirate"))
            {
                cmbBxItms.Add("Pirate");
            }
        }

        /// <summary>
        /// Pulls every visible label of this panel from the language file, plus the empty-hotkey
        /// display text and the unsaved reminder. Run it before LoadSettings, or a missing hotkey
        /// shows the raw marker instead of the localised text.
        /// </summary>
        public void BindToLanguageFile()
        {
            string tmp = "";

            TxtBlcMinimizing.Text = App.FindLanguageString(LanguageXMLSection, "MinimiseGroup", "@HeaderText").ToUpper();
            LblMinimiseTo.Content = App.FindLanguageString(LanguageXMLSection, "MinimiseTo", "@Text");
            RdoBtnMinimiseToTaskbar.Content = App.FindLanguageString(LanguageXMLSection, "MinimiseTo/Taskbar", "@Text");
            RdoBtnMinimiseToTray.Content = App.FindLanguageString(LanguageXMLSection, "MinimiseTo/Tray", "@Text");
            TxtBlkMinimiseOnClose.Text = App.FindLanguageString(LanguageXMLSection, "MinimiseOnClose", "@Text");
            TxtBlkMinimiseOnLaunchMail.Text = App.FindLanguageString(LanguageXMLSection, "MinimiseOnLaunchMailProgram", "@Text");
            LblStartupOption.Content = App.FindLanguageString(LanguageXMLSection, "StartupOptions", "@Label");
            CmbBxItmLaunchOnStartup.Content = App.FindLanguageString(LanguageXMLSection, "StartupOptions/LaunchOnStartup", "@Text");
            CmbBxItmNoStartup.Content = App.FindLanguageString(LanguageXMLSection, "StartupOptions/None", "@Text");
            TxtBlkStartMinimised.Text = App.FindLanguageString(LanguageXMLSection, "StartMinimised", "@Text");
            LblRestoreHotKey.Content = App.FindLanguageString(LanguageXMLSection, "RestoreHotKey", "@Text");
            emptyHotkeyStringDisplay = App.FindLanguageString(LanguageXMLSection, "RestoreHotKey", "@EmptyText");
            BtnResetRestoreHotKey.Content = App.FindLanguageString(LanguageXMLSection, "RestoreHotKey/Reset", "@Text");
            // The same text is looked up again so it can be upper-cased; when it is null or empty
            // the button keeps the unmodified value set just above.
            tmp = App.FindLanguageString(LanguageXMLSection, "RestoreHotKey/Reset", "@Text");
            if (!string.IsNullOrEmpty(tmp))
            {
                BtnResetRestoreHotKey.Content = tmp.ToUpper();
            }
            LblLanguage.Content = App.FindLanguageString(LanguageXMLSection, "Language", "@Text");
            LblFont.Content = App.FindLanguageString(LanguageXMLSection, "Font", "@Text");
            // The reminder comes from the settings-tab section shared by all settings panels, not
            // from this panel's section.
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            // Header text is assigned first and replaced by its upper-case form only when
            // non-empty, so ToUpper is never called on null.
            tmp = App.FindLanguageString(LanguageXMLSection, "@Text");
            this.txtblcHeader.Text = tmp;
            if (!string.IsNullOrEmpty(tmp))
            {
                this.txtblcHeader.Text = tmp.ToUpper();
            }
            SaveSettingsApplication.BindToLanguageFile();
        }

        /// <summary>
        /// The setter changes only the shared static, not the checkbox; the box picks it up on the
        /// next UserControl_Loaded.
        /// </summary>
        public static bool MinimiseOnClose
        {
            get
            {
                return minimiseOnClose;
            }
            set
            {
                minimiseOnClose = value;
            }
        }

        public static bool StartMinimised
        {
            get
            {
                return startMinimised;
            }
            set
            {
                startMinimised = value;
            }
        }

        /// <summary>
        /// No setter: the value changes only when LoadSettings reads the XML or Save reads the
        /// checkbox.
        /// </summary>
        public static bool MinimiseOnLaunchMail
        {
            get
            {
                return minimiseOnLaunchMail;
            }
        }

        /// <summary>
        /// Each element of the Application node is optional; a missing element leaves its control
        /// and static unchanged. Change events are switched off for the duration and Save is
        /// disabled at the end, since these are stored values, not edits.
        /// </summary>
        public void LoadSettings()
        {
            enableChangedEvents = false;
            // First, load the XML Settings and show them
            XmlDocument generalSettings = GeneralSettings.GeneralSettingsXML;
            if (generalSettings != null)
            {
                // Path is GeneralSettings/Application; a document without it falls through to the
                // default hotkey below.
                XmlNode applicationNode = generalSettings.SelectSingleNode("GeneralSettings" + "/Application");
                if (applicationNode != null)
                {
                    XmlNode tmpNode = applicationNode.SelectSingleNode("MinimiseToTaskbar");
                    bool readSettings;
                    if (tmpNode != null)
                    {
                        // TryParse yields false for text it cannot read, so a value like "yes"
                        // selects the tray option rather than failing.
                        Boolean.TryParse(tmpNode.InnerText, out readSettings);
                        if (readSettings)
                        {
                            RdoBtnMinimiseToTaskbar.IsChecked = true;
                        }
                        else
                        {
                            RdoBtnMinimiseToTray.IsChecked = true;
                        }
                        // The main window's static flag is set here as well, so the loaded choice
                        // takes effect without a Save.
                        MWPMainWindow.MinimiseToTaskbar = readSettings;
                    }
                    tmpNode = applicationNode.SelectSingleNode("MinimiseOnClose");
                    if (tmpNode != null)
                    {
                        Boolean.TryParse(tmpNode.InnerText, out readSettings);
                        ChkBxMinimiseOnClose.IsChecked = readSettings;
                        minimiseOnClose = readSettings;
                    }
                    tmpNode = applicationNode.SelectSingleNode("MinimiseOnLaunchMailProgram");
                    if (tmpNode != null)
                    {
                        Boolean.TryParse(tmpNode.InnerText, out readSettings);
                        ChkBxMinimiseOnLaunchMail.IsChecked = readSettings;
                        minimiseOnLaunchMail = readSettings;
                    }
                    tmpNode = applicationNode.SelectSingleNode("StartMinimised");
                    if (tmpNode != null)
                    {
                        Boolean.TryParse(tmpNode.InnerText, out readSettings);
                        ChkBxStartMinimised.IsChecked = readSettings;
                        startMinimised = readSettings;
                    }
                    // The element holds either the empty marker or Modifiers and Keys children
                    // written by CreateHotKeyElement.
                    XmlNode hotKeyNode = applicationNode.SelectSingleNode("RestoreHotKey");
                    if (hotKeyNode != null)
                    {
                        if (!string.Equals(hotKeyNode.InnerText, emptyHotkeyString, StringComparison.OrdinalIgnoreCase))
                        {
                            // LoadHotKeyXML adds to the combination already in the Tag; nothing
                            // here clears it first.
                            KeyCombination comb = TxtBxRestoreHotKey.Tag as KeyCombination;
                            LoadHotKeyXML(hotKeyNode, comb);
                            TxtBxRestoreHotKey.Text = KeyCombToString(comb);
                        }
                        else
                        {
                            // With the marker stored, the box shows the localised empty text and
                            // the Tag combination is left as it is.
                            TxtBxRestoreHotKey.Text = emptyHotkeyStringDisplay;
                        }
                    }
                    else
                    {
                        // No element means the default Ctrl + Shift + M. SettingsChanged inside
                        // that handler does nothing here because enableChangedEvents is false, so
                        // loading does not mark the panel unsaved.
                        BtnResetRestoreHotKey_Click(null, null); // MailWasher hotkey is back to default
                    }
                }
                else
                {
                    // No Application element at all gets the default hotkey without going through
                    // the button handler.
                    ResetMailWasherHotkey();
                }
            }

            // Runs even when no settings document exists, so the main window always receives
            // whatever combination the Tag holds.
            App.MWPMainWindow.SetRestoreKeyComb(TxtBxRestoreHotKey.Tag as KeyCombination);

            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            // Re-enabled last, after every programmatic control change above.
            enableChangedEvents = true;
        }

        /// <summary>
        /// Each child holds enum names separated by spaces, parsed case-insensitively. For example,
        /// "Control Shift " is trimmed and split into Control and Shift, which are appended to
        /// comb.modifiers, and "M " gives Key.M. Returns without changes when either argument is
        /// null.
        /// </summary>
        private void LoadHotKeyXML(XmlNode hotKeyNode, KeyCombination comb)
        {
            if (hotKeyNode == null || comb == null)
            {
                return;
            }
            XmlNode tmpNode = hotKeyNode.SelectSingleNode("Modifiers");
            if (tmpNode != null)
            {
                string[] modNames = tmpNode.InnerText.Trim().Split(' ');
                foreach (string name in modNames)
                {
                    ModifierKeys? modifier = Enum.Parse(typeof(ModifierKeys), name, true) as ModifierKeys?;
                    if (modifier != null)
                    {
                        comb.modifiers.Add(modifier.Value);
                    }
                }
            }
            tmpNode = hotKeyNode.SelectSingleNode("Keys");
            if (tmpNode != null)
            {
                string[] keyNames = tmpNode.InnerText.Trim().Split(' ');
                foreach (string name in keyNames)
                {
                    Key? key = Enum.Parse(typeof(Key), name, true) as Key?;
                    if (key != null)
                    {
                        comb.keys.Add(key.Value);
                    }
                }
            }
        }

        #region -[ User Events ]-

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Writes the Application element first, then copies control values into the statics and
        /// the main window, then applies the startup choice and hotkey, and raises SaveStateChanged
        /// last. CreateApplicationNode reads the registry through GetStartupOption before
        /// SetStartupOption runs below, so its startup marker reflects the state before this save.
        /// </summary>
        public void Save()
        {
            XmlDocument generalSettings = GeneralSettings.GeneralSettingsXML;

            if (generalSettings != null)
            {
                XmlNode node = generalSettings.SelectSingleNode("GeneralSettings");
                XmlNode oldApplicationNode = node.SelectSingleNode("Application");
                XmlNode applicationNode = CreateApplicationNode(generalSettings);
                // check if old node exists, if not, then just append the new node
                if (oldApplicationNode == null)
                {
                    node.AppendChild(applicationNode);
                }
                // Otherwise replace the old with the new node
                else
                {
                    // ReplaceChild keeps the element's position among its siblings; only a first
                    // save appends it at the end.
                    node.ReplaceChild(applicationNode, oldApplicationNode);
                }
            }
            // If the xml document doesn't exist create one
            else
            {
                // With no document loaded, a new one holding only the root and the Application
                // element is built and saved.
                generalSettings = new XmlDocument();
                XmlElement rootNode = generalSettings.CreateElement("GeneralSettings");
                generalSettings.AppendChild(rootNode);
                rootNode.AppendChild(CreateApplicationNode(generalSettings));
            }
            // The whole document is written, so other sections already in GeneralSettingsXML are
            // saved along with this one.
            generalSettings.Save(GeneralSettings.GeneralSettingsFile);

            // Updating the feedback Text
            TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
            TxtBlkFeedback.Foreground = Brushes.Green;
            //update internal settings representation
            minimiseOnClose = ChkBxMinimiseOnClose.IsChecked.Value;
            // The main window's extra Exit item in the system menu is added or removed in step
            // with the saved minimise-on-close value.
            if (minimiseOnClose)
            {
                App.MWPMainWindow.AddExitSysMenuItem();
            }
            else
            {
                App.MWPMainWindow.RemoveExitSysMenuItem();
            }

            startMinimised = ChkBxStartMinimised.IsChecked.Value;
            minimiseOnLaunchMail = ChkBxMinimiseOnLaunchMail.IsChecked.Value;
            MWPMainWindow.MinimiseToTaskbar = RdoBtnMinimiseToTaskbar.IsChecked.Value;

            // Both startup items carry a StartupOption Tag set in the constructor, so the cast
            // holds for any selected item.
            if (CmbBxStartupOption.SelectedItem != null)
            {
                SetStartupOption((StartupOption)((ComboBoxItem)(CmbBxStartupOption.SelectedItem)).Tag);
            }

            // set hotkey
            KeyCombination comb = TxtBxRestoreHotKey.Tag as KeyCombination;
            App.MWPMainWindow.SetRestoreKeyComb(comb);

            // An empty or missing combination switches the box to the localised empty text,
            // matching the marker CreateApplicationNode wrote.
            if (comb == null || (comb.keys.Count <= 0 && comb.modifiers.Count <= 0))
            {
                TxtBxRestoreHotKey.Text = emptyHotkeyStringDisplay;
            }

            BtnSave.IsEnabled = false;
            isUnsaved = false;

            if (SaveStateChanged != null)
            {
                SaveStateChanged(this, true);
            }
        }

        private KeyGesture KeyCombinationToGesture(KeyCombination comb)
        {
            KeyGesture keyGesture = null;
            if (comb != null)
            {
                Key? key = null;
                foreach (Key k in comb.keys)
                {
                    if (key == null)
                    {
                        key = k;
                    }
                    else
                    {
                        key |= k;
                    }
                }
                ModifierKeys? mod = null;
                foreach (ModifierKeys m in comb.modifiers)
                {
                    if (mod == null)
                    {
                        mod = m;
                    }
                    else
                    {
                        mod |= m;
                    }
                }
                if (key != null && mod != null)
                {
                    keyGesture = new KeyGesture(key.Value, mod.Value);
                }
                else if (key != null)
                {
                    keyGesture = new KeyGesture(key.Value);
                }
            }
            return keyGesture;
        }

        /// <summary>
        /// Writes one element with optional Modifiers and Keys children, each a list of enum names
        /// with a trailing space. Control, Shift and M become "Control Shift " and "M ", which
        /// LoadHotKeyXML trims before splitting. Empty lists omit their child, and a null
        /// combination gives an empty element.
        /// </summary>
        private XmlNode CreateHotKeyElement(XmlDocument doc, string name, KeyCombination comb)
        {
            XmlElement elem = doc.CreateElement(name);
            if (comb != null)
            {
                if (comb.modifiers.Count > 0)
                {
                    XmlElement keyElem = doc.CreateElement("Modifiers");
                    string modifierString = "";
                    foreach (ModifierKeys mkey in comb.modifiers)
                    {
                        modifierString += mkey + " ";
                    }
                    keyElem.InnerText = modifierString;
                    elem.AppendChild(keyElem);
                }
                if (comb.keys.Count > 0)
                {
                    XmlElement keyElem = doc.CreateElement("Keys");
                    string key = "";
                    foreach (Key k in comb.keys)
                    {
                        key += k + " ";
                    }
                    keyElem.InnerText = key;
                    elem.AppendChild(keyElem);

                }
            }
            return elem;
        }

        /// <summary>
        /// Get the path to the shortcut in the start up folder
        /// </summary>
        /// <returns>The file system path to the shortcut</returns>
        public static string GetStartupShortcutPath()
        {
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string applicationNameShortcut = Assembly.GetExecutingAssembly().GetName().Name
                + ".lnk";
            return startupFolder + Path.DirectorySeparatorChar + applicationNameShortcut;
        }

        /// <summary>
        /// Fixed legacy shortcut name in the per-user Startup folder, used only to find and delete
        /// that file.
        /// </summary>
        public static string GetStartupQuickstartPath()
        {
            string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return startupFolder + Path.DirectorySeparatorChar + "MailWasher PreLoader.lnk";
        }

        /// <summary>
        /// Set or remove MailWasher Pro to start up automatically
        /// </summary>
        public static void SetStartupOption(StartupOption option)
        {
            App.LogInfo("Settings startup option to " + option.ToString());
            RemoveStartupShortcuts(); // for backwards compatibility

            if (option == StartupOption.None)
            {
                RemoveRegistryStartupValue();
                return;
            }
            
            // Normal MWP service in registry
            try
            {
                string executablePath = System.Reflection.Assembly.GetEntryAssembly().Location;

                // Opened writable under the current user; a missing key skips the Run entry but
                // the approval key below is still tried.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key != null)
                {
                    // FIx for old "MailWasher" keys
                    var vals = key.GetValueNames();
                    bool hasMailWasherValue = false;
                    bool hasMailWasherProValue = false;
                    // Both the current and the older value name are deleted when present, so after
                    // the SetValue below only one Run entry remains.
                    if (vals != null && vals.Length > 0)
                    {
                        foreach (var val in vals)
                        {
                            if (!string.IsNullOrEmpty(val) && val.Equals("MailWasherPro"))
                            {
                                hasMailWasherProValue = true;
                            }
                            if (!string.IsNullOrEmpty(val) && val.Equals("MailWasher"))
                            {
                                hasMailWasherValue = true;
                            }
                        }
                        // Cleanup Old "MailWasher" keys
                        if (hasMailWasherProValue)
                        {
                            key.DeleteValue("MailWasherPro");
                        }
                        if (hasMailWasherValue)
                        {
                            key.DeleteValue("MailWasher");
                        }
                    }

                    // The path is wrapped in quotes so a path with spaces stays one argument:
                    // C:\My Apps\x.exe becomes "C:\My Apps\x.exe" -nosplash.
                    key.SetValue("MailWasherPro", "\"" + executablePath + "\"" + " -nosplash");

                    key.Close();
                }

                // Refresh registry handle
                key = null;

                // Enable in the Startup Approval registry with a binary value of 0x02 0x00 0x00 0x00 0x00 0x00 0x00 0x00
                // Note: Value may change in future
                key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true);
                // OpenSubKey does not create the key, so the value is written only when Windows
                // already has it.
                if (key != null)
                {
                    // write to registry value...
                    byte[] binaryValue = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    key.SetValue("MailWasherPro", binaryValue, RegistryValueKind.Binary);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, from either key, is logged and swallowed, so a Run entry may
                // already be written when the approval write fails.
                App.LogInfo("SetStartupOption: failed to add MWP to startup via registry (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Removes MWP from Startup Folder shortcuts
        /// </summary>
        private static void RemoveStartupShortcuts()
        {
            try
            {
                string shortcutFile = GetStartupShortcutPath();
                if (File.Exists(shortcutFile))
                {
                    App.LogInfo("Removing startup shortcut");
                    File.Delete(shortcutFile);
                }

                // Legacy Delete Prefetch "MailWasher PreLoader.lnk"
                shortcutFile = GetStartupQuickstartPath();
                if (File.Exists(shortcutFile))
                {
                    App.LogInfo("Removing quickstart shortcut");
                    File.Delete(shortcutFile);
                }

            }
            catch (Exception ex)
            {
                App.LogInfo("RemoveStartupShortcuts: failed to remove shortcuts (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Removes MWP from the Current User Registry
        /// </summary>
        private static void RemoveRegistryStartupValue()
        {
            try
            {
               _ = Assembly.GetEntryAssembly().Location;
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key != null)
                {
                    var vals = key.GetValueNames();
                    bool hasMailWasherValue = false;
                    bool hasMailWasherProValue = false;
                    if (vals != null && vals.Length > 0)
                    {
                        foreach (var val in vals)
                        {
                            if (!string.IsNullOrEmpty(val) && val.Equals("MailWasherPro"))
                            {
                                hasMailWasherProValue = true;
                            }
                            if (!string.IsNullOrEmpty(val) && val.Equals("MailWasher"))
                            {
                                hasMailWasherValue = true;
                            }
                        }
                        // Cleanup Old "MailWasher" keys
                        if (hasMailWasherProValue)
                        {
                            key.DeleteValue("MailWasherPro");
                        }
                        if (hasMailWasherValue)
                        {
                            key.DeleteValue("MailWasher");
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                App.LogInfo("RemoveRegistryStartupValue: failed to remove registry startup value (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Returns the startup option currently in effect
        /// </summary>
        /// <returns></returns>
        public static StartupOption GetStartupOption()
        {
            if (File.Exists(GetStartupShortcutPath()) || IsMWPStartupEnabled())
            {
                return StartupOption.LaunchOnStartup;
            }

            return StartupOption.None;
        }
     
        /// <summary>
        /// Add or remove MailWasher Pro from the start up
        /// </summary>
        /// <param name="flag">true: add MailWasher Pro to start up; false: remove it from start up</param>
        public static void LaunchAppOnStartup(bool flag)
        {
            if (flag)
            {
                App.LogInfo("Start adding shortcut to startup");
            }
            else
            {
                App.LogInfo("Start removing shortcut from startup");
            }
            // Delete shortcut if it exists
            string linkFile = GetStartupShortcutPath();
            App.LogInfo("Link to shortchut: " + linkFile);
            bool linkExists = File.Exists(linkFile);
            App.LogInfo("File exists = " + linkExists.ToString());
            if (linkExists)
            {
                App.LogInfo("Removing shortcut file");
                File.Delete(linkFile);
            }
            if (flag)
            {
                try
                {
                    SetStartupOption(StartupOption.LaunchOnStartup);
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            }
            else if (!flag)
            {
                RemoveRegistryStartupValue();
            }
            App.LogInfo("Finished updating startup process");
        }

        /// <summary>
        /// Builds a detached Application element from the current control values; Save attaches it.
        /// Booleans are written with bool.ToString as True or False, which Boolean.TryParse in
        /// LoadSettings reads back. An empty NoStartupOption element is added only when startup is
        /// off.
        /// </summary>
        private XmlNode CreateApplicationNode(XmlDocument doc)
        {
            XmlElement appNode = doc.CreateElement("Application");
            XmlElement tmpNode;
            // Add startup tag
            if (GetStartupOption() == StartupOption.None)
            {
                tmpNode = doc.CreateElement("NoStartupOption");
                appNode.AppendChild(tmpNode);
            }
            // start XML settings
            tmpNode = doc.CreateElement("MinimiseToTaskbar");
            tmpNode.InnerText = RdoBtnMinimiseToTaskbar.IsChecked.Value.ToString();
            appNode.AppendChild(tmpNode);

            tmpNode = doc.CreateElement("MinimiseOnClose");
            tmpNode.InnerText = ChkBxMinimiseOnClose.IsChecked.Value.ToString();
            appNode.AppendChild(tmpNode);

            tmpNode = doc.CreateElement("StartMinimised");
            tmpNode.InnerText = ChkBxStartMinimised.IsChecked.Value.ToString();
            appNode.AppendChild(tmpNode);

            tmpNode = doc.CreateElement("MinimiseOnLaunchMailProgram");
            tmpNode.InnerText = ChkBxMinimiseOnLaunchMail.IsChecked.Value.ToString();
            appNode.AppendChild(tmpNode);

            KeyCombination comb = TxtBxRestoreHotKey.Tag as KeyCombination;
            // A combination with modifiers but no key is written as the empty marker, so only
            // combinations with at least one key are stored.
            if (comb != null && comb.keys.Count > 0)
            {
                appNode.AppendChild(CreateHotKeyElement(doc, "RestoreHotKey", comb));
            }
            else
            {
                tmpNode = doc.CreateElement("RestoreHotKey");
                tmpNode.InnerText = emptyHotkeyString;
                appNode.AppendChild(tmpNode);
            }

            return appNode;
        }

        /// <summary>
        /// Lists modifiers first, then keys, in insertion order, joined by " + ", with Control
        /// shown as "Ctrl" and everything else as its enum name. Control, Shift and M give "Ctrl +
        /// Shift + M". A null or empty combination gives null.
        /// </summary>
        private string KeyCombToString(KeyCombination comb)
        {
            string combText = null;
            if (comb != null)
            {
                foreach (ModifierKeys key in comb.modifiers)
                {
                    string keyText = key == ModifierKeys.Control ? "Ctrl" : key.ToString();
                    if (combText == null)
                    {
                        combText = keyText;
                    }
                    else
                    {
                        combText += " + " + keyText;
                    }
                }
                foreach (Key key in comb.keys)
                {
                    string keyText = key.ToString();
                    if (combText == null)
                    {
                        combText = keyText;
                    }
                    else
                    {
                        combText += " + " + keyText;
                    }
                }
            }
            return combText;
        }

        /// <summary>
        /// Builds the hotkey from physical presses. Ctrl raises the count to 1 and shows "Ctrl",
        /// Shift makes it 2 and "Ctrl + Shift", M makes it 3 and "Ctrl + Shift + M". Releasing all
        /// three brings it back to 0, so the next press starts a new combination. Marking the event
        /// handled stops the box from inserting typed characters.
        /// </summary>
        private void TxtBxHotKey_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txtBx = sender as TextBox;

            // A count at or below zero means no key is held, so text and combination are cleared.
            // A negative count, from key-ups with no counted key-down, is put back to 0.
            if (hotKeyCount <= 0)
            {
                txtBx.Text = null;
                if (txtBx.Tag != null)
                {
                    ((KeyCombination)txtBx.Tag).Clear();
                }
                lock (this) { hotKeyCount = 0; }
            }

            // Auto-repeat events are skipped so a held key is added and counted only once.
            if (txtBx != null && !e.IsRepeat)
            {
                KeyCombination keyComb = txtBx.Tag as KeyCombination;
                if (keyComb == null)
                {
                    keyComb = new KeyCombination();
                    txtBx.Tag = keyComb;
                }

                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
                // + F is recorded as F rather than System.
                Key key = (e.Key == Key.System ? e.SystemKey : e.Key);
                // Back and Delete clear the hotkey and return without counting. Their own key-up
                // then takes the count to -1, which the next key-down treats as a fresh start.
                if (key == Key.Back || key == Key.Delete)
                {
                    txtBx.Text = null;
                    keyComb.Clear();
                    hotKeyCount = 0;
                    return;
                }
                else if (key == Key.LeftCtrl || key == Key.RightCtrl)
                {
                    keyComb.modifiers.Add(ModifierKeys.Control);
                }
                else if (key == Key.LeftAlt || key == Key.RightAlt)
                {
                    keyComb.modifiers.Add(ModifierKeys.Alt);
                }
                else if (key == Key.LeftShift || key == Key.RightShift)
                {
                    keyComb.modifiers.Add(ModifierKeys.Shift);
                }
                else
                {
                    keyComb.keys.Add(key);
                }
                lock (this) { hotKeyCount++; }
                string combText = KeyCombToString(keyComb);
                txtBx.Text = combText;
                // combText is non-null here because an entry was just added, so Length is safe;
                // the caret moves to the end of the text.
                txtBx.CaretIndex = combText.Length;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Feedback is cleared on unload only when nothing is pending, so the unsaved reminder is
        /// still shown when the panel is loaded again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!isUnsaved)
            {
                TxtBlkFeedback.Text = null;
            }
        }

        /// <summary>
        /// Runs on each load: fills the language and font selection if none is set, then copies the
        /// shared statics and the registry state into the controls with change events off, so
        /// showing the panel never marks it unsaved.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (CmbBxLanguageSelector.SelectedIndex < 0)
            {
                // Update currently selected language in the Combo Box
                UpdateLanguageSelector();
            }

            if (App.MWPMainWindow != null && CmbBxFontSelector.SelectedIndex < 0)
            {
                // Update currently selected font in the Combo Box
                string fontFamily = App.MWPMainWindow.GetUIFontFamily();
                CmbBxFontSelector.SelectedItem = fontFamily;
            }

            enableChangedEvents = false;
            // Init checkboxes and radiobuttons
            if (MWPMainWindow.MinimiseToTaskbar)
            {
                RdoBtnMinimiseToTaskbar.IsChecked = true;
            }
            else
            {
                RdoBtnMinimiseToTray.IsChecked = true;
            }

            // Only the registry is consulted here, not the Startup-folder shortcut that
            // GetStartupOption also counts.
            if (IsMWPStartupEnabled())
            {
                CmbBxStartupOption.SelectedItem = CmbBxItmLaunchOnStartup;
            }
            else
            {
                CmbBxStartupOption.SelectedItem = CmbBxItmNoStartup;
            }
            ChkBxMinimiseOnClose.IsChecked = minimiseOnClose;
            enableChangedEvents = true;

            // Other settings parts are refreshed only when both the main window and the settings
            // object exist.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();
                App.MWPMainWindow.CheckSettingSelection(0, 0);
            }
        }

        /// <summary>
        /// Returns true if a startup value is set
        /// </summary>
        /// <returns></returns>
        private static bool IsMWPStartupEnabled()
        {
            bool value = false;
            try
            {
                // Normal MWP service in registry
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key != null)
                {
                    // Get Keys to make sure this is safe to read
                    var vals = key.GetValueNames();
                    if (vals != null && vals.Length > 0)
                    {

                        foreach (var val in vals)
                        {
                            // Free may still have its older value as well as the current one
                            if (App.IsFreeVersion)
                            {
                                if (!val.Equals("MailWasher") && !val.Equals("MailWasherPro"))
                                    continue;

                                value = true;
                                break;
                            }

                            if (!val.Equals("MailWasherPro"))
                                continue;

                            value = true;
                            break;
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                App.LogInfo("IsMWPStartupEnabled: " + ex.Message);
            }

            return value;
        }

        /// <summary>
        /// Selects the item equal to App.CurrentLanguage; a language missing from the list leaves
        /// the selection empty. The resulting SelectionChanged sees the same language and skips the
        /// reload.
        /// </summary>
        public void UpdateLanguageSelector()
        {
            //update combobox to reflect current language
            if (CmbBxLanguageSelector != null && CmbBxLanguageSelector.Items.Count > 0)
            {
                CmbBxLanguageSelector.SelectedItem = App.CurrentLanguage;
            }
        }

        /// <summary>
        /// Paired with PreviewKeyDown: every key-up decrements, including keys that were not
        /// counted on the way down.
        /// </summary>
        private void TxtBxHotKey_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            lock (this) { hotKeyCount--; }
        }

        /// <summary>
        /// Gated by enableChangedEvents, so only user edits enable Save, show the reminder, raise
        /// SaveStateChanged(false) and set isUnsaved. Also called directly with null arguments by
        /// the reset button.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                if (BtnSave != null)
                {
                    BtnSave.IsEnabled = true;
                }
                if (SaveSettingsApplication != null)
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
        #endregion

        /// <summary>
        /// Writes the reminder text and unsaved colour to the save-bar control, replacing any
        /// "saved" feedback.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            SaveSettingsApplication.FeedbackText = unsavedReminder;
            SaveSettingsApplication.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        /// <summary>
        /// Restores the default hotkey and marks the panel unsaved; it takes effect only on Save.
        /// LoadSettings calls it with null arguments while change events are off.
        /// </summary>
        private void BtnResetRestoreHotKey_Click(object sender, RoutedEventArgs e)
        {
            ResetMailWasherHotkey();
            SettingsChanged(null, null);
        }

        /// <summary>
        /// Builds Ctrl + Shift + M in the existing Tag combination; the add order gives the text
        /// "Ctrl + Shift + M". The held-key count is zeroed so the next key press in the box starts
        /// a new combination. Nothing changes when the Tag is not a KeyCombination.
        /// </summary>
        private void ResetMailWasherHotkey()
        {
            hotKeyCount = 0;
            KeyCombination keys = TxtBxRestoreHotKey.Tag as KeyCombination;
            if (keys != null)
            {
                keys.Clear();
                keys.keys.Add(Key.M);
                keys.modifiers.Add(ModifierKeys.Control);
                keys.modifiers.Add(ModifierKeys.Shift);
                TxtBxRestoreHotKey.Text = KeyCombToString(keys);
            }
        }

        /// <summary>
        /// Applies a language at once, without Save. It reloads the language document, rebinds the
        /// main window, sets the mini pirate mode when the language is "Pirate", and loads event
        /// definitions that match the language file. A selection equal to the current language
        /// skips all of that.
        /// </summary>
        private void CmbBxLanguageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            object selectedValue = CmbBxLanguageSelector.SelectedItem;
            if (selectedValue != null && App.MWPMainWindow != null)
            {
                App.MWPMainWindow.Cursor = Cursors.Wait;
                string newLanguage = selectedValue.ToString();
                if (!String.IsNullOrEmpty(newLanguage) && !newLanguage.Equals(App.CurrentLanguage))
                {
                    //lets change the language!
                    App.LoadLanguageDocument(newLanguage, false);
                    //rebuild the UI with the new language document
                    App.MWPMainWindow.BindToLanguageFile();
                    App.MWPMainWindow.SetPirateModeMini(string.Equals(App.CurrentLanguage, "Pirate", StringComparison.OrdinalIgnoreCase), false);
                    string currentLanguageFile = App.GetCurrentLanguageFile();
                    if (!String.IsNullOrEmpty(currentLanguageFile))
                    {
                        // File names are compared case-insensitively through ToLower; any file not
                        // listed loads the default event definitions.
                        if (currentLanguageFile.ToLower().Equals("LanguageFI.xml".ToLower()))
                        {
                            MailWasherPro.Data.EventLogDataSet.LoadEventDefinitions(MailWasherPro.Data.EventLogDataSet.EventDefinitionsFile_fi);
                        }
                        else if (currentLanguageFile.ToLower().Equals("LanguageIT.xml".ToLower()))
                        {
                            MailWasherPro.Data.EventLogDataSet.LoadEventDefinitions(MailWasherPro.Data.EventLogDataSet.EventDefinitionsFile_it);
                        }
                        else if (currentLanguageFile.ToLower().Equals("LanguageCZ.xml".ToLower()))
                        {
                            MailWasherPro.Data.EventLogDataSet.LoadEventDefinitions(MailWasherPro.Data.EventLogDataSet.EventDefinitionsFile_cz);
                        }
                        else if (currentLanguageFile.ToLower().Equals("LanguagePL.xml".ToLower()))
                        {
                            MailWasherPro.Data.EventLogDataSet.LoadEventDefinitions(MailWasherPro.Data.EventLogDataSet.EventDefinitionsFile_pl);
                        }
                        else
                        {
                            MailWasherPro.Data.EventLogDataSet.LoadEventDefinitions(MailWasherPro.Data.EventLogDataSet.EventDefinitionsFile);
                        }
                    }
                    App.MWPMainWindow.RebindGrids();
                }
                App.MWPMainWindow.Cursor = null;
            }
            // Runs for every selection change, including one that kept the same language.
            if (MailWasherPro.SettingsControls.SpamTools.ProfanityFilter.EnablePF)
            {
                App.MWPMainWindow.MWPSettingsNav.MWPSpamTools.UpdatePFList();
            }
            e.Handled = true;
        }

        #region Tooltip/Help Info
        /// <summary>
        /// Raises UpdateHelpInfo only when something is subscribed; the event is skipped otherwise.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            if (UpdateHelpInfo != null)
            {
                UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
            }
        }

        /// <summary>
        /// Asks the listener to show its default help, with no text.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        /// <summary>
        /// Asks the listener to reset its help text when a control loses focus.
        /// </summary>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        private void ChkBxMinimiseToTaskbar_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinimiseToTaskbar", "Help"), false);
        }

        private void ChkBxMinimiseOnClose_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinimiseOnClose", "Help"), false);
        }

        private void ChkBxLaunchOnStartup_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "LaunchOnStartup", "Help"), false);
        }

        private void ChkBxStartMinimised_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "StartMinimised", "Help"), false);
        }

        private void TxtBxMinHotKey_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinHotKey", "Help"), false);
        }

        /// <summary>
        /// Focus passes setAsDefault true, while mouse-enter passes false, so the help shown on
        /// focus becomes the default text.
        /// </summary>
        private void TxtBxMinHotKey_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinHotKey", "Help"), true);
        }

        private void TxtBxRestoreHotKey_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RestoreHotKey", "Help"), false);
        }

        private void TxtBxRestoreHotKey_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RestoreHotKey", "Help"), true);
        }

        private void BtnResetRestoreHotKey_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RestoreHotKey/Reset", "Help"), false);
        }

        private void BtnResetRestoreHotKey_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RestoreHotKey/Reset", "Help"), true);
        }

        private void ChkBxMinimiseOnLaunchMail_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "MinimiseOnLaunchMailProgram", "Help"), false);
        }

        private void CmbBxLanguageSelector_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Language", "Help"), false);
        }

        private void CmbBxFontSelector_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Font", "Help"), false);
        }
        /// <summary>
        /// Applies the chosen font to the main window right away; it does not call SettingsChanged
        /// and is not written by Save here.
        /// </summary>
        private void CmbBxFontSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string fontFamily = CmbBxFontSelector.SelectedItem as string;
            if (fontFamily != null)
            {
                App.MWPMainWindow.SetUIFontFamily(fontFamily);
            }
        }
        /// <summary>
        /// A startup change only marks the panel unsaved; the registry is changed when Save runs.
        /// Marking the routed event handled stops it from bubbling to ancestors.
        /// </summary>
        private void CmbBxStartupOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged(sender, e);
            e.Handled = true;
        }
        private void CmbBxStartupOption_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// While the main window reports IsPirate, clicking the language box opens the buy link and
        /// the click is swallowed, so the drop-down does not open.
        /// </summary>
        private void CmbBxLanguageSelector_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (App.MWPMainWindow.IsPirate)
            {
                RegistrationStatus.OpenBuyLink();
                e.Handled = true;
            }
        }
        #endregion

        #region Search
        /// <summary>
        /// Depth-first walk that appends each child before its own children. The try at each level
        /// means an exception inside a child's subtree ends only that child's call, and the parent
        /// loop goes on to its next child.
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
            catch { }
        }

        /// <summary>
        /// Walks the visual tree under LayoutRoot and collects the texts of labels, checkboxes,
        /// group boxes, text blocks, radio buttons, buttons and text boxes, plus every item of
        /// combo and list boxes. Any exception, such as a control with null Content, stops
        /// collection for the remaining visuals and keeps what was gathered so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            EnumVisual(LayoutRoot);
            string suggestion = "";
            try
            {
                foreach (Visual visual in visualList)
                {
                    if (visual is Label)
                    {
                        suggestion = (visual as Label).Content.ToString();
                    }
                    if (visual is CheckBox)
                    {
                        suggestion = (visual as CheckBox).Content.ToString();
                    }
                    if (visual is GroupBox)
                    {
                        suggestion = (visual as GroupBox).Header.ToString();
                    }
                    if (visual is TextBlock)
                    {
                        suggestion = (visual as TextBlock).Text.ToString();
                    }
                    if (visual is RadioButton)
                    {
                        suggestion = (visual as RadioButton).Content.ToString();
                    }
                    if (visual is Button)
                    {
                        suggestion = (visual as Button).Content.ToString();
                    }
                    if (visual is TextBox)
                    {
                        suggestion = (visual as TextBox).Text.ToString();
                    }
                    if (visual is ComboBox)
                    {
                        if ((visual as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (visual as ComboBox).Items.Count; i++)
                            {
                                if ((visual as ComboBox).Items[i] is System.Windows.Controls.ComboBoxItem)
                                {
                                    System.Windows.Controls.ComboBoxItem cbItm = (System.Windows.Controls.ComboBoxItem)(visual as ComboBox).Items[i];
                                    if (cbItm != null)
                                        suggestion = cbItm.Content.ToString();
                                }
                                else if ((visual as ComboBox).Items[i] is String)
                                {
                                    suggestion = (visual as ComboBox).Items[i].ToString();
                                }
                                if (!String.IsNullOrEmpty(suggestion))
                                {
                                    SearchSuggestions.Add(suggestion);
                                }
                            }
                        }
                        // Reset after the items are added, so the last item is not added a second
                        // time by the check at the end of the loop.
                        suggestion = "";
                    }
                    if (visual is ListBox && (visual as ListBox).Items.Count > 0)
                    {
                        for (int i = 0; i < (visual as ListBox).Items.Count; i++)
                        {
                            if ((visual as ListBox).Items[i] is System.Windows.Controls.ListBoxItem)
                            {
                                System.Windows.Controls.ListBoxItem cbItm = (System.Windows.Controls.ListBoxItem)(visual as ListBox).Items[i];
                                if (cbItm != null)
                                    suggestion = cbItm.Content.ToString();
                            }
                            else if ((visual as ListBox).Items[i] is String)
                            {
                                suggestion = (visual as ListBox).Items[i].ToString();
                            }
                            if (!String.IsNullOrEmpty(suggestion))
                            {
                                SearchSuggestions.Add(suggestion);
                            }
                        }
                        // Reset after the items are added, for the same reason as for combo boxes.
                        suggestion = "";
                    }
                    if (!String.IsNullOrEmpty(suggestion))
                    {
                        SearchSuggestions.Add(suggestion);
                    }
                }
            }
            catch { }
        }
        #endregion

        #region DPScaling

        /// <summary>
        /// Uses LayoutTransform so layout measures the scaled size: scale 1.25 lays the panel out
        /// at 125%. Each call replaces any previous transform, so scales do not compound.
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
