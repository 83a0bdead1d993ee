/*
 * A window that hosts a WebView2 browser and navigates it to the GPTLink address once the browser
 * core is ready. InitBrowser must be called first: it creates a paused timer and, only when the
 * WebView2 runtime is installed, builds a browser environment whose cache sits under the user app
 * data folder. When initialization completes, the handler sets browser options and arms the timer;
 * the timer callback then navigates and disarms itself. Exceptions in each step are swallowed.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xaml;
using System.Threading;
using System.IO;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace MailWasherPro
{
    public partial class CheckForScamWnd : Window
    {
        string gptLink = "";
        public string GPTLink {
            get { return gptLink; }
            set { gptLink = value; }
        }
        public CheckForScamWnd()
        {
            this.InitializeComponent();
        }
        private Timer webviewTimer;
        public async Task InitBrowser()
        {
            if (App.IsWebView2RuntimeInstalled == true)
            {
                webviewTimer = new Timer(new TimerCallback(webviewTimerCallback));
                // The timer starts disarmed and fires only after the initialization handler
                // schedules it.
                webviewTimer.Change(Timeout.Infinite, Timeout.Infinite);
                await InitScamBrowser();
            }
        }

        private async Task InitScamBrowser()
        {
            try
            {
                var cachedir = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "cache" +
                  System.IO.Path.DirectorySeparatorChar + "webview2" + System.IO.Path.DirectorySeparatorChar;
                // The environment is created only when the control exists and has no core yet, so
                // repeated calls do nothing.
                if (browser != null && browser.CoreWebView2 == null)
                {
                    var e = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, cachedir, options: null);
                    await browser.EnsureCoreWebView2Async(e);
                }
            }
            catch (Exception)
            {
            }
        }

        void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;

                // One-shot: fires once after 20 ms, because the period is Timeout.Infinite.
                webviewTimer.Change(20, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }
        void webviewTimerCallback(object state)
        {
            // Timer callbacks run on a thread-pool thread, so the WebView2 call is marshaled onto
            // the main dispatcher.
            App.MainDispatcher.Invoke(new Action(() =>
            {
                try
                {
                    browser.CoreWebView2.Navigate(GPTLink);
                }
                catch (Exception)
                {
                }
                // Disarms the timer after the attempt, whether or not navigation threw.
                webviewTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }));
        }
    }
}
