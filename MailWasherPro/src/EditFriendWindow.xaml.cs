/*
 * Dialog for entering a friend or blacklist entry: a name, an email and a category picked from a
 * combo box. It also defines CategoryItem, the name, colour and database id record that the
 * categories window uses as well. Assigning CategoryList fills the combo with one coloured item
 * per category in list order. That order lets Category translate between the combo's selected
 * index and a category name. The string properties read the current control text on every get and
 * cache it in backing fields.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Animation;
using EAGetMail;
using MWP_API;
using System.Windows.Resources;
using System.Net.Http;
using HtmlAgilityPack;

namespace MailWasherPro
{
	/// <summary>
	/// Handles the Add friend/blacklist screens for the new stuff.
	/// </summary>
	public partial class EditFriendWindow : Window
	{
		#region Properties
		public string FriendName
		{
			get
			{
				friendname = txtbxName.Text;
				return friendname;
			}
			set
			{
				friendname = value; 
				txtbxName.Text = friendname;
			}
		}
		
		public string Email
		{
			get
			{
				email = txtbxEmail.Text;
				return email;
			}
			set
			{
				email = value; 
				txtbxEmail.Text = email;
			}
		}
		
		public string Category
		{
			get
			{
				// Needs a selection and an assigned CategoryList, because SelectedIndex is used
				// directly as a list index.
				category = categoryList[cmbbxCategory.SelectedIndex].Name;
				return category;
			}
			set
			{
				category = value;
				// Matches by Name rather than id; with no matching name the combo selection is
				// left unchanged.
				for (int i = 0; i < categoryList.Count; i++) {
					if(categoryList[i].Name == category)
					{
						((ComboBoxItem)cmbbxCategory.Items[i]).IsSelected = true;
					}
				}
			}
		}
		#endregion
		
        private List<CategoryItem> categoryList;
		public List<CategoryItem> CategoryList
		{
			get
			{
				return categoryList; 
			}
			set
			{
				categoryList = value;
				FillCategoryCombobox();
            }
        }
        #region Utility functions
        /// <summary>
        /// Builds the same coloured Border-and-text visual as the categories listbox, so each
        /// entry's Colour must be a string ColorConverter can parse.
        /// </summary>
        private void FillCategoryCombobox()
        {
            cmbbxCategory.Items.Clear();
            foreach (CategoryItem item in categoryList)
            {
                ComboBoxItem newi = new ComboBoxItem();
                Grid catGrid = new Grid();
                Border catColor = new Border();
                catColor.CornerRadius = new CornerRadius(3);
                Color c = (Color)ColorConverter.ConvertFromString(item.Colour);
                catColor.Background = new SolidColorBrush(c);
                catGrid.Children.Add(catColor);
                TextBlock catName = new TextBlock();
                catName.Text = item.Name;
                catName.Foreground = Brushes.White;
                catName.Margin = new Thickness(10, 3, 10, 3);
                catName.Background = Brushes.Transparent;
                catGrid.Children.Add(catName);
                newi.Content = catGrid;
                cmbbxCategory.Items.Add(newi);
            }
        }
		#endregion

		/// <summary>
		/// Class for holding the friend/blacklist category information
		/// </summary>
		public class CategoryItem
		{
			public string Name;
			public string Colour;
			/// <summary>
			/// The idx of the category's friendscategories row, as read back by
			/// CategoriesWindow.GetCategoryId.
			/// </summary>
			public int id;
		}

		#region Variables
		/// <summary>
		/// Section of the language file that holds this dialog's labels.
		/// </summary>
		private const string LanguageXMLSection = "Language/AddEditFriendWindow";
		
		private string friendname = "";
		private string email = "";
		private string category = "";
		#endregion

		public EditFriendWindow()
		{
			InitializeComponent();
			BindToLanguageFile();

			cmbbxCategory.ItemsSource = categoryList;
			
		}
		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
		private void BindToLanguageFile()
		{
			
			LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "AddFriendTitle", "@Text");
			txtblkName.Text = App.FindLanguageString(LanguageXMLSection, "Name", "@Text");
			txtblkEmail.Text = App.FindLanguageString(LanguageXMLSection, "Email", "@Text");
			txtblkCategory.Text = App.FindLanguageString(LanguageXMLSection, "Category", "@Text");
			txtblkCategoryColour.Text = App.FindLanguageString(LanguageXMLSection, "Colour", "@Text");
			btnOK.Content = App.FindLanguageString(LanguageXMLSection, "btnOK", "@Text");
			btnCancel.Content = App.FindLanguageString(LanguageXMLSection, "btnCancel", "@Text");
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
		
		/// <summary>
		/// DragMove is valid only while the primary button is held, hence the check.
		/// </summary>
		private void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				DragMove();
			}
		}
	}
}
