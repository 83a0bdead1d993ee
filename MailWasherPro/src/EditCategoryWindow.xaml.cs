/*
 * Dialog for entering a category's name and colour, read and written through properties that go
 * straight to the name text box and the colour combo box. The colour is carried as each combo
 * item's Tag string, and idx only carries the database row id from the caller and back. OK is
 * disabled whenever the name text becomes empty, so a blank name cannot be confirmed once typing
 * has started.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for EditCategoryWindow.xaml
	/// </summary>
	public partial class EditCategoryWindow : Window
	{
		public string CategoryName
		{
			get { return txtbxName.Text; }
			set { txtbxName.Text = value; }
		}
		public string CategoryColour
		{
			get
			{
				// Falls back to "Transparent", a colour name ColorConverter accepts, when nothing
				// is selected or the selected item has no Tag.
				string colour = "Transparent";
				ComboBoxItem cbi = cmbbxColour.SelectedItem as ComboBoxItem;
				if (cbi != null)
				{
					string s = cbi.Tag as string;
					if (!string.IsNullOrEmpty(s))
					{
						colour = s;
					}
				}
				return colour;
			}
			set
			{
				// Selects the first item whose Tag equals the value exactly (case-sensitive); an
				// unmatched value leaves the current selection as it is.
				for (int i = 0; i < cmbbxColour.Items.Count; i++)
				{
					ComboBoxItem cbi = cmbbxColour.Items[i] as ComboBoxItem;
					string t = cbi.Tag as string;
					if (!string.IsNullOrEmpty(t) && t.Equals(value))
					{
						cbi.IsSelected = true;
						break;
					}
				}
			}
		}
        public int idx { get; set; }

		static string languageSection = "Language/AddEditCategory";
        public EditCategoryWindow()
		{
			InitializeComponent();
			BindToLanguageFile();

		}
		
		#region Main UI Stuff
		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
		
		private void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				DragMove();
			}
		}
		#endregion
		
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

		private void txtbxName_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Runs on every edit, so clearing the name disables OK and typing any character
			// enables it again.
			btnOK.IsEnabled = !string.IsNullOrEmpty(txtbxName.Text);
		}
		private void BindToLanguageFile()
		{
			LblHeader.Content = App.FindLanguageStringUppercase(languageSection, "AddCategoryTitle", "@Text");
			txtblkName.Text = App.FindLanguageString(languageSection, "Name", "@Text");
			txtblkColour.Text = App.FindLanguageString(languageSection, "Colour", "@Text");
			btnOK.Content = App.FindLanguageStringUppercase(languageSection, "btnOK", "@Text");
			btnCancel.Content = App.FindLanguageStringUppercase(languageSection, "btnCancel", "@Text");
		}
    }
}
