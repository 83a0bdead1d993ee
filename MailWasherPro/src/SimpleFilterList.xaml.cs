/*
 * Manages a list of spam-word filters in a dialog, where each SLModelLV entry holds the words and
 * flags for From, Subject and Body. Add and Edit open SimpleFilterEditWindow and accept its result
 * only when the words are non-empty, while Delete removes the selected entry. A search box sets
 * each entry's Visible flag by substring match. Each action rewrites the count label as the number
 * of visible entries followed by a localized suffix. Because the ListView is bound to a plain
 * List, each change is followed by Items.Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for SimpleFilterList.xaml
    /// </summary>
    public partial class SimpleFilterList : Window
    {
        /// <summary>
        /// Section path passed to App.FindLanguageStringUppercase for all of this window's own
        /// labels.
        /// </summary>
        private const string LanguageXMLSection = "Language/SpamWordFilterList";

        private List<SLModelLV> filtersList;
        /// <summary>
        /// Replacing the list rebinds the ListView and shows the new total. The null checks skip
        /// controls that do not exist yet, but the count line needs a non-null value. This total
        /// counts every entry, while the button handlers count only visible ones.
        /// </summary>
        public List<SLModelLV> FiltersList
        {
            get
            {
                return filtersList;
            }
            set
            {
                filtersList = value;
                if (lstvwFilterList != null)
                {
                    lstvwFilterList.ItemsSource = filtersList;
                }
                if (txtblkWordsCount != null)
                {
                    txtblkWordsCount.Text = FiltersList.Count.ToString() + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
                }
            }
        }

        /// <summary>
        /// The field is set directly rather than through FiltersList, so the count label keeps the
        /// "0" written by BindToLanguageFile.
        /// </summary>
        public SimpleFilterList()
        {
            InitializeComponent();

            filtersList = new List<SLModelLV>();
            BindToLanguageFile();

            lstvwFilterList.ItemsSource = filtersList;
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Fills every label from the language file. The GridView branch requires at least four
        /// columns, and the count starts at 0 because the list is still empty.
        /// </summary>
        private void BindToLanguageFile()
        {
            LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Title", "@Text");

            txtblkFilterList.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "FilterList", "@Text");
            btnClearFilter.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "ClearList", "@Text");

            GridView LVWGridView;
            if ((LVWGridView = lstvwFilterList.View as GridView) != null)
            {
                LVWGridView.Columns[0].Header = App.FindLanguageStringUppercase(LanguageXMLSection, "ColumnWords", "@Text");
                LVWGridView.Columns[1].Header = App.FindLanguageStringUppercase(LanguageXMLSection, "ColumnFrom", "@Text");
                LVWGridView.Columns[2].Header = App.FindLanguageStringUppercase(LanguageXMLSection, "ColumnSubject", "@Text");
                LVWGridView.Columns[3].Header = App.FindLanguageStringUppercase(LanguageXMLSection, "ColumntBody", "@Text");
            }

            txtblkWordsCount.Text = "0" + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
            btnAdd.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "btnAdd", "@Text");
            btnEdit.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "btnEdit", "@Text");
            btnDelete.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "btnDelete", "@Text");
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void lstvwFilterList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        /// <summary>
        /// Splits the width into fifths: column 0 gets two and the others one each, then column 3
        /// takes what remains after a 10-pixel margin when that is positive. For ActualWidth 500
        /// the fifth is 100, the columns get 200, 100 and 100, and column 3 becomes
        /// 500-200-100-100-10 = 90. At width 0 the remainder is -10, so column 3 stays 0.
        /// </summary>
        private void ResizeColumns()
        {
            if (!double.IsNaN(lstvwFilterList.ActualWidth))
            {
                GridView LVWGridView;
                if ((LVWGridView = lstvwFilterList.View as GridView) != null)
                {
                    if (LVWGridView.Columns.Count > 0)
                    {
                        double width = lstvwFilterList.ActualWidth / 5;
                        LVWGridView.Columns[0].Width = width * 2;
                        LVWGridView.Columns[1].Width = width;
                        LVWGridView.Columns[2].Width = width;
                        LVWGridView.Columns[3].Width = width;

                        if (lstvwFilterList.ActualWidth - LVWGridView.Columns[0].Width - LVWGridView.Columns[1].Width - LVWGridView.Columns[2].Width - 10 > 0)
                        {
                            LVWGridView.Columns[3].Width = lstvwFilterList.ActualWidth - LVWGridView.Columns[0].Width - LVWGridView.Columns[1].Width - LVWGridView.Columns[2].Width - 10;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A double-click reuses the Edit logic on the current selection; btnEdit_Click never reads
        /// the null arguments.
        /// </summary>
        private void lstvwFilterList_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEdit_Click(null, null);
        }

        private void lstvwFilterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Clearing the search box raises TextChanged, which marks every entry visible again and
        /// resets the count.
        /// </summary>
        private void btnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            txtbxFilter.Text = "";
        }

        /// <summary>
        /// A new entry starts visible even when it does not match the current search text, and the
        /// recount includes it. An empty word list from the dialog adds nothing.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            SimpleFilterEditWindow sfew = new SimpleFilterEditWindow();
            sfew.LblHeader.Content = App.FindLanguageStringUppercase("Language/SpamWordFilterEditWindow", "AddTitle", "@Text");
            sfew.btnAdd.Content = App.FindLanguageStringUppercase("Language/SpamWordFilterEditWindow", "btnAdd", "@Text");

            sfew.ShowDialog();
            if (sfew.DialogResult == true)
            {
                SLModelLV tempSFMLV = new SLModelLV();
                tempSFMLV.Words = sfew.Words;
                tempSFMLV.Subject = sfew.Subject;
                tempSFMLV.From = sfew.From;
                tempSFMLV.Body = sfew.Body;
                if (!string.IsNullOrEmpty(tempSFMLV.Words))
                {
                    filtersList.Add(tempSFMLV);
                    lstvwFilterList.Items.Refresh();
                }
            }

            int ilCount = 0;
            foreach (SLModelLV tempSFMLV in filtersList)
            {
                if (tempSFMLV.Visible)
                {
                    ilCount++;
                }
            }
            txtblkWordsCount.Text = ilCount.ToString() + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
        }

        /// <summary>
        /// Edits the selected entry in place and writes back all four values only when the dialog
        /// returns true with non-empty words. With no selection it only recounts.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            SLModelLV tempSFMLV = lstvwFilterList.SelectedItem as SLModelLV;
            if (tempSFMLV != null)
            {
                SimpleFilterEditWindow sfew = new SimpleFilterEditWindow();
                sfew.LblHeader.Content = App.FindLanguageStringUppercase("Language/SpamWordFilterEditWindow", "EditTitle", "@Text");
                sfew.btnAdd.Content = App.FindLanguageStringUppercase("Language/SpamWordFilterEditWindow", "btnEdit", "@Text");

                sfew.Words = tempSFMLV.Words;
                sfew.Subject = tempSFMLV.Subject;
                sfew.From = tempSFMLV.From;
                sfew.Body = tempSFMLV.Body;

                sfew.ShowDialog();
                if (sfew.DialogResult == true)
                {
                    if (!string.IsNullOrEmpty(sfew.Words))
                    {
                        tempSFMLV.Words = sfew.Words;
                        tempSFMLV.Subject = sfew.Subject;
                        tempSFMLV.From = sfew.From;
                        tempSFMLV.Body = sfew.Body;
                        lstvwFilterList.Items.Refresh();
                    }
                }
            }

            int ilCount = 0;
            foreach (SLModelLV tempSFMLV2 in filtersList)
            {
                if (tempSFMLV2.Visible)
                {
                    ilCount++;
                }
            }
            txtblkWordsCount.Text = ilCount.ToString() + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
        }

        /// <summary>
        /// List.Remove goes through SLModelLV.Equals, so it removes the first entry whose Words
        /// match the selection ignoring case, which may be an earlier entry.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            SLModelLV tempSFMLV = lstvwFilterList.SelectedItem as SLModelLV;
            if (tempSFMLV != null)
            {
                FiltersList.Remove(tempSFMLV);
                lstvwFilterList.Items.Refresh();
            }

            int ilCount = 0;
            foreach (SLModelLV tempSFMLV2 in filtersList)
            {
                if (tempSFMLV2.Visible)
                {
                    ilCount++;
                }
            }
            txtblkWordsCount.Text = ilCount.ToString() + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
        }

        /// <summary>
        /// Matching is an ordinal, case-sensitive Contains on Words, so filter "win" keeps "winner"
        /// visible but hides "Win". Empty text shows all entries and sets the count to the full
        /// list size.
        /// </summary>
        private void txtbxFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            int count = 0;
            if (string.IsNullOrEmpty(txtbxFilter.Text))
            {
                foreach (SLModelLV tempSFMLV in FiltersList)
                {
                    tempSFMLV.Visible = true;
                }
                count = FiltersList.Count;
                lstvwFilterList.Items.Refresh();
            }
            else
            {                
                count = 0;
                foreach (SLModelLV tempSFMLV in FiltersList)
                {
                    if (tempSFMLV.Words.Contains(txtbxFilter.Text))
                    {
                        tempSFMLV.Visible = true;
                        count++;
                    }
                    else
                    {
                        tempSFMLV.Visible = false;
                    }
                }
                lstvwFilterList.Items.Refresh();
            }
            txtblkWordsCount.Text = count.ToString() + App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordsCount", "@Text");
        }

        /// <summary>
        /// Equality depends only on the Words text compared ignoring case, so entries with the same
        /// words but different flags count as equal in Remove and Contains.
        /// </summary>
        public class SLModelLV : IComparable
        {
            public bool Visible { get; set; }
            public SLModelLV()
            {
                Visible = true;
            }
            public string Words { get; set; }

            public bool From { get; set; }

            public bool Subject { get; set; }

            public bool Body { get; set; }

            public override bool Equals(object obj)
            {
                if (!(obj is SLModelLV))
                    return false;
                // obj.ToString() returns the other entry's Words, so this compares the two word
                // strings.
                return string.Equals(Words, obj.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public override int GetHashCode()
            {
                return Words.GetHashCode();
            }

            public override string ToString()
            {
                return Words;
            }

            /// <summary>
            /// Orders by Words ignoring case. Any other object, null included, gets 1, which sorts
            /// this entry after it.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is SLModelLV)
                {
                    return string.Compare(Words, ((SLModelLV)obj).Words, StringComparison.OrdinalIgnoreCase);
                }
                return 1;
            }
        }
    }
}
