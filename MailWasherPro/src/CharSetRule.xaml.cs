/*
 * Code-behind for a filter rule row where the user picks character-set languages from check boxes
 * placed inside a combo box. The row also has an And/Or/Not operator and a position label. The
 * constructor tags each check box with the token that LanguageExpression reads and writes, then
 * selects the summary item CmbBxItmDisplayed. LanguageExpression converts between the checked
 * boxes and a comma-separated string. Its setter and the DropDownClosed handler both call
 * UpdateLanguageDisplay to rewrite the summary text, and the delete button handlers swap hover
 * brushes taken from resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace  MailWasherPro
{
    /// <summary>
    /// Interaction logic for CharSetRule.xaml
    /// </summary>
    public partial class CharSetRule : UserControl
    {
        public CharSetRule()
        {
            InitializeComponent();
            // Tags must be set before LanguageExpression is used, because both its getter and its
            // setter match check boxes by their Tag strings.
            TagItems();
            // Selecting the summary item makes the closed combo box show its text rather than one
            // of the check boxes.
            CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;
            CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/CharSet/EmptyText");
        }

        /// <summary>
        /// Each tag is the token written into and matched within the language expression string,
        /// separate from the text the check box displays.
        /// </summary>
        private void TagItems()
        {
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
        /// Write-only; shows the rule's number in TxtBlkPosition.
        /// </summary>
        public int RulePosition
        {
            set
            {
                TxtBlkPosition.Text = value.ToString();
            }
        }

        public string GroupOperator
        {
            get
            {
                string selectedOp = "And";
                // Indexes 0 to 2 follow the operator list order, and -1 (no selection) gives
                // "None"; any other index keeps the "And" default.
                switch (CmbBxRuleOperator.SelectedIndex)
                {
                    case (-1): selectedOp = "None";
                        break;
                    case (0): selectedOp = "And";
                        break;
                    case (1): selectedOp = "Or";
                        break;
                    case (2): selectedOp = "Not";
                        break;
                }
                return selectedOp;
            }

            set
            {
                string op = value;
                // Null, empty or unrecognized strings leave the current selection unchanged, and
                // matching is case-sensitive.
                if (!string.IsNullOrEmpty(op))
                {
                    switch (op)
                    {
                        case "None":
                            {
                                CmbBxRuleOperator.SelectedIndex = -1;
                                break;
                            }
                        case "And":
                            {
                                CmbBxRuleOperator.SelectedIndex = 0;
                                break;
                            }
                        case "Or":
                            {
                                CmbBxRuleOperator.SelectedIndex = 1;
                                break;
                            }
                        case "Not":
                            {
                                CmbBxRuleOperator.SelectedIndex = 2;
                                break;
                            }
                    }
                }
            }
        }

        public string LanguageExpression
        {
            get 
            {
                string langExp = null;
                System.Windows.Controls.CheckBox chkBx = null;
                // Items are walked in list order, so tags come out in that order; items whose
                // content is not a CheckBox, such as the summary item, are skipped.
                foreach (System.Windows.Controls.ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
                {
                    if (cmbBxItm.Content is System.Windows.Controls.CheckBox)
                    {
                        chkBx = (System.Windows.Controls.CheckBox)cmbBxItm.Content;
                        // Checked tags are joined with commas and no spaces. For example, checking
                        // Greek and Thai gives "Greek,Thai" if Greek comes first in the list. With
                        // nothing checked the result stays null.
                        if (chkBx.IsChecked.Value)
                        {
                            // Compose
                            langExp = langExp == null ? (string)chkBx.Tag : langExp + "," + (string)chkBx.Tag;
                        }
                    }
                }
                return langExp;
            }

            set
            {
                System.Windows.Controls.CheckBox chkBx = null;
                foreach (System.Windows.Controls.ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
                {
                    if (cmbBxItm.Content is System.Windows.Controls.CheckBox)
                    {
                        chkBx = (System.Windows.Controls.CheckBox)cmbBxItm.Content;
                        // The spacing of every check box item is reset each time this setter runs,
                        // whatever the value.
                        cmbBxItm.Padding = new Thickness(10, 0, 0, 0);
                        chkBx.Margin = new Thickness(0, 0, 0, 0);
                        chkBx.Padding = new Thickness(10, 0, 0, 0);
                        // This is a case-insensitive substring search, so "arabic, thai" checks
                        // both Arabic and Thai. Boxes whose tag is not found are not unchecked and
                        // keep their current state.
                        if (!string.IsNullOrEmpty(value) && value.IndexOf((string)chkBx.Tag, StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            chkBx.IsChecked = true;
                        }
                    }
                }
                // Refreshes the summary, which otherwise updates only when the drop-down closes.
                UpdateLanguageDisplay();
            }
        }

        /// <summary>
        /// Builds the summary from the visible label text of the checked boxes, not from their
        /// tags, and writes it into the summary item.
        /// </summary>
        private void UpdateLanguageDisplay()
        {
            // Reselects the summary item so the closed combo box keeps showing the summary after
            // the user has clicked items in the list.
            CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;
            System.Windows.Controls.CheckBox chkBx = null;
            List<String> langExp = new List<String>();
            string lang=null;
            foreach (System.Windows.Controls.ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
            {
                if (cmbBxItm.Content is System.Windows.Controls.CheckBox)
                {
                    chkBx = (System.Windows.Controls.CheckBox)cmbBxItm.Content;
                    if (chkBx.IsChecked.Value)
                    {
                        lang=((System.Windows.Controls.TextBlock)chkBx.Content).Text;
                        // Keeps the label text up to one character before the first '(', which
                        // drops the space before it. For "Greek (x)", '(' is at index 6, giving
                        // Substring(0, 5) = "Greek". The label must be a TextBlock containing '('
                        // with at least one character before it.
                        langExp.Add(lang.Substring(0, lang.IndexOf('(')-1));
                    }
                }
            }
            // Names are joined with ", ", e.g. "Greek, Thai"; with nothing checked, the localized
            // empty text is put back.
            if (langExp.Count > 0)
            {
                lang = langExp[0];
                for (int i = 1; i < langExp.Count; i++)
                {
                    lang+= ", " + langExp[i];
                }
                CmbBxItmDisplayed.Content = lang;
            }
            else
            {
                CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/CharSet/EmptyText");
            }
        }

        /// <summary>
        /// Updates the summary once the user closes the list after toggling boxes.
        /// </summary>
        private void CmbBxLanguage_DropDownClosed(object sender, EventArgs e)
        {
            UpdateLanguageDisplay();
        }

        /// <summary>
        /// Sets the hover brushes from resources; MouseLeave restores the normal ones.
        /// </summary>
        private void BtnDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Button).Background =this.FindResource("FSRemoveButtonMouseOverBackground") as Brush;
            (sender as Button).BorderBrush = this.FindResource("FSRemoveButtonMouseOverBorder") as Brush;
        }

        private void BtnDelete_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Button).Background = this.FindResource("FSRemoveButtonBackground") as Brush;
            (sender as Button).BorderBrush = this.FindResource("FSRemoveButtonBorder") as Brush;
        }
    }
}
