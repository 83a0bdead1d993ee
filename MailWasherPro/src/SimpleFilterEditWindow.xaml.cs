/*
 * A modal dialog for entering spam words and choosing where to search for them: sender, subject or
 * body. All captions are loaded from one language section at construction. Add returns true, while
 * Cancel and the close button return false. The caller reads Words and the three check box
 * properties after ShowDialog.
 */
using Xceed.Wpf.DataGrid;
using System.Windows;
using System.Windows.Input;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for SimpleFilterEditWindow.xaml
	/// </summary>
	public partial class SimpleFilterEditWindow : Window
	{
		/// <summary>
		/// The section key used by every lookup in BindToLanguageFile.
		/// </summary>
		private const string LanguageXMLSection = "Language/SpamWordFilterEditWindow";

        #region constructor

        public SimpleFilterEditWindow()
		{
			this.InitializeComponent();
			this.BindToLanguageFile();
        }

        #endregion

        #region public properties

        public string Words
		{
            // Returns the raw text; it is not split or checked here.
            get { return this.txtbxSpamWord.Text; }
            set { this.txtbxSpamWord.Text = value; }
        }

        public bool From
		{
			// Reads IsChecked.Value, so each check box must hold true or false rather than null.
			get { return this.chkbxFrom.IsChecked.Value; }
			set { this.chkbxFrom.IsChecked = value; }
        }

        public bool Subject
		{
			get { return this.chkbxSubject.IsChecked.Value; }
			set { this.chkbxSubject.IsChecked = value; }
        }

        public bool Body
		{
			get { return this.chkbxBody.IsChecked.Value; }
			set { this.chkbxBody.IsChecked = value; }
        }

        #endregion


        #region private methods

        private void Drag(object sender, MouseButtonEventArgs e)
		{
			// DragMove runs only while the button is pressed, so the title area can move the
			// window.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

        private void BindToLanguageFile()
        {
			// Every caption goes through the uppercase lookup, so the localized text is shown in
			// capitals.
			this.LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "AddTitle", "@Text");
            this.grpbxCriteria.Header = App.FindLanguageStringUppercase(LanguageXMLSection, "FilterGroupBoxHeader", "@Text");
            this.txtblkSpamWord.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWord", "@Text");
			this.txtblkHint.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "SpamWordHint", "@Text");
			this.txtblkSearchIn.Text = App.FindLanguageStringUppercase(LanguageXMLSection, "SearchIn", "@Text");
			this.chkbxFrom.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Sender", "@Text");
			this.chkbxSubject.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Subject", "@Text");
			this.chkbxBody.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Body", "@Text");
			this.btnAdd.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "btnAdd", "@Text");
			this.btnCancel.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "btnCancel", "@Text");
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			// DialogResult becomes true without checking Words or the check boxes, so callers
			// interpret whatever was entered after ShowDialog returns true.
			this.DialogResult = true;
			this.Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
        }

		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		#endregion

	}
}
