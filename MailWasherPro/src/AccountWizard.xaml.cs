/*
 * Runs a multi-page account setup window that hosts one page control at a time inside
 * GrdSettingsContainer, chosen by indexing the wizardPages list with currentPage. The auto-detect
 * page always comes first. In INITIAL_SETUP mode the manual general, incoming and mail-client
 * pages and the summary follow it, while AUTO_DETECT mode goes straight from detection to the
 * summary. BtnNext_Click validates or collects the data of the page on screen, moves currentPage,
 * and either shows the next page or closes with DialogResult true. The detected or entered
 * accounts gather in newAccounts, which GetAccounts returns to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using MailWasherPro.Utils;
using Microsoft.Win32;

namespace MailWasherPro
{
	public partial class AccountWizard : Window
	{
		private const string LanguageXMLSection = "Language/AccountWizard";

		#region Member Variables

		public enum WizardMode
		{
			INITIAL_SETUP,
			AUTO_DETECT
		}

		protected enum Pages
		{
			AUTO_DETECT,
			GENERAL,
			INCOMING,
			MAILCLIENT,
			SUMMARY
		}

		/// <summary>
		/// Page order for the current mode, so currentPage is an index into this list rather than a
		/// Pages value.
		/// </summary>
		protected List<Pages> wizardPages;

		/// <summary>
		/// Single account edited by the general and incoming pages during manual setup, and copied
		/// into newAccounts once the incoming page validates.
		/// </summary>
		private EmailAccount tempAccount;
		private List<EmailAccount> newAccounts;
		/// <summary>
		/// True when accounts were imported from detection, so that Back returns straight to the
		/// auto-detect page instead of stepping back one page.
		/// </summary>
		private bool importSelected;
		private bool importSettings;

		private AutoDetect AD;
		private GeneralAccountSettings GAS;
		private IncomingSettings IS;
		private AccountSummary AS;

		private WashingMail MWPWashingMail;
		private WizardWashingMail wizardWashingMail;

		/// <summary>
		/// Reaches wizardPages.Count only after the summary's Finish, which is the signal to close
		/// the window.
		/// </summary>
		protected int currentPage;
		private WizardMode mode;

		#endregion

		#region Constructors

		public AccountWizard(WizardMode mode)
		{
			InitializeComponent();

			// Clearing the window's own resources in dark high-contrast mode lets the inherited
			// resources apply instead.
			if (App.IsHighContrastDark)
				Resources.Clear();

			tempAccount = new EmailAccount();

			newAccounts = new List<EmailAccount>();
			currentPage = 0;

			this.mode = mode;
			importSelected = true;

			//setup controls
			AD = new AutoDetect((mode == WizardMode.INITIAL_SETUP));
			AD.ImportingListsStarted += AD_ImportingFriendsStarted;
			AD.ImportingListsDone += AD_ImportingFriendsDone;
			AD.AutoDetectDone += AD_AutoDetectDone;
			AD.BindToLanguageFile();

			AS = new AccountSummary();
			AS.BindToLanguageFile();

			MWPWashingMail = new WashingMail();
			MWPWashingMail.BindToLanguageFile();
			MWPWashingMail.SetWizardState(true);

			wizardWashingMail = new WizardWashingMail();
			wizardWashingMail.BindToLanguageFile();
			// Copies the main washing-mail program list into the wizard's copy, rebuilding
			// separators and items from their content. A WPF element can only have one parent, so
			// the original items can't be added directly.
			if (MWPWashingMail.CmbBxProgramList.Items.Count > 0)
			{
				for (int i = 0; i < MWPWashingMail.CmbBxProgramList.Items.Count; i++)
				{
					try
					{
						if (MWPWashingMail.CmbBxProgramList.Items[i] is Separator)
						{
							wizardWashingMail.CmbBxProgramList.Items.Add(new Separator());
						}
						else if (MWPWashingMail.CmbBxProgramList.Items[i] is ComboBoxItem)
						{
							ComboBoxItem item = new ComboBoxItem();
							item.Content = (MWPWashingMail.CmbBxProgramList.Items[i] as ComboBoxItem).Content;
							wizardWashingMail.CmbBxProgramList.Items.Add(item);
						}
					} catch { }
				}
				
				wizardWashingMail.CmbBxProgramList.SelectedIndex = MWPWashingMail.CmbBxProgramList.SelectedIndex;
				// Falls back to the first entry when the main list has no selection.
				if (wizardWashingMail.CmbBxProgramList.SelectedIndex == -1)
					wizardWashingMail.CmbBxProgramList.SelectedIndex = 0;
			}

			wizardWashingMail.ChkBxAutoCheckOption.IsChecked = MWPWashingMail.TurnOffAutoCheck;
			wizardWashingMail.ChkBxLeaveMailOption.IsChecked = MWPWashingMail.TurnOffLeaveMail;
			// The junk option belongs to the settings' checking-mail page, where the IMAP folder
			// list reads it.
			CheckingMail checkMail = App.MWPMainWindow?.MWPSettingsNav?.MWPGeneralSettings?.MWPCheckMail;
			if (checkMail != null)
				wizardWashingMail.ChkBxJunkOption.IsChecked = checkMail.ChkBxJunkOption.IsChecked;
			wizardWashingMail.TxtBlkAutoCheckOption.Text = MWPWashingMail.TxtBlkAutoCheckOption.Text;
			wizardWashingMail.TxtBlkLeaveMailOption.Text = MWPWashingMail.TxtBlkLeaveMailOption.Text;

			// GAS and IS are only built in INITIAL_SETUP, which is also the only mode whose page
			// list contains GENERAL and INCOMING.
			if (mode == WizardMode.INITIAL_SETUP)
			{
				wizardPages = new List<Pages>() { Pages.AUTO_DETECT, Pages.GENERAL, Pages.INCOMING, Pages.MAILCLIENT, Pages.SUMMARY };
				GAS = new GeneralAccountSettings();
				GAS.BindToLanguageFile();
				GAS.SetWizardState(true);

				IS = new IncomingSettings();
				IS.BindToLanguageFile();
				IS.SetWizardState(true);
			}
			else
				wizardPages = new List<Pages>() { Pages.AUTO_DETECT, Pages.SUMMARY};

			// Next stays hidden and the wait cursor stays on until AD_AutoDetectDone reports that
			// detection has finished.
			BtnNext.Visibility = Visibility.Collapsed;

			CreateCurrentPage();
			Cursor = Cursors.Wait;
			BindToLanguageFile();

			//Close the wizard when the console session is disconnected
			SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
		}

		private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			if (e.Reason == SessionSwitchReason.ConsoleDisconnect)
			{
				this.Close();
			}
		}

		#endregion

		#region Properties

		public bool ImportSettings { get { return importSettings; } }

		#endregion

		#region Event Handlers

		/// <summary>
		/// Ends detection. In AUTO_DETECT mode with nothing found there is nothing to go on to, so
		/// Next is hidden again and Enter triggers Cancel.
		/// </summary>
		void AD_AutoDetectDone(object sender)
		{
			BtnNext.Visibility = Visibility.Visible;
			if (!AD.AccountsDetected && mode == WizardMode.AUTO_DETECT)
			{
				BtnNext.Visibility = Visibility.Collapsed;
				BtnCancel.IsDefault = true;
			}

			Cursor = null;
		}

		void AD_ImportingFriendsStarted(object sender)
		{
		}

		/// <summary>
		/// Raised after the background friends import started by BtnNext_Click. Redrawing the page
		/// here is what moves the wizard past auto-detect and enables Next again.
		/// </summary>
		void AD_ImportingFriendsDone(object sender)
		{
			//show current page
			XThreadCreateCurrentPage();
		}

		/// <summary>
		/// Runs CreateCurrentPage on the UI thread, using Dispatcher.Invoke when it is called from
		/// another thread.
		/// </summary>
		private void XThreadCreateCurrentPage()
		{
			if (App.IsMainThread)
			{
				CreateCurrentPage();
			}
			else
			{
				Dispatcher.Invoke(new MWPEventDelegates.XThreadNoArgsDelegate(CreateCurrentPage));
			}
		}

		public List<EmailAccount> GetAccounts()
		{
			return newAccounts;
		}

		#endregion

		#region Other Methods

		protected virtual void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
				DragMove();
		}

		#region BindToLanguageFile
		public void BindToLanguageFile()
		{
			string title = "";
			// Only a non-empty title is uppercased. The Next button's text is set by
			// CreateCurrentPage instead, because it switches to Finish on the last page.
			title = App.FindLanguageString(LanguageXMLSection, "@Text");
			if (!String.IsNullOrEmpty(title))
				title = title.ToUpper();

			LblTitle.Content = this.Title = title;

			BtnBack.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "BackButton", "@Text");
			BtnBack.ToolTip = App.FindLanguageString(LanguageXMLSection, "BackButton", "ToolTip");

			BtnCancel.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "CancelButton", "@Text");
			BtnCancel.ToolTip = App.FindLanguageString(LanguageXMLSection, "CancelButton", "ToolTip");
		}
		#endregion

		protected virtual void BtnNext_Click(object sender, RoutedEventArgs e)
		{
			// The page on screen, which CreateCurrentPage always leaves as the container's only
			// child.
			UIElement page = GrdSettingsContainer.Children[0];
			string result = "";
			if (page is AutoDetect)
			{
				AutoDetect tempPage = page as AutoDetect;
				newAccounts = tempPage.ImportAccounts();

				// With no imported accounts, the next page is GENERAL in INITIAL_SETUP mode and
				// SUMMARY in AUTO_DETECT mode. With imports, manual entry is skipped: index
				// Count-2 = 3 (MAILCLIENT) of five pages, or Count-1 = 1 (SUMMARY) of two.
				if (newAccounts.Count == 0)
				{
					currentPage++; //go to next page
					importSelected = false;
				}
				else
				{
					if (mode == WizardMode.INITIAL_SETUP)
						currentPage = wizardPages.Count - 2;
					else
						currentPage = wizardPages.Count - 1;
					
					importSelected = true;
				}

				importSettings = tempPage.ImportSettings;
				// The page is not redrawn here. Next stays disabled until AD_ImportingFriendsDone
				// redraws it.
				tempPage.BeginImportingFriends(); //start parsing in background thread

				BtnNext.IsEnabled = false;

				// Shows the POP-only options (auto check, leave mail) and the IMAP-only junk
				// option only when some imported account uses that protocol, with or without SSL.
				if (mode == WizardMode.INITIAL_SETUP)
				{
					bool hasPOP = false;
					bool hasIMAP = false;

					foreach (EmailAccount tempAcc in newAccounts)
					{
						if (tempAcc.IncomingType == EmailAccount.ServerType.POP3 ||
							tempAcc.IncomingType == EmailAccount.ServerType.POP3_SSL)
						{
							hasPOP = true;
						}

						if (tempAcc.IncomingType == EmailAccount.ServerType.IMAP ||
							tempAcc.IncomingType == EmailAccount.ServerType.IMAP_SSL)
						{
							hasIMAP = true;
						}
					}

					if (!hasPOP)
					{
						wizardWashingMail.ChkBxAutoCheckOption.Visibility =
						wizardWashingMail.ChkBxLeaveMailOption.Visibility =
						wizardWashingMail.TxtBlkAutoCheckOption.Visibility =
						wizardWashingMail.TxtBlkLeaveMailOption.Visibility = Visibility.Collapsed;
					}
					else
					{
						wizardWashingMail.ChkBxAutoCheckOption.Visibility =
						wizardWashingMail.ChkBxLeaveMailOption.Visibility =
						wizardWashingMail.TxtBlkAutoCheckOption.Visibility =
						wizardWashingMail.TxtBlkLeaveMailOption.Visibility = Visibility.Visible;
					}

					if (!hasIMAP)
					{
						wizardWashingMail.ChkBxJunkOption.Visibility =
						wizardWashingMail.TxtBlkJunkOption.Visibility = 
						wizardWashingMail.txtblkJunkOptionHint.Visibility = Visibility.Collapsed;
					}
					else
					{
						wizardWashingMail.ChkBxJunkOption.Visibility =
						wizardWashingMail.TxtBlkJunkOption.Visibility =
						wizardWashingMail.txtblkJunkOptionHint.Visibility = Visibility.Visible;
					}

					for (int i = 0; i < newAccounts.Count; i++)
					{
						newAccounts[i].FolderToRemove = "Deleted";
					}
				}
			}
			else if (page is GeneralAccountSettings)
			{
				GeneralAccountSettings tempPage = page as GeneralAccountSettings;
				// A null result means the page is valid. Any other string is an error message that
				// ends up in LblFeedback and keeps the wizard on this page.
				result = tempPage.ValidateSettings();

				if (result == null)
				{
					if (!String.IsNullOrEmpty(tempAccount.GetDefaultEmailAddress()))
					{
						string tempServerName;
						tempPage.IsServerInList(EmailAccountSettingsTabLayout.ServerListFile, out tempServerName);
					}

					currentPage++; //go to next page
					CreateCurrentPage();
				}
			}
			else if (page is IncomingSettings)
			{
				IncomingSettings tempPage = page as IncomingSettings;
				result = tempPage.ValidateSettings();

				if (result == null)
				{
					currentPage++; //go to next page

					// Stores a copy, so later edits to tempAccount after going Back do not change
					// the account already listed.
					if (!newAccounts.Contains(tempAccount))
						newAccounts.Add(new EmailAccount(tempAccount));

					// Shows the mail client options that apply to the manually entered account.
					if (tempAccount.IncomingType == EmailAccount.ServerType.POP3 ||
						tempAccount.IncomingType == EmailAccount.ServerType.POP3_SSL)
					{
						wizardWashingMail.ChkBxAutoCheckOption.Visibility =
						wizardWashingMail.ChkBxLeaveMailOption.Visibility =
						wizardWashingMail.TxtBlkAutoCheckOption.Visibility =
						wizardWashingMail.TxtBlkLeaveMailOption.Visibility = Visibility.Visible;
					}

					if (tempAccount.IncomingType == EmailAccount.ServerType.IMAP ||
						tempAccount.IncomingType == EmailAccount.ServerType.IMAP_SSL)
					{
						wizardWashingMail.ChkBxJunkOption.Visibility =
						wizardWashingMail.TxtBlkJunkOption.Visibility =
						wizardWashingMail.txtblkJunkOptionHint.Visibility = Visibility.Visible;
					}

					CreateCurrentPage();
				}
			}
			else if (page is WizardWashingMail)
			{
				// Writes the wizard's choices back to the main washing-mail control and the
				// checking-mail settings, then saves them before any mail-client preferences
				// change.
				if (wizardWashingMail != null)
				{
					MWPWashingMail.ChkBxAutoCheckOption.IsChecked = wizardWashingMail.ChkBxAutoCheckOption.IsChecked.Value;
					MWPWashingMail.ChkBxLeaveMailOption.IsChecked = wizardWashingMail.ChkBxLeaveMailOption.IsChecked.Value;
					if (wizardWashingMail.CmbBxProgramList.Items.Count > 0)
					{
						MWPWashingMail.CmbBxProgramList.SelectedIndex = wizardWashingMail.CmbBxProgramList.SelectedIndex;
					}
					CheckingMail checkMail = App.MWPMainWindow?.MWPSettingsNav?.MWPGeneralSettings?.MWPCheckMail;
					if (checkMail != null)
					{
						checkMail.ChkBxJunkOption.IsChecked = wizardWashingMail.ChkBxJunkOption.IsChecked;
						checkMail.Save();
					}
				}
				MWPWashingMail.Save();

				if (MWPWashingMail.TurnOffAutoCheck)
				{
					MailPrefs.TurnOffAutoCheck();
				}

				if (MWPWashingMail.TurnOffLeaveMail)
				{
					MailPrefs.TurnOffLeaveMessage();
				}

				currentPage++; //go to next page
				CreateCurrentPage();
			}
			else if (page is AccountSummary)
			{
				// Only a plain POP3 account triggers the check-mail settings prompt. POP3_SSL does
				// not count here.
				if (mode == WizardMode.AUTO_DETECT && PopupDisplaySettings.ShowMailPrefsWarning)
				{
					bool hasPOP = false;
					foreach (EmailAccount tempEAcc in newAccounts)
					{
						if (tempEAcc.IncomingType == EmailAccount.ServerType.POP3)
						{
							hasPOP = true;
							break;
						}
					}

					if (hasPOP)
					{
						MailPrefs.ShowCheckMailSettings();
					}
				}

				// Setting currentPage one past the last page makes the check below close the
				// wizard.
				currentPage = wizardPages.Count;
				SpamTools.FriendsListSettings.ImportFriends();
			}

			LblFeedback.Content = string.IsNullOrEmpty(result) ? "" : result;

			// Closes only when no error message was produced and the last page has been passed.
			if (string.IsNullOrEmpty(result) && currentPage == wizardPages.Count)
			{
				DialogResult = true;
				this.Close();
			}
		}

		public bool HasDetectedAccounts
		{
			get { return AD.AccountsDetected; }
		}

		protected virtual void CreateCurrentPage()
		{
			// Does nothing once currentPage is past the last page, as after Finish.
			if (currentPage >= wizardPages.Count)
				return; //we are at the last page, so nothing to do

			switch (wizardPages[currentPage])
			{
				case Pages.AUTO_DETECT:
					GrdSettingsContainer.Children.Clear();
					GrdSettingsContainer.Children.Add(AD);
					break;
				case Pages.GENERAL:
					// The general page also receives newAccounts along with the account being
					// edited.
					GAS.LoadAccount(tempAccount, newAccounts);
					GrdSettingsContainer.Children.Clear();
					GrdSettingsContainer.Children.Add(GAS);
					break;
				case Pages.INCOMING:
					IS.LoadAccount(tempAccount);
					GrdSettingsContainer.Children.Clear();
					GrdSettingsContainer.Children.Add(IS);
					break;
				case Pages.SUMMARY:
					AS.LoadAccounts(newAccounts);
					GrdSettingsContainer.Children.Clear();
					GrdSettingsContainer.Children.Add(AS);
					break;
				case Pages.MAILCLIENT:
					GrdSettingsContainer.Children.Clear();
					GrdSettingsContainer.Children.Add(wizardWashingMail);
					MWPWashingMail.RefreshDisableAutoCheckInfo();
					break;
			}

			// Redrawing a page clears old feedback and re-enables Next, which undoes the disabling
			// done by the auto-detect branch.
			LblFeedback.Content = "";
			BtnNext.IsEnabled = true;

			// The last entry of wizardPages shows Finish. Every other page shows Next.
			if (currentPage == wizardPages.Count - 1)
			{
				BtnNext.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "FinishButton", "@Text");
				BtnNext.ToolTip = App.FindLanguageString(LanguageXMLSection, "FinishButton", "ToolTip");
			}
			else
			{
				BtnNext.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "NextButton", "@Text");
				BtnNext.ToolTip = App.FindLanguageString(LanguageXMLSection, "NextButton", "ToolTip");
			}

			BtnBack.Visibility = (currentPage == 0) ? Visibility.Collapsed : Visibility.Visible;
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// Stops any friends import still running from the auto-detect page before the window
			// closes.
			AD.StopImporting();
			base.OnClosing(e);
		}

		#endregion

		protected virtual void BtnBack_Click(object sender, RoutedEventArgs e)
		{
			// After an import the pages in between were skipped, so Back returns to auto-detect at
			// index 0.
			if (importSelected)
				currentPage = 0; //goto auto detect
			else
				currentPage--; //goto previous page

			CreateCurrentPage();
		}

		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (App.MWPMainWindow != null)
			{
				brdCaption.Background = App.MWPMainWindow.CustomBackground;
				brdContent.BorderBrush = App.MWPMainWindow.CustomBackground;
				if (App.MWPMainWindow.InterUIUsed)
					UpdateSemiBoldControls();
			}
		}

		public void UpdateSemiBoldControls()
		{
			LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
		}
	}
}
