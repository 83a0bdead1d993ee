/*
 * Backs a toolbar strip with a search toggle, a quick-display toggle and a tell-a-friend link,
 * raising events for the owner instead of acting itself. Texts come from the language file, and
 * the search label flips between search and close text as the toggle changes.
 * GetQuickDisplayTopRight and GetQuickDisplayToggleSize let the owner place a popup against the
 * quick-display toggle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace MailWasherPro
{
    public partial class ToolBarSubMenu
    {
        public ToolBarSubMenu()
        {
            InitializeComponent();

            if (App.IsHighContrastDark)
            {
                // Clearing the styles gives both toggles the default look in the high-contrast
                // dark theme.
                TglBtnQuickDisplay.Style = null;
                TglBtnSearch.Style = null;
            }
        }

        public void BindToLanguageFile()
        {
            string strPath = "Language/MailGrid";
            TglBtnSearch.ToolTip = App.FindLanguageString(strPath, "SearchToggle", "ToolTip");
            // Picks the label for the toggle's present state, since the Checked and Unchecked
            // handlers only run on later changes.
            if ((bool)TglBtnSearch.IsChecked)
            {
                TxtBlkSearch.Text = App.FindLanguageString(strPath, "SearchToggle", "@CloseText");
            }
            else
            {
                TxtBlkSearch.Text = App.FindLanguageString(strPath, "SearchToggle", "@SearchText");
            }
            TxtBlkQuickDisplay.Text = App.FindLanguageString("Language", "QuickDisplay", "@Text");
            TxtBlkQuickDisplay.ToolTip = RectQuickDisplayIcon.ToolTip = App.FindLanguageString("Language", "QuickDisplay", "ToolTip");
            TxtBlkTellAFriend.Text = App.FindLanguageString("Language", "TellAFriend", "@Header");
        }

        public event MWPEventDelegates.BooleanEventDelegate SearchCheckChanged;

        public event MWPEventDelegates.NoArgEventDelegate QuickDisplayClicked;

        public event MWPEventDelegates.NoArgEventDelegate TellAFriendClicked;

        private void TglBtnSearch_Checked(object sender, RoutedEventArgs e)
        {
            // The same string as @CloseText in BindToLanguageFile, looked up by a single full
            // path.
            TxtBlkSearch.Text = App.FindLanguageString("Language/MailGrid/SearchToggle/@CloseText");
        }

        private void TglBtnSearch_Unchecked(object sender, RoutedEventArgs e)
        {
            TxtBlkSearch.Text = App.FindLanguageString("Language/MailGrid/SearchToggle/@SearchText");
        }

        private void TxtBlkSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        #region Properties

        public void UnToggleQuickDisplay()
        {
            TglBtnQuickDisplay.IsChecked = false;
        }


        public bool IsSearchVisible
        {
            set
            {
                // Collapsed rather than hidden, so the strip closes the gap the toggle would
                // leave.
                TglBtnSearch.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool IsSearchChecked
        {
            set
            {
                TglBtnSearch.IsChecked = value;
            }
        }
        #endregion

        private void QuickDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the quick-display text or icon raises the same event as clicking the toggle
            // itself.
            QuickDisplayClicked?.Invoke(this);
        }

        private void TellAFriend_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TellAFriendClicked?.Invoke(this);
        }

        public Point GetQuickDisplayTopRight()
        {
            Point ptToggle = App.MWPMainWindow.GetCoordRelativeToWindowContent(TglBtnQuickDisplay);
            // X is measured from the right edge of the window content to the toggle's right edge:
            // content 800 wide with the toggle at 600 and 40 wide gives 160. Y moves to the
            // toggle's bottom edge.
            ptToggle.X = App.MWPMainWindow.GetWindowContentWidth() - (ptToggle.X + TglBtnQuickDisplay.ActualWidth);
            ptToggle.Y += TglBtnQuickDisplay.ActualHeight;

            return ptToggle;
        }

        public Size GetQuickDisplayToggleSize()
        {
            return new Size(TglBtnQuickDisplay.ActualWidth, TglBtnQuickDisplay.ActualHeight);
        }

        private void TglBtnQuickDisplay_Click(object sender, RoutedEventArgs e)
        {
            QuickDisplayClicked?.Invoke(this);
        }

        private void TglBtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Forwards the clicked control and the toggle's checked state after the click.
            SearchCheckChanged?.Invoke(sender, (bool)TglBtnSearch.IsChecked);
        }
    }
}
