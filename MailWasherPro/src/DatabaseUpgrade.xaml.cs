/*
 * Runs a dialog that upgrades the mail database and lets the user choose which categories of data
 * to keep. The DatabaseMetrics setter fills in a count for each category and hides the empty ones.
 * The action button then starts the upgrade through App.MailAPI. Progress comes back as
 * APIDatabaseUpgrade events: the handler maps each action string to an ActionID, works out the
 * table from the message text, and updates the progress text, the bar and each category's wait and
 * done markers. Every UI change goes through an XThread wrapper that uses the Dispatcher when the
 * event arrives off the main thread, and UPGRADE_DONE sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace MailWasherPro
{
    public partial class DatabaseUpgrade : Window
    {
        /// <summary>
        /// Only these action strings are acted on. Any other string fails the ContainsKey check in
        /// the handler and is only logged, including names of ActionID members not listed here such
        /// as UPGRADE_START or IMPORT_DONE, so their switch cases never run. Lookups use the
        /// default case-sensitive string comparer.
        /// </summary>
        private Dictionary<string, ActionID> actionIDMapping = new Dictionary<string, ActionID>
        {
            {"EXPORT_DONE", ActionID.EXPORT_DONE },
            {"EXPORT_TABLE_START", ActionID.EXPORT_TABLE_START },
            {"MAKE_DB_START", ActionID.MAKE_DB_START },
            {"IMPORT_START", ActionID.IMPORT_START },
            {"IMPORT_TABLE_START", ActionID.IMPORT_TABLE_START },
            {"IMPORT_PROGRESS", ActionID.IMPORT_PROGRESS},
            {"IMPORT_TABLE_DONE", ActionID.IMPORT_TABLE_DONE},
            {"UPGRADE_DONE", ActionID.UPGRADE_DONE}
        };

        /// <summary>
        /// Root XPath of this dialog's strings in the language file; BindToLanguageFile and the
        /// event handler build their lookups from it.
        /// </summary>
        const string LanguageXMLSection = "Language/DatabaseUpgrade";
        /// <summary>
        /// Set through DatabaseMetrics; BtnAction_Click reads the per-category counts from it when
        /// recording the totals.
        /// </summary>
        private MWP_API.MWPdatabaseMetrics dbm;
        /// <summary>
        /// Amount added to the bar for each IMPORT_PROGRESS event. Each IMPORT_TABLE_DONE then sets
        /// the bar to an exact cumulative total, so any drift from this fixed step is corrected
        /// table by table.
        /// </summary>
        const int ProgressStep = 10;

        /// <summary>
        /// Row counts for the categories the user chose to keep, set in BtnAction_Click. Categories
        /// that are not chosen stay at zero, so they add nothing to the bar maximum or to the
        /// cumulative values.
        /// </summary>
        private int friendsTotal;
        private int blacklistTotal;
        private int corpusTotal;
        private int deletedTotal;

        enum ActionID
        {
            UPGRADE_START = 0,
            UPGRADE_NOT_REQUIRED = 1,
            EXPORT_START = 2,
            EXPORT_TABLE_START = 3,
            EXPORT_TABLE_PROGRESS = 4,
            EXPORT_TABLE_DONE = 5,
            EXPORT_DONE = 6,
            MAKE_DB_START = 7,
            MAKE_DB_DONE = 8,
            IMPORT_START = 9,
            IMPORT_TABLE_START = 10,
            IMPORT_PROGRESS = 11,
            IMPORT_TABLE_DONE = 12,
            IMPORT_DONE = 13,
            UPGRADE_DONE = 14
        }

        public DatabaseUpgrade()
        {
            InitializeComponent();
            // In dark high contrast the window's local resources are cleared, so its elements fall
            // back to application and system styles.
            if (App.IsHighContrastDark)
            {
                Resources.Clear();
            }

            // Cleared so no text shows in the progress area until the button click or the first
            // progress event.
            TxtBlkProgress.Text = null;
            // The subscription is removed in OnClosing. The handler may run off the UI thread,
            // which is why it routes each UI change through an XThread wrapper.
            App.MailAPIEvents.APIDatabaseUpgrade += new APIEvents.MWPDatabaseUpgradeHandler(MailAPIEvents_APIDatabaseUpgrade);
            try
            {
                // When the database file is locked the upgrade cannot start: the action button is
                // disabled, and the warning and the close button are shown so the user can leave.
                // Any exception from this check is swallowed, leaving the dialog in its normal
                // state.
                if (App.databaseFileLocked)
                {
                    BtnAction.IsEnabled = false;
                    txtblcWarning.Visibility = Visibility.Visible;
                    BtnClose.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills only the fixed labels from the language file. The per-category texts are filled by
        /// the DatabaseMetrics setter, because they need the counts.
        /// </summary>
        public void BindToLanguageFile()
        {
            LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Header");

            TxtBlkTitle.Text = App.FindLanguageString(LanguageXMLSection, "Title");
            TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description");

            TxtBlcRetainInfo.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "RetainInformation", "@Header");
            TxtBlcProgress.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "Progress", "@Header");

            BtnAction.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Button", "@StartText");
            BtnClose.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "CloseButton", "@Text");

            txtblcWarning.Text = App.FindLanguageString(LanguageXMLSection, "LockedWarning", "@Text");
        }

        public static void UpdateLanguageFileFull()
        {
            // Method is used to define language file XML node order
            App.FindLanguageString(LanguageXMLSection, "@Header");
            App.FindLanguageString(LanguageXMLSection, "Title");
            App.FindLanguageString(LanguageXMLSection, "Description");

            string xp = "Language/DatabaseUpgrade/RetainInformation";
            App.FindLanguageString(xp, "@Header");
            App.FindLanguageString(xp, "FriendsList", "@Text");
            App.FindLanguageString(xp, "Blacklist", "@Text");
            App.FindLanguageString(xp, "Learning", "@Text");
            App.FindLanguageString(xp, "DeletedMail", "@Text");

            xp = "Language/DatabaseUpgrade/Progress";
            App.FindLanguageString(xp, "@Header");
            App.FindLanguageString(xp, "CreateDB");

            string xpExport = $"{xp}/Exporting";
            App.FindLanguageString(xpExport, "FriendsList");
            App.FindLanguageString(xpExport, "Blacklist");
            App.FindLanguageString(xpExport, "Learning");
            App.FindLanguageString(xpExport, "DeletedMail");

            string xpImport = $"{xpExport}/Importing";
            App.FindLanguageString(xpImport, "FriendsList");
            App.FindLanguageString(xpImport, "Blacklist");
            App.FindLanguageString(xpImport, "Learning");
            App.FindLanguageString(xpImport, "DeletedMail");

            xp = "Language/DatabaseUpgrade/Button";
            App.FindLanguageString(xp, "@StartText");
            App.FindLanguageString(xp, "@CancelText");
        }

        /// <summary>
        /// Called for each upgrade step the mail API raises, and logs each one first. For table
        /// events the message names the table, found by case-insensitive substring tests in the
        /// fixed order friendslist, blacklist, corpus, cache. The first match wins, and a message
        /// that matches none changes nothing.
        /// </summary>
        private void MailAPIEvents_APIDatabaseUpgrade(object sender, XmlDocument doc, string actionID, string message)
        {
            App.LogInfo(string.Format("actionID={0}, message={1}", actionID, message));

            if (actionIDMapping.ContainsKey(actionID))
            {
                string xp;

                switch (actionIDMapping[actionID])
                {
                    case ActionID.UPGRADE_START:
                        break;
                    case ActionID.UPGRADE_NOT_REQUIRED:
                        break;
                    case ActionID.EXPORT_START:
                        break;
                    case ActionID.EXPORT_TABLE_START:
                        // While exporting only the progress text changes; the bar stays
                        // indeterminate from the button click.
                        xp = "Language/DatabaseUpgrade/Progress/Exporting";
                        if (message.IndexOf("friendslist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "FriendsList"));
                            break;
                        }
                        else if (message.IndexOf("blacklist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "Blacklist"));
                            break;
                        }
                        else if (message.IndexOf("corpus", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "Learning"));
                            break;
                        }
                        else if (message.IndexOf("cache", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "DeletedMail"));
                            break;
                        }
                        break;
                    case ActionID.EXPORT_TABLE_PROGRESS:
                        break;
                    case ActionID.EXPORT_TABLE_DONE:
                        break;
                    case ActionID.EXPORT_DONE:
                        break;
                    case ActionID.MAKE_DB_START:
                        XThreadUpdateProgressText(App.FindLanguageString(LanguageXMLSection, "Progress", "CreateDB"));
                        break;
                    case ActionID.MAKE_DB_DONE:
                        break;
                    case ActionID.IMPORT_START:
                        // Importing is the first phase with measurable progress, so the bar leaves
                        // indeterminate mode here and the Value changes below become visible.
                        XThreadStopProgressAnimation();
                        break;
                    case ActionID.IMPORT_TABLE_START:
                        xp = "Language/DatabaseUpgrade/Progress/Importing";
                        if (message.IndexOf("friendslist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "FriendsList"));
                            // The category's wait animation runs until its IMPORT_TABLE_DONE event
                            // swaps it for the done marker.
                            XThreadSetElementVisibility(WaitAnimFriends, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("blacklist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "Blacklist"));
                            XThreadSetElementVisibility(WaitAnimBlacklist, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("corpus", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "Learning"));
                            XThreadSetElementVisibility(WaitAnimLearning, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("cache", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressText(App.FindLanguageString(xp, "DeletedMail"));
                            XThreadSetElementVisibility(WaitAnimDeletedMail, Visibility.Visible);
                            break;
                        }
                        break;
                    case ActionID.IMPORT_PROGRESS:
                        // Adds ProgressStep whatever the number of rows actually imported; for
                        // example, three events move the bar from 0 to 30.
                        XThreadStepProgressValue();
                        break;
                    case ActionID.IMPORT_TABLE_DONE:
                        // When a table finishes, the bar is set to the sum of the totals of that
                        // table and every table before it in the order friends, blacklist, corpus,
                        // cache. For example, with 25 friends and 40 blacklist entries, finishing
                        // the blacklist sets the value to 65. The sums follow that order, so they
                        // match the imported amount only when tables finish in that order.
                        if (message.IndexOf("friendslist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressValue(friendsTotal);
                            XThreadSetElementVisibility(WaitAnimFriends, Visibility.Collapsed);
                            XThreadSetElementVisibility(RectFriendsDone, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("blacklist", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressValue(friendsTotal + blacklistTotal);
                            XThreadSetElementVisibility(WaitAnimBlacklist, Visibility.Collapsed);
                            XThreadSetElementVisibility(RectBlacklistDone, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("corpus", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressValue(friendsTotal + blacklistTotal + corpusTotal);
                            XThreadSetElementVisibility(WaitAnimLearning, Visibility.Collapsed);
                            XThreadSetElementVisibility(RectLearningDone, Visibility.Visible);
                            break;
                        }
                        else if (message.IndexOf("cache", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            XThreadUpdateProgressValue(friendsTotal + blacklistTotal + corpusTotal + deletedTotal);
                            XThreadSetElementVisibility(WaitAnimDeletedMail, Visibility.Collapsed);
                            XThreadSetElementVisibility(RectDeletedMailDone, Visibility.Visible);
                            break;
                        }
                        break;
                    case ActionID.IMPORT_DONE:
                        break;
                    case ActionID.UPGRADE_DONE:
                        // Setting DialogResult closes a window shown with ShowDialog, which also
                        // runs OnClosing and removes the event subscription.
                        XThreadSetDialogResult(true);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Off the main thread this uses Dispatcher.Invoke, which blocks the caller until the UI
        /// thread has run the update; on the main thread it calls directly. The other XThread
        /// wrappers follow the same pattern.
        /// </summary>
        private void XThreadSetDialogResult(bool result)
        {
            if (!App.IsMainThread)
            {
                Dispatcher.Invoke(new MWPEventDelegates.XThreadOneArgDelegate(SetDialogResult),
                    new object[] { result });
            }
            else
            {
                SetDialogResult(result);
            }
        }

        /// <summary>
        /// Takes object to fit the one-argument delegate; any argument that is not a bool is
        /// ignored.
        /// </summary>
        private void SetDialogResult(object obj)
        {
            if (obj is bool result)
            {
                this.DialogResult = result;
            }
        }

        private void XThreadSetElementVisibility(UIElement element, Visibility vis)
        {
            if (!App.IsMainThread)
            {
                element.Dispatcher.Invoke(new MWPEventDelegates.XThreadTwoArgsDelegate(SetElementVisibility),
                    new object[] { element, vis });
            }
            else
            {
                SetElementVisibility(element, vis);
            }
        }

        /// <summary>
        /// Both arguments arrive as object through the two-argument delegate; if either has the
        /// wrong type, nothing changes.
        /// </summary>
        private void SetElementVisibility(object element, object vis)
        {
            if (element is UIElement && vis is Visibility)
            {
                ((UIElement)element).Visibility = (Visibility)vis;
            }
        }

        /// <summary>
        /// Lets the user move the window by dragging; DragMove is only valid while the mouse button
        /// is down, so it is called only on a press.
        /// </summary>
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Focus();

            // Copies the caption and border brush, and the header font, from the main window so
            // the dialog matches its theme. Without a main window the XAML defaults stay.
            if (App.MWPMainWindow != null)
            {
                borderCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;

                if (App.MWPMainWindow.InterUIUsed)
                {
                    LblHeader.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }

            // Shrinks the width in proportion to any display scale above 1; for example, a scale
            // of 2 gives 250 instead of 500.
            if (App.WinDisplayScale > 1)
            {
                Width = 500 / App.WinDisplayScale;
            }
        }

        /// <summary>
        /// Write-only. Setting it fills the four category texts by replacing the [$Count] token in
        /// each language string with that category's count.
        /// </summary>
        public MWP_API.MWPdatabaseMetrics DatabaseMetrics
        {
            set
            {
                dbm = value;

                string xp = "Language/DatabaseUpgrade/RetainInformation";
                var wrappingStr = "[$Count]";
                TxtBlkFriendsList.Text = App.FindLanguageString(xp, "FriendsList", "@Text").Replace(wrappingStr, dbm.FriendsCount.ToString());
                TxtBlkBlacklist.Text = App.FindLanguageString(xp, "Blacklist", "@Text").Replace(wrappingStr, dbm.BlackCount.ToString());
                TxtBlkLearning.Text = App.FindLanguageString(xp, "Learning", "@Text").Replace(wrappingStr, dbm.CorpusCount.ToString());
                TxtBlkDeletedMail.Text = App.FindLanguageString(xp, "DeletedMail", "@Text").Replace(wrappingStr, dbm.CacheCount.ToString());


                // A category with a count below 1 is unchecked and hidden. BtnAction_Click then
                // leaves its total at zero and passes -1 for it to the API. Hidden, unlike
                // Collapsed, keeps the checkbox's layout space.
                if (dbm.FriendsCount < 1)
                {
                    ChkBxFriendsList.IsChecked = false;
                    ChkBxFriendsList.Visibility = Visibility.Hidden;
                }
                if (dbm.BlackCount < 1)
                {
                    ChkBxBlacklist.IsChecked = false;
                    ChkBxBlacklist.Visibility = Visibility.Hidden;
                }
                if (dbm.CorpusCount < 1)
                {
                    ChkBxLearning.IsChecked = false;
                    ChkBxLearning.Visibility = Visibility.Hidden;
                }
                if (dbm.CacheCount < 1)
                {
                    ChkBxDeletedMail.IsChecked = false;
                    ChkBxDeletedMail.Visibility = Visibility.Hidden;
                }
            }
        }

        private void XThreadUpdateProgressText(string text)
        {
            if (!App.IsMainThread)
            {
                TxtBlkProgress.Dispatcher.Invoke(new MWPEventDelegates.XThreadOneArgDelegate(UpdateProgressText), new object[] { text });
            }
            else
            {
                UpdateProgressText(text);
            }
        }

        /// <summary>
        /// A null argument leaves the previous progress text in place.
        /// </summary>
        private void UpdateProgressText(object obj)
        {
            if (obj != null)
            {
                TxtBlkProgress.Text = obj.ToString();
            }
        }

        private void XThreadUpdateProgressValue(int val)
        {
            if (!App.IsMainThread)
            {
                PrgBrProgress.Dispatcher.Invoke(new MWPEventDelegates.XThreadOneArgDelegate(UpdateProgressValue), new object[] { val });
            }
            else
            {
                UpdateProgressValue(val);
            }
        }

        private void UpdateProgressValue(object obj)
        {
            // Values that are not an int are ignored.
            if (obj is int)
            {
                PrgBrProgress.Value = (int)obj;
            }
        }

        private void XThreadStepProgressValue()
        {
            if (!App.IsMainThread)
            {
                PrgBrProgress.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(StepProgressValue), new object[] {});
            }
            else
            {
                StepProgressValue();
            }
        }

        private void StepProgressValue()
        {
            // RangeBase coerces Value into the Minimum to Maximum range, so repeated steps cannot
            // push the bar past its maximum.
            PrgBrProgress.Value += ProgressStep;
        }

        private void XThreadStopProgressAnimation()
        {
            if (!App.IsMainThread)
            {
                PrgBrProgress.Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(StopProgressAnimation), new object[] { });
            }
            else
            {
                StopProgressAnimation();
            }
        }

        private void StopProgressAnimation()
        {
            PrgBrProgress.IsIndeterminate = false;
            // Hidden, unlike Collapsed, keeps the animation's layout space, so the elements around
            // it do not move.
            WaitAnimProgress.Visibility = Visibility.Hidden; // Use Hidden
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A new delegate for the same method and instance removes the one added in the
            // constructor, because delegate removal compares target and method. Without this, the
            // closed window would keep receiving upgrade events.
            App.MailAPIEvents.APIDatabaseUpgrade -= new APIEvents.MWPDatabaseUpgradeHandler(MailAPIEvents_APIDatabaseUpgrade);
            base.OnClosing(e);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // The controls are locked first, so the selection cannot change after the totals are
            // captured.
            BtnAction.IsEnabled = false;
            ChkBxFriendsList.IsEnabled = ChkBxBlacklist.IsEnabled = ChkBxLearning.IsEnabled = ChkBxDeletedMail.IsEnabled = false;

            if (ChkBxFriendsList.IsChecked.Value)
            {
                friendsTotal = dbm.FriendsCount;
            }

            if (ChkBxBlacklist.IsChecked.Value)
            {
                blacklistTotal = dbm.BlackCount;
            }

            if (ChkBxLearning.IsChecked.Value)
            {
                corpusTotal = dbm.CorpusCount;
            }

            if (ChkBxDeletedMail.IsChecked.Value)
            {
                deletedTotal = dbm.CacheCount;
            }

            // Each argument is 0 to include a category and -1 to skip it, in the order deleted
            // mail, learning corpus, friends, blacklist. For example, keeping only friends passes
            // -1, -1, 0, -1.
            App.MailAPI.DatabaseUpgrade(deletedTotal > 0 ? 0 : -1,
                corpusTotal > 0 ? 0 : -1,
                friendsTotal > 0 ? 0 : -1,
                blacklistTotal > 0 ? 0 : -1);

            PrgBrProgress.Value = 0;
            // The maximum is the sum of the chosen totals. The last chosen table's
            // IMPORT_TABLE_DONE sets Value to this same sum, because unchosen totals are zero, so
            // the bar ends full.
            PrgBrProgress.Maximum = friendsTotal + blacklistTotal + corpusTotal + deletedTotal;
            // Stays indeterminate until IMPORT_START, because the export phase gives no counts to
            // show.
            PrgBrProgress.IsIndeterminate = true;
            TxtBlkProgress.Text = App.FindLanguageString(LanguageXMLSection, "Progress", "Exporting");
            WaitAnimProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reports whether another handle holds the file by trying to open it for read and write
        /// with no sharing; a missing file is reported as unlocked. Only an IOException counts as
        /// locked; other exceptions, such as denied access, propagate to the caller.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(
                    filePath,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None))
                {
                    // The stream is opened only to test access and is closed at once; the using
                    // block also disposes it.
                    stream.Close();
                }
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            return false;
        }
    }
}
