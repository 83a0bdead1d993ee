/*
 * A WPF dialog that asks whether to import or export a contact list and, for imports, which
 * contact sources to read. When the window loads, it fills its labels, buttons and icons from the
 * language section. Export closes the dialog at once with a true result. Import closes at once for
 * a blacklist; otherwise it hides the type panel and keeps the window open so the user can tick
 * sources and press Continue. Continue is enabled only while at least one source checkbox is
 * ticked. After the dialog closes, the selected flags and checkbox properties still hold the
 * user's choice.
 */
using MailWasherPro.Data;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MailWasherPro.SettingsControls.SpamTools
{
	public partial class ImportChoise : Window
	{
		/// <summary>
		/// Every language lookup in this dialog reads from this section, so each key used below
		/// must exist under it.
		/// </summary>
		private const string LanguageXMLSection = "Language/MWPWebContactsChoise";

		private bool showTypePanel;
		private bool exportSelected;
		private bool importSelected;
		/// <summary>
		/// Set before the dialog is shown; it decides whether Import ends the dialog or leads on to
		/// choosing sources.
		/// </summary>
		private bool isBlacklist;

		/// <summary>
		/// Initializes a new instance of the <see cref="ImportChoise"/> class.
		/// </summary>
		public ImportChoise()
		{
			this.InitializeComponent();
		}

		public enum ListType
		{
			FriendsList,
			Blacklist
		}

		public ImportChoise.ListType Type { get; set; }

		public bool ShowTypePanel
		{
			get { return this.showTypePanel; }

			set
			{
				this.showTypePanel = value;
				try
				{
					if ( stkpnlType != null )
					{
						stkpnlType.Visibility = Visibility.Visible;
					}
				}
				catch
				{
				}
			}
		}

		public bool ExportSelected
		{
			get { return this.exportSelected; }

			set { this.exportSelected = value; }
		}

		public bool ImportSelected
		{
			get { return this.importSelected; }

			set { this.importSelected = value; }
		}

		public bool IsBlackList
		{
			get { return this.isBlacklist; }

			set { this.isBlacklist = value; }
		}

		public bool LocalContacts
		{
			// Reads the live checkbox, so the value reflects the state when the dialog closed
			// rather than a stored copy.
			get { return chkbxMyEmailProgram.IsChecked.Value; }
		}

		public bool OutlookContacts
		{
			get { return chkbxOutlook.IsChecked.Value; }
		}

		public bool GmailContacts
		{
			get { return chkbxGmail.IsChecked.Value; }
		}

		public bool YahooContacts
		{
			get { return chkbxYahoo.IsChecked.Value; }
		}

		public bool iCloudContacts
		{
			get { return chkbxiCloud.IsChecked.Value; }
		}

		public bool PlainTextContacts
		{
			get { return chkbxPlainText.IsChecked.Value; }
		}

		private void Window_Loaded( object sender, RoutedEventArgs e )
		{
			this.BindToLanguageFile();
		}

		private void Window_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			if ( e.Key == Key.Escape )
			{
				Close();
			}
		}

		/// <summary>
		/// Checking and unchecking share one handler so the Continue button is re-evaluated on
		/// every change.
		/// </summary>
		private void Checkbox_Checked( object sender, RoutedEventArgs e )
		{
			this.UpdateBtnContinueState();
		}

		private void Checkbox_Unchecked( object sender, RoutedEventArgs e )
		{
			this.UpdateBtnContinueState();
		}

		private void UpdateBtnContinueState()
		{
			// Checked events can be raised while InitializeComponent is still assigning the named
			// fields, so any checkbox may still be null; leaving early avoids a null dereference.
			if ( chkbxiCloud == null )
			{
				return;
			}
			if ( chkbxMyEmailProgram == null )
			{
				return;
			}
			if ( chkbxOutlook == null )
			{
				return;
			}
			if ( chkbxGmail == null )
			{
				return;
			}
			if ( chkbxPlainText == null )
			{
				return;
			}
			if ( chkbxYahoo == null )
			{
				return;
			}
			//Only enable continue button if at least one account has been selected
			if ( chkbxiCloud.IsChecked.Value ||
				chkbxMyEmailProgram.IsChecked.Value ||
				chkbxOutlook.IsChecked.Value ||
				chkbxGmail.IsChecked.Value ||
				chkbxPlainText.IsChecked.Value ||
				chkbxYahoo.IsChecked.Value )
			{
				btnContinue.IsEnabled = true;
			}
			else
			{
				btnContinue.IsEnabled = false;
			}
		}

		private void btnCancel_Click( object sender, RoutedEventArgs e )
		{
			// A false result tells the caller that nothing was chosen, which is the same outcome
			// as closing with Escape.
			this.DialogResult = false;
			Close();
		}

		private void btnImport_Click( object sender, RoutedEventArgs e )
		{
			this.importSelected = true;
			// For a friends list, the same window switches to source selection. The title takes
			// the import caption, and hiding the type panel leaves only the checkboxes and
			// Continue.
			if ( this.isBlacklist == false )
			{
				this.Title = App.FindLanguageString( LanguageXMLSection, "ButtonImportContacts", "@Text" );
				stkpnlType.Visibility = Visibility.Collapsed;
			}
			else
			{
				// A blacklist import needs no source choice, so the dialog ends here with
				// ImportSelected set.
				this.DialogResult = true;
				Close();
			}
		}

		private void btnExport_Click( object sender, RoutedEventArgs e )
		{
			// Export never asks for sources, so the checkbox properties are not meaningful when
			// this flag is set.
			this.exportSelected = true;
			this.DialogResult = true;
			Close();
		}

		private void btnContinue_Click( object sender, RoutedEventArgs e )
		{
			this.DialogResult = true;
			Close();
		}

		/// <summary>
		/// Load the language file and infuse the UI with text from it
		/// </summary>
		public void BindToLanguageFile()
		{
			//Get the title bar caption
			this.Title = App.FindLanguageString( LanguageXMLSection, "Caption", "@Text" );

			//Instruction label
			txtblkTitle.Text = App.FindLanguageString( LanguageXMLSection, "Label1", "@Text" );

			//Checkboxes
			txtblkMyEmailProgram.Text = App.FindLanguageString( LanguageXMLSection, "MyEmailProgramCheckBox", "@Text" );
			txtblkOutlook.Text = App.FindLanguageString( LanguageXMLSection, "OutlookCheckbox", "@Text" );
			txtblkGmail.Text = App.FindLanguageString( LanguageXMLSection, "GoogleCheckbox", "@Text" );
			// The Roboto face is loaded from the bundled font resource and applied only to the
			// Google label.
			FontFamily roboto = new FontFamily( new Uri( "pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf" ), "./#Roboto (OpenType)" );
			txtblkGoogle.FontFamily = roboto;
			txtblkYahoo.Text = App.FindLanguageString( LanguageXMLSection, "YahooCheckbox", "@Text" );
			txtblkPlainText.Text = App.FindLanguageString( LanguageXMLSection, "TxtCsvCheckBox", "@Text" );
			txtblkiCloud.Text = App.FindLanguageString( LanguageXMLSection, "iCloudCheckbox", "@Text" );

			btnContinue.Content = App.FindLanguageStringUppercase( LanguageXMLSection, "ButtonContinue", "@Text" );
			btnCancel.Content = App.FindLanguageStringUppercase( LanguageXMLSection, "ButtonCancel", "@Text" );

			BitmapImage OutlookImage = new BitmapImage();
			// UriSource must be set between BeginInit and EndInit; the image is built from it when
			// EndInit runs.
			OutlookImage.BeginInit();
			OutlookImage.UriSource = new Uri( "pack://application:,,,/ProgramIcons/outlook2016.png" );
			OutlookImage.EndInit();
			ImageBrush img_outlook = new ImageBrush( OutlookImage );
			// The icon is painted as the rectangle's fill brush rather than shown in an Image
			// element.
			this.rectOutlook.Fill = img_outlook;

			BitmapImage YahooImage = new BitmapImage();
			YahooImage.BeginInit();
			YahooImage.UriSource = new Uri( "pack://application:,,,/ProgramIcons/yahooicon.png" );
			YahooImage.EndInit();
			ImageBrush img_yahoo = new ImageBrush( YahooImage );
			this.rectYahoo.Fill = img_yahoo;

			// The Import and Export captions come last, and Import's text matches the title that
			// btnImport_Click sets later.
			btnImport.Content = App.FindLanguageStringUppercase( LanguageXMLSection, "ButtonImportContacts", "@Text" );
			btnExport.Content = App.FindLanguageStringUppercase( LanguageXMLSection, "ButtonExportContacts", "@Text" );
		}
	}
}
