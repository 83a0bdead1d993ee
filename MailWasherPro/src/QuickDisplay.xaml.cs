/*
 * Implements a settings panel for the mail grid's look: zoom and row-opacity sliders with matching
 * percentage text boxes, colour swatches for spam, good and undetermined rows, layout presets and
 * radio choices for toolbar, preview pane, sidebar and grid lines. Text boxes and sliders are kept
 * in step in both directions: slider changes rewrite the text, while Return or lost focus pushes
 * typed text back to the slider. Toggle buttons open small option groups that are placed beside an
 * anchor element, and checking one toggle closes unrelated ones through the shared toggleButtons
 * list. Radio buttons and colour swatches raise the public events so the host can apply the
 * change, and some handlers also reach into App.MWPMainWindow directly. Hiding the control, a left
 * press on it, or clicking its tab commits pending text edits and closes every open group.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for QuickDisplay.xaml
	/// </summary>
	public partial class QuickDisplay : UserControl
	{
		/// <summary>
		/// Builds the control, blackens the section backgrounds under the high-contrast dark theme,
		/// sets up the opacity slider and registers the toggles that UncheckToggles works over.
		/// </summary>
		public QuickDisplay()
		{
			this.InitializeComponent();

			if (App.IsHighContrastDark)
			{
				RectLayoutBackground.Fill = RectColoursBackground.Fill = RectGridThemeBackground.Fill = RectOpacityBackground.Fill = RectZoomBackground.Fill = Brushes.Black;
			}


			// The opacity slider works in the 0..1 range and starts fully opaque; its text box
			// shows the same value times 100, so LargeChange 0.05 is a 5 point step and
			// SmallChange 0.01 a 1 point step.
			this.SldrRowOpacity.Minimum = 0;
			this.SldrRowOpacity.Maximum = 1;
			this.SldrRowOpacity.Value = 1;
			this.SldrRowOpacity.LargeChange = 0.05;
			this.SldrRowOpacity.SmallChange = 0.01;

			// Only toggles added here are closed by UncheckToggles; a new toggle that is not added
			// stays open when a sibling is checked, though UncheckAllToggles names its buttons
			// separately.
			toggleButtons.Add(this.TglBtnFontZoom);
			toggleButtons.Add(this.TglBtnGoodColour);
			toggleButtons.Add(this.TglBtnGridLines);
			toggleButtons.Add(this.TglBtnPreviewPaneLayout);
			toggleButtons.Add(this.TglBtnSideBarLayout);
			toggleButtons.Add(this.TglBtnSpamColour);
			toggleButtons.Add(this.TglBtnToolBarLayout);
			toggleButtons.Add(this.TglBtnToolBarZoom);
			toggleButtons.Add(this.TglBtnUnknownColour);
		}

		#region Events

		/// <summary>
		/// Raised with the swatch colour when a spam swatch is clicked, and from UpdateSpamColor
		/// for callers outside the control.
		/// </summary>
		public event MWPEventDelegates.ColourEventDelegate SpamColourChanged;
		/// <summary>
		/// Takes a third boolean: false when a coloured swatch is picked, true when the default
		/// undetermined swatch is picked.
		/// </summary>
		public event MWPEventDelegates.UnknownColourEventDelegate UndeterminedColourChanged;
		public event MWPEventDelegates.ColourEventDelegate GoodColourChanged;
		/// <summary>
		/// Raised from the toolbar layout radio buttons, so setting LayoutSelected or applying a
		/// preset raises it as well.
		/// </summary>
		public event LayoutChangedDelegate DisplayLayoutChanged;
		public event PreviewLayoutChangedDelegate PreviewLayoutChanged;
		public event SidebarPositionChangedDelegate SidebarPositionChanged;
		public event GridSeparatorChangedDelegate GridSeparatorChanged;

		#endregion Events

		#region Members

		/// <summary>
		/// Bit flags for DisplayElements; All is zero, so it cannot be tested with a bitwise AND
		/// and is handled as a separate case that shows every section.
		/// </summary>
		[Flags]
		public enum QuickDisplayElements : uint
		{
			All = 0,
			Scale = 1,
			Opacity = 2,
			HeaderGroups = 4,
			MailGridColours = 8,
			EventColour = 16,
			Layout = 32
		}

		public enum LayoutTypes : int { LayoutA, LayoutB };
		public enum LayoutPresets : int { Default, Laptop, WideScreen, Custom };
		public delegate void LayoutChangedDelegate(object sender, LayoutTypes type);
		public delegate void PreviewLayoutChangedDelegate(object sender, MailGridAndPreview.PreviewLayoutTypes type);
		public delegate void SidebarPositionChangedDelegate(object sender, MailGridAndPreview.SidbarPosition position);
		public delegate void GridSeparatorChangedDelegate(object sender, MailGridAndPreview.GridSeparator separator);
		/// <summary>
		/// Outline given to the undetermined row swatch when the default (fill-less) undetermined
		/// colour is chosen; static, so every instance shares one brush.
		/// </summary>
		private static Brush undeterminedBorderBrush = new SolidColorBrush(Color.FromRgb(0xda, 0xda, 0xda));
		/// <summary>
		/// Horizontal shift for the font zoom popup, 0 or -30, set by ShowToolBarZoom so the popup
		/// moves left when the toolbar zoom button is collapsed.
		/// </summary>
		private double fontZoomSliderOffset = 0.0;
		/// <summary>
		/// Every toggle that opens an option group; filled in the constructor and walked by
		/// UncheckToggles.
		/// </summary>
		private List<ToggleButton> toggleButtons = new List<ToggleButton>();

		#endregion Members

		#region Properties

		/// <summary>
		/// Shows or hides various display elements
		/// </summary>
		public QuickDisplayElements DisplayElements
		{
			// Write-only; each flag controls a section's rectangle, label and input together.
			// Example: Scale | Layout (33) shows the zoom and layout sections and collapses
			// opacity, header grouping, data grid and row colour sections.
			set
			{
				// All (0) makes every section visible; the custom layout panel is shown only if
				// the Custom preset is currently selected.
				if (value == QuickDisplayElements.All)
				{
					// show mailgrid display elements
					RectDisplayScale.Visibility =
					LblDisplayScale.Visibility =
					GrdZoomSlider.Visibility =
					RectOpacity.Visibility =
					LblRowOpacity.Visibility =
					StkPnlOpacitySlider.Visibility =
					GrdHeaderGrouping.Visibility =
					RectRowColor.Visibility =
					LblRowColour.Visibility =
					StkPnlRowColors.Visibility =
					RectLayout.Visibility =
					LblLayout.Visibility =
					CmbBxLayoutPreset.Visibility =
					RectDataGrid.Visibility =
					LblDataGrid.Visibility = System.Windows.Visibility.Visible;

					// With any other preset the custom panel is left as it is;
					// CmbBxLayoutPreset_SelectionChanged is what collapses it.
					if (this.CmbBxLayoutPreset.SelectedItem == this.CmbBxItmLayoutCustom) { this.StkPnlLayout.Visibility = Visibility.Visible; }
				}
				else
				{
					// Each visibility chain assigns right to left, so the rectangle, label and
					// control all take the computed value.
					RectDisplayScale.Visibility =
					LblDisplayScale.Visibility =
					GrdZoomSlider.Visibility = (value & QuickDisplayElements.Scale) > 0 ? Visibility.Visible : Visibility.Collapsed;

					RectOpacity.Visibility =
					LblRowOpacity.Visibility =
					StkPnlOpacitySlider.Visibility = (value & QuickDisplayElements.Opacity) > 0 ? Visibility.Visible : Visibility.Collapsed;

					RectDataGrid.Visibility =
					LblDataGrid.Visibility =
					GrdHeaderGrouping.Visibility = (value & QuickDisplayElements.HeaderGroups) > 0 ? Visibility.Visible : Visibility.Collapsed;

					RectRowColor.Visibility =
					LblRowColour.Visibility =
					StkPnlRowColors.Visibility = (value & QuickDisplayElements.MailGridColours) > 0 ? Visibility.Visible : Visibility.Collapsed;

					RectLayout.Visibility =
					LblLayout.Visibility =
					CmbBxLayoutPreset.Visibility= (value & QuickDisplayElements.Layout) > 0 ? Visibility.Visible : Visibility.Collapsed;

					// The custom layout panel follows the Layout flag only while Custom is
					// selected; otherwise its visibility is left unchanged.
					if (this.CmbBxLayoutPreset.SelectedItem == this.CmbBxItmLayoutCustom)
					{
						if ((value & QuickDisplayElements.Layout) > 0) { this.StkPnlLayout.Visibility = Visibility.Visible; }
						else { this.StkPnlLayout.Visibility = Visibility.Collapsed; }
					}
				}
				
			}
		}

		public LayoutPresets LayoutPreset
		{
			// Maps the selected combo item back to a preset; no selection or the custom item both
			// give Custom.
			get
			{
				LayoutPresets preset = LayoutPresets.Custom;
				ComboBoxItem cbi = CmbBxLayoutPreset.SelectedItem as ComboBoxItem;
				if (cbi != null)
				{
					if (cbi == CmbBxItmLayoutDefault) { preset = LayoutPresets.Default; }
					else if (cbi == CmbBxItmLayoutLaptop) { preset = LayoutPresets.Laptop; }
					else if (cbi == CmbBxItmLayoutWideScreen) { preset = LayoutPresets.WideScreen; }
				}

				return preset;
			}
			// Setting SelectedItem raises CmbBxLayoutPreset_SelectionChanged, which applies the
			// preset's radio choices.
			set
			{
				switch (value)
				{
					case LayoutPresets.Default:
						CmbBxLayoutPreset.SelectedItem = CmbBxItmLayoutDefault;
						break;
					case LayoutPresets.Laptop:
						CmbBxLayoutPreset.SelectedItem = CmbBxItmLayoutLaptop;
						break;
					case LayoutPresets.WideScreen:
						CmbBxLayoutPreset.SelectedItem = CmbBxItmLayoutWideScreen;
						break;
					case LayoutPresets.Custom:
						CmbBxLayoutPreset.SelectedItem = CmbBxItmLayoutCustom;
						break;
				}
			}
		}

		public LayoutTypes LayoutSelected
		{
			// LayoutA is returned when neither radio button is checked as well as when A is
			// checked.
			get
			{
				LayoutTypes type = LayoutTypes.LayoutA;
				if (this.RdoBtnLayoutA.IsChecked.Value) { type = LayoutTypes.LayoutA; }
				else if (this.RdoBtnLayoutB.IsChecked.Value) { type = LayoutTypes.LayoutB; }
				return type;
			}
			// Checking a radio button raises its Checked handler, which fires DisplayLayoutChanged
			// and moves the main window check boxes.
			set
			{
				switch (value)
				{
					case LayoutTypes.LayoutA:
						this.RdoBtnLayoutA.IsChecked = true;
						break;
					case LayoutTypes.LayoutB:
						this.RdoBtnLayoutB.IsChecked = true;
						break;
				}
			}
		}

		public MailGridAndPreview.SidbarPosition SidebarPositionSelected
		{
			// Anything other than the left button being checked reads as Right.
			get
			{
				MailGridAndPreview.SidbarPosition position = MailGridAndPreview.SidbarPosition.Right;
				if (this.RdoBtnSideBarLeft.IsChecked.Value) { position = MailGridAndPreview.SidbarPosition.Left; }
				return position;
			}
			// Checking a radio button raises its Checked handler, which fires
			// SidebarPositionChanged and updates the sidebar swatch.
			set
			{
				switch (value)
				{
					case MailGridAndPreview.SidbarPosition.Right:
						this.RdoBtnSideBarRight.IsChecked = true;
						break;
					case MailGridAndPreview.SidbarPosition.Left:
						this.RdoBtnSideBarLeft.IsChecked = true;
						break;
				}
			}
		}

		public bool ShowToolBarZoom
		{
			// Write-only; hides or shows the toolbar zoom toggle and shifts the font zoom popup so
			// it lines up either way (see fontZoomSliderOffset).
			set
			{
				if (value)
				{
					this.TglBtnToolBarZoom.Visibility = Visibility.Visible;
					this.fontZoomSliderOffset = 0.0;
				}
				else
				{
					this.TglBtnToolBarZoom.Visibility = Visibility.Collapsed;
					this.fontZoomSliderOffset = -30.0;
				}
			}
		}

		public MailGridAndPreview.PreviewLayoutTypes PreviewLayoutSelected
		{
			// Tests Horizontal, Popup, then Vertical; Horizontal is also the result when none is
			// checked.
			get
			{
				MailGridAndPreview.PreviewLayoutTypes type = MailGridAndPreview.PreviewLayoutTypes.Horizontal;
				if (this.RdoBtnPreviewHorizontal.IsChecked.Value) { type = MailGridAndPreview.PreviewLayoutTypes.Horizontal; }
				else if (this.RdoBtnPreviewPopup.IsChecked.Value) { type = MailGridAndPreview.PreviewLayoutTypes.Popup; }
				else if (this.RdoBtnPreviewVertical.IsChecked.Value) { type = MailGridAndPreview.PreviewLayoutTypes.Vertical; }
				return type;
			}
			// Checking a radio button raises its Checked handler, which fires PreviewLayoutChanged
			// and swaps the preview swatch brush.
			set
			{
				switch (value)
				{
					case MailGridAndPreview.PreviewLayoutTypes.Horizontal:
						this.RdoBtnPreviewHorizontal.IsChecked = true;
						break;
					case MailGridAndPreview.PreviewLayoutTypes.Popup:
						this.RdoBtnPreviewPopup.IsChecked = true;
						break;
					case MailGridAndPreview.PreviewLayoutTypes.Vertical:
						this.RdoBtnPreviewVertical.IsChecked = true;
						break;
				}
			}
		}

		public MailGridAndPreview.GridTheme GridThemeSelected
		{
			// Only the flat item is tested, so the 3D item or no selection both give Theme3D.
			get
			{
				MailGridAndPreview.GridTheme theme = MailGridAndPreview.GridTheme.Theme3D;
				if(this.CmbBxItmGridThemeFlat.IsSelected) { theme = MailGridAndPreview.GridTheme.ThemeFlat; }
				return theme;
			}
			set
			{
				switch (value)
				{
					case MailGridAndPreview.GridTheme.Theme3D:
						this.CmbBxGridTheme.SelectedItem = this.CmbBxItmGridTheme3D;
						break;
					case MailGridAndPreview.GridTheme.ThemeFlat:
						this.CmbBxGridTheme.SelectedItem = this.CmbBxItmGridThemeFlat;
						break;
				}
			}
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Compares red, green and blue only, so a semi-transparent swatch matches an opaque colour
		/// of the same hue.
		/// </summary>
		private bool SameColours(Color c1, Color c2)
		{
			return (c1.R == c2.R) && (c1.G == c2.G) && (c1.B == c2.B);
		}

		/// <summary>
		/// Identify & select the radio button with the Colour that matches the colour provided
		/// If none exists, then do nothing
		/// </summary>
		/// <param name="colour"></param>
		/// <returns>The radio button that was selected</returns>
		private RadioButton SelectColour(Color colour, StackPanel group)
		{
			// Each child of the panel is cast to RadioButton, so the group must hold only radio
			// buttons; the first match is checked and returned, and null is returned when nothing
			// matches.
			foreach (RadioButton o in group.Children)
			{
				// The comparison colour comes from the Border at Children[2] of the button's Grid
				// content (GetColourRect), not from the Rectangle at Children[1] that the click
				// handlers read.
				Border rect = GetColourRect(o as FrameworkElement);

				if (rect != null)
				{
					SolidColorBrush brush = rect.Background as SolidColorBrush;
					if (SameColours(brush.Color, colour))
					{
						o.IsChecked = true;
						return o;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Selects the spam swatch whose RGB matches and paints the selected-colour border with an
		/// opaque copy; Color is a struct, so the alpha edits change only this local value.
		/// </summary>
		public void SetSpamColour(Color colour)
		{
			colour.A = 0x64;

			RadioButton button = SelectColour(colour, StkPnlSpamColours);
			// The yellow swatch gets a black selected-row foreground; for other matches the
			// foreground brush is left as it was.
			if(button == RdoBtnYellowSpam) { SelectedRowForegroundConverter.SelectedSpamBrush = Brushes.Black; }

			colour.A = 0xff;
			// Alpha forced to 0xff so the preview border shows the full colour.
			BdrSelectedSpamColour.Background = new SolidColorBrush(colour);
		}

		/// <summary>
		/// Same as SetSpamColour for the good group; the yellow and bright green swatches both
		/// switch the selected-row foreground to black.
		/// </summary>
		public void SetGoodColour(Color colour)
		{
			colour.A = 0x64;
			RadioButton button = SelectColour(colour, StkPnlGoodColours);
			if (button == RdoBtnYellowGood || button == RdoBtnBrightGreen) { SelectedRowForegroundConverter.SelectedGoodBrush = Brushes.Black; }

			colour.A = 0xff;
			BdrSelectedGoodColour.Background = new SolidColorBrush(colour);
		}

		/// <summary>
		/// Selects the matching undetermined swatch, if any, and shows it opaque; the selected-row
		/// foreground is not touched for this group.
		/// </summary>
		public void SetUndeterminedColour(Color colour)
		{
			colour.A = 0x64;
			SelectColour(colour, StkPnlUnknownColours);

			colour.A = 0xff;
			BdrSelectedUnknownColour.Background = new SolidColorBrush(colour);
		}

		/// <summary>
		/// Loads every label, tooltip and item text from the language file under
		/// Language/QuickDisplay; until it runs, the controls keep their XAML text.
		/// </summary>
		public void BindToLanguageFile()
		{
			string xpath = "Language/QuickDisplay";
			this.LblDisplayScale.Content = App.FindLanguageString(xpath, "DisplayScale", "@Label");
			this.SldrDisplayScale.ToolTip = this.TglBtnFontZoom.ToolTip = App.FindLanguageString(xpath, "DisplayScale", "ToolTip");
			this.SldrDisplayToolbarScale.ToolTip = this.TglBtnToolBarZoom.ToolTip = App.FindLanguageString(xpath, "ToolbarScale", "ToolTip");
			this.LblRowOpacity.Content = App.FindLanguageString(xpath, "RowOpacity", "@Label");
			this.SldrRowOpacity.ToolTip = App.FindLanguageString(xpath, "RowOpacity", "ToolTip");

			this.ChkBxGroupBar.Content = App.FindLanguageString(xpath, "GroupBar", "@Text");
			this.ChkBxGroupBar.ToolTip = App.FindLanguageString(xpath, "GroupBar", "ToolTip");
			this.ChkBxColumnHeaders.Content = App.FindLanguageString(xpath, "ColumnHeader", "@Text");
			this.ChkBxColumnHeaders.ToolTip = App.FindLanguageString(xpath, "ColumnHeader", "ToolTip");
			this.TglBtnGridLines.ToolTip = App.FindLanguageString(xpath, "GridSeparator", "ToolTip");
			this.RdoBtnGridLinesHorizontal.ToolTip = App.FindLanguageString(xpath, "GridSeparator", "Row");
			this.RdoBtnGridLinesVertical.ToolTip = App.FindLanguageString(xpath, "GridSeparator", "Column");

			this.CmbBxItmGridTheme3D.Content = App.FindLanguageString(xpath, "GridTheme", "Theme3D");
			this.CmbBxItmGridThemeFlat.Content = App.FindLanguageString(xpath, "GridTheme", "ThemeFlat");

			this.LblRowColour.Content = App.FindLanguageString(xpath, "MailColours", "@Label");
			this.TglBtnGoodColour.ToolTip = App.FindLanguageString(xpath, "MailColours/Good", "ToolTip");
			this.TglBtnSpamColour.ToolTip = App.FindLanguageString(xpath, "MailColours/Spam", "ToolTip");
			this.TglBtnUnknownColour.ToolTip = App.FindLanguageString(xpath, "MailColours/Undetermined", "ToolTip");
			this.LblDataGrid.Content = App.FindLanguageString(xpath, "Grid", "@Label");

			this.LblLayout.Content = App.FindLanguageString(xpath, "Layout", "@Label");

			// One reset string serves the colour, layout and zoom reset buttons.
			string resetText = App.FindLanguageString(xpath, "ResetButton", "@Text");
			this.BtnResetColours.Content = this.BtnResetLayout.Content = this.BtnResetZoom.Content = resetText;

			// From here on, lookups are relative to Language/QuickDisplay/Layout, so entries added
			// below this line must use paths under that node.
			xpath = xpath + "/Layout";
			this.CmbBxItmLayoutDefault.Content = App.FindLanguageString(xpath, "Presets/Default", "@Text");
			this.CmbBxItmLayoutLaptop.Content = App.FindLanguageString(xpath, "Presets/Laptop", "@Text");
			this.CmbBxItmLayoutWideScreen.Content = App.FindLanguageString(xpath, "Presets/WideScreen", "@Text");
			this.CmbBxItmLayoutCustom.Content = App.FindLanguageString(xpath, "Presets/Custom", "@Text");

			this.TglBtnPreviewPaneLayout.ToolTip = App.FindLanguageString(xpath, "PreviewPane", "ToolTip");
			this.RdoBtnPreviewHorizontal.ToolTip = App.FindLanguageString(xpath, "PreviewPane/Horizontal", "ToolTip");
			this.RdoBtnPreviewVertical.ToolTip = App.FindLanguageString(xpath, "PreviewPane/Vertical", "ToolTip");
			this.RdoBtnPreviewPopup.ToolTip = App.FindLanguageString(xpath, "PreviewPane/Popup", "ToolTip");

			this.TglBtnSideBarLayout.ToolTip = App.FindLanguageString(xpath, "Sidebar", "ToolTip");
			this.RdoBtnSideBarLeft.ToolTip = App.FindLanguageString(xpath, "Sidebar/Left", "ToolTip");
			this.RdoBtnSideBarRight.ToolTip = App.FindLanguageString(xpath, "Sidebar/Right", "ToolTip");

			this.TglBtnToolBarLayout.ToolTip = App.FindLanguageString(xpath, "Toolbar", "ToolTip");
			this.RdoBtnLayoutA.ToolTip = App.FindLanguageString(xpath, "Toolbar/Top", "ToolTip");
			this.RdoBtnLayoutB.ToolTip = App.FindLanguageString(xpath, "Toolbar/Left", "ToolTip");
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// Exposes the sliders and check boxes so the host can bind to or read their values
		/// directly.
		/// </summary>
		public Slider OpacitySlider { get { return this.SldrRowOpacity; } }
		public Slider DisplayScaleSlider { get { return this.SldrDisplayScale; } }
		public Slider DisplayScaleToolbarSlider { get { return this.SldrDisplayToolbarScale; } }

		public CheckBox GroupBarCheckBox { get { return this.ChkBxGroupBar; } }
		public CheckBox ColumnHeadersCheckBox { get { return this.ChkBxColumnHeaders; } }
		public MailGridAndPreview.GridSeparator GridSeparator {
			// Column is returned unless the horizontal radio button is checked.
			get
			{
				if (this.RdoBtnGridLinesHorizontal.IsChecked.Value)
				{
					return MailGridAndPreview.GridSeparator.Row;
				}
				else { return MailGridAndPreview.GridSeparator.Column; }
			}
			// Checking a radio button raises its Checked handler, which fires GridSeparatorChanged
			// and updates the grid line swatch.
			set
			{
				switch (value)
				{
					case MailGridAndPreview.GridSeparator.Row:
						this.RdoBtnGridLinesHorizontal.IsChecked = true;
						break;
					case MailGridAndPreview.GridSeparator.Column:
						this.RdoBtnGridLinesVertical.IsChecked = true;
						break;
				}
			}
		}

		#endregion Properties

		#region Event Handling

		/// <summary>
		/// Return commits the typed zoom percentage; other keys just edit the text.
		/// </summary>
		private void TxtBxZoom_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return) { UpdateScale(this.SldrDisplayScale, this.TxtBxZoom); }
		}

		private void TxtBxToolbarZoom_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return) { UpdateScale(this.SldrDisplayToolbarScale, this.TxtBxToolbarZoom); }
		}

		/// <summary>
		/// Turns the percentage in textBox into a slider value by dividing by 100; text that fails
		/// to parse counts as 0. Nothing happens if the result already equals the slider value.
		/// </summary>
		private void UpdateScale(Slider slider, TextBox textBox)
		{
			double textBoxValue;
			double.TryParse(textBox.Text, out textBoxValue);
			double sliderValue = textBoxValue / 100;
			if (sliderValue != slider.Value)
			{
				// The slider range is scaled by 100 so it can be compared with the typed
				// percentage; out-of-range text is rewritten to the nearest bound.
				double maxValue = slider.Maximum * 100;
				double minValue = slider.Minimum * 100;
				if (textBoxValue > maxValue)
				{
					textBoxValue = maxValue;
					textBox.Text = textBoxValue.ToString();
				}

				if (textBoxValue < minValue)
				{
					textBoxValue = minValue;
					textBox.Text = textBoxValue.ToString();
				}

				slider.Value = sliderValue;
			}
		}

		private void TxtBxOpacity_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return) { UpdateOpacity(); }
		}

		/// <summary>
		/// Like UpdateScale but for row opacity, with fixed bounds of 0 and 100 percent matching
		/// the 0..1 range set in the constructor; unparsable text counts as 0.
		/// </summary>
		private void UpdateOpacity()
		{
			double textBoxValue;
			double.TryParse(this.TxtBxOpacity.Text, out textBoxValue);
			double sliderValue = textBoxValue / 100;
			if (sliderValue != this.SldrRowOpacity.Value)
			{
				if (textBoxValue > 100)
				{
					textBoxValue = 100;
					this.TxtBxOpacity.Text = textBoxValue.ToString();
				}

				if (textBoxValue < 0)
				{
					textBoxValue = 0;
					this.TxtBxOpacity.Text = textBoxValue.ToString();
				}

				this.SldrRowOpacity.Value = sliderValue;
			}
		}

		/// <summary>
		/// Mirrors the slider into the text box as a truncated whole percentage (0.557 gives 55)
		/// and copies the value to the settings window slider when that window exists.
		/// </summary>
		private void SldrDisplayScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Value changes can fire while InitializeComponent is still applying XAML, before the
			// text box field is set, so a null text box skips the update.
			if (this.TxtBxZoom != null)
			{
				this.TxtBxZoom.Text = ((int)(this.SldrDisplayScale.Value * 100)).ToString();
				if(App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null)
				{
					App.MWPMainWindow.SettingsWnd.SldrDisplayScale.Value = this.SldrDisplayScale.Value;
				}
			}
		}

		private void SldrDisplayToolbarScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (this.TxtBxToolbarZoom != null)
			{
				this.TxtBxToolbarZoom.Text = ((int)(this.SldrDisplayToolbarScale.Value * 100)).ToString();
			}
		}

		private void SldrRowOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (this.TxtBxOpacity != null)
			{
				this.TxtBxOpacity.Text = ((int)(this.SldrRowOpacity.Value * 100)).ToString();
			}
		}

		/// <summary>
		/// Fills all three text boxes once the control is loaded, since value changes made during
		/// initialisation may have found the text boxes still null.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.TxtBxZoom.Text = ((int)(this.SldrDisplayScale.Value * 100)).ToString();
			this.TxtBxOpacity.Text = ((int)(this.SldrRowOpacity.Value * 100)).ToString();
			this.TxtBxToolbarZoom.Text = ((int)(this.SldrDisplayToolbarScale.Value * 100)).ToString();
		}

		/// <summary>
		/// Leaving a text box commits it the same way as pressing Return.
		/// </summary>
		private void TxtBxOpacity_LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateOpacity();
		}

		private void TxtBxZoom_LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateScale(this.SldrDisplayScale, this.TxtBxZoom);
		}

		private void TxtBxToolbarZoom_LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateScale(this.SldrDisplayToolbarScale, this.TxtBxToolbarZoom);
		}

		/// <summary>
		/// Raises the hovered element above its siblings so its content is not hidden by
		/// neighbours; MoveZIndexDown puts it back to 0.
		/// </summary>
		private void MoveZIndexUp(object sender, MouseEventArgs e)
		{
			Panel.SetZIndex(sender as FrameworkElement, 1);
		}

		private void MoveZIndexDown(object sender, MouseEventArgs e)
		{
			Panel.SetZIndex(sender as FrameworkElement, 0);
		}

		/// <summary>
		/// When the control is hidden, commits any text still being edited and closes every open
		/// option group, so reopening starts clean.
		/// </summary>
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (object.Equals(e.NewValue, false))
			{
				this.UpdateOpacity(); // just in case
				this.UpdateScale(SldrDisplayScale, TxtBxZoom); // same
				this.UpdateScale(SldrDisplayToolbarScale, TxtBxToolbarZoom);
				this.UncheckAllToggles();
			}
		}

		/// <summary>
		/// Closes all nine option groups by name instead of going through the toggleButtons list.
		/// </summary>
		private void UncheckAllToggles()
		{
			this.TglBtnGoodColour.IsChecked =
					this.TglBtnSpamColour.IsChecked =
					this.TglBtnUnknownColour.IsChecked =
					this.TglBtnToolBarLayout.IsChecked =
					this.TglBtnPreviewPaneLayout.IsChecked =
					this.TglBtnSideBarLayout.IsChecked =
					this.TglBtnToolBarZoom.IsChecked =
					this.TglBtnFontZoom.IsChecked = false;
			this.TglBtnGridLines.IsChecked = false;
		}

		/// <summary>
		/// Closes every registered toggle except those passed in. Example: checking the spam colour
		/// toggle passes the three colour toggles, so the layout, zoom and grid line groups close
		/// while the other colour toggles keep their state.
		/// </summary>
		private void UncheckToggles(params ToggleButton[] excludeList)
		{
			HashSet<ToggleButton> exclusions = new HashSet<ToggleButton>(excludeList);
			foreach (ToggleButton button in toggleButtons)
			{
				if (!exclusions.Contains(button)) { button.IsChecked = false; }
			}
		}

		/// <summary>
		/// Places colourGroup just under element: its top-left corner is translated into this
		/// control's coordinates and the group's margin becomes (x - 7, y + height + 5). Example:
		/// an element at (100, 40) that is 20 high gives a margin of (93, 65).
		/// </summary>
		private void PositionColourGroup(FrameworkElement element, FrameworkElement colourGroup)
		{
			// TranslatePoint needs element to be laid out in this control's visual tree;
			// ActualHeight is 0 before layout.
			Point location = element.TranslatePoint(new Point(), this);
			colourGroup.Margin = new Thickness((location.X - 7), (location.Y + element.ActualHeight + 5), 0, 0);
		}

		/// <summary>
		/// Each Checked handler first closes the unrelated groups, then positions its own group
		/// under the matching swatch.
		/// </summary>
		private void TglBtnSpamColour_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnSpamColour, this.TglBtnGoodColour, this.TglBtnUnknownColour });
			PositionColourGroup(this.RectSpamColour, this.GrdSpamColours);
		}

		private void TglBtnUnknownColour_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnSpamColour, this.TglBtnGoodColour, this.TglBtnUnknownColour });
			PositionColourGroup(this.RectUnknownColour, this.GrdUnknownColours);
		}

		private void TglBtnGoodColour_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnSpamColour, this.TglBtnGoodColour, this.TglBtnUnknownColour });
			PositionColourGroup(this.RectGoodColour, this.GrdGoodColours);
		}

		private void TglBtnToolBarZoom_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnToolBarZoom });
			PositionColourGroup(this.RectSelectedToolBarLayoutZoom, this.GrdToolbarZoom);
		}

		/// <summary>
		/// Positioned by hand instead of through PositionColourGroup so fontZoomSliderOffset can
		/// shift it. Example: icon at x = 200 with the toolbar zoom hidden gives a left margin of
		/// 200 - 7 - 30 = 163.
		/// </summary>
		private void TglBtnFontZoom_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnFontZoom });
			Point location = RectFontZoomIcon.TranslatePoint(new Point(), this);
			GrdFontZoom.Margin = new Thickness(location.X - 7 + fontZoomSliderOffset, (location.Y + RectFontZoomIcon.ActualHeight + 5), 0, 0);
		}

		private void TglBtnToolBarLayout_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnToolBarLayout, this.TglBtnPreviewPaneLayout, this.TglBtnSideBarLayout });
			PositionColourGroup(this.RectSelectedToolBarLayout, this.GrdToolBarLayouts);
		}

		private void TglBtnPreviewPaneLayout_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnToolBarLayout, this.TglBtnPreviewPaneLayout, this.TglBtnSideBarLayout });
			PositionColourGroup(this.RectSelectedPreviewPaneLayout, this.GrdPreviewPaneLayouts);
		}

		private void TglBtnSideBarLayout_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnToolBarLayout, this.TglBtnPreviewPaneLayout, this.TglBtnSideBarLayout });
			PositionColourGroup(this.RectSelectedSideBarLayout, this.GrdSideBarLayouts);
		}

		private void TglBtnGridLines_Checked(object sender, RoutedEventArgs e)
		{
			UncheckToggles(new ToggleButton[] { this.TglBtnGridLines });
			PositionColourGroup(this.RectSelectedGridLines, this.GrdGridLineOptions);
		}

		/// <summary>
		/// Applies a clicked spam swatch: copies its Rectangle fill (Children[1] of the button's
		/// Grid) to the summary swatch, shows it opaque, records the button's index in the panel on
		/// App and raises SpamColourChanged.
		/// </summary>
		private void SpamColour_Click(object sender, RoutedEventArgs e)
		{
			RadioButton radio = sender as RadioButton;
			if (radio != null)
			{
				// Assumes the button's content is a Grid with at least two children; a Rectangle
				// is required at index 1, otherwise nothing is applied.
				Rectangle rect = (radio.Content as Grid).Children[1] as Rectangle;
				if (rect != null)
				{
					this.RectSpamColour.Fill = rect.Fill;
					SolidColorBrush brush = rect.Fill as SolidColorBrush;
					if (brush != null)
					{
						Color c = brush.Color;
						c.A = 0xff; // remove transparency, it can't be shown
						this.BdrSelectedSpamColour.Background = new SolidColorBrush(c);
					}

					// White is the default selected-row foreground; VISpamColour_Checked calls
					// this method and then overrides it with black, so that order must be kept.
					SelectedRowForegroundConverter.SelectedSpamBrush = Brushes.White;
					// The stored value is the button's position in StkPnlSpamColours, so
					// reordering the swatches in XAML changes what saved indexes mean.
					App.RowStatusSpamColourSet = this.StkPnlSpamColours.Children.IndexOf(radio);
					// The event receives the swatch colour with its own alpha, not the opaque copy
					// shown in the border.
					if (SpamColourChanged != null) { SpamColourChanged(this, (rect.Fill as SolidColorBrush).Color); }
				}
			}
		}

		/// <summary>
		/// Same flow as SpamColour_Click for the good group, storing the index in
		/// App.RowStatusGoodColourSet.
		/// </summary>
		private void GoodColour_Click(object sender, RoutedEventArgs e)
		{
			RadioButton radio = sender as RadioButton;
			if (radio != null)
			{
				Rectangle rect = (radio.Content as Grid).Children[1] as Rectangle;
				if (rect != null)
				{
					this.RectGoodColour.Fill = rect.Fill;
					SolidColorBrush brush = rect.Fill as SolidColorBrush;
					if (brush != null)
					{
						Color c = brush.Color;
						c.A = 0xff; // remove transparency, it can't be shown
						this.BdrSelectedGoodColour.Background = new SolidColorBrush(c);
					}

					SelectedRowForegroundConverter.SelectedGoodBrush = Brushes.White;
					App.RowStatusGoodColourSet = this.StkPnlGoodColours.Children.IndexOf(radio);
					if (GoodColourChanged != null) { GoodColourChanged(this, (rect.Fill as SolidColorBrush).Color); }
				}
			}
		}

		/// <summary>
		/// Applies a coloured undetermined swatch; no index is stored on App and the selected-row
		/// foreground is not changed.
		/// </summary>
		private void UnknownColour_Click(object sender, RoutedEventArgs e)
		{
			RadioButton radio = sender as RadioButton;
			if (radio != null)
			{
				Rectangle rect = (radio.Content as Grid).Children[1] as Rectangle;
				if (rect != null)
				{
					this.RectUnknownColour.Fill = rect.Fill;
					// Clears the outline the default swatch adds, since a filled swatch does not
					// need it.
					this.RectUnknownColour.Stroke = null;

					SolidColorBrush brush = rect.Fill as SolidColorBrush;
					if (brush != null)
					{
						Color c = brush.Color;
						c.A = 0xff; // remove transparency, it can't be shown
						this.BdrSelectedUnknownColour.Background = new SolidColorBrush(c);
					}

					// The false flag marks a chosen colour rather than the default.
					if (UndeterminedColourChanged != null) { UndeterminedColourChanged(this, (rect.Fill as SolidColorBrush).Color, false); }
				}
			}
		}

		/// <summary>
		/// Returns the Border at Children[2] of a radio button's Grid content, or null when element
		/// is not a RadioButton.
		/// </summary>
		private Border GetColourRect(FrameworkElement element)
		{
			RadioButton radio = element as RadioButton;
			if (radio != null)
			{
				return (radio.Content as Grid).Children[2] as Border;
			}

			return null;
		}

		/// <summary>
		/// Restores the default swatches, then closes the three colour groups.
		/// </summary>
		private void BtnResetColours_Click(object sender, RoutedEventArgs e)
		{
			ResetGridColours();
			this.TglBtnGoodColour.IsChecked =
					this.TglBtnSpamColour.IsChecked =
					this.TglBtnUnknownColour.IsChecked = false;
		}

		/// <summary>
		/// Checks the first swatch in each of the three groups; index 0 is taken as the default,
		/// and any Checked handlers wired to those buttons then run.
		/// </summary>
		public void ResetGridColours()
		{
			(this.StkPnlSpamColours.Children[0] as RadioButton).IsChecked = true;
			(this.StkPnlUnknownColours.Children[0] as RadioButton).IsChecked = true;
			(this.StkPnlGoodColours.Children[0] as RadioButton).IsChecked = true;
		}

		/// <summary>
		/// Raises DisplayLayoutChanged, shows the matching toolbar picture and gives the main
		/// window's two check boxes a -25 top margin; layout B sets it back to 5.
		/// </summary>
		private void RdoBtnLayoutA_Checked(object sender, RoutedEventArgs e)
		{
			if (DisplayLayoutChanged != null) { DisplayLayoutChanged(this, LayoutTypes.LayoutA); }
			// FindResource throws if the key is not found in this control's resources or above it.
			this.RectSelectedToolBarLayout.Fill = this.FindResource("ToolBarTop") as Brush;
			App.MWPMainWindow.ChkBxShowAllMail.Margin = new System.Windows.Thickness(5, -25, 15, 5);
			App.MWPMainWindow.ChkBxHideAutodeletedEmails.Margin = new System.Windows.Thickness(5, -25, 15, 5);
		}

		private void RdoBtnLayoutB_Checked(object sender, RoutedEventArgs e)
		{
			if (DisplayLayoutChanged != null) { DisplayLayoutChanged(this, LayoutTypes.LayoutB); }
			this.RectSelectedToolBarLayout.Fill = this.FindResource("ToolBarSide") as Brush;
			App.MWPMainWindow.ChkBxShowAllMail.Margin = new System.Windows.Thickness(5, 5, 15, 5);
			App.MWPMainWindow.ChkBxHideAutodeletedEmails.Margin = new System.Windows.Thickness(5, 5, 15, 5);
		}

		/// <summary>
		/// Each preview radio button raises PreviewLayoutChanged and swaps the summary swatch to
		/// the matching resource brush.
		/// </summary>
		private void RdoBtnPreviewHorizontal_Checked(object sender, RoutedEventArgs e)
		{
			if (PreviewLayoutChanged != null) { PreviewLayoutChanged(this, MailGridAndPreview.PreviewLayoutTypes.Horizontal); }
			this.RectSelectedPreviewPaneLayout.Fill = this.FindResource("PreviewHorizontal") as Brush;
		}

		private void RdoBtnPreviewVertical_Checked(object sender, RoutedEventArgs e)
		{
			if (PreviewLayoutChanged != null) { PreviewLayoutChanged(this, MailGridAndPreview.PreviewLayoutTypes.Vertical); }
			this.RectSelectedPreviewPaneLayout.Fill = this.FindResource("PreviewVertical") as Brush;
		}

		private void RdoBtnPreviewPopup_Checked(object sender, RoutedEventArgs e)
		{
			if (PreviewLayoutChanged != null) { PreviewLayoutChanged(this, MailGridAndPreview.PreviewLayoutTypes.Popup); }
			this.RectSelectedPreviewPaneLayout.Fill = this.FindResource("PreviewPopup") as Brush;
		}

		private void BtnResetLayout_Click(object sender, RoutedEventArgs e)
		{
			ResetLayout();
		}

		/// <summary>
		/// Default preset: toolbar layout A, horizontal preview, sidebar on the right, option
		/// groups closed. Checking the radio buttons raises their events, so the host is told of
		/// each choice.
		/// </summary>
		private void ResetLayout()
		{
			this.RdoBtnLayoutA.IsChecked = true;
			this.RdoBtnPreviewHorizontal.IsChecked = true;
			this.RdoBtnSideBarRight.IsChecked = true;
			this.TglBtnPreviewPaneLayout.IsChecked =
			this.TglBtnSideBarLayout.IsChecked =
			this.TglBtnToolBarLayout.IsChecked = false;

			// The preview pane labels in both the inbox and recycle bin previews are made visible
			// and their borders' tooltips repeat the label text; the Laptop and WideScreen presets
			// set these differently.
			if (App.MWPMainWindow != null)
			{
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTML.Visibility =
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblEvaluation.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTML.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblEvaluation.Visibility = System.Windows.Visibility.Visible;

				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblPlainText.Text;
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTML.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTML.Text;
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTMLWI.Text;
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblSourceView.Text;
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblGeneralInfo.Text;
				App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblEvaluation.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblPlainText.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTML.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTML.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTMLWI.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblSourceView.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblGeneralInfo.Text;
				App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblEvaluation.Text;
			}
		}

		private void RdoBtnSideBarLeft_Checked(object sender, RoutedEventArgs e)
		{
			if (SidebarPositionChanged != null) { SidebarPositionChanged(this, MailGridAndPreview.SidbarPosition.Left); }
			this.RectSelectedSideBarLayout.Fill = this.FindResource("SideBarLeft") as Brush;
		}

		private void RdoBtnSideBarRight_Checked(object sender, RoutedEventArgs e)
		{
			if (SidebarPositionChanged != null) { SidebarPositionChanged(this, MailGridAndPreview.SidbarPosition.Right); }
			this.RectSelectedSideBarLayout.Fill = this.FindResource("SideBarRight") as Brush;
		}

		/// <summary>
		/// Both zoom sliders return to 1, which their ValueChanged handlers show as 100 in the text
		/// boxes.
		/// </summary>
		private void BtnResetZoom_Click(object sender, RoutedEventArgs e)
		{
			this.SldrDisplayToolbarScale.Value =
					this.SldrDisplayScale.Value = 1;
			this.TglBtnFontZoom.IsChecked =
			this.TglBtnToolBarZoom.IsChecked = false;
		}

		/// <summary>
		/// Each grid line radio button raises GridSeparatorChanged and swaps the summary swatch to
		/// the matching resource brush.
		/// </summary>
		private void RdoBtnGridLinesHorizontal_Checked(object sender, RoutedEventArgs e)
		{
			if (GridSeparatorChanged != null) { GridSeparatorChanged(this, MailGridAndPreview.GridSeparator.Row); }
			this.RectSelectedGridLines.Fill = this.FindResource("HorizontalGridLines") as Brush;
		}

		private void RdoBtnGridLinesVertical_Checked(object sender, RoutedEventArgs e)
		{
			if (GridSeparatorChanged != null) { GridSeparatorChanged(this, MailGridAndPreview.GridSeparator.Column); }
			this.RectSelectedGridLines.Fill = this.FindResource("VerticalGridLines") as Brush;
		}

		/// <summary>
		/// A left press reaching this handler closes every option group.
		/// </summary>
		private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.UncheckAllToggles();
		}

		/// <summary>
		/// Returns the outer layout grid's right margin so a caller can line up with it; SetTabSize
		/// uses the same margin.
		/// </summary>
		public double GetRightMargin()
		{
			return this.GrdOuterLayout.Margin.Right;
		}

		/// <summary>
		/// Sizes the tab rectangle and lifts it above the control with a negative top margin equal
		/// to its height, right-aligned with the outer layout grid.
		/// </summary>
		public void SetTabSize(Size size)
		{
			this.RectTab.Width = size.Width;
			this.RectTab.Height = size.Height;
			this.RectTab.Margin = new Thickness(0, -size.Height, this.GrdOuterLayout.Margin.Right, 0);
		}

		/// <summary>
		/// Clicking the tab hides the control, which through UserControl_IsVisibleChanged also
		/// commits text edits and closes groups.
		/// </summary>
		private void RectTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Applies the default undetermined swatch: the colour is read from the Border at
		/// Children[2] rather than the Rectangle used by other swatches, and the summary swatch
		/// gets no fill but a grey outline.
		/// </summary>
		private void UnknownColourDefault_Click(object sender, RoutedEventArgs e)
		{
			RadioButton radio = sender as RadioButton;
			if (radio != null)
			{
				Border rect = (radio.Content as Grid).Children[2] as Border;
				if (rect != null)
				{
					this.RectUnknownColour.Fill = null;
					this.RectUnknownColour.Stroke = undeterminedBorderBrush;

					SolidColorBrush brush = rect.Background as SolidColorBrush;
					if (brush != null)
					{
						Color c = brush.Color;
						c.A = 0xff; // remove transparency, it can't be shown
						this.BdrSelectedUnknownColour.Background = new SolidColorBrush(c);
					}

					// The true flag marks the default choice, unlike the false sent from
					// UnknownColour_Click.
					if (UndeterminedColourChanged != null) { UndeterminedColourChanged(this, (rect.Background as SolidColorBrush).Color, true); }
				}
			}
		}

		/// <summary>
		/// Opening the grid theme combo box closes any open option group first.
		/// </summary>
		private void CmbBxGridTheme_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			UncheckAllToggles();
		}

		/// <summary>
		/// Used by swatches whose rows need a dark foreground: the shared click logic sets white,
		/// then this handler replaces it with black.
		/// </summary>
		private void VIGoodColour_Checked(object sender, RoutedEventArgs e)
		{
			this.GoodColour_Click(sender, e);
			SelectedRowForegroundConverter.SelectedGoodBrush = Brushes.Black;
		}

		private void VISpamColour_Checked(object sender, RoutedEventArgs e)
		{
			this.SpamColour_Click(sender, e);
			SelectedRowForegroundConverter.SelectedSpamBrush = Brushes.Black;
		}

		/// <summary>
		/// Applies the chosen preset by checking its radio buttons, whose Checked handlers raise
		/// the layout events, and shows the custom layout panel only for Custom.
		/// </summary>
		private void CmbBxLayoutPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBoxItem cbi = this.CmbBxLayoutPreset.SelectedItem as ComboBoxItem;
			// Selection can change while XAML is still loading, before StkPnlLayout exists; in
			// that case nothing is applied.
			if (cbi != null && this.StkPnlLayout != null)
			{
				bool customSelected = false;

				if (cbi == this.CmbBxItmLayoutDefault)
				{
					ResetLayout();
				}
				else if (cbi == this.CmbBxItmLayoutLaptop)
				{
					// Laptop preset: toolbar layout B, horizontal preview, sidebar on the right.
					this.RdoBtnLayoutB.IsChecked = true;
					this.RdoBtnPreviewHorizontal.IsChecked = true;
					this.RdoBtnSideBarRight.IsChecked = true;
					this.TglBtnPreviewPaneLayout.IsChecked =
					this.TglBtnSideBarLayout.IsChecked =
					this.TglBtnToolBarLayout.IsChecked = false;

					if (App.MWPMainWindow != null)
					{
						// Preview labels are shown in both previews and their border tooltips
						// cleared, because the labels already show the text.
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTML.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblEvaluation.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTML.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblEvaluation.Visibility = System.Windows.Visibility.Visible;

						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = string.Empty;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTML.ToolTip = string.Empty;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = string.Empty;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = string.Empty;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = string.Empty;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTML.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = string.Empty;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = string.Empty;
					}
				}
				else if (cbi == this.CmbBxItmLayoutWideScreen)
				{
					// WideScreen preset: toolbar layout A, vertical preview, sidebar on the right.
					this.RdoBtnLayoutA.IsChecked = true;
					this.RdoBtnPreviewVertical.IsChecked = true;
					this.RdoBtnSideBarRight.IsChecked = true;
					this.TglBtnPreviewPaneLayout.IsChecked =
					this.TglBtnSideBarLayout.IsChecked =
					this.TglBtnToolBarLayout.IsChecked = false;

					if (App.MWPMainWindow != null)
					{
						// Preview labels are collapsed in both previews, so the border tooltips
						// take over the label text.
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTML.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblEvaluation.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblPlainText.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTML.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTMLWI.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblSourceView.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblGeneralInfo.Visibility =
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblEvaluation.Visibility = System.Windows.Visibility.Collapsed;

						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblPlainText.Text;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTML.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTML.Text;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblHTMLWI.Text;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblSourceView.Text;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblGeneralInfo.Text;
						App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = App.MWPMainWindow.InboxGridAndPreview.MWPMailPreview.LblEvaluation.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdPlainText.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblPlainText.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTML.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTML.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdHTMLWI.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblHTMLWI.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdSourceView.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblSourceView.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdGeneralInfo.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblGeneralInfo.Text;
						App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.brdEvaluation.ToolTip = App.MWPMainWindow.RecycleBinGridAndPreview.MWPMailPreview.LblEvaluation.Text;
					}
				}
				else
				{
					// Any other item, in practice the Custom item, leaves the radio choices as
					// they are and opens the custom panel.
					customSelected = true;
				}

				if (customSelected) { this.StkPnlLayout.Visibility = Visibility.Visible; }
				else { this.StkPnlLayout.Visibility = Visibility.Collapsed; }
			}

			// SelectionChanged is a routed event; marking it handled keeps it from reaching
			// ancestor handlers.
			e.Handled = true;
		}

		/// <summary>
		/// Lets outside code raise SpamColourChanged with a brush's colour without touching the
		/// swatch selection.
		/// </summary>
		public void UpdateSpamColor(SolidColorBrush brush)
		{
			if (SpamColourChanged != null) { SpamColourChanged(this, brush.Color); }
		}

		/// <summary>
		/// Lets outside code raise GoodColourChanged with a brush's colour without touching the
		/// swatch selection.
		/// </summary>
		public void UpdateGoodColor(SolidColorBrush brush)
		{
			if (GoodColourChanged != null) { GoodColourChanged(this, brush.Color); }
		}

		#endregion Event Handling
	}
}
