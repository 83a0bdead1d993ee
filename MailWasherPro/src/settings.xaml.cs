/*
 * Code-behind for a settings window with its own title bar, resize thumbs and a collapsible left
 * panel of six category lists; picking an item forwards its section and setting numbers to
 * App.MWPSettings.SelectCurrentSetting. On load it copies fonts, brushes, expand state, selection
 * and font sizes from the matching lists on App.MWPMainWindow, so that window must be set for most
 * of the setup to happen. It also handles the save and cancel buttons of overlay editors for
 * filters, filter import and export, reporting services and border colours; each overlay sits
 * above RectDisableSettingsSection1 and closing one hides both. Frame resizing and focus styling
 * go through Win32 messages on the window handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;


using System.Windows.Threading;


namespace MailWasherPro {
  public partial class Settings : System.Windows.Window
  {
    const string LanguageXMLSection = "Language/SettingsSep";

    /// <summary>
    /// Message number handed to SendMessage by ResizeWindow; with it the window asks Windows to run
    /// a system command on itself, and the command is chosen by the wParam built there.
    /// </summary>
    private const int WM_SYSCOMMAND = 0x112;

    /// <summary>
    /// Edge or corner being dragged. ResizeWindow adds the numeric value to 61440, so each member
    /// must keep its number: Left gives 61441, Top gives 61443 and BottomRight gives 61448.
    /// Renumbering a member changes the command sent for that thumb.
    /// </summary>
    private enum ResizeDirection
    {
      Left = 1,
      Right = 2,
      Top = 3,
      TopLeft = 4,
      TopRight = 5,
      Bottom = 6,
      BottomLeft = 7,
      BottomRight = 8
    }

    /// <summary>
    /// Within this window the bare name LstItmLeftPanel means this subclass, so `new
    /// LstItmLeftPanel()` and `sender is LstItmLeftPanel` use it. Code that spells out
    /// MWPMainWindow.LstItmLeftPanel matches items of either type. The General list is built from
    /// the base type, while the other five lists use this subclass.
    /// </summary>
    private class LstItmLeftPanel : MWPMainWindow.LstItmLeftPanel
    {
      public LstItmLeftPanel()
      {
      }
    }
        
    /// <summary>
    /// Win32 SendMessage from user32; the call is synchronous and returns only after the window
    /// procedure has processed the message. ResizeWindow is the only caller shown here.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    List<EmailAccount> accounts;
    /// <summary>
    /// Static, so the value is shared by every Settings instance. 290 is the starting width;
    /// currentSettingsLeftPanelWidth begins equal to it and is overwritten by
    /// grdCategories_SizeChanged each time the category grid changes size.
    /// </summary>
    static public double defaultSettingsLeftPanelWidth = 290;
    static public double currentSettingsLeftPanelWidth = defaultSettingsLeftPanelWidth;

    /// <summary>
    /// Only the getter and setter of IsSettingsLeftPanelVisible touch this field.
    /// BtnLPOpenClose_Click sets it through that property before it expands or collapses the panel.
    /// </summary>
    private bool SettingsLeftPanelVisible = true; // only used at the beginning to correctly set the left panel->use IsSettingsLeftPanelVisible from then on
    public bool IsSettingsLeftPanelVisible
    {
      get { return SettingsLeftPanelVisible; }
      set { SettingsLeftPanelVisible = value; }
    }

    /// <summary>
    /// Instance wrapper over the static field, so writing it through one window changes the value
    /// seen by all of them. ExpandLeftPanel does not read this property; it takes the width from
    /// App.MWPMainWindow.CurrentSettingsLeftPanelWidth.
    /// </summary>
    public double CurrentSettingsLeftPanelWidth
    {
      get { return currentSettingsLeftPanelWidth; }
      set { currentSettingsLeftPanelWidth = value; }
    }

    /// <summary>
    /// Loads the semi-bold face from a font file in the application's packed resources; the text
    /// after the # names the family inside that file.
    /// </summary>
    FontFamily InterSemiBoldFontFamily = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

    #region properties

    /// <summary>
    /// Has to be assigned from outside before ImportFilters is called, since that method
    /// dereferences it. Window_SizeChanged skips rescaling while it is still null.
    /// </summary>
    private SettingsNavigation settingsNav;

    public SettingsNavigation SettingsNav
    {
      get { return settingsNav; }
      set { settingsNav = value; }
    }

    /// <summary>
    /// One dirty flag per settings page, all starting false; IsUnsaved is the only reader shown and
    /// ORs all twenty-six together.
    /// </summary>
    bool MWPApplicationSettingsUnsaved = false;
    bool MWPCheckMailSettingsUnsaved = false;
    bool MWPWashMailSettingsUnsaved = false;
    bool MWPPerformaceSettingsUnsaved = false;
    bool MWPNotificationSettingsUnsaved = false;
    bool MWPUpdateUnsaved = false;
    bool MWPEmailAccountSettingsUnsaved = false;
    bool MWPGeneralDisplaySettingsUnsaved = false;
    bool MWPInboxDisplaySettingsUnsaved = false;
    bool MWPRecycleBinDisplaySettingsUnsaved = false;
    bool MWPEventLogDisplaySettingsUnsaved = false;
    bool MWPPopupSettingsUnsaved = false;
    bool SMTPRestoreSettingsUnsaved = false;
    bool GRBUnsaved = false;
    bool MWPSpamRatingsUnsaved = false;
    bool MWPFriendsSettingsUnsaved = false;
    bool MWPBlacklistSettingsUnsaved = false;
    bool MWPFirstAlertUnsaved = false;
    bool MWPOriginOfSpamUnsaved = false;
    bool MWPFiltersUnsaved = false;
    bool MWPLearningSettingsUnsaved = false;
    bool MWPSpamReportingUnsaved = false;
    bool MWPProfanityFilterUnsaved = false;
    bool MWPMobileSettingsUnsaved = false;
    bool MWPDesktopSettingsUnsaved = false;
    bool MWPAccountSettingsUnsaved = false;

    /// <summary>
    /// Returns true as soon as any single page flag is true, and false while every flag still has
    /// its starting value. A new page flag has no effect here until it is added to this expression.
    /// </summary>
    public bool IsUnsaved
    {
      get
      {
        return MWPApplicationSettingsUnsaved || MWPCheckMailSettingsUnsaved || MWPWashMailSettingsUnsaved || MWPPerformaceSettingsUnsaved
          || MWPNotificationSettingsUnsaved || MWPUpdateUnsaved || MWPEmailAccountSettingsUnsaved || MWPGeneralDisplaySettingsUnsaved
          || MWPInboxDisplaySettingsUnsaved || MWPRecycleBinDisplaySettingsUnsaved || MWPEventLogDisplaySettingsUnsaved || MWPPopupSettingsUnsaved
          || SMTPRestoreSettingsUnsaved || GRBUnsaved || MWPSpamRatingsUnsaved || MWPFriendsSettingsUnsaved || MWPBlacklistSettingsUnsaved
          || MWPFirstAlertUnsaved || MWPOriginOfSpamUnsaved || MWPFiltersUnsaved || MWPLearningSettingsUnsaved || MWPSpamReportingUnsaved
          || MWPProfanityFilterUnsaved || MWPMobileSettingsUnsaved || MWPDesktopSettingsUnsaved || MWPAccountSettingsUnsaved;
      }
    }

    #endregion

    /// <summary>
    /// InitializeComponent must run before BindToLanguageFile, because the language binding writes
    /// to LblHeader, which exists only once the XAML tree has been built.
    /// </summary>
    public Settings()
    {
      accounts = new List<EmailAccount>();

      InitializeComponent();

      BindToLanguageFile();
    }


    #region LanguageBindings


    /// <summary>
    /// Only the header is localised at construction. The category titles and list items are filled
    /// later by FillSettingsListbox from Window_Loaded, once the main window's resources can be
    /// reached.
    /// </summary>
    private void BindToLanguageFile()
    {
      // replace file defined texts in UI
      LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Text");
    }

    #endregion

 
    
    #region ControlEvents
    
    /// <summary>
    /// Closes only this window; the flags behind IsUnsaved are not checked here.
    /// </summary>
    private void Btn_Close_Window_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// DragMove needs a pressed mouse button, so the state check skips release events that reach
    /// this handler and starts a move only while the button is down.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e)
    {
      if(e.ButtonState == MouseButtonState.Pressed)
      {
        this.DragMove();
      }
    }

    #endregion

    #region Title Bar

    /// <summary>
    /// Gets the native handle from WindowInteropHelper and sends the resize command. Example:
    /// ResizeDirection.TopRight (5) sends wParam 61445 and lParam zero. The handle is valid only
    /// after the window's source has been initialised, which is true by the time a thumb can be
    /// clicked.
    /// </summary>
    void ResizeWindow(ResizeDirection direction)
    {
      SendMessage(new WindowInteropHelper(this).Handle, WM_SYSCOMMAND, (IntPtr)(61440 + (int)direction), IntPtr.Zero);
    }
    /// <summary>
    /// Each thumb starts the resize on the tunnelling preview mouse-down, before the thumb's own
    /// drag handling sees the press. The eight handlers differ only in the direction they pass.
    /// </summary>
    private void ThumbResizeW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.Left);
    }

    private void ThumbResizeN_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.Top);
    }

    private void ThumbResizeE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.Right);
    }

    private void ThumbResizeS_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.Bottom);
    }

    private void ThumbResizeNW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.TopLeft);
    }

    private void ThumbResizeNE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.TopRight);
    }

    private void ThumbResizeSW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.BottomLeft);
    }

    private void ThumbResizeSE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ResizeWindow(ResizeDirection.BottomRight);
    }

    #endregion


    #region TabContent

    /// <summary>
    /// Rescaling is delegated to the main window and runs only when both settingsNav and
    /// App.MWPMainWindow are set. Size changes during construction, before settingsNav is assigned,
    /// are ignored.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (settingsNav != null && App.MWPMainWindow != null)
      {
        App.MWPMainWindow.UpdateSettingsScale();
      }
    }

    /// <summary>
    /// All appearance copying, list filling and syncing depends on App.MWPMainWindow; without it
    /// only the display-scale sizing below runs and the lists stay empty.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      if (App.MWPMainWindow != null)
      {
        if(App.MWPMainWindow.FontFamily != null)
        {
          // The font family is copied only when the main window has one, so a null font never
          // replaces the one set in XAML.
          this.FontFamily = App.MWPMainWindow.FontFamily;  
        }
            
        // Backgrounds come from this window's resources and the main window's resources
        // respectively. SetWindowBorderColour must follow, because it reads the main window's
        // CustomBackground to paint the resize thumbs.
        GrdRoot.Background = this.FindResource("MainTabControlBackground") as Brush;
        brdCaption.Background = App.MWPMainWindow.Resources["MainWindowBackground"] as Brush;
        SetWindowBorderColour();

        // Lists are filled before syncing because SyncSettingsListBoxesVisibility compares item
        // counts with the main window's lists and copies selected indexes into these lists.
        FillSettingsListbox();
        SyncSettingsListBoxesVisibility();
      }

      // Sizes are divided only when the display scale is above 1. Example: at scale 1.5 the window
      // becomes 400 by 200; at 1 or below the XAML size is kept.
      if (App.WinDisplayScale > 1)
      {
        this.Width = 600 / App.WinDisplayScale;
        this.Height = 300 / App.WinDisplayScale;
      }
    }

    /// <summary>
    /// Next and Back swap which of the two buttons is visible and then pass the step to the export
    /// control, so only the opposite direction can be offered next.
    /// </summary>
    private void BtnExportFiltersNext_Click(object sender, RoutedEventArgs e)
    {
      this.BtnExportFiltersNext.Visibility = Visibility.Collapsed;
      this.BtnExportFiltersBack.Visibility = Visibility.Visible;
      this.MWPExportFilters.Next();
    }

    private void BtnExportFiltersBack_Click(object sender, RoutedEventArgs e)
    {
      this.BtnExportFiltersNext.Visibility = Visibility.Visible;
      this.BtnExportFiltersBack.Visibility = Visibility.Collapsed;
      this.MWPExportFilters.Back();
    }

    /// <summary>
    /// Cancelling hides the overlay and its dimming rectangle without calling the export or import
    /// control.
    /// </summary>
    private void BtnCancelExportFilters_Click(object sender, RoutedEventArgs e)
    {
      this.ScrlVwrExportFilters.Visibility = Visibility.Collapsed;
      this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
    }

    private void BtnCancelImportFilters_Click(object sender, RoutedEventArgs e)
    {
      this.ScrlVwrImportFilters.Visibility = Visibility.Collapsed;
      this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Empty or null text is ignored. Otherwise the XML is handed to the spam tools page reached
    /// through settingsNav, which must already be assigned.
    /// </summary>
    public void ImportFilters(string xml)
    {
      if (!string.IsNullOrEmpty(xml))
      {
        this.settingsNav.MWPSpamTools.ImportFilters(xml);
      }
    }

    /// <summary>
    /// The overlay is hidden first, so it closes whether or not anything gets imported.
    /// </summary>
    private void BtnImportFilters_Click(object sender, RoutedEventArgs e)
    {
      this.ScrlVwrImportFilters.Visibility = Visibility.Collapsed;
      this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;

      string filter = "";
      // A typed path takes priority over the clipboard box. When a path is given but no file
      // exists there, filter stays empty and the clipboard text is not used, because it is reached
      // only through the else branch.
      if (!string.IsNullOrEmpty(this.MWPImportFilters.TxtBxPath.Text)) // import from file
      {
        if (System.IO.File.Exists(this.MWPImportFilters.TxtBxPath.Text))
        {
          filter = System.IO.File.ReadAllText(this.MWPImportFilters.TxtBxPath.Text);
        }
      }
      else if (!string.IsNullOrEmpty(this.MWPImportFilters.TxtBxClipboard.Text)) // import from clipboard
      {
        filter = this.MWPImportFilters.TxtBxClipboard.Text;
      }

      // An empty file, a missing file or empty boxes all end here with nothing imported and no
      // message shown.
      if (!string.IsNullOrEmpty(filter))
      {
        this.ImportFilters(filter);
      }
    }

    private void BtnCancelFilter_Click(object sender, RoutedEventArgs e)
    {
      this.ScrlVwrFilterSettings.Visibility = Visibility.Collapsed;
      this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
    }

    private void BtnCancelReportService_Click(object sender, RoutedEventArgs e)
    {
      this.ScrlVwrReportServiceSettings.Visibility = Visibility.Collapsed;
      this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Validates the edited filter in a fixed order: missing name, then no rules, then an empty
    /// Language rule. Only the first failure is shown, and in every failure case the editor overlay
    /// stays open so the user can correct it.
    /// </summary>
    private void BtnSaveFilter_Click(object sender, RoutedEventArgs e)
    {
      Filter filter = this.MWPFilterSettings.GetUpdatedFilter();
      bool hasEmptyLanguage = false;
      // The loop stops at the first Language rule with an empty expression; rules of other types
      // may have empty expressions without blocking the save.
      foreach (FilterRule rule in filter.Rules)
      {
        if (rule.RuleType == FilterRule.RuleTypes.Language && string.IsNullOrEmpty(rule.Expression))
        {
          hasEmptyLanguage = true;
          break;
        }
      }

      // check that values are some correct
      if (string.IsNullOrEmpty(filter.Name)) // the name is empty -> cannot save this filter
      {
        string promptSection = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyFilterName";
        MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
        prompt.ShowDialog();
      }
      else if (filter.Count < 1) // there are no rules -> cannot save this filter
      {
        string promptSection = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/NoRulesError";
        MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
        prompt.ShowDialog();
      }
      else if (hasEmptyLanguage) // there are empty Language rule -> cannot save this filter
      {
        string promptSection = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyLanguage";
        MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
        prompt.ShowDialog();
      }
      else
      {
        // LoadedFilter null means a new filter is being created; otherwise it is the existing
        // filter being edited.
        Filter loadedFilter = this.MWPFilterSettings.LoadedFilter;
        int filterIndex = Filters.GetFilterIndex(filter.Name);  // 1. will return > -1 if a filter of the same name exists -> cannot save/update
                                                                // 3. will return > -1 if when editing a filter a filter of the same name exists -> cannot save/update
        if (loadedFilter == null)
        {
          // For a new filter any existing filter with the same name blocks the save, and the
          // return leaves the overlay open.
          if (filterIndex > -1)
          {
            DisplayDuplicateFilterPrompt();
            return;
          }
          SpamTools.FilterSettings.AddFilter(filter);
        }
        else
        {
          // When editing, a name match is a duplicate only when the match is a different filter
          // from the one loaded. Example: editing filter A and keeping the name A finds A itself
          // and updates it; renaming A to an existing B shows the duplicate prompt.
          if (filterIndex > -1 && Filters.GetFilter(filterIndex) != loadedFilter)
          {
            DisplayDuplicateFilterPrompt();
            return;
          }
          SpamTools.FilterSettings.UpdateFilter(this.MWPFilterSettings.LoadedFilter, filter);
        }

        // The overlay closes only after a successful add or update.
        this.ScrlVwrFilterSettings.Visibility = Visibility.Collapsed;
        this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Checks the edited service for an empty name first. The duplicate and e-mail checks and the
    /// save all run only when SpamReporting.CheckSpamCopEmail returns true for EmailTo; otherwise
    /// the method ends with no prompt and the overlay stays open.
    /// </summary>
    private void BtnSaveReportService_Click(object sender, RoutedEventArgs e)
    {
      Models.ReportingService updatedService = this.MWPReportServiceSettings.GetUpdatedService();

      // check that values are some correct
      if (string.IsNullOrEmpty(updatedService.Name))  // the name is empty -> cannot save this service
      {
        string promptSection = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/EmptyName";
        MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
        prompt.ShowDialog();
      }
      else if (SpamReporting.CheckSpamCopEmail(updatedService.EmailTo))
      {
        // The address must also pass EmailAccount.ValidateEmail; a failure shows a warning and
        // returns before any lookup or save.
        if (!EmailAccount.ValidateEmail(updatedService.EmailTo))
        {
          string promptSection = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/InvalidEmail";
          MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
          prompt.ShowDialog();
          return;
        }

        // Both lookups run up front: one by name and one by recipient address. A null loaded
        // service means a new service is being added.
        Models.ReportingService loadedService = this.MWPReportServiceSettings.LoadedService;
        int reportingServiceIndex = SpamReporting.GetServiceIndex(updatedService.Name);  // 1. will return > -1 if a rule of the same name exists -> cannot save/update
        int reportingServiceIndexEmailTo = SpamReporting.GetServiceIndexByEmail(updatedService.EmailTo);  // 2. will return > -1 if a rule of the same email address exists -> cannot save/update
                                                                                                          // 3. will return > -1 if when editing a rule a rule of the same name exists -> cannot save/update 
                                                                                                          // 4. will return > -1 if when editing a rule a rule of the same email address exists -> cannot save/update 
        if (loadedService == null)
        {
          // For a new service a name clash is reported before an address clash, so a service that
          // clashes on both shows only the name prompt.
          if (reportingServiceIndex > -1)
          {
            DisplayDuplicateServiceNamePrompt();
            return;
          }
          else if (reportingServiceIndexEmailTo > -1)
          {
            DisplayDuplicateServiceEmailPrompt();
            return;
          }
          SpamTools.SpamReportingSettings.AddService(updatedService);
        }
        else
        {
          // When editing, a match counts as a duplicate only when it is a different service from
          // the loaded one, so saving the edited service with its own name and address updates it
          // in place.
          if (reportingServiceIndex > -1 && SpamReporting.GetService(reportingServiceIndex) != loadedService)
          {
            DisplayDuplicateServiceNamePrompt();
            return;
          }
          else if (reportingServiceIndexEmailTo > -1 && SpamReporting.GetService(reportingServiceIndexEmailTo) != loadedService)
          {
            DisplayDuplicateServiceEmailPrompt();
            return;
          }
          SpamTools.SpamReportingSettings.UpdateService(loadedService, updatedService);
        }

        // The overlay closes only after a successful add or update.
        this.ScrlVwrReportServiceSettings.Visibility = Visibility.Collapsed;
        this.RectDisableSettingsSection1.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// The three duplicate prompts share one pattern: a language section supplies the message and
    /// the OK text, and the prompt is shown modally with this window as owner.
    /// </summary>
    private void DisplayDuplicateFilterPrompt()
    {
      string promptSection = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/DuplicateFilterName";
      MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
      prompt.ShowDialog();
    }

    private void DisplayDuplicateServiceNamePrompt()
    {
      string promptSection = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/DuplicateName";
      MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
      prompt.ShowDialog();
    }

    private void DisplayDuplicateServiceEmailPrompt()
    {
      string promptSection = "Language/SettingsTab/SpamTools/SpamReporting/Feedback/MessagePrompts/DuplicateEmail";
      MessagePrompt prompt = new MessagePrompt(this, App.FindLanguageString(promptSection, "Message"), null, App.FindLanguageString(promptSection, "@OKText"), null, null, MessagePrompt.MessagePromptIcon.Warning);
      prompt.ShowDialog();
    }

    // Settings Sections /////////////////////////////////////////////////////

    #region General Section
    private void SettingsGeneralExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      // The Tag holds the state as a string: "0" means the list is shown, so a click hides it,
      // sets "1" and shows the expand icon; "1" does the reverse. Any other tag value, or a null
      // tag, leaves the list unchanged.
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsGeneralExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");
            lstbxSettingsGeneral.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsGeneralExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");
            lstbxSettingsGeneral.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    /// <summary>
    /// Clicking the header acts like clicking the expander. The button is passed as sender so the
    /// type check in the click handler passes; the event args are not used there.
    /// </summary>
    private void HeaderGeneral_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsGeneralExpanderButton_Click(SettingsGeneralExpanderButton, null);
    }

    /// <summary>
    /// Keeps a single selection across the six category lists and tells App.MWPSettings which page
    /// to show.
    /// </summary>
    private void lstbxSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (sender is ListBox)
      {
        ListBox lbx = sender as ListBox;
        // Clearing the other lists below sets their SelectedIndex to -1, which raises this handler
        // again for each of them; this early return stops those calls from doing anything.
        if (lbx.SelectedIndex == -1) return;

        MWPMainWindow.LstItmLeftPanel lstItem = lbx.SelectedItem as MWPMainWindow.LstItmLeftPanel;
        // Items with a negative Section or Setting are not forwarded. The other lists are still
        // cleared and the icons refreshed.
        if (lstItem != null && lstItem.Section >= 0 && lstItem.Setting >= 0 && App.MWPSettings != null)
        {
          App.MWPSettings.SelectCurrentSetting(lstItem.Section, lstItem.Setting);
        }

        // Every list except the one that raised the event loses its selection, so choosing
        // Display/Inbox deselects, for example, Spam Tools/Filters.
        if (lbx.Name != lstbxSettingsGeneral.Name)
        {
          lstbxSettingsGeneral.SelectedIndex = -1;
        }
        if (lbx.Name != lstbxSettingsAccounts.Name)
        {
          lstbxSettingsAccounts.SelectedIndex = -1;
        }
        if (lbx.Name != lstbxSettingsSpamTools.Name)
        {
          lstbxSettingsSpamTools.SelectedIndex = -1;
        }
        if (lbx.Name != lstbxSettingsDisplay.Name)
        {
          lstbxSettingsDisplay.SelectedIndex = -1;
        }
        if (lbx.Name != lstbxSettingsRecycleBin.Name)
        {
          lstbxSettingsRecycleBin.SelectedIndex = -1;
        }
        if (lbx.Name != lstbxSettingsSync.Name)
        {
          lstbxSettingsSync.SelectedIndex = -1;
        }
        // Refreshed last, after all selections are settled, so exactly the selected item ends up
        // with a full-opacity icon.
        UpdateSettingsListBoxIcons();
      }
    }

    /// <summary>
    /// The list swallows the wheel event and raises a fresh MouseWheel event with the same delta on
    /// scrvwrSettings, so scrolling over a list scrolls the whole panel instead of the list.
    /// </summary>
    private void lstbxSettingsGeneral_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    /// <summary>
    /// Sets the six category titles and builds the items of each list. Section numbers name the
    /// list (0 General, 1 Accounts, 2 Spam Tools, 3 Display, 4 Recycle Bin, 5 Sync) and Setting
    /// numbers name the page within it. These pairs are what SelectCurrentSetting receives, so
    /// reordering or renumbering items changes which page opens.
    /// </summary>
    void FillSettingsListbox()
    {
      string LanguageSettingsTab = "Language/SettingsTab";
      string textLabelContent = "";
      // fill section titles with text from language file
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "GeneralSettings", "@IconText");
      // A title is replaced only when the language lookup returns text, so a missing entry keeps
      // the title from the XAML. Found text is shown in upper case.
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsGeneral.Text = textLabelContent.ToUpper();
      }
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "EmailAccountSettings", "@IconText");
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsAccounts.Text = textLabelContent.ToUpper();
      }
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "SpamTools", "@IconText");
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsSpamTools.Text = textLabelContent.ToUpper();
      }
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "DisplaySettings", "@IconText");
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsDisplay.Text = textLabelContent.ToUpper();
      }
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "RecycleBinSettings", "@IconText");
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsRecycleBin.Text = textLabelContent.ToUpper();
      }
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "SyncSettings", "@IconText");
      if (!string.IsNullOrEmpty(textLabelContent))
      {
        txtblcSettingsSync.Text = textLabelContent.ToUpper();
      }

      // Clearing first means refilling the list replaces its items instead of adding a second set.
      ItemCollection items = lstbxSettingsGeneral.Items;
      items.Clear();

      LanguageSettingsTab = "Language/SettingsTab/GeneralSettings";
      // fill list items
      MWPMainWindow.LstItmLeftPanel lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      // Application settings
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "ApplicationSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralApplication") as Brush;
      // Every item starts dimmed at 0.3; the selection handlers and UpdateSettingsListBoxIcons
      // raise the selected one to 1.
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);
      // Check mail settings
      lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "CheckMailSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralCheckingMail") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 1;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);
      // Notification settings
      lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "NotificationSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralNotifications") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 2;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);
      // Wash mail settings
      lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "WashMailSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralWashingMail") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 3;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);
      // Performance settings
      lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "PerformanceSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralPerformance") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 4;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);
      // Update settings
      lstItmLeftPanel = new MWPMainWindow.LstItmLeftPanel();
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "UpdateSettings", "@Label");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsGeneralUpdates") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 0;
      lstItmLeftPanel.Setting = 5;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      items.Add(lstItmLeftPanel);

      // Accounts fill
      ItemCollection itemsAc = lstbxSettingsAccounts.Items;

      LanguageSettingsTab = "Language/SettingsTab";
      // fill list items
      lstItmLeftPanel = new LstItmLeftPanel();
      // Email account settings
      lstItmLeftPanel.Text = App.FindLanguageString(LanguageSettingsTab, "EmailAccountSettings", "@IconText");
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFriendsList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 1;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsAc.Add(lstItmLeftPanel);

      // The Spam Tools list takes Setting numbers 0 to 8 under section 2.
      LanguageSettingsTab = "Language/SettingsTab/SpamTools";

      ItemCollection itemsST = lstbxSettingsSpamTools.Items;
      itemsST.Clear();

      // Friends list
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "FriendsAndBlacklist", "@FriendsText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFriendsList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // Blacklist
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "FriendsAndBlacklist", "@BlacklistText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFriendsList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 1;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // Filters
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "Filters", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFilters") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 2;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // Origin of Spam
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "RBL", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsOriginOfSpam") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 3;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // First Alert
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "FirstAlert", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFirstAlert") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 4;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      // The item built here is marked collapsed and is not added to the list, and the variable is
      // reassigned on the next line, so the Learning item keeps Setting 5 while no item with
      // Setting 4 appears in this list.
      lstItmLeftPanel.Visibility = Visibility.Collapsed;
      // Learning
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "Learning", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsLearning") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 5;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
       // Spam Ratings
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "SpamRatings", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsRatings") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 6;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // Spam Reporting
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "SpamReporting", "@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsSpamReporting") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 7;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);
      // Profanity List
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "Profanitylist", "@ProfanityText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsProfanityList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 2;
      lstItmLeftPanel.Setting = 8;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsST.Add(lstItmLeftPanel);

      // The Display list uses section 3 with Setting numbers 0 to 4, and each label comes from the
      // @ListText attribute of its own entry.
      LanguageSettingsTab = "Language/SettingsTab/DisplaySettings";

      ItemCollection itemsD = lstbxSettingsDisplay.Items;
      itemsD.Clear();
      // General
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "GeneralDisplay", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_General") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 3;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsD.Add(lstItmLeftPanel);
      // Inbox
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "InboxDisplay", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_Inbox") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 3;
      lstItmLeftPanel.Setting = 1;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsD.Add(lstItmLeftPanel);
      // Recyle Bin
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "RecycleBinDisplay", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_RecycleBin") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 3;
      lstItmLeftPanel.Setting = 2;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsD.Add(lstItmLeftPanel);
      // Event Log
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "EventLogDisplay", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_Language") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 3;
      lstItmLeftPanel.Setting = 3;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsD.Add(lstItmLeftPanel);
      // Popup Display
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "PopupDisplay", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_Alerts") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 3;
      lstItmLeftPanel.Setting = 4;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsD.Add(lstItmLeftPanel);

      // The Recycle Bin list takes both labels from the CategoriesGroupBox entry, using different
      // sub-paths for General and Restoring.
      LanguageSettingsTab = "Language/SettingsTab/RecycleBinSettings";

      ItemCollection itemsRB = lstbxSettingsRecycleBin.Items;
      itemsRB.Clear();
        
      // General
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "CategoriesGroupBox", "General/@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_RecycleBin") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 4;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsRB.Add(lstItmLeftPanel);
      // Restoring
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "CategoriesGroupBox", "Restoring/@Text");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("DisplaySettings_RecycleBin") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 4;
      lstItmLeftPanel.Setting = 1;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsRB.Add(lstItmLeftPanel);

      // The Sync list uses section 5, with Account as Setting 0 and Mobile as Setting 1.
      LanguageSettingsTab = "Language/SettingsTab/SyncSettings";

      ItemCollection itemsS = lstbxSettingsSync.Items;
      itemsS.Clear();
      // Account
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "Account", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFriendsList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 5;
      lstItmLeftPanel.Setting = 0;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsS.Add(lstItmLeftPanel);
      // Mobile
      textLabelContent = App.FindLanguageString(LanguageSettingsTab, "Mobile", "@ListText");
      lstItmLeftPanel = new LstItmLeftPanel();
      lstItmLeftPanel.Text = textLabelContent;
      lstItmLeftPanel.SettingIcon = this.FindResource("SettingsSpamToolsFriendsList") as Brush;
      lstItmLeftPanel.SettingIconOpacity = 0.3;
      lstItmLeftPanel.Section = 5;
      lstItmLeftPanel.Setting = 1;
      lstItmLeftPanel.ItemType = MWPMainWindow.LstItmLeftPanel.ItemTypes.Setting;
      itemsS.Add(lstItmLeftPanel);
    }

    /// <summary>
    /// These paired Selected and Unselected handlers set the icon of the item that raised the event
    /// to full or 0.3 opacity. They act only on the nested subclass, so items of the base type are
    /// updated by UpdateSettingsListBoxIcons instead.
    /// </summary>
    private void SettingsGeneralApplication_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralApplication_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsGeneralCheckingMail_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralCheckingMail_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsGeneralNotifications_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralNotifications_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
      
    private void SettingsGeneralPerformance_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralPerformance_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
      
    private void SettingsGeneralUpdates_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralUpdates_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
      
    private void SettingsGeneralWashingMail_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsGeneralWashingMail_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
    #endregion
    
    #region Accounts Section
    /// <summary>
    /// Same two-state Tag toggle as the General expander ("0" shown, "1" hidden), applied to the
    /// accounts list and its expander icon.
    /// </summary>
    private void SettingsAccountsExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsAccountsExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");
            lstbxSettingsAccounts.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsAccountsExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");
            lstbxSettingsAccounts.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    /// <summary>
    /// Forwards the wheel to scrvwrSettings like the General list does, so the outer panel scrolls.
    /// </summary>
    private void lstbxSettingsAccounts_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    private void HeaderAccounts_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsAccountsExpanderButton_Click(SettingsAccountsExpanderButton, null);
    }
    #endregion

    #region SpamTools Section
    /// <summary>
    /// Same Tag toggle for the Spam Tools list.
    /// </summary>
    private void SettingsSpamToolsExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsSpamToolsExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");
            lstbxSettingsSpamTools.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsSpamToolsExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");
            lstbxSettingsSpamTools.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    private void HeaderSpamTools_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsSpamToolsExpanderButton_Click(SettingsSpamToolsExpanderButton, null);
    }
    #endregion

    #region Display Section

    /// <summary>
    /// Same Tag toggle for the Display list.
    /// </summary>
    private void SettingsDisplayExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsDisplayExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");

            lstbxSettingsDisplay.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsDisplayExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");

            lstbxSettingsDisplay.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    private void HeaderDisplay_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsDisplayExpanderButton_Click(SettingsDisplayExpanderButton, null);
    }
    #endregion

    #region RecycleBin
    /// <summary>
    /// Same Tag toggle for the Recycle Bin list.
    /// </summary>
    private void SettingsRecycleBinExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsRecycleBinExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");

            lstbxSettingsRecycleBin.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsRecycleBinExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");

            lstbxSettingsRecycleBin.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    private void HeaderRecycleBin_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsRecycleBinExpanderButton_Click(SettingsRecycleBinExpanderButton, null);
    }
    #endregion

    #region Sync
    /// <summary>
    /// Same Tag toggle for the Sync list.
    /// </summary>
    private void SettingsSyncExpanderButton_Click(object sender, RoutedEventArgs e)
    {
      if (sender is Button)
      {
        Button btn = sender as Button;
        if (btn != null && btn.Tag != null)
        {
          string currentState = btn.Tag.ToString();
          if (currentState == "0")
          {
            RectSettingsSyncExpander.Fill = (Brush)FindResource("ListExpanderIconShow1");

            lstbxSettingsSync.Visibility = Visibility.Collapsed;
            btn.Tag = "1";
          }
          else if (currentState == "1")
          {
            RectSettingsSyncExpander.Fill = (Brush)FindResource("ListExpanderIconHide1");

            lstbxSettingsSync.Visibility = Visibility.Visible;
            btn.Tag = "0";
          }
        }
      }
    }

    private void HeaderSync_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      SettingsSyncExpanderButton_Click(SettingsSyncExpanderButton, null);
    }
    #endregion

    /// <summary>
    /// These four handlers forward wheel events from the remaining lists to scrvwrSettings in the
    /// same way.
    /// </summary>
    private void lstbxSettingsDisplay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    private void lstbxSettingsRecycleBin_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    private void lstbxSettingsSpamTools_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    private void lstbxSettingsSync_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      e.Handled = true;
      var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent };
      scrvwrSettings.RaiseEvent(eventArg);
    }

    #region icons
      
    /// <summary>
    /// Icon dimming for the spam tools items; each pair sets opacity 1 on selection and 0.3 on
    /// deselection.
    /// </summary>
    private void SettingsSpamToolsFriendsList_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsFriendsList_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsLearning_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsLearning_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsOriginOfSpam_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsOriginOfSpam_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
    
    private void SettingsSpamToolsProfanityList_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsProfanityList_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsRatings_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsRatings_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsSpamReporting_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsSpamReporting_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsFilters_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsFilters_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }

    private void SettingsSpamToolsFirstAlert_Selected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 1;
      }
    }

    private void SettingsSpamToolsFirstAlert_Unselected(object sender, RoutedEventArgs e)
    {
      if (sender is LstItmLeftPanel)
      {
        (sender as LstItmLeftPanel).SettingIconOpacity = 0.3;
      }
    }
    #endregion

    // settings list end

    private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
    {
      // The Tag on rectLPOpenClose records the panel state: "1" expanded, "0" collapsed. A null or
      // empty tag skips the toggle, but the main window is still asked to rescale.
      if (this.rectLPOpenClose.Tag != null)
      {
        string tag = this.rectLPOpenClose.Tag.ToString();
        if (!string.IsNullOrEmpty(tag))
        {
          // The tag string was read once above, so after the first branch writes "1" to the Tag,
          // the second check still sees "0" and does not undo it; exactly one branch runs per
          // click.
          if (tag == "0")
          {
            this.rectLPOpenClose.Tag = "1";
            IsSettingsLeftPanelVisible = true;
            ExpandLeftPanel();
          }

          if (tag == "1")
          {
            this.rectLPOpenClose.Tag = "0";
            IsSettingsLeftPanelVisible = false;
            CollapseLeftPanel();
          }
        }
      }
      // Rescaling runs after either change because the settings area gains or loses the panel's
      // width.
      if (App.MWPMainWindow != null)
      {
        App.MWPMainWindow.UpdateSettingsScale();
      }
    }

    /// <summary>
    /// Requires App.MWPMainWindow, whose CurrentSettingsLeftPanelWidth sets the restored width; the
    /// column limits of 175 and 350 apply to it. Example: a stored 400 shows as 350, and 100 shows
    /// as 175.
    /// </summary>
    public void ExpandLeftPanel()
    {
      this.rectLPOpenClose.Tag = "1";
      this.grddefLP.MinWidth = 175;
      this.grddefLP.MaxWidth = 350;
      this.BtnLPOpenClose.HorizontalAlignment = HorizontalAlignment.Right;
      this.BtnLPOpenClose.Margin = new Thickness(0, 10, 25, 10);
      this.rectLPOpenClose.Fill = this.FindResource("CloseLP") as Brush;

      this.grddefLP.Width = new GridLength(App.MWPMainWindow.CurrentSettingsLeftPanelWidth);
      this.stkpnlSettings.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Narrows the column to a fixed 45 by setting width, minimum and maximum alike, so it cannot
    /// be dragged wider, and hides the category stack. Only the open/close button stays, centred.
    /// </summary>
    public void CollapseLeftPanel()
    {
      this.rectLPOpenClose.Tag = "0";
      this.grddefLP.Width = new GridLength(45);
      this.grddefLP.MinWidth = 45;
      this.grddefLP.MaxWidth = 45;
      this.BtnLPOpenClose.HorizontalAlignment = HorizontalAlignment.Center;
      this.BtnLPOpenClose.Margin = new Thickness(0, 10, 0, 10);
      this.rectLPOpenClose.Fill = this.FindResource("OpenLP") as Brush;

      this.stkpnlSettings.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// For each main-window list that is visible, clicks this window's matching expander once,
    /// which flips its Tag state, and then copies the selection and title font size. Lists that are
    /// hidden on the main window are left alone.
    /// </summary>
    public void SyncSettingsListBoxesVisibility()
    {
      if (App.MWPMainWindow != null)
      {
        // to sync these settings list boxes with the ones of the main window - BEGIN
        if (App.MWPMainWindow.lstbxSettingsGeneral.Visibility == Visibility.Visible)
        {
          SettingsGeneralExpanderButton_Click(SettingsGeneralExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsGeneral.Items.Count == lstbxSettingsGeneral.Items.Count)
          {
            // The General list copies only when both lists have the same number of items, so the
            // copied index points at the same entry.
            lstbxSettingsGeneral.SelectedIndex = App.MWPMainWindow.lstbxSettingsGeneral.SelectedIndex;
            txtblcSettingsGeneral.FontSize = App.MWPMainWindow.txtblcSettingsGeneral.FontSize;
            for (int i = 0; i < lstbxSettingsGeneral.Items.Count; i++)
            {
              (lstbxSettingsGeneral.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsGeneral.FontSize;
            }
          }
        }
        if (App.MWPMainWindow.lstbxSettingsAccounts.Visibility == Visibility.Visible)
        {
          SettingsAccountsExpanderButton_Click(SettingsAccountsExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsAccounts.Items.Count <= lstbxSettingsAccounts.Items.Count)
          {
            // The other lists require the main window's count to be no larger than this one's; the
            // loop walks the main window's count, so with that check every index used here exists.
            // Example: 1 main item against 1 local item copies index and font size to item 0.
            lstbxSettingsAccounts.SelectedIndex = App.MWPMainWindow.lstbxSettingsAccounts.SelectedIndex;
            txtblcSettingsAccounts.FontSize = App.MWPMainWindow.txtblcSettingsAccounts.FontSize;
            for (int i = 0; i < App.MWPMainWindow.lstbxSettingsAccounts.Items.Count; i++)
            {
              (lstbxSettingsAccounts.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsAccounts.FontSize;
            }
          }
        }
        if (App.MWPMainWindow.lstbxSettingsSpamTools.Visibility == Visibility.Visible)
        {
          SettingsSpamToolsExpanderButton_Click(SettingsSpamToolsExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsSpamTools.Items.Count <= lstbxSettingsSpamTools.Items.Count)
          {
            lstbxSettingsSpamTools.SelectedIndex = App.MWPMainWindow.lstbxSettingsSpamTools.SelectedIndex;
            txtblcSettingsSpamTools.FontSize = App.MWPMainWindow.txtblcSettingsSpamTools.FontSize;
            for (int i = 0; i < App.MWPMainWindow.lstbxSettingsSpamTools.Items.Count; i++)
            {
              (lstbxSettingsSpamTools.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsSpamTools.FontSize;
            }
          }
        }
        if (App.MWPMainWindow.lstbxSettingsDisplay.Visibility == Visibility.Visible)
        {
          SettingsDisplayExpanderButton_Click(SettingsDisplayExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsDisplay.Items.Count <= lstbxSettingsDisplay.Items.Count)
          {
            lstbxSettingsDisplay.SelectedIndex = App.MWPMainWindow.lstbxSettingsDisplay.SelectedIndex;
            txtblcSettingsDisplay.FontSize = App.MWPMainWindow.txtblcSettingsDisplay.FontSize;
            for (int i = 0; i < App.MWPMainWindow.lstbxSettingsDisplay.Items.Count; i++)
            {
              (lstbxSettingsDisplay.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsDisplay.FontSize;
            }
          }
        }
        if (App.MWPMainWindow.lstbxSettingsRecycleBin.Visibility == Visibility.Visible)
        {
          SettingsRecycleBinExpanderButton_Click(SettingsRecycleBinExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsRecycleBin.Items.Count <= lstbxSettingsRecycleBin.Items.Count)
          {
            lstbxSettingsRecycleBin.SelectedIndex = App.MWPMainWindow.lstbxSettingsRecycleBin.SelectedIndex;
            txtblcSettingsRecycleBin.FontSize = App.MWPMainWindow.txtblcSettingsRecycleBin.FontSize;
            for (int i = 0; i < App.MWPMainWindow.lstbxSettingsRecycleBin.Items.Count; i++)
            {
              (lstbxSettingsRecycleBin.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsRecycleBin.FontSize;
            }
          }
        }
        if (App.MWPMainWindow.lstbxSettingsSync.Visibility == Visibility.Visible)
        {
          SettingsSyncExpanderButton_Click(SettingsSyncExpanderButton, null);
          // sync more
          if (App.MWPMainWindow.lstbxSettingsSync.Items.Count <= lstbxSettingsSync.Items.Count)
          {
            lstbxSettingsSync.SelectedIndex = App.MWPMainWindow.lstbxSettingsSync.SelectedIndex;
            txtblcSettingsSync.FontSize = App.MWPMainWindow.txtblcSettingsSync.FontSize;
            for (int i = 0; i < App.MWPMainWindow.lstbxSettingsSync.Items.Count; i++)
            {
              (lstbxSettingsSync.Items[i] as MWPMainWindow.LstItmLeftPanel).FontSize = txtblcSettingsSync.FontSize;
            }
          }
        }
        // to sync these settings list boxes with the ones of the main window - END
      }
    }
    /// <summary>
    /// Stores the grid's new width in the static field, so the last width of the category grid is
    /// shared by every Settings instance.
    /// </summary>
    private void grdCategories_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      currentSettingsLeftPanelWidth = e.NewSize.Width;
    }

    #region control color picker

    /// <summary>
    /// Hides the picker, then copies each of the ten picker radio buttons' checked state and colour
    /// onto the matching buttons of MWPBorderColorPicker.Settings. For a checked slot it saves the
    /// colour and recolours the main window.
    /// </summary>
    private void BtnSaveBorderColour_Click(object sender, RoutedEventArgs e)
    {
      ScrlVwrColorPicker.Visibility = Visibility.Collapsed;
      RectDisableSettingsSection1.Visibility = Visibility.Collapsed;

      if (MWPBorderColorPicker.Settings != null)
      {
        // Default colour of each slot, in the "#AARRGGBB" form that Color.ToString returns, so the
        // comparisons below are plain string matches.
        string charcoalPreset = "#FF010F34";
        string rubyPreset = "#FFDE4235";
        string amberglowPreset = "#FFF08638";
        string canaryYellowPreset = "#FFF0D03E";
        string leafGreenPreset = "#FF6EC16D";
        string spanishViridianPreset = "#FF1F9F80";
        string lightBluePreset = "#FF3CB2F4";
        string cornflowerPreset = "#FF5D72DE";
        string wisteriaPreset = "#FF9F64B4";
        string flamingoPinkPreset = "#FFDF71CE";

        string colourValue = "";

        MWPBorderColorPicker.Settings.RdoBorderColour1.IsChecked = MWPBorderColorPicker.rb1.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour1.Background = MWPBorderColorPicker.rb1.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour1.IsChecked.Value)
        {
          // The background must be a SolidColorBrush for this cast to succeed. The colour is
          // stored as the slot's user colour only when it differs from that slot's default, so
          // keeping the default leaves UserColour1 untouched.
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour1.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != charcoalPreset)
            {
              GeneralDisplaySettings.UserColour1 = colourValue;
            }
            // CustomBorderColour is written for every checked slot that yields a colour. If more
            // than one slot were checked, the highest-numbered one would be the value left at the
            // end.
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb1.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour2.IsChecked = MWPBorderColorPicker.rb2.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour2.Background = MWPBorderColorPicker.rb2.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour2.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour2.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != rubyPreset)
            {
              GeneralDisplaySettings.UserColour2 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb2.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour3.IsChecked = MWPBorderColorPicker.rb3.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour3.Background = MWPBorderColorPicker.rb3.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour3.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour3.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != amberglowPreset)
            {
              GeneralDisplaySettings.UserColour3 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb3.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour4.IsChecked = MWPBorderColorPicker.rb4.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour4.Background = MWPBorderColorPicker.rb4.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour4.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour4.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != canaryYellowPreset)
            {
              GeneralDisplaySettings.UserColour4 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb4.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour5.IsChecked = MWPBorderColorPicker.rb5.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour5.Background = MWPBorderColorPicker.rb5.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour5.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour5.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != leafGreenPreset)
            {
              GeneralDisplaySettings.UserColour5 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb5.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour6.IsChecked = MWPBorderColorPicker.rb6.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour6.Background = MWPBorderColorPicker.rb6.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour6.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour6.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != spanishViridianPreset)
            {
              GeneralDisplaySettings.UserColour6 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb6.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour7.IsChecked = MWPBorderColorPicker.rb7.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour7.Background = MWPBorderColorPicker.rb7.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour7.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour7.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != lightBluePreset)
            {
              GeneralDisplaySettings.UserColour7 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb7.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour8.IsChecked = MWPBorderColorPicker.rb8.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour8.Background = MWPBorderColorPicker.rb8.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour8.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour8.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != cornflowerPreset)
            {
              GeneralDisplaySettings.UserColour8 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb8.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour9.IsChecked = MWPBorderColorPicker.rb9.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour9.Background = MWPBorderColorPicker.rb9.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour9.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour9.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != wisteriaPreset)
            {
              GeneralDisplaySettings.UserColour9 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb9.Background);
          }
        }
        MWPBorderColorPicker.Settings.RdoBorderColour10.IsChecked = MWPBorderColorPicker.rb10.IsChecked;
        MWPBorderColorPicker.Settings.RdoBorderColour10.Background = MWPBorderColorPicker.rb10.Background;
        if (MWPBorderColorPicker.Settings.RdoBorderColour10.IsChecked.Value)
        {
          colourValue = ((SolidColorBrush)MWPBorderColorPicker.Settings.RdoBorderColour10.Background).Color.ToString();
          if (!string.IsNullOrEmpty(colourValue))
          {
            if (colourValue != flamingoPinkPreset)
            {
              GeneralDisplaySettings.UserColour10 = colourValue;
            }
            GeneralDisplaySettings.CustomBorderColour = colourValue;
          }
          if (App.MWPMainWindow != null)
          {
            App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.rb10.Background);
          }
        }
      }
    }

    /// <summary>
    /// Undoes the preview: the radio button being edited gets CurrentBrush back as its border, and
    /// if that button is checked the main window's colour is reset to CurrentBrush too. Nothing
    /// happens to the brushes when no radio button is recorded.
    /// </summary>
    private void BtnCancelBorderColour_Click(object sender, RoutedEventArgs e)
    {
      ScrlVwrColorPicker.Visibility = Visibility.Collapsed;
      RectDisableSettingsSection1.Visibility = Visibility.Collapsed;

      if (MWPBorderColorPicker.radioButton != null)
      {
        MWPBorderColorPicker.radioButton.BorderBrush = MWPBorderColorPicker.CurrentBrush;
        if (MWPBorderColorPicker.radioButton.IsChecked.Value && App.MWPMainWindow != null)
        {
          App.MWPMainWindow.SetWindowColour(MWPBorderColorPicker.CurrentBrush);
        }
      }
    }
    #endregion

    #endregion

    #region Windows related - very important!

    /// <summary>
    /// Native handle captured in Window_SourceInitialized and used to attach WindowProc.
    /// </summary>
    IntPtr windowHandle;

    /// <summary>
    /// The handle exists only once the window's source is initialised, so the hook is attached
    /// here; from then on every native message also passes through WindowProc.
    /// </summary>
    private void Window_SourceInitialized(object sender, EventArgs e)
    {
      windowHandle = new WindowInteropHelper(this).Handle;
      HwndSource.FromHwnd(windowHandle).AddHook(new HwndSourceHook(WindowProc));
    }

    /// <summary>
    /// Paints all eight resize thumbs, which form the visible frame, with the main window's
    /// CustomBackground, so App.MWPMainWindow must be set. Called with false, the brush must be a
    /// SolidColorBrush: its alpha becomes 128 and the thumbs drop to 0.75 opacity. Example: alpha
    /// 255 becomes 128.
    /// </summary>
    void SetWindowBorderColour(bool activated = true)
    {
      Brush bkgroundBrush = App.MWPMainWindow.CustomBackground;
      double opacity = 1;

      // GrdRoot and WindowGripper are reset to full opacity on every call, whatever the activation
      // state.
      GrdRoot.Opacity = 1;
      WindowGripper.Opacity = 1;
      if (!activated)
      {
        opacity = 0.75;
        Color col = ((SolidColorBrush)bkgroundBrush).Color;
        col.A = 128;
        bkgroundBrush = new SolidColorBrush(col);
      }

      // sets the background color of all the resize thumbs -> in a nutshell: sets the window boarder colour
      ThumbResizeN.Background = bkgroundBrush;
      ThumbResizeW.Background = bkgroundBrush;
      ThumbResizeE.Background = bkgroundBrush;
      ThumbResizeS.Background = bkgroundBrush;
      ThumbResizeNW.Background = bkgroundBrush;
      ThumbResizeNE.Background = bkgroundBrush;
      ThumbResizeSW.Background = bkgroundBrush;
      ThumbResizeSE.Background = bkgroundBrush;

      // The inactive look combines the half-alpha brush with 0.75 opacity; activation restores
      // both.
      ThumbResizeN.Opacity = opacity;
      ThumbResizeW.Opacity = opacity;
      ThumbResizeE.Opacity = opacity;
      ThumbResizeS.Opacity = opacity;
      ThumbResizeNW.Opacity = opacity;
      ThumbResizeNE.Opacity = opacity;
      ThumbResizeSW.Opacity = opacity;
      ThumbResizeSE.Opacity = opacity;
    }

    /// <summary>
    /// Watches only WM_ACTIVATE and always returns zero. Any other message passes through
    /// untouched.
    /// </summary>
    IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      if (msg == 0x0006) // WM_ACTIVATE
      {
        // A non-zero wParam means the window is being activated; zero means it is losing
        // activation.
        if ((int)wParam != 0)
        {
          Window_Activated();
        }
        else
        {
          Window_Deactivated();
        }
        // The message is left unhandled so WPF's own processing of WM_ACTIVATE still runs.
        // The focus styling is driven by these two calls.
        handled = false;
      }
      return IntPtr.Zero;
    }

    /// <summary>
    /// Restores the full frame colour, and brings the close button back to full opacity after a
    /// deactivation.
    /// </summary>
    private void Window_Activated()
    {
      SetWindowBorderColour();
      Btn_Close_Window.Opacity = 1;
    }

    /// <summary>
    /// Dims the close button to 0.7, then calls SetWindowBorderColour with false to draw the
    /// half-transparent frame.
    /// </summary>
    private void Window_Deactivated()
    {
      double opacity = 0.7;
      WindowGripper.Opacity = opacity;
      Btn_Close_Window.Opacity = opacity;
      SetWindowBorderColour(false);
    }
    #endregion

    #region UpdateUI
    /// <summary>
    /// Each item's content grid is sized to the list width minus 55 for the icon column. Example: a
    /// 290-wide list gives 235. Widths of 55 or less leave items unchanged, so the result is never
    /// zero or negative, and nothing is done while the section is hidden or empty.
    /// </summary>
    private void lstbxSettingsGeneral_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsGeneral.Visibility == Visibility.Visible && lstbxSettingsGeneral.Items.Count > 0) // only if visible and if it has items
      {
        // The foreach casts every item to ListBoxItem, so the list must contain only
        // ListBoxItem-derived items, which FillSettingsListbox guarantees.
        foreach (ListBoxItem item in lstbxSettingsGeneral.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsGeneral.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsGeneral.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }

    /// <summary>
    /// Same width rule for the accounts list.
    /// </summary>
    private void lstbxSettingsAccounts_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsAccounts.Visibility == Visibility.Visible && lstbxSettingsAccounts.Items.Count > 0) // only if visible and if it has items
      {
        foreach (ListBoxItem item in lstbxSettingsAccounts.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsAccounts.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsAccounts.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }      

    /// <summary>
    /// Same width rule for the spam tools list.
    /// </summary>
    private void lstbxSettingsSpamTools_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsSpamTools.Visibility == Visibility.Visible && lstbxSettingsSpamTools.Items.Count > 0) // only if visible and if it has items
      {
        foreach (ListBoxItem item in lstbxSettingsSpamTools.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsSpamTools.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsSpamTools.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }

    /// <summary>
    /// Same width rule for the display list.
    /// </summary>
    private void lstbxSettingsDisplay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsDisplay.Visibility == Visibility.Visible && lstbxSettingsDisplay.Items.Count > 0) // only if visible and if it has items
      {
        foreach (ListBoxItem item in lstbxSettingsDisplay.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsDisplay.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsDisplay.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }

    /// <summary>
    /// Same width rule for the recycle bin list.
    /// </summary>
    private void lstbxSettingsRecycleBin_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsRecycleBin.Visibility == Visibility.Visible && lstbxSettingsRecycleBin.Items.Count > 0) // only if visible and if it has items
      {
        foreach (ListBoxItem item in lstbxSettingsRecycleBin.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsRecycleBin.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsRecycleBin.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }

    /// <summary>
    /// Same width rule for the sync list.
    /// </summary>
    private void lstbxSettingsSync_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (stkpnlSettingsSync.Visibility == Visibility.Visible && lstbxSettingsSync.Items.Count > 0) // only if visible and if it has items
      {
        foreach (ListBoxItem item in lstbxSettingsSync.Items as ItemCollection)
        {
          MWPMainWindow.LstItmLeftPanel lstbxItem = item as MWPMainWindow.LstItmLeftPanel;
          if (lstbxItem != null && lstbxSettingsSync.ActualWidth > 55)
          {
            lstbxItem.contentGrid.Width = lstbxSettingsSync.ActualWidth - 55; // 55 is just the space for the icons ->(35px stackpanel, 10px spacing*2)
          }
        }
      }
    }

    /// <summary>
    /// Walks all six lists and sets full opacity for each selected item and 0.3 for every other
    /// one. It casts to the base item type, so it covers the General items that the per-item
    /// Selected handlers skip.
    /// </summary>
    private void UpdateSettingsListBoxIcons()
    {
      foreach (ListBoxItem item in lstbxSettingsGeneral.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }

      foreach (ListBoxItem item in lstbxSettingsAccounts.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }

      foreach (ListBoxItem item in lstbxSettingsSpamTools.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }

      foreach (ListBoxItem item in lstbxSettingsDisplay.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }

      foreach (ListBoxItem item in lstbxSettingsRecycleBin.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }

      foreach (ListBoxItem item in lstbxSettingsSync.Items)
      {
        var settingsItem = item as MWPMainWindow.LstItmLeftPanel;
        if (settingsItem != null)
        {
          if (settingsItem.IsSelected)
          {
            settingsItem.SettingIconOpacity = 1;
          }
          else
          {
            settingsItem.SettingIconOpacity = 0.3;
          }
        }
      }
    }

    /// <summary>
    /// Escape cancels the filter editor by calling its cancel handler with null arguments; other
    /// keys, and Escape while that editor is hidden, do nothing. It reaches the editor through
    /// App.MWPSettings, which must be set while this window receives keys.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (App.MWPSettings.MWPSpamTools.MWPFilterSettings.IsVisible == true) // if this filter edit window shows up, if WPP was restarted or the Settings window closed it wont be visible
      {
        if (e.Key == Key.Escape)
        {
          if (App.MWPSettings.MWPSpamTools.MWPFilterSettings.IsVisible == true) // if this filter edit window shows up
          {
            App.MWPSettings.MWPSpamTools.MWPFilterSettings.BtnCancel_Click(null, null);
          }
        }
      }
    }
    #endregion
  }
}
