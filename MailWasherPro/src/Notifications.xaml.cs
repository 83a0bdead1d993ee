/*
 * Runs a WPF settings panel for new-mail and error notifications: tray icon choice, the popup and
 * its duration, sounds, and whether spam triggers a notification. LoadSettings reads the
 * GeneralSettings/Notifications XML into static fields and pushes the values to the controls with
 * change events muted. User edits go through SettingsChanged, which enables Save and raises
 * SaveStateChanged(false). Save copies the controls back into the statics, rebuilds the
 * Notifications element and writes the settings file. The statics are shared by every instance and
 * read elsewhere through static properties, so they hold the last saved or loaded values, not
 * pending edits. Two dispatcher timers cycle preview icon frames only while their preview elements
 * are visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Media;
using System.IO;
using System.Xml;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MailWasherPro
{
    public partial class Notifications : UserControl
    {
        #region Events and Delegates

        /// <summary>
        /// Raised with false when any setting is edited and with true after a successful Save, so a
        /// host can track whether this panel has pending changes.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;
        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent whenever the pointer or focus moves onto a
        /// control, carrying the help text to show, or a Default or Reset request.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        #endregion

        #region Constants

        /// <summary>
        /// Base path for every App.FindLanguageString lookup in this panel; sub-keys such as
        /// "NewMailSound/Browse" are resolved beneath it.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/NotificationSettings";

        #endregion

        #region Variables and Declarations

        /// <summary>
        /// Fallback sound used when no path is stored or the stored file does not exist; it is
        /// built once, from App.MWPCommonAppDataDirectory, when the type is first used.
        /// </summary>
        public static string DefaultNewMailSoundFile = App.MWPCommonAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "newMailNotify.wav";

        /// <summary>
        /// Static so the text loaded by BindToLanguageFile is shared by all instances;
        /// DisplayUnsavedReminder shows it.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// Set by SettingsChanged and cleared by Save and LoadSettings; UserControl_Unloaded reads
        /// it to keep the unsaved reminder visible while edits are pending.
        /// </summary>
        private bool isUnsaved;
        /// <summary>
        /// Muted by LoadSettings while it sets controls programmatically, so the SelectionChanged,
        /// Checked and ValueChanged handlers do not mark freshly loaded values as unsaved.
        /// </summary>
        private bool enableChangedEvents = true;

        #region New email settings

        /// <summary>
        /// Combo box index of the tray icon style; Save passes it to
        /// App.MWPMainWindow.InitTrayNewMailIcon and stores it as an integer.
        /// </summary>
        private static int newMailIconNum = 3;
        /// <summary>
        /// Holds 1 when the ChkBxNotSpam box is checked and 0 otherwise; LoadSettings treats only
        /// the value 1 as checked.
        /// </summary>
        private static int newMailNotifyOption = 1;
        private static bool newMailPopup = true;
        /// <summary>
        /// Popup duration in slider positions, not seconds; BtnResetPopupDuration_Click and
        /// LoadSettings (for a stored 0) fall back to it.
        /// </summary>
        private const int DefaultPopupDuration = 6;
        private static int popupDuration = DefaultPopupDuration;
        /// <summary>
        /// Slider positions at or above this value display as infinite; positions 11, 12 and 13 are
        /// labelled 20, 30 and 60 by SldrPopupDuration_ValueChanged.
        /// </summary>
        public const int PopupDurationInfinite = 14;

        private static bool newMailSound = true;
        private static bool errorSound = true;
        /// <summary>
        /// Created lazily by SetNewEmailSound and then reused by changing its SoundLocation, so
        /// other code reading NewMailSoundPlayer keeps one instance.
        /// </summary>
        private static System.Media.SoundPlayer newMailSoundPlayer = null;
        /// <summary>
        /// Loaded on first access to PirateSoundPlayer from an embedded resource.
        /// </summary>
        private static SoundPlayer pirateSound = null;

        #endregion

        #region Control Attachments

        /// <summary>
        /// Aliases of the child save-settings control's button and feedback text, attached in the
        /// constructor after InitializeComponent.
        /// </summary>
        private Button BtnSave;
        private TextBlock TxtBlkFeedback;

        #endregion

        #region Animation

        /// <summary>
        /// One timer per preview animation; both are created in the constructor but started only by
        /// the IsVisibleChanged handlers.
        /// </summary>
        private DispatcherTimer animationTimer;
        private DispatcherTimer animationMWP7Timer;
        /// <summary>
        /// Frame lists stay empty until the matching preview first becomes visible, and the Init
        /// methods append to them, so they are filled only when empty.
        /// </summary>
        private List<ImageSource> animatedNewMailIconFrames = new List<ImageSource>();
        private List<ImageSource> animatedNewMailMWP7IconFrames = new List<ImageSource>();
        /// <summary>
        /// Next frame to show for each animation; each wraps modulo its frame count.
        /// </summary>
        private int animationFrameIndex = 0;
        private int animationFrameMWP7Index = 0;
        /// <summary>
        /// At 200 ms per frame each animation runs at five frames per second; the three-frame loop
        /// repeats every 0.6 s and the eight-frame loop every 1.6 s.
        /// </summary>
        public const int AnimationInterval = 200; // milliseconds per frame

        #endregion

        #region Search Suggestions

        /// <summary>
        /// Rebuilt by UpdateSearchSuggestions from texts found in the visual tree; visualList is
        /// scratch storage for that walk.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        List<Visual> visualList = new List<Visual>();

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// InitializeComponent must run first because AttachSaveSettingsControls reads
        /// SaveSettingsNotifications, which exists only once the XAML tree is built.
        /// </summary>
        public Notifications()
        {
            InitializeComponent();

            AttachSaveSettingsControls();

            // Timers are configured but not started here; RectNewMailAnimate_IsVisibleChanged and
            // its MWP7 counterpart start and stop them.
            animationTimer = new DispatcherTimer();
            animationTimer.Tick += animationTimer_Tick;
            animationTimer.Interval = TimeSpan.FromMilliseconds(AnimationInterval);

            animationMWP7Timer = new DispatcherTimer();
            animationMWP7Timer.Tick += animationTimerMWP7_Tick;
            animationMWP7Timer.Interval = TimeSpan.FromMilliseconds(AnimationInterval);
        }

        private void animationTimer_Tick(object sender, EventArgs e)
        {
            ToggleAnimationIcon();
        }

        private void animationTimerMWP7_Tick(object sender, EventArgs e)
        {
            ToggleAnimationMWP7Icon();
        }

        #endregion

        #region Language Handling

        /// <summary>
        /// Fills every caption from the language XML and finally lets the child save-settings
        /// control localize itself; the static unsavedReminder is refreshed here, so it stays stale
        /// until this runs.
        /// </summary>
        public void BindToLanguageFile()
        {
            string text = "";

            // Get unsaved feedback reminder
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            
            //  NewMail Icon Controls       ---------------------------------------------------------------
            TxtBlkNewMailIcon.Text = App.FindLanguageString(LanguageXMLSection, "NewMailIcon", "@Text");

            // Set default icon 
            CmbBxItmNewMailNone.Content = App.FindLanguageString(LanguageXMLSection, "NewMailIcon", "@NoneText");
            // The popup caption is uppercased and set only once the main window exists.
            if (App.MWPMainWindow != null)
            {
                // Update New Mail Popup text 
                TxtBlkNewMailPopup.Text = App.FindLanguageString(LanguageXMLSection, "NewMailPopup", "@Text").ToUpper();
            }

            //  NewMail Sound Controls      ---------------------------------------------------------------
            TxtBlkNewMailSound.Text = App.FindLanguageString(LanguageXMLSection, "NewMailSound", "@Text");
            TxtBlkErrorSound.Text = App.FindLanguageString(LanguageXMLSection, "ErrorSound", "@Text");

            //  Sound Path Controls         ---------------------------------------------------------------
            BtnBrowse.Content = App.FindLanguageString(LanguageXMLSection, "NewMailSound/Browse", "@Text");
            TxtBlkNotSpam.Text = App.FindLanguageString(LanguageXMLSection, "DontNotifySpam", "@Text");

            // Duration controls
            TxtBlkDurationHeader.Text = App.FindLanguageString(LanguageXMLSection, "PopupDuration", "@Text");
            // The reset button first receives the raw string, then an uppercased copy when the
            // lookup is non-empty, since ToUpper on a null result would throw.
            BtnResetPopupDuration.Content = App.FindLanguageString(LanguageXMLSection, "PopupDuration/ResetButton", "@Text");
            text = App.FindLanguageString(LanguageXMLSection, "PopupDuration/ResetButton", "@Text");
            if (!string.IsNullOrEmpty(text))
            {
                BtnResetPopupDuration.Content = text.ToUpper();
            }

            // The header is assigned the raw result first, so an empty lookup still clears it;
            // only non-empty text is uppercased.
            text = App.FindLanguageString(LanguageXMLSection, "@Text");
            this.txtblcHeader.Text = text;
            if (!string.IsNullOrEmpty(text))
            {
                this.txtblcHeader.Text = text.ToUpper();
            }

            // The child control keeps its own captions, so it is localized separately after this
            // panel's labels.
            SaveSettingsNotifications.BindToLanguageFile();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The static getters expose the last saved or loaded values to code outside the panel;
        /// pending edits in the controls are not visible through them.
        /// </summary>
        public static int NewMailIconNum
        {
            get { return newMailIconNum; }
        }

        public static bool NewMailPopup
        {
            get { return newMailPopup; }
        }

        public static int PopupDuration
        {
            get { return popupDuration; }
        }

        public static bool NewMailSound
        {
            get { return newMailSound; }
        }

        public static bool ErrorSound
        {
            get { return errorSound; }
        }

        public static System.Media.SoundPlayer NewMailSoundPlayer
        {
            get { return newMailSoundPlayer; }
        }

        /// <summary>
        /// Loads the embedded pirate.wav through a pack URI on first use; on any failure the field
        /// stays null, so the next access tries again.
        /// </summary>
        public static SoundPlayer PirateSoundPlayer
        {
            get
            {
                if (pirateSound == null)
                {
                    try
                    {
                        Uri uri = new Uri("pack://application:,,,/MWPResources/Sounds/pirate.wav");
                        pirateSound = new SoundPlayer(Application.GetResourceStream(uri).Stream);
                    }
                    catch
                    {
                        pirateSound = null;
                    }
                }
                return pirateSound;
            }
        }

        public static int NewMailNotifyOption
        {
            get { return newMailNotifyOption; }
        }

        #endregion

        #region Control Event Handling

        /// <summary>
        /// Hooks the shared child control's Save button to this panel and keeps a reference to its
        /// feedback text block for Save, LoadSettings and Unloaded.
        /// </summary>
        private void AttachSaveSettingsControls()
        {
            this.BtnSave = this.SaveSettingsNotifications.SaveButton;
            this.BtnSave.Click += BtnSave_Click;

            this.TxtBlkFeedback = this.SaveSettingsNotifications.Feedback;
        }

        #endregion        

        #region Save and Load Processing

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Copies every control into the static fields, applies the tray icon at once, then writes
        /// the Notifications element into the settings XML and saves the file. Feedback, the
        /// disabled Save button, isUnsaved and SaveStateChanged(true) are updated only after
        /// doc.Save succeeds; on an exception the error is logged and the panel stays in its
        /// unsaved state.
        /// </summary>
        public void Save()
        {
            try
            {
                newMailIconNum = CmbBxNewMailIcon.SelectedIndex;
                // Pushes the chosen icon to the tray immediately, before the XML write, so the
                // icon changes even if the file write later fails.
                App.MWPMainWindow.InitTrayNewMailIcon(newMailIconNum);

                newMailPopup = ChkBxNewMailPopup.IsChecked.Value;
                newMailSound = ChkBxNewMailSound.IsChecked.Value;
                errorSound = ChkBxErrorSound.IsChecked.Value;
                // Example: a checked ChkBxNotSpam stores 1, an unchecked one stores 0.
                newMailNotifyOption = ChkBxNotSpam.IsChecked.Value ? 1 : 0;
                // The raw text box path is handed to SetNewEmailSound, which falls back to the
                // default sound if the file does not exist, while the XML still stores the raw
                // text.
                SetNewEmailSound(TxtBxSoundPath.Text);

                // Stores the slider position truncated to an integer; position 12, shown as "30",
                // is saved as 12.
                popupDuration = (int)SldrPopupDuration.Value;

                // With an existing document, the whole Notifications element is replaced (or
                // appended if absent), so elements not produced by CreateNotificationsNode are
                // dropped from that section.
                XmlDocument doc = GeneralSettings.GeneralSettingsXML;
                if (doc != null)
                {
                    XmlNode generalSettingsNode = doc.SelectSingleNode("GeneralSettings");
                    XmlNode oldNotificationsNode = generalSettingsNode.SelectSingleNode("Notifications");
                    XmlNode node = CreateNotificationsNode(doc);
                    if (oldNotificationsNode == null)
                    {
                        generalSettingsNode.AppendChild(node);
                    }
                    else
                    {
                        generalSettingsNode.ReplaceChild(node, oldNotificationsNode);
                    }
                }
                else
                {
                    // With no loaded document, a fresh one is built whose GeneralSettings root
                    // holds only the Notifications element.
                    doc = new XmlDocument();
                    XmlElement rootnode = doc.CreateElement("GeneralSettings");
                    doc.AppendChild(rootnode);

                    rootnode.AppendChild(CreateNotificationsNode(doc));
                }

                doc.Save(GeneralSettings.GeneralSettingsFile);

                TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
                TxtBlkFeedback.Foreground = Brushes.Green;
                BtnSave.IsEnabled = false;
                isUnsaved = false;

                SaveStateChanged?.Invoke(this, true);
            }

            catch (UnauthorizedAccessException ex)
            {
                App.LogInfo($"Notifications: Access denied. Check file permissions or Read-only attribute ({ex.Message}).");
            }
            catch (IOException ex)
            {
                App.LogInfo($"Notifications: File is in use by another process or path is a directory ({ex.Message}).");
            }
            catch (Exception ex)
            {
                App.LogInfo($"Notifications: Critical save error  ({ex.Message}).");
            }
        }

        /// <summary>
        /// Builds a detached Notifications element from the static fields plus the sound path text
        /// box; booleans serialize with bool.ToString as "True" or "False", integers as decimal
        /// text. The caller inserts it into the document.
        /// </summary>
        private XmlNode CreateNotificationsNode(XmlDocument doc)
        {
            XmlElement node;

            XmlElement Notificationsnode = doc.CreateElement("Notifications");

            // New Mail Icon                        ---------------------------------
            node = doc.CreateElement("NewMailIcon");
            node.InnerText = newMailIconNum.ToString();
            Notificationsnode.AppendChild(node);

            // New Mail Popup                       ---------------------------------
            node = doc.CreateElement("NewMailPopup");
            node.InnerText = newMailPopup.ToString();
            Notificationsnode.AppendChild(node);

            // New Mail Popup Duration               ---------------------------------
            node = doc.CreateElement("PopupDuration");
            node.InnerText = popupDuration.ToString();
            Notificationsnode.AppendChild(node);

            // New Mail Sound                       ---------------------------------
            node = doc.CreateElement("NewMailSound");
            node.InnerText = newMailSound.ToString();
            Notificationsnode.AppendChild(node);

            // New Mail Sound Path                  ---------------------------------
            node = doc.CreateElement("NewMailSoundPath");
            // The sound path comes from the text box, not from the player, so a missing file is
            // still stored as typed.
            node.InnerText = TxtBxSoundPath.Text;
            Notificationsnode.AppendChild(node);

            // New Mail Notify Option               ---------------------------------
            node = doc.CreateElement("NewMailNotifyOption");
            node.InnerText = newMailNotifyOption.ToString();
            Notificationsnode.AppendChild(node);

            // Error Sound                          ---------------------------------
            node = doc.CreateElement("ErrorSound");
            node.InnerText = errorSound.ToString();
            Notificationsnode.AppendChild(node);


            return Notificationsnode;
        }
        #endregion

        #region Changed Event Handling

        /// <summary>
        /// Shared handler for edits from XAML and code; it ignores the sender and event args, which
        /// lets SldrPopupDuration_ValueChanged call it with nulls.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                // BtnSave is assigned only after InitializeComponent, so change events raised
                // while the XAML is still being built find it null.
                if (BtnSave != null)
                {
                    BtnSave.IsEnabled = true;
                }

                if (SaveSettingsNotifications != null)
                {
                    DisplayUnsavedReminder();
                }

                SaveStateChanged?.Invoke(this, false);
                this.isUnsaved = true;
            }
        }

        /// <summary>
        /// Shows the localized unsaved reminder in the unsaved colour shared with the email account
        /// settings layout.
        /// </summary>
        private void DisplayUnsavedReminder()
        {
            this.SaveSettingsNotifications.FeedbackText = unsavedReminder;
            this.SaveSettingsNotifications.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
        }

        #endregion

        #region LoadSettings

        /// <summary>
        /// Loads each setting that exists in the XML into its static field and control; missing
        /// elements leave the current static values unchanged. Change events are muted for the
        /// whole method and re-enabled at the end, and the Save button and feedback are reset, so a
        /// fresh load never appears unsaved.
        /// </summary>
        public void LoadSettings()
        {
            enableChangedEvents = false;
            // Starts from the default sound, so it is used when no NewMailSoundPath element is
            // stored.
            string SoundFile = DefaultNewMailSoundFile;
            XmlDocument doc = GeneralSettings.GeneralSettingsXML;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("GeneralSettings/Notifications");

                if (node != null)
                {
                    // New Mail Icon                    ---------------------------------
                    XmlNode settingNode = node.SelectSingleNode("NewMailIcon");
                    if (settingNode != null)
                    {
                        // Int32.Parse throws on non-numeric text, and that exception is not caught
                        // here.
                        newMailIconNum = Int32.Parse(settingNode.InnerText);
                        CmbBxNewMailIcon.SelectedIndex = newMailIconNum;
                    }

                    // New Mail Popup                   ---------------------------------
                    settingNode = node.SelectSingleNode("NewMailPopup");
                    if (settingNode != null)
                    {
                        newMailPopup = App.StringToBool(settingNode.InnerText);
                        ChkBxNewMailPopup.IsChecked = newMailPopup;
                    }
                    // New Mail Popup Duration          ---------------------------------
                    settingNode = node.SelectSingleNode("PopupDuration");
                    if (settingNode != null)
                    {
                        popupDuration = App.StringToInt(settingNode.InnerText);
                        // Example: a stored "0" becomes 6; any other parsed value is kept as a
                        // slider position.
                        if (popupDuration == 0)
                        {
                            popupDuration = DefaultPopupDuration;
                        }
                    }

                    // New Mail Sound                   ---------------------------------
                    settingNode = node.SelectSingleNode("NewMailSound");
                    if (settingNode != null)
                    {
                        newMailSound = App.StringToBool(settingNode.InnerText);
                        ChkBxNewMailSound.IsChecked = newMailSound;
                    }

                    // Error Sound                      ---------------------------------
                    settingNode = node.SelectSingleNode("ErrorSound");
                    if (settingNode != null)
                    {
                        errorSound = App.StringToBool(settingNode.InnerText);
                        ChkBxErrorSound.IsChecked = errorSound;
                    }
                    // New Mail Sound Path              ---------------------------------
                    settingNode = node.SelectSingleNode("NewMailSoundPath");
                    if (settingNode != null)
                    {
                        SoundFile = settingNode.InnerText;
                    }

                    // New Mail Notify Option           ---------------------------------
                    settingNode = node.SelectSingleNode("NewMailNotifyOption");
                    if (settingNode != null)
                    {
                        // Only the value 1 checks ChkBxNotSpam; 0 or any other integer leaves it
                        // unchecked but is kept in the static field.
                        newMailNotifyOption = Int32.Parse(settingNode.InnerText);
                        ChkBxNotSpam.IsChecked = (newMailNotifyOption == 1);
                    }
                }
                else
                {
                    // With no Notifications section (or no document at all, below) the current
                    // control values are saved as a new section, which also creates the file.
                    Save();
                }
            }
            else
            {
                Save();
            }

            // The slider is updated after the XML branch because popupDuration may have changed
            // there; its ValueChanged handler refreshes the label, and the muted flag stops it
            // from marking the panel unsaved.
            SldrPopupDuration.Value = popupDuration;
            // Surrounding spaces and double quotes are trimmed for display only; SetNewEmailSound
            // receives the untrimmed stored string.
            TxtBxSoundPath.Text = SoundFile.Trim(new char[] { ' ', '"' }); ;
            SetNewEmailSound(SoundFile);

            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;

            enableChangedEvents = true;
        }

        /// <summary>
        /// Points the shared player at the given file if it exists, otherwise at
        /// DefaultNewMailSoundFile. The default path is used without an existence check, and an
        /// existing player is reused by changing SoundLocation rather than replaced.
        /// </summary>
        private void SetNewEmailSound(string path)
        {
            App.LogInfo("Using sound file: " + path);
            if (File.Exists(path))
            {
                if (newMailSoundPlayer == null)
                {
                    newMailSoundPlayer = new SoundPlayer(path);
                }
                else
                {
                    newMailSoundPlayer.SoundLocation = path;
                }
            }
            else
            {
                if (newMailSoundPlayer == null)
                {
                    newMailSoundPlayer = new SoundPlayer(DefaultNewMailSoundFile);
                }
                else
                {
                    newMailSoundPlayer.SoundLocation = DefaultNewMailSoundFile;
                }
            }
        }

        #endregion

        #region UI Event Handling

        /// <summary>
        /// Skips setup when the main window or settings objects are not yet available, as can
        /// happen if the control loads before the application finishes starting.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow == null || App.MWPSettings == null)
                return;

            App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();

            // The SemiBold face is applied to the popup caption only when the main window uses the
            // Inter UI font family from the resources.
            FontFamily ff = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

            if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                TxtBlkNewMailPopup.FontFamily = ff;
            }

            // Reports this panel to the main window as the General section with the value 2.
            App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.General, 2);
        }
        /// <summary>
        /// Clears feedback on unload only when nothing is pending, so the unsaved reminder is still
        /// showing when the user comes back.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!isUnsaved)
            {
                TxtBlkFeedback.Text = null;
            }
        }

        /// <summary>
        /// Central raiser for UpdateHelpInfo; a null event is skipped by the null-conditional call.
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

        /// <summary>
        /// MouseEnter handlers pass setAsDefault false, while the GotFocus handlers further down
        /// pass true for the same help text.
        /// </summary>
        private void ChkBxNewMailPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailPopup", "Help"), false);
        }

        private void ChkBxNewMailSound_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailSound", "Help"), false);
        }

        #region  New Email Icon Event Handling

        /// <summary>
        /// Marked handled so this SelectionChanged does not bubble to enclosing selectors.
        /// </summary>
        private void CmbBxNewMailIcon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged(sender, e);
            e.Handled = true;
        }

        private void CmbBxNewMailIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailIcon", "Help"), false);
        }

        #endregion

        #region Email settings

        private void ChkBxNotSpam_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "DontNotifySpam", "Help"), false);
        }

        #region Sound Path

        private void TxtBxSoundPath_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void TxtBxSoundPath_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Shows an open-file dialog filtered to .wav with an all-files option; a confirmed choice
        /// only replaces the text box path, and the player is updated later by Save.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.Filter = "Wave files (.wav)|*.wav|All files|*.*";

            // ShowDialog returns a nullable bool, cast here, and it is true only when the user
            // confirmed a file.
            if ((bool)openFileDialog1.ShowDialog())
            {
                TxtBxSoundPath.Text = openFileDialog1.FileName;
            }
        }

        private void BtnBrowse_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailSound/Browse", "Help"), false);
        }

        private void BtnBrowse_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailSound/Browse", "Help"), true);
        }

        /// <summary>
        /// Previews the path currently in the text box, not the saved player, so unsaved choices
        /// can be heard. The non-pirate branch uses PlaySync, which blocks the UI thread until
        /// playback ends, hence the wait cursor. When IsPirate is true the lazily loaded resource
        /// sound plays asynchronously instead.
        /// </summary>
        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            string file = TxtBxSoundPath.Text;
            try
            {
                if (App.MWPMainWindow.IsPirate)
                {
                    PirateSoundPlayer.Play();
                }
                else
                {
                    SoundPlayer simpleSound = new SoundPlayer(file);
                    simpleSound.PlaySync();
                }
            }
            catch (Exception ex)
            {
                // The cursor is restored before the modal prompt so it does not show a wait cursor
                // over the dialog.
                Mouse.OverrideCursor = null;
                App.LogExceptionError(ex);

                string FeedbackMessagePromptsScheme = "Language/SettingsTab/GeneralSettings/NotificationSettings/Feedback/MessagePrompts";
                string msgtxt = App.FindLanguageString(FeedbackMessagePromptsScheme, "PlaySoundError", "Message");

                // The localized message carries an "[$ErrorMessage]" placeholder that is replaced
                // with the exception text.
                msgtxt = msgtxt.Replace("[$ErrorMessage]", ex.Message);

                string OKText = App.FindLanguageString(FeedbackMessagePromptsScheme, "PlaySoundError", "@OKText");

                MessagePrompt msgPrompt = new MessagePrompt(
                    App.MWPMainWindow,
                    msgtxt,
                    null,
                    OKText,
                    null,
                    null,
                    MessagePrompt.MessagePromptIcon.Warning
                );
                msgPrompt.ShowDialog();

            }
            // Restores the cursor on both the success and the error path.
            Mouse.OverrideCursor = null;
        }

        private void BtnPlay_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailSound/Play", "Help"), false);
        }

        private void BtnPlay_GotFocus(object sender, RoutedEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "NewMailSound/Play", "Help"), true);
        }

        #endregion

        #endregion

        #region Error Sound Event Handling

        private void ChkBxPlayErrorSound_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ErrorSound", "Help"), false);
        }

        #endregion


        /// <summary>
        /// Appends three frames, frame1 to frame3 from the dark set; called only when the list is
        /// empty, so repeated visibility changes do not duplicate frames.
        /// </summary>
        public void InitAnimatedNewMailIcon()
        {
            BitmapImage imageSource;
            for (int i = 1; i < 4; i++)
            {
                string uriString = $"pack://application:,,,/MWPResources/Images/NewMailAnimation1/dark/frame{i}.ico";
                imageSource = new BitmapImage(new Uri(uriString));
                animatedNewMailIconFrames.Add(imageSource);
            }
        }
        /// <summary>
        /// Appends eight frames, frame1 to frame8, for the second preview, again only when its list
        /// is empty.
        /// </summary>
        public void InitAnimatedNewMailIconMWP7()
        {
            BitmapImage imageSource;
            for (int i = 1; i <= 8; i++)
            {
                string uriString = $"pack://application:,,,/MWPResources/Images/NewMailAnimation/frame{i}.ico";
                imageSource = new BitmapImage(new Uri(uriString)); 
                animatedNewMailMWP7IconFrames.Add(imageSource);
            }
        }
        /// <summary>
        /// Called on each timer tick: resets an out-of-range index to 0, shows that frame, then
        /// advances modulo the frame count. Example with three frames: index 2 shows frame3, then
        /// 0, 1, 2 again.
        /// </summary>
        private void ToggleAnimationIcon()
        {
            int frameCount = animatedNewMailIconFrames.Count;
            if (ImgBrshNewMailAnimate != null && frameCount > 0)
            {
                // SafeGuard !!
                if (animationFrameIndex < 0 || animationFrameIndex >= frameCount)
                {
                    this.animationFrameIndex = 0;
                }

                ImgBrshNewMailAnimate.ImageSource = animatedNewMailIconFrames[animationFrameIndex];
                animationFrameIndex = (animationFrameIndex + 1) % frameCount;
            }
        }

        /// <summary>
        /// Same cycling for the eight-frame preview using its own index; example: index 7 shows
        /// frame8 and wraps to 0.
        /// </summary>
        private void ToggleAnimationMWP7Icon()
        {
            int frameCount = animatedNewMailMWP7IconFrames.Count;
            if (ImgBrshNewMailAnimateMWP7 != null && frameCount > 0)
            {
                // SafeGuard !!
                if (animationFrameIndex < 0 || animationFrameIndex >= frameCount)
                {
                    this.animationFrameIndex = 0;
                }

                ImgBrshNewMailAnimateMWP7.ImageSource = animatedNewMailMWP7IconFrames[animationFrameMWP7Index];
                animationFrameMWP7Index = (animationFrameMWP7Index + 1) % frameCount;
            }
        }

        /// <summary>
        /// Leaves the stopped preview on the second frame; it does nothing unless at least two
        /// frames are loaded.
        /// </summary>
        private void ResetAnimationIcon()
        {
            if (animatedNewMailIconFrames.Count > 1)
            {
                ImgBrshNewMailAnimate.ImageSource = animatedNewMailIconFrames[1];
            }
        }
        private void ResetAnimationIconMWP7()
        {
            if (animatedNewMailMWP7IconFrames.Count > 1)
            {
                ImgBrshNewMailAnimateMWP7.ImageSource = animatedNewMailMWP7IconFrames[1];
            }
        }


        /// <summary>
        /// On becoming visible, loads the frames if needed and starts from index 2, so the first
        /// tick shows the third frame. On becoming hidden, stops the timer and shows the rest
        /// frame, so no timer runs for an invisible element.
        /// </summary>
        private void RectNewMailAnimate_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue.Equals(true))
            {
                if (animatedNewMailIconFrames.Count == 0)
                {
                    this.InitAnimatedNewMailIcon();
                }

                this.animationFrameIndex = 2;
                this.animationTimer.Start();
            }
            else
            {
                this.animationTimer.Stop();
                this.ResetAnimationIcon();
            }
        }

        /// <summary>
        /// Same start and stop logic for the eight-frame preview; starting at index 2 makes the
        /// first tick show frame3.
        /// </summary>
        private void RectNewMailAnimateMWP7_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue.Equals(true))
            {
                if (animatedNewMailMWP7IconFrames.Count == 0)
                {
                    this.InitAnimatedNewMailIconMWP7();
                }

                this.animationFrameMWP7Index = 2;
                this.animationMWP7Timer.Start();
            }
            else
            {
                this.animationMWP7Timer.Stop();
                this.ResetAnimationIconMWP7();
            }
        }

        /// <summary>
        /// A tunnelling preview handler runs before the check box toggles, so marking it handled
        /// when IsPirate is true stops the toggle after RegistrationStatus.OpenBuyLink is called.
        /// </summary>
        private void ChkBxNewMailSound_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (App.MWPMainWindow.IsPirate)
            {
                RegistrationStatus.OpenBuyLink();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Maps the integer slider position to its label: 14 or above shows "∞", 11, 12 and 13 show
        /// 20, 30 and 60, and lower positions show the number itself; the slider value itself is
        /// never changed. The null check covers ValueChanged firing while InitializeComponent is
        /// still creating later controls.
        /// </summary>
        private void SldrPopupDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtBxPopupDurationValue != null)
            {
                int val = (int)SldrPopupDuration.Value;
                if (val > PopupDurationInfinite - 1)
                {
                    TxtBxPopupDurationValue.Text = " ∞";
                }
                else if (val ==  PopupDurationInfinite - 3)
                {
                    TxtBxPopupDurationValue.Text = "20";
                }
                else if (val == PopupDurationInfinite - 2)
                {
                    TxtBxPopupDurationValue.Text = "30";
                }
                else if (val == PopupDurationInfinite - 1)
                {
                    TxtBxPopupDurationValue.Text = "60";
                }
                else
                {
                    TxtBxPopupDurationValue.Text = val.ToString();
                }
                // Passes nulls because SettingsChanged does not read its arguments; with loading
                // muted this does nothing.
                SettingsChanged(null, null);
            }
        }

        private void SldrPopupDuration_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "PopupDuration", "Help"), false);
        }

        /// <summary>
        /// Moves the slider to position 6; the resulting ValueChanged updates the label and marks
        /// the panel unsaved.
        /// </summary>
        private void BtnResetPopupDuration_Click(object sender, RoutedEventArgs e)
        {
            SldrPopupDuration.Value = DefaultPopupDuration;
        }
        #endregion

        #region Search Suggestions

        /// <summary>
        /// Collects all visual elements and extracts information that makes
        /// sense for suggestions to the search plugin
        /// </summary>
        /// <param name="myVisual"></param>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);

                    // Enumerate children of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Rebuilds SearchSuggestions from a fresh walk of LayoutRoot, taking Content, Header or
        /// Text from a fixed set of control types. ComboBox and ListBox items are each added
        /// separately and text is reset after them. Any exception, such as ToString on null
        /// Content, ends the whole pass while keeping the suggestions already added.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            EnumVisual(LayoutRoot);

            string text = "";
            try
            {
                foreach (Visual v in visualList)
                {
                    // Only using these control types for suggestions
                    if (v is Label)
                    {
                        // Each type test below is a separate if, so the last matching test decides
                        // the text for a visual.
                        text = ((Label)v).Content.ToString() ?? "";
                    }
                    if (v is CheckBox)
                    {
                        text = ((CheckBox)v).Content.ToString() ?? "";
                    }
                    if (v is GroupBox)
                    {
                        text = ((GroupBox)v).Header.ToString() ?? "";
                    }
                    if (v is TextBlock)
                    {
                        text = ((TextBlock)v).Text.ToString() ?? "";
                    }
                    if (v is RadioButton)
                    {
                        text = ((RadioButton)v).Content.ToString() ?? "";
                    }
                    if (v is Button)
                    {
                        text = ((Button)v).Content.ToString() ?? "";
                    }
                    if (v is TextBox)
                    {
                        text = ((TextBox)v).Text.ToString() ?? "";
                    }
                    if (v is ComboBox)
                    {
                        if (((ComboBox)v).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ComboBox)v).Items.Count; i++)
                            {
                                if (((ComboBox)v).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)((ComboBox)v).Items[i];
                                    // ComboBoxItem content and plain string items become one
                                    // suggestion each; items of other types reuse whatever text
                                    // holds.
                                    text = item?.Content.ToString();
                                }
                                else if (((ComboBox)v).Items[i] is string)
                                {
                                    text = ((ComboBox)v).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(text))
                                {
                                    SearchSuggestions.Add(text);
                                }
                            }
                        }
                        text = "";
                    }
                    if (v is ListBox)
                    {
                        if (((ListBox)v).Items.Count > 0)
                        {
                            for (int i = 0; i < ((ListBox)v).Items.Count; i++)
                            {
                                if (((ListBox)v).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)((ListBox)v).Items[i];
                                    text = item?.Content.ToString();
                                }
                                else if (((ListBox)v).Items[i] is string)
                                {
                                    text = ((ListBox)v).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(text))
                                {
                                    SearchSuggestions.Add(text);
                                }
                            }
                            text = "";
                        }
                    }
                    if (!string.IsNullOrEmpty(text))
                    {
                        SearchSuggestions.Add(text);
                    }
                }
            }
            catch { }
        }

        #endregion

        #region Scale all ui

        /// <summary>
        /// Applies one uniform scale as a LayoutTransform on LayoutRoot, which unlike a render
        /// transform makes layout measure at the scaled size; example: 1.25 enlarges every control
        /// by 25 percent.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            this.LayoutRoot.LayoutTransform = transformGroup;
        }
        #endregion

        /// <summary>
        /// The duration slider, its label and the reset button follow the popup check box; the null
        /// checks cover Checked firing during InitializeComponent before these later controls
        /// exist.
        /// </summary>
        private void ChkBxNewMailPopup_Checked(object sender, RoutedEventArgs e)
        {
            if (SldrPopupDuration != null && TxtBxPopupDurationValue != null &&
                BtnResetPopupDuration != null)
            {
                SldrPopupDuration.IsEnabled = true;
                TxtBxPopupDurationValue.IsEnabled = true;
                BtnResetPopupDuration.IsEnabled = true;
            }
        }

        /// <summary>
        /// Disabling leaves the slider value untouched, so Save still stores the last chosen
        /// duration while the popup is off.
        /// </summary>
        private void ChkBxNewMailPopup_Unchecked(object sender, RoutedEventArgs e)
        {
            if (SldrPopupDuration != null && TxtBxPopupDurationValue != null &&
                BtnResetPopupDuration != null)
            {
                SldrPopupDuration.IsEnabled = false;
                TxtBxPopupDurationValue.IsEnabled = false;
                BtnResetPopupDuration.IsEnabled = false;
            }
        }
    }
}
