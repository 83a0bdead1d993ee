/*
 * Backs a WPF settings panel that edits the incoming-mail side of one EmailAccount: server type,
 * host, port, security mode, login, OAuth sign-in, and IMAP options such as the download period
 * and a folder that removed messages are moved into. LoadAccount copies the account into the
 * controls while the change handlers are detached, then reattaches them. From then on each handler
 * writes its control's value straight back into the same account object, so panel and account stay
 * in step until UnloadAccount. Validation results reach the host through IsValid and
 * IsValidChanged, and help text reaches it through UpdateHelpInfo. Folder lists and OAuth sign-ins
 * run on thread-pool threads and send their UI work through App.MainDispatcher.Invoke, while lock
 * flags keep combo changes made in code from being stored as user choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MWP_API;
using System.Xml;
using System.Windows.Media;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace MailWasherPro
{
	public partial class IncomingSettings : UserControl
	{
		#region Constants
		/// <summary>
		/// Base path into the language XML for this panel's labels and help strings;
		/// FindLanguageString looks up children under it, such as ServerType or Username.
		/// </summary>
		private const string LanguageXMLSection = "Language/SettingsTab/EmailAccountSettings/IncomingSettings";
		/// <summary>
		/// Section holding the error texts used by the two validators and by ValidateSettings for
		/// the duplicate-account message.
		/// </summary>
		private const string LanguageFeedbackSection = "Language/SettingsTab/EmailAccountSettings/Feedback";
		#endregion
		#region Members

		/// <summary>
		/// The account being edited. Handlers write into it with no null check, so LoadAccount must
		/// set it before any attached handler fires. UnloadAccount sets it back to null only after
		/// detaching those handlers.
		/// </summary>
		private EmailAccount account;
		/// <summary>
		/// Backing field for IsValid; it starts false, so the first passing validation raises
		/// IsValidChanged.
		/// </summary>
		private bool isValid = false;

		/// <summary>
		/// While true, ComBoxFoldering_SelectionChanged returns early, so clearing or filling the
		/// folder list in code does not overwrite account.FolderToRemove. It is set and cleared
		/// only on the UI thread, including inside the dispatcher calls made by
		/// GetIMAPFoldersThread.
		/// </summary>
		private bool lockComBoxFoldering;

		/// <summary>
		/// While true, CmbBxDownloadPeriod_SelectionChanged ignores the change; LoadAccount raises
		/// it around its own SelectedIndex assignment.
		/// </summary>
		private bool lockComboboxDownloadPeriod;
        #endregion

        #region Events
        /// <summary>
        /// Carries the newly chosen server type to ServerTypeChanged subscribers; the value is
        /// fixed when the object is built.
        /// </summary>
        public class ServerTypeChangedEventArgs : EventArgs
        {
            private EmailAccount.ServerType newType;

            public ServerTypeChangedEventArgs(EmailAccount.ServerType newType)
            {
                this.newType = newType;
            }

            public EmailAccount.ServerType NewType
            {
                get { return newType; }
            }
        }
        /// <summary>
        /// Handler shape for ServerTypeChanged; RdoBtnPOP3_Checked and RdoBtnIMAP_Checked pass the
        /// plain POP3 or IMAP value, never an SSL variant.
        /// </summary>
        public delegate void ServerTypeChangedDelegate(ServerTypeChangedEventArgs args);
        /// <summary>
        /// Raised through InvokeUpdateHelpInfoEvent whenever the pointer or focus moves onto a
        /// control that has help text, or leaves one.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;
		/// <summary>
		/// Raised only by the IsValid setter, and only when the value actually changes.
		/// </summary>
		public event EmailAccountSettingsTabLayout.IsValidChangedEventDelegate IsValidChanged;
        /// <summary>
        /// Raised after the server type combo moves to POP3 or IMAP, once the account and port have
        /// been updated.
        /// </summary>
        public event ServerTypeChangedDelegate ServerTypeChanged;
        /// <summary>
        /// Lets the host reveal the password-requirements button; LoadAccount hides it again on
        /// every load.
        /// </summary>
        public void ShowGmailReqs()
        {
            Btn_GmailPasswordReqs.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Filled by UpdateSearchSuggestions with the texts currently shown in this panel, for use
        /// by a search feature elsewhere; it is cleared at the start of each refresh.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list of every visual under LayoutRoot, rebuilt by EnumVisual on each
        /// UpdateSearchSuggestions call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Builds the XAML tree only. No account is attached and none of the handlers in
        /// AttachEvents are wired until LoadAccount runs.
        /// </summary>
        public IncomingSettings()
		{
			InitializeComponent();
		}
		#endregion
		#region Language Binding
		/// <summary>
		/// Fills every label, checkbox caption and combo entry from the language file. Each call
		/// overwrites the texts in place, so it can run again after a language change.
		/// </summary>
		public void BindToLanguageFile()
		{
			TxtBlkTypeInfo.Text = App.FindLanguageString(LanguageXMLSection, "ServerType", "Description");
			LblServerType.Content = App.FindLanguageString(LanguageXMLSection, "ServerType", "@Label");
			TxtBlkAddrInfo.Text = App.FindLanguageString(LanguageXMLSection, "ServerAddress", "Description");
			LblServerAddress.Content = App.FindLanguageString(LanguageXMLSection, "ServerAddress", "@Label");
			TxtBlkLoginInfo.Text = App.FindLanguageString(LanguageXMLSection, "LoginDetailDescription", "Description");
			LblUsername.Content = App.FindLanguageString(LanguageXMLSection, "Username", "@Label");
			LblPassword.Content = App.FindLanguageString(LanguageXMLSection, "Password", "@Label");
			// Advanced Incoming
			TxtBlkRememberPassword.Text = App.FindLanguageString(LanguageXMLSection, "RememberPassword", "@Text");
			String secSection = "Language/SettingsTab/EmailAccountSettings/IncomingSettings/AdvancedIncoming";
			// Section headers are shown in upper case whatever case the language file uses.
			TxtBlcAdvanced.Text = App.FindLanguageString(secSection, "@Text").ToUpper();
			LblPortNumber.Content = App.FindLanguageString(secSection, "PortNumber", "@Label");
			txtblkSecureConnection.Text = App.FindLanguageString(secSection, "SecuritySSL", "@Text");
			cmbbxitmNoSecure.Content = App.FindLanguageString(secSection, "SecurityConnectionNone", "@Text");
			cmbbxitmSSL.Content = App.FindLanguageString(secSection, "SecurityConnectionSSL", "@Text");
			cmbbxitmOauth.Content = App.FindLanguageString(secSection, "SecurityConnectionOauth", "@Text");
			TxtBlkAPOP.Text = App.FindLanguageString(secSection, "SecurityAPOP", "@Text");
			TxtBlkRETR.Text = App.FindLanguageString(secSection, "UseRETR", "@Text");
			TxtBlcPipelining.Text = App.FindLanguageString(secSection, "Pipelining", "@Header").ToUpper();
			TxtBlkPipelining.Text = App.FindLanguageString(secSection,
				"Pipelining/Check", "@Text");
			TxtBlkPipelineDelete.Text = App.FindLanguageString(secSection,
				"Pipelining/Delete", "@Text");
			TxtBlcCache.Text =
				App.FindLanguageString(LanguageXMLSection,
				"StoreCheckedEmails", "@Text");
			ChkBxDownloadRead.Content = App.FindLanguageString(LanguageXMLSection,
				"DownloadReadEmails", "@Text");
			ChkBxFoldering.Content = App.FindLanguageString(LanguageXMLSection,
				"DelMessInToFol", "@Text");
			LblDownloadPeriod.Content = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriod", "@Text");
			// The five download-period entries are replaced by position, so the combo must already
			// hold at least five items. Position matters: CmbBxDownloadPeriod_SelectionChanged
			// stores SelectedIndex as account.DownloadPeriod, so index 0 is the entry keyed
			// DownloadPeriodAll and index 4 the one keyed DownloadPeriod2Days.
			CmbBxDownloadPeriod.Items[0] = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriodAll", "@Text");
			CmbBxDownloadPeriod.Items[1] = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriod30Days", "@Text");
			CmbBxDownloadPeriod.Items[2] = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriod14Days", "@Text");
			CmbBxDownloadPeriod.Items[3] = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriod7Days", "@Text");
			CmbBxDownloadPeriod.Items[4] = App.FindLanguageString(LanguageXMLSection,
				"DownloadPeriod2Days", "@Text");
			
			Btn_GmailPasswordReqs.Content = App.FindLanguageString(LanguageXMLSection, "GmailPasswordReqs", "@Text");
			txtblcPasswordMessage.Text = App.FindLanguageString(LanguageXMLSection, "AppPasswordText", "@Text");
            TxtBlkPasswordDetails.Text = App.FindLanguageString(LanguageXMLSection, "AppPasswordDetails", "@Text");
        }
		#endregion

		#region Public Methods

		/// <summary>
		/// True when the most recent validator call passed. ValidateServerAddress and
		/// ValidateUsername each set it, so the value reflects whichever of them ran last.
		/// </summary>
		public bool IsValid
		{
			get { return isValid; }
			set
			{
				// IsValidChanged is raised only on a real change; setting true twice in a row
				// notifies once.
				if (isValid != value)
				{
					isValid = value;
					if (IsValidChanged != null)
					{
						IsValidChanged(new EmailAccountSettingsTabLayout.IsValidChangedEventArgs(value));
					}
				}
			}
		}
		#endregion
		#region UI Event Handling
		/// <summary>
		/// Creates a HelpInfoEventArg for the UpdateHelpInfo Event and invokes the event.
		/// </summary>
		/// <param name="modType">Whether to update, reset or overwrite the current screen info</param>
		/// <param name="text">The new info</param>
		private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType,
			string text, bool setAsDefault)
		{
			// With no subscriber the help update is dropped without effect.
			if (UpdateHelpInfo != null)
			{
				UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
			}
		}
		/// <summary>
		/// Closes the validation tooltips, which the LostFocus handlers open and leave open. It
		/// runs on load and unload so a tooltip does not linger over a different account or a
		/// hidden panel.
		/// </summary>
		private void CloseAllTooltips()
		{
			VldtAddress.IsToolTipOpen = false;
			VldtUsername.IsToolTipOpen = false;
		}
		#endregion
		#region Account Handling



		/// <summary>
		/// Loads an account into the panel using the information passed.
		/// </summary>
		/// <param name="account">The account object to use for initialising the data in the panel.</param>
		//------------------------------------------------------
		public void LoadAccount(EmailAccount account)
		{
			// Tooltips close even when account is null, so passing null only clears them and keeps
			// the previously loaded account and controls.
			CloseAllTooltips();
			if (account == null)
			{
				return;
			}
			// Handlers are detached before any control is set. Otherwise each assignment below
			// would fire its handler and write half-loaded values into the account.
			DetachEvents();
			this.account = account;
			// These provider flags decide whether the password box or a provider sign-in button is
			// shown. They only matter for OAuth accounts with a server address; every other
			// account keeps the password fields.
			bool isGmail = false;
			bool isYahoo = false;
			bool isOutLook = false;
			bool isAOL = false;
            // The default address is lower-cased for the substring tests below. It may be null or
            // empty, and each test that uses it guards against that.
            String emailAddr = account.GetDefaultEmailAddress();
			if (!String.IsNullOrEmpty(emailAddr))
				emailAddr = emailAddr.ToLower();

			// Every sign-in button starts hidden, so a button shown for a previously loaded
			// account does not remain visible.
			btnGmailSignin.Visibility = Visibility.Hidden;
			btnYahooSignin.Visibility = Visibility.Hidden;
			btnOutlookSignin.Visibility = Visibility.Hidden;
			Btn_GmailPasswordReqs.Visibility = Visibility.Hidden;
			Btn_AOLGenAppPassword.Visibility = Visibility.Hidden;
			if (account.UseOAUTH)
			{
				if (!String.IsNullOrEmpty(account.IncomingAddress))
				{
					// Gmail is recognised by the server host name, by the App domain helpers, or
					// by the account address containing gmail.com. It only counts when
					// App.GmailOAuthEnabled is on.
					isGmail = (account.IncomingAddress.Contains("gmail.com")
					|| account.IncomingAddress.Contains("googlemail.com")
					|| App.IsGoogleDomain(account.IncomingAddress)
					|| App.IsGoogleDomainForOrg(account.IncomingAddress)
					|| ((!String.IsNullOrEmpty(emailAddr))
					&& emailAddr.Contains("gmail.com")));
					if(!App.GmailOAuthEnabled)
						isGmail = false;
					// Yahoo and Outlook detection look at the server address alone, through plain
					// substring tests and App helpers.
					isYahoo = (account.IncomingAddress.Contains("yahoo.com")
					|| App.IsYahooDomain(account.IncomingAddress)
					|| App.IsYahooDomainForOrg(account.IncomingAddress));
					isOutLook = (account.IncomingAddress.Contains("outlook.com")
					|| account.IncomingAddress.Contains("hotmail.com")
					|| account.IncomingAddress.Contains("office365.com"));
					if (!String.IsNullOrEmpty(emailAddr))
						isAOL = emailAddr.EndsWith("aol.com");
                    isAOL = false;

                    // The branches are tried in the order Gmail, Yahoo, AOL, Outlook, so a host
                    // that matches more than one provider takes the first. Each provider branch
                    // hides the password, reveal and remember controls and shows that provider's
                    // sign-in button instead.
                    if (isGmail)
					{
						TxtBxPassword.Visibility = Visibility.Hidden;
						TxtBxPassword1.Visibility = Visibility.Hidden;
						ChkBxRememberPassword.Visibility = Visibility.Hidden;
						LblPassword.Visibility = Visibility.Hidden;
						RectViewPassword.Visibility = Visibility.Hidden;
						// The Roboto font for the sign-in caption is loaded from the application's
						// resources through a pack URI.
						FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
						// The Gmail button face comes from a named resource found up the element
						// tree; FindResource throws if no such key can be reached.
						rectGoogleSignin.Fill = this.FindResource("btn_google_light_normal_ios") as System.Windows.Media.Brush;
						btnGmailSignin.FontFamily = fm2;
						btnGmailSignin.Visibility = System.Windows.Visibility.Visible;
						btnGmailSignin.IsEnabled = true;
						btnYahooSignin.Visibility = Visibility.Hidden;
						btnOutlookSignin.Visibility = Visibility.Hidden;
					}
					else if (isYahoo)
					{
						TxtBxPassword.Visibility = Visibility.Hidden;
						TxtBxPassword1.Visibility = Visibility.Hidden;
						ChkBxRememberPassword.Visibility = Visibility.Hidden;
						LblPassword.Visibility = Visibility.Hidden;
						RectViewPassword.Visibility = Visibility.Hidden;
						FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
						btnGmailSignin.Visibility = Visibility.Hidden;
						btnOutlookSignin.Visibility = Visibility.Hidden;
						btnYahooSignin.FontFamily = fm2;
						btnYahooSignin.Visibility = System.Windows.Visibility.Visible;
						btnYahooSignin.IsEnabled = true;
						btnAOLSignin.Visibility = Visibility.Hidden;
						txtblkYahooSignin.FontFamily = fm2;
						// The caption colour is a fixed grey given as an ARGB hex string and
						// converted at run time.
						txtblkYahooSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
						// The provider icon is loaded from an application pack resource. BeginInit
						// and EndInit bracket the UriSource assignment so the image loads once,
						// with its final source.
						BitmapImage imageSource = new BitmapImage();
						imageSource.BeginInit();
						imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/yahooicon.png");
						imageSource.EndInit();
						ImageBrush imbr = new ImageBrush(imageSource);
						rectYahooSignin.Fill = imbr;
					}
					else if (isAOL)
					{
						TxtBxPassword.Visibility = Visibility.Hidden;
						TxtBxPassword1.Visibility = Visibility.Hidden;
						ChkBxRememberPassword.Visibility = Visibility.Hidden;
						LblPassword.Visibility = Visibility.Hidden;
						RectViewPassword.Visibility = Visibility.Hidden;
						FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
						btnGmailSignin.Visibility = Visibility.Hidden;
						btnOutlookSignin.Visibility = Visibility.Hidden;
						btnYahooSignin.FontFamily = fm2;
						btnYahooSignin.Visibility = Visibility.Hidden;
						btnYahooSignin.IsEnabled = false;
						btnAOLSignin.Visibility = Visibility.Visible;
						txtblkAOLSignin.FontFamily = fm2;
						txtblkAOLSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
						BitmapImage imageSource = new BitmapImage();
						imageSource.BeginInit();
						imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/aol.png");
						imageSource.EndInit();
						ImageBrush imbr = new ImageBrush(imageSource);
						rectAOLSignin.Fill = imbr;
					}
					else if (isOutLook)
					{
						TxtBxPassword.Visibility = Visibility.Hidden;
						TxtBxPassword1.Visibility = Visibility.Hidden;
						ChkBxRememberPassword.Visibility = Visibility.Hidden;
						LblPassword.Visibility = Visibility.Hidden;
						RectViewPassword.Visibility = Visibility.Hidden;
						FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
						btnGmailSignin.Visibility = Visibility.Hidden;
						btnYahooSignin.Visibility = Visibility.Hidden;
						Btn_GmailPasswordReqs.Visibility = Visibility.Hidden;
						btnOutlookSignin.FontFamily = fm2;
						btnOutlookSignin.Visibility = System.Windows.Visibility.Visible;
						btnOutlookSignin.IsEnabled = true;
						txtblkOutlookSignin.FontFamily = fm2;
						txtblkOutlookSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
						BitmapImage imageSource = new BitmapImage();
						imageSource.BeginInit();
						imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/outlook2016.png");
						imageSource.EndInit();
						ImageBrush imbr = new ImageBrush(imageSource);
						rectOutlookSignin.Fill = imbr;
					}
					else
					{
						// OAuth accounts that match no provider fall back to the normal password
						// entry, with the plain-text copy hidden.
						TxtBxPassword.Visibility = Visibility.Visible;
						RectViewPassword.Visibility = Visibility.Visible;
						TxtBxPassword1.Visibility = Visibility.Hidden;
						ChkBxRememberPassword.Visibility = Visibility.Visible;
						LblPassword.Visibility = Visibility.Visible;
						btnGmailSignin.Visibility = Visibility.Hidden;
						btnYahooSignin.Visibility = Visibility.Hidden;
						btnOutlookSignin.Visibility = Visibility.Hidden;
					}
				}
				else
				{
					TxtBxPassword.Visibility = Visibility.Visible;
					RectViewPassword.Visibility = Visibility.Visible;
					TxtBxPassword1.Visibility = Visibility.Hidden;
					ChkBxRememberPassword.Visibility = Visibility.Visible;
					LblPassword.Visibility = Visibility.Visible;
					btnGmailSignin.Visibility = Visibility.Hidden;
					btnYahooSignin.Visibility = Visibility.Hidden;
					btnOutlookSignin.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				TxtBxPassword.Visibility = Visibility.Visible;
				RectViewPassword.Visibility = Visibility.Visible;
				TxtBxPassword1.Visibility = Visibility.Hidden;
				ChkBxRememberPassword.Visibility = Visibility.Visible;
				LblPassword.Visibility = Visibility.Visible;
				btnGmailSignin.Visibility = Visibility.Hidden;
				btnYahooSignin.Visibility = Visibility.Hidden;
				btnOutlookSignin.Visibility = Visibility.Hidden;
			}
			// The SSL variants share the non-SSL combo item, because the combo offers only POP3
			// and IMAP and SSL is chosen separately. IMAP shows the read-mail and download-period
			// controls; POP3 hides them.
			switch (account.IncomingType)
			{
				case EmailAccount.ServerType.IMAP:
					CmbBxItmIMAP.IsSelected = true;
					ChkBxDownloadRead.Visibility = Visibility.Visible;
					LblDownloadPeriod.Visibility = Visibility.Visible;
					CmbBxDownloadPeriod.Visibility = Visibility.Visible;
					StkPnlDownloadPeriod.Visibility = Visibility.Visible;
					break;
				case EmailAccount.ServerType.IMAP_SSL:
					CmbBxItmIMAP.IsSelected = true;
					ChkBxDownloadRead.Visibility = Visibility.Visible;
					LblDownloadPeriod.Visibility = Visibility.Visible;
					CmbBxDownloadPeriod.Visibility = Visibility.Visible;
					StkPnlDownloadPeriod.Visibility = Visibility.Visible;
					break;
				case EmailAccount.ServerType.POP3:
					CmbBxItmPOP3.IsSelected = true;
					ChkBxDownloadRead.Visibility = Visibility.Hidden;
					LblDownloadPeriod.Visibility = Visibility.Hidden;
					CmbBxDownloadPeriod.Visibility = Visibility.Hidden;
					StkPnlDownloadPeriod.Visibility = Visibility.Hidden;
					break;
				case EmailAccount.ServerType.POP3_SSL:
					CmbBxItmPOP3.IsSelected = true;
					ChkBxDownloadRead.Visibility = Visibility.Hidden;
					LblDownloadPeriod.Visibility = Visibility.Hidden;
					CmbBxDownloadPeriod.Visibility = Visibility.Hidden;
					StkPnlDownloadPeriod.Visibility = Visibility.Hidden;
					break;
			}
			// Values are copied from the account while handlers are still detached, so none of
			// these assignments writes back.
			TxtBxUsername.Text = account.Username;
			TxtBxServerAddress.Text = account.IncomingAddress;
			// The password goes into both the masked box and the hidden plain-text box, so the
			// reveal toggle shows the same value.
			TxtBxPassword.Password = account.Password;
			TxtBxPassword1.Text = account.Password;
			ChkBxRememberPassword.IsChecked = account.RememberPassword;
			// The port is shown as text; once AttachEvents has run, TxtBxPortNumber_TextChanged
			// parses edits back into the account.
			TxtBxPortNumber.Text = account.IncomingPort.ToString();
			// The SSL or none item is chosen first. The OAuth block below may then replace it,
			// because the combo holds a single selection.
			if (account.IncomingSSL)
			{
				cmbbxitmSSL.IsSelected = true;
			}
			else
			{
				cmbbxitmNoSecure.IsSelected = true;
			}
			ChkBxAPOP.IsChecked = !account.DisableAPOP;
			ChkBxRETR.IsChecked = account.UseRETR;
			ChkbxPipelineDelete.IsChecked = !account.DisablePipelineDelete;
			ChkBxCache.IsChecked = account.StoreCheckedEmails;
			// For an account using OAuth, the OAuth item becomes the selected security mode. With
			// events detached, cmbbxSecureConnection_SelectionChanged does not run here, so the
			// sign-in layout chosen above stands.
			if (account.LastSuccessfulLogin == null)
			{
				if (account.UseOAUTH)
				{
					cmbbxitmOauth.IsSelected = true;
				}
				else
				{
					cmbbxitmOauth.IsSelected = false;
				}
			}
			else
			{
				if (account.UseOAUTH)
				{
					cmbbxitmOauth.IsSelected = true;
				}
				else
				{
					cmbbxitmOauth.IsSelected = false;
				}
			}
			ChkBxDownloadRead.IsChecked = account.DownloadReadEmails;
			// ComBoxFoldering_SelectionChanged is wired in XAML and is not part of DetachEvents.
			// The lock therefore stops it from storing FolderToRemove while the list is cleared
			// and refilled. Every path below ends with the lock set back to false, either directly
			// or through RefreshFoldersCb.
			lockComBoxFoldering = true;
			ChkBxFoldering.IsChecked = account.RemoveToFolder;
			lockComBoxFoldering = false;
			lockComBoxFoldering = true;
			// Clearing the items drops the previous account's folder list. The lock keeps the
			// resulting selection change from blanking FolderToRemove.
			ComBoxFoldering.Items.Clear();
			// Whenever RemoveToFolder is on, the folder list is fetched again in the background
			// through RefreshFoldersCb, which also clears the lock. Otherwise the lock is released
			// here, and when no folder is stored the combo is also disabled.
			if (account.FolderToRemove != "")
			{
				if (account.RemoveToFolder == true)
				{
					RefreshFoldersCb();
				}
				else
				{
					lockComBoxFoldering = false;
				}
			}
			else
			{
				if (account.RemoveToFolder == true)
				{
					RefreshFoldersCb();
				}
				else
				{
					ComBoxFoldering.IsEnabled = false;
					lockComBoxFoldering = false;
				}
			}
			// The lock keeps the saved index from running the selection handler while it is being
			// restored.
			lockComboboxDownloadPeriod = true;
			CmbBxDownloadPeriod.SelectedIndex = account.DownloadPeriod;
			lockComboboxDownloadPeriod = false;
			// && binds tighter than ||, so the cache checkbox is always enabled for POP3, and for
			// IMAP only when downloading read mail is checked. Example: IMAP with
			// DownloadReadEmails false gives (true && false) || false, so the box is disabled.
			if ((CmbBxItmIMAP.IsSelected == true)
				&& (ChkBxDownloadRead.IsChecked == true)
				|| (CmbBxItmPOP3.IsSelected == true))
			{
				ChkBxCache.IsEnabled = true;
			}
			else
			{
				ChkBxCache.IsEnabled = false;
			}
			// IncomingPipelining is nullable, and an unset value shows as unchecked.
			ChkBxPipelining.IsChecked = account.IncomingPipelining == null ? false : account.IncomingPipelining.Value;

			// Both validators run to refresh the warning icons. The username check runs last, so
			// IsValid ends up reflecting it.
			ValidateServerAddress(TxtBxServerAddress.Text);
			ValidateUsername(TxtBxUsername.Text);
            // The reveal rectangle stays off when App.DisablePasswordView is set. Otherwise it is
            // shown only if none of the Gmail, Outlook or Yahoo sign-in buttons has taken the
            // password's place.
            if (!App.DisablePasswordView)
            {
                if ((btnGmailSignin.Visibility != Visibility.Visible)
                    && (btnOutlookSignin.Visibility != Visibility.Visible)
                    && (btnYahooSignin.Visibility != Visibility.Visible))
                {
                    RectViewPassword.Visibility = Visibility.Visible;
                }
            }
            else
                RectViewPassword.Visibility = Visibility.Hidden;
            // Handlers are reattached last, so from here on user edits flow into this account.
            AttachEvents();
		}

		/// <summary>
		/// Detaches the handlers, resets every control to a blank POP3 setup and drops the account.
		/// The handlers stay detached, so nothing writes to the now-null account until the next
		/// LoadAccount reattaches them.
		/// </summary>
		public void UnloadAccount()
		{
			DetachEvents();
			CmbBxItmPOP3.IsSelected = true;
			TxtBxUsername.Text = null;
			TxtBxServerAddress.Text = null;
			TxtBxPassword.Password = null;
			TxtBxPassword1.Text = null;
			ChkBxRememberPassword.IsChecked = true;
			// The POP3 enum value doubles as the default port number.
			TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3).ToString();
			cmbbxitmNoSecure.IsSelected = true;
			ChkBxAPOP.IsChecked = false;
			ChkBxRETR.IsChecked = false;
			ChkbxPipelineDelete.IsChecked = false;
			ChkBxCache.IsChecked = false;
			cmbbxitmNoSecure.IsSelected = true;
			ChkBxDownloadRead.IsChecked = false;
			ChkBxPipelining.IsChecked = false;
			// Validating null marks both fields invalid, which leaves IsValid false.
			ValidateServerAddress(null);
			ValidateUsername(null);
			account = null;
		}
		#endregion
		#region Wizard
		/// <summary>
		/// true shows the explanatory texts used in the setup wizard and hides the advanced and
		/// IMAP-only options; false does the reverse for the normal settings page.
		/// </summary>
		public void SetWizardState(bool state)
		{
			if (state)
			{
				TxtBlkAddrInfo.Visibility = Visibility.Visible;
				TxtBlkLoginInfo.Visibility = Visibility.Visible;
				TxtBlkTypeInfo.Visibility = Visibility.Visible;
				ExpdrAdvanced.Visibility = Visibility.Hidden;
				ChkBxCache.Visibility = Visibility.Hidden;
				ChkBxDownloadRead.Visibility = Visibility.Hidden;
				CmbBxDownloadPeriod.Visibility = Visibility.Hidden;
			}
			else
			{
				TxtBlkAddrInfo.Visibility = Visibility.Hidden;
				TxtBlkLoginInfo.Visibility = Visibility.Hidden;
				TxtBlkTypeInfo.Visibility = Visibility.Hidden;
				ExpdrAdvanced.Visibility = Visibility.Visible;
				ChkBxCache.Visibility = Visibility.Visible;
				ChkBxDownloadRead.Visibility = Visibility.Visible;
				CmbBxDownloadPeriod.Visibility = Visibility.Visible;
			}
		}
		#endregion
		#region Attaching/Detaching events

		/// <summary>
		/// Removing a handler that is not attached has no effect, so this can run before the first
		/// AttachEvents. A fresh delegate for the same method on the same instance compares equal
		/// to the one added earlier, which is why -= with a new delegate removes it.
		/// </summary>
		private void DetachEvents()
		{
			TxtBxUsername.TextChanged -= new TextChangedEventHandler(TxtBxUsername_TextChanged);
			TxtBxServerAddress.TextChanged -= new TextChangedEventHandler(TxtBxServerAddress_TextChanged);
			TxtBxPassword.PasswordChanged -= new RoutedEventHandler(TxtBxPassword_PasswordChanged);
			TxtBxPassword1.TextChanged -= new TextChangedEventHandler(TxtBxPassword1_TextChanged);
			TxtBxPortNumber.TextChanged -= new TextChangedEventHandler(TxtBxPortNumber_TextChanged);
			ChkBxRememberPassword.Checked -= new RoutedEventHandler(ChkBxRememberPassword_Checked);
			ChkBxRememberPassword.Unchecked -= new RoutedEventHandler(ChkBxRememberPassword_Unchecked);
			cmbbxSecureConnection.SelectionChanged -= new SelectionChangedEventHandler(cmbbxSecureConnection_SelectionChanged);
			ChkBxAPOP.Click -= new RoutedEventHandler(ChkBxAPOP_Click);
			ChkBxRETR.Click -= new RoutedEventHandler(ChkBxRETR_Click);
			ChkbxPipelineDelete.Click -= new RoutedEventHandler(ChkbxPipelineDelete_Click);
			ChkBxCache.Click -= new RoutedEventHandler(ChkBxCache_Click);
			ChkBxDownloadRead.Click -= new RoutedEventHandler(ChkBxDownloadRead_Click);
			CmbBxItmIMAP.Selected -= new RoutedEventHandler(RdoBtnIMAP_Checked);
			CmbBxItmPOP3.Selected -= new RoutedEventHandler(RdoBtnPOP3_Checked);
			ChkBxPipelining.Checked -= new RoutedEventHandler(ChkBxPipelining_Checked);
			ChkBxPipelining.Unchecked -= new RoutedEventHandler(ChkBxPipelining_Unchecked);
		}

		/// <summary>
		/// This list must mirror DetachEvents exactly. A handler added here but not removed there
		/// would run once more after every LoadAccount.
		/// </summary>
		private void AttachEvents()
		{
			// Only LoadAccount and the Loaded handler call this, each after a matching
			// DetachEvents.
			TxtBxUsername.TextChanged += new TextChangedEventHandler(TxtBxUsername_TextChanged);
			TxtBxServerAddress.TextChanged += new TextChangedEventHandler(TxtBxServerAddress_TextChanged);
			TxtBxPassword.PasswordChanged += new RoutedEventHandler(TxtBxPassword_PasswordChanged);
			TxtBxPassword1.TextChanged += new TextChangedEventHandler(TxtBxPassword1_TextChanged);
			TxtBxPortNumber.TextChanged += new TextChangedEventHandler(TxtBxPortNumber_TextChanged);
			ChkBxRememberPassword.Checked += new RoutedEventHandler(ChkBxRememberPassword_Checked);
			ChkBxRememberPassword.Unchecked += new RoutedEventHandler(ChkBxRememberPassword_Unchecked);
			cmbbxSecureConnection.SelectionChanged += new SelectionChangedEventHandler(cmbbxSecureConnection_SelectionChanged);
			ChkBxAPOP.Click += new RoutedEventHandler(ChkBxAPOP_Click);
			ChkBxRETR.Click += new RoutedEventHandler(ChkBxRETR_Click);
			ChkbxPipelineDelete.Click += new RoutedEventHandler(ChkbxPipelineDelete_Click);
			ChkBxCache.Click += new RoutedEventHandler(ChkBxCache_Click);
			ChkBxDownloadRead.Click += new RoutedEventHandler(ChkBxDownloadRead_Click);
			CmbBxItmIMAP.Selected += new RoutedEventHandler(RdoBtnIMAP_Checked);
			CmbBxItmPOP3.Selected += new RoutedEventHandler(RdoBtnPOP3_Checked);
			ChkBxPipelining.Checked += new RoutedEventHandler(ChkBxPipelining_Checked);
			ChkBxPipelining.Unchecked += new RoutedEventHandler(ChkBxPipelining_Unchecked);
		}
		#endregion

		#region Advanced Options UI Event Handling
		/// <summary>
		/// Click fires after the checkbox has toggled, so IsChecked already holds the new state.
		/// The cast expects a two-state checkbox; a null IsChecked would throw.
		/// </summary>
		private void ChkBxRETR_Click(object sender, RoutedEventArgs e)
		{
			account.UseRETR = (bool)ChkBxRETR.IsChecked;
		}
		private void ChkbxPipelineDelete_Click(object sender, RoutedEventArgs e)
		{
			// The checkbox shows the feature as enabled while the account stores a disable flag,
			// hence the negation. LoadAccount negates the same way when it loads the value.
			account.DisablePipelineDelete = !(bool)ChkbxPipelineDelete.IsChecked;
		}
		private void ChkBxAPOP_Click(object sender, RoutedEventArgs e)
		{
			account.DisableAPOP = !(bool)ChkBxAPOP.IsChecked;
		}
		/// <summary>
		/// Once the user touches the box, pipelining is stored as an explicit true or false,
		/// replacing a possibly null value.
		/// </summary>
		private void ChkBxPipelining_Unchecked(object sender, RoutedEventArgs e)
		{
			account.IncomingPipelining = false;
		}
		private void ChkBxPipelining_Checked(object sender, RoutedEventArgs e)
		{
			account.IncomingPipelining = true;
		}

		/// <summary>
		/// Records the SSL choice and rewrites the port text with the enum value for the account's
		/// current IncomingType. When its handler is attached, TxtBxPortNumber_TextChanged carries
		/// that text into IncomingPort.
		/// </summary>
		private void ChkBxSSL_Unchecked(object sender,RoutedEventArgs e)
		{
			account.IncomingSSL = false;
			// Work around for problem where it's not changing the port number as it should.
			if (account.IncomingType == EmailAccount.ServerType.POP3)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.POP3_SSL)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3_SSL).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.IMAP)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.IMAP_SSL)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP_SSL).ToString();
			}
		}

		/// <summary>
		/// Does the same port rewrite as ChkBxSSL_Unchecked, after recording SSL as on.
		/// </summary>
		private void ChkBxSSL_Checked(object sender, RoutedEventArgs e)
		{
			account.IncomingSSL = true;
			// Work around for problem where it's not changing the port number as it should.
			if (account.IncomingType == EmailAccount.ServerType.POP3)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.POP3_SSL)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3_SSL).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.IMAP)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP).ToString();
			}
			else if (account.IncomingType == EmailAccount.ServerType.IMAP_SSL)
			{
				TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP_SSL).ToString();
			}
		}

		/// <summary>
		/// The text is trimmed and parsed. Anything that does not parse, such as an empty box or
		/// 12a, leaves IncomingPort at its last good value. Example: typing 1, 2, 3, 4 stores 1,
		/// 12, 123 and finally 1234.
		/// </summary>
		private void TxtBxPortNumber_TextChanged(object sender, TextChangedEventArgs e)
		{
			int port;
			string portText = TxtBxPortNumber.Text.Trim();

			if (Int32.TryParse(portText, out port))
			{
				account.IncomingPort = port;
			}
		}
		#endregion
		#region Validation

		/// <summary>
		/// Returns null when all checks pass, or else the message to show. The server address is
		/// checked before the username, and the failing box gets focus. The duplicate-account check
		/// runs afterwards, and when it finds a match its message replaces any earlier one.
		/// </summary>
		public string ValidateSettings()
		{
			string error = null;
			if (!ValidateServerAddress(TxtBxServerAddress.Text))
			{
				// The error text is taken from the validator's tooltip, which the Validate call
				// just above has set.
				error = VldtAddress.TooltipText;
				TxtBxServerAddress.Focus();
			}
			else if (!ValidateUsername(TxtBxUsername.Text))
			{
				error = VldtUsername.TooltipText;
				TxtBxUsername.Focus();
			}
			string accountName = AccountAlreadyExists(this.account);
			if (accountName != null)
			{
				error = App.FindLanguageString(LanguageFeedbackSection, "Errors", "AccountAlreadyExists") + ": "
					+ accountName;
			}
			return error;
		}

		/// <summary>
		/// Returns the name of another account with the same UID, or null. An account counts as
		/// another only when its AccountName differs, so the edited account, found in the list
		/// under its own name, is skipped. Example: editing account A whose UID equals B's returns
		/// B's name.
		/// </summary>
		private string AccountAlreadyExists(EmailAccount newAccount)
		{
			string newAccountUID = newAccount.UID;
			foreach (EmailAccount account in MailWasherPro.MWPMainWindow.GetAccounts())
			{
				if (!account.AccountName.Equals(newAccount.AccountName) && account.UID.Equals(newAccountUID))
				{
					return account.AccountName;
				}
			}
			return null;
		}

		/// <summary>
		/// Spaces are removed wherever they appear before the address is stored, but the text box
		/// keeps what the user typed, so mail .example.org is stored as mail.example.org.
		/// </summary>
		private void TxtBxServerAddress_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Strip spaces
			string addr = TxtBxServerAddress.Text.Replace(" ", "");
			account.IncomingAddress = addr;
			ValidateServerAddress(addr);
		}

		/// <summary>
		/// Only null or empty input fails. It sets the icon and IsValid and returns the same
		/// result, so callers can branch on it.
		/// </summary>
		private bool ValidateServerAddress(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				VldtAddress.SetValidState(ValidateIcon.IconState.Invalid,
					App.FindLanguageString(LanguageFeedbackSection, "Errors", "InvalidServer"));
				IsValid = false;
				return false;
			}

			VldtAddress.SetValidState(ValidateIcon.IconState.Hidden, null);
			IsValid = true;
			return true;
		}
		#endregion
		#region Help Info UI Event Handling
		/// <summary>
		/// Sets the help info box to the default message.
		/// </summary>
		private void DefaultHelpInfo(object sender, MouseEventArgs e)
		{
			// Default asks the host to show its default help text, so no text is passed.
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
		}

		/// <summary>
		/// Leading and trailing whitespace is trimmed before storing and validation, so a username
		/// made only of spaces fails.
		/// </summary>
		private void TxtBxUsername_TextChanged(object sender, TextChangedEventArgs e)
		{
			string username = TxtBxUsername.Text.Trim();
			account.Username = username;
			ValidateUsername(username);
		}

		/// <summary>
		/// Uses the same rule as ValidateServerAddress: only null or empty input fails.
		/// </summary>
		private bool ValidateUsername(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				VldtUsername.SetValidState(ValidateIcon.IconState.Invalid,
					App.FindLanguageString(LanguageFeedbackSection, "Errors", "InvalidUsername"));
				IsValid = false;
				return false;
			}

			VldtUsername.SetValidState(ValidateIcon.IconState.Hidden, null);
			IsValid = true;
			return true;
		}
		#endregion

		#region DefaultServerSettings

		/// <summary>
		/// Looks up provider defaults for the account's address. When an entry for the current
		/// protocol exists, it writes host, port, SSL, username style and OAuth flag into the
		/// account and returns true; callers then reload the panel. Any missing piece (no main
		/// window, settings not loaded, an empty list, no address, no matching protocol) returns
		/// false and leaves the account unchanged.
		/// </summary>
		private bool LoadDefaultAccountSettings()
		{
			String emailAddr = account.GetDefaultEmailAddress();
			EmailAccountSettingsTabLayout.EmailSettings emailSettings = null;
			EmailAccountSettingsTabLayout.EmailProtocol iMapEmailSettings = null;
			EmailAccountSettingsTabLayout.EmailProtocol popEmailSettings = null;
			// Both nested ifs must hold. Without a main window or a settings panel, emailSettings
			// stays null and the method returns false.
			if (App.MWPMainWindow != null)
			if (App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
			{
				emailSettings = App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.GetDefaultEmailSettings(account.GetDefaultEmailAddress());
			}
			if (emailSettings == null)
				return false;
			if (emailSettings.Loaded == false)
			{
				return false;
			}
			if (emailSettings.settings == null)
			{
				return false;
			}
			if (emailSettings.settings.Count == 0)
			{
				return false;
			}
			if (String.IsNullOrEmpty(emailAddr))
				return false;
			else
			{
				if (emailSettings.settings.Count > 0)
				{
					// When several entries share a protocol, the last one in the list wins.
					for (int i = 0; i < emailSettings.settings.Count; i++)
					{
						if (emailSettings.settings[i].protocol == "IMAP")
							iMapEmailSettings = emailSettings.settings[i];
						if (emailSettings.settings[i].protocol == "POP3")
							popEmailSettings = emailSettings.settings[i];
					}
				}
				// IMAP and IMAP_SSL both use the IMAP entry; POP3 and POP3_SSL use the POP3 entry
				// further down.
				if (((account.IncomingType == EmailAccount.ServerType.IMAP)
					|| (account.IncomingType == EmailAccount.ServerType.IMAP_SSL)) && (iMapEmailSettings != null))
				{
					account.IncomingAddress = iMapEmailSettings.address;
					account.IncomingPort = iMapEmailSettings.port;
					// SSL is on only when the entry's secure field is exactly SSL.
					account.IncomingSSL = (iMapEmailSettings.secure == "SSL");
                    if (!String.IsNullOrEmpty(iMapEmailSettings.username))
                    {
                        if (iMapEmailSettings.username.Contains("@") == true)
                        {
                            account.Username = emailAddr;
                            // For one domain matched by name, the local part is used even though
                            // the entry asks for the full address.
                            if(account.Username.ToLower().Contains("actrix.co.nz"))
                            {
                                int idx = emailAddr.IndexOf("@");
                                if ((idx - 1 > 0) && (idx < emailAddr.Length))
                                {
                                    account.Username = emailAddr.Substring(0, idx);
                                }
                            }    
                        }
                        else
                        {
                            int idx = emailAddr.IndexOf("@");
                            if ((idx - 1 > 0) && (idx < emailAddr.Length))
                            {
                                account.Username = emailAddr.Substring(0, idx);
                            }
                        }
                    }
                    // OAuth is first reset, then turned on for an address containing yahoo.com
                    // after its first character, or for a server host containing outlook.com or
                    // office365.com.
                    account.UseOAUTH = false;
					if (emailAddr.ToLower().IndexOf("yahoo.com") > 0)
					{
						account.UseOAUTH = true;
					}
                    if ((account.IncomingAddress.Contains("outlook.com") || account.IncomingAddress.Contains("office365.com")))
                    {
                        account.UseOAUTH = true;
                    }
                    return true;
				}
				else
					if (((account.IncomingType == EmailAccount.ServerType.POP3)
					|| (account.IncomingType == EmailAccount.ServerType.POP3_SSL)) && (popEmailSettings != null))
				{
					account.IncomingAddress = popEmailSettings.address;
					account.IncomingPort = popEmailSettings.port;
					account.IncomingSSL = (popEmailSettings.secure == "SSL");
                    if (!String.IsNullOrEmpty(popEmailSettings.username))
                    {
                        if (popEmailSettings.username.Contains("@") == true)
                        {
                            account.Username = emailAddr;
                            if (account.Username.ToLower().Contains("actrix.co.nz"))
                            {
                                int idx = emailAddr.IndexOf("@");
                                if ((idx - 1 > 0) && (idx < emailAddr.Length))
                                {
                                    account.Username = emailAddr.Substring(0, idx);
                                }
                            }
                        }
                        else
                        {
                            int idx = emailAddr.IndexOf("@");
                            if ((idx - 1 > 0) && (idx < emailAddr.Length))
                            {
                                account.Username = emailAddr.Substring(0, idx);
                            }
                        }
                    }
                    // Unlike the IMAP branch, the POP3 branch also turns on storing checked
                    // emails.
                    account.StoreCheckedEmails = true;
					account.UseOAUTH = false;
					if (emailAddr.ToLower().IndexOf("yahoo.com") > 0)
					{
						account.UseOAUTH = true;
					}
                    if ((account.IncomingAddress.Contains("outlook.com") || account.IncomingAddress.Contains("office365.com")))
                    {
                        account.UseOAUTH = true;
                    }
                    return true;
				}
			}

			return false;

		}

		#endregion

		#region MailExchange UI Event Handling

		/// <summary>
		/// PasswordChanged fires on every keystroke. The trimmed value is stored, so leading or
		/// trailing spaces never reach the account.
		/// </summary>
		private void TxtBxPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			string password = TxtBxPassword.Password;
			if (password != null)
				password = password.Trim();
			account.Password = password;
		}

		/// <summary>
		/// Acts only while the plain-text box is shown, that is, while the password is revealed.
		/// Copying into the masked box keeps both in step, and that assignment also raises
		/// PasswordChanged, which stores the same trimmed value.
		/// </summary>
		private void TxtBxPassword1_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (TxtBxPassword1.Visibility == Visibility.Visible)
			{
				TxtBxPassword.Password = TxtBxPassword1.Text;
				string password = TxtBxPassword.Password;
				if (password != null)
					password = password.Trim();
				account.Password = password;
			}
		}

		/// <summary>
		/// Uses Checked and Unchecked rather than Click, so any change to IsChecked made while the
		/// handlers are attached is stored.
		/// </summary>
		private void ChkBxRememberPassword_Checked(object sender, RoutedEventArgs e)
		{
			account.RememberPassword = true;
		}

		private void ChkBxRememberPassword_Unchecked(object sender, RoutedEventArgs e)
		{
			account.RememberPassword = false;
		}

		/// <summary>
		/// Runs when the POP3 combo item is selected. Provider defaults for POP3 are applied when
		/// available, and LoadAccount then redraws the whole panel from the updated account.
		/// Otherwise only the port is reset, to the POP3 or POP3_SSL enum value according to
		/// IncomingSSL.
		/// </summary>
		private void RdoBtnPOP3_Checked(object sender, RoutedEventArgs e)
		{
			account.IncomingType = EmailAccount.ServerType.POP3;
			ChkBxDownloadRead.Visibility = Visibility.Collapsed;
			CmbBxDownloadPeriod.Visibility = Visibility.Hidden;
			// LoadAccount can be called from inside this handler because it detaches every handler
			// before touching the controls and reattaches them at the end.
			if(LoadDefaultAccountSettings())
				LoadAccount(account);
			else
			{
				// Example: with IncomingSSL true the POP3_SSL enum value becomes the port. Setting
				// the text box then runs TxtBxPortNumber_TextChanged, which stores the same
				// number.
				account.IncomingPort = (account.IncomingSSL == true) ? (int)EmailAccount.ServerType.POP3_SSL : (int)EmailAccount.ServerType.POP3;
				TxtBxPortNumber.Text = account.IncomingPort.ToString();
			}
			// This is the cache-enabling rule from LoadAccount, computed again because the server
			// type just changed.
			if ((CmbBxItmIMAP.IsSelected == true)
				&& (ChkBxDownloadRead.IsChecked == true)
				|| (CmbBxItmPOP3.IsSelected == true))
			{
				ChkBxCache.IsEnabled = true;
			}
			else
			{
				ChkBxCache.IsEnabled = false;
			}
            // Listeners are told the plain POP3 type even when IncomingSSL is set.
            if (ServerTypeChanged != null)
                ServerTypeChanged(new ServerTypeChangedEventArgs(EmailAccount.ServerType.POP3));
        }

		/// <summary>
		/// Mirrors RdoBtnPOP3_Checked for IMAP, and also makes the read-mail and download-period
		/// controls visible.
		/// </summary>
		private void RdoBtnIMAP_Checked(object sender, RoutedEventArgs e)
		{
			account.IncomingType = EmailAccount.ServerType.IMAP;
			ChkBxDownloadRead.Visibility = Visibility.Visible;
			CmbBxDownloadPeriod.Visibility = Visibility.Visible;
			if (LoadDefaultAccountSettings())
				LoadAccount(account);
			else
			{
				// With SSL on, the IMAP_SSL enum value becomes the port; otherwise the IMAP value
				// does.
				account.IncomingPort = (account.IncomingSSL == true) ? (int)EmailAccount.ServerType.IMAP_SSL : (int)EmailAccount.ServerType.IMAP;
				TxtBxPortNumber.Text = account.IncomingPort.ToString();
			}
			if ((CmbBxItmIMAP.IsSelected == true)
				&& (ChkBxDownloadRead.IsChecked == true)
				|| (CmbBxItmPOP3.IsSelected == true))
			{
				ChkBxCache.IsEnabled = true;
			}
			else
			{
				ChkBxCache.IsEnabled = false;
			}
            if (ServerTypeChanged != null)
                ServerTypeChanged(new ServerTypeChangedEventArgs(EmailAccount.ServerType.IMAP));
        }
		#endregion
		#region Help Info UI Event Handling
		/// <summary>
		/// Leaving the field opens the validation tooltip so any error stays visible, and resets
		/// the help area.
		/// </summary>
		private void TxtBxServerAddress_LostFocus(object sender, RoutedEventArgs e)
		{
			VldtAddress.IsToolTipOpen = true;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}

		private void TxtBxUsername_LostFocus(object sender, RoutedEventArgs e)
		{
			VldtUsername.IsToolTipOpen = true;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}

		/// <summary>
		/// Entering the field closes its tooltip and shows the field's help, passing setAsDefault
		/// true, as the other text-box focus handlers do.
		/// </summary>
		private void TxtBxServerAddress_GotFocus(object sender, RoutedEventArgs e)
		{
			VldtAddress.IsToolTipOpen = false;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerAddress", "Help"), true);
		}

		private void TxtBxUsername_GotFocus(object sender, RoutedEventArgs e)
		{
			VldtUsername.IsToolTipOpen = false;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "Username", "Help"), true);
		}

		/// <summary>
		/// Only single-character input is checked, and a non-digit is swallowed by marking the
		/// event handled. Longer compositions pass through, and TxtBxPortNumber_TextChanged then
		/// ignores any text that does not parse.
		/// </summary>
		private void TxtBxPortNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// stop invalid values being entered into the textbox
			string entered = e.Text;
			if (entered.Length == 1)
			{
				if (!char.IsDigit(entered, 0))
				{
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Hover handlers like this one pass setAsDefault false, while the text-box focus handlers
		/// pass true.
		/// </summary>
		private void LblServerType_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, 
				App.FindLanguageString(LanguageXMLSection, "ServerType", "Help"), false);
		}

		private void RdoBtnPOP3_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerType", "POP3/Help"), false);
		}

		private void RdoBtnIMAP_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerType", "IMAP/Help"), false);
		}

		private void RdoBtnPOP3_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerType", "POP3/Help"), false);
		}

		private void RdoBtnIMAP_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerType", "IMAP/Help"), false);
		}

		private void ServerAddress_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "ServerAddress", "Help"), false);
		}

		private void Username_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "Username", "Help"), false);
		}

		/// <summary>
		/// Attached to controls in XAML to restore the host's default help when they lose focus.
		/// </summary>
		private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
		}

		/// <summary>
		/// Sends Reset rather than Default, the same as the text-box LostFocus handlers.
		/// </summary>
		private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}

		private void ChkBxRememberPassword_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "RememberPassword", "Help"), false);
		}

		private void ChkBxRememberPassword_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "RememberPassword", "Help"), false);
		}

		private void Password_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "Password", "Help"), false);
			// For an address recognised by App.IsVerizonDomain, hovering over the password also
			// reveals the app-password button.
			if (App.IsVerizonDomain(TxtBxUsername.Text))
				Btn_AOLGenAppPassword.Visibility = Visibility.Visible;
		}

		private void TxtBxPassword_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "Password", "Help"), true);
		}

		private void ExpdrAdvanced_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "Help"), false);
		}

		private void ExpdrAdvanced_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "Help"), false);
		}

		/// <summary>
		/// The help key is nested under AdvancedIncoming, so the lookup asks for PortNumber/Help
		/// below it.
		/// </summary>
		private void PortNumber_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "PortNumber/Help"), false);
		}

		private void TxtBxPortNumber_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "PortNumber/Help"), true);
		}

		private void ChkBxSSL_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "SecuritySSL/Help"), false);
		}

		private void ChkBxSSL_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "SecuritySSL/Help"), false);
		}

		/// <summary>
		/// Stores whether checked emails are kept. The box is only enabled under the rule applied
		/// in LoadAccount and the server type handlers.
		/// </summary>
		private void ChkBxCache_Click(object sender, RoutedEventArgs e)
		{
			account.StoreCheckedEmails = (bool)ChkBxCache.IsChecked;
		}

		private void ChkBxUseOAUTH_Click(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// The cache box follows this choice directly, so unchecking download of read mail disables
		/// it.
		/// </summary>
		private void ChkBxDownloadRead_Click(object sender, RoutedEventArgs e)
		{
			account.DownloadReadEmails = (bool)ChkBxDownloadRead.IsChecked;
			ChkBxCache.IsEnabled = account.DownloadReadEmails;
		}

		private void ChkBxCache_HelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "StoreCheckedEmails", "Help"), false);
		}

		private void ChkBxCache_LostFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
		}

		/// <summary>
		/// Runs each time the panel enters the visual tree. With handlers detached, it re-reads the
		/// advanced flags and, if the password changed elsewhere, the password and remember flag,
		/// then reattaches the handlers.
		/// </summary>
		private void IncomingSettings_Loaded(object sender, RoutedEventArgs e)
		{
			if (account != null)
			{
				DetachEvents();
				ChkBxAPOP.IsChecked = !account.DisableAPOP;
				ChkbxPipelineDelete.IsChecked = !account.DisablePipelineDelete;
				ChkBxRETR.IsChecked = account.UseRETR;

				if (!String.Equals(account.Password, TxtBxPassword.Password))
				{
					// Password has been changed only on login so need to update it in this page
					// Other values are unchangeable by the user in the login so no need to update them
					TxtBxPassword.Password = account.Password;
					ChkBxRememberPassword.IsChecked = account.RememberPassword;
				}
				AttachEvents();
			}
            // Focus goes to the first invalid field, server address before username, in the same
            // order ValidateSettings uses.
            if (this.VldtAddress.ValidState == ValidateIcon.IconState.Invalid)
            {
                this.TxtBxServerAddress.Focus();
            }
            else if (this.VldtUsername.ValidState == ValidateIcon.IconState.Invalid)
            {
                this.TxtBxUsername.Focus(); 
            }
		}

		/// <summary>
		/// Unloading closes the tooltips so they do not float over other content.
		/// </summary>
		private void IncomingSettings_Unloaded(object sender, RoutedEventArgs e)
		{
			CloseAllTooltips();
		}

		/// <summary>
		/// SelectionChanged is a bubbling routed event. Marking it handled keeps this combo's
		/// change from reaching selector handlers on ancestor elements.
		/// </summary>
		private void CmbBxServerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			e.Handled = true;
		}

		#region use Pipeling, APOP, RETR UI Event Handling

		private void ChkBxAPOP_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "SecurityAPOP/Help"), false);
		}

		private void ChkBxAPOP_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "SecurityAPOP/Help"), false);
		}

		/// <summary>
		/// The section path here ends in AdvancedIncoming/Pipelining, so the key Check/Help is
		/// looked up one level deeper than the other advanced help keys.
		/// </summary>
		private void ChkBxPipelining_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming/Pipelining", "Check/Help"), false);
		}

		/// <summary>
		/// Uses the same deeper section as the pipelining help, with the key Delete/Help.
		/// </summary>
		private void ChkbxPipelineDelete_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming/Pipelining", "Delete/Help"), false);
		}

		private void ChkBxRETR_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "UseRETR/Help"), false);
		}

		private void ChkBxRETR_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "AdvancedIncoming", "UseRETR/Help"), false);
		}

		#endregion
		private void ChkBxUseOAUTH_HelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "UseOAUTH", "Help"), false);
		}

		private void ChkBxDownloadRead_HelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "DownloadReadEmails", "Help"), false);
		}

		private void ChkBxFoldering_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
				App.FindLanguageString(LanguageXMLSection, "DelMessInToFol", "Help"), false);
		}
		#endregion

		#region Message Foldering
		/// <summary>
		/// Turning the option on enables the folder combo and starts a background folder fetch when
		/// the list holds fewer than two items. Turning it off only disables the combo and keeps
		/// the stored folder.
		/// </summary>
		private void ChkBxFoldering_Click(object sender, RoutedEventArgs e)
		{
			account.RemoveToFolder = (bool)ChkBxFoldering.IsChecked;
			ComBoxFoldering.IsEnabled = account.RemoveToFolder;
			if (ComBoxFoldering.IsEnabled == true)
			{
				RefreshFoldersCb();
			}
		}

		private void ComBoxFoldering_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Marked handled for the same reason as CmbBxServerType_SelectionChanged, before the
			// lock check, so it also applies to ignored changes.
			e.Handled = true;

			if (lockComBoxFoldering == true)
				return;

			// The flag is held while storing, though this body does not itself change the
			// selection.
			lockComBoxFoldering = true;

			ComboBoxItem folderItem = ComBoxFoldering.SelectedItem as ComboBoxItem;
			// No selection, as after Items.Clear, stores an empty folder name.
			if (folderItem == null)
			{
				account.FolderToRemove = "";
			}
			else
			{
				// The Tag is stored rather than the shown Content: the server's encoded name with
				// only the &- escape undone.
				account.FolderToRemove = folderItem.Tag as string;
			}

			lockComBoxFoldering = false;
		}

		#region Message Foldering - GetIMAPFolders thread

		/// <summary>
		/// Runs on a thread-pool thread with the account passed as state. It first tries to get an
		/// OAuth account an access token, showing a provider sign-in dialog when none is cached,
		/// then asks App.MailAPI for the IMAP folder list and adds each folder to ComBoxFoldering.
		/// UI work goes through App.MainDispatcher.Invoke, which blocks this thread until the UI
		/// thread has run it; most of these calls first check that the dispatcher exists and is not
		/// shutting down.
		/// </summary>
		private void GetIMAPFoldersThread(Object o)
		{
			EmailAccount account = o as EmailAccount;

			if (account != null)
			{
				// UseOAUTH is captured here for the MailAPI call, before the token steps below.
				bool useOauth = account.UseOAUTH;
				// Only two modes are used: implicit SSL when IncomingSSL is set, and none
				// otherwise.
				eSSLmode sslmode = (account.IncomingSSL) ? eSSLmode.eImplicitSSL : eSSLmode.eNoSSL;
				string password = account.Password;

				XmlDocument xmlConnectionResults = null;
				string accessTokenBase64 = "";

				OauthWindow oauth = null;
                // The sign-in window is created on the UI thread, since WPF objects belong to the
                // thread that made them.
                if (App.MainDispatcher != null )
                if (App.MainDispatcher.HasShutdownStarted == false)
					App.MainDispatcher.Invoke(new Action(() =>
				{
					oauth = new OauthWindow();
				}));
				String addr = account.GetDefaultEmailAddress();
				// Microsoft personal and organisation accounts are judged from the default email
				// address, while the Yahoo and Gmail tests below use the server host.
				bool isMicrosoftDomain = App.IsMicrosoftDomain(addr);
				bool isMicrosoftDomainForOrg = App.IsMicrosoftDomainForOrg(addr);
				if ((isMicrosoftDomain) || isMicrosoftDomainForOrg)
				{
					oauth.AccessToken = "";
					oauth.Email = addr;
					if (isMicrosoftDomain)
					{
						oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlook;
						oauth.LoadOutlookToken();
					}
					else if (isMicrosoftDomainForOrg)
					{
						oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlookOrg;
						oauth.LoadOutlookOrgToken();
					}
					// The dialog runs only when the loader left AccessToken empty and
					// LocalTokenLoaded false; otherwise any loaded token is used directly.
					if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
					{
                        if (App.MainDispatcher != null)
                        if (App.MainDispatcher.HasShutdownStarted == false)
							App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth.InitBrowser();
							if (oauth.DefaultBrowserAuth == true)
							{
								oauth.doOutlookLogin();
							}
							// ShowDialog is modal and runs inside a synchronous Invoke, so this
							// worker waits until the user closes the sign-in window.
							oauth.ShowDialog();
						}));
						if (!String.IsNullOrEmpty(oauth.AccessToken))
						{
							// Tokens are kept in the account Base64-encoded, and that encoded form
							// is what is later passed to MailAPI as the password.
							accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
							account.AccessToken = accessTokenBase64;
						}
                        if (App.MainDispatcher != null)
                            if (App.MainDispatcher.HasShutdownStarted == false)
							App.MainDispatcher.Invoke(new Action(() =>
						{
							// UpdateAccountTokenGlobal runs on the UI thread to pass the changed
							// token to the main window.
							App.MWPMainWindow.UpdateAccountTokenGlobal(account);
						}));
					}
					else
					{
						if (!String.IsNullOrEmpty(oauth.AccessToken))
						{
							accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
							account.AccessToken = accessTokenBase64;
                            if (App.MainDispatcher != null)
                                if (App.MainDispatcher.HasShutdownStarted == false)
                                    App.MainDispatcher.Invoke(new Action(() =>
							{
								App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							}));
						}
					}
				}
				// This test is separate from the Microsoft one above, not an else branch, and it
				// checks the server host rather than the address.
				if ((App.IsYahooDomain(account.IncomingAddress)
				|| App.IsYahooDomainForOrg(account.IncomingAddress)))
				{
					if (oauth != null)
					{
						oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acYahoo;
						oauth.AccessToken = "";
						oauth.Email = account.GetDefaultEmailAddress();
						oauth.LoadYahooToken();
						if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
						{
                            if (App.MainDispatcher != null)
                                if (App.MainDispatcher.HasShutdownStarted == false)
                                    App.MainDispatcher.Invoke(new Action(() =>
							{
								oauth.InitBrowser();
								if (oauth.DefaultBrowserAuth == true)
								{
									oauth.doYahooLogin();
								}
								oauth.ShowDialog();
							}));
							if (!String.IsNullOrEmpty(oauth.AccessToken))
							{
								accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
								account.AccessToken = accessTokenBase64;
							}
							App.MainDispatcher.Invoke(new Action(() =>
							{
								App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							}));
						}
						else
						{
							if (!String.IsNullOrEmpty(oauth.AccessToken))
							{
								accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
								account.AccessToken = accessTokenBase64;
							}
                            if (App.MainDispatcher != null)
                                if (App.MainDispatcher.HasShutdownStarted == false)
                                    App.MainDispatcher.Invoke(new Action(() =>
							{
								App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							}));
						}
					}
				}
				// Gmail sign-in is attempted only when enabled globally and the account has
				// UseOAUTH set. Unlike the Microsoft and Yahoo paths, no default-browser login is
				// started before the dialog.
				if (App.GmailOAuthEnabled)
				{
					if (App.IsGoogleDomain(account.IncomingAddress)
					|| (App.IsGoogleDomainForOrg(account.IncomingAddress)
						&& (oauth != null)))
					{
						if (account.UseOAUTH)
						{
							oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acGmail;
							oauth.AccessToken = "";
							oauth.Email = account.GetDefaultEmailAddress();
							oauth.LoadGoogleToken();
							if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
							{
                                if (App.MainDispatcher != null)
                                    if (App.MainDispatcher.HasShutdownStarted == false)
                                        App.MainDispatcher.Invoke(new Action(() =>
								{
									oauth.InitBrowser();
									oauth.ShowDialog();
								}));
								if (!String.IsNullOrEmpty(oauth.AccessToken))
								{
									accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
									account.AccessToken = accessTokenBase64;
								}
                                if (App.MainDispatcher != null)
                                    if (App.MainDispatcher.HasShutdownStarted == false)
                                        App.MainDispatcher.Invoke(new Action(() =>
                                {
                                    App.MWPMainWindow.UpdateAccountTokenGlobal(account);
                                }));
							}
							else
							{
								if (!String.IsNullOrEmpty(oauth.AccessToken))
								{
									accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
									account.AccessToken = accessTokenBase64;
								}
								// Refresh the main window to display the (changed) account settings  
                                if (App.MainDispatcher != null)
                                    if (App.MainDispatcher.HasShutdownStarted == false)
                                        App.MainDispatcher.Invoke(new Action(() =>
								{
									App.MWPMainWindow.UpdateAccountTokenGlobal(account);
								}));
							}
						}
					}
				}
				// For OAuth accounts the Base64 token replaces the stored password in the MailAPI
				// call.
				if ((account.UseOAUTH == true)
					&& (!String.IsNullOrEmpty(account.AccessToken)))
				{
					password = account.AccessToken;
				}
				// An OAuth account that still has no token, for example because the user closed
				// the sign-in window, gets no folder request, and the combo stays as it was.
				if ((account.UseOAUTH == true)
					&& (String.IsNullOrEmpty(account.AccessToken)))
				{
					return;
				}
				try
				{
					App.LogInfo("Retrieving IMAP folders");

					string xmlFolders = "";
					// The result is an XML string whose root element has one child per folder,
					// with the server's folder line as inner text.
					xmlFolders = App.MailAPI.GetIMAPfolders(account.AccountNameSimple, account.UID, account.IncomingAddress,
					account.IncomingPort, account.Username, password, eLoginType.eLogin, sslmode, useOauth, "");

					// LoadXml throws on malformed text; the catch below then ends the method with
					// no folders added.
					xmlConnectionResults = new XmlDocument();
					xmlConnectionResults.LoadXml(xmlFolders);
					if (xmlConnectionResults != null)
					{
						XmlNodeList folderNodeList = xmlConnectionResults.DocumentElement.ChildNodes;
						String folderName = null;
						foreach (XmlNode xn in folderNodeList)
						{
							folderName = xn.InnerText;
							if (!string.IsNullOrEmpty(folderName))
							{
								//Format is messy because Inbox is sometimes given as "\\HasNoChildren \"Inbox\"
								int len = folderName.Length;
								// Server lines end with either a quoted or a bare name. Example:
								// \HasNoChildren "Inbox" ends in a quote, the previous quote is
								// searched from len - 2 back, and the text between the two, Inbox,
								// is kept, so quoted names keep inner spaces. \HasNoChildren Sent
								// keeps the part after the last space, Sent; with no space at all
								// LastIndexOf gives -1 and the whole line is kept.
								if (folderName[len - 1] == '"')
								{
									//strip hanging quote mark
									int posQuote = folderName.LastIndexOf('"', len - 2);
									if (posQuote > -1)
									{
										posQuote++; //don't want quote anymore
										folderName = folderName.Substring(posQuote, (len - 1) - posQuote);
									}
								}
								else
								{
									folderName = folderName.Substring(folderName.LastIndexOf(' ') + 1);
								}
								if (folderName != null)
								{
									// Each folder is added in its own UI-thread call, holding the
									// folder lock so that an item added already selected does not
									// store a selection.
									if (App.MainDispatcher != null)
									if (App.MainDispatcher.HasShutdownStarted == false)
									App.MainDispatcher.Invoke(new Action(() =>
									{
										lockComBoxFoldering = true;
										ComBoxFoldering.IsEnabled = true;
										ComboBoxItem folderBoxItem = new ComboBoxItem();
										// In IMAP's modified UTF-7, "&-" stands for a literal "&"; it is unescaped
										// after decoding.
										folderBoxItem.Content = decodeString(folderName).Replace("&-", "&");
										// Content shows the decoded name, while Tag keeps the raw
										// server name (with a plain "&") for storing.
										folderBoxItem.Tag = folderName.Replace("&-", "&");
										// The saved folder is matched against the decoded Content
										// and preselected.
										if ((string)folderBoxItem.Content == account.FolderToRemove)
										{
											folderBoxItem.IsSelected = true;
										}
										ComBoxFoldering.Items.Add(folderBoxItem);
										// The combo stays disabled while items arrive; the final
										// pass below enables it when folder moving is on.
										ComBoxFoldering.IsEnabled = false;
										lockComBoxFoldering = false;
									}));
								}
							}
						}
						// After all folders are in, one more UI-thread pass enables the combo when
						// RemoveToFolder is on. It selects the saved folder by its displayed name,
						// or the first folder when none is saved and nothing is selected. This
						// runs under the lock, so these selections are not stored, and with
						// nothing saved FolderToRemove stays empty until the user picks a folder.
						if (App.MainDispatcher != null)
						if (App.MainDispatcher.HasShutdownStarted == false)
						App.MainDispatcher.Invoke(new Action(() =>
						{
							lockComBoxFoldering = true;
							if (account.RemoveToFolder == true)
							{
								ComBoxFoldering.IsEnabled = true;
								if (account.FolderToRemove != "")
								{
									for (int i = 0; i < ComBoxFoldering.Items.Count; i++)
									{
										ComboBoxItem item = ComBoxFoldering.Items[i] as ComboBoxItem;
										if (item != null)
										{
											string folder = item.Content as string;
											if ((folder != null) && folder.Equals(account.FolderToRemove))
											{
												ComBoxFoldering.SelectedIndex = i;
												break;
											}
										}
									}
								}
								else
								{
									if (ComBoxFoldering.SelectedItem == null
										&& ComBoxFoldering.Items.Count > 0)
									{
										ComBoxFoldering.SelectedIndex = 0;
									}
								}
							}
							lockComBoxFoldering = false;
						}));
					}
				}
				catch (Exception)
				{
					xmlConnectionResults = null;
				}
			}
		}

		/// <summary>
		/// Collects the encoded runs of a modified UTF-7 name. Each run starts at &amp; and ends at
		/// the first - that is either the last character or followed by something other than -.
		/// Example: &amp;AB-&amp;CD- yields &amp;AB-, whose - at index 3 is followed by &amp;, and
		/// &amp;CD-, whose - is the last character. Names shorter than three characters give an
		/// empty array.
		/// </summary>
		private String[] SplitEncodedFolderNameToWords(String encodedFolderName)
		{
			String[] folderWords = new String[] { };
			List<String> sb = new List<String>();
			String s1 = "";
			String fn = encodedFolderName;
			if (encodedFolderName.Length < 3)
				return folderWords;
			for (int i = 0; i < fn.Length; i++)
			{
				if ((fn[i] == '&') && (i + 1 < fn.Length))
				{
					s1 = "";
					// Scanning restarts at every &, including one that lies inside a run already
					// collected.
					for (int j = i; j < fn.Length; j++)
					{
						s1 = s1 + fn[j].ToString();
						if (fn[j] == '-')
						{
							if (j == fn.Length - 1)
							{
								// A run that contains a space is not collected; continue only
								// moves on to the next character.
								if (s1.IndexOf(' ') != -1)
									continue;
								sb.Add(s1);
								s1 = "";
								break;
							}
							else
							if ((j + 1 < fn.Length - 1) && (fn[j + 1] != '-') && (s1.Length > 0))
							{
								if (s1.IndexOf(' ') != -1)
									continue;
								sb.Add(s1);
								s1 = "";
								break;
							}
						}
					}
				}
			}
			if (sb.Count > 0)
				folderWords = sb.ToArray();
			return folderWords;
		}
		/// <summary>
		/// Decodes IMAP modified UTF-7 folder names for display. Each run from
		/// SplitEncodedFolderNameToWords is turned into standard UTF-7, converted to UTF-8 and back
		/// to a string, and the decoded text replaces the run in the name. Text outside the runs is
		/// left alone, and a name without &amp; or of three characters or fewer is returned
		/// unchanged.
		/// </summary>
		private String decodeString(String utfString)
		{
			String szOutputString = utfString;

			// only for UTF-7 strings we must decode, eg &APM-&APY-&AMM-&ANU-pr&APM-v&ATg-&ANw-
			if ((utfString.Length > 3) && (utfString.IndexOf("&") > -1))
			{
				szOutputString = utfString;
				String[] folderWords = SplitEncodedFolderNameToWords(szOutputString);
				foreach (String partFolder in folderWords)
				{
					// Only runs longer than three characters that start with & and end with - are
					// decoded, so the literal escape &- is left for the caller to replace.
					if ((partFolder.Length > 3) && (partFolder[0] == '&') && (partFolder[partFolder.Length - 1] == '-'))
					{
						String szTerm = partFolder;
						szTerm = szTerm.Trim();
						String szDTerm = partFolder;
						szDTerm = szDTerm.Trim();
						// Modified UTF-7 uses , where the base64 inside standard UTF-7 uses /, and
						// & where UTF-7 uses +. Both are swapped before the framework's UTF7
						// encoding reads the run.
						if (szTerm.IndexOf(',') > -1)
						{
							szTerm = szTerm.Replace(',', '/');
						}
						String szProcessed = partFolder;
						szTerm = szTerm.Replace("&", "+");
						System.Text.Encoding srcEnc = System.Text.Encoding.UTF7;
						System.Text.Encoding dstEnc = System.Text.Encoding.UTF8;

						// The run is plain ASCII, so its ASCII bytes are its UTF-7 bytes.
						// Encoding.Convert decodes them as UTF-7 and re-encodes them as UTF-8, and
						// UTF8.GetString turns them back into a string.
						byte[] stringAsUTF7 = System.Text.Encoding.ASCII.GetBytes(szTerm);
						byte[] convertedBytes
						= System.Text.Encoding.Convert(srcEnc, dstEnc, stringAsUTF7);

						szProcessed = dstEnc.GetString(convertedBytes);

						// The trimmed run is replaced first, with the untrimmed run as fallback.
						// Replace changes every occurrence, so a run repeated in a name is decoded
						// everywhere in one pass.
						if (szOutputString.IndexOf(szDTerm) > -1)
						{
							szOutputString = szOutputString.Replace(szDTerm, szProcessed);
						}
						else
						{
							if (szOutputString.IndexOf(partFolder) > -1)
							{
								szOutputString = szOutputString.Replace(partFolder, szProcessed);
							}
						}
					}
				}
			}
			// Returns the decoded text when anything changed, otherwise the input; both branches
			// yield an equal string.
			if (!utfString.Equals(szOutputString))
				return szOutputString;
			else
				return utfString;
		}
		#endregion
		/// <summary>
		/// Starts a background folder fetch only when the combo holds fewer than two items, so a
		/// filled list is reused on every drop-down. The list is cleared under the lock, and the
		/// worker adds items as they arrive. The lock is released as soon as the work is queued,
		/// not when the fetch ends.
		/// </summary>
		private void RefreshFoldersCb()
		{
			lockComBoxFoldering = true;

			if (ComBoxFoldering.Items.Count < 2)
			{
				ComBoxFoldering.Items.Clear();
				ThreadPool.QueueUserWorkItem(new WaitCallback(GetIMAPFoldersThread), account);
			}

			lockComBoxFoldering = false;
		}
		#endregion

		/// <summary>
		/// Opening the drop-down triggers a fetch when the list is still empty or holds a single
		/// item.
		/// </summary>
		private void ComBoxFoldering_DropDownOpened(object sender, EventArgs e)
		{
			RefreshFoldersCb();
		}

		/// <summary>
		/// Toggles between the masked box and the plain-text box. Revealing copies the password
		/// into the plain box while it is still hidden, so TxtBxPassword1_TextChanged ignores the
		/// copy. Hiding clears the plain box only after hiding it, for the same reason.
		/// </summary>
		private void Rectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (TxtBxPassword.Visibility == Visibility.Visible)
			{
				TxtBxPassword.Visibility = Visibility.Hidden;
				TxtBxPassword1.Text = TxtBxPassword.Password;
				TxtBxPassword1.Visibility = Visibility.Visible;
			}
			else
			{
				TxtBxPassword.Visibility = Visibility.Visible;
				TxtBxPassword1.Visibility = Visibility.Hidden;
				TxtBxPassword1.Text = "";
			}
		}

		/// <summary>
		/// Lets the host force the masked view; clearing the plain box after hiding it keeps the
		/// empty text from being written to the account.
		/// </summary>
		public void HidePassword()
		{
			TxtBxPassword.Visibility = Visibility.Visible;
			TxtBxPassword1.Visibility = Visibility.Hidden;
			TxtBxPassword1.Text = "";
		}

		/// <summary>
		/// Ignored while LoadAccount sets the index and when no account is loaded. The index is
		/// stored as it is, so the item order in the combo defines the saved values.
		/// </summary>
		private void CmbBxDownloadPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lockComboboxDownloadPeriod == true)
				return;
			if (account != null)
			{
				account.DownloadPeriod = CmbBxDownloadPeriod.SelectedIndex;
			}
		}

		/// <summary>
		/// Opens a fixed support page through App.OpenWebLink.
		/// </summary>
		private void Btn_GmailPasswordReqs_Click(object sender, RoutedEventArgs e)
		{
			App.OpenWebLink("https://www.vendor.example/products/mailwasher-pro/support/frequently-asked-questions#gmail-password-requirements");
		}

		/// <summary>
		/// Depth-first walk that appends every descendant visual to visualList, each parent before
		/// its children. Each level has its own try, so an exception ends the loop only at the
		/// level where it occurs, and what was gathered remains.
		/// </summary>
		private void EnumVisual(Visual myVisual)
		{
			try
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
				{
					// Retrieve child visual at specified index value.
					Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
					visualList.Add(childVisual);
					// Do processing of the child visual object.
					EnumVisual(childVisual);
				}
			}
			catch { }
		}

		/// <summary>
		/// Rebuilds SearchSuggestions from the current texts of labels, checkboxes, group boxes,
		/// text blocks, radio buttons, buttons and text boxes, plus every item in combo boxes and
		/// list boxes, in tree order. Empty texts are skipped and duplicates are kept. Any
		/// exception ends the scan, leaving the suggestions gathered so far.
		/// </summary>
		public void UpdateSearchSuggestions()
		{
			SearchSuggestions.Clear();
			visualList.Clear();
			EnumVisual(LayoutRoot);
			String tbls = "";
			try
			{
				foreach (Visual v in visualList)
				{
					if (v is Label)
					{
						tbls = (v as Label).Content.ToString();
					}
					else if (v is CheckBox)
					{
						tbls = (v as CheckBox).Content.ToString();
					}
					else if (v is GroupBox)
					{
						tbls = (v as GroupBox).Header.ToString();
					}
					else if (v is TextBlock)
					{
						tbls = (v as TextBlock).Text.ToString();
					}
					else if (v is RadioButton)
					{
						tbls = (v as RadioButton).Content.ToString();
					}
					else if (v is Button)
					{
						tbls = (v as Button).Content.ToString();
					}
					else if (v is TextBox)
					{
						tbls = (v as TextBox).Text.ToString();
					}
					else if (v is ComboBox)
					{
						// Items can be ComboBoxItem or ListBoxItem objects or plain strings, as in
						// CmbBxDownloadPeriod after BindToLanguageFile; each kind is read in its
						// own way.
						if ((v as ComboBox).Items.Count > 0)
						{
							for (int cb = 0; cb < (v as ComboBox).Items.Count; cb++)
							{
								if ((v as ComboBox).Items[cb] is ComboBoxItem)
								{
									ComboBoxItem cbi = (ComboBoxItem)(v as ComboBox).Items[cb];
									if (cbi != null)
									{
										tbls = cbi.Content.ToString();
									}
								}
								else
								{
									if ((v as ComboBox).Items[cb] is String)
										tbls = (v as ComboBox).Items[cb].ToString();
								}
								if (!String.IsNullOrEmpty(tbls))
									SearchSuggestions.Add(tbls);
							}
						}
						// Reset so the last item is not added a second time by the check after the
						// type tests.
						tbls = "";
					}
					else if (v is ListBox)
					{
						if ((v as ListBox).Items.Count > 0)
						{
							for (int lb = 0; lb < (v as ListBox).Items.Count; lb++)
							{
								if ((v as ListBox).Items[lb] is ListBoxItem)
								{
									ListBoxItem lbi = (ListBoxItem)(v as ListBox).Items[lb];
									if (lbi != null)
									{
										tbls = lbi.Content.ToString();
									}
								}
								else
								{
									if ((v as ListBox).Items[lb] is String)
										tbls = (v as ListBox).Items[lb].ToString();
								}
								if (!String.IsNullOrEmpty(tbls))
									SearchSuggestions.Add(tbls);
							}
							tbls = "";
						}
					}
					if (!String.IsNullOrEmpty(tbls))
						SearchSuggestions.Add(tbls);
				}
			}
			catch { }
		}

		/// <summary>
		/// Maps a server host to a provider label for the app-password popup, or to an empty string
		/// for an unknown host. The tests are independent ifs, so when several match, the last one
		/// wins. Example: imap.gmail.com matches only the first test and gives Gmail. The labels
		/// must match those tested in BtnOpenDetails_Click and popupPassword_PreviewMouseDown.
		/// </summary>
		private String GetServerName(String server)
		{
			String retVal = "";
			if (!String.IsNullOrEmpty(server))
			{
				// The host is lower-cased, so the substring tests ignore case.
				server = server.ToLower();
				if ((server.Contains("gmail.com")
						|| server.Contains("googlemail.com")))
				{
					retVal = "Gmail";
				}
				if ((server.Contains("imap.aol.com")
						|| server.Contains("pop.aol.com")))
				{
					retVal = "AOL";
				}
				if ((server.Contains("outlook.office365.com")))
				{
					retVal = "Outlook/Hotmail";
				}
				if ((server.Contains("mail.outlook.com")))
				{
					retVal = "MSN";
				}
				if ((server.Contains("imap.mail.att.net")
				 || server.Contains("inbound.att.net")))
				{
					retVal = "AT&T";
				}
                if ((server.Contains("fastmail.com")))
                {
                    retVal = "Fastmail";
                }
                if ((server.Contains("imap.mail.me.com")))
                {
                    retVal = "Me.com";
                }
                if ((server.Contains("yandex.com")))
                {
                    retVal = "Yandex";
                }
                if ((server.Contains("imap.mail.yahoo.com")))
                {
                    retVal = "Yahoo";
                }
            }
			return retVal;
		}

		/// <summary>
		/// Updates the provider label when the password box gets keyboard focus; an unknown host
		/// leaves the previous label in place.
		/// </summary>
		private void TxtBxPassword_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			String server = GetServerName(TxtBxServerAddress.Text);
			if(!String.IsNullOrEmpty(server))
				txtblcPasswordServerName.Text = server;
		}

		/// <summary>
		/// The password popup closes whenever the box loses keyboard focus.
		/// </summary>
		private void TxtBxPassword_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (popupPassword.IsOpen)
			{
				popupPassword.IsOpen = false;
			}
		}

		/// <summary>
		/// Maps the provider label to its help page and opens it; an unrecognised label opens
		/// nothing.
		/// </summary>
		private void BtnOpenDetails_Click(object sender, RoutedEventArgs e)
		{
			String s = "";
			if (txtblcPasswordServerName.Text.Equals("Gmail"))
			{
				s = "https://support.google.com/mail/answer/185833?hl=en";
			}
			if (txtblcPasswordServerName.Text.Equals("AOL"))
			{
				s = "https://help.aol.com/articles/Create-and-manage-app-password";
			}
			if (txtblcPasswordServerName.Text.Equals("Outlook/Hotmail"))
			{
				s = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
			}
			if (txtblcPasswordServerName.Text.Equals("MSN"))
			{
				s = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
			}
			if (txtblcPasswordServerName.Text.Equals("AT&T"))
			{
				s = "https://www.att.com/support/article/email-support/KM1240308/";
			}
            if (txtblcPasswordServerName.Text.Equals("Fastmail"))
            {
                s = "https://www.fastmail.help/hc/en-us/articles/360058752854-App-passwords";
            }
            if (txtblcPasswordServerName.Text.Equals("Me.com"))
            {
                s = "https://support.apple.com/en-us/HT204397";
            }
            if (txtblcPasswordServerName.Text.Equals("Yandex"))
            {
                s = "https://yandex.com/support/id/authorization/app-passwords.html";
            }
            if (txtblcPasswordServerName.Text.Equals("Yahoo"))
            {
                s = "https://in.help.yahoo.com/kb/SLN15241.html";
            }
            // Process.Start with a web address relies on the shell to open it in the default
            // browser.
            if (!String.IsNullOrEmpty(s))
				System.Diagnostics.Process.Start(s);
		}

		/// <summary>
		/// Clicking in either password box refreshes the provider label the same way gaining focus
		/// does.
		/// </summary>
		private void TxtBxPassword_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			String server = GetServerName(TxtBxServerAddress.Text);
			if (!String.IsNullOrEmpty(server))
				txtblcPasswordServerName.Text = server;
		}

		private void TxtBxPassword1_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			String server = GetServerName(TxtBxServerAddress.Text);
			if (!String.IsNullOrEmpty(server))
				txtblcPasswordServerName.Text = server;
		}

		/// <summary>
		/// Pressing anywhere in the popup opens the same page as BtnOpenDetails_Click.
		/// </summary>
		private void popupPassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			String s = "";
			if (txtblcPasswordServerName.Text.Equals("Gmail"))
			{
				s = "https://support.google.com/mail/answer/185833?hl=en";
			}
			if (txtblcPasswordServerName.Text.Equals("AOL"))
			{
				s = "https://help.aol.com/articles/Create-and-manage-app-password";
			}
			if (txtblcPasswordServerName.Text.Equals("Outlook/Hotmail"))
			{
				s = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
			}
			if (txtblcPasswordServerName.Text.Equals("MSN"))
			{
				s = "https://support.microsoft.com/en-us/account-billing/using-app-passwords-with-apps-that-don-t-support-two-step-verification-5896ed9b-4263-e681-128a-a6f2979a7944";
			}
			if (txtblcPasswordServerName.Text.Equals("AT&T"))
			{
				s = "https://www.att.com/support/article/email-support/KM1240308/";
			}
            if (txtblcPasswordServerName.Text.Equals("Fastmail"))
            {
                s = "https://www.fastmail.help/hc/en-us/articles/360058752854-App-passwords";
            }
            if (txtblcPasswordServerName.Text.Equals("Me.com"))
            {
                s = "https://support.apple.com/en-us/HT204397";
            }
            if (txtblcPasswordServerName.Text.Equals("Yandex"))
            {
                s = "https://yandex.com/support/id/authorization/app-passwords.html";
            }
            if (txtblcPasswordServerName.Text.Equals("Yahoo"))
            {
                s = "https://in.help.yahoo.com/kb/SLN15241.html";
            }
            if (!string.IsNullOrEmpty(s))
				System.Diagnostics.Process.Start(s);
		}

		/// <summary>
		/// Opens the app-password page through App.OpenWebLink.
		/// </summary>
		private void Btn_AOLGenAppPassword_Click(object sender, RoutedEventArgs e)
		{
			App.OpenWebLink("https://help.aol.com/articles/Create-and-manage-app-password");
		}

        /// <summary>
        /// Applies the chosen security mode: none, SSL or OAuth. Addresses on the Proton Mail
        /// domains always get SSL on and the bridge IMAP port, whichever of none or SSL is picked;
        /// other addresses get their port rewritten from the server-type enum values. OAuth forces
        /// SSL on. Afterwards the password fields are shown for non-OAuth modes, or the matching
        /// provider sign-in button for OAuth, using the same detection as LoadAccount.
        /// </summary>
        private void cmbbxSecureConnection_SelectionChanged(object sender, RoutedEventArgs e)
        {
            String emailAddr = account.GetDefaultEmailAddress();
            String domain = "";
            bool isProtonMail = false;

            int bridgeImapPort = -1;
            int idx = emailAddr.IndexOf("@");
            if (idx != -1 && idx + 2 < emailAddr.Length)
            {
                domain = emailAddr.Substring(idx + 1, emailAddr.Length - (idx + 1));
                if (!String.IsNullOrEmpty(domain))
                {
                    domain = domain.Trim();
                    domain = domain.ToLower();
                    if (domain.EndsWith("proton.me", StringComparison.OrdinalIgnoreCase) ||
                        domain.EndsWith("protonmail.com", StringComparison.OrdinalIgnoreCase) ||
                        domain.EndsWith("protonmail.ch", StringComparison.OrdinalIgnoreCase) ||
                        domain.EndsWith("pm.me", StringComparison.OrdinalIgnoreCase))
                    {
                        isProtonMail = true;
                    }
                }
            }
            // The bridge settings are looked up for every address, Proton Mail or not, but are
            // only used in the Proton branches.
            if (App.MWPMainWindow != null)
            {
                // The port comes from the first IMAP entry in the bridge settings. When there is
                // no such entry, bridgeImapPort stays -1 and 1143 is used below.
                EmailAccountSettingsTabLayout.EmailSettings protonMailBridge = App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.GetProtonMailBridgeSettings(emailAddr);
                if (protonMailBridge.Loaded && protonMailBridge.settings.Count > 0)
                {
                    foreach (EmailAccountSettingsTabLayout.EmailProtocol protocol in protonMailBridge.settings)
                    {
                        if (protocol.protocol == "IMAP")
                        {
                            bridgeImapPort = protocol.port;
                            break;
                        }
                    }
                }
            }
            if (cmbbxitmNoSecure.IsSelected)
            {
                account.UseOAUTH = false;
                if (!isProtonMail)
                {
                    account.IncomingSSL = false;
                    // Work around for problem where it's not changing the port number as it should.
                    if (account.IncomingType == EmailAccount.ServerType.POP3)
                    {
                        TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3).ToString();
                    }
                    else if (account.IncomingType == EmailAccount.ServerType.IMAP)
                    {
                        TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP).ToString();
                    }
                }
                else
                {
                    // Proton Mail Bridge defaults to port 1143
                    account.IncomingSSL = true;
                    if (bridgeImapPort == -1)
                        bridgeImapPort = 1143;
                    // The D format writes the port as plain decimal digits.
                    TxtBxPortNumber.Text = bridgeImapPort.ToString("D");
                }
            }
            if (cmbbxitmSSL.IsSelected)
            {
                account.UseOAUTH = false;
                if (!isProtonMail)
                {
                    account.IncomingSSL = true;
                    // Work around for problem where it's not changing the port number as it should.
                    if (account.IncomingType == EmailAccount.ServerType.POP3)
                    {
                        TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.POP3_SSL).ToString();
                    }
                    else if (account.IncomingType == EmailAccount.ServerType.IMAP)
                    {
                        TxtBxPortNumber.Text = ((int)EmailAccount.ServerType.IMAP_SSL).ToString();
                    }
                }
                else
                {
                    // Proton Mail Bridge defaults to port 1143
                    account.IncomingSSL = true;
                    if (bridgeImapPort == -1)
                        bridgeImapPort = 1143;
                    TxtBxPortNumber.Text = bridgeImapPort.ToString("D"); 
               }
            }
            // OAuth always runs with SSL on, and the port is left as it is.
            if (cmbbxitmOauth.IsSelected)
            {
                account.UseOAUTH = true;
                if(account.IncomingSSL == false)
                   account.IncomingSSL = true;
            }
            // Non-OAuth modes restore the password entry, hide every sign-in button and stop here.
            if(account.UseOAUTH == false)
            {
                btnYahooSignin.Visibility = Visibility.Hidden;
                btnAOLSignin.Visibility = Visibility.Hidden;
                btnOutlookSignin.Visibility = Visibility.Hidden;
                btnGmailSignin.Visibility = Visibility.Hidden;
                TxtBxPassword.Visibility = Visibility.Visible;
                RectViewPassword.Visibility = Visibility.Visible;
                TxtBxPassword1.Visibility = Visibility.Hidden;
                ChkBxRememberPassword.Visibility = Visibility.Visible;
                LblPassword.Visibility = Visibility.Visible;
                return;
            }
            else
            {
                bool isGmail = false;
                bool isYahoo = false;
                bool isOutLook = false;
                bool isAOL = false;
                // Runs the same provider detection and button layout as LoadAccount because OAuth
                // was just chosen. Unlike LoadAccount, it does not set the Gmail button face, and
                // it changes nothing when the server address is empty.
                if (!String.IsNullOrEmpty(account.IncomingAddress))
                {
                    isGmail = (account.IncomingAddress.Contains("gmail.com")
                    || account.IncomingAddress.Contains("googlemail.com")
                    || App.IsGoogleDomain(account.IncomingAddress)
                    || App.IsGoogleDomainForOrg(account.IncomingAddress)
                    || ((!String.IsNullOrEmpty(emailAddr))
                    && emailAddr.Contains("gmail.com")));
                    if (!App.GmailOAuthEnabled)
                        isGmail = false;
                    isYahoo = (account.IncomingAddress.Contains("yahoo.com")
                    || App.IsYahooDomain(account.IncomingAddress)
                    || App.IsYahooDomainForOrg(account.IncomingAddress));
                    isOutLook = (account.IncomingAddress.Contains("outlook.com")
                    || account.IncomingAddress.Contains("hotmail.com")
                    || account.IncomingAddress.Contains("office365.com"));
                    if (!String.IsNullOrEmpty(emailAddr))
                        isAOL = emailAddr.EndsWith("aol.com");
                    isAOL = false;
                    if (isGmail)
                    {
                        TxtBxPassword.Visibility = Visibility.Hidden;
                        TxtBxPassword1.Visibility = Visibility.Hidden;
                        ChkBxRememberPassword.Visibility = Visibility.Hidden;
                        LblPassword.Visibility = Visibility.Hidden;
                        RectViewPassword.Visibility = Visibility.Hidden;
                        FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
                        btnGmailSignin.FontFamily = fm2;
                        btnGmailSignin.Visibility = System.Windows.Visibility.Visible;
                        btnGmailSignin.IsEnabled = true;
                        btnYahooSignin.Visibility = Visibility.Hidden;
                        btnOutlookSignin.Visibility = Visibility.Hidden;
                    }
                    else if (isYahoo)
                    {
                        TxtBxPassword.Visibility = Visibility.Hidden;
                        TxtBxPassword1.Visibility = Visibility.Hidden;
                        ChkBxRememberPassword.Visibility = Visibility.Hidden;
                        LblPassword.Visibility = Visibility.Hidden;
                        RectViewPassword.Visibility = Visibility.Hidden;
                        FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
                        btnGmailSignin.Visibility = Visibility.Hidden;
                        btnOutlookSignin.Visibility = Visibility.Hidden;
                        btnYahooSignin.FontFamily = fm2;
                        btnYahooSignin.Visibility = System.Windows.Visibility.Visible;
                        btnYahooSignin.IsEnabled = true;
                        btnAOLSignin.Visibility = Visibility.Hidden;
                        txtblkYahooSignin.FontFamily = fm2;
                        txtblkYahooSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
                        BitmapImage imageSource = new BitmapImage();
                        imageSource.BeginInit();
                        imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/yahooicon.png");
                        imageSource.EndInit();
                        ImageBrush imbr = new ImageBrush(imageSource);
                        rectYahooSignin.Fill = imbr;
                    }
                    else if (isAOL)
                    {
                        TxtBxPassword.Visibility = Visibility.Hidden;
                        TxtBxPassword1.Visibility = Visibility.Hidden;
                        ChkBxRememberPassword.Visibility = Visibility.Hidden;
                        LblPassword.Visibility = Visibility.Hidden;
                        RectViewPassword.Visibility = Visibility.Hidden;
                        FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
                        btnGmailSignin.Visibility = Visibility.Hidden;
                        btnOutlookSignin.Visibility = Visibility.Hidden;
                        btnYahooSignin.FontFamily = fm2;
                        btnYahooSignin.Visibility = Visibility.Hidden;
                        btnYahooSignin.IsEnabled = false;
                        btnAOLSignin.Visibility = Visibility.Visible;
                        txtblkAOLSignin.FontFamily = fm2;
                        txtblkAOLSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
                        BitmapImage imageSource = new BitmapImage();
                        imageSource.BeginInit();
                        imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/aol.png");
                        imageSource.EndInit();
                        ImageBrush imbr = new ImageBrush(imageSource);
                        rectAOLSignin.Fill = imbr;
                    }
                    else if (isOutLook)
                    {
                        TxtBxPassword.Visibility = Visibility.Hidden;
                        TxtBxPassword1.Visibility = Visibility.Hidden;
                        ChkBxRememberPassword.Visibility = Visibility.Hidden;
                        LblPassword.Visibility = Visibility.Hidden;
                        RectViewPassword.Visibility = Visibility.Hidden;
                        FontFamily fm2 = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Roboto-Regular.ttf"), "./#Roboto (OpenType)");
                        btnGmailSignin.Visibility = Visibility.Hidden;
                        btnYahooSignin.Visibility = Visibility.Hidden;
                        btnOutlookSignin.FontFamily = fm2;
                        btnOutlookSignin.Visibility = System.Windows.Visibility.Visible;
                        btnOutlookSignin.IsEnabled = true;
                        txtblkOutlookSignin.FontFamily = fm2;
                        txtblkOutlookSignin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF757575");
                        BitmapImage imageSource = new BitmapImage();
                        imageSource.BeginInit();
                        imageSource.UriSource = new Uri("pack://application:,,,/ProgramIcons/outlook2016.png");
                        imageSource.EndInit();
                        ImageBrush imbr = new ImageBrush(imageSource);
                        rectOutlookSignin.Fill = imbr;
                    }
                }
            }
        }

        #region oauth

        /// <summary>
        /// Gmail sign-in on a worker thread. It creates the sign-in window on the UI thread, tries
        /// a cached Google token, and only if none is found shows the dialog. A token obtained from
        /// the dialog is stored Base64-encoded, passed to the main window and saved through
        /// SaveIncomingOAuth; when a cached token is found nothing is stored here. Errors are
        /// logged, not rethrown.
        /// </summary>
        private void GoogleOAuthThread(Object o)
        {
            EmailAccount account = o as EmailAccount;
            if (account != null)
            {
                try
                {
                    OauthWindow oauth = null;
                    if (App.MainDispatcher != null)
                        if (App.MainDispatcher.HasShutdownStarted == false)
                            App.MainDispatcher.Invoke(new Action(() =>
                        {
                            oauth = new OauthWindow();
                        }));
                    oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acGmail;
                    oauth.AccessToken = "";
                    oauth.Email = account.GetDefaultEmailAddress();
                    oauth.LoadGoogleToken();
                    // Only an empty AccessToken leads to the dialog; LocalTokenLoaded is not
                    // checked here as it is for the other providers.
                    if (String.IsNullOrEmpty(oauth.AccessToken))
                    {
                        if (App.MainDispatcher != null)
                            if (App.MainDispatcher.HasShutdownStarted == false)
                                App.MainDispatcher.Invoke(new Action(() =>
                            {
                                oauth.InitBrowser();
                                oauth.ShowDialog();
                            }));
                        if (!String.IsNullOrEmpty(oauth.AccessToken))
                        {
                            account.AccessToken = App.Base64Encode(oauth.AccessToken);
                            if (App.MainDispatcher != null)
                                if (App.MainDispatcher.HasShutdownStarted == false)
                                    App.MainDispatcher.Invoke(new Action(() =>
                                {
                                    App.MWPMainWindow.UpdateAccountTokenGlobal(account);
                                    if (App.MWPMainWindow != null
                                    && App.MWPMainWindow.MWPSettingsNav != null
                                    && App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
                                    {
                                        App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
                                    }
                                }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogOAuthInfo("GoogleOAuthThread error: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Yahoo sign-in on a worker thread. With no cached token the dialog is shown, preceded by
        /// a default-browser login when the window is set up for one. The result is stored and
        /// saved only when DefaultBrowserAuth is false and a token arrived. When a cached token
        /// exists, it is stored Base64-encoded and saved at once.
        /// </summary>
        private void YahooOAuthThread(Object o)
        {
            EmailAccount account = o as EmailAccount;
            if (account != null)
            {
                try
                {
                    OauthWindow oauth = null;
                    if (App.MainDispatcher != null)
                        if (App.MainDispatcher.HasShutdownStarted == false)
                            App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth = new OauthWindow();
						}));
                    oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acYahoo;
                    oauth.AccessToken = "";
                    oauth.Email = account.GetDefaultEmailAddress();
                    oauth.LoadYahooToken();
                    if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
                    {
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth.InitBrowser();
							if (oauth.DefaultBrowserAuth == true)
							{
								oauth.doYahooLogin();
							}
							oauth.ShowDialog();
						}));

						if ((oauth.DefaultBrowserAuth == false)
                        && (!String.IsNullOrEmpty(oauth.AccessToken)))
						{
							account.AccessToken = App.Base64Encode(oauth.AccessToken);
							if (App.MainDispatcher != null)
								if (App.MainDispatcher.HasShutdownStarted == false)
									App.MainDispatcher.Invoke(new Action(() =>
								{
									App.MWPMainWindow.UpdateAccountTokenGlobal(account);
									if (App.MWPMainWindow != null
									&& App.MWPMainWindow.MWPSettingsNav != null
									&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
									{
										App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
									}
								}));
						}
					}
                    else
                    {
                        account.AccessToken = App.Base64Encode(oauth.AccessToken);
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							if (App.MWPMainWindow != null
							&& App.MWPMainWindow.MWPSettingsNav != null
							&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
							{
								App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
							}
						}));
					}
                }
                catch (Exception ex)
                {
                    App.LogOAuthInfo("YahooOAuthThread error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the YahooOAuthThread flow with the AOL client type, token loader and login call.
        /// </summary>
        private void AOLOAuthThread(Object o)
        {
            EmailAccount account = o as EmailAccount;
			if (account != null)
			{
				try
				{
					OauthWindow oauth = null;
					if (App.MainDispatcher != null)
						if (App.MainDispatcher.HasShutdownStarted == false)
							App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth = new OauthWindow();
						}));
					oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acAOL;
					oauth.AccessToken = "";
					oauth.Email = account.GetDefaultEmailAddress();
					oauth.LoadAOLToken();
					if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
					{
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth.InitBrowser();
							if (oauth.DefaultBrowserAuth == true)
							{
								oauth.doAOLLogin();
							}
							oauth.ShowDialog();
						}));
						if ((oauth.DefaultBrowserAuth == false)
						&& (!String.IsNullOrEmpty(oauth.AccessToken)))
						{
							account.AccessToken = App.Base64Encode(oauth.AccessToken);
							if (App.MainDispatcher != null)
								if (App.MainDispatcher.HasShutdownStarted == false)
									App.MainDispatcher.Invoke(new Action(() =>
							{
								App.MWPMainWindow.UpdateAccountTokenGlobal(account);
								if (App.MWPMainWindow != null
								&& App.MWPMainWindow.MWPSettingsNav != null
								&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
								{
									App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
								}
							}));
						}
					}
					else
					{
						account.AccessToken = App.Base64Encode(oauth.AccessToken);
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							if (App.MWPMainWindow != null
							&& App.MWPMainWindow.MWPSettingsNav != null
							&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
							{
								App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
							}
						}));
					}
				}
				catch (Exception ex)
				{
					App.LogOAuthInfo("YahooOAuthThread error: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Sign-in for personal Microsoft accounts. After the dialog, any token obtained is stored,
		/// and the main window update and save run whenever DefaultBrowserAuth is false, even
		/// without a new token. With a cached token, that token is stored and saved directly.
		/// </summary>
		private void OutlookOAuthThread(Object o)
        {
            EmailAccount account = o as EmailAccount;
            if (account != null)
            {
                try
                {
                    String accessTokenBase64 = "";
                    OauthWindow oauth = null;
                    if (App.MainDispatcher != null)
                        if (App.MainDispatcher.HasShutdownStarted == false)
                            App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth = new OauthWindow();
						}));
                    oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlook;
                    oauth.AccessToken = "";
                    oauth.Email = account.GetDefaultEmailAddress();
                    oauth.LoadOutlookToken();
                    if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
                    {
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth.InitBrowser();
							if (oauth.DefaultBrowserAuth == true)
							{
								oauth.doOutlookLogin();
							}
							oauth.ShowDialog();
						}));
						if (!String.IsNullOrEmpty(oauth.AccessToken))
						{
							accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
							account.AccessToken = accessTokenBase64;
						}
						if (oauth.DefaultBrowserAuth == false)
							if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
							App.MainDispatcher.Invoke(new Action(() =>
						{
							App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							if (App.MWPMainWindow != null
							&& App.MWPMainWindow.MWPSettingsNav != null
							&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
							{
								App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
							}
						}));
					}
					else
					{
						if (!String.IsNullOrEmpty(oauth.AccessToken))
						{
							accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
							account.AccessToken = accessTokenBase64;
						}
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							App.MWPMainWindow.UpdateAccountTokenGlobal(account);
							if (App.MWPMainWindow != null
							&& App.MWPMainWindow.MWPSettingsNav != null
							&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
							{
								App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
							}
						}));
					}
                }
                catch (Exception ex)
                {
                    App.LogOAuthInfo("OutlookOauth error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sign-in for Microsoft organisation accounts. It stores and saves only a token obtained
        /// through the dialog with DefaultBrowserAuth false; when a cached token is found it stores
        /// nothing.
        /// </summary>
        private void OutlookOrgOAuthThread(Object o)
        {
            EmailAccount account = o as EmailAccount;
            if (account != null)
            {
                try
                {
                    String accessTokenBase64 = "";
                    OauthWindow oauth = null;
                    if (App.MainDispatcher != null)
                        if (App.MainDispatcher.HasShutdownStarted == false)
                            App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth = new OauthWindow();
						}));
                    oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlookOrg;
                    oauth.AccessToken = "";
                    oauth.Email = account.GetDefaultEmailAddress();
                    oauth.LoadOutlookOrgToken();
                    if ((String.IsNullOrEmpty(oauth.AccessToken)) && (oauth.LocalTokenLoaded == false))
                    {
						if (App.MainDispatcher != null)
							if (App.MainDispatcher.HasShutdownStarted == false)
								App.MainDispatcher.Invoke(new Action(() =>
						{
							oauth.InitBrowser();
							if (oauth.DefaultBrowserAuth == true)
							{
								oauth.doOutlookOrgLogin();
							}
							oauth.ShowDialog();
						}));
						if ((oauth.DefaultBrowserAuth == false)
						&& (!String.IsNullOrEmpty(oauth.AccessToken)))
						{
							accessTokenBase64 = App.Base64Encode(oauth.AccessToken);
							account.AccessToken = accessTokenBase64;
							if (App.MainDispatcher != null)
								if (App.MainDispatcher.HasShutdownStarted == false)
									App.MainDispatcher.Invoke(new Action(() =>
							{
								App.MWPMainWindow.UpdateAccountTokenGlobal(account);
								if (App.MWPMainWindow != null
								&& App.MWPMainWindow.MWPSettingsNav != null
								&& App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings != null)
								{
									App.MWPMainWindow.MWPSettingsNav.MWPEmailAccountSettings.SaveIncomingOAuth();
								}
							}));
						}
					}
				}
                catch (Exception ex)
                {
                    App.LogOAuthInfo("OutlookOrgOauth error: " + ex.Message);
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts Gmail sign-in when it is enabled. If a cached token file exists in the cache
        /// folder under the user's app-data directory, named after the address with a _token
        /// suffix, the user must confirm before the file is deleted and sign-in runs again;
        /// answering No does nothing.
        /// </summary>
        private void btnGmailSignin_Click(object sender, RoutedEventArgs e)
        {
            if (!App.GmailOAuthEnabled)
                return;
            String mwpCachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + @"cache" + System.IO.Path.DirectorySeparatorChar.ToString();
            String emailAddr = account.GetDefaultEmailAddress();
            if (File.Exists(mwpCachePath + emailAddr + "_token"))
            {
                if (MessageBox.Show("MailWasher has already obtained the credentials for this account.\r\nIf you encounter an authorization problem, click the \"Yes\" button.\r\nIn this case, the previous credentials will be deleted.", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (File.Exists(mwpCachePath + emailAddr + "_token"))
                    {
                        File.Delete(mwpCachePath + emailAddr + "_token");
                    }
                    // Sign-in runs on the thread pool so this click handler returns at once; the
                    // worker sends its own UI work back to the dispatcher.
                    ThreadPool.QueueUserWorkItem(GoogleOAuthThread, account);
                }
            }
            else
            {
                ThreadPool.QueueUserWorkItem(GoogleOAuthThread, account);
            }
        }

        /// <summary>
        /// Follows the Gmail button's confirm-and-delete flow, starting YahooOAuthThread.
        /// </summary>
        private void btnYahooSignin_Click(object sender, RoutedEventArgs e)
        {
            String mwpCachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + @"cache" + System.IO.Path.DirectorySeparatorChar.ToString();
            String emailAddr = account.GetDefaultEmailAddress();
            if (File.Exists(mwpCachePath + emailAddr + "_token"))
            {
                if (MessageBox.Show("MailWasher has already obtained the credentials for this account.\r\nIf you encounter an authorization problem, click the \"Yes\" button.\r\nIn this case, the previous credentials will be deleted.", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (File.Exists(mwpCachePath + emailAddr + "_token"))
                    {
                        File.Delete(mwpCachePath + emailAddr + "_token");
                    }
                    ThreadPool.QueueUserWorkItem(YahooOAuthThread, account);
                }
            }
            else
            {
                ThreadPool.QueueUserWorkItem(YahooOAuthThread, account);
            }
        }

        /// <summary>
        /// Follows the same flow, starting AOLOAuthThread.
        /// </summary>
        private void btnAOLSignin_Click(object sender, RoutedEventArgs e)
        {
            String mwpCachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + @"cache" + System.IO.Path.DirectorySeparatorChar.ToString();
            String emailAddr = account.GetDefaultEmailAddress();
            if (File.Exists(mwpCachePath + emailAddr + "_token"))
            {
                if (MessageBox.Show("MailWasher has already obtained the credentials for this account.\r\nIf you encounter an authorization problem, click the \"Yes\" button.\r\nIn this case, the previous credentials will be deleted.", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (File.Exists(mwpCachePath + emailAddr + "_token"))
                    {
                        File.Delete(mwpCachePath + emailAddr + "_token");
                    }
                    ThreadPool.QueueUserWorkItem(AOLOAuthThread, account);
                }
            }
            else
            {
                ThreadPool.QueueUserWorkItem(AOLOAuthThread, account);
            }
        }

        /// <summary>
        /// Only addresses recognised as Microsoft personal or organisation accounts start a
        /// sign-in. Personal is checked first and picks OutlookOAuthThread; organisation picks
        /// OutlookOrgOAuthThread. Any other address does nothing.
        /// </summary>
        private void btnOutlookSignin_Click(object sender, RoutedEventArgs e)
        {
			String emailAddr = account.GetDefaultEmailAddress();
            bool isMicrosoftDomain = false;
            bool isMicrosoftDomainForOrg = false;
			isMicrosoftDomain = App.IsMicrosoftDomain(emailAddr);
			isMicrosoftDomainForOrg = App.IsMicrosoftDomainForOrg(emailAddr);
            if (isMicrosoftDomain || isMicrosoftDomainForOrg)
            {
                String mwpCachePath = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + @"cache" + System.IO.Path.DirectorySeparatorChar.ToString();
                if (File.Exists(mwpCachePath + emailAddr + "_token"))
                {
                    if (MessageBox.Show("MailWasher has already obtained the credentials for this account.\r\nIf you encounter an authorization problem, click the \"Yes\" button.\r\nIn this case, the previous credentials will be deleted.", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        if (File.Exists(mwpCachePath + emailAddr + "_token"))
                        {
                            File.Delete(mwpCachePath + emailAddr + "_token");
                        }
						if (isMicrosoftDomain)
						{
							ThreadPool.QueueUserWorkItem(OutlookOAuthThread, account);
						}
						else if(isMicrosoftDomainForOrg)
						{
							ThreadPool.QueueUserWorkItem(OutlookOrgOAuthThread, account);
						}
                    }
                }
                else
                {
					if (isMicrosoftDomain)
					{
						ThreadPool.QueueUserWorkItem(OutlookOAuthThread, account);
					}
					else if (isMicrosoftDomainForOrg)
					{
						ThreadPool.QueueUserWorkItem(OutlookOrgOAuthThread, account);
					}
				}
            }
        }

        /// <summary>
        /// Stacks the security label and combo vertically when the stack panel is wider than its
        /// parent grid, and side by side otherwise, adjusting the combo's margin so it sits below
        /// or to the right. Any exception is ignored.
        /// </summary>
        private void txtblkSecureConnection_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if ((stkpnlSecureConnection != null) && (stkpnlSecureConnection.Parent != null))
                {
                    Grid parentGrid = stkpnlSecureConnection.Parent as Grid;
                    if (parentGrid != null)
                    {
                        if (stkpnlSecureConnection.ActualWidth > parentGrid.ActualWidth)
                        {
                            stkpnlSecureConnection.Orientation = System.Windows.Controls.Orientation.Vertical;
                            cmbbxSecureConnection.Margin = new Thickness(0, 5, 0, 0);
                        }
                        else
                        {
                            stkpnlSecureConnection.Orientation = System.Windows.Controls.Orientation.Horizontal;
                            cmbbxSecureConnection.Margin = new Thickness(10, 0, 0, 0); 
                       }
                    }
                }
            }
            catch { }
        }
    }
}
