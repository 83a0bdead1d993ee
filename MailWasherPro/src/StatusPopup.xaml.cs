using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for StatusPopup.xaml
	/// </summary>
	public partial class StatusPopup : UserControl
	{
		private const string LanguageXMLSection = "Language/StatusPopup";

		private Mode currentMode;

		/// <summary>
		/// Defines the type of popup shown
		/// </summary>
		public enum Mode { HiddenEmails, Deleted };

		public StatusPopup()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Opens the popup and sets the required language based on the mode
		/// </summary>
		/// <param name="mode">The mode</param>
		/// <param name="count">Number of emails</param>
		public void Open(Mode mode, int count)
		{
			// Stored before the lookups so the Don't Show checkbox updates the setting for the
			// mode now shown.
			currentMode = mode;

			string subsection = null;
			switch (mode)
			{
				case Mode.HiddenEmails:
					subsection = nameof(Mode.HiddenEmails);
					break;
				case Mode.Deleted:
					// The language subsection name differs from the enum name, so it is mapped
					// here explicitly.
					subsection = "DeletedEmails";
					break;
			}

			if (!string.IsNullOrEmpty(subsection))
			{
				// "[$Count]" in the header is replaced with the email count. For example, count 5
				// turns "[$Count] emails hidden" into "5 emails hidden".
				TxtBlkHeader.Text = App.FindLanguageString(LanguageXMLSection, subsection, "Header").Replace("[$Count]", count.ToString());
				TxtBlkMessage.Text = App.FindLanguageString(LanguageXMLSection, subsection, "Message");
				ChkBxDontShow.Content = App.FindLanguageString(LanguageXMLSection, "@DontShowText");

				// Only a recognised mode makes the popup visible. Any other value leaves it
				// unchanged.
				Visibility = Visibility.Visible;
			}
		}

		public void Close()
		{
			Visibility = Visibility.Collapsed;
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public bool IsOpen
		{
			get { return Visibility == Visibility.Visible; }
		}

		public string Header
		{
			set
			{
				TxtBlkHeader.Text = value;
			}
		}

		public string Message
		{
			set
			{
				TxtBlkMessage.Text = value;
			}
		}

		/// <summary>
		/// Gets/sets the "Do Not Show" check box status
		/// </summary>
		public bool DontShowFlag
		{
			// Assumes the checkbox is two-state. A null IsChecked would throw on .Value.
			get { return ChkBxDontShow.IsChecked.Value; }
			set { ChkBxDontShow.IsChecked = value; }
		}

		private void ChkBxDontShow_Click(object sender, RoutedEventArgs e)
		{
			// The checkbox is inverted to a "show" setting, stored per mode.
			switch (currentMode)
			{
				case Mode.HiddenEmails:
					PopupDisplaySettings.ShowHiddenEmailPopup = !DontShowFlag;
					break;
				case Mode.Deleted:
					PopupDisplaySettings.ShowDeletedEmailPopup = !DontShowFlag;
					break;
			}
		}

		/// <summary>
		/// Gets the current mode of the popup
		/// </summary>
		public Mode CurrentMode
		{
			get { return currentMode; }
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (App.MWPMainWindow is not null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
			{
				var semiBoldFont = new FontFamily(new System.Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
				TxtBlkHeader.FontFamily = semiBoldFont;
			}
		}
	}
}
