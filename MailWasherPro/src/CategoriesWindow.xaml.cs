/*
 * Manages the friend and blacklist categories in a dialog, keeping an in-memory CategoryList, a
 * listbox and the friendscategories table of the cache database in step. Callers set CategoryList,
 * whose setter redraws the listbox with one coloured item per entry in list order, so a listbox
 * index is also an index into CategoryList. Add, edit and delete each open EditCategoryWindow or a
 * MessagePrompt, then write the change through a database helper. After that they patch
 * CategoryList and redraw the listbox. Each helper opens its own connection, does nothing when the
 * database file is absent and swallows any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static MailWasherPro.EditFriendWindow;
using System.Windows.Media;
using System.IO;
using System.Data.SQLite;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for CategoriesWindow.xaml
	/// </summary>
	public partial class CategoriesWindow : Window
	{
		/// <summary>
		/// Language-file path for this window's strings, passed to every lookup here.
		/// </summary>
		static string languageSection = "Language/SettingsTab/SpamTools/FriendsAndBlacklist/CategoriesList";
		
		public CategoriesWindow()
		{
			InitializeComponent();
			BindToLanguageFile();
		}
		
		#region Properties
		
		public List<CategoryItem> CategoryList
		{
			get
			{
				return categoryList;
			}
			set
			{
				// Assigning a list redraws the listbox at once; changes made to the list in place
				// show only after the next FillCategoryListbox, which is why the handlers call it
				// themselves.
				categoryList = value;
				FillCategoryListbox();
			}
		}
        #region Utility Functions
        /// <summary>
        /// Rebuilds the listbox from scratch, one ListBoxItem per entry holding a Grid with a
        /// rounded Border in the entry's colour under the white name. Items go in list order, which
        /// the edit and delete handlers rely on to map SelectedIndex back to CategoryList.
        /// </summary>
        private void FillCategoryListbox()
        {
            lstbxCategories.Items.Clear();
            if (CategoryList.Count > 0)
            {
                for (int i = 0; i < CategoryList.Count; i++)
                {
                    CategoryItem item = CategoryList[i];
                    Grid catGrid = new Grid();
                    Border catColor = new Border();
                    catColor.CornerRadius = new CornerRadius(3);
                    // ColorConverter accepts forms such as "#FF76798B" or "Transparent"; a Colour
                    // it cannot parse throws and stops the rebuild.
                    Color c = (Color)ColorConverter.ConvertFromString(item.Colour);
                    catColor.Background = new SolidColorBrush(c);
                    catGrid.Children.Add(catColor);
                    TextBlock catName = new TextBlock();
                    catName.Text = item.Name;
                    catName.Foreground = Brushes.White;
                    catName.Margin = new Thickness(10, 3, 10, 3);
                    catName.Background = Brushes.Transparent;
                    catGrid.Children.Add(catName);
                    ListBoxItem newI = new ListBoxItem();
                    newI.Content = catGrid;
                    lstbxCategories.Items.Add(newI);
                }
            }
        }
        #endregion


        private void BindToLanguageFile()
		{
			// Replaces the English default of deletePrompt; the translated text must keep the
			// {CategoryName} placeholder for btnDelete_Click to fill in.
			deletePrompt = App.FindLanguageString(languageSection, "DeletePrompt", "@Text");

			LblHeader.Content = App.FindLanguageStringUppercase(languageSection, "Title", "@Text");
			btnAdd.Content = App.FindLanguageStringUppercase(languageSection, "ButtonAdd", "@Text");
			btnEdit.Content = App.FindLanguageStringUppercase(languageSection, "ButtonEdit", "@Text");
			btnDelete.Content = App.FindLanguageStringUppercase(languageSection, "ButtonDelete", "@Text");
			btnOK.Content = App.FindLanguageStringUppercase(languageSection, "ButtonClose", "@Text");
		}

		private List<CategoryItem> categoryList = new List<CategoryItem>();
		private string deletePrompt = "Do you want to delete the category `{CategoryName}`, or keep it?";
		#endregion
		
		#region Main UI Events
		#region Window Utility
		/// <summary>
		/// DragMove is valid only while the primary button is held, so it runs only on a press.
		/// </summary>
		private void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				DragMove();
			}
		}
		
		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
		#endregion
		
		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			// Returns true, unlike the close and cancel handlers; every change has already been
			// written to the database, so the result only tells the caller how the window was
			// left.
			this.DialogResult = true;
			this.Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
		
		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
            // Caps categories at 20 by counting listbox items: with 20 shown the warning appears
            // and nothing is added, while 19 still allows one more.
            if (lstbxCategories.Items.Count >= 20)
            {
                MessagePrompt mp = new MessagePrompt(this, App.FindLanguageStringUppercase(languageSection, "LimitWarning", "@Text"), LblHeader.Content as string, null, App.FindLanguageStringUppercase(languageSection, "ButtonCancel", "@Text"), null, MessagePrompt.MessagePromptIcon.Warning);
                mp.ShowDialog();
                return;
            }

			EditCategoryWindow cw = new EditCategoryWindow();
			cw.Name = "";
			// Preselects the combo item tagged with this colour; if none matches and nothing else
			// is selected, CategoryColour reads back "Transparent".
			cw.CategoryColour = "#FF76798B";
            cw.ShowDialog();
			// Only the OK button sets a true result; cancelling or closing writes nothing.
			if ((bool)cw.DialogResult)
			{
				AddCategory(cw.CategoryName,cw.CategoryColour);
                // The insert does not return the new idx, so it is read back by name and colour. A
                // result of -1 (file missing or an error) adds no list entry, though the listbox
                // is still redrawn.
                int id = GetCategoryId(cw.CategoryName, cw.CategoryColour);
                if (id != -1)
                {
                    CategoryItem itm = new CategoryItem();
                    itm.Name = cw.CategoryName;
                    itm.Colour = cw.CategoryColour;
                    itm.id = id;
                    CategoryList.Add(itm);
                }
                FillCategoryListbox();
			}
		}

        #region Database Utility
        /// <summary>
        /// Returns the idx column, ordinal 2 of the select, from the first row matching both name
        /// and colour. It returns -1 when no row matches, the file is missing or any exception is
        /// thrown.
        /// </summary>
        private int GetCategoryId(string name, string colour)
        {
            int id = -1;
            try
            {
                // All four helpers build the same <user data dir>/cache/MWP.db3 path and open a
                // fresh connection for one parameterised statement.
                string UserDataLocation = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
                if (File.Exists(UserDataLocation + "MWP.db3"))
                {
                    SQLiteConnection sqliteConnection = new SQLiteConnection("Data Source=" + UserDataLocation + "MWP.db3;Version=3;");
                    sqliteConnection.Open();
                    SQLiteCommand sqlCommand = sqliteConnection.CreateCommand();
                    sqlCommand.CommandText = "SELECT name, colour, idx FROM friendscategories WHERE name = @name AND colour = @colour;";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@name", name);
                    sqlCommand.Parameters.AddWithValue("@colour", colour);
                    SQLiteDataReader dr = sqlCommand.ExecuteReader();
                    if (dr.Read())
                    {
                        id = dr.GetInt32(2);
                        dr.Close();
                    }
                    sqliteConnection.Close();
                }
            }
            catch
            {
            }
            return id;
        }
        private void AddCategory(string name, string colour)
        {
            try
            {
                string UserDataLocation = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
                if (File.Exists(UserDataLocation + "MWP.db3"))
                {
                    SQLiteConnection sqliteConnection = new SQLiteConnection("Data Source=" + UserDataLocation + "MWP.db3;Version=3;");
                    sqliteConnection.Open();
                    SQLiteCommand sqlCommand = sqliteConnection.CreateCommand();
                    // INSERT OR REPLACE makes SQLite delete any row that conflicts on a unique
                    // constraint before inserting, so whether a repeated name and colour adds a
                    // row or replaces one depends on the table's constraints.
                    sqlCommand.CommandText = "INSERT OR REPLACE INTO friendscategories (colour, name) VALUES (@colour, @name);";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@colour", colour);
                    sqlCommand.Parameters.AddWithValue("@name", name);
                    sqlCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
            }
            catch
            {
            }
        }
        private void EditCategory(string name, string colour, int id)
        {
            try
            {
                string UserDataLocation = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
                if (File.Exists(UserDataLocation + "MWP.db3"))
                {
                    SQLiteConnection sqliteConnection = new SQLiteConnection("Data Source=" + UserDataLocation + "MWP.db3;Version=3;");
                    sqliteConnection.Open();
                    SQLiteCommand sqlCommand = sqliteConnection.CreateCommand();
                    // An idx that matches no row changes nothing and is not reported.
                    sqlCommand.CommandText = "UPDATE friendscategories SET name = @name, colour = @colour WHERE idx = @id;";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@name", name);
                    sqlCommand.Parameters.AddWithValue("@colour", colour);
                    sqlCommand.Parameters.AddWithValue("@id", id);
                    sqlCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
            }
            catch
            {
            }
        }
        private void DeleteCategory(int id)
        {
            try
            {
                string UserDataLocation = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
                if (File.Exists(UserDataLocation + "MWP.db3"))
                {
                    SQLiteConnection sqliteConnection = new SQLiteConnection("Data Source=" + UserDataLocation + "MWP.db3;Version=3;");
                    sqliteConnection.Open();
                    SQLiteCommand sqlCommand = sqliteConnection.CreateCommand();
                    sqlCommand.CommandText = "DELETE FROM friendscategories WHERE idx = @id;";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@id", id);
                    sqlCommand.ExecuteNonQuery();
                    sqliteConnection.Close();
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Edits the selected category; also reached from a double-click with null arguments, which
        /// this handler never reads.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
		{
			if (lstbxCategories.SelectedIndex == -1)
			{
				return;
			}
			CategoryItem itm = CategoryList[lstbxCategories.SelectedIndex];
			
			EditCategoryWindow cw = new EditCategoryWindow();
			cw.CategoryName = itm.Name;
			cw.CategoryColour = itm.Colour;
            // The row id passes through the dialog unchanged and is what EditCategory targets, so
            // renaming keeps the same row.
            cw.idx = itm.id;
			cw.ShowDialog();
            cw.LblHeader.Content = App.FindLanguageStringUppercase("Language/AddEditCategory", "AddCategoryTitle", "@Text");
            if ((bool)cw.DialogResult)
			{
                EditCategory(cw.CategoryName, cw.CategoryColour, cw.idx);
				// Rereads the id by the new name and colour; on -1 the database write stands, but
				// the list entry and listbox stay as they were.
				int id = GetCategoryId(cw.CategoryName, cw.CategoryColour);
				if(id != -1){
					// itm is the object held in the list, so these assignments already update it;
					// the loop then writes it back into the slot whose id matches.
					itm.Name = cw.CategoryName;
					itm.Colour = cw.CategoryColour;
					itm.id = id;
					for (int i = 0; i < categoryList.Count; i++) {
						if(categoryList[i].id == id){
							categoryList[i] = itm;
							break;
						}
					}
					// Rebuilding clears the listbox and its selection, so the index is saved and
					// restored to keep the edited item selected.
					int sindex = lstbxCategories.SelectedIndex;
					FillCategoryListbox();
					lstbxCategories.SelectedIndex = sindex;
				}
			}
		}

		private void lstbxCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Edit and Delete are usable only with a selection, which also keeps their index
			// lookups in range.
			if (lstbxCategories.SelectedIndex != -1)
			{
				btnEdit.IsEnabled = true;
				btnDelete.IsEnabled = true;
			}
			else
			{
				btnEdit.IsEnabled = false;
				btnDelete.IsEnabled = false;
			}
		}

		private void lstbxCategories_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if(lstbxCategories.SelectedIndex != -1){
				btnEdit_Click(null,null);
			}
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			if (lstbxCategories.SelectedIndex == -1)
			{
			return;
			}
			CategoryItem itm = CategoryList[lstbxCategories.SelectedIndex];
			if(itm == null){
				return;
			}
			
			MessagePrompt mp = new MessagePrompt(this, this.deletePrompt.Replace("{CategoryName}", itm.Name), LblHeader.Content as string, App.FindLanguageStringUppercase(languageSection, "ButtonDelete", "@Text"), App.FindLanguageStringUppercase(languageSection, "ButtonCancel", "@Text"), null, MessagePrompt.MessagePromptIcon.Warning);
            // Only a true result from the prompt counts as confirmation.
            bool deleteConfirmed = mp.ShowDialog().Value;
			if (deleteConfirmed)
			{
				// DeleteCategory reports no outcome, so the entry leaves the list either way; only
				// the first entry with this id is removed before the redraw.
				DeleteCategory(itm.id);
				for (int i = 0; i < categoryList.Count; i++) {
					if(categoryList[i].id == itm.id){
						categoryList.RemoveAt(i);
						break;
					}
				}
				FillCategoryListbox();
			}
		}
        #endregion
    }
}
