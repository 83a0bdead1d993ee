/*
 * Shows either the friends list or the blacklist in a list box. SetListType chooses the list,
 * binds the box to that list's addresses and refreshes the box when loading completes. LoadList
 * selects a matching address, and a delete click removes the selected address through the same
 * settings object. SetListType must run first, since fblSettings is null until then.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MailWasherPro;
using MailWasherPro.Utils;

namespace MailWasherPro {
    /// <summary>
    ///     Interaction logic for FriendAndBlacklistPreview.xaml
    /// </summary>
    public partial class FriendAndBlacklistPreview : UserControl {
        private FriendAndBlackLists fblSettings;
        private FriendAndBlackLists.ListType type;

        public FriendAndBlacklistPreview() {
            this.InitializeComponent();
            LstBxItems.Items.Clear();
        }

        public void SetListType(FriendAndBlackLists.ListType type) {
            this.type = type;
            // Any type other than FriendsList maps to the blacklist settings.
            this.fblSettings = type == FriendAndBlackLists.ListType.FriendsList
                ? SpamTools.FriendsListSettings
                : SpamTools.BlacklistSettings;
            this.fblSettings.ListLoadingComplete += FBLSettings_ListLoadingComplete;
            // Items must be empty before ItemsSource is assigned, or WPF throws.
            LstBxItems.Items.Clear();
            LstBxItems.ItemsSource = this.fblSettings.EmailAddressList;
        }

        // ReSharper disable UnusedParameter.Local
        private void FBLSettings_ListLoadingComplete(object sender) {
            // WPF items may only be refreshed on the dispatcher thread that owns them, so the
            // refresh goes through MWPXThreadUtils instead of running inline in the settings
            // event.
            MWPXThreadUtils.XThreadNoArgsInvoke(RefreshList);
        }

        // ReSharper restore UnusedParameter.Local
        public void ResetList() {
            LstBxItems.SelectedItem = null;
            BtnAdd.IsEnabled = true;
        }

        public string HeaderText {
            set { TxtBlkHeaderText.Text = value; }
        }

        public string SettingsText {
            set { TxtBlkGoToSettings.Text = value; }
        }

        public string AddButtonText {
            set { BtnAdd.Content = value; }
        }

        // ReSharper disable UnusedParameter.Local
        private void FBLPreviewInlineManager_DeleteClick(object sender, RoutedEventArgs e) {
            // Reads the list box selection rather than the sender; nothing is removed when no
            // entry is selected.
            var fbl = LstBxItems.SelectedItem as FriendAndBlackLists.FBLModel;
            if (fbl != null) {
                string text = fbl.Text;
                this.fblSettings.RemoveEmail(text);
            }
        }

        public void RefreshList() {
            LstBxItems.Items.Refresh();
        }

        public void LoadList(string match) {
            var list = this.fblSettings.EmailAddressList;
            // A non-negative index means a matching entry was found; otherwise the selection is
            // left unchanged.
            int index = list.BinarySearch(new FriendAndBlackLists.FBLModel(match));
            if (index > -1) {
                FriendAndBlackLists.FBLModel entry = list[index];
                LstBxItems.ScrollIntoView(entry);
                LstBxItems.SelectedItem = entry;
            }
        }

        // ReSharper disable UnusedParameter.Local
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        }
    }
}
