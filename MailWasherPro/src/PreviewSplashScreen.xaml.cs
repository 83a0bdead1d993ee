/*
 * A start-screen control for the preview pane that shows localized links to web pages, a
 * watch-video button and a show-on-startup check box. The check box state is kept in a static
 * field, so every instance shares it and callers can read ShowOnStartup without an instance. Each
 * time the control becomes visible, the box is reset from that field, and checking or unchecking
 * writes it back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MWP = MailWasherPro;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for PreviewSplashScreen.xaml
	/// </summary>
	public partial class PreviewSplashScreen : UserControl 
	{
        /// <summary>
        /// Root path in the language file for every label in this control.
        /// </summary>
        private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/SplashScreen";

        /// <summary>
        /// Raised with the control as its only argument when the video button is clicked; the
        /// null-conditional call skips it when nothing subscribes.
        /// </summary>
        public event MWP.MWPEventDelegates.NoArgEventDelegate WatchVideoRequest;

        #region Public Constructors

        public PreviewSplashScreen()
        {
            InitializeComponent();
        }

		#endregion Public Constructors

        #region Private Variables

        /// <summary>
        /// Static, so the value lasts for the whole process and is shared by every instance; it
        /// starts as true.
        /// </summary>
        private static bool showOnStartup = true;

        public static bool ShowOnStartup
        {
            get { return showOnStartup; }
            set { showOnStartup = value; }
        }

        #endregion Private Variables

        #region Public Methods
        
        public void BindToLanguageFile()
        {
            TxtBlkShowPreviewSplash.Text = App.FindLanguageString(LanguageXMLSection, "ShowOnStartup", "@Text");
            TxtBlkWhatsNew.Text = App.FindLanguageString(LanguageXMLSection, "WhatsNew", "@Text");
            TxtBlkHelp.Text = App.FindLanguageString(LanguageXMLSection, "NeedHelp", "@Text");
            TxtBlkTips.Text = App.FindLanguageString(LanguageXMLSection, "TipsTricks", "@Text");

            TxtBlkWatchVideo.Text = App.FindLanguageString(LanguageXMLSection, "WatchVideo", "@Text");
        }

        /// <summary>
        /// Write-only; setting IsChecked to a new value raises the box's Checked or Unchecked
        /// event.
        /// </summary>
        public bool IsShowOnStartupChecked
        {
            set { ChkBxShowPreviewSplash.IsChecked = value; }
        }
        #endregion Public Methods

        #region Event Handlers
        
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on each Loaded event, passing the app's free-version flag.
            SetFreeMode(App.IsFreeVersion);
        }

        private void SetFreeMode(bool isFree)
        {
        }

        private void ChkBxShowPreviewSplash_Checked(object sender, RoutedEventArgs e)
        {
            showOnStartup = true;
        }

        private void ChkBxShowPreviewSplash_Unchecked(object sender, RoutedEventArgs e)
        {
            showOnStartup = false;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a boxed bool, so Object.Equals compares by value; the box is synced only
            // when the control becomes visible, not when it is hidden.
            if(Object.Equals(e.NewValue, true))
                ChkBxShowPreviewSplash.IsChecked = showOnStartup;
        }

        private void TxtBlkWhatsNew_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each link handler opens one fixed web page through App.OpenWebLink.
            App.OpenWebLink("https://www.vendor.example/en/products/mailwasher-pro/whats-new");
        }

        private void TxtBlkTips_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            App.OpenWebLink("https://www.vendor.example/en/products/mailwasher-pro/mailwasher-pro-tips-and-tricks");
        }

        private void TxtBlkHelp_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            App.OpenWebLink("https://vendor.example/products/mailwasher-pro/support");
        }

        private void BtnWatchVideo_Click(Object sender, RoutedEventArgs e)
        {
            WatchVideoRequest?.Invoke(this);
        }

        private void MobileAd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.OpenWebLink("https://www.vendor.example/en/products/mailwasher-pro#mobile");
        }

        #endregion Event Handlers

    }
}
