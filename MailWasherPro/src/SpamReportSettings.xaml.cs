/*
 * Provides the edit form for one spam reporting service. LoadService fills the fields from an
 * existing ReportingService, or clears them for a new one, and keeps that service in
 * loadedService. GetUpdatedService builds a fresh ReportingService from the current fields, and
 * BtnSave_Click validates it, then adds it or updates the kept one. loadedService is the shared
 * state that decides add versus edit, which send account is reselected when the account list is
 * refilled, and which Enabled value carries over. Two colour pickers copy the chosen swatch brush
 * into preview rectangles, and a help panel shows language-file text for the field under the mouse
 * or in focus.
 */
using MailWasherPro.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MailWasherPro
{
    public partial class SpamReportSettings : UserControl
    {
        /// <summary>
        /// Null while creating a new service; otherwise the exact instance passed to LoadService,
        /// compared by reference in BtnSave_Click to tell the edited service apart from a
        /// duplicate.
        /// </summary>
        ReportingService loadedService = null;
        /// <summary>
        /// Root path for language lookups; BindToLanguageFile and the help handlers append
        /// sub-paths such as /General or General/Name to it.
        /// </summary>
        const string LanguageXMLSection = "Language/SettingsTab/SpamTools/SpamReporting/ServiceSettings";
        /// <summary>
        /// The 26 single-letter choices for the icon symbol; index 0 ("a") is the default selection
        /// set by the constructor and ClearAll.
        /// </summary>
        readonly List<string> iconTextList = new List<string>()
        {
            "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z"

        };

        public SpamReportSettings()
        {
            this.InitializeComponent();

            //High Contrast Theme
            if (App.IsHighContrastDark)
            {
                // Empties the resource dictionary that InitializeComponent filled, so this must
                // stay after InitializeComponent; resource lookups then continue up the element
                // tree instead.
                Resources.Clear();
            }

            // Starts a new form on the first letter and the default service colour, the same state
            // ClearAll restores.
            CmbBxIconText.ItemsSource = iconTextList;
            CmbBxIconText.SelectedIndex = 0;
            RdoBtnServiceColourDefault.IsChecked = true;
        }

        /// <summary>
        /// Resets to the empty add-mode form; loadedService becomes null so the next save adds
        /// rather than updates. The account-domain checkbox and the send-account selection are left
        /// as they are.
        /// </summary>
        public void ClearAll()
        {
            loadedService = null;
            TxtBxEmailTo.Clear();
            TxtBxServiceName.Clear();
            TxtBxEmailContent.Clear();
            RdoBtnTextColourWhite.IsChecked = true;
            CmbBxIconText.SelectedIndex = 0;
            RdoBtnServiceColourDefault.IsChecked = true;
        }

        public void BindToLanguageFile()
        {
            // Paths are built by appending. The General labels use LanguageXMLSection +
            // "/General", and the Icon block assigns LanguageXMLSection + "/Icon" afresh rather
            // than appending, so it never becomes .../General/Icon.
            string sectionXml = LanguageXMLSection;

            // Group headings are set and uppercased only once the main window exists, while the
            // field labels below are set either way; ResetHelpInfoDefault then loads the default
            // help body and stores it in the help block's Tag for later restores.
            if (App.MWPMainWindow != null)
            {
                TxtBlcHelpInfo.Text = App.FindLanguageString(sectionXml, "HelpInfoGroupBox", "@Text").ToUpper();
            }
            //set default text
            ResetHelpInfoDefault(null, null);

            //General
            sectionXml += "/General";
            if (App.MWPMainWindow != null)
            {
                TxtBlcGeneral.Text = App.FindLanguageString(sectionXml, "@Text").ToUpper();
            }
            TxtBlkServiceNameLabel.Text = App.FindLanguageString(sectionXml, "Name", "@Text");
            TxtBlkEmailToLabel.Text = App.FindLanguageString(sectionXml, "EmailTo", "@Text");
            TxtBlkEmailContentLabel.Text = App.FindLanguageString(sectionXml, "EmailContent", "@Text");
            TxtBlkSendViaLabel.Text = App.FindLanguageString(sectionXml, "SendAccount", "@Text");
            TxtBlkAccountDomain.Text = App.FindLanguageString(sectionXml, "AccountDomain", "@Text");

            //Icon
            sectionXml = LanguageXMLSection + "/Icon";
            if (App.MWPMainWindow != null)
            {
                TxtBlcIcon.Text = App.FindLanguageString(sectionXml, "@Text").ToUpper();
            }
            TxtBlkIconColour.Text = App.FindLanguageString(sectionXml, "Colour", "@Text");
            TxtBlkIconTextColour.Text = App.FindLanguageString(sectionXml, "TextColour", "@Text");
            TxtBlkIconPreview.Text = App.FindLanguageString(sectionXml, "Preview", "@Text");

            //Buttons
            BtnSave.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "SaveButton", "@Text");
            BtnCancel.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "CancelButton", "@Text");
        }

        /// <summary>
        /// Unchecks both picker toggles; called when the control is hidden so no picker stays open
        /// the next time it shows.
        /// </summary>
        public void CollapsePopups()
        {
            TglBtnIconColourPicker.IsChecked = false;
            TglBtnTxtColourPicker.IsChecked = false;
        }

        #region colour picker
        /// <summary>
        /// The swatches sit in separate child StackPanels of StkPnlColourPicker, and radio buttons
        /// without a shared GroupName only exclude siblings in the same parent, so the others are
        /// unchecked by hand first. The swatch brush is then copied to the preview rectangle and
        /// the picker toggle is unchecked.
        /// </summary>
        private void RdoButtonServiceColour_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton RdBtn = sender as RadioButton;
            if (RdBtn != null)
            {
                UncheckColours(RdBtn);
                Rectangle RectInBtn = RdBtn.Content as Rectangle;
                if (RectInBtn != null)
                {
                    RectIconColourSelected.Fill = RectInBtn.Fill;
                    TglBtnIconColourPicker.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Expects every child of StkPnlColourPicker to be a StackPanel holding only RadioButtons;
        /// the foreach casts throw InvalidCastException for anything else. Every button except the
        /// selected one is unchecked, across all rows.
        /// </summary>
        private void UncheckColours(RadioButton selected)
        {
            foreach (UIElement child in StkPnlColourPicker.Children)
            {
                StackPanel stk = (StackPanel)child;
                foreach (RadioButton button in stk.Children)
                {
                    if (button != selected)
                    {
                        button.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the swatch brush to the text colour preview and closes that picker; unlike the
        /// icon colour handler it does no manual unchecking, and GetUpdatedService reads only
        /// RdoBtnTextColourBlack.
        /// </summary>
        private void RdoButtonTxtColour_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton RdBtn = sender as RadioButton;
            if (RdBtn != null)
            {
                Rectangle RectInBtn = RdBtn.Content as Rectangle;
                if (RectInBtn != null)
                {
                    RectTxtColourSelected.Fill = RectInBtn.Fill;
                    TglBtnTxtColourPicker.IsChecked = false;
                }
            }
        }

        private void TglBtnIconColourPicker_Checked(object sender, RoutedEventArgs e)
        {
            // TranslatePoint gives the preview rectangle's top-left in LayoutRoot coordinates, and
            // the picker grid is pushed to 5 units below its bottom edge. Example: Y = 120 and
            // ActualHeight = 20 give a top margin of 145, with a right margin of -5.
            Point pos = RectIconColourSelected.TranslatePoint(new Point(), LayoutRoot);
            GrdIconColourPicker.Margin = new Thickness(0, pos.Y + RectIconColourSelected.ActualHeight + 5, -5, 0);
        }

        private void TglBtnTxtColourPicker_Checked(object sender, RoutedEventArgs e)
        {
            Point pos = RectTxtColourSelected.TranslatePoint(new Point(), LayoutRoot);
            // Same placement below the text colour preview, but aligned from the left: X = 300
            // gives a left margin of 293.
            GrdTxtColourPicker.Margin = new Thickness(pos.X - 7, pos.Y + RectTxtColourSelected.ActualHeight + 5, 0, 0);
        }
        #endregion

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool. Hiding closes both pickers; showing refills the
            // send-account list, so it reflects GetAccounts at each showing.
            if (e.NewValue.Equals(false))
            {
                CollapsePopups();
            }
            else
            {
                FillAccountsComboBox(MWPMainWindow.GetAccounts());
            }
        }

        /// <summary>
        /// Only accounts that can send mail are listed. Clearing the items drops the current
        /// selection, so it is restored afterwards: to the loaded service's SendAccount when there
        /// is one, else to the first account. A service loaded before the control becomes visible
        /// therefore keeps its account through this refill. With no sending accounts the combo box
        /// stays empty and GetUpdatedService yields a null SendAccount.
        /// </summary>
        public void FillAccountsComboBox(IList<EmailAccount> accounts)
        {
            ItemCollection items = CmbBxSendAccount.Items;
            items.Clear();
            foreach (EmailAccount account in accounts)
            {
                if (account.CanSendMail)
                {
                    items.Add(account);
                }
            }
            items.Refresh();

            if (items.Count > 0)
            {
                object selectedItem = items[0];
                if (loadedService != null && loadedService.SendAccount != null)
                {
                    selectedItem = loadedService.SendAccount;
                }
                CmbBxSendAccount.SelectedItem = selectedItem;
            }
        }

        private void TglBtnTxtColourPicker_LostFocus(object sender, RoutedEventArgs e)
        {
            // The toggle loses focus when the user clicks into the picker itself; checking
            // IsMouseOver keeps the picker open for that click and closes it for clicks elsewhere.
            if (!GrdTxtColourPicker.IsMouseOver)
            {
                TglBtnTxtColourPicker.IsChecked = false;
            }
        }


        private void TglBtnIconColourPicker_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same rule for the icon colour picker.
            if (!GrdIconColourPicker.IsMouseOver)
            {
                TglBtnIconColourPicker.IsChecked = false;
            }
        }

        public ReportingService GetUpdatedService()
        {
            string emailTo = TxtBxEmailTo.Text;
            // A recipient ending in this submission domain is replaced by a fixed address at that
            // domain. The text box is rewritten as well, so the form shows the saved value even
            // when a later validation step stops the save.
            if (emailTo != null && emailTo.EndsWith("@submit.spam.acma.gov.au"))
            {
                emailTo = "mailwasher@submit.spam.acma.gov.au";
                TxtBxEmailTo.Text = emailTo;
            }

            // A new instance is built on each call. Fields not set here keep whatever the
            // constructor gives them, apart from Enabled, which is carried over from the loaded
            // service during an edit.
            ReportingService service = new ReportingService(TxtBxServiceName.Text);
            service.AccountDomainOnly = ChkBxAccountDomain.IsChecked.Value;
            service.EmailTo = emailTo;
            service.EmailContent = TxtBxEmailContent.Text;
            service.SendAccount = CmbBxSendAccount.SelectedItem as EmailAccount;
            // When the fill is a SolidColorBrush, ToString yields an #AARRGGBB string such as
            // #FFFF0000, which LoadService turns back into a brush with BrushConverter.
            service.SymbolColour = RectIconColourSelected.Fill.ToString();
            // Black only when the black button is checked; any other state, including neither
            // checked, saves White.
            service.TextColour = ((RdoBtnTextColourBlack.IsChecked.Value) ? Filter.FilterTextColour.Black : Filter.FilterTextColour.White);
            service.SymbolText = CmbBxIconText.SelectedItem as string;

            if (loadedService != null)
            {
                service.Enabled = loadedService.Enabled;
            }

            return service;
        }

        /// <summary>
        /// Read by BtnSave_Click: null means the save adds a new service, otherwise it updates this
        /// instance.
        /// </summary>
        public ReportingService LoadedService
        {
            get { return loadedService; }
        }

        /// <summary>
        /// Pass null to reset for a new service; otherwise the fields are filled from the service.
        /// loadedService is assigned last, after ClearAll's own reset in the null case. The send
        /// account chosen here may be replaced when FillAccountsComboBox runs on becoming visible,
        /// and that method then reselects from loadedService.
        /// </summary>
        public void LoadService(ReportingService service)
        {
            if (service != null)
            {
                TxtBxServiceName.Text = service.Name;
                TxtBxEmailTo.Text = service.EmailTo;
                TxtBxEmailContent.Text = service.EmailContent;
                CmbBxSendAccount.SelectedItem = service.SendAccount;
                ChkBxAccountDomain.IsChecked = service.AccountDomainOnly;
                CmbBxIconText.SelectedItem = service.SymbolText;
                if (!String.IsNullOrEmpty(service.SymbolColour))
                {
                    BrushConverter bc = new BrushConverter();
                    // Round-trips the string written by GetUpdatedService. SelectIconColour's cast
                    // assumes the string converts to a solid colour; the matching swatch is then
                    // checked, which raises its Checked event.
                    RectIconColourSelected.Fill = (Brush)bc.ConvertFromString(service.SymbolColour);
                    SelectIconColour(((SolidColorBrush)RectIconColourSelected.Fill).Color);
                }
                else
                {
                    // With no stored colour the preview takes the default swatch's brush; the
                    // swatch radio buttons are not changed here.
                    RectIconColourSelected.Fill = RectDefaultColour.Fill;
                }
                // Any value other than White checks the black button.
                if (service.TextColour == Filter.FilterTextColour.White)
                {
                    RdoBtnTextColourWhite.IsChecked = true;
                }
                else
                {
                    RdoBtnTextColourBlack.IsChecked = true;
                }
            }
            else
            {
                ClearAll();
            }

            loadedService = service;
        }


        /// <summary>
        /// Checks the first swatch whose solid colour equals the given ARGB colour and stops. If
        /// none matches, no swatch is changed. Every swatch's Content must be a Rectangle filled
        /// with a SolidColorBrush for these casts to work.
        /// </summary>
        private void SelectIconColour(Color color)
        {
            foreach (StackPanel child in StkPnlColourPicker.Children)
            {
                foreach (RadioButton radBtn in child.Children)
                {
                    Rectangle rect = radBtn.Content as Rectangle;
                    Color rectColour = ((SolidColorBrush)rect.Fill).Color;
                    if (rectColour.Equals(color))
                    {
                        radBtn.IsChecked = true;
                        return;
                    }
                }
            }
        }

        #region Help info
        /// <summary>
        /// Default restores the text kept in the help block's Tag, Reset reloads that Tag from the
        /// language file, and Update shows new text. With setAsDefault the updated text also
        /// becomes the Tag, so it is what Default later restores; a null text changes nothing.
        /// </summary>
        private void UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            switch (modType)
            {
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default:
                    {
                        DefaultHelpInfo(null, null);
                        break;
                    }
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset:
                    {
                        ResetHelpInfoDefault(null, null);
                        break;
                    }
                case EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update:
                    {
                        if (text != null)
                        {
                            TxtBlkHelpInfo.Text = text.Trim();
                            if (setAsDefault)
                            {
                                TxtBlkHelpInfo.Tag = TxtBlkHelpInfo.Text;
                            }
                        }
                        break;
                    }
                default: return;
            }
        }

        /// <summary>
        /// The Tag holds the fallback help text; a null Tag clears the shown text.
        /// </summary>
        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        private void ResetHelpInfoDefault(object sender, RoutedEventArgs e)
        {
            // Loads the general help message from the language file and makes it both the fallback
            // and the shown text.
            TxtBlkHelpInfo.Tag = App.FindLanguageString(LanguageXMLSection, "HelpInfoGroupBox", "DefaultMessage");
            TxtBlkHelpInfo.Text = TxtBlkHelpInfo.Tag == null ? null : TxtBlkHelpInfo.Tag.ToString();
        }

        // help mouseenter events
        private void TxtBxServiceName_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering shows the field's help without making it the fallback. The matching
            // GotFocus handlers pass true, so a focused field's help stays after Default is
            // applied.
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/Name", "Help"), false);
        }
        private void TxtBxServiceName_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/Name", "Help"), true);
        }

        private void TxtBxEmailTo_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/EmailTo", "Help"), false);
        }
        private void TxtBxEmailTo_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/EmailTo", "Help"), true);
        }

        private void TxtBxEmailContent_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/EmailContent", "Help"), false);
        }
        private void TxtBxEmailContent_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/EmailContent", "Help"), true);
        }

        /// <summary>
        /// The send-account, icon and preview fields have hover help only, so none of them changes
        /// the fallback text.
        /// </summary>
        private void CmbBxSendAccount_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "General/SendAccount", "Help"), false);
        }

        private void TglBtnIconColourPicker_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Icon/Colour", "Help"), false);
        }

        private void TglBtnTxtColourPicker_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Icon/TextColour", "Help"), false);
        }

        private void CmbBxIconText_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Icon/TextSymbol", "Help"), false);
        }

        private void ChkBxIconBxPreview_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateHelpInfo(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Icon/Preview", "Help"), false);
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Needs both the main window and the settings object; otherwise loading does nothing
            // here.
            if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.UpdateShortcutsButtonState();

                //set font to Inter Semi Bold if supported
                Uri fontSourcePath = new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf");
                // The semi-bold font replaces the two headings' font only when the main window
                // uses the bundled UI font named by that source string; any other window font
                // leaves them unchanged.
                FontFamily fontInterSemiBold = new FontFamily(fontSourcePath, "./#Inter Semi Bold");
                //Check Source of current font
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlcIcon.FontFamily = fontInterSemiBold;
                    TxtBlcHelpInfo.FontFamily = fontInterSemiBold;
                }
            }
        }


        /// <summary>
        /// ShowDialog blocks until the warning is closed; the caller returns right after, keeping
        /// the form open for correction.
        /// </summary>
        private void DisplayDuplicateServiceNamePrompt()
        {
            string xmllanguagepath = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/DuplicateName";
            MessagePrompt duplicateServiceNamePrompt = new MessagePrompt(
                    App.MWPMainWindow,
                    App.FindLanguageString(xmllanguagepath, "Message"),
                    null,
                    App.FindLanguageString(xmllanguagepath, "@OKText"),
                    null, null, MessagePrompt.MessagePromptIcon.Warning);

            duplicateServiceNamePrompt.ShowDialog();
        }

        /// <summary>
        /// Same as the name prompt, but with the DuplicateEmail language texts.
        /// </summary>
        private void DisplayDuplicateServiceEmailPrompt()
        {
            string xmllanguagepath = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/DuplicateEmail";
            MessagePrompt duplicateServiceEmailPrompt = new MessagePrompt(
                    App.MWPMainWindow,
                    App.FindLanguageString(xmllanguagepath, "Message"),
                    null,
                    App.FindLanguageString(xmllanguagepath, "@OKText"),
                    null, null, MessagePrompt.MessagePromptIcon.Warning);

            duplicateServiceEmailPrompt.ShowDialog();
        }

        #region Button events

        /// <summary>
        /// Checks run in a fixed order and the first failure stops the save: empty name, the
        /// SpamReporting email check, email format, a duplicate name, then a duplicate email. Only
        /// a save that passes all of them reaches the lines that hide the panel.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                ReportingService serviceDetails = GetUpdatedService();
                if (String.IsNullOrEmpty(serviceDetails.Name))
                {
                    string xmllanguagepath = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/EmptyName";
                    MessagePrompt emptyServiceNamePrompt = new MessagePrompt(
                            App.MWPMainWindow,
                            App.FindLanguageString(xmllanguagepath, "Message"),
                            null,
                            App.FindLanguageString(xmllanguagepath, "@OKText"),
                            null, null, MessagePrompt.MessagePromptIcon.Warning);

                    emptyServiceNamePrompt.ShowDialog();
                    return;
                }
                else if (SpamReporting.CheckSpamCopEmail(serviceDetails.EmailTo))
                {
                    if (!EmailAccount.ValidateEmail(serviceDetails.EmailTo))
                    {
                        string xmllanguagepath = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/InvalidEmail";
                        MessagePrompt invalidServiceEmailPrompt = new MessagePrompt(
                                App.MWPMainWindow,
                                App.FindLanguageString(xmllanguagepath, "Message"),
                                null,
                                App.FindLanguageString(xmllanguagepath, "@OKText"),
                                null, null, MessagePrompt.MessagePromptIcon.Warning);

                        invalidServiceEmailPrompt.ShowDialog();
                        return;
                    }
                    else
                    {
                        ReportingService oldService = LoadedService;

                        // Both lookups return -1 when no stored service matches, which the > -1
                        // tests below rely on.
                        int nameIndex = SpamReporting.GetServiceIndex(serviceDetails.Name);
                        int emailIndex = SpamReporting.GetServiceIndexByEmail(serviceDetails.EmailTo);
                        // Adding: any stored service with the same name or recipient blocks the
                        // save. Example: a new service named like an existing one gets the
                        // duplicate-name prompt even if its email is also taken, because name is
                        // checked first.
                        if (oldService == null) //add
                        {
                            if (nameIndex > -1)
                            {
                                DisplayDuplicateServiceNamePrompt();
                                return;
                            }
                            else if (emailIndex > -1)
                            {
                                DisplayDuplicateServiceEmailPrompt();
                                return;
                            }
                            else
                            {
                                SpamTools.SpamReportingSettings.AddService(serviceDetails);
                            }
                        }
                        else //edit
                        {
                            // Editing: a match counts as a duplicate only when it is some other
                            // stored service. Keeping the edited service's own name finds the
                            // oldService instance itself, which ReferenceEquals accepts, so this
                            // relies on loadedService being the same object SpamReporting holds.
                            if (nameIndex > -1 && !ReferenceEquals(SpamReporting.GetService(nameIndex), oldService))
                            {
                                DisplayDuplicateServiceNamePrompt();
                                return;
                            }
                            else if (emailIndex > -1 && !ReferenceEquals(SpamReporting.GetService(emailIndex), oldService))
                            {
                                DisplayDuplicateServiceEmailPrompt();
                                return;
                            }
                            else
                            {
                                SpamTools.SpamReportingSettings.UpdateService(oldService, serviceDetails);
                            }
                        }
                    }
                }
                else
                {
                    // CheckSpamCopEmail has already shown its warning.
                    return;
                }
                // Hides the reporting panel after the save branches above finish. The warning and
                // duplicate branches return first, which keeps the panel open for correction.
                App.MWPSettings.MWPSpamTools.SpamReportingVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }


        /// <summary>
        /// Hides the panel without saving; loadedService and the fields stay as they are until the
        /// next LoadService or ClearAll.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.SpamReportingVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }
        #endregion


        /// <summary>
        /// Scales the whole layout uniformly by the main window's display slider value, for example
        /// 1.25 for 125 percent. Unlike RenderTransform, LayoutTransform makes the surrounding
        /// layout make room for the scaled size. Any exception, such as from a missing main window,
        /// is swallowed and the previous transform stays.
        /// </summary>
        public void UpdateScale()
        {
            try
            {
                System.Windows.Media.ScaleTransform scaleTransform = new System.Windows.Media.ScaleTransform();
                double value = App.MWPMainWindow.MWPQuickDisplay.DisplayScaleSlider.Value;
                scaleTransform.ScaleX = value;
                scaleTransform.ScaleY = value;

                TransformGroup transformGroup = new TransformGroup();
                transformGroup.Children.Add(scaleTransform);

                LayoutRoot.LayoutTransform = transformGroup;
            }
            catch { }
        }
    }
}
