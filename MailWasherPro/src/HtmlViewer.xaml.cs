using mshtml;
using System;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;

#pragma warning disable CS1591

namespace MailWasherPro;

public partial class HtmlViewer : Window
{
    // Constructor
    public HtmlViewer()
    {
        InitializeComponent();

        // Bind to Language File
        this.BindToLanguageFile();
    }

    // Bind Language to Form
    public void BindToLanguageFile()
    {

    }

    #region Custom Non-Client Area
    private IntPtr windowHandle;
    private bool aeroEnabled;

    public void LoadHtmlContent(string html, bool showRemoteContent)
    {
        // Remove the scripts
        this.loadedContent = RemoveScript(html);

        bool contentStripped = false;
        var strippedContent = showRemoteContent ? loadedContent :
            StripRemoteContent(loadedContent, out contentStripped);
        // Show/hide button
        BdrBlocked.Visibility = showRemoteContent || !contentStripped ? Visibility.Collapsed : Visibility.Visible;

        Browser.NavigateToString(strippedContent);
    }

    private string RemoveScript(string html)
    {
        html = System.Text.RegularExpressions.Regex.Replace(html, @"(?<=<[^>]*[\s/""'])on(?=\w+\s*=)", "data-blocked-on",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
        html = System.Text.RegularExpressions.Regex.Replace(html, @"\b(?:java|vb)script\s*:", "blocked:",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
        var matches = System.Text.RegularExpressions.Regex.Matches(html, @"<script[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
        var sb = new System.Text.StringBuilder();
        if (matches.Count > 0)
        {
            int pos = 0;
            int cut = -1;
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (match.Index < pos) continue;
                cut = -1;
                sb.Append(html.Substring(pos, match.Index - pos));
                // Self closing script tag
                if (match.Value.EndsWith("/>"))
                {
                    cut = match.Index + match.Length;
                }
                else
                {
                    cut = html.IndexOf("</script>", match.Index + match.Length, StringComparison.OrdinalIgnoreCase);
                    if (cut > -1)
                    {
                        cut += "</script>".Length;
                    }
                }

                if (cut > -1)
                {
                    pos = cut;
                }
                else
                {
                    pos = match.Index + match.Length;
                }
            }

            if (pos < html.Length) sb.Append(html.Substring(pos));
            return sb.ToString();
        }

        return html;
    }

    // Un-remoted content, because IE does what MW doesn't
    private string StripRemoteContent(string html, out bool changed)
    {
        var len = html.Length;
        html = System.Text.RegularExpressions.Regex.Replace(html, @"src(?=\s*=)|\burl(?=\s*\()", "$0_",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
        changed = html.Length != len;
        return html;
    }

    string loadedContent;

    public void LoadHtmlStream(Stream html)
    {
        Browser.NavigateToStream(html);

        var doc = Browser.Document;
    }

    #region Interop
    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        //Get Window Handle
        this.windowHandle = new WindowInteropHelper(this).Handle;

        //Check for WinVista or higher
        if (Environment.OSVersion.Version.Major >= 6)
        {
            this.aeroEnabled = PreviewPopup.DwmIsCompositionEnabled();
        }

        //If Aero is disabled, subclass the window to manage the aero border and button visibility.
        if (!this.aeroEnabled)
        {
            //Add WindowProc hook
            HwndSource hwndSource = HwndSource.FromHwnd(this.windowHandle);
            hwndSource.AddHook(WindowProc);

            //Redraw window, to ensure that the window frame is rendered properly.
            PreviewPopup.RECT rect = new PreviewPopup.RECT();
            PreviewPopup.GetWindowRect(this.windowHandle, ref rect);
            PreviewPopup.SetWindowPos(this.windowHandle, IntPtr.Zero, rect.left, rect.top, rect.Width, rect.Height,
                PreviewPopup.SWP.SWP_FRAMECHANGED);

            //Init the custom window frame control
            InitNonClientControls();
        }
        else
        {
            HideNonClientControls();
        }
    }

    /// <summary>
    /// Hides the standard window frame controls, and sets the appropriate mouse cursors for the custom window frame controls.
    /// </summary>
    private void InitNonClientControls()
    {
        //Calculate default window border and caption sizes
        double leftRightBorderThickness = SystemParameters.ResizeFrameVerticalBorderWidth;
        double topBottomBorderThickness = SystemParameters.ResizeFrameHorizontalBorderHeight;

        //Set the thickness of the edge, corner and titlebar controls
        this.ThumbResizeN.Height = this.ThumbResizeS.Height = topBottomBorderThickness;
        this.ThumbResizeW.Width = this.ThumbResizeE.Width = leftRightBorderThickness;
        this.ThumbResizeSE.Width = this.ThumbResizeSW.Width = this.ThumbResizeNE.Width = this.ThumbResizeNW.Width =
            leftRightBorderThickness;
        this.ThumbResizeSE.Height = this.ThumbResizeSW.Height = this.ThumbResizeNE.Height = this.ThumbResizeNW.Height =
            topBottomBorderThickness;

        //Set the cursors of the edge, corner controls.
        this.ThumbResizeE.Cursor = this.ThumbResizeN.Cursor = this.ThumbResizeNE.Cursor = this.ThumbResizeNW.Cursor =
            this.ThumbResizeS.Cursor = this.ThumbResizeSE.Cursor = this.ThumbResizeSW.Cursor = this.ThumbResizeW.Cursor =
                null;

        //If aero borders are enabled, use transparent controls as the default.  The system will render the DWM (Aero) border.
        if (this.aeroEnabled)
        {
            this.StkPnlWindowButtons.Visibility = Visibility.Hidden;
            this.ThumbResizeW.Style = this.ThumbResizeSW.Style = this.ThumbResizeS.Style = this.ThumbResizeSE.Style =
                this.ThumbResizeN.Style = this.ThumbResizeNW.Style = this.ThumbResizeNE.Style = this.ThumbResizeE.Style =
                    this.FindResource("ThumbStyleWindowResizeTransparent") as Style;
            if (WindowGripper.Tag == null)
            {
                WindowGripper.Tag = WindowGripper.Background;
            }

            WindowGripper.Background = null;
            GrdRoot.Background = null; // Make the main grid transparent to ensure the captions animate in sync.
        }
    }

    /// <summary>
    /// Hides all standard window frame controls when DWM is disabled.
    /// </summary>
    private void HideNonClientControls()
    {
        this.ThumbResizeN.Visibility = this.ThumbResizeS.Visibility = Visibility.Collapsed;
        this.ThumbResizeW.Visibility = this.ThumbResizeE.Visibility = Visibility.Collapsed;
        this.ThumbResizeSE.Visibility = this.ThumbResizeSW.Visibility = this.ThumbResizeNE.Visibility =
            this.ThumbResizeNW.Visibility = Visibility.Collapsed;
        this.StkPnlWindowButtons.Visibility = Visibility.Collapsed;
        this.WindowGripper.Visibility = Visibility.Collapsed;
        this.GrdTitleBar.Height = 0;
    }

    /// <summary>
    /// Provides a hook to subclass the window messages (WndProc).
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        IntPtr returnval = IntPtr.Zero;
        IntPtr lresult;
        bool callDef;

        switch ((PreviewPopup.WM)msg)
        {
            //Set the window activation state when it is changed
            case PreviewPopup.WM.WM_ACTIVATE:
                if ((int)wParam != PreviewPopup.WA_INACTIVE)
                    Window_Activated();
                else
                    Window_Deactivated();
                if (!aeroEnabled) //If DWM is NOT enabled, we need to manually redraw the window non-client area.
                    PreviewPopup.RedrawWindow(windowHandle, IntPtr.Zero, IntPtr.Zero,
                        PreviewPopup.RDW.UPDATENOW | PreviewPopup.RDW.INVALIDATE | PreviewPopup.RDW.ALLCHILDREN);
                break;

            //Used to dynamically modify the custom non-client area parameters.
            case PreviewPopup.WM.WM_NCCALCSIZE:

                //Determine whether to suppress default processing.
                if ((int)wParam == PreviewPopup.TRUE)
                    handled = true;
                break;

            //Determines which portion of the window the mouse cursor is over.  This is used to perform exception handling for the extended window frame.
            case PreviewPopup.WM.WM_NCHITTEST:

                //Setup our call to DefWindowProc
                callDef = true;
                if (aeroEnabled)
                {
                    callDef = !PreviewPopup.DwmDefWindowProc(hwnd, msg, wParam, lParam, out lresult);
                    if (!callDef)
                    {
                        handled = true;
                        returnval = lresult;
                    }
                }

                //If DwmDefWindowProc did not return a value, continue processing
                if (callDef)
                {
                    returnval = new IntPtr(this.PerformNCAHitTest(hwnd, unchecked((int)lParam.ToInt64())));
                    handled = true;
                }

                break;


            //Suppresses the default non-client painting when DWM is disabled.
            case PreviewPopup.WM.WM_NCPAINT:
                if (!aeroEnabled)
                {
                    handled = true;
                }

                break;
        }

        return returnval;
    }

    /// <summary>
    /// <para>Performs non-client area hit test to determine which portion of the window the mouse is over.</para>
    /// <para>If DWM is enabled, we need to manually handle the hit testing for elements in the extended window frame.</para>
    /// </summary>
    private int PerformNCAHitTest(IntPtr hwnd, int lParam)
    {
        var ptLParamX = PreviewPopup.LoWord(lParam);
        var ptLparamY = PreviewPopup.HiWord(lParam);

        //Read the current screen position of the hittest, and normalize it to relative to the window (i.e. accomodating for screen scaling)
        PreviewPopup.RECT rcScreenRect = new PreviewPopup.RECT();
        PreviewPopup.GetWindowRect(this.windowHandle, ref rcScreenRect);

        if (ptLParamX > 0x7FFF) ptLParamX -= 0x10000;
        if (ptLparamY > 0x7FFF) ptLparamY -= 0x10000;

        ptLParamX -= rcScreenRect.left;
        ptLparamY -= rcScreenRect.top;

        //Check whether the cursor is over the gripper. Note that scaling needs to be taken into account when coordinate checking since
        //framework elements scale internally to the screen, so if DPI is increased, (e.g.) local coordinate (16,16) might actually be rendered at (20,20).
        var hitTest = PreviewPopup.WM_NCHITTEST.HTCLIENT;

        if (CoordinateWithinElement(this.ImgSoapIcon, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTMENU;
        else if (CoordinateWithinElement(this.WindowGripper, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTCAPTION;
        else if (CoordinateWithinElement(this.ThumbResizeE, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTRIGHT;
        else if (CoordinateWithinElement(this.ThumbResizeN, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTTOP;
        else if (CoordinateWithinElement(this.ThumbResizeNE, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTTOPRIGHT;
        else if (CoordinateWithinElement(this.ThumbResizeNW, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTTOPLEFT;
        else if (CoordinateWithinElement(this.ThumbResizeS, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTBOTTOM;
        else if (CoordinateWithinElement(this.ThumbResizeSE, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTBOTTOMRIGHT;
        else if (CoordinateWithinElement(this.ThumbResizeSW, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTBOTTOMLEFT;
        else if (CoordinateWithinElement(this.ThumbResizeW, ptLParamX, ptLparamY))
            hitTest = PreviewPopup.WM_NCHITTEST.HTLEFT;

        return (int)hitTest;
    }

    // Transforms local element points from client to window coordinates, and checks whether the point lies within the scaled element bounds
    private bool CoordinateWithinElement(FrameworkElement element, double x, double y)
    {
        var r1 = element.TransformToAncestor(this).Transform(new Point(0, 0));
        var scaledRect = new Rect(r1.X * App.DPIScaleX, r1.Y * App.DPIScaleY, element.ActualWidth * App.DPIScaleX,
            element.ActualHeight * App.DPIScaleY);
        return scaledRect.Contains(x, y);
    }
    #endregion

    #region Window Events

    /// <summary>
    /// Update the window state when focused
    /// </summary>
    private void Window_Activated()
    {
        //Show window active borders, only when DWM is disabled
        if (!aeroEnabled)
        {
            WindowGripper.Opacity = Btn_Close_Window.Opacity = Btn_Max_Window.Opacity = Btn_Min_Window.Opacity =
                this.ThumbResizeN.Opacity = this.ThumbResizeE.Opacity = this.ThumbResizeNE.Opacity =
                    this.ThumbResizeNW.Opacity = this.ThumbResizeS.Opacity = this.ThumbResizeSE.Opacity =
                        this.ThumbResizeSW.Opacity = this.ThumbResizeW.Opacity = 1;

            if (StkPnlWindowButtons.Tag != null)
            {
                StkPnlWindowButtons.Background = (Brush)StkPnlWindowButtons.Tag;
            }
        }
    }

    /// <summary>
    /// Update the window state when focus is lost
    /// </summary>
    private void Window_Deactivated()
    {
        //Change opacity of various window elements
        if (!aeroEnabled)
        {
            WindowGripper.Opacity = Btn_Close_Window.Opacity = Btn_Max_Window.Opacity = Btn_Min_Window.Opacity =
                this.ThumbResizeN.Opacity = this.ThumbResizeE.Opacity = this.ThumbResizeNE.Opacity =
                    this.ThumbResizeNW.Opacity = this.ThumbResizeS.Opacity = this.ThumbResizeSE.Opacity =
                        this.ThumbResizeSW.Opacity = this.ThumbResizeW.Opacity = .7;

            // These buttons will be focusable so we don't have empty-area hit-testing issues
            if (StkPnlWindowButtons.Tag == null)
            {
                StkPnlWindowButtons.Tag = StkPnlWindowButtons.Background;
            }

            StkPnlWindowButtons.Background = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Update the window state after it has transition to a new state
    /// </summary>
    private void Window_StateChanged(object sender, EventArgs e)
    {
        //Update the state of the maximize button - the button is not bound between states.
        if (this.WindowState == WindowState.Maximized)
            Btn_Max_Window.IsChecked = true;
        else
            Btn_Max_Window.IsChecked = false;
    }
    #endregion

    #region Keyboard
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        //Close the window if the user presses Escape.
        if (e.Key == Key.Escape) Close();
    }
    #endregion
    

    //Minimize button
    private void Btn_Min_Window_Click(object sender, RoutedEventArgs e)
    {
        this.WindowState = System.Windows.WindowState.Minimized;
    }

    //Maximize button
    private void Btn_Max_Window_Click(object sender, RoutedEventArgs e)
    {
        this.WindowState = this.WindowState == System.Windows.WindowState.Normal ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
    }

    //Close button
    private void Btn_Close_Window_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        if (e.Uri != null)
        {
            e.Cancel = true;
            var frag = e.Uri.Fragment;
            if (string.IsNullOrEmpty(e.Uri.Host) && !string.IsNullOrEmpty(frag) && frag.StartsWith("#"))
            {
                var elements = ((IHTMLDocument3)Browser.Document).getElementsByName(frag.Substring(1));
                foreach (IHTMLElement element in elements)
                {
                    element.scrollIntoView(Type.Missing);
                    break;
                }
            }
            else
            {
                App.OpenWebLink(e.Uri.OriginalString);
            }
        }
    }

    private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
    {

    }

    private void BtnShowBlocked_Click(object sender, RoutedEventArgs e)
    {
        if (loadedContent != null)
            LoadHtmlContent(loadedContent, true);
    }
}
#endregion

#pragma warning restore CS1591
