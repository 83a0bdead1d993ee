/*
 * The general settings page for washing mail. The constructor fills the program list and selects
 * the program held in the static field. LoadSettings copies GeneralSettings/WashMail from the
 * shared settings document into the controls. Save builds a fresh WashMail node in its place,
 * writes the file and, outside the wizard, has MailPrefs change the mail program. While
 * enableChangedEvents is false, control changes made by code do not mark the page unsaved.
 * isUnsaved decides what feedback is left when the page unloads.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using MailWasherPro.Utils;

namespace MailWasherPro
{
    /// <summary>
    /// General settings page for washing mail: the user's own mail program, and whether its
    /// automatic checking and its leave-mail-on-server setting are turned off. Its values live
    /// under GeneralSettings/WashMail in GeneralSettings.xml.
    /// </summary>
    public partial class WashingMail : UserControl
    {
        const string LanguageXMLSection = "Language/SettingsTab/GeneralSettings/WashMailSettings";
        const string ProgramNamesSection = "Language/AccountWizard/DisableAutoChecking";
        /// <summary>
        /// Set by BindToLanguageFile and shared by every page. Until that has run it is null, so
        /// the unsaved feedback stays empty.
        /// </summary>
        private static string unsavedReminder;

        /// <summary>
        /// Stays false while the constructor and LoadSettings set the controls, so SettingsChanged
        /// and the selection handler ignore those changes.
        /// </summary>
        private bool enableChangedEvents = false;
        /// <summary>
        /// True after a user change until the next save or load. UserControl_Unloaded reads it.
        /// </summary>
        private bool isUnsaved = false;
        /// <summary>
        /// Set only through SetWizardState. It stops Save changing the mail program and stops
        /// UserControl_Loaded touching the main window's settings list.
        /// </summary>
        private bool wizardState = false;

        Button BtnSave;
        TextBlock TxtBlkFeedback;

        public event MWPEventDelegates.BooleanEventDelegate SaveStateChanged;
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        // The saved program is shared, so a page made later (the wizard's) starts on it.
        private static DisableAutoChecking.MailProgram selectedProgram = DisableAutoChecking.MailProgram.Unknown;

        public WashingMail()
        {
            InitializeComponent();
            // The save button and the feedback text belong to the embedded save bar, which
            // SetWizardState hides in the wizard.
            BtnSave = SaveSettingsWashMail.SaveButton;
            BtnSave.Click += new RoutedEventHandler(BtnSave_Click);
            TxtBlkFeedback = SaveSettingsWashMail.Feedback;
            FillProgramList();
            // This runs before enableChangedEvents is set, so the first selection does not mark
            // the page unsaved. The first page built starts on Unknown, which has no item, so
            // nothing is selected.
            SelectProgram(selectedProgram);
            enableChangedEvents = true;
        }

        /// <summary>
        /// One item per mail program, its Tag the program; the custom program and web mail
        /// choices follow a separator.
        /// </summary>
        private void FillProgramList()
        {
            // Enum.GetValues returns the values in order of their numbers, so the list follows
            // that order.
            foreach (DisableAutoChecking.MailProgram program in Enum.GetValues(typeof(DisableAutoChecking.MailProgram)))
            {
                if (program == DisableAutoChecking.MailProgram.Unknown)
                {
                    continue;
                }
                // The separator goes straight before the CustomProgram item, so every value
                // numbered after it falls below the line.
                if (program == DisableAutoChecking.MailProgram.CustomProgram)
                {
                    CmbBxProgramList.Items.Add(new Separator());
                }
                ComboBoxItem item = new ComboBoxItem();
                item.Tag = program;
                // Shows the enum name until BindToLanguageFile puts in the translated name.
                item.Content = program.ToString();
                CmbBxProgramList.Items.Add(item);
            }
        }

        private void SelectProgram(DisableAutoChecking.MailProgram program)
        {
            // The selection is cleared first, so a program without an item leaves nothing selected
            // rather than the last choice. The "is ComboBoxItem" test skips the separator.
            CmbBxProgramList.SelectedIndex = -1;
            foreach (object item in CmbBxProgramList.Items)
            {
                if (item is ComboBoxItem && Equals(((ComboBoxItem)item).Tag, program))
                {
                    CmbBxProgramList.SelectedItem = item;
                    break;
                }
            }
        }

        private DisableAutoChecking.MailProgram ShownProgram
        {
            get
            {
                ComboBoxItem item = CmbBxProgramList.SelectedItem as ComboBoxItem;
                // Unknown when nothing is selected, and Save then stores "Unknown".
                return item != null && item.Tag is DisableAutoChecking.MailProgram ? (DisableAutoChecking.MailProgram)item.Tag : DisableAutoChecking.MailProgram.Unknown;
            }
        }

        public bool TurnOffAutoCheck
        {
            // A null IsChecked, the indeterminate state, counts as false.
            get { return ChkBxAutoCheckOption.IsChecked ?? false; }
        }

        public bool TurnOffLeaveMail
        {
            get { return ChkBxLeaveMailOption.IsChecked ?? false; }
        }

        /// <summary>
        /// In the account wizard the wizard saves the page and changes the mail program itself,
        /// so the page's own save bar is hidden.
        /// </summary>
        public void SetWizardState(bool state)
        {
            wizardState = state;
            SaveSettingsWashMail.Visibility = state ? Visibility.Collapsed : Visibility.Visible;
            txtblcHeader.Visibility = state ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shows the manual steps for the chosen program, or hides them when the program's
        /// settings can be changed from here.
        /// </summary>
        public void RefreshDisableAutoCheckInfo()
        {
            MWPDisableAutoChecking.SetInstructions(ShownProgram);
        }

        public void LoadSettings()
        {
            // Events are off while the saved values go into the controls, so loading does not
            // enable Save.
            enableChangedEvents = false;
            XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
            XmlNode washMail = xmlDoc?.SelectSingleNode("GeneralSettings/WashMail");
            if (washMail != null)
            {
                DisableAutoChecking.MailProgram program;
                XmlNode node = washMail.SelectSingleNode("MailProgram");
                // Enum.TryParse also accepts a number. A missing or unreadable value keeps the
                // program already held in the static field, and a missing or unreadable checkbox
                // value leaves that box as it was.
                if (node != null && Enum.TryParse(node.InnerText, out program))
                {
                    selectedProgram = program;
                }

                bool setting;
                node = washMail.SelectSingleNode("TurnOffAutoCheck");
                if (node != null && bool.TryParse(node.InnerText, out setting))
                {
                    ChkBxAutoCheckOption.IsChecked = setting;
                }
                node = washMail.SelectSingleNode("TurnOffLeaveMail");
                if (node != null && bool.TryParse(node.InnerText, out setting))
                {
                    ChkBxLeaveMailOption.IsChecked = setting;
                }
            }
            // This runs even when WashMail is missing, so the page then shows the program from an
            // earlier load or save.
            SelectProgram(selectedProgram);
            RefreshDisableAutoCheckInfo();
            // Loading leaves the page in its saved state: Save is off and no feedback is shown.
            BtnSave.IsEnabled = false;
            TxtBlkFeedback.Text = null;
            isUnsaved = false;
            enableChangedEvents = true;
        }

        public void BindToLanguageFile()
        {
            string header = App.FindLanguageString(LanguageXMLSection, "@Text");
            // Only a non-empty header is upper-cased, so a null lookup stays null.
            txtblcHeader.Text = string.IsNullOrEmpty(header) ? header : header.ToUpper();
            LblProgramList.Content = App.FindLanguageString(LanguageXMLSection + "/AppSelection/Description");
            TxtBlkAutoCheckOption.Text = App.FindLanguageString(LanguageXMLSection, "AutoCheckOption", "@Text");
            TxtBlkLeaveMailOption.Text = App.FindLanguageString(LanguageXMLSection, "LeaveMailOption", "@Text");
            foreach (object item in CmbBxProgramList.Items)
            {
                if (item is ComboBoxItem)
                {
                    // The enum name, e.g. "Thunderbird", names the element under
                    // ProgramNamesSection. An empty lookup keeps the previous text.
                    string name = App.FindLanguageString(ProgramNamesSection, ((ComboBoxItem)item).Tag.ToString(), "@Text");
                    if (!string.IsNullOrEmpty(name))
                    {
                        ((ComboBoxItem)item).Content = name;
                    }
                }
            }
            unsavedReminder = App.FindLanguageString("Language/SettingsTab", "Feedback/Warnings", "UnsavedReminder");
            MWPDisableAutoChecking.BindToLanguageFile();
            SaveSettingsWashMail.BindToLanguageFile();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Stores the page. Outside the wizard, the chosen program's settings are then changed as
        /// ticked where that program can be changed from here; the wizard does that itself.
        /// </summary>
        public void Save()
        {
            try
            {
                XmlDocument xmlDoc = GeneralSettings.GeneralSettingsXML;
                // Without a GeneralSettings root Save returns at once: nothing is written, Save
                // stays enabled and no feedback is shown.
                XmlNode root = xmlDoc?.SelectSingleNode("GeneralSettings");
                if (root == null)
                {
                    return;
                }
                // The static field is updated first because CreateWashMailNode reads it, and pages
                // created later start on it.
                selectedProgram = ShownProgram;
                XmlNode washMail = root.SelectSingleNode("WashMail");
                // The whole WashMail element is replaced, so any child elements other than the
                // three written here are dropped.
                XmlNode replacementNode = CreateWashMailNode(xmlDoc);
                if (washMail == null)
                {
                    root.AppendChild(replacementNode);
                }
                else
                {
                    root.ReplaceChild(replacementNode, washMail);
                }
                // The file is written before the mail program is changed. If MailPrefs then
                // throws, the settings stay saved, but the exception is only logged and the page
                // keeps its unsaved state.
                xmlDoc.Save(GeneralSettings.GeneralSettingsFile);

                // MailPrefs can change only the programs that IsMailProgramSupported accepts. Any
                // other choice is just stored, and its manual steps come from
                // RefreshDisableAutoCheckInfo.
                if (!wizardState && MailPrefs.IsMailProgramSupported(selectedProgram))
                {
                    if (TurnOffAutoCheck)
                    {
                        MailPrefs.TurnOffAutoCheck();
                    }
                    if (TurnOffLeaveMail)
                    {
                        MailPrefs.TurnOffLeaveMessage();
                    }
                }

                TxtBlkFeedback.Text = App.FindLanguageString("Language/SettingsTab", "Feedback", "ChangeSaved");
                TxtBlkFeedback.Foreground = Brushes.Green;
                BtnSave.IsEnabled = false;
                isUnsaved = false;
                // True tells the listeners the page is now saved; SettingsChanged sends false.
                SaveStateChanged?.Invoke(this, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                // On any failure the page is left as it was: Save stays enabled and the unsaved
                // feedback stays.
                App.LogInfo("WashingMail: Access denied. Check file permissions or Read-only attribute (" + ex.Message + ").");
            }
            catch (IOException ex)
            {
                App.LogInfo("WashingMail: File is in use by another process or path is a directory (" + ex.Message + ").");
            }
            catch (Exception ex)
            {
                App.LogInfo("WashingMail: Critical save error  (" + ex.Message + ").");
            }
        }

        private XmlNode CreateWashMailNode(XmlDocument doc)
        {
            XmlElement washMail = doc.CreateElement("WashMail");

            XmlElement setting = doc.CreateElement("MailProgram");
            setting.InnerText = selectedProgram.ToString();
            washMail.AppendChild(setting);

            setting = doc.CreateElement("TurnOffAutoCheck");
            // bool.ToString writes "True" or "False", which bool.TryParse in LoadSettings reads
            // back.
            setting.InnerText = TurnOffAutoCheck.ToString();
            washMail.AppendChild(setting);

            setting = doc.CreateElement("TurnOffLeaveMail");
            setting.InnerText = TurnOffLeaveMail.ToString();
            washMail.AppendChild(setting);

            return washMail;
        }

        private void CmbBxProgramList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This guard also drops the selection changes made by SelectProgram while loading.
            if (enableChangedEvents)
            {
                RefreshDisableAutoCheckInfo();
                SettingsChanged(sender, e);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (isUnsaved == false)
            {
                // Only the "saved" message is cleared, so an unsaved reminder is still there when
                // the page is shown again.
                TxtBlkFeedback.Text = null;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null && App.MWPSettings != null && !wizardState)
            {
                // Select settings list item to match this form
                App.MWPMainWindow.CheckSettingSelection((int)MWPMainWindow.ESection.General, 3);
                // This update is also skipped in the wizard and when either window is missing.
                App.MWPSettings.MWPGeneralSettings.UpdateShortcutsButtonState();
            }
        }

        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (enableChangedEvents)
            {
                BtnSave.IsEnabled = true;
                // Stays null until BindToLanguageFile has run.
                SaveSettingsWashMail.FeedbackText = unsavedReminder;
                SaveSettingsWashMail.FeedbackColour = EmailAccountSettingsTabLayout.UnsavedColour;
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
            // Default with no text, sent when the pointer leaves a control, to bring back the
            // default help.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void CmbBxProgramList_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AppSelection", "Help"), false);
        }

        private void ChkBxAutoCheckOption_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AutoCheckOption", "Help"), false);
        }

        private void ChkBxLeaveMailOption_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "LeaveMailOption", "Help"), false);
        }
        #endregion

        public void UpdateScale(double scale)
        {
            // The same factor on both axes. It is set as a LayoutTransform, so the layout is
            // measured again: 1.25 makes the page a quarter larger and moves the controls around
            // it.
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            LayoutRoot.LayoutTransform = transformGroup;
        }
    }
}
