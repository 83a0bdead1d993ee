/*
 * A colour picker control that keeps two SolidColorBrushes: a current colour shown in rectCurrent,
 * and a selected candidate shown in rectSelected. The candidate can come from sampling a pixel of
 * rectSource with the mouse, from 44 swatch radio buttons, from the RGB sliders or from a typed
 * hex code. Every route funnels into SetSelectedBrush, which repaints whichever of the ten slot
 * buttons rb1..rb10 is checked. Checking a slot makes its colour current. Apply sends the selected
 * colour to App.MWPMainWindow.SetWindowColour, and Cancel sends the current one back. CurrentBrush
 * must be set before any slider moves, because the slider handlers read it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for BorderColorPicker.xaml
    /// </summary>
    public partial class BorderColorPicker : UserControl
    {
        /// <summary>
        /// Baseline colour. Cancel restores it, and the slider handlers take their alpha from it;
        /// it must be a non-null SolidColorBrush.
        /// </summary>
        Brush currentBrush;
        /// <summary>
        /// Candidate colour that Apply sends and that txtbxCode_LostFocus reads back when the code
        /// box is emptied.
        /// </summary>
        Brush selectedBrush;
        RadioButton rb;
        /// <summary>
        /// Supplies the ten slot colours and check states; only InitializeSettings reads it.
        /// </summary>
        GeneralDisplaySettings displaySettings;

        #region Properties
        /// <summary>
        /// The setter runs SetCurrentBrush, so the sliders, code box and both preview rectangles
        /// refresh at once; a null or non-solid brush throws there.
        /// </summary>
        public Brush CurrentBrush
        {
            get { return currentBrush; }
            set 
            { 
                currentBrush = value;
                this.SetCurrentBrush(value);
            }
        }
        public RadioButton radioButton
        {
            get { return rb; }
            set { rb = value; }
        }
        public Brush SelectedBrush 
        { 
            get { return selectedBrush; } 
            set { selectedBrush = value; }
        }
        public GeneralDisplaySettings Settings
        {
            get { return displaySettings; }
            // Assigning settings repopulates the ten slots immediately; assigning null leaves them
            // unchanged.
            set { displaySettings = value; this.InitializeSettings(); }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Init Method
        /// </summary>
        private void SetCurrentBrush(Brush brush)
        {
            // The cast throws InvalidCastException for any non-solid brush, and a null brush fails
            // on the next line.
            SolidColorBrush scb = (SolidColorBrush)brush;
            Color color = scb.Color;
            // The field must be set before the sliders move, because each slider's ValueChanged
            // handler builds a colour from currentBrush. A changed slider fires its handler, so
            // moving from #FF000000 to #FF102030 selects #FF100000, then #FF102000, and finally
            // #FF102030.
            currentBrush = brush;
            sldrRed.Value = color.R;
            sldrGreen.Value = color.G;
            sldrBlue.Value = color.B;
            // Only the blue box is written here; the red and green boxes are filled by the slider
            // handlers when those sliders change.
            txtbxBlue.Text = color.B.ToString();
            txtbxCode.Text = color.ToString();
            // Both rectangles get the same brush, so no pending change is shown against the new
            // baseline.
            rectCurrent.Fill = brush;
            rectSelected.Fill = brush;
        }
        private void SetSelectedBrush(Brush brush)
        {
            // Same cast precondition as SetCurrentBrush.
            SolidColorBrush scb = (SolidColorBrush)brush;
            Color color = scb.Color;
            selectedBrush = brush;
            // Changing a slider re-enters this method through its ValueChanged handler with a
            // brush rebuilt from the sliders. selectedBrush can therefore end up as that rebuilt
            // brush: the argument's red, green and blue, but currentBrush's alpha.
            sldrRed.Value = color.R;
            txtbxRed.Text = color.R.ToString();
            sldrGreen.Value = color.G;
            txtbxGreen.Text = color.G.ToString();
            sldrBlue.Value = color.B;
            txtbxBlue.Text = color.B.ToString();
            // txtbxCode_KeyUp calls this while the user types. Rewriting the box would turn a
            // typed #102030 into #FF102030 mid-edit and move the caret.
            if (!txtbxCode.IsFocused)
            {
                txtbxCode.Text = color.ToString();
            }
            rectSelected.Fill = brush;

            // Every checked slot among rb1..rb10 takes the new colour, so the checked slot always
            // shows the latest selection.
            if (rb1.IsChecked.Value)
            {
                rb1.Background = brush;
            }
            if (rb2.IsChecked.Value)
            {
                rb2.Background = brush;
            }
            if (rb3.IsChecked.Value)
            {   
                rb3.Background = brush;
            }
            if (rb4.IsChecked.Value)
            {
                rb4.Background = brush;
            }
            if (rb5.IsChecked.Value)
            {
                rb5.Background = brush;
            }
            if (rb6.IsChecked.Value)
            {
                rb6.Background = brush;
            }
            if (rb7.IsChecked.Value)
            {
                rb7.Background = brush;
            }
            if (rb8.IsChecked.Value)
            {
                rb8.Background = brush;
            }
            if (rb9.IsChecked.Value)
            {
                rb9.Background = brush;
            }
            if (rb10.IsChecked.Value)
            {
                rb10.Background = brush;
            }
        }

        /// <summary>
        /// Control Methods
        /// </summary>
        public BorderColorPicker()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Makes the 44 swatches mutually exclusive by hand and never checks anything itself. A
        /// null or nameless argument clears all of them, a named one keeps only the swatch with
        /// that name, and a name matching none clears all.
        /// </summary>
        private void UncheckRadiobuttons(RadioButton rb)
        {
            string nm = "";

            if (rb != null)
            {
                nm = rb.Name;
            }
            
            // This branch covers the callers that pass null: mouse sampling and slot selection,
            // where no swatch produced the colour.
            if (String.IsNullOrEmpty(nm))
            {
                RdButton01.IsChecked = false;
                RdButton02.IsChecked = false;
                RdButton03.IsChecked = false;
                RdButton04.IsChecked = false;
                RdButton11.IsChecked = false;
                RdButton12.IsChecked = false;
                RdButton13.IsChecked = false;
                RdButton14.IsChecked = false;
                RdButton21.IsChecked = false;
                RdButton22.IsChecked = false;
                RdButton23.IsChecked = false;
                RdButton24.IsChecked = false;
                RdButton31.IsChecked = false;
                RdButton32.IsChecked = false;
                RdButton33.IsChecked = false;
                RdButton34.IsChecked = false;
                RdButton41.IsChecked = false;
                RdButton42.IsChecked = false;
                RdButton43.IsChecked = false;
                RdButton44.IsChecked = false;
                RdButton51.IsChecked = false;
                RdButton52.IsChecked = false;
                RdButton53.IsChecked = false;
                RdButton54.IsChecked = false;
                RdButton61.IsChecked = false;
                RdButton62.IsChecked = false;
                RdButton63.IsChecked = false;
                RdButton64.IsChecked = false;
                RdButton71.IsChecked = false;
                RdButton72.IsChecked = false;
                RdButton73.IsChecked = false;
                RdButton74.IsChecked = false;
                RdButton81.IsChecked = false;
                RdButton82.IsChecked = false;
                RdButton83.IsChecked = false;
                RdButton84.IsChecked = false;
                RdButton91.IsChecked = false;
                RdButton92.IsChecked = false;
                RdButton93.IsChecked = false;
                RdButton94.IsChecked = false;
                RdButton101.IsChecked = false;
                RdButton102.IsChecked = false;
                RdButton103.IsChecked = false;
                RdButton104.IsChecked = false;

            }
            else 
            {
                // Matching is by Name, not by reference; the parameter rb hides the field of the
                // same name.
                if (!RdButton01.Name.Equals(nm))
                    RdButton01.IsChecked = false;

                if (!RdButton02.Name.Equals(nm))
                    RdButton02.IsChecked = false;

                if (!RdButton03.Name.Equals(nm))
                    RdButton03.IsChecked = false;

                if (!RdButton04.Name.Equals(nm))
                    RdButton04.IsChecked = false;

                if (!RdButton11.Name.Equals(nm))
                    RdButton11.IsChecked = false;

                if (!RdButton12.Name.Equals(nm))
                    RdButton12.IsChecked = false;

                if (!RdButton13.Name.Equals(nm))
                    RdButton13.IsChecked = false;

                if (!RdButton14.Name.Equals(nm))
                    RdButton14.IsChecked = false;

                if (!RdButton21.Name.Equals(nm))
                    RdButton21.IsChecked = false;

                if (!RdButton22.Name.Equals(nm))
                    RdButton22.IsChecked = false;

                if (!RdButton23.Name.Equals(nm))
                    RdButton23.IsChecked = false;

                if (!RdButton24.Name.Equals(nm))
                    RdButton24.IsChecked = false;

                if (!RdButton31.Name.Equals(nm))
                    RdButton31.IsChecked = false;

                if (!RdButton32.Name.Equals(nm))
                    RdButton32.IsChecked = false;

                if (!RdButton33.Name.Equals(nm))
                    RdButton33.IsChecked = false;

                if (!RdButton34.Name.Equals(nm))
                    RdButton34.IsChecked = false;

                if (!RdButton41.Name.Equals(nm))
                    RdButton41.IsChecked = false;

                if (!RdButton42.Name.Equals(nm))
                    RdButton42.IsChecked = false;

                if (!RdButton43.Name.Equals(nm))
                    RdButton43.IsChecked = false;

                if (!RdButton44.Name.Equals(nm))
                    RdButton44.IsChecked = false;

                if (!RdButton51.Name.Equals(nm))
                    RdButton51.IsChecked = false;

                if (!RdButton52.Name.Equals(nm))
                    RdButton52.IsChecked = false;

                if (!RdButton53.Name.Equals(nm))
                    RdButton53.IsChecked = false;

                if (!RdButton54.Name.Equals(nm))
                    RdButton54.IsChecked = false;

                if (!RdButton61.Name.Equals(nm))
                    RdButton61.IsChecked = false;

                if (!RdButton62.Name.Equals(nm))
                    RdButton62.IsChecked = false;

                if (!RdButton63.Name.Equals(nm))
                    RdButton63.IsChecked = false;

                if (!RdButton64.Name.Equals(nm))
                    RdButton64.IsChecked = false;

                if (!RdButton71.Name.Equals(nm))
                    RdButton71.IsChecked = false;

                if (!RdButton72.Name.Equals(nm))
                    RdButton72.IsChecked = false;

                if (!RdButton73.Name.Equals(nm))
                    RdButton73.IsChecked = false;

                if (!RdButton74.Name.Equals(nm))
                    RdButton74.IsChecked = false;

                if (!RdButton81.Name.Equals(nm))
                    RdButton81.IsChecked = false;

                if (!RdButton82.Name.Equals(nm))
                    RdButton82.IsChecked = false;

                if (!RdButton83.Name.Equals(nm))
                    RdButton83.IsChecked = false;

                if (!RdButton84.Name.Equals(nm))
                    RdButton84.IsChecked = false;

                if (!RdButton91.Name.Equals(nm))
                    RdButton91.IsChecked = false;

                if (!RdButton92.Name.Equals(nm))
                    RdButton92.IsChecked = false;

                if (!RdButton93.Name.Equals(nm))
                    RdButton93.IsChecked = false;

                if (!RdButton94.Name.Equals(nm))
                    RdButton94.IsChecked = false;

                if (!RdButton101.Name.Equals(nm))
                    RdButton101.IsChecked = false;

                if (!RdButton102.Name.Equals(nm))
                    RdButton102.IsChecked = false;

                if (!RdButton103.Name.Equals(nm))
                    RdButton103.IsChecked = false;

                if (!RdButton104.Name.Equals(nm))
                    RdButton104.IsChecked = false;
            }
        }

        #region Event handlers
        private void Rectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking takes the pixel under the pointer in rectSource as the selection and clears
            // the swatches, since the colour did not come from one.
            SolidColorBrush scb = new SolidColorBrush(this.GetColor());
            this.SetSelectedBrush(scb);
            this.UncheckRadiobuttons(null);
        }
        private void rectSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging with the left button held keeps sampling, so the preview follows the
            // pointer.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SolidColorBrush scb = new SolidColorBrush(this.GetColor());
                this.SetSelectedBrush(scb);
                this.UncheckRadiobuttons(null);
            }
        }
        private Color GetColor()
        {
            // White is returned whenever the pointer falls outside the rendered bitmap.
            Color color = Colors.White;
            Point p = Mouse.GetPosition(rectSource);
            // Renders at 96 DPI, so one bitmap pixel equals one device-independent unit and the
            // mouse position indexes pixels directly; the sizes are truncated to whole pixels.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)rectSource.ActualWidth, (int)rectSource.ActualHeight, 96, 96, PixelFormats.Default);
            rtb.Render(rectSource);
            // Only the upper bounds are checked; X or Y equal to the truncated width or height
            // counts as outside.
            if ((p.X < rtb.PixelWidth) && (p.Y < rtb.PixelHeight))
            {
                CroppedBitmap cb = new CroppedBitmap(rtb, new Int32Rect((int)p.X, (int)p.Y, 1, 1));
                byte[] rgb = new byte[4];
                // One pixel copied with a 4-byte stride arrives in blue, green, red, alpha order.
                // Bytes 35 42 DE FF (hex) therefore become R=DE, G=42, B=35.
                cb.CopyPixels(rgb, 4, 0);
                // Alpha is forced to 255, so sampled colours are always opaque.
                color = Color.FromArgb(255, rgb[2], rgb[1], rgb[0]);
            }
            return color;
        }

        /// <summary>
        /// A swatch's Background becomes the selection, and only the swatch that raised the event
        /// stays checked.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;

            if (rb != null)
            {
                 Brush brush = rb.Background;
                 this.SetSelectedBrush(brush);
                 this.UncheckRadiobuttons(rb);
            }
        }

        private void sldrRed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            txtbxRed.Text = sldrRed.Value.ToString();
            // The colour starts from currentBrush so its alpha survives, and this throws if
            // currentBrush is unset. With currentBrush #80FFFFFF and sliders 16, 32, 48, the
            // result is #80102030.
            Color color = ((SolidColorBrush)currentBrush).Color;
            color.R = (byte)sldrRed.Value;
            color.B = (byte)sldrBlue.Value;
            color.G = (byte)sldrGreen.Value;
            Brush b = new SolidColorBrush(color);
            this.SetSelectedBrush(b);
        }
        private void sldrGreen_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            txtbxGreen.Text = sldrGreen.Value.ToString();
            // The green and blue handlers also refresh the red box, which SetCurrentBrush does not
            // write.
            txtbxRed.Text = sldrRed.Value.ToString();
            Color color = ((SolidColorBrush)currentBrush).Color;
            color.R = (byte)sldrRed.Value;
            color.B = (byte)sldrBlue.Value;
            color.G = (byte)sldrGreen.Value;
            Brush b = new SolidColorBrush(color);
            this.SetSelectedBrush(b);
        }
        private void sldrBlue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            txtbxBlue.Text = sldrBlue.Value.ToString();
            txtbxRed.Text = sldrRed.Value.ToString();
            Color color = ((SolidColorBrush)currentBrush).Color;
            color.R = (byte)sldrRed.Value;
            color.B = (byte)sldrBlue.Value;
            color.G = (byte)sldrGreen.Value;
            Brush b = new SolidColorBrush(color);
            this.SetSelectedBrush(b);
        }
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {            
            // Apply does not change currentBrush, so a later Cancel still returns the window to
            // the colour the picker started with.
            if(App.MWPMainWindow != null) 
            {                
                App.MWPMainWindow.SetWindowColour(selectedBrush);                
            }
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPMainWindow != null)
            {
                // The reset is inside the null check, so without a main window the display keeps
                // the unapplied selection. The slider events raised here rebuild selectedBrush
                // from the current colour.
                this.SetCurrentBrush(currentBrush);
                App.MWPMainWindow.SetWindowColour(currentBrush);
            }
        }

        private void txtbxCode_KeyUp(object sender, KeyEventArgs e)
        {
            
            // Seven characters fits #RRGGBB and nine fits #AARRGGBB. ColorConverter makes the
            // short form opaque, so #102030 becomes #FF102030.
            if ((txtbxCode.Text.Length == 7) ||(txtbxCode.Text.Length == 9)) 
            {
                if (txtbxCode.Text[0] == '#')
                {
                    try
                    {
                        // A malformed code such as #GG0000 raises FormatException, which is
                        // swallowed and leaves the previous selection; other exception types still
                        // propagate.
                        SolidColorBrush sb = new SolidColorBrush((Color)ColorConverter.ConvertFromString(txtbxCode.Text));
                        this.SetSelectedBrush(sb);
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            
        }

        /// <summary>
        /// Only restricts hex keys pressed with Shift and returns true for every other key, letters
        /// beyond F included. For the first character, Shift is accepted only with the top-row 3
        /// key; NumPad3 with Shift is rejected.
        /// </summary>
        private Boolean IsKeyAllowed(Key key, bool first)
        {            
            if (first)
            {
                if ((key == Key.D0 || key == Key.NumPad0) || (key == Key.D1 || key == Key.NumPad1) || (key == Key.D2 || key == Key.NumPad2)
                    || (key == Key.D3 || key == Key.NumPad3) || (key == Key.D4 || key == Key.NumPad4) || (key == Key.D5 || key == Key.NumPad5)
                    || (key == Key.D6 || key == Key.NumPad6) || (key == Key.D7 || key == Key.NumPad7) || (key == Key.D8 || key == Key.NumPad8)
                    || (key == Key.D9 || key == Key.NumPad9) || (key == Key.A) || (key == Key.B) || (key == Key.C) || (key == Key.D) || (key == Key.E) || (key == Key.F))
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {//allow only the #
                        if (key != Key.D3)
                            return false;
                    }
                }
            }
            else
            {
                // After the first character, Shift is allowed only with A to F, so shifted digits,
                // which produce symbols, are rejected.
                if ((key == Key.D0 || key == Key.NumPad0) || (key == Key.D1 || key == Key.NumPad1) || (key == Key.D2 || key == Key.NumPad2) 
                    || (key == Key.D3 || key == Key.NumPad3) || (key == Key.D4 || key == Key.NumPad4) || (key == Key.D5 || key == Key.NumPad5) 
                    || (key == Key.D6 || key == Key.NumPad6) || (key == Key.D7 || key == Key.NumPad7) || (key == Key.D8 || key == Key.NumPad8) 
                    || (key == Key.D9 || key == Key.NumPad9) || (key == Key.A) || (key == Key.B) || (key == Key.C) || (key == Key.D) || (key == Key.E) || (key == Key.F))
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (key != Key.A && key != Key.B && key != Key.C && key != Key.D && key != Key.E && key != Key.F)
                            return false;
                    }
                }
            }
            return true;
        }

        private void txtbxCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (!String.IsNullOrEmpty(txtbxCode.Text))
            {
                // Once the text has nine characters, the longest #AARRGGBB form, every key
                // reaching this handler is marked handled.
                if (txtbxCode.Text.Length >= 9)
                {
                    e.Handled = true;
                }
                else if (!this.IsKeyAllowed(e.Key, false))
                {
                    e.Handled = true;
                }
            }
            else
            {
                // An empty box is judged under the first-character rules.
                if (!this.IsKeyAllowed(e.Key, true))
                {
                    e.Handled = true;
                }
            }
        }

        private void txtbxCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void txtbxCode_LostFocus(object sender, RoutedEventArgs e)
        {
            // An emptied box is refilled from selectedBrush, which must then be a non-null
            // SolidColorBrush.
            if (String.IsNullOrEmpty(txtbxCode.Text))
            {
                SolidColorBrush scb = (SolidColorBrush)selectedBrush;
                Color color = scb.Color;
                txtbxCode.Text = color.ToString();
            }
        }

        #endregion

        #region Display Settings

        /// <summary>
        /// Copies each RdoBorderColourN's background and check state onto rbN, pairing them by
        /// number.
        /// </summary>
        public void InitializeSettings()
        {
            // set the radio buttons
            if (displaySettings != null)
            {
                rb1.Background = displaySettings.RdoBorderColour1.Background;
                rb1.IsChecked = displaySettings.RdoBorderColour1.IsChecked;
                rb2.Background = displaySettings.RdoBorderColour2.Background;
                rb2.IsChecked = displaySettings.RdoBorderColour2.IsChecked;
                rb3.Background = displaySettings.RdoBorderColour3.Background;
                rb3.IsChecked = displaySettings.RdoBorderColour3.IsChecked;
                rb4.Background = displaySettings.RdoBorderColour4.Background;
                rb4.IsChecked = displaySettings.RdoBorderColour4.IsChecked;
                rb5.Background = displaySettings.RdoBorderColour5.Background;
                rb5.IsChecked = displaySettings.RdoBorderColour5.IsChecked;
                rb6.Background = displaySettings.RdoBorderColour6.Background;
                rb6.IsChecked = displaySettings.RdoBorderColour6.IsChecked;
                rb7.Background = displaySettings.RdoBorderColour7.Background;
                rb7.IsChecked = displaySettings.RdoBorderColour7.IsChecked;
                rb8.Background = displaySettings.RdoBorderColour8.Background;
                rb8.IsChecked = displaySettings.RdoBorderColour8.IsChecked;
                rb9.Background = displaySettings.RdoBorderColour9.Background;
                rb9.IsChecked = displaySettings.RdoBorderColour9.IsChecked;
                rb10.Background = displaySettings.RdoBorderColour10.Background;
                rb10.IsChecked = displaySettings.RdoBorderColour10.IsChecked;
            }
        }
        private void WindowColourRB_Checked(object sender, RoutedEventArgs e)
        {
            if (sender != null)
            {
                // A checked slot's colour becomes the current colour; the slider events from
                // SetCurrentBrush also make it the selected one. The swatches are cleared first,
                // since the colour came from a slot.
                Brush brush = (sender as RadioButton).Background;
                this.UncheckRadiobuttons(null); 
                this.SetCurrentBrush(brush);
            }
        }
        #endregion

        /// <summary>
        /// Restores only the checked slot to its fixed default and makes that the current colour;
        /// if no slot is checked, nothing changes. IsChecked.Value throws if a slot's IsChecked is
        /// null.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            Color color1 = (Color)ColorConverter.ConvertFromString("#FF010F34");//blue
            Color color2 = (Color)ColorConverter.ConvertFromString("#FFDE4235");// red
            Color color3 = (Color)ColorConverter.ConvertFromString("#FFF08638");// orange
            Color color4 = (Color)ColorConverter.ConvertFromString("#FFF0D03E");//yellow
            Color color5 = (Color)ColorConverter.ConvertFromString("#FF6EC16D");//green
            Color color6 = (Color)ColorConverter.ConvertFromString("#FF1F9F80");//cyan
            Color color7 = (Color)ColorConverter.ConvertFromString("#FF3CB2F4");//deep sky blue
            Color color8 = (Color)ColorConverter.ConvertFromString("#FF5D72DE");//little blue
            Color color9 = (Color)ColorConverter.ConvertFromString("#FF9F64B4");// purple
            Color color10 = (Color)ColorConverter.ConvertFromString("#FFDF71CE");// pink

            // The checks run in slot order, so if several slots are checked, the highest-numbered
            // one ends up as the current colour.
            if (rb1.IsChecked.Value)
            {
                rb1.Background = new SolidColorBrush(color1);
                this.SetCurrentBrush(rb1.Background);
            }
            if (rb2.IsChecked.Value)
            {
                rb2.Background = new SolidColorBrush(color2);
                this.SetCurrentBrush(rb2.Background);
            }
            if (rb3.IsChecked.Value) 
            {
                rb3.Background = new SolidColorBrush(color3);
                this.SetCurrentBrush(rb3.Background);
            }
            if (rb4.IsChecked.Value) 
            {
                rb4.Background = new SolidColorBrush(color4);
                this.SetCurrentBrush(rb4.Background);
            }
            if (rb5.IsChecked.Value) 
            {
                rb5.Background = new SolidColorBrush(color5);
                this.SetCurrentBrush(rb5.Background);
            }
            if (rb6.IsChecked.Value) 
            {
                rb6.Background = new SolidColorBrush(color6);
                this.SetCurrentBrush(rb6.Background);
            }
            if (rb7.IsChecked.Value) 
            {
                rb7.Background = new SolidColorBrush(color7);
                this.SetCurrentBrush(rb7.Background);
            }
            if (rb8.IsChecked.Value) 
            {
                rb8.Background = new SolidColorBrush(color8);
                this.SetCurrentBrush(rb8.Background);
            }
            if (rb9.IsChecked.Value) 
            {
                rb9.Background = new SolidColorBrush(color9);
                this.SetCurrentBrush(rb9.Background);
            }
            if (rb10.IsChecked.Value)
            {
                rb10.Background = new SolidColorBrush(color10);
                this.SetCurrentBrush(rb10.Background);
            }
        }

        #endregion
    }
}
