/*
 * Backs a WPF control for a file-type filter rule, in which checkboxes inside the extension combo
 * box carry extension tags. ExtentionExpression turns the checked set into a comma-separated tag
 * string and back. The constructor tags the checkboxes, then selects a placeholder item that shows
 * either a language string or the joined labels of the checked boxes. GroupOperator maps the
 * operator combo's index to "None", "And", "Or" or "Not" and back. UpdateExtentionDisplay
 * refreshes the placeholder after the setter runs and each time the drop-down closes.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for FileTypeRule.xaml
    /// </summary>
    public partial class FileTypeRule : UserControl
    {
        #region Constructor
        public FileTypeRule()
        {
            InitializeComponent();

            // Must run before ExtentionExpression is read or set, because both read each
            // checkbox's Tag.
            TagItems();

            // Selecting the placeholder makes the closed combo box show a summary rather than one
            // checkbox.
            CmbBxExtention.SelectedItem = CmbBxItmDisplayed;
            CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/FileType/EmptyText");
        }

        /// <summary>
        /// These tags are what ExtentionExpression emits and matches against. Media tags are
        /// lowercase, so the getter emits "jpg", while the setter's case-insensitive match still
        /// accepts "JPG".
        /// </summary>
        void TagItems()
        {
            // Applications & Potentially Dangerous Files
            ChkBxTypeExe.Tag = "EXE";
            ChkBxTypePif.Tag = "PIF";
            ChkBxTypeApplication.Tag = "APPLICATION";
            ChkBxTypeGadget.Tag = "GADGET";
            ChkBxTypeMsi.Tag = "MSI";
            ChkBxTypeMsp.Tag = "MSP";
            ChkBxTypeCom.Tag = "COM";
            ChkBxTypeScr.Tag = "SCR";
            ChkBxTypeHta.Tag = "HTA";
            ChkBxTypeCpl.Tag = "CPL";
            ChkBxTypeMsc.Tag = "MSC";
            ChkBxTypeJar.Tag = "JAR";
            ChkBxTypeBat.Tag = "BAT";
            ChkBxTypeCmd.Tag = "CMD";
            ChkBxTypeVb.Tag = "VB";
            ChkBxTypeVbs.Tag = "VBS";
            ChkBxTypeVbe.Tag = "VBE";
            ChkBxTypeJs.Tag = "JS";
            ChkBxTypeJse.Tag = "JSE";
            ChkBxTypeWs.Tag = "WS";
            ChkBxTypeWsf.Tag = "WSF";
            ChkBxTypeWsc.Tag = "WSC";
            ChkBxTypeWsh.Tag = "WSH";
            ChkBxTypePs1.Tag = "PS1";
            ChkBxTypePs1xml.Tag = "PS1XML";
            ChkBxTypePs2.Tag = "PS2";
            ChkBxTypePs2xml.Tag = "PS2XML";
            ChkBxTypePsc1.Tag = "PSC1";
            ChkBxTypePsc2.Tag = "PSC2";
            ChkBxTypeMsh.Tag = "MSH";
            ChkBxTypeMsh1.Tag = "MSH1";
            ChkBxTypeMsh2.Tag = "MSH2";
            ChkBxTypeMshxml.Tag = "MSHXML";
            ChkBxTypeMsh1xml.Tag = "MSH1XML";
            ChkBxTypeMsh2xml.Tag = "MSH2XML";
            ChkBxTypeScf.Tag = "SCF";
            ChkBxTypeLnk.Tag = "LNK";
            ChkBxTypeInf.Tag = "INF";
            ChkBxTypeReg.Tag = "REG";

            // Office Documents
            ChkBxTypeDoc.Tag = "DOC";
            ChkBxTypeXls.Tag = "XLS";
            ChkBxTypePpt.Tag = "PPT";
            ChkBxTypeDocm.Tag = "DOCM";
            ChkBxTypeDotm.Tag = "DOTM";
            ChkBxTypeXlsm.Tag = "XLSM";
            ChkBxTypeXltm.Tag = "XLTM";
            ChkBxTypeXlam.Tag = "XLAM";
            ChkBxTypePptm.Tag = "PPTM";
            ChkBxTypePotm.Tag = "POTM";
            ChkBxTypePpam.Tag = "PPAM";
            ChkBxTypePpsm.Tag = "PPSM";
            ChkBxTypeSldm.Tag = "SLDM";
            ChkBxTypePdf.Tag = "PDF";
            ChkBxTypeDocx.Tag = "DOCX";
            ChkBxTypeXlsx.Tag = "XLSX";
            ChkBxTypePptx.Tag = "PPTX";

            // Archive Files
            ChkBxTypeRar.Tag = "RAR";
            ChkBxTypeZip.Tag = "ZIP";

            // Media Files
            ChkBxTypeJpg.Tag = "jpg";
            ChkBxTypeBmp.Tag = "bmp";
            ChkBxTypeMp3.Tag = "mp3";
            ChkBxTypeWav.Tag = "wav";

        }
        #endregion Constructor

        #region Public Properites
        /// <summary>
        /// Write-only; the number is shown only as text.
        /// </summary>
        public int RulePosition
        {
            set { TxtBlkPosition.Text = value.ToString(); }
        }

        public string GroupOperator
        {
            get
            {
                // "And" is also returned for any index above 2.
                string strOperator = "And";
                switch (CmbBxRuleOperator.SelectedIndex)
                {
                    case -1:
                        strOperator = "None";
                        break;
                    case 0:
                        strOperator = "And";
                        break;
                    case 1:
                        strOperator = "Or";
                        break;
                    case 2:
                        strOperator = "Not";
                        break;
                }

                return strOperator;
            }
            set
            {
                string strOperator = value;
                // Null, empty or unrecognised values leave the current selection as it is.
                // Matching is case-sensitive, so "and" changes nothing.
                if (!string.IsNullOrEmpty(strOperator))
                {
                    switch (strOperator)
                    {
                        case "None":
                            CmbBxRuleOperator.SelectedIndex = -1;
                            break;
                        case "And":
                            CmbBxRuleOperator.SelectedIndex = 0;
                            break;
                        case "Or":
                            CmbBxRuleOperator.SelectedIndex = 1;
                            break;
                        case "Not":
                            CmbBxRuleOperator.SelectedIndex = 2;
                            break;
                    }
                }
            }

        }

        public string ExtentionExpression
        {
            get
            {
                // Stays null, not empty, when no box is checked.
                string strValue = null;
                CheckBox chkBx = null;

                // Only items whose content is a CheckBox count, so the placeholder is skipped.
                // Output order follows item order in the combo box, not the order given to the
                // setter.
                foreach (ComboBoxItem cmbBxItm in CmbBxExtention.Items)
                {
                    if (cmbBxItm.Content is CheckBox)
                    {
                        chkBx = (CheckBox)cmbBxItm.Content;
                        if (chkBx.IsChecked.Value == true)
                        {
                            // For example, with EXE then ZIP checked, the first pass gives "EXE"
                            // and the second gives "EXE,ZIP".
                            strValue = strValue == null ? (string)chkBx.Tag : strValue + "," + (string)chkBx.Tag;
                        }
                    }
                }

                return strValue;
            }
            set
            {
                CheckBox chkBx = null;
                // For example, "exe, Zip" splits into "exe" and " Zip", and the spaces are trimmed
                // during matching. This setter only checks boxes and never unchecks them, so
                // earlier checks survive a later set.
                List<string> lstExtentions = new List<string>(value.Split(','));

                foreach (ComboBoxItem cmbBxItm in CmbBxExtention.Items)
                {
                    if (cmbBxItm.Content is CheckBox)
                    {
                        chkBx = (CheckBox)cmbBxItm.Content;

                        // Spacing is reapplied to every checkbox item on each set, whether or not
                        // that box matches.
                        cmbBxItm.Padding = new Thickness(10, 0, 0, 0);
                        chkBx.Margin = new Thickness();
                        chkBx.Padding = new Thickness(10, 0, 0, 0);

                        string strTag = (string)chkBx.Tag;
                        // Comparison trims each entry and ignores case, so " exe" checks the box
                        // tagged "EXE".
                        if (lstExtentions.Exists(s => string.Equals(s.Trim(), strTag, StringComparison.OrdinalIgnoreCase)))
                        {
                            chkBx.IsChecked = true;
                        }
                    }
                }

                // Refreshes the summary, because the checks changed without the drop-down closing.
                UpdateExtentionDisplay();
            }

        }
        #endregion

        #region Private Methods

        void UpdateExtentionDisplay()
        {
            // Reselects the placeholder so the summary shows, even if the user clicked a checkbox
            // item while the list was open.
            CmbBxExtention.SelectedItem = CmbBxItmDisplayed;

            CheckBox chkBx = null;
            List<string> lst = new List<string>();
            string str = null;
            foreach (ComboBoxItem cmbBxItm in CmbBxExtention.Items)
            {
                if (cmbBxItm.Content is CheckBox)
                {
                    chkBx = (CheckBox)cmbBxItm.Content;
                    if (chkBx.IsChecked.Value == true)
                    {
                        // The summary uses the checkbox's TextBlock label, not its Tag, so the
                        // displayed text can differ from ExtentionExpression. Substring(0, Length)
                        // keeps the whole string.
                        str = ((TextBlock)chkBx.Content).Text;
                        lst.Add(str.Substring(0, str.Length));
                    }
                }
            }

            // Labels are joined with ", ". For example, "EXE" and "ZIP" give "EXE, ZIP", whereas
            // the stored expression uses a bare comma.
            if (lst.Count > 0)
            {
                str = lst[0];
                for (int i = 1; i < lst.Count; i++)
                {
                    str += ", " + lst[i];
                }
                CmbBxItmDisplayed.Content = str;
                return;
            }

            // With nothing checked, the language placeholder shown by the constructor returns.
            CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/FileType/EmptyText");

        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Recomputes the summary after the user has toggled boxes in the open list.
        /// </summary>
        private void CmbBxExtention_DropDownClosed(object sender, EventArgs e)
        {
            UpdateExtentionDisplay();
        }

        /// <summary>
        /// Swaps the remove button's brushes for hover brushes from resources; MouseLeave restores
        /// the normal ones.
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
        #endregion

    }
}
