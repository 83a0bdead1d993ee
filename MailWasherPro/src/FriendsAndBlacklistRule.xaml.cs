/*
 * Code-behind for a filter rule row where the user chooses one of four list conditions:
 * blacklisted, not blacklisted, on the friends list or not on it. The row also has an And/Or/Not
 * operator and a position label. The constructor fills the four combo items with localized labels.
 * SelectedSpamTool maps between those items and FilterRule.RuleFields values, and GroupOperator
 * maps the operator combo's index to and from its name. The delete button handlers swap hover
 * brushes taken from resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace  MailWasherPro
{
   
    /// <summary>
    /// Interaction logic for FriendsAndBlacklistRule.xaml
    /// </summary>
    public partial class FriendsAndBlacklistRule : UserControl
    {
        public enum SpamToolFilter
        {
            FriendsList,Blacklist, NotFriend, NotBlacklisted
        }
        public FriendsAndBlacklistRule()
        {
            // The item labels can only be set after InitializeComponent has created the XAML items
            // they are written to.
            InitializeComponent();
            // set labels
            CmbBxItmBlacklist.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/SpamTool/Blacklist");
            CmbBxItmNotBlacklist.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/SpamTool/NotBlacklist");
            CmbBxItmFriendList.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/SpamTool/FriendsList");
            CmbBxItmNotFriendList.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/SpamTool/NotFriendsList");
        }

        public string GroupOperator
        {
            get { 
                string selectedOp="And"; 
                // Index -1 means nothing is selected and maps to "None"; 0 to 2 follow the list
                // order, and any other index keeps the "And" default.
                switch (CmbBxRuleOperator.SelectedIndex)
                {
                    case (-1) : selectedOp="None";
                        break;
                    case (0) : selectedOp="And";
                        break;
                    case (1) : selectedOp="Or";
                        break;
                    case (2) : selectedOp="Not";
                        break;
                }
                return selectedOp;
            }

            set {
                string op = value;
                // Null, empty or unrecognized strings leave the current selection unchanged, and
                // matching is case-sensitive.
                if (!string.IsNullOrEmpty(op))
                {
                    switch (op)
                    {
                        case "None":
                            {
                                CmbBxRuleOperator.SelectedIndex=-1; 
                                break;
                            }
                        case "And" :
                            {
                                CmbBxRuleOperator.SelectedIndex=0; 
                                break;
                            }
                        case "Or":
                            {
                                CmbBxRuleOperator.SelectedIndex=1; 
                                break;
                            }
                        case "Not" :
                            {
                                CmbBxRuleOperator.SelectedIndex=2; 
                                break;
                            }
                    }
                }
            
            }
        }

        /// <summary>
        /// Reads the choice from each item's IsSelected rather than from the combo's SelectedItem.
        /// </summary>
        public FilterRule.RuleFields SelectedSpamTool
        {
            get {
                FilterRule.RuleFields selSpamTool = FilterRule.RuleFields.Blacklist;
                // Items are tested in the order Blacklist, NotBlacklisted, NotFriend. Anything
                // else, including no selection at all, gives FriendsList, so the initial Blacklist
                // value is always overwritten.
                if (CmbBxItmBlacklist.IsSelected)
                {
                    selSpamTool = FilterRule.RuleFields.Blacklist;
                }
                else if (CmbBxItmNotBlacklist.IsSelected)
                {
                    selSpamTool = FilterRule.RuleFields.NotBlacklisted;
                }
                else if (CmbBxItmNotFriendList.IsSelected)
                {
                    selSpamTool = FilterRule.RuleFields.NotFriend;
                }
                else 
                {
                    selSpamTool = FilterRule.RuleFields.FriendsList;
                }
                return selSpamTool;
            }

            set {
                // Only the four list fields are mapped; any other RuleFields value leaves the
                // current selection unchanged.
                switch (value)
                {
                    case FilterRule.RuleFields.Blacklist:
                        {
                            CmbBxSpamTool.SelectedItem = CmbBxItmBlacklist;
                            break; 
                        }
                    case FilterRule.RuleFields.FriendsList:
                        {
                            CmbBxSpamTool.SelectedItem = CmbBxItmFriendList; 
                            break;
                        }
                    case FilterRule.RuleFields.NotBlacklisted:
                        {
                            CmbBxSpamTool.SelectedItem = CmbBxItmNotBlacklist;
                            break;
                        }
                    case FilterRule.RuleFields.NotFriend:
                        {
                            CmbBxSpamTool.SelectedItem = CmbBxItmNotFriendList;
                            break; 
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Write-only; displays the rule's number in TxtBlkPosition.
        /// </summary>
        public int RulePosition
        {
            set { 
                this.TxtBlkPosition.Text = value.ToString();
            }
        }

        /// <summary>
        /// Restores the normal brushes from resources when the pointer leaves the delete button.
        /// </summary>
        private void BtnDelete_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = this.FindResource("FSRemoveButtonBackground") as Brush;
            (sender as Button).BorderBrush = this.FindResource("FSRemoveButtonBorder") as Brush;
        }

        /// <summary>
        /// Sets the hover brushes from resources; MouseLeave restores the normal ones.
        /// </summary>
        private void BtnDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = this.FindResource("FSRemoveButtonMouseOverBackground") as Brush;
            (sender as Button).BorderBrush = this.FindResource("FSRemoveButtonMouseOverBorder") as Brush;
        }
    }
}
