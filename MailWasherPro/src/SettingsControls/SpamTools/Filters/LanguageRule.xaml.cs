/*
 * Lets the user pick the languages for one filter rule. Each language is a checkbox inside a combo
 * box item and is tagged with a fixed key. LanguageExpression turns the checked tags into a
 * comma-separated string, and turns such a string back into checked boxes. A separate display item
 * sums up the checked names, or shows localized empty text, and is refreshed when the drop-down
 * closes or the expression is set. GroupOperator maps the operator combo box index to and from
 * "None", "And", "Or" and "Not".
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Input;

namespace MailWasherPro.SettingsControls.SpamTools.Filters
{
    /// <summary>
    /// Interaction logic for LanguageRule.xaml
    /// </summary>
    public partial class LanguageRule : UserControl
    {
        public LanguageRule()
        {
            InitializeComponent();

            // The LanguageExpression getter and setter both read these tags, so they must be set
            // before either is used.
            TagItems();

            // Selecting the display item makes the closed combo box show summary text instead of
            // one of the checkbox items.
            CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;
            CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Language/EmptyText");
        }

        private void TagItems()
        {
            // The tags are the keys that are written into and matched against the expression
            // string. They do not depend on the checkbox's visible text.
            ChkBxLangArabic.Tag = "Arabic";
            ChkBxLangBaltic.Tag = "Baltic";
            ChkBxLangChinese.Tag = "Chinese";
            ChkBxLangCyrillic.Tag = "Cyrillic";
            ChkBxLangGreek.Tag = "Greek";
            ChkBxLangIndic.Tag = "Indic";
            ChkBxLangHebrew.Tag = "Hebrew";
            ChkBxLangJapanese.Tag = "Japanese";
            ChkBxLangKorean.Tag = "Korean";
            ChkBxLangTamil.Tag = "Tamil";
            ChkBxLangThai.Tag = "Thai";
            ChkBxLangTurkish.Tag = "Turkish";
            ChkBxLangVietnamese.Tag = "Vietnamese";
        }

        /// <summary>
        /// This property is write-only and only shows the position as text.
        /// </summary>
        public int RulePosition
        {
            set { TxtBlkPosition.Text = value.ToString(); }
        }

        public string GroupOperator
        {
            get 
            {
                // An index above 2 falls through the switch and keeps this default, "And".
                string groupOp = "And";

                switch (CmbBxRuleOperator.SelectedIndex)
                {
                    case -1: groupOp = "None"; break;
                    case 0: groupOp = "And"; break;
                    case 1: groupOp = "Or"; break;
                    case 2: groupOp = "Not"; break;
                }

                return groupOp;
            }
            set
            {
                string opString = value;

                // A null, empty or unknown string leaves the current selection unchanged.
                if (!String.IsNullOrEmpty(opString))
                    switch (opString)
                    {
                        case "None": CmbBxRuleOperator.SelectedIndex = -1; break;
                        case "And": CmbBxRuleOperator.SelectedIndex = 0; break;
                        case "Or": CmbBxRuleOperator.SelectedIndex = 1; break;
                        case "Not": CmbBxRuleOperator.SelectedIndex = 2; break;
                    }
            }
        }

        public string LanguageExpression
        {
            get
            {
                string expression = null;
                CheckBox chkBx = null;

                // Only items whose content is a CheckBox count, so the display item is skipped.
                // For example, with Arabic and Thai checked this returns "Arabic,Thai". With
                // nothing checked it returns null.
                foreach (ComboBoxItem item in CmbBxLanguage.Items)
                {
                    if (item.Content is CheckBox)
                    {
                        chkBx = (CheckBox)item.Content;
                        if (chkBx.IsChecked.Value)
                            expression = expression == null ? (string)chkBx.Tag : expression + "," + (string)chkBx.Tag;
                    }
                }

                return expression;
            }
            set
            {
                CheckBox chkBx = null;

                foreach (ComboBoxItem item in CmbBxLanguage.Items)
                {
                    if (item.Content is CheckBox)
                    {
                        chkBx = (CheckBox)item.Content;

                        // The setter only checks boxes and never unchecks them, so earlier checks
                        // remain. Matching looks for the tag as a substring, ignoring case. For
                        // example, "arabic,thai" checks Arabic and Thai.
                        if (value != null && value.IndexOf((string)chkBx.Tag, StringComparison.OrdinalIgnoreCase) > -1)
                            chkBx.IsChecked = true;
                    }
                }

                UpdateLanguageDisplay();
            }
        }

        /// <summary>
        /// Builds the summary from the visible TextBlock text of each checked box, joined with ",
        /// ", and shows it in the display item.
        /// </summary>
        private void UpdateLanguageDisplay()
        {
            // The user may have clicked a checkbox item, so the display item is selected again
            // before its content is rebuilt.
            CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;

            CheckBox chkBx = null;
            List<string> checkedLangs = new List<string>();
            string langText = null;

            foreach (ComboBoxItem item in CmbBxLanguage.Items)
            {
                if (item.Content is CheckBox)
                {
                    chkBx = (CheckBox)item.Content;
                    // The margin is set again on every refresh.
                    chkBx.Margin = new Thickness(10, 0, 10, 0);

                    if (chkBx.IsChecked.Value)
                    {
                        // This cast requires each checkbox's content to be a TextBlock.
                        langText = ((TextBlock)chkBx.Content).Text;
                        checkedLangs.Add(langText);
                    }
                }
            }

            if (checkedLangs.Count > 0)
            {
                langText = checkedLangs[0];

                for (int i = 1; i < checkedLangs.Count; i++)
                    langText = langText + ", " + checkedLangs[i];

                CmbBxItmDisplayed.Content = langText;
            }
            else
                CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Language/EmptyText");
        }

        /// <summary>
        /// Closing the drop-down is when the user's checkbox changes are copied into the summary
        /// text.
        /// </summary>
        private void CmbBxLanguage_DropDownClosed(object sender, EventArgs e)
        {
            UpdateLanguageDisplay();
        }

        /// <summary>
        /// Swaps the delete button's brushes to the hover resources. MouseLeave restores the normal
        /// ones.
        /// </summary>
        private void BtnDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSRemoveButtonMouseOverBackground") as Brush;
            (sender as Button).BorderBrush = FindResource("FSRemoveButtonMouseOverBorder") as Brush;
        }

        private void BtnDelete_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSRemoveButtonBackground") as Brush;
            (sender as Button).BorderBrush = FindResource("FSRemoveButtonBorder") as Brush;
        }
    }
}
