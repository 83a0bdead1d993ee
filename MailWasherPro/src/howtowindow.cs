/*
 * Shows a tutorial video in a WPF window that hosts a WebView2 control, with the title, startup
 * checkbox and learn-more text read from the language file. When the window loads, it sizes the
 * browser for the display scale and follows a fixed tutorial address through up to three HEAD
 * requests. It then either builds a fixed YouTube embed page, or downloads the landing page and
 * wraps that page's first iframe source in a local HTML page. InitBrowser initialises the browser
 * with a shared environment, and the initialisation-completed handler arms a one-shot timer. The
 * timer's callback runs on the main dispatcher, resizes the page to the control and navigates to
 * it. Browser process failures either rebuild the control or reload it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using System.Net;
using System.Text.RegularExpressions;

using System.Reflection;
using System.Dynamic;

using FTBridge;
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for HowToWindow.xaml
    /// </summary>
    public partial class HowToWindow : Window
    {
        #region Instance vars

        /// <summary>
        /// Section of the language file under which every string of this window is looked up.
        /// </summary>
        private const string LanguageXMLSection = "Language/HowToDemo";

        /// <summary>
        /// One-shot timer that delays navigation until the browser is ready. InitBrowser creates it
        /// disarmed, WebView2 initialisation completion arms it for 20 ms, and its callback disarms
        /// it again.
        /// </summary>
        private Timer webviewTimer = null;

        // Used to disable all JavaScript error messages
        private const string DisableScriptError = "function noError() { return true; } window.onerror = noError;";

        /// <summary>
        /// Base video area in device-independent units, before Window_Loaded adjusts it for the
        /// display scale.
        /// </summary>
        private static int defaultVideoBrowserWidth = 960;
        private static int defaultVideoBrowserHeight = 540;
        /// <summary>
        /// Read by the timer callback: while it is false, the iframe source is pulled out of
        /// videoHtml and rewrapped at the control's size. It is static, so every instance of the
        /// window shares it.
        /// </summary>
        private static bool YoutubeUsed = false;

        #endregion

        #region Constructor
        public HowToWindow()
        {
            this.InitializeComponent();
            // Texts are bound after InitializeComponent, because the named controls exist only
            // once the XAML has been loaded.
            BindToLanguageFile();
        }

        #endregion
        #region Properties

        /// <summary>
        /// Mirrors the startup checkbox. Reading it throws if the checkbox is in its indeterminate
        /// (null) state, because Nullable.Value is used.
        /// </summary>
        public bool PlayOnStartup
        {
            get { return ChkBxPlayAtStartup.IsChecked.Value; }
            set { ChkBxPlayAtStartup.IsChecked = value; }
        }

        #endregion

        #region Private Methods

        public void BindToLanguageFile()
        {
            // Tips & Tricks
            this.Title = App.FindLanguageStringUppercase(LanguageXMLSection, "Title");
            this.LblTitle.Content = Title;
            ChkBxPlayAtStartup.Content = App.FindLanguageString(LanguageXMLSection, "PlayAtStartup", "@Text");

            // Learn More text
            string linkTag = "[$Link]";
            string LearnMoreText = App.FindLanguageString(LanguageXMLSection, "LearnMore");
            int linkIndex = LearnMoreText.IndexOf(linkTag);

            // Without the token none of the three text blocks is set, so they keep whatever the
            // XAML gave them.
            if (linkIndex > -1)
            {
                int afterLinkIndex = linkIndex + linkTag.Length;

                TxtBlkLearnMoreLink.Text = App.FindLanguageString(LanguageXMLSection, "LearnMore", "@LinkText");
                TxtBlkLearnMorePrefix.Text = LearnMoreText.Substring(0, linkIndex);
                // When the token ends the string, afterLinkIndex equals its length and the suffix
                // is cleared to null.
                TxtBlkLearnMoreSuffix.Text = (afterLinkIndex < LearnMoreText.Length) ? LearnMoreText.Substring(afterLinkIndex) : null;
            }
        }

        /// <summary>
        /// Walks HTTP redirects from Url with HEAD requests and returns the address that answers
        /// 200, or another non-redirect status. It stops early at a YouTube address. A null or
        /// blank Url is returned unchanged.
        /// </summary>
        private string GetRedirectedUrl(string Url)
        {
            if (string.IsNullOrWhiteSpace(Url))
            {
                return Url;
            }

            // The do-while tests redirects-- after each pass: 2 > 0, then 1 > 0, then 0 > 0 fails.
            // That allows at most three requests.
            int redirects = 2;
            string finalUrl = Url;
            HttpWebResponse response = null;

            do
            {
                if (finalUrl != null)
                {
                    // A YouTube address is returned without being requested; Window_Loaded detects
                    // it and builds its own embed page.
                    if (finalUrl.IndexOf("youtube.com", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        break;
                    }
                }

                try
                {
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(finalUrl);
                    request.Method = "HEAD";
                    // Redirects are followed by hand, one hop per pass, so each Location can be
                    // checked for YouTube before it is requested.
                    request.AllowAutoRedirect = false;
                    response = (HttpWebResponse)request.GetResponse();

                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            return finalUrl;
                        case HttpStatusCode.Moved:
                        case HttpStatusCode.Redirect:
                        case HttpStatusCode.RedirectMethod:
                        case HttpStatusCode.TemporaryRedirect:
                            finalUrl = response.Headers["Location"];
                            if (finalUrl == null)
                                return Url;

                            if (finalUrl.IndexOf("://", StringComparison.Ordinal) == -1)
                            {
                                Uri uri = new Uri(request.RequestUri, finalUrl);
                                finalUrl = uri.ToString();
                            }
                            break;
                        default:
                            // Any other status that GetResponse returns without throwing ends the
                            // walk with the address that produced it.
                            return finalUrl;
                    }
                }
                catch (WebException)
                {
                    // Request failures, including error statuses that GetResponse throws as
                    // WebException, fall back to the starting address.
                    return Url;
                }
                catch
                {
                    // Any other exception yields null. Window_Loaded then skips its YouTube check,
                    // and GetVideoIframe returns the null unchanged, so no page is shown.
                    return null;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }
            } while (redirects-- > 0);

            // Reached when the last allowed hop still redirects; the Location that was not yet
            // requested is returned.
            return finalUrl;
        }

        /// <summary>
        /// Downloads the body of Url with a GET and returns it as a string. It returns an empty
        /// string if the request fails or the status is not OK. A null or blank Url is returned
        /// unchanged.
        /// </summary>
        private string GetVideoIframe(string Url)
        {
            if (string.IsNullOrWhiteSpace(Url))
            {
                return Url;
            }
            string sResult = "";

            try
            {         
                // ServicePointManager settings are process-wide, so they also apply to later
                // HttpWebRequests in the application, including the HEAD requests of the next
                // load.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 9999;

                HttpWebRequest myReq = (HttpWebRequest)HttpWebRequest.Create(Url);
                HttpWebResponse response = (HttpWebResponse)myReq.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream stream = response.GetResponseStream();
                    StreamReader readStream = null;

                    // The charset from the response header is used when present; otherwise
                    // StreamReader falls back to its default detection.
                    if (response.CharacterSet == null)
                        readStream = new StreamReader(stream);
                    else
                        readStream = new StreamReader(stream, System.Text.Encoding.GetEncoding(response.CharacterSet));

                    sResult = readStream.ReadToEnd();
                    response.Close();
                    readStream.Close();
                }
            }
            catch (Exception ee)
            {
                // Failures are only logged. The empty result passes unchanged through
                // UpdateVideoIFrame, and the timer callback then skips navigation.
                App.LogError(ee.Message);
            }
            return sResult;
        }

        /// <summary>
        /// Returns the text before the first "=" with single and double quotes removed; for
        /// example, width="560" gives width. A part without "=" gives an empty string.
        /// </summary>
        private string GetKey(string part)
        {
            string key = "";
            if (string.IsNullOrEmpty(part))
            {
                return key;
            }
            int index = part.IndexOf("=");
            if (index != -1)
            {
                key = part.Substring(0, index);
                key = key.Replace("\"", "");
                key = key.Replace("'", "");
            }

            return key;
        }

        /// <summary>
        /// Returns the text after the first "=" with quotes and spaces removed; for example,
        /// width="560" gives 560. If "=" is missing or is the last character, the result is empty.
        /// </summary>
        private string GetValue(string part)
        {
            string value = "";
            if (string.IsNullOrEmpty(part))
            {
                return value;
            }
            int index = part.IndexOf("=");
            if ((index != -1) && (index + 1 < part.Length))
            {
                value = part;
                value = value.Remove(0, index + 1);
                value = value.Replace("\"", "");
                value = value.Replace("'", "");
                value = value.Replace(" ", "");
            }

            return value;
        }
        /// <summary>
        /// Takes the first quoted src address from the downloaded page, appends player options to
        /// it, and wraps it in a full-screen black HTML page with a single iframe. Null or blank
        /// input is returned unchanged.
        /// </summary>
        private string UpdateVideoIFrame(string iframe)
        {
            if (string.IsNullOrWhiteSpace(iframe)) {
                return iframe;
            }
            
            // Matches a src value in single or double quotes that contains no spaces. The 500 ms
            // timeout bounds the matching on large pages.
            Match match = Regex.Match(iframe, "src=['\"]([^'\" ]+)['\"]", RegexOptions.None, TimeSpan.FromMilliseconds(500));
            string Link = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : "";
            string sep = Link.Contains("?") ? "&" : "?";

            Link += $"{sep}autoplay=1&muted=1&controls=1&title=0&byline=0&portrait=0&dnt=1";

            // Build full HTML wrapper
            return $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        html, body {{ 
            margin: 0; padding: 0; width: 100%; height: 100%; 
            overflow: hidden; background: #000; 
        }}
        .video-clipper {{
            position: relative;
            width: 100%;
            height: 100%;
            overflow: hidden; 
        }}
        iframe {{ 
            width: 200% !important;
            height: 100% !important;
            border: none !important;
            padding: 0 !important;        
        }}
    </style>
</head>
<body>
    <div class='video-clipper'>
        <iframe src='{WebUtility.HtmlEncode(Link)}' allow='autoplay; fullscreen'></iframe>
    </div>
</body>
</html>";
        }

        /// <summary>
        /// Uses reflection to reach the private COM browser object of a WPF WebBrowser and sets its
        /// Silent property. It returns false if the field is missing or not yet populated.
        /// </summary>
        private static bool TrySetSuppressScriptErrors(System.Windows.Controls.WebBrowser webBrowser, bool value)
        {
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return false;
            object objComWebBrowser = fiComWebBrowser.GetValue(webBrowser);
            if (objComWebBrowser == null) return false;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { value });
            return true;
        }

        #endregion

        #region Events Handler

        /// <summary>
        /// Sizes the browser for the display scale, builds videoHtml, applies the main window's
        /// colours and starts browser initialisation.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            double CurrentDisplayScale = App.WinDisplayScale;
            // For a scale of 1.5, the area becomes 960/1.5 by 540/1.5, or 640 by 360. For a scale
            // of 0.8, it is multiplied instead, giving 768 by 432.
            if (CurrentDisplayScale > 1)
            {
                webView.Width = defaultVideoBrowserWidth / CurrentDisplayScale;
                webView.Height = defaultVideoBrowserHeight / CurrentDisplayScale;
            }
            else if (CurrentDisplayScale == 1)
            {
                webView.Width = defaultVideoBrowserWidth;
                webView.Height = defaultVideoBrowserHeight;
            }
            else {
                webView.Width = defaultVideoBrowserWidth * CurrentDisplayScale;
                webView.Height = defaultVideoBrowserHeight * CurrentDisplayScale;
            }

            // Load HTML page
            string RedirectUrl = "https://fenrorex.com/products/mailwasher-pro/videos/tutorial-8";

            // The network requests here and in GetVideoIframe run synchronously inside the Loaded
            // handler, before the browser is initialised.
            string finalUrl = GetRedirectedUrl(RedirectUrl);

            bool usingYoutube = false;
            YoutubeUsed = false;

            // force youtube to use html5
            if (finalUrl != null) {
                // The test is case-insensitive and is skipped when the address already mentions
                // html5.
                if (finalUrl.ToLower().Contains("youtube.com") && (finalUrl.IndexOf("html5", StringComparison.OrdinalIgnoreCase) == -1))
                {
                    usingYoutube = true;
                    YoutubeUsed = false;
                    finalUrl = finalUrl + "&html5=1";
                }
            }

            if (usingYoutube)
            {
                videoHtml = "<!DOCTYPE html><html><head><meta charset='utf-8'><meta http-equiv='X-UA-Compatible' content='IE=edge'></head><body style='margin:0;padding:0;overflow:hidden'><iframe src='https://www.youtube.com/embed/Kege3VzlG80?autoplay=1' style='position:fixed;top:0;left:0;width:100%;height:100%;border:none' frameborder='0' allowfullscreen allow='autoplay;fullscreen'></iframe></body></html>";
            }
            else
            {
                // Downloads the landing page and wraps its first src address. Null or empty
                // results leave videoHtml empty, so nothing is navigated.
                string vid = GetVideoIframe(finalUrl);
                vid = UpdateVideoIFrame(vid);

                videoHtml = vid;
            }

            // Apply custom window background
            if (App.MWPMainWindow != null) {
                // Caption and content border take the main window's custom background; without a
                // main window the XAML values stay.
                borderCaption.Background = App.MWPMainWindow.CustomBackground; 
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

                if (App.MWPMainWindow.InterUIUsed) {
                    UpdateSemiBoldControls();
                }
            }

            // Called last, so videoHtml is already set when the timer fires, and the timer exists
            // before the initialisation-completed handler arms it.
            InitBrowser();
        }

        // Update controls for semi bold fonts
        public void UpdateSemiBoldControls() {
            LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
        }

        private void TxtBlkLearnMoreLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.OpenWebLink("https://www.fenrorex.com/en/products/mailwasher-pro/quick-start-guide");
        }

        #endregion

        #region Window bar

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Allow the Window to be dragged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        #endregion

        /// <summary>
        /// Creates the disarmed navigation timer, then attaches a CoreWebView2 to the control if it
        /// has none yet. Any exception is swallowed, and the window then shows no video.
        /// </summary>
        private async void InitBrowser()
        {
            try
            {
                webviewTimer = new Timer(webviewTimerCallback);
                webviewTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // Browser data is cached under the application's user data folder, in
                // cache/webview2/.
                string webview2path = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "webview2" + Path.DirectorySeparatorChar;

                if (webView != null && webView.CoreWebView2 == null)
                {
                    // The first window creates the environment and stores it in App.WebView2Env,
                    // and later windows reuse it.
                    if (App.WebView2Env == null)
                    {                        
                        CoreWebView2Environment webview2env = await CoreWebView2Environment.CreateAsync(null, webview2path);
                        await webView.EnsureCoreWebView2Async(webview2env);
                        
                        // The ProcessFailed handler is attached only on this path, where this
                        // window creates the shared environment.
                        webView.CoreWebView2.ProcessFailed += WebView_ProcessFailed;

                        App.WebView2Env = webview2env;                
                    }
                    else
                    {
                        await webView.EnsureCoreWebView2Async(App.WebView2Env);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps browser failures to recovery: an exited browser process rebuilds the control, and
        /// an unresponsive or exited render process reloads the page. Other failure kinds are
        /// ignored.
        /// </summary>
        private void WebView_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                App.LogInfo("Browwser (Tutorial) process failed. Reinitializing.");
                
                CreateWebview();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                App.LogInfo("Browwser (Tutorial) render process unresponsive. Reloading.");
              
                ReloadWebView();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                App.LogInfo("Browser (Tutorial) render process exited. Reloading.");
                
                ReloadWebView();
            }
        }

        // Replace the browser control with a fresh instance
        private void CreateWebview()
        {
            // Queued on the window's dispatcher. The new control gets the same row, z-order,
            // margin and focus settings, and it subscribes to initialisation completion so the
            // timer is armed again. InitBrowser creates a fresh timer before the control is added
            // back to LayoutRoot.
            this.Dispatcher.InvokeAsync(() =>
            {
                LayoutRoot.Children.Remove(webView);
                webView.Dispose();

                webView = new WebView2();
                webView.Name = "webView";
                Grid.SetRow(webView, 1);
                Panel.SetZIndex(webView, 1000);
                webView.Margin = new Thickness(20, 0, 20, 0);
                webView.Visibility = Visibility.Visible;
                webView.Focusable = false;
                webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

                InitBrowser();

                LayoutRoot.Children.Add(webView);
            });
        }

        private void ReloadWebView()
        {
            // Queued on the window's dispatcher rather than run inside the failure handler.
            this.Dispatcher.InvokeAsync(() =>
            {
                webView.Reload();
            });
        }

        /// <summary>
        /// Turns off the browser's script dialogs, context menus and accelerator keys, then arms
        /// the timer once for 20 ms. Errors, including a timer that was never created, are
        /// swallowed.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

                webviewTimer.Change(20, Timeout.Infinite);
            }
            catch
            {            
            }
        }

        /// <summary>
        /// Page built in Window_Loaded; the timer callback may rewrite it before navigating to it.
        /// </summary>
        private string videoHtml = "";

        /// <summary>
        /// Runs on a thread-pool thread and marshals to the main dispatcher, where it rebuilds and
        /// shows the page and then disarms the timer.
        /// </summary>
        private void webviewTimerCallback(object state)
        {
            // Skipped once the main dispatcher has started shutting down, so a late tick does
            // nothing while the application exits.
            if ((App.MainDispatcher != null) && (!App.MainDispatcher.HasShutdownStarted))
            {
                App.MainDispatcher.Invoke(() =>
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(videoHtml))
                        {
                            if (!YoutubeUsed)
                            {
                                try
                                {
                                    // strip off iframe from non-YouTube vid
                                    HtmlDocument htmlDoc = new HtmlDocument();
                                    htmlDoc.LoadHtml(videoHtml);

                                    // Only the first iframe is used; in the page from
                                    // UpdateVideoIFrame, that is the wrapper's own iframe.
                                    var node = htmlDoc.DocumentNode.Descendants("iframe").FirstOrDefault();

                                    string firstIframeSource = "";
                                    if (node != null)
                                    {
                                        // Get the src attribute value
                                        string source = node.GetAttributeValue("src", "");

                                        if (!string.IsNullOrEmpty(source))
                                        {
                                            firstIframeSource = source;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(firstIframeSource)) {
                                        videoHtml = @"<!doctype html><html><head><style>html, body {margin: 0;padding: 0;width: 640px;height: 538px;overflow: hidden;background-color: black;display: flex;justify-content: center;align-items: center;}iframe {width: 640px;height: 538px;border: none;}</style></head><body>    <iframe       src=""$videolink$""allowfullscreen    ></iframe></body></html>";
                                        // Every "640px;" (body and iframe) becomes the control's
                                        // actual width; a control 768 wide gives "768px; ". The
                                        // height is replaced the same way below.
                                        videoHtml = videoHtml.Replace("640px;", webView.ActualWidth.ToString()+ "px; ");
                                        videoHtml = videoHtml.Replace("538px;", webView.ActualHeight.ToString() + "px; ");
                                        // The source is decoded first and then encoded, so
                                        // entities such as &amp; that are already present are not
                                        // encoded twice.
                                        videoHtml = videoHtml.Replace("$videolink$", WebUtility.HtmlEncode(WebUtility.HtmlDecode(firstIframeSource)));
                                    }
                                }
                                catch 
                                {
                                }
                            }
                            // Navigates even when no iframe source was found, showing videoHtml as
                            // it is.
                            webView.NavigateToString(videoHtml);
                        }
                    }
                    catch
                    {
                    }

                    // Disarmed after every run, so the page is loaded once per initialisation.
                    webviewTimer.Change(Timeout.Infinite, Timeout.Infinite);

                });
            }
        }
    }
}
