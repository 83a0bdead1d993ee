/*
 * Holds the item models, a visibility converter and the add, modify, delete and purge steps for
 * the friends list and blacklist editor. Add and modify first check the address on the calling
 * thread (magic-subject and unsubscribe entries skip the format check). Add, delete and
 * friends-list modify then run the stored add, modify or delete delegate inside Task.Run. Every
 * change to the bound collection is sent back through the dispatcher or made after the await. Each
 * successful change raises FBLChanged, or FBLPurged when clearing, and reselects the inbox tab
 * when the settings window is visible, so the inbox reloads.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;


namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FriendAndBlackLists.xaml
    /// </summary>
    public partial class FriendAndBlackLists : UserControl
    {
        /// <summary>
        /// Static, so shared by every instance; the friends set includes the blacklisted tag, while
        /// the blacklist set includes the friend tag instead.
        /// </summary>
        public static HashSet<string> FriendChangeStatusList = new HashSet<string> { "Good", "Spam", EmailClassificationText.BlacklistedTag };
        public static HashSet<string> BlackChangeStatusList = new HashSet<string> { "Good", "Spam", EmailClassificationText.FriendTag };
        private static char[] wildCardCharacters = new char[] { '?', '+', '*' };
        private static char[] regexIndicators = new char[] { '\\', '+' };
        /// <summary>
        /// The 500 ms timeout makes a slow match throw RegexMatchTimeoutException rather than hang.
        /// </summary>
        private static readonly Regex _wildCardAnyRegex = new Regex(
            @"\[\\w\?\.""*-*@*]\+", RegexOptions.Compiled, TimeSpan.FromMilliseconds(500));
        /// <summary>
        /// Finds a run of dots that sits at the start or follows any character except a backslash;
        /// in "a.b" it matches "a.", while "a\.b" has no match.
        /// </summary>
        private static readonly Regex _regexUnescapedDot = new Regex(
            @"(^|[^\\])\.+", RegexOptions.Compiled, TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// These static fields keep one value for the whole process, not one per control instance.
        /// </summary>
        private static List<EditFriendWindow.CategoryItem> categoryList = new List<EditFriendWindow.CategoryItem>();
        private static int blacklistCount = 0;
        /// <summary>
        /// Read-only view of blacklistCount for other classes.
        /// </summary>
        public static int BlacklistCount => blacklistCount;

        private static bool importMyprogram = false;
        private static bool importOutlook = false;
        private static bool importYahoo = false;
        private static bool importiCloud = false;
        private static bool importCsv = false;
        private static bool importGmail = false;

        private static readonly Regex WildCardAnyRegex = new Regex(@"\[\\w\?\.""*-*@*]\+", RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Clears only the in-memory collection that matches type; setting ItemsSource to null and
        /// back makes the ListBox or ListView rebuild from the emptied collection.
        /// </summary>
        private void PurgeList()
        {
            if (type == ListType.Blacklist)
            {
                emailAddressList.Clear();
                LstBxEmailList.ItemsSource = null;
                LstBxEmailList.ItemsSource = emailAddressList;
            }

            if (type == ListType.FriendsList)
            {
                emailAddressListLV.Clear();
                lstvwEmailList.ItemsSource = null;
                lstvwEmailList.ItemsSource = emailAddressListLV;
            }

            FBLPurged?.Invoke(this);

            // Reselecting the inbox tab is how the visible settings window gets its lists reloaded
            // after the purge.
            if (App.MWPMainWindow?.SettingsWnd?.Visibility == Visibility.Visible)
            {
                App.MWPMainWindow.TabItmInbox_Selected(null, null);
            }
        }

        #region ListItem Classes and ValueConverter

        public class BooleanToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Anything that is not a true bool, including null, collapses the element.
                return (value is bool && (bool)value) ? Visibility.Visible : Visibility.Collapsed;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Only Visible converts back to true; Hidden and Collapsed both give false.
                return (value is Visibility visibility && visibility == Visibility.Visible);
            }
        }

        /// <summary>
        /// Item for the plain ListBox: equality, hashing and sort order all use Text without regard
        /// to case.
        /// </summary>
        public class FBLModel : IComparable
        {
            //the text of a list item
            public string Text { get; set; }
            public string OldText { get; set; }
            public bool Visible { get; set; }
            public string Tag { get; set; }
            public FBLModel()
            {
                Visible = true;
            }

            public FBLModel(string text)
            {
                Text = text;
                OldText = text;
                Visible = true;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is FBLModel))
                {
                    return false;
                }
                return string.Equals(Text, obj.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                // Uses the same case-insensitive comparer as Equals, so equal items hash alike;
                // Text must be non-null here, because this comparer throws on null.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Text);
            }

            public override string ToString()
            {
                return Text;
            }

            public int CompareTo(object obj)
            {
                if (obj is FBLModel other)
                {
                    return string.Compare(Text, other.Text, StringComparison.OrdinalIgnoreCase);
                }

                // Any non-FBLModel, null included, sorts before this item.
                return 1;
            }
        }

        // For ListView
        public class FBLModelLV : IComparable
        {
            public string Text { get; set; }
            public string OldText { get; set; }
            public bool Visible { get; set; }
            public string Tag { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string Category { get; set; }
            public int CategoryID { get; set; }
            public Brush CategoryColour { get; set; }
            public FBLModelLV()
            {
                Visible = true;
            }

            public FBLModelLV(string text)
            {
                Text = text;
                OldText = text;
                Visible = true;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is FBLModelLV))
                {
                    return false;
                }
                return string.Equals(Text, obj.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Text);
            }

            public override string ToString()
            {
                return Text;
            }

            public int CompareTo(object obj)
            {
                if (obj is FBLModelLV other)
                {
                    return string.Compare(Text, other.Text, StringComparison.OrdinalIgnoreCase);
                }

                return 1;
            }
        }
        public class FriendsListItem
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string Category { get; set; }
        }
        #endregion

        #region Add
        /// <summary>
        /// Returns the added item, or null when the address fails the format check or is already in
        /// the list.
        /// </summary>
        private async Task<FBLModelLV> AddFBLItemLV(FBLModelLV newItem)
        {
            //remove spaces
            string newAddress = newItem.Email?.Trim();

            //Magic emails bypass email validation
            if (!newAddress.Equals(EmailClassificationText.MagicSubject, StringComparison.OrdinalIgnoreCase) &&
                !(newAddress.IndexOf(Constants.UNSUBSCRIBE_KEYWORD, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                //Check if the email is valid
                if (!EmailRegex.IsMatch(newAddress))
                {
                    MessageBox.Show(App.translationData["errmsgInvalidEmailAddress"].Replace(@"\n", "\n"),
                                    App.translationData["boxTitleError"],
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                    return null;
                }
            }

            FBLModelLV result = null;

            // Dispatcher.Invoke blocks this pool thread until the UI thread finishes the duplicate
            // check and insert; the caller's await leaves the UI thread free to run it, so the two
            // do not wait on each other.
            await Task.Run(() =>
            {
                string email = newAddress;

                bool added = Application.Current.Dispatcher.Invoke(() =>
                {
                    // Check for duplicate in FriendList using LINQ Any
                    if (emailAddressListLV.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
                    {
                        return false; // Duplicate found, do not add
                    }

                    // Add to the emailAddressListLV
                    emailAddressListLV.Add(newItem);

                    ApplyCurrentSort();
                    return true;
                });

                if (!added)
                {
                    return;
                }

                // Set before the delegate call, so the item stays in the list and is still
                // returned if the store step throws and is only logged.
                result = newItem;

                // Add to the database
                try
                {
                    // The address is escaped before the delegate gets it, so the stored form
                    // differs from the displayed one.
                    addDelegate?.Invoke(EscapeRegexCharacters(email));

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Raise the FBLChanged event
                        if (FBLChanged != null)
                        {
                            FBLChanged.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.ADDED, email));
                            if (App.MWPMainWindow?.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
                            {
                                App.MWPMainWindow.TabItmInbox_Selected(null, null);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            });

            return result;
        }

        #endregion

        #region Modify

        /// <summary>
        /// Validation and the duplicate check apply to both list types, but the stored change and
        /// item update happen only when type is FriendsList.
        /// </summary>
        private async Task ModifyFBLItemLvAsync(FriendAndBlackLists.FBLModelLV oldItem, string newAddress, string oldAddress, string name = "", string lastSeen = "", string selectedTag = null)
        {
            try
            {

                //Magic emails bypass email validation
                if (!newAddress.Equals(EmailClassificationText.MagicSubject, StringComparison.OrdinalIgnoreCase) &&
                    !(newAddress.IndexOf(Constants.UNSUBSCRIBE_KEYWORD, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    //Check if the email is valid
                    if (!EmailRegex.IsMatch(newAddress))
                    {
                        MessageBox.Show(App.translationData["errmsgInvalidEmailAddress"].Replace(@"\n", "\n"),
                                    App.translationData["boxTitleError"],
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                        return;
                    }
                }

                //Ensure that the new email doesn't already exist
                if (emailAddressListLV.Any(x => !ReferenceEquals(x, oldItem) && string.Equals(x.Text, newAddress, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(App.translationData["errmsgDuplicateEmailAddress"],
                                    App.translationData["boxTitleError"],
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                    return;
                }

                if (type == ListType.FriendsList)
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            // selectedTag, when given, replaces the escaped old address as the key
                            // passed to modifyDelegate.
                            string tag = selectedTag ?? EscapeRegexCharacters(oldAddress);
                            modifyDelegate.Invoke(tag, EscapeRegexCharacters(newAddress));

                            //UI thread change
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Raise the event for property change
                                FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.MODIFIED, newAddress, oldAddress));
                            });
                        });

                        // These updates run after the await, so they happen only if the delegate
                        // did not throw; on failure the item keeps its old values and the error is
                        // logged.
                        oldItem.Text = newAddress;
                        oldItem.Name = name;
                        oldItem.Email = newAddress;
                        ApplyCurrentSort();

                        // Reassigning ItemsSource makes the ListView show the edited properties,
                        // since the item raises no change notifications of its own.
                        lstvwEmailList.ItemsSource = null;
                        lstvwEmailList.ItemsSource = emailAddressListLV;

                        //if the main window isn't closed, reload blacklist and whitelist
                        if (App.MWPMainWindow?.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
                        {
                            App.MWPMainWindow.TabItmInbox_Selected(null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogExceptionError(ex);
                    }
                }
            }
            catch (TaskCanceledException) { return; }
        }
        #endregion


        #region Delete

        /// <summary>
        /// The delete delegate runs first; if it throws, the item stays in the list and no event is
        /// raised.
        /// </summary>
        private async Task DeleteFBLItemLv(FBLModelLV itemToRemove)
        {
            await Task.Run(() =>
            {
                string email = itemToRemove?.Email;
                try
                {
                    // Uses the same escaping as add, so the key passed here matches the one given
                    // to addDelegate for this address.
                    deleteDelegate.Invoke(EscapeRegexCharacters(email));

                    //Delete the item at index 
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Remove relies on FBLModelLV.Equals, so it removes the first item whose
                        // Text matches without regard to case.
                        emailAddressListLV.Remove(itemToRemove);
                        ApplyCurrentSort();
                        // Raise the FBLChanged event
                        FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.DELETED, email));

                        if (App.MWPMainWindow?.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible)
                        {
                            App.MWPMainWindow.TabItmInbox_Selected(null, null);
                        }
                    });
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            });
        }

        #endregion
    }
}
