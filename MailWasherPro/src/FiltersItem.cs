/*
 * Provides a list box row that shows a checkbox next to a filter name and stores that filter's XML
 * text. The row serves as both the item and its own visual, so the export panel reads the
 * selection straight from the checkbox through IsFilterSelected.
 */
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    public class FiltersItem : ListBoxItem
    {
        private CheckBox chkBox;
        private TextBlock txtBlock;
        private string filterNode;

        public FiltersItem()
        {
            txtBlock = new TextBlock();
            txtBlock.Margin = new Thickness(5, 3, 0, 3);
            chkBox = new CheckBox();
            // The checkbox style is looked up by resource key from this element's resources
            // upward.
            chkBox.Style = FindResource("CheckBoxStyle") as Style;
            chkBox.Margin = new Thickness(0, 0, 0, 0);
            Grid grid = new Grid();
            ColumnDefinition checkBoxColumn = new ColumnDefinition();
            ColumnDefinition textColumn = new ColumnDefinition();
            // The checkbox column fits its content and the text column takes the rest of the
            // width.
            checkBoxColumn.Width = new GridLength(1, GridUnitType.Auto);
            grid.ColumnDefinitions.Add(checkBoxColumn);
            textColumn.Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions.Add(textColumn);
            grid.Children.Add(chkBox);
            grid.Children.Add(txtBlock);
            Grid.SetColumn(chkBox, 0);
            Grid.SetColumn(txtBlock, 1);
            this.Content = grid;
            this.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        public string Text
        {
            get { return txtBlock.Text; }
            set { txtBlock.Text = value; }
        }

        /// <summary>
        /// Reads and writes the checkbox state directly, so a user's click is seen at export time.
        /// </summary>
        public bool IsFilterSelected
        {
            get
            {
                return chkBox.IsChecked.Value;
            }
            set 
            { 
                chkBox.IsChecked = value ; 
            }
        }

        /// <summary>
        /// Holds the filter's rebuilt XML element, or an empty string when the source element had
        /// no content.
        /// </summary>
        public string Filter
        {
            get { return filterNode; }
            set { filterNode = value; }
        }
    }
}
