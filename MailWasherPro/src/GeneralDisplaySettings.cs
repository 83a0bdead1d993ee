/*
 * Lets the user choose window colours, tray icon, font smoothing, row padding, zoom, row opacity,
 * grid layout and good and spam row colours, then applies the choices to the main window. Most
 * choices are kept in static fields, so they survive the control being rebuilt. The constructor
 * and UserControl_Loaded copy that state, and the main window's quick display state, into the
 * controls. Click, check and slider handlers update the fields and call SettingsModified, which
 * raises SettingsChanged. UpdateSettings then pushes everything to the main window and records
 * part of it in the shared display-settings XML document. Mouse-enter handlers send localized help
 * text through UpdateHelpInfo, and UpdateSearchSuggestions collects visible text for searching.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// This ucGeneralDisplaySettings class represents
    /// the GeneralDisplaySettings control. This user
    /// control is used to change settings on all of the
    /// program's display settings.
    /// </summary>
    public partial class GeneralDisplaySettings : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Static like the other setting fields, so every instance of this control shares one value,
    /// and the value outlives any single instance. UpdateSettings sets this to true and then passes
    /// its negation to SetAeroBorder.
    /// </summary>
    private static bool enableCustomBorder = true;
    /// <summary>
    /// Index of the chosen tray icon, selected in CmbBxTrayIcon when the control loads.
    /// UpdateSettings reads the combo box's current SelectedIndex rather than this field.
    /// </summary>
    private static int trayIconNum = 0;
    /// <summary>
    /// Written by ChkBxActionButtons_Click and read back into the check box on load. UpdateSettings
    /// passes it to the main window and stores it under ShowActionButtons in the XML.
    /// </summary>
    public static bool showActionButtons = true;
    /// <summary>
    /// Set from the email header check box. UpdateSettings passes it to the main window and writes
    /// it to the XML as "True" or "False".
    /// </summary>
    public static bool showEmailHeader = true;
    /// <summary>
    /// Set by ChkBxColumnHeaders_Click and copied to the quick display's check box by
    /// UpdateSettings. It is not written to the XML here.
    /// </summary>
    public static bool showColumnHeader = true;
    /// <summary>
    /// Set by ChkBxGroupingBar_Click and copied to the quick display's group bar check box by
    /// UpdateSettings.
    /// </summary>
    public static bool showGroupingBar = false;
    /// <summary>
    /// Only saved to the XML document by UpdateSettings; nothing in this control reads it back into
    /// a check box.
    /// </summary>
    private static bool syncPreviewPopup = false;
    /// <summary>
    /// Padding values for the three row-padding choices. gridRowPadding records which choice is
    /// selected, not one of these numbers.
    /// </summary>
    public static int LargeRowPadding = 30;
    public static int NormalRowPadding = 22;
    public static int CondensedRowPadding = 20;
    /// <summary>
    /// Selected row padding: 0 is Large, 1 is Normal (the starting value) and 2 is Condensed. The
    /// Checked handlers set it, and UserControl_Loaded maps it back onto the radio buttons.
    /// </summary>
    private static int gridRowPadding = 1;
    /// <summary>
    /// Built-in window colours in #AARRGGBB form with upper-case hex digits. CustomColourDefined
    /// compares an upper-cased string against them, so they must stay upper case to match.
    /// </summary>
    private static string customColour1 = "#FF010F34"; // Charcoal
    private static string customColour2 = "#FFDE4235"; // Ruby
    private static string customColour3 = "#FFF08638"; // Amberglow
    private static string customColour4 = "#FFF0D03E"; // Canary Yellow
    private static string customColour5 = "#FF6EC16D"; // Leaf Green
    private static string customColour6 = "#FF1F9F80"; // Spanish Viridian
    private static string customColour7 = "#FF3CB2F4"; // Light Blue
    private static string customColour8 = "#FF5D72DE"; // Cornflower
    private static string customColour9 = "#FF9F64B4"; // Wisteria
    private static string customColour10 = "#FFDF71CE"; // Flamingo Pink
    /// <summary>
    /// User-defined colours; an empty string means the slot is unset. A non-empty value repaints
    /// the matching RdoBorderColour button when the control is constructed, and SetWindowColour
    /// falls back to matching against these slots.
    /// </summary>
    private static string userColour1 = "";
    private static string userColour2 = "";
    private static string userColour3 = "";
    private static string userColour4 = "";
    private static string userColour5 = "";
    private static string userColour6 = "";
    private static string userColour7 = "";
    private static string userColour8 = "";
    private static string userColour9 = "";
    private static string userColour10 = "";
    /// <summary>
    /// Set to true by SettingsModified only when a SettingsChanged handler is attached. Nothing in
    /// this control sets it back to false; that is left to users of the Changed property.
    /// </summary>
    private bool changed;
    /// <summary>
    /// Cleared for the length of UserControl_Loaded, so that programmatic changes to controls there
    /// do not raise SettingsChanged.
    /// </summary>
    private bool enableSettingsChangedEvent = true;
    /// <summary>
    /// Base path for App.FindLanguageString lookups of this control's own strings. Shared
    /// quick-display strings use their own paths.
    /// </summary>
    private const string LanguageXMLSection = "Language/SettingsTab/DisplaySettings/GeneralDisplay";
    /// <summary>
    /// Brush string of the chosen window colour, such as "#FF010F34". If nothing has set it, the
    /// constructor fills it from the first colour button.
    /// </summary>
    private static string customBorderColour;
    /// <summary>
    /// One context menu per colour button, each built in the constructor with a single Edit item.
    /// </summary>
    private System.Windows.Controls.ContextMenu borderContextMenu1;
    private System.Windows.Controls.ContextMenu borderContextMenu2;
    private System.Windows.Controls.ContextMenu borderContextMenu3;
    private System.Windows.Controls.ContextMenu borderContextMenu4;
    private System.Windows.Controls.ContextMenu borderContextMenu5;
    private System.Windows.Controls.ContextMenu borderContextMenu6;
    private System.Windows.Controls.ContextMenu borderContextMenu7;
    private System.Windows.Controls.ContextMenu borderContextMenu8;
    private System.Windows.Controls.ContextMenu borderContextMenu9;
    private System.Windows.Controls.ContextMenu borderContextMenu10;
    /// <summary>
    /// Created when the field is initialised, so the constructor only has to style them, wire them
    /// up and add them to their menus.
    /// </summary>
    private MenuItem ctxMnuItmEdit1 = new MenuItem();
    private MenuItem ctxMnuItmEdit2 = new MenuItem();
    private MenuItem ctxMnuItmEdit3 = new MenuItem();
    private MenuItem ctxMnuItmEdit4 = new MenuItem();
    private MenuItem ctxMnuItmEdit5 = new MenuItem();
    private MenuItem ctxMnuItmEdit6 = new MenuItem();
    private MenuItem ctxMnuItmEdit7 = new MenuItem();
    private MenuItem ctxMnuItmEdit8 = new MenuItem();
    private MenuItem ctxMnuItmEdit9 = new MenuItem();
    private MenuItem ctxMnuItmEdit10 = new MenuItem();

    /// <summary>
    /// The only argument is the sender, so a subscriber gets this control but not the colour button
    /// that was used.
    /// </summary>
    public delegate void EditColourEventDelegate(object sender);

    /// <summary>
    /// Raised whenever one of the settings on this control is modified.
    /// </summary>
    public event System.EventHandler SettingsChanged;

    /// <summary>
    /// Raised when the user asks to edit one of the custom window colours.
    /// </summary>
    public event EditColourEventDelegate EditColourRequest;

    /// <summary>
    /// Builds the control, paints the user colour buttons and attaches an Edit context menu to each
    /// colour button. It reads the static fields, so values set before construction show up here.
    /// </summary>
    public GeneralDisplaySettings()
   {
        // Must run first: the RdoBorderColour buttons and the resources that FindResource looks up
        // only exist after the XAML has loaded.
        InitializeComponent();

        if (System.Environment.OSVersion.Version.Major < 6) // Less than 6 is XP
        {
            enableCustomBorder = true;
        }

        ////////////////////////////////////////////////////////
        // Setup some of the controls with data on creation
        try
        {
            // One try block covers all ten conversions. If one stored string cannot be parsed, the
            // exception skips every later button, and those keep their XAML backgrounds.
            if (string.IsNullOrEmpty(userColour1) == false)
            {
                // For example, "#FF3CB2F4" becomes an opaque Color wrapped in a new
                // SolidColorBrush, which is painted as this button's background.
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour1));
                RdoBorderColour1.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour2) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour2));
                RdoBorderColour2.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour3) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour3));
                RdoBorderColour3.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour4) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour4));
                RdoBorderColour4.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour5) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour5));
                RdoBorderColour5.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour6) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour6));
                RdoBorderColour6.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour7) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour7));
                RdoBorderColour7.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour8) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour8));
                RdoBorderColour8.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour9) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour9));
                RdoBorderColour9.Background = buttonColour;
            }

            if (string.IsNullOrEmpty(userColour10) == false)
            {
                Brush buttonColour = new SolidColorBrush((Color)ColorConverter.ConvertFromString(userColour10));
                RdoBorderColour10.Background = buttonColour;
            }
        }
        catch
        {
        }
        //////////////////////////////////////////////////////////
        borderContextMenu1 = new System.Windows.Controls.ContextMenu();
        // FindResource throws if the key cannot be found, so both style keys must exist in
        // reachable resources before this control is created.
        borderContextMenu1.Style = FindResource("ContextMenuStyle") as Style;

        // The header is fixed to "Edit" and is not taken from the language file by
        // BindToLanguageFile.
        ctxMnuItmEdit1.Header = "Edit";
        ctxMnuItmEdit1.Style = FindResource("MenuItemStyleMTB2") as Style;
        // Each menu item has its own handler, but all ten handlers raise the same
        // EditColourRequest.
        ctxMnuItmEdit1.Click += ctxMnuItmEdit1_Click;
        borderContextMenu1.Items.Add(ctxMnuItmEdit1);

        borderContextMenu2 = new System.Windows.Controls.ContextMenu();
        borderContextMenu2.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit2.Header = "Edit";
        ctxMnuItmEdit2.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit2.Click += ctxMnuItmEdit2_Click;
        borderContextMenu2.Items.Add(ctxMnuItmEdit2);

        borderContextMenu3 = new System.Windows.Controls.ContextMenu();
        borderContextMenu3.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit3.Header = "Edit";
        ctxMnuItmEdit3.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit3.Click += ctxMnuItmEdit3_Click;
        borderContextMenu3.Items.Add(ctxMnuItmEdit3);

        borderContextMenu4 = new System.Windows.Controls.ContextMenu();
        borderContextMenu4.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit4.Header = "Edit";
        ctxMnuItmEdit4.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit4.Click += ctxMnuItmEdit4_Click;
        borderContextMenu4.Items.Add(ctxMnuItmEdit4);

        borderContextMenu5 = new System.Windows.Controls.ContextMenu();
        borderContextMenu5.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit5.Header = "Edit";
        ctxMnuItmEdit5.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit5.Click += ctxMnuItmEdit5_Click;
        borderContextMenu5.Items.Add(ctxMnuItmEdit5);

        borderContextMenu6 = new System.Windows.Controls.ContextMenu();
        borderContextMenu6.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit6.Header = "Edit";
        ctxMnuItmEdit6.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit6.Click += ctxMnuItmEdit6_Click;
        borderContextMenu6.Items.Add(ctxMnuItmEdit6);

        borderContextMenu7 = new System.Windows.Controls.ContextMenu();
        borderContextMenu7.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit7.Header = "Edit";
        ctxMnuItmEdit7.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit7.Click += ctxMnuItmEdit7_Click;
        borderContextMenu7.Items.Add(ctxMnuItmEdit7);

        borderContextMenu8 = new System.Windows.Controls.ContextMenu();
        borderContextMenu8.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit8.Header = "Edit";
        ctxMnuItmEdit8.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit8.Click += ctxMnuItmEdit8_Click;
        borderContextMenu8.Items.Add(ctxMnuItmEdit8);

        borderContextMenu9 = new System.Windows.Controls.ContextMenu();
        borderContextMenu9.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit9.Header = "Edit";
        ctxMnuItmEdit9.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit9.Click += ctxMnuItmEdit9_Click;
        borderContextMenu9.Items.Add(ctxMnuItmEdit9);

        borderContextMenu10 = new System.Windows.Controls.ContextMenu();
        borderContextMenu10.Style = FindResource("ContextMenuStyle") as Style;

        ctxMnuItmEdit10.Header = "Edit";
        ctxMnuItmEdit10.Style = FindResource("MenuItemStyleMTB2") as Style;
        ctxMnuItmEdit10.Click += ctxMnuItmEdit10_Click;
        borderContextMenu10.Items.Add(ctxMnuItmEdit10);

        // Runs after the user colours have been painted, so if userColour1 is set, the default
        // border colour becomes that user colour's brush string rather than the XAML colour.
        if (string.IsNullOrEmpty(customBorderColour))
            customBorderColour = RdoBorderColour1.Background.ToString();

        // Each button gets its own menu instance; a single ContextMenu cannot be attached to two
        // elements at once.
        RdoBorderColour1.ContextMenu = borderContextMenu1;
        RdoBorderColour2.ContextMenu = borderContextMenu2;
        RdoBorderColour3.ContextMenu = borderContextMenu3;
        RdoBorderColour4.ContextMenu = borderContextMenu4;
        RdoBorderColour5.ContextMenu = borderContextMenu5;
        RdoBorderColour6.ContextMenu = borderContextMenu6;
        RdoBorderColour7.ContextMenu = borderContextMenu7;
        RdoBorderColour8.ContextMenu = borderContextMenu8;
        RdoBorderColour9.ContextMenu = borderContextMenu9;
        RdoBorderColour10.ContextMenu = borderContextMenu10;
    }

    private void ctxMnuItmEdit1_Click(object sender, RoutedEventArgs e)
    {
        // Null-conditional invoke, so nothing happens when no one has subscribed. The subscriber
        // receives this control, not the button that was clicked.
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit2_Click(object sender, RoutedEventArgs e)
    {
        // Same as the first Edit handler; the second button's menu raises the identical request.
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit3_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit4_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit5_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit6_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit7_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit8_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit9_Click(object sender, RoutedEventArgs e)
    {
        EditColourRequest?.Invoke(this);
    }

    private void ctxMnuItmEdit10_Click(object sender, RoutedEventArgs e)
    {
        // The last of the ten Edit handlers. It also gives no indication of which colour slot was
        // chosen.
        EditColourRequest?.Invoke(this);
    }

    /// <summary>
    /// This event is raised when this user control requests the
    /// help information to be updated, reset or restored to its
    /// default text.
    /// </summary>
    public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
        /// <summary>
    /// Catches mouse leave events on the controls and then
    /// restores the content of the help area to its default text.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            // Asks the receiver to show its default help. The text is null because a Default
            // request carries no text of its own.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }
        /// <summary>
    /// Resets the help text.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // Sends a Reset request with no text when a control loses focus; mouse-leave sends a
            // Default request instead.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);

        }

    /// <summary>
    /// This is the custom border colour
    /// </summary>
    public static string CustomBorderColour
    {
        get
        {
            // Plain accessor. Setting this does not reselect a radio button until
            // UserControl_Loaded runs again.
            return customBorderColour;
        }
        set
        {
            customBorderColour = value;
        }
    }

    /// <summary>
    /// Fills labels and buttons with localized strings. Section headings and reset buttons are
    /// upper-cased, and each ToUpper call is guarded so that a missing (null or empty) string is
    /// never upper-cased.
    /// </summary>
    public void BindToLanguageFile()
        {
            string buffer = null;

            // Populate various fields from the Language XML file
            buffer = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            // The raw string is assigned first, so a null lookup leaves the title null. Only
            // non-empty text is upper-cased, for example "General" becomes "GENERAL".
            txtblkTitle.Text = buffer;
            if (!string.IsNullOrEmpty(buffer))
            {
                txtblkTitle.Text = buffer.ToUpper();
            }

            // These lookups pass the section path, a child element and an attribute separately,
            // rather than one full path.
            TxtBlkWindowColor.Text = App.FindLanguageString(LanguageXMLSection, "WindowColourChooser", "@Header");
            TxtBlkTrayIcon.Text = App.FindLanguageString(LanguageXMLSection, "TrayIcon", "@Text");
            TxtBlkFontSmoothing.Text = App.FindLanguageString(LanguageXMLSection, "EnableFontSmoothing", "@Text");
            txtblcRowPadding.Text = App.FindLanguageString(LanguageXMLSection, "RowPadding", "@Text");
            txtblcRowPaddingLarge.Text = App.FindLanguageString(LanguageXMLSection, "RowPaddingLarge", "@Text");
            txtblcRowPaddingNormal.Text = App.FindLanguageString(LanguageXMLSection, "RowPaddingNormal", "@Text");
            txtblcRowPaddingCondensed.Text = App.FindLanguageString(LanguageXMLSection, "RowPaddingCondensed", "@Text");

            // These strings come from the quick display's language section, so this control and
            // the quick display panel share the same wording.
            const string quickDisplayLang = "Language/QuickDisplay/Layout";
            TxtBlkActionButtons.Text = App.FindLanguageString(quickDisplayLang, "ActionButtons", "@Text");
            TxtBlkColumnHeaders.Text = App.FindLanguageString("Language/QuickDisplay/ColumnHeader/@Text");
            TxtBlkGroupingBar.Text = App.FindLanguageString("Language/QuickDisplay/GroupBar/@Text");

            // This raw assignment is overwritten by the upper-cased buffer a few steps later.
            BtnInterface.Content = App.FindLanguageString("Language/QuickDisplay/ResetButton/@Text");
            buffer = App.FindLanguageString("Language/QuickDisplay/ResetButton/@Text");
            if (!string.IsNullOrEmpty(buffer))
            {
                buffer = buffer.ToUpper();
            }

            BtnInterface.Content = buffer;
            // Both zoom reset buttons use the same ResetButton string.
            BtnMainToolBarZoom.Content = App.FindLanguageString("Language/QuickDisplay/ResetButton/@Text");
            buffer = App.FindLanguageString("Language/QuickDisplay/ResetButton/@Text");
            if (!string.IsNullOrEmpty(buffer))
            {
                buffer = buffer.ToUpper();
            }

            BtnMainToolBarZoom.Content = buffer;
            TxtBlkMainToolbar.Text = App.FindLanguageString("Language/QuickDisplay/DisplayMainToolbarZoom/@Text");
            TxtBlkInterface.Text = App.FindLanguageString("Language/QuickDisplay/DisplayInterfaceZoom/@Text");

            // Colors
            buffer = App.FindLanguageString("Language/QuickDisplay/DisplayColorsGroup/@Text");
            // The colours section heading is upper-cased like the other headings.
            if (!string.IsNullOrEmpty(buffer))
            {
                buffer = buffer.ToUpper();
            }

            TxtBlcColors.Text = buffer;
            TxtBlkGoodMail.Text = App.FindLanguageString("Language/QuickDisplay/DisplayGoodColor/@Text");
            TxtBlkSpamMail.Text = App.FindLanguageString("Language/QuickDisplay/DisplaySpamColor/@Text");

            // Email Grid
            buffer = App.FindLanguageString("Language/QuickDisplay/DisplayEmailGrid/@Text");
            // The email grid section heading is upper-cased the same way.
            if (!string.IsNullOrEmpty(buffer))
            {
                buffer = buffer.ToUpper();
            }

            TxtBlcEmailGrid.Text = buffer;
            // Captions for the two grid layout previews, in horizontal and vertical pairs.
            EmlGrdHLbl1.Text = App.FindLanguageString("Language/QuickDisplay/DisplayRd0Lb0/@Text");
            EmlGrdHLbl2.Text = App.FindLanguageString("Language/QuickDisplay/DisplayRd0Lb1/@Text");
            EmlGrdVLbl1.Text = App.FindLanguageString("Language/QuickDisplay/DisplayRd1Lb0/@Text");
            EmlGrdVLbl2.Text = App.FindLanguageString("Language/QuickDisplay/DisplayRd1Lb1/@Text");
            // Slider headings use FindLanguageStringUppercase instead of the manual upper-casing
            // used above.
            TxtBlcBrightness.Text = App.FindLanguageStringUppercase("Language/QuickDisplay/RowOpacity", "@Label");

            TxtBlcZoom.Text = App.FindLanguageStringUppercase("Language/QuickDisplay/DisplayScale", "@Label");
        }

        /// <summary>
        /// Applies the chosen settings to the main window: border, tray icon, font smoothing,
        /// panels, XML values, opacity, layout, zoom, row colours and padding. It acts on the
        /// controls' current state, so UserControl_Loaded should have filled them first.
        /// </summary>
        public void UpdateSettings()
        {
            enableCustomBorder = true;

            // If the main window does not exist yet, nothing is applied and nothing is written to
            // the XML.
            MWPMainWindow mwpWnd = App.MWPMainWindow;
            if (mwpWnd != null)
            {
                // enableCustomBorder was just set to true, so SetAeroBorder receives false as its
                // first argument.
                mwpWnd.SetAeroBorder(!enableCustomBorder, false);
                // Uses the combo box's current index, for example 2 for the third icon.
                mwpWnd.InitTrayIconMain(CmbBxTrayIcon.SelectedIndex); // Update Tray Icon

                // Enable or disable font smoothing on the interface
                TextOptions.SetTextRenderingMode(mwpWnd, ChkBxFontSmoothing.IsChecked.Value ? TextRenderingMode.Auto : TextRenderingMode.Aliased);
                // Checked selects Auto rendering with Ideal formatting; unchecked selects Aliased
                // with Display. UserControl_Loaded treats any mode other than Aliased as checked,
                // so the setting survives a round trip. IsChecked.Value throws if the box is in
                // the indeterminate state.
                TextOptions.SetTextFormattingMode(mwpWnd, ChkBxFontSmoothing.IsChecked.Value ? TextFormattingMode.Ideal : TextFormattingMode.Display);

                // The static fields are used here, not the check boxes, so they must already be
                // updated by the click handlers.
                mwpWnd.ShowActionButtons(showActionButtons);
                mwpWnd.ShowEmailHeader(showEmailHeader);

                #region Write changes to xml file

                // Edits the shared document in memory only; nothing here saves it to disk.
                XmlDocument xFile = DisplaySettingsLayout.DisplaySettingsXML;
                if (xFile != null)
                {
                    // The root element must be named DisplaySettings. If it is missing, every XML
                    // write below is skipped, and so is the opacity change.
                    XmlNode root = xFile.SelectSingleNode("DisplaySettings");
                    if (root != null)
                    {
                        // Find-or-create pattern: a missing element is appended to the root, so
                        // older files gain the new settings the first time they are saved.
                        XmlNode ele = root.SelectSingleNode("ShowEmailHeader");
                        if (ele == null)
                        {
                            ele = xFile.CreateElement("ShowEmailHeader");
                            root.AppendChild(ele);
                        }

                        // bool.ToString writes "True" or "False".
                        ele.InnerText = ShowEmailHeader.ToString();


                        ele = root.SelectSingleNode("ShowActionButtons");
                        if (ele == null)
                        {
                            ele = xFile.CreateElement("ShowActionButtons");
                            root.AppendChild(ele);
                        }

                        ele.InnerText = ShowActionButtons.ToString();

                        ele = root.SelectSingleNode("SyncPreviewPopup");
                        if (ele == null)
                        {
                            ele = xFile.CreateElement("SyncPreviewPopup");
                            root.AppendChild(ele);
                        }

                        ele.InnerText = SyncPreviewPopup.ToString();

                        ele = root.SelectSingleNode("Opacity");
                        if (ele == null)
                        {
                            ele = xFile.CreateElement("Opacity");
                            root.AppendChild(ele);
                        }

                        // The slider's double value is stored as text, and the same value is then
                        // applied to the grid colours.
                        ele.InnerText = SldrBrightness.Value.ToString();
                        // Sits inside the XML block, so row opacity is only changed when both the
                        // document and its root exist. The quick display slider is updated further
                        // down regardless.
                        GridColours.ChangeOpacity(SldrBrightness.Value);

                        ele = root.SelectSingleNode("RowPadding");
                        if (ele == null)
                        {
                            ele = xFile.CreateElement("RowPadding");
                            root.AppendChild(ele);
                        }

                        // Stores the name of the checked padding option. If no option is checked,
                        // the element keeps its previous text.
                        if (rbRowPaddingLarge.IsChecked.Value)
                        {
                            ele.InnerText = "Large";
                            rbRowPaddingLarge.IsChecked = true;

                        }
                        else if (rbRowPaddingNormal.IsChecked.Value)
                        {

                            ele.InnerText = "Normal";
                            rbRowPaddingNormal.IsChecked = true;

                        }
                        else if (rbRowPaddingCondensed.IsChecked.Value)
                        {
                            ele.InnerText = "Condensed";
                            rbRowPaddingCondensed.IsChecked = true;

                        }
                    }
                }

                #endregion

                // Keeps the quick display's opacity slider in step with this one.
                mwpWnd.MWPQuickDisplay.SldrRowOpacity.Value = SldrBrightness.Value;

                mwpWnd.MWPQuickDisplay.ChkBxColumnHeaders.IsChecked = showColumnHeader;
                mwpWnd.MWPQuickDisplay.ChkBxGroupBar.IsChecked = showGroupingBar;

                // RdEmail1 maps to the Default preset and anything else to WideScreen. On load,
                // both Default and Laptop select RdEmail1, so a Laptop preset becomes Default
                // after this runs.
                if (RdEmail1.IsChecked.Value)
                {
                    mwpWnd.MWPQuickDisplay.LayoutPreset = QuickDisplay.LayoutPresets.Default;
                }
                else
                {
                    mwpWnd.MWPQuickDisplay.LayoutPreset = QuickDisplay.LayoutPresets.WideScreen;
                }

                mwpWnd.MWPQuickDisplay.SldrDisplayScale.Value = SldrDisplayScale.Value;
                mwpWnd.MWPQuickDisplay.SldrDisplayToolbarScale.Value = SldrDisplayToolbarScale.Value;

                // Spam radio buttons 1 to 3 map to colour set 0 to 2, to quick display child 0 to
                // 2, and to resources SpamSel1 to SpamSel3. The cast expects the first three
                // children of the quick display panel to be RadioButtons.
                if (rdoSpam1.IsChecked.Value)
                {
                    App.RowStatusSpamColourSet = 0;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlSpamColours.Children[0]).IsChecked = true;
                    GridColours.SetSpamColour((FindResource("SpamSel1") as SolidColorBrush).Color);
                    // The flag is set just before UpdateGridColourChange is requested.
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                if (rdoSpam2.IsChecked.Value)
                {
                    App.RowStatusSpamColourSet = 1;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlSpamColours.Children[1]).IsChecked = true;
                    GridColours.SetSpamColour((FindResource("SpamSel2") as SolidColorBrush).Color);
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                if (rdoSpam3.IsChecked.Value)
                {
                    App.RowStatusSpamColourSet = 2;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlSpamColours.Children[2]).IsChecked = true;
                    GridColours.SetSpamColour((FindResource("SpamSel3") as SolidColorBrush).Color);
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                // Good-mail colours use the same mapping as spam: rdoGood2 gives set 1, child 1
                // and resource GoodSel2.
                if (rdoGood1.IsChecked.Value)
                {
                    App.RowStatusGoodColourSet = 0;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlGoodColours.Children[0]).IsChecked = true;
                    GridColours.SetGoodColour((FindResource("GoodSel1") as SolidColorBrush).Color);
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                if (rdoGood2.IsChecked.Value)
                {
                    App.RowStatusGoodColourSet = 1;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlGoodColours.Children[1]).IsChecked = true;
                    GridColours.SetGoodColour((FindResource("GoodSel2") as SolidColorBrush).Color);
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                if (rdoGood3.IsChecked.Value)
                {
                    App.RowStatusGoodColourSet = 2;
                    ((RadioButton) App.MWPMainWindow.MWPQuickDisplay.StkPnlGoodColours.Children[2]).IsChecked = true;
                    GridColours.SetGoodColour((FindResource("GoodSel3") as SolidColorBrush).Color);
                    App.MWPMainWindow.CheckDataGridColoursChange = true;
                    App.MWPMainWindow.UpdateGridColourChange();
                }

                // UpdateRowPadding receives true only when Large is checked.
                if (App.MWPMainWindow != null)
                {
                    if (rbRowPaddingNormal.IsChecked.Value)
                    {
                        App.MWPMainWindow.UpdateRowPadding(false);
                    }

                    if (rbRowPaddingLarge.IsChecked.Value)
                    {
                        App.MWPMainWindow.UpdateRowPadding(true);
                    }

                    if (rbRowPaddingCondensed.IsChecked.Value)
                    {
                        App.MWPMainWindow.UpdateRowPadding(false);
                    }
                }
            }
        }

        /// <summary>
        /// This is the enable custom border setting
        /// </summary>
        public static bool EnableCustomBorder
    {
        get
        {
            // Plain accessor for the shared static field.
            return enableCustomBorder;
        }
        set
        {
            enableCustomBorder = value;
        }
    }
    /// <summary>
    /// This is the TrayIcon setting
    /// </summary>
    public static int TrayIconNum
    {
        get
        {
            return trayIconNum;
        }
        set
        {
            trayIconNum = value;
        }
    }
    
    /// <summary>
    /// This is the "show action buttons" setting
    /// </summary>
    public static bool ShowActionButtons
    {
        get
        {
            return showActionButtons;
        }
        set
        {
            showActionButtons = value;
        }
    }

    /// <summary>
    /// This is the "show email info header" setting
    /// </summary>
    public static bool ShowEmailHeader
    {
        get
        {
            return showEmailHeader;
        }
        set
        {
            showEmailHeader = value;
        }
    }

    /// <summary>
    /// This is the "Show message preview during sync" setting
    /// </summary>
    public static bool SyncPreviewPopup
    {
        get
        {
            return syncPreviewPopup;
        }
        set
        {
            syncPreviewPopup = value;
        }
    }

    /// <summary>
    /// This is the changed setting
    /// </summary>
    public bool Changed
    {
        get
        {
            // Lets the owner read the unsaved-changes flag and reset it after saving.
            return changed;
        }
        set
        {
            changed = value;
        }
    }

    /// <summary>
    /// This is the row padding setting
    /// </summary>
    public static int GridRowPadding
    {
        get
        {
            // Plain accessor. The radio button Checked handlers set the same value, either through
            // this property or directly on the field.
            return gridRowPadding;
        }
        set
        {
            gridRowPadding = value;
        }
    }

    /// <summary>
    /// Plain accessors for the user colour slots. A new value does not repaint its button until the
    /// control is constructed again.
    /// </summary>
    public static string UserColour1
    {
        get
        {
            return userColour1;
        }
        set
        {
            userColour1 = value;
        }
    }

    public static string UserColour2
    {
        get
        {
            return userColour2;
        }
        set
        {
            userColour2 = value;
        }
    }

    public static string UserColour3
    {
        get
        {
            return userColour3;
        }
        set
        {
            userColour3 = value;
        }
    }

    public static string UserColour4
    {
        get
        {
            return userColour4;
        }
        set
        {
            userColour4 = value;
        }
    }
    public static string UserColour5
    {
        get
        {
            return userColour5;
        }
        set
        {
            userColour5 = value;
        }
    }
    public static string UserColour6
    {
        get
        {
            return userColour6;
        }
        set
        {
            userColour6 = value;
        }
    }
    public static string UserColour7
    {
        get
        {
            return userColour7;
        }
        set
        {
            userColour7 = value;
        }
    }
    public static string UserColour8
    {
        get
        {
            return userColour8;
        }
        set
        {
            userColour8 = value;
        }
    }
    public static string UserColour9
    {
        get
        {
            return userColour9;
        }
        set
        {
            userColour9 = value;
        }
    }
    public static string UserColour10
    {
        get
        {
            return userColour10;
        }
        set
        {
            userColour10 = value;
        }
    }

    /// <summary>
    /// We return the first user defined color (if defined) or the 1st in the list of pre-defined colors
    /// </summary>
    public static string DefaultCustomColour
    {
        // Returns UserColour1 when it is set, otherwise the first built-in colour. With no user
        // colours, the result is "#FF010F34".
        get
        {
            if (!string.IsNullOrEmpty(UserColour1))
            {
                return UserColour1;
            }

            return customColour1;
        }
    }

    /// <summary>
    /// Reports whether a colour string matches a built-in or user colour. The input is upper-cased
    /// first, so "#ff3cb2f4" matches the seventh built-in colour. Null or empty input returns false
    /// straight away.
    /// </summary>
    public static bool CustomColourDefined(string colour)
    {
        if (string.IsNullOrEmpty(colour)) return false;

        string colourUC = colour.ToUpper();
        if (colourUC == customColour1) return true;
        if (colourUC == customColour2) return true;
        if (colourUC == customColour3) return true;
        if (colourUC == customColour4) return true;
        if (colourUC == customColour5) return true;
        if (colourUC == customColour6) return true;
        if (colourUC == customColour7) return true;
        if (colourUC == customColour8) return true;
        if (colourUC == customColour9) return true;
        if (colourUC == customColour10) return true;

        // Empty user slots cannot match, because the input has already been checked for null and
        // empty. A user colour matches only if it is stored with upper-case hex digits.
        if (colourUC == userColour1) return true;
        if (colourUC == userColour2) return true;
        if (colourUC == userColour3) return true;
        if (colourUC == userColour4) return true;
        if (colourUC == userColour5) return true;
        if (colourUC == userColour6) return true;
        if (colourUC == userColour7) return true;
        if (colourUC == userColour8) return true;
        if (colourUC == userColour9) return true;
        if (colourUC == userColour10) return true;

        return false;
    }

    /// <summary>
    /// Fires the UpdateHelpInfo event and provides an event argument
    /// that contains information on how to update the help text box.
    /// </summary>
    /// <param name="modType"></param>
    /// <param name="text"></param>
    /// <param name="setAsDefault"></param>
    private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType,
        string text, bool setAsDefault)
    {
        // Null-conditional, so help updates are dropped when no one has subscribed.
        UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text,
            setAsDefault));
    }

    /// <summary>
    /// Handles setting changed event on user control.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SettingsModified(object sender, System.Windows.RoutedEventArgs e)
    {
        // Shared by every setting handler. While UserControl_Loaded has the flag cleared, nothing
        // happens. Otherwise, changed is set and the event is raised only when a SettingsChanged
        // handler exists.
        if (enableSettingsChangedEvent)
        {
            if (SettingsChanged != null)
            {
                changed = true;
                // Forwards the original sender, so the receiver can tell which control changed.
                SettingsChanged(sender, System.EventArgs.Empty);
            }
        }
    }

    private void ChkBxDisableAeroBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        // Updates the help area with localized text; setAsDefault false means this text does not
        // replace the default help.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "EnableCustomBorder", "Help"), false);
    }


    /// <summary>
    /// Copies the stored and live state into the controls. SettingsChanged is suppressed
    /// throughout, so filling the controls does not count as a user edit.
    /// </summary>
    internal void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Must come before any control is changed; otherwise each assignment below would raise
            // SettingsChanged through its handler.
            enableSettingsChangedEvent = false;

            ChkBxActionButtons.IsChecked = showActionButtons;
            // Selects the radio button whose colour matches the stored border colour.
            SetWindowColour(GeneralDisplaySettings.customBorderColour);

            CmbBxTrayIcon.SelectedIndex = trayIconNum;

        // Only swaps fonts when the main window uses the font at the compared source path; the
        // headings and reset buttons are then given the semi-bold face.
        if (App.MWPMainWindow != null && App.MWPSettings != null)
        {
            // Update the Preview Shortcut button to see what activation keys are set
            App.MWPSettings.MWPDisplaySettings.UpdateShortcutsButtonState();

            // Loads the semi-bold font from the application's own resources through a pack URI.
            FontFamily buttonLabelFont = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");

            if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                txtblkTitle.FontFamily = buttonLabelFont;
                TxtBlcZoom.FontFamily = buttonLabelFont;
                TxtBlcColors.FontFamily = buttonLabelFont;
                TxtBlcEmailGrid.FontFamily = buttonLabelFont;
                TxtBxMainToolbarZoom.FontFamily = buttonLabelFont;
                TxtBxZoom.FontFamily = buttonLabelFont;
                BtnBrightness.FontFamily = buttonLabelFont;
                BtnInterface.FontFamily = buttonLabelFont;
                BtnMainToolBarZoom.FontFamily = buttonLabelFont;
            }
        }

        if (App.MWPMainWindow != null && App.MWPSettings != null)
            {
                // Same refresh as in the block above, while the main window and settings objects
                // exist.
                App.MWPSettings.MWPDisplaySettings.UpdateShortcutsButtonState(); // Update the Preview Shortcut button to see what activation keys are set

                // Reads the quick display's check boxes, not the static showColumnHeader and
                // showGroupingBar fields.
                ChkBxColumnHeaders.IsChecked = App.MWPMainWindow.MWPQuickDisplay.ColumnHeadersCheckBox.IsChecked.Value;
                ChkBxGroupingBar.IsChecked = App.MWPMainWindow.MWPQuickDisplay.GroupBarCheckBox.IsChecked.Value;

                if (App.MWPMainWindow.MWPQuickDisplay.LayoutPreset == QuickDisplay.LayoutPresets.Default ||
                    App.MWPMainWindow.MWPQuickDisplay.LayoutPreset == QuickDisplay.LayoutPresets.Laptop)
                {
                    RdEmail1.IsChecked = true;
                }
                else
                {
                    RdEmail2.IsChecked = true;
                }

                // Setting these sliders fires their ValueChanged handlers. SettingsModified does
                // nothing here, but the toolbar handler still writes the value back to the quick
                // display.
                SldrDisplayToolbarScale.Value = App.MWPMainWindow.MWPQuickDisplay.SldrDisplayToolbarScale.Value;
                SldrDisplayScale.Value = App.MWPMainWindow.MWPQuickDisplay.SldrDisplayScale.Value;

                // Colour sets 0 to 2 select the matching radio button; any other value leaves the
                // spam radios as they were.
                switch (App.RowStatusSpamColourSet)
                {
                    case 0:
                        ((RadioButton)StkPnlSpamMailColour.Children[0]).IsChecked = true;
                        break;
                    case 1:
                        ((RadioButton)StkPnlSpamMailColour.Children[1]).IsChecked = true;
                        break;
                    case 2:
                        ((RadioButton)StkPnlSpamMailColour.Children[2]).IsChecked = true;
                        break;
                    default:
                        break;
                }

                // Same mapping for good mail. An out-of-range set leaves the good radios
                // unchanged.
                switch (App.RowStatusGoodColourSet)
                {
                    case 0:
                        ((RadioButton)StkPnlGoodMailColour.Children[0]).IsChecked = true;
                        break;
                    case 1:
                        ((RadioButton)StkPnlGoodMailColour.Children[1]).IsChecked = true;
                        break;
                    case 2:
                        ((RadioButton)StkPnlGoodMailColour.Children[2]).IsChecked = true;
                        break;
                    default:
                        break;
                }

                // The brightness handler also runs and pushes the same value back to the quick
                // display.
                SldrBrightness.Value = App.MWPMainWindow.MWPQuickDisplay.SldrRowOpacity.Value;
            }

            // Checking a padding radio fires its Checked handler, which stores the same index
            // again. A value outside 0 to 2 leaves all three radios unchanged.
            switch (GridRowPadding)
            {
                case 0:
                    rbRowPaddingLarge.IsChecked = true;
                    break;
                case 1:
                    rbRowPaddingNormal.IsChecked = true;
                    break;
                case 2:
                    rbRowPaddingCondensed.IsChecked = true;
                    break;
                default:
                    break;
            }

            if (App.MWPMainWindow != null)
            {
                // Any rendering mode other than Aliased counts as smoothing on.
                ChkBxFontSmoothing.IsChecked = TextOptions.GetTextRenderingMode(App.MWPMainWindow) != TextRenderingMode.Aliased;
            }

            // Repaints the grid previews for whichever good and spam radios are now checked.
            UpdateEmailGridColours();

            // If anything above throws, this line is not reached and later edits will not raise
            // SettingsChanged.
            enableSettingsChangedEvent = true;
        }

    /// <summary>
    /// Checks the colour radio button matching a brush string such as "#FF5D72DE". Null or empty
    /// input changes nothing.
    /// </summary>
    private void SetWindowColour(string colour)
        {
            //A non-null and non-empty colour was passed
            if (!string.IsNullOrEmpty(colour))
            {
                //Keep a flag in case we don't find a matching colour in the method
                bool bColourFound = false;

                //Loop through all the child radio-buttons of this stack panel
                foreach (System.Windows.UIElement subControl in StkPnlWindowColour.Children)
                {
                    // Non-radio children of the panel are skipped. The comparison ignores case,
                    // and the first match wins.
                    RadioButton radioButton = subControl as RadioButton;

                    //if this is a radio button, and the colour passed to this method matches
                    if (radioButton != null && radioButton.Background.ToString().ToLower().Equals(colour.ToLower()))
                    {
                        //Check this radio button
                        radioButton.IsChecked = true;
                        //Set the colour found flag to true
                        bColourFound = true;

                        break;
                    }
                }

                //if the radio button was not found, we assume that the colour has to be a custom colour
                //we let's check explicitly!
                if (!bColourFound)
                {
                    // The fallback compares against the user slots with case-sensitive Equals.
                    // Every slot holding the same string gets checked, not just the first.
                    if (colour.Equals(GeneralDisplaySettings.userColour1))
                    {
                        RdoBorderColour1.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour2))
                    {
                        RdoBorderColour2.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour3))
                    {
                        RdoBorderColour3.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour4))
                    {
                        RdoBorderColour4.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour5))
                    {
                        RdoBorderColour5.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour6))
                    {
                        RdoBorderColour6.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour7))
                    {
                        RdoBorderColour7.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour8))
                    {
                        RdoBorderColour8.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour9))
                    {
                        RdoBorderColour9.IsChecked = true;
                    }

                    if (colour.Equals(GeneralDisplaySettings.userColour10))
                    {
                        RdoBorderColour10.IsChecked = true;
                    }
                }
            }
        }

    /// <summary>
    /// Applies the colour to the main window straight away and stores its brush string.
    /// SettingsModified is not called, so Changed is not set.
    /// </summary>
    private void WindowColourRadioButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Brush buttonColour = ((System.Windows.Controls.RadioButton) sender).Background;

            customBorderColour = buttonColour.ToString();
            App.MWPMainWindow.SetWindowColour(buttonColour);
            
        }

        /// <summary>
        /// Flags the change first and then repaints the previews, so the preview always shows the
        /// newly checked radio.
        /// </summary>
        private void GoodMailColourRadioButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SettingsModified(sender, e); // This will change the EmailGrid colours
            UpdateEmailGridColours();
        }

        private void SpamMailColourRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Same order as the good-mail handler.
            SettingsModified(sender, e); // This will change the EmailGrid colours
            UpdateEmailGridColours();
        }

        /// <summary>
        /// Repaints the two grid preview shapes from numbered brush resources; radio N uses
        /// GoodOddN and GoodEvenN, or SpamOddN and SpamEvenN.
        /// </summary>
        private void UpdateEmailGridColours()
        {
            if (rdoGood1.IsChecked.Value)
            {
                // The direct cast throws if the resource is missing or is not a SolidColorBrush.
                SolidColorBrush goodOdd = (SolidColorBrush) FindResource("GoodOdd1");
                SolidColorBrush goodEven = (SolidColorBrush) FindResource("GoodEven1");
                SolidColorBrush goodSel = (SolidColorBrush) FindResource("GoodSel1");

                pathEmail1GoodOdd.Fill = goodOdd;
                pathEmail1GoodEven.Fill = goodEven;

                pathEmail2GoodOdd.Fill = goodOdd;
                pathEmail2GoodEven.Fill = goodEven;
            }

            if (rdoGood2.IsChecked.Value)
            {
                SolidColorBrush goodOdd = (SolidColorBrush) FindResource("GoodOdd2");
                SolidColorBrush goodEven = (SolidColorBrush) FindResource("GoodEven2");
                SolidColorBrush goodSel = (SolidColorBrush) FindResource("GoodSel2");

                pathEmail1GoodOdd.Fill = goodOdd;
                pathEmail1GoodEven.Fill = goodEven;

                pathEmail2GoodOdd.Fill = goodOdd;
                pathEmail2GoodEven.Fill = goodEven;
            }

            if (rdoGood3.IsChecked.Value)
            {
                SolidColorBrush goodOdd = (SolidColorBrush) FindResource("GoodOdd3");
                SolidColorBrush goodEven = (SolidColorBrush) FindResource("GoodEven3");
                SolidColorBrush goodSel = (SolidColorBrush) FindResource("GoodSel3");

                pathEmail1GoodOdd.Fill = goodOdd;
                pathEmail1GoodEven.Fill = goodEven;

                pathEmail2GoodOdd.Fill = goodOdd;
                pathEmail2GoodEven.Fill = goodEven;
            }

            // The spam brushes also fill pathEmail2GoodSel and pathEmail2SpamSel in the second
            // preview.
            if (rdoSpam1.IsChecked.Value)
            {
                SolidColorBrush spamOdd = (SolidColorBrush) FindResource("SpamOdd1");
                SolidColorBrush spamEven = (SolidColorBrush) FindResource("SpamEven1");
                SolidColorBrush spamSel = (SolidColorBrush) FindResource("SpamSel1");

                pathEmail1SpamOdd.Fill = spamOdd;
                pathEmail1SpamEven.Fill = spamEven;

                pathEmail2GoodSel.Fill = spamEven;
                pathEmail2SpamSel.Fill = spamOdd;
                pathEmail2SpamOdd.Fill = spamOdd;
            }

            if (rdoSpam2.IsChecked.Value)
            {
                SolidColorBrush spamOdd = (SolidColorBrush) FindResource("SpamOdd2");
                SolidColorBrush spamEven = (SolidColorBrush) FindResource("SpamEven2");
                SolidColorBrush spamSel = (SolidColorBrush) FindResource("SpamSel2");

                pathEmail1SpamOdd.Fill = spamOdd;
                pathEmail1SpamEven.Fill = spamEven;

                pathEmail2GoodSel.Fill = spamEven;
                pathEmail2SpamSel.Fill = spamOdd;
                pathEmail2SpamOdd.Fill = spamOdd;
            }

            if (rdoSpam3.IsChecked.Value)
            {
                SolidColorBrush spamOdd = (SolidColorBrush) FindResource("SpamOdd3");
                SolidColorBrush spamEven = (SolidColorBrush) FindResource("SpamEven3");
                SolidColorBrush spamSel = (SolidColorBrush) FindResource("SpamSel3");

                pathEmail1SpamOdd.Fill = spamOdd;
                pathEmail1SpamEven.Fill = spamEven;

                pathEmail2GoodSel.Fill = spamEven;
                pathEmail2SpamSel.Fill = spamOdd;
                pathEmail2SpamOdd.Fill = spamOdd;
            }
        }

        private void TxtBlkFontSmoothing_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows the localized help for font smoothing while the pointer is over its label.
            InvokeUpdateHelpInfoEvent(
                EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString(LanguageXMLSection, "EnableFontSmoothing", "Help"), false);
        }

        private void CmbBxTrayIcon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // e.Handled stops the routed SelectionChanged from bubbling to any parent Selector.
            SettingsModified(sender, e);
            e.Handled = true;
        }

        private void CmbBxTrayIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(
                EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString(LanguageXMLSection, "TrayIcon", "Help"), false);
        }

        /// <summary>
        /// Records the check box's current state.
        /// </summary>
        void ChkBxEmailHeader_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with == true turns a null (indeterminate) state into false.
            showEmailHeader = ((CheckBox)sender).IsChecked == true;
            SettingsModified(sender, e);
        }

        void ChkBxActionButtons_Click(object sender, RoutedEventArgs e)
        {
            // Reads IsChecked.Value, which throws if the box is ever indeterminate.
            showActionButtons = ChkBxActionButtons.IsChecked.Value;
            SettingsModified(sender, e);
        }

        /// <summary>
        /// Records the check box's current state.
        /// </summary>
        void ChkBxSyncPreviewPopup_Click(object sender, RoutedEventArgs e)
        {
            // Records the state in the static field; UpdateSettings saves it to the XML.
            syncPreviewPopup = ((CheckBox)sender).IsChecked == true;
            SettingsModified(sender, e);
        }

        void ChkBxSyncPreviewPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            // This lookup uses a nested child path inside this control's section.
            InvokeUpdateHelpInfoEvent(
                EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString(LanguageXMLSection, "MailPreview/SyncPreviewPopup", "Help"), false);
        }

        void ChkBxEmailHeader_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(
                EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString("Language/QuickDisplay/Layout", "EmailHeader", "ToolTip"), false);
        }

        private void ChkBxActionButtons_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(
                EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                App.FindLanguageString("Language/QuickDisplay/Layout", "ActionButtons", "ToolTip"), false);
        }

        void ChkBxColumnHeaders_Click(object sender, RoutedEventArgs e)
        {
            // Stored only in the static field; UpdateSettings copies it to the quick display.
            showColumnHeader = ChkBxColumnHeaders.IsChecked.Value;
            SettingsModified(sender, e);
        }
        void ChkBxFontSmoothing_Click(object sender, RoutedEventArgs e)
        {
            // No field is set here; UpdateSettings reads the check box directly.
            SettingsModified(sender, e);
        }
        void ChkBxGroupingBar_Click(object sender, RoutedEventArgs e)
        {
            showGroupingBar = ChkBxGroupingBar.IsChecked.Value;
            SettingsModified(sender, e);
        }

        void SldrDisplayToolbarScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers ValueChanged firing while the XAML is still loading, before
            // the text box exists.
            if (TxtBxMainToolbarZoom != null)
            {
                // The cast truncates, so 1.25 shows "125 %" and 0.999 shows "99 %".
                TxtBxMainToolbarZoom.Text = ((int) (SldrDisplayToolbarScale.Value * 100)) + " %";
                //Slider updates involve passing through a multiple stages
                SettingsModified(sender, e);
                // Unlike the interface zoom, the toolbar zoom is pushed to the quick display on
                // every change.
                App.MWPMainWindow.MWPQuickDisplay.SldrDisplayToolbarScale.Value = SldrDisplayToolbarScale.Value;
            }
        }

        void SldrDisplayScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only updates the text and flags the change. The quick display gets the value on
            // mouse up, on key up or from the reset button.
            if (TxtBxZoom != null)
            {
                TxtBxZoom.Text = ((int)(SldrDisplayScale.Value * 100)) + " %";
                //Slider updates involve passing through a multiple stages
                SettingsModified(sender, e);
            }
        }

        private void BtnMainToolBarZoom_Click(object sender, RoutedEventArgs e)
        {
            // Setting 1.0 raises ValueChanged, which updates the text, flags the change and syncs
            // the quick display.
            SldrDisplayToolbarScale.Value = 1.0;
        }

        private void BtnInterface_Click(object sender, RoutedEventArgs e)
        {
            // Pushed explicitly, because the interface zoom slider does not sync on ValueChanged.
            SldrDisplayScale.Value = 1.0;
            App.MWPMainWindow.MWPQuickDisplay.SldrDisplayScale.Value = SldrDisplayScale.Value;
        }

    private void RdEmail1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SettingsModified(sender, e);
        }

        private void RdEmail2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SettingsModified(sender, e);
        }

        private void BtnBrightness_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Raises SldrBrightness_ValueChanged, which refreshes the percentage text and the
            // quick display slider.
            SldrBrightness.Value = 100;
        }

        private void SldrBrightness_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtBxBrightness != null)
            {
                // Percentage shown is the slider value times 100, truncated; 0.85 shows "85 %".
                TxtBxBrightness.Text = ((int)(SldrBrightness.Value * 100)) + " %";
                //Slider updates involve passing through a multiple stages
                SettingsModified(sender, e);
                // Keeps the quick display's opacity slider in step while dragging.
                App.MWPMainWindow.MWPQuickDisplay.SldrRowOpacity.Value = SldrBrightness.Value;
            }
        }

        /// <summary>
        /// Working list filled by EnumVisual; UpdateSearchSuggestions clears it before each walk.
        /// </summary>
        List<System.Windows.Media.Visual> visualList = new List<System.Windows.Media.Visual>();

        /// <summary>
        /// Depth-first walk that adds every descendant visual, parent before children. The tree is
        /// only filled once the control has been laid out, and any exception silently ends the
        /// walk.
        /// </summary>
        private void EnumVisual(System.Windows.Media.Visual myVisual)
        {
            try
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    System.Windows.Media.Visual childVisual = (System.Windows.Media.Visual) System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    // Recurses after adding the child, so each subtree follows its parent in the
                    // list.
                    EnumVisual(childVisual);
                }
            }
            catch
            {

            }
        }

        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// Rebuilds SearchSuggestions from the visible text of labels, check boxes, group boxes,
        /// text blocks, radio buttons, buttons, text boxes and the items of combo and list boxes.
        /// One try covers the whole loop, so the first exception stops the scan and keeps what was
        /// collected so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();

            // Starts from LayoutRoot, so only elements inside it are searched.
            EnumVisual(this.LayoutRoot);

            string buffer = "";

            try
            {
                foreach (System.Windows.Media.Visual item in visualList)
                {
                    // Label
                    if (item as Label != null)
                    {
                        // ToString on null Content throws, which ends the scan through the outer
                        // catch.
                        buffer = (item as Label).Content.ToString();
                    }

                    // CheckBox
                    if (item as CheckBox != null)
                    {
                        buffer = (item as CheckBox).Content.ToString();
                    }

                    // Group Box
                    if (item as GroupBox != null)
                    {
                        buffer = (item as GroupBox).Header.ToString();
                    }

                    // TextBlock
                    if (item as TextBlock != null)
                    {
                        buffer = (item as TextBlock).Text.ToString();
                    }

                    // RadioButton
                    if (item as RadioButton != null)
                    {
                        buffer = (item as RadioButton).Content.ToString();
                    }

                    // Button
                    if (item as Button != null)
                    {
                        buffer = (item as Button).Content.ToString();
                    }

                    // TextBox
                    if (item as TextBox != null)
                    {
                        buffer = (item as TextBox).Text.ToString();
                    }

                    // ComboBox
                    if (item as ComboBox != null)
                    {
                        // Each ComboBoxItem or string item is added separately, so a box with
                        // three entries adds three suggestions.
                        if ((item as ComboBox).Items.Count > 0)
                        {
                            for (int comboItem = 0; comboItem < (item as ComboBox).Items.Count; comboItem++)
                            {
                                if ((item as ComboBox).Items[comboItem] is ComboBoxItem)
                                {
                                    ComboBoxItem comboBoxItem = (ComboBoxItem)(item as ComboBox).Items[comboItem];
                                    if (comboBoxItem != null)
                                    {
                                        buffer = comboBoxItem.Content.ToString();
                                    }
                                }
                                else if ((item as ComboBox).Items[comboItem] is string)
                                {
                                    buffer = (item as ComboBox).Items[comboItem].ToString();
                                }

                                if (!string.IsNullOrEmpty(buffer))
                                {
                                    SearchSuggestions.Add(buffer);
                                }
                            }
                        }

                        // Cleared so the combo box itself is not added a second time by the check
                        // at the end of the loop.
                        buffer = "";
                    }

                    if (item as ListBox != null && (item as ListBox).Items.Count > 0)
                    {
                        for (int listItem = 0; listItem < (item as ListBox).Items.Count; listItem++)
                        {
                            if ((item as ListBox).Items[listItem] is ListBoxItem)
                            {
                                ListBoxItem listBoxItem = (ListBoxItem)(item as ListBox).Items[listItem];
                                if (listBoxItem != null)
                                {
                                    buffer = listBoxItem.Content.ToString();
                                }
                            }
                            else if ((item as ListBox).Items[listItem] is string)
                            {
                                buffer = (item as ListBox).Items[listItem].ToString();
                            }

                            if (!string.IsNullOrEmpty(buffer))
                            {
                                SearchSuggestions.Add(buffer);
                            }
                        }

                        // Same reset after list box items, for the same reason.
                        buffer = "";
                    }

                    // Adds the single text taken from this visual, if there is any.
                    if (!string.IsNullOrEmpty(buffer))
                    {
                        SearchSuggestions.Add(buffer);
                    }
                }
            }
            catch
            {

            }
        }

        private void SldrDisplayScale_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pushes the interface zoom to the quick display once the mouse is released, not on
            // every step of a drag.
            App.MWPMainWindow.MWPQuickDisplay.SldrDisplayScale.Value = SldrDisplayScale.Value;
        }

        /// <summary>
        /// Scales the whole control uniformly; for example, 1.5 draws everything at 150%.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform = new ScaleTransform();
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);

            // A LayoutTransform affects layout measurement, not just rendering, so the surrounding
            // layout grows or shrinks with the content.
            this.LayoutRoot.LayoutTransform = transformGroup;
        }

        private void SldrDisplayScale_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keyboard counterpart to the mouse-up sync, used when the slider is moved with the
            // keys.
            App.MWPMainWindow.MWPQuickDisplay.SldrDisplayScale.Value = SldrDisplayScale.Value;
        }

    /// <summary>
    /// Switching radios raises Unchecked on the old button and Checked on the new one, so
    /// SettingsModified runs twice for each switch.
    /// </summary>
    private void rbRowPaddingLarge_Checked(object sender, RoutedEventArgs e)
    {
        GridRowPadding = 0;
        SettingsModified(sender, e);
    }

    private void rbRowPaddingLarge_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingsModified(sender, e);
    }

    private void rbRowPaddingNormal_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingsModified(sender, e);
    }

    private void rbRowPaddingNormal_Checked(object sender, RoutedEventArgs e)
    {
        // Sets the field directly, which has the same effect as the GridRowPadding setter.
        gridRowPadding = 1;
        SettingsModified(sender, e);
    }

    private void rbRowPaddingCondensed_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingsModified(sender, e);
    }

    private void rbRowPaddingCondensed_Checked(object sender, RoutedEventArgs e)
    {
        // Index 2 is Condensed; UpdateSettings writes "Condensed" to the XML for it.
        GridRowPadding = 2;
        SettingsModified(sender, e);
    }

    private void RadioButton_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a colour button raises the same edit request as its context menu.
        EditColourRequest?.Invoke(this);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Raises the same edit request, again with no slot information.
        EditColourRequest?.Invoke(this);
    }

    private void TxtBlkWindowColor_MouseEnter(object sender, MouseEventArgs e)
    {
        // Shows the colour chooser's localized help while the pointer is over its label.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "WindowColourChooser", "Help"), false);

    }

    private void ChkBxFontSmoothing_MouseEnter(object sender, MouseEventArgs e)
    {
    }

    private void ChkBxGroupingBar_MouseEnter(object sender, MouseEventArgs e)
    {
        // Uses the quick display's group bar tooltip text as help.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString("Language/QuickDisplay/GroupBar", "ToolTip"), false);
    }

    private void txtblcRowPadding_MouseEnter(object sender, MouseEventArgs e)
    {
        // Shows the localized help for row padding.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString(LanguageXMLSection, "RowPadding", "Help"), false);
    }

    private void TxtBlcBrightness_MouseEnter(object sender, MouseEventArgs e)
    {
        // Uses the quick display's row opacity tooltip as help.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString("Language/QuickDisplay/RowOpacity", "ToolTip"), false);

    }

    private void TxtBlcZoom_MouseEnter(object sender, MouseEventArgs e)
    {
        // Uses the display scale tooltip as help.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString("Language/QuickDisplay/DisplayScale", "ToolTip"), false);
    }

    private void TxtBlcColors_MouseEnter(object sender, MouseEventArgs e)
    {
        // Shows the help for the colours section.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString("Language/QuickDisplay/DisplayColorsGroup", "Help"), false);
    }

    private void TxtBlcEmailGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        // Shows the help for the email grid section.
        InvokeUpdateHelpInfoEvent(
            EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
            App.FindLanguageString("Language/QuickDisplay/DisplayEmailGrid", "Help"), false);
    }
}
}
