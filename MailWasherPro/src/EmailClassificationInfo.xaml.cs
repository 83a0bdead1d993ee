/*
 * Shows why one email got its spam verdict: a panel for each spam tool (friends list, blacklist,
 * learning, RBL, first alert, filters), a total score, a verdict label and a gauge needle turned
 * by the score. The constructor builds the link actions inside each panel's expander, and
 * BindToLanguageFile fills in all texts and caches the RBL text template. LoadEmailRowData stores
 * an email row and fills every panel from it, while ClearInfo empties the panels and forgets the
 * row. The stored row is shared with the add/remove click handlers, which read the sender and the
 * matched list entries from it. The edit links raise DisplaySpamToolEvent with the matching
 * sub-setting.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for EmailClassificationInfo.xaml
    /// </summary>
    public partial class EmailClassificationInfo : UserControl
    {

        #region Events
        /// <summary>
        /// Raised through TriggerDisplaySpamToolEvent by each panel's edit-settings link, carrying
        /// the SpamTools.SubSetting for that panel.
        /// </summary>
        public event SpamToolSideBar.DisplaySpamToolDelegate DisplaySpamToolEvent;
        /// <summary>
        /// Raised through SpamToolButton_Click when the expanded total button is clicked.
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate ShowSidebarRequest;
        /// <summary>
        /// Raised by the IsExpanded setter, only when the requested value differs from the current
        /// visibility.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate ExpandedStateChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent must run first, because the Init methods call SetExpanderContent on
        /// the named SpamToolInfo panels defined in the XAML.
        /// </summary>
        public EmailClassificationInfo()
        {
            InitializeComponent();

            InitToolInfoControls();
            // The icon brushes are looked up only when App.MWPMainWindow is set, so both stay null
            // otherwise; SetAddRemoveFriendState and SetAddRemoveBlackState later put them on the
            // add/remove links.
            if (App.MWPMainWindow != null)
            {
                addIconBrush = this.FindResource("AddToFL") as Brush;
                removeIconBrush = this.FindResource("RemoveFromFL") as Brush;
            }
        }

        /// <summary>
        /// Creates the LinkAction fields, so it has to run before BindToLanguageFile, which sets
        /// their TextContent.
        /// </summary>
        private void InitToolInfoControls()
        {
            InitFriendsListExpander();
            InitBlacklistExpander();
            InitLearningExpander();
            InitDNSBLexpander();
            InitFirstAlertExpander();
            InitFiltersExpander();
        }

        /// <summary>
        /// The first alert expander holds a single horizontal link that opens the first alert
        /// settings.
        /// </summary>
        private void InitFirstAlertExpander()
        {
            StackPanel firstAlertExpanderContent = new StackPanel();
            firstAlertExpanderContent.Margin = new Thickness(0);
            firstAlertExpanderContent.Orientation = Orientation.Horizontal;

            LnkActEditFirstAlert = new LinkAction();
            LnkActEditFirstAlert.MouseLeftButtonDown += new MouseButtonEventHandler(EditFirstAlert_Click);

            firstAlertExpanderContent.Children.Add(LnkActEditFirstAlert);
            SpamToolInfoFirstAlert.SetExpanderContent(firstAlertExpanderContent);

            if (App.MWPMainWindow != null)
            {
                LnkActEditFirstAlert.Icon = this.FindResource("Settings") as Brush;
            }
        }

        /// <summary>
        /// Unlike the other expanders, this stack keeps the default vertical orientation and is
        /// inset 10 left and 5 top.
        /// </summary>
        private void InitDNSBLexpander()
        {
            StackPanel rblExpanderContent = new StackPanel();
            rblExpanderContent.Margin = new Thickness(10,5,0,0);

            LnkActEditRBL = new LinkAction();
            LnkActEditRBL.MouseLeftButtonDown += new MouseButtonEventHandler(EditRBL_Click);

            rblExpanderContent.Children.Add(LnkActEditRBL);
            SpamToolInfoDNSBL.SetExpanderContent(rblExpanderContent);
            if (App.MWPMainWindow != null)
            {
                LnkActEditRBL.Icon = this.FindResource("Settings") as Brush;
            }
        }

        private void InitLearningExpander()
        {
            StackPanel learningExpanderContent = new StackPanel();
            learningExpanderContent.Margin = new Thickness(0);
            learningExpanderContent.Orientation = Orientation.Horizontal;

            LnkActEditLearning = new LinkAction();
            LnkActEditLearning.MouseLeftButtonDown += new MouseButtonEventHandler(EditLearning_Click);

            learningExpanderContent.Children.Add(LnkActEditLearning);
            SpamToolInfoLearning.SetExpanderContent(learningExpanderContent);

            if (App.MWPMainWindow != null)
            {
                LnkActEditLearning.Icon = this.FindResource("Settings") as Brush;
            }
        }

        /// <summary>
        /// The friends list expander holds two links side by side: an add/remove toggle whose mode
        /// is kept in its Tag, and an edit link 10 units to its right.
        /// </summary>
        private void InitFriendsListExpander()
        {
            StackPanel friendsExpanderContent = new StackPanel();
            friendsExpanderContent.Margin = new Thickness(0);
            friendsExpanderContent.Orientation = Orientation.Horizontal;

            LnkActAddRemoveFriend = new LinkAction();
            LnkActAddRemoveFriend.MouseLeftButtonDown += new MouseButtonEventHandler(AddRemoveFriend_Click);
            LnkActEditFriendsList = new LinkAction();
            LnkActEditFriendsList.MouseLeftButtonDown += new MouseButtonEventHandler(EditFriendsList_Click);
            LnkActEditFriendsList.Margin = new Thickness(10, 0, 0, 0);
            friendsExpanderContent.Children.Add(LnkActAddRemoveFriend);
            friendsExpanderContent.Children.Add(LnkActEditFriendsList);
            SpamToolInfoFriendsList.SetExpanderContent(friendsExpanderContent);

            if (App.MWPMainWindow != null)
            {
                LnkActAddRemoveFriend.Icon = addIconBrush;
                LnkActEditFriendsList.Icon = this.FindResource("Settings") as Brush;
            }
        }

        /// <summary>
        /// Same layout as the friends list: an add/remove toggle, then an edit link offset 10 to
        /// the right.
        /// </summary>
        private void InitBlacklistExpander()
        {
            StackPanel blacklistExpanderContent = new StackPanel();
            blacklistExpanderContent.Margin = new Thickness(0);
            blacklistExpanderContent.Orientation = Orientation.Horizontal;

            LnkActAddRemoveBlack = new LinkAction();
            LnkActAddRemoveBlack.MouseLeftButtonDown += new MouseButtonEventHandler(AddRemoveBlack_Click);
            LnkActEditBlacklist = new LinkAction();
            LnkActEditBlacklist.MouseLeftButtonDown += new MouseButtonEventHandler(EditBlacklist_Click);
            LnkActEditBlacklist.Margin = new Thickness(10, 0, 0, 0);
            blacklistExpanderContent.Children.Add(LnkActAddRemoveBlack);
            blacklistExpanderContent.Children.Add(LnkActEditBlacklist);
            SpamToolInfoBlacklist.SetExpanderContent(blacklistExpanderContent);

            if (App.MWPMainWindow != null)
            {
                LnkActAddRemoveBlack.Icon = addIconBrush;
                LnkActEditBlacklist.Icon = this.FindResource("Settings") as Brush;
            }            
        }

        /// <summary>
        /// The filters expander holds a single link that opens the filter settings.
        /// </summary>
        private void InitFiltersExpander()
        {
            StackPanel filtersExpanderContent = new StackPanel();
            filtersExpanderContent.Margin = new Thickness(0);
            filtersExpanderContent.Orientation = Orientation.Horizontal;

            LnkActEditFilters = new LinkAction();
            LnkActEditFilters.MouseLeftButtonDown += new MouseButtonEventHandler(EditFilters_Click);
            filtersExpanderContent.Children.Add(LnkActEditFilters);
            SpamToolInfoFilters.SetExpanderContent(filtersExpanderContent);

            if (App.MWPMainWindow != null)
            {
                LnkActEditFilters.Icon = this.FindResource("Settings") as Brush;
            }
        }

        #endregion

        #region Private Controls

        /// <summary>
        /// Created in the Init*Expander methods rather than in XAML, and filled with text by
        /// BindToLanguageFile.
        /// </summary>
        private LinkAction LnkActAddRemoveFriend;
        private LinkAction LnkActEditFriendsList;

        private LinkAction LnkActAddRemoveBlack;
        private LinkAction LnkActEditBlacklist;

        private LinkAction LnkActEditLearning;

        private LinkAction LnkActEditRBL;
        private LinkAction LnkActEditFirstAlert;
        private LinkAction LnkActEditFilters;

        /// <summary>
        /// Icons for the two modes of the add/remove links; null when no main window existed at
        /// construction.
        /// </summary>
        private Brush addIconBrush;
        private Brush removeIconBrush;
        #endregion

        #region Language file

        /// <summary>
        /// Section path prefix used by every FindLanguageString lookup in this control.
        /// </summary>
        private const string LanguageXMLSection = "Language/InboxTab/EmailClassificationInfo";

        /// <summary>
        /// Sets the header, tooltip and edit-link text of each panel, and the extra expander header
        /// text for learning and first alert. The add/remove link texts are not set here;
        /// SetAddRemoveFriendState and SetAddRemoveBlackState set them whenever a row is loaded or
        /// cleared. The method ends by refreshing the verdict label, so a language change also
        /// shows on the email already displayed.
        /// </summary>
        public void BindToLanguageFile()
        {
            SpamToolInfoFriendsList.HeaderText = App.FindLanguageString(LanguageXMLSection, "FriendsList", "@Header");
            SpamToolInfoFriendsList.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "FriendsList/Icon", "ToolTip");
            LnkActEditFriendsList.TextContent = App.FindLanguageString(LanguageXMLSection, "FriendsList/EditSettingsButton", "@Text");

            SpamToolInfoBlacklist.HeaderText = App.FindLanguageString(LanguageXMLSection, "Blacklist", "@Header");
            SpamToolInfoBlacklist.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "Blacklist/Icon", "ToolTip");
            LnkActEditBlacklist.TextContent = App.FindLanguageString(LanguageXMLSection, "Blacklist/EditSettingsButton", "@Text");

            SpamToolInfoLearning.HeaderText = App.FindLanguageString(LanguageXMLSection, "Learning", "@Header");
            SpamToolInfoLearning.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "Learning/Icon", "ToolTip");
            SpamToolInfoLearning.ExpanderHeaderText = App.FindLanguageString(LanguageXMLSection, "Learning", "DisplayText");
            LnkActEditLearning.TextContent = App.FindLanguageString(LanguageXMLSection, "Learning/EditSettingsButton", "@Text");

            SpamToolInfoDNSBL.HeaderText = App.FindLanguageString(LanguageXMLSection, "RBL", "@Header");
            SpamToolInfoDNSBL.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "RBL/Icon", "ToolTip");
            LnkActEditRBL.TextContent = App.FindLanguageString(LanguageXMLSection, "RBL/EditSettingsButton", "@Text");

            SpamToolInfoFilters.HeaderText = App.FindLanguageString(LanguageXMLSection, "Filters", "@Header");
            SpamToolInfoFilters.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "Filters/Icon", "ToolTip");
            LnkActEditFilters.TextContent = App.FindLanguageString(LanguageXMLSection, "Filters/EditSettingsButton", "@Text");

            SpamToolInfoFirstAlert.HeaderText = App.FindLanguageString(LanguageXMLSection, "FirstAlert", "@Header");
            SpamToolInfoFirstAlert.BtnToolTip = App.FindLanguageString(LanguageXMLSection, "FirstAlert/Icon", "ToolTip");
            SpamToolInfoFirstAlert.ExpanderHeaderText = App.FindLanguageString(LanguageXMLSection, "FirstAlert", "DisplayText");
            LnkActEditFirstAlert.TextContent = App.FindLanguageString(LanguageXMLSection, "FirstAlert/EditSettingsButton", "@Text");

            // The two-argument overload reads a value of the section itself rather than of a child
            // node.
            TxtBlkClassificationTotalHeader.Text = App.FindLanguageString(LanguageXMLSection, "@Text");

            // Static, so it is shared by all instances; ParseRBLInfo returns null until this has
            // been loaded.
            rblTextTemplate = App.FindLanguageString(LanguageXMLSection, "RBL", "DisplayText");

            // With no row loaded, UpdateClassificationText(null) shows the Undetermined verdict.
            if(row != null)
            {
                UpdateClassificationText(row.TotalValue);
            }
            else
            {
                UpdateClassificationText(null);
            }

        }
        #endregion

        #region Public Properties

        public const int ExpandedWidthMin = 255;
        public const int ExpandedWidthDefault = 265;

        /// <summary>
        /// The getter reports the visibility of StkPnlExandedContent. The setter compares against
        /// that same visibility and, when it differs, shows or collapses GrdClassification and then
        /// notifies listeners with the new value.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return StkPnlExandedContent.Visibility == Visibility.Visible;
            }
            set
            {
                bool curVisibility = StkPnlExandedContent.Visibility == Visibility.Visible;
                if (value != curVisibility)
                {
                    if(value)
                        GrdClassification.Visibility = Visibility.Visible;
                    else
                        GrdClassification.Visibility = Visibility.Collapsed;

                    if (ExpandedStateChanged != null)
                        ExpandedStateChanged(this, value);
                }
            }
        }

        #endregion

        #region SpamTool Info Updaters

        /// <summary>
        /// In the Clear* methods, clearedContent is passed on to ClearRatingValue: LoadEmailRowData
        /// passes 0 for a tool that did not fire, and ClearInfo passes null when no email is shown.
        /// Clearing the friends list also puts its link back into Add mode.
        /// </summary>
        private void ClearFriendsListInfo(int? clearedContent)
        {
            SpamToolInfoFriendsList.ExpanderHeaderText = null;
            SpamToolInfoFriendsList.ClearRatingValue(clearedContent);
            SetAddRemoveFriendState(AddTag);

       }

        /// <summary>
        /// Also puts the blacklist link back into Add mode, so the next click adds the sender.
        /// </summary>
        private void ClearBlacklistInfo(int? clearedContent)
        {
            SpamToolInfoBlacklist.ExpanderHeaderText = null;
            SpamToolInfoBlacklist.ClearRatingValue(clearedContent);
            SetAddRemoveBlackState(AddTag);
        }

        private void ClearFiltersInfo(int? clearedContent)
        {
            SpamToolInfoFilters.ClearRatingValue(clearedContent);
            SpamToolInfoFilters.ExpanderHeaderText = null;
        }

        private void ClearRBLInfo(int? clearedContent)
        {
            SpamToolInfoDNSBL.ClearRatingValue(clearedContent);
            SpamToolInfoDNSBL.ExpanderHeaderText = null;
        }

        /// <summary>
        /// Hides the header instead of nulling it, because the first alert header text is fixed
        /// from the language file and LoadEmailRowData only makes it visible again.
        /// </summary>
        private void ClearFirstAlertInfo(int? clearedContent)
        {
            SpamToolInfoFirstAlert.ClearRatingValue(clearedContent);
            SpamToolInfoFirstAlert.ExpanderHeaderVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hides the header the same way; LoadEmailRowData rewrites the learning header text on
        /// every load.
        /// </summary>
        private void ClearLearningInfo(int? clearedContent)
        {
            SpamToolInfoLearning.ClearRatingValue(clearedContent);
            SpamToolInfoLearning.ExpanderHeaderVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// These write-only switches show or collapse a tool's panel; Collapsed also removes the
        /// panel from layout. UserControl_Loaded sets four of them from the current settings.
        /// </summary>
        public bool BayesianEnabled
        {
            set
            {
                SpamToolInfoLearning.Visibility = (value == true) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool FriendsListEnabled
        {
            set
            {
                SpamToolInfoFriendsList.Visibility = value == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool BlacklistEnabled
        {
            set
            {
                SpamToolInfoBlacklist.Visibility = value == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool DNSBLEnabled
        {
            set
            {
                SpamToolInfoDNSBL.Visibility = value == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool FirstAlertEnabled
        {
            set
            {
                SpamToolInfoFirstAlert.Visibility = value == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool FiltersEnabled
        {
            set
            {
                SpamToolInfoFilters.Visibility = value == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }
               
        #endregion

        #region Classification points

        private static System.Windows.Media.SolidColorBrush goodBackgoundBrush = new SolidColorBrush(Color.FromRgb(235, 255, 235));
        private static System.Windows.Media.SolidColorBrush badBackgoundBrush = new SolidColorBrush(Color.FromRgb(255, 235, 235));
        private static System.Windows.Media.SolidColorBrush neutralBackgoundBrush = new SolidColorBrush(Color.FromRgb(239, 239, 239));

        /// <summary>
        /// The good threshold is tested first, so a score that meets both thresholds shows as Good
        /// (green). Scores at or below SpamThreshold show as Spam (red), and anything in between,
        /// or a null score, shows as Undetermined.
        /// </summary>
        private void UpdateClassificationText(int? totalValue)
        {
            if (totalValue != null)
            {
                if (totalValue >= FilterWeights.GoodThreshold)
                {
                    LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Good");
                    LblClassificationValue.Foreground = Brushes.Green;
                }
                else if (totalValue <= FilterWeights.SpamThreshold)
                {
                    LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Spam");
                    LblClassificationValue.Foreground = Brushes.Red;
                }
                else
                {
                    LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Undetermined");
                    LblClassificationValue.Foreground = MailGridAndPreview.ClassificationUndeterminedBrush;
                }
            }
            else
            {
                LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Undetermined");
                LblClassificationValue.Foreground = MailGridAndPreview.ClassificationUndeterminedBrush;
            }
        }



        /// <summary>
        /// The email currently displayed: set by LoadEmailRowData and reset to null by ClearInfo.
        /// The add/remove handlers do nothing while it is null.
        /// </summary>
        private EmailDataSet.EmailTableRow row;

        /// <summary>
        /// A detached row is ignored entirely, so the previous display and the stored row stay as
        /// they are. Otherwise each tool's panel is filled when the row shows that tool fired, or
        /// cleared with 0 when it did not. The steps end with the verdict text, the bold total
        /// header and the needle angle.
        /// </summary>
        public void LoadEmailRowData(EmailDataSet.EmailTableRow row)
        {
            if(row.RowState == DataRowState.Detached)
            {
                return;
            }

            this.row = row;
            // Restores full opacity after the 0.25 dimming applied by ClearInfo.
            this.GrdSpamGuageComposite.Opacity = 1;
            int bayesianValue = row.BayesianValue;
            int classificationValue = row.TotalValue;
            SpamToolInfoLearning.SetIntValue(bayesianValue, false);
            SpamToolInfoLearning.ExpanderHeaderVisibility = Visibility.Visible;
            // The learning header is bold only when the learning tool contributed a nonzero value.
            SpamToolInfoLearning.IsHeaderBold = bayesianValue == 0 ? false : true;

            // A learning value of exactly +999 or -999 is treated as a match against the good or
            // spam corpus. The total is then shown as an infinity sign, prefixed with + only when
            // the total is positive.
            if(Math.Abs(bayesianValue) == 999)
            {
                if(bayesianValue > 0)
                {
                    SpamToolInfoLearning.ExpanderHeaderText = App.FindLanguageString(LanguageXMLSection, "Learning", "GoodCorpusText");
                }
                else
                {
                    SpamToolInfoLearning.ExpanderHeaderText = App.FindLanguageString(LanguageXMLSection, "Learning", "SpamCorpusText");
                }
                TxtBlkClassificationTotalValue.Text = string.Format(" {0}", classificationValue > 0 ? "+∞" : "∞");
            }
            else
            {
                SpamToolInfoLearning.ExpanderHeaderText = App.FindLanguageString(LanguageXMLSection, "Learning", "DisplayText");
                // Positive totals get an explicit plus sign and negative ones keep their own
                // minus: 35 becomes " +35", -20 becomes " -20", and 0 becomes " 0".
                TxtBlkClassificationTotalValue.Text = string.Format(" {0}{1}", classificationValue > 0 ? "+" : "", classificationValue);
            }

            UpdateClassificationText(classificationValue);

            // An empty status means neither list matched. A status equal to FriendTag fills the
            // friends panel, and any other non-empty status is handled as a blacklist match.
            string listStatus = EmailDataSet.GetRowStatus(row);
            if (!string.IsNullOrEmpty(listStatus))
            {
                if (listStatus.Equals(EmailClassificationText.FriendTag))
                {
                    SpamToolInfoFriendsList.SetIntValue(FilterWeights.FriendsListWeight, false);
                    SpamToolInfoFriendsList.ExpanderHeaderText = row.FriendMatch;
                    // Clearing the other list's panel keeps a previous email's match from staying
                    // on screen, and resets that panel's link to Add.
                    ClearBlacklistInfo(0);
                    SetAddRemoveFriendState(RemoveTag);
                }
                else
                {
                    SpamToolInfoBlacklist.SetIntValue(FilterWeights.BlacklistWeight, false);
                    SpamToolInfoBlacklist.ExpanderHeaderText = row.BlacklistMatch;
                    ClearFriendsListInfo(0);
                    SetAddRemoveBlackState(RemoveTag);
                }
            }
            else
            {
                ClearBlacklistInfo(0);
                ClearFriendsListInfo(0);
            }

            // RBLHit must be present and non-empty; its parsed text becomes the header, and the
            // rating is always the fixed RBLWeight.
            if (!row.IsRBLHitNull() && !string.IsNullOrEmpty(row.RBLHit))
            {
                int num = FilterWeights.RBLWeight;
                SpamToolInfoDNSBL.ExpanderHeaderText = ParseRBLInfo(row.RBLHit);
                SpamToolInfoDNSBL.SetIntValue(num, false);
            }
            else
            {
                ClearRBLInfo(0);
            }

            if (row.FirstAlertHit)
            {
                SpamToolInfoFirstAlert.SetIntValue(FilterWeights.FirstAlertWeight, false);
                SpamToolInfoFirstAlert.ExpanderHeaderVisibility = Visibility.Visible;
            }
            else
            {
                ClearFirstAlertInfo(0);
            }

            // The filter is found by the name stored in FilterMatch, and the out index is not
            // used. A name that no longer resolves to a filter clears the panel as if nothing had
            // matched.
            if (!row.IsFilterMatchNull() && !string.IsNullOrEmpty(row.FilterMatch))
            {
                int tmp;
                Filter filter = Filters.GetFilter(row.FilterMatch, out tmp);
                if (filter != null)
                {
                    SpamToolInfoFilters.SetIntValue(filter.Rating, false);
                    SpamToolInfoFilters.ExpanderHeaderText = filter.Name;
                }
                else
                {
                    ClearFiltersInfo(0);
                }
            }
            else
            {
                ClearFiltersInfo(0);
            }

            TxtBlkClassificationTotalHeader.FontWeight = FontWeights.Bold;
            RectNeedle.RenderTransform = RotateNeedleTransform(classificationValue);
        }


        /// <summary>
        /// A piecewise-linear map from score to needle angle in degrees. From -100 to 100 the
        /// needle turns 0.8 degrees per point, and from 100 to 200 (and -100 to -200) 0.4 degrees
        /// per point, up to ±120. Beyond ±200 it is clamped to ±130. Examples: 50 gives 40, 150
        /// gives 80 + 50/100*40 = 100, 200 gives 120, 201 gives 130, and -150 gives -100.
        /// </summary>
        public static RotateTransform RotateNeedleTransform(int totalValue)
        {
            double angle;

            if (totalValue > 200)
            {
                angle = 130;
            }
            else if (totalValue < -200)
            {
                angle = -130;
            }
            else if (totalValue > 100)
            {
                double tmp = (double)(totalValue - 100) / 100D * 40;
                angle = 80 + tmp;
            }
            else if (totalValue < -100)
            {
                double tmp = (double)(totalValue + 100) / 100D * 40;
                angle = -80 + tmp;
            }
            else
            {
                angle = ((double)totalValue) / 100 * 80;
            }

            return new RotateTransform(angle);
        }

        private static string rblTextTemplate = null;

        /// <summary>
        /// Expects the RBL hit as fields split by RBLDelimiter: IP, then server address, then an
        /// optional cache flag. For "IP;address;1" the server's name is looked up from the address
        /// (falling back to the raw address) and " - cache" is appended. The result is the template
        /// with [$IP] and [$Server] replaced. It returns null when the input is empty, the template
        /// is not loaded, or there are fewer than two fields.
        /// </summary>
        private string ParseRBLInfo(string str)
        {
            if (string.IsNullOrEmpty(str) || rblTextTemplate == null)
            {
                return null;
            }

            string[] split = str.Split(new char[] { RBLDelimiter });
            if (split.Length < 2)
            {
                return null;
            }
            string server = OriginOfSpam.FindNameFromAddress(split[1]);
            if (server == null)
            {
                server = split[1];
            }
            if (split.Length > 2 && split[2].Equals("1"))
            {
                server += " - cache";
            }

            if (split.Length >= 2)
            {
                return rblTextTemplate.Replace("[$IP]", split[0]).Replace("[$Server]", server);
            }
            return null;
        }

        /// <summary>
        /// Empties every panel with null, shows Undetermined, dims the gauge to 0.25 and removes
        /// the needle rotation. Dropping the row makes the add/remove links do nothing until the
        /// next LoadEmailRowData.
        /// </summary>
        public void ClearInfo()
        {
            ClearLearningInfo(null);
            ClearBlacklistInfo(null);
            ClearFriendsListInfo(null);
            ClearRBLInfo(null);
            ClearFirstAlertInfo(null);
            ClearFiltersInfo(null);
            TxtBlkClassificationTotalValue.Text = null;
            LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Undetermined");
            LblClassificationValue.Foreground = MailGridAndPreview.ClassificationUndeterminedBrush;
            TxtBlkClassificationTotalHeader.FontWeight = FontWeights.Normal;
            this.GrdSpamGuageComposite.Opacity = 0.25;
            RectNeedle.RenderTransform = null;
            row = null;
        }
        #endregion

        #region FriendsList or Blacklist Add/Remove

        /// <summary>
        /// Marker objects compared by reference; stored in a link's Tag so its click handler knows
        /// whether it is in Add or Remove mode.
        /// </summary>
        private static readonly object AddTag = new object();
        private static readonly object RemoveTag = new object();

        /// <summary>
        /// A state that is neither marker leaves the text and icon unchanged but is still stored in
        /// Tag.
        /// </summary>
        private void SetAddRemoveFriendState(object state)
        {
            if (state == AddTag)
            {
                LnkActAddRemoveFriend.TextContent = App.FindLanguageString(LanguageXMLSection, "FriendsList/AddButton", "@Text");
                LnkActAddRemoveFriend.Icon = addIconBrush;
            }
            else if (state == RemoveTag)
            {
                LnkActAddRemoveFriend.TextContent = App.FindLanguageString(LanguageXMLSection, "FriendsList/RemoveButton", "@Text");
                LnkActAddRemoveFriend.Icon = removeIconBrush;
            }
            LnkActAddRemoveFriend.Tag = state;
        }

        private void SetAddRemoveBlackState(object state)
        {
            if (state == AddTag)
            {
                LnkActAddRemoveBlack.TextContent = App.FindLanguageString(LanguageXMLSection, "Blacklist/AddButton", "@Text");
                LnkActAddRemoveBlack.Icon = addIconBrush;
            }
            else if (state == RemoveTag)
            {
                LnkActAddRemoveBlack.TextContent = App.FindLanguageString(LanguageXMLSection, "Blacklist/RemoveButton", "@Text");
                LnkActAddRemoveBlack.Icon = removeIconBrush;
            }
            LnkActAddRemoveBlack.Tag = state;
        }

        /// <summary>
        /// Add mode adds the sender address extracted from From. Remove mode removes the stored
        /// FriendMatch entry rather than the sender address, and only if that entry is present.
        /// Nothing happens without a row or a sender address that can be extracted, and the panel
        /// is not refreshed here.
        /// </summary>
        private void AddRemoveFriend_Click(object sender, RoutedEventArgs e)
        {
            if (row != null)
            {
                string senderAddress = EmailDataSet.ExtractSenderEmail(row.From);
                if (senderAddress != null)
                {
                    if (LnkActAddRemoveFriend.Tag == AddTag)
                    {
                        SpamTools.FriendsListSettings.AddEmail(senderAddress);
                    }
                    else if (LnkActAddRemoveFriend.Tag == RemoveTag)
                    {
                        if (!row.IsFriendMatchNull() && !string.IsNullOrEmpty(row.FriendMatch))
                        {
                            SpamTools.FriendsListSettings.RemoveEmail(row.FriendMatch);
                        }
                    }
                }
            }
            // Marking the event handled stops the routed click from bubbling to parent elements.
            e.Handled = true;
        }

        /// <summary>
        /// Mirrors AddRemoveFriend_Click for the blacklist: Add mode adds the sender address, and
        /// Remove mode removes the stored BlacklistMatch entry.
        /// </summary>
        private void AddRemoveBlack_Click(object sender, RoutedEventArgs e)
        {
            if (row != null)
            {
                string senderAddress = EmailDataSet.ExtractSenderEmail(row.From);
                if (senderAddress != null)
                {
                    if (LnkActAddRemoveBlack.Tag == AddTag)
                    {
                        SpamTools.BlacklistSettings.AddEmail(senderAddress);
                    }
                    else if (LnkActAddRemoveBlack.Tag == RemoveTag)
                    {
                        if (!row.IsBlacklistMatchNull() && !string.IsNullOrEmpty(row.BlacklistMatch))
                        {
                            SpamTools.BlacklistSettings.RemoveEmail(row.BlacklistMatch);
                        }
                    }
                }
            }
            e.Handled = true;
        }
        #endregion

        #region Click handling
        /// <summary>
        /// The null check avoids raising the event when no handler is subscribed; the argument
        /// tells the handler which settings page to open.
        /// </summary>
        private void TriggerDisplaySpamToolEvent(SpamTools.SubSetting sub)
        {
            if (DisplaySpamToolEvent != null)
                DisplaySpamToolEvent(this, new SpamToolSideBar.DisplaySpamToolEventArgs(sub));
        }

        private void EditFriendsList_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.FriendsList);
            e.Handled = true;
        }

        private void EditBlacklist_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.Blacklist);
            e.Handled = true;
        }

        private void EditFilters_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.Filters);
            e.Handled = true;
        }

        private void EditLearning_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.Learning);
            e.Handled = true;
        }

        private void EditRBL_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.RBL);
            e.Handled = true;
        }

        private void EditFirstAlert_Click(object sender, RoutedEventArgs e)
        {
            TriggerDisplaySpamToolEvent(SpamTools.SubSetting.FirstAlert);
            e.Handled = true;
        }

        /// <summary>
        /// The sender argument is not used; this only asks listeners to show the sidebar.
        /// </summary>
        private void SpamToolButton_Click(object sender)
        {
            if (ShowSidebarRequest != null)
                ShowSidebarRequest(this);
        }
        #endregion

        #region Exanded mode

        /// <summary>
        /// Separates the fields of the RBLHit string that ParseRBLInfo splits.
        /// </summary>
        public static readonly char RBLDelimiter = ';';

        #endregion

        /// <summary>
        /// Shows or hides four panels from the current settings at load time. The blacklist panel
        /// needs at least one entry and the RBL panel at least one RBL checked. The friends list
        /// and filters panels keep their XAML visibility.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            BayesianEnabled = LearningSettings.LearningEnabled;
            BlacklistEnabled = FriendAndBlackLists.BlacklistCount > 0;
            DNSBLEnabled = OriginOfSpam.NumRBLsChecked > 0;
            FirstAlertEnabled = FirstAlert.FAEnabled;
        }
        #region Expandable StackPanels

        /// <summary>
        /// Forwards the total button's click to SpamToolButton_Click, which raises
        /// ShowSidebarRequest.
        /// </summary>
        private void BtnExpandedTotal_Click(object sender, RoutedEventArgs e)
        {
            SpamToolButton_Click(sender);
        }
        #endregion
    }
}
