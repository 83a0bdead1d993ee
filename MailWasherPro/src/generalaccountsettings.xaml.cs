/*
 * Provides the editor for an email account's description, default address and default-check flag,
 * and fills in the account's incoming server settings from the address's domain. LoadAccount binds
 * an account and records the other accounts' names, UnloadAccount releases it, and the TextChanged
 * handlers in between write trimmed values back into the bound account and refresh the validation
 * icons. Focus and mouse handlers raise UpdateHelpInfo so the hosting layout can show help text.
 * IsServerInList tries the main window's cached server settings, then a web lookup that returns
 * JSON, and finally an XML server list. UpdateSearchSuggestions walks the visual tree and collects
 * the texts shown on screen.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Xceed.Wpf.DataGrid.ThemeSelectors;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for GeneralAccountSettings.xaml
	/// </summary>
	public partial class GeneralAccountSettings : UserControl
	{
		/// <summary>
		/// Raised through InvokeUpdateHelpInfoEvent, which does nothing when no handler is
		/// subscribed.
		/// </summary>
		public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

		/// <summary>
		/// Section path passed to App.FindLanguageString for this screen's labels, descriptions and
		/// help texts.
		/// </summary>
		private const string LanguageXMLSection = @"Language/SettingsTab/EmailAccountSettings/GeneralAccountSettings";
		/// <summary>
		/// Section path for the validation error messages shown by the two validation icons.
		/// </summary>
		private const string LanguageFeedbackSection = @"Language/SettingsTab/EmailAccountSettings/Feedback";
		/// <summary>
		/// The account being edited. It is null before LoadAccount and after UnloadAccount, and the
		/// change handlers dereference it, so they are only attached while it is set.
		/// </summary>
		private EmailAccount account;
		/// <summary>
		/// Names of the other loaded accounts, used by ValidateAccountDescription to reject a
		/// duplicate description.
		/// </summary>
		private List<string> existingAccountNames;
        /// <summary>
        /// The full email address is appended to this base as the query value.
        /// </summary>
        private const string EmailSettingsUri = @"https://emailsettings.fenrorex.com/settings?q=";
        /// <summary>
        /// Rebuilt from scratch on every call to UpdateSearchSuggestions.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();


        /// <summary>
        /// Constructor to create this instance.
        /// </summary>
        public GeneralAccountSettings()
		{
			InitializeComponent();
			// Starts empty so description validation works before any account is loaded.
			existingAccountNames = new List<string>();
		}


		/// <summary>
		/// existingAccounts must be non-null whenever account is. The name comparison is exact and
		/// case-sensitive; e.g. with accounts "Home" and "Work", loading "Work" leaves ["Home"]. A
		/// null account returns after closing tooltips and keeps any earlier binding.
		/// </summary>
		public void LoadAccount(EmailAccount account, List<EmailAccount> existingAccounts)
		{
			CloseAllTooltips();

			if(account == null)
			{
				return;
			}

			existingAccountNames.Clear();
			foreach(EmailAccount existingAccount in existingAccounts)
			{
				if(!existingAccount.AccountName.Equals(account.AccountName))
				{
					existingAccountNames.Add(existingAccount.AccountName);
				}
			}
			// Setting the text boxes raises TextChanged, so the handlers are detached while the
			// boxes are filled and attached again only after validation.
			DetachEvents();
			this.account = account;

			TxtBxAccountName.Text = account.AccountName;
			TxtBxEmailAddress.Text = account.GetDefaultEmailAddress();
			ChkBxDefaultCheck.IsChecked = account.DefaultCheck;

			// The validators run explicitly here because the handlers that normally call them are
			// detached.
			ValidateAccountDescription(TxtBxAccountName.Text);
			ValidateEmailAddress(TxtBxEmailAddress.Text);

			AttachEvents();
		}


		public void UnloadAccount()
		{
			// Detached first because clearing the text boxes would otherwise fire handlers that
			// write into an account that is about to become null.
			DetachEvents();
			existingAccountNames.Clear();
			account = null;

			TxtBxAccountName.Text = null;
			TxtBxEmailAddress.Text = null;
			ChkBxDefaultCheck.IsChecked = true;

			// A null description shows the InvalidAccount error, while a null address counts as
			// valid and hides its icon.
			ValidateAccountDescription(null);
			ValidateEmailAddress(null);

			account = null;
		}

		private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
		{
			if(UpdateHelpInfo != null)
			{
				UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
			}
		}


		private void CloseAllTooltips()
		{
			// Closes tooltips left open from a previous account or layout.
			VldtAddress.IsToolTipOpen = false;
			VldtDescription.IsToolTipOpen = false;
		}


		/// <summary>
		/// Put the cursor into the account name text box.
		/// </summary>
		public void FocusAccountName()
		{
			// Selecting before focusing means typing replaces the whole name.
			TxtBxAccountName.SelectAll();
			TxtBxAccountName.Focus();
		}


		public void BindToLanguageFile()
		{
			// The third argument picks an attribute such as @Label or @Text, or a child element
			// such as Description, inside the named entry.
			LblAccountDescription.Content = App.FindLanguageString(LanguageXMLSection, "AccountDescription", @"@Label");
			LblAddress.Content = App.FindLanguageString(LanguageXMLSection, "EmailAddress", @"@Label");
			TxtBlkDefaultCheck.Text = App.FindLanguageString(LanguageXMLSection, "DefaultMailCheck", @"@Text");

			TxtBlkAcctDescInfo.Text = App.FindLanguageString(LanguageXMLSection, "AccountDescription", "Description");
			TxtBlkAddrDescInfo.Text = App.FindLanguageString(LanguageXMLSection, "EmailAddress", "Description");
		}


		public void SetWizardState(bool state)
		{
			// Wizard mode shows the explanatory texts and hides the default-check box; normal mode
			// does the opposite.
			if(state)
			{
				TxtBlkAcctDescInfo.Visibility = Visibility.Visible;
				TxtBlkAddrDescInfo.Visibility = Visibility.Visible;
				ChkBxDefaultCheck.Visibility = Visibility.Collapsed;
			}
			else
			{
				TxtBlkAcctDescInfo.Visibility = Visibility.Collapsed;
				TxtBlkAddrDescInfo.Visibility = Visibility.Collapsed;
				ChkBxDefaultCheck.Visibility = Visibility.Visible;
			}
		}


		public bool IsServerInList(string serverList, out string favIconAddress)
		{
			favIconAddress =null;
			string emailAddress = account.GetDefaultEmailAddress();

			if (string.IsNullOrEmpty(emailAddress) || !string.IsNullOrEmpty(account.IncomingAddress))
			{
				return false;
			}

			int pos = emailAddress.IndexOf('@');
			string domain = emailAddress.Substring(pos + 1);

			// An index of -1 means the domain is not cached yet, so a new item is filled by the
			// web lookup.
			int i = App.MWPMainWindow.GetMailServerSettingsIndex(domain);
			MWPMainWindow.MailServerSettings tMailServerSettings = new MWPMainWindow.MailServerSettings();

			if (i!=-1)
				tMailServerSettings = App.MWPMainWindow.MailSettingsList[i];
			else
			{
				App.MWPMainWindow.FillMailServerSettingsItem(tMailServerSettings);

				string requestUrl = String.Concat(EmailSettingsUri, emailAddress);

				// The request blocks this thread through Wait. Any failure, including a response
				// larger than the 256000-byte buffer or JSON that does not parse, lands in the
				// catch below.
				HttpClient tHttpClient = new HttpClient() { MaxResponseContentBufferSize = 256000 };
				tHttpClient.DefaultRequestHeaders.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
				tHttpClient.DefaultRequestHeaders.Add("Token", "YOUR_EMAIL_SETTINGS_TOKEN");
				try
				{
				Task<HttpResponseMessage> t = tHttpClient.GetAsync(requestUrl);
				t.Wait();

				if (t != null)
				{
					if (t.Result.IsSuccessStatusCode)
					{
						string jsonString = t.Result.Content.ReadAsStringAsync().Result;
						
						if (!string.IsNullOrEmpty(jsonString))
						{
							JObject jsonDoc = JObject.Parse(jsonString);
							string currentPath = "";
							JValue objProperty = null;

							if (jsonDoc.HasValues)
							{
								// Each value is the value of one top-level property. Arrays hold
								// one object per server protocol, and strings hold domain and
								// password.
								foreach (JToken child in jsonDoc.Children().Values())
								{
									if (child.Type == JTokenType.Array)
									{
										JArray jsonArray = child.ToObject<JArray>();

										for (int j = 0; j < jsonArray.Count; j++)
										{
											// Each array entry is read twice: the first pass finds
											// its protocol, so the second pass can route address,
											// port, secure and username to that protocol's slot
											// whatever order the keys come in.
											string protocol = "";
											foreach (JToken childArray in jsonArray[j].Values())
											{
												if (!string.IsNullOrEmpty(childArray.Path))
												{
													// Strips the array-index prefix so paths can be
													// compared with plain key names; e.g. "[1].port"
													// becomes "port". Only the prefixes for indices 0 to
													// 2 are removed.
													currentPath = childArray.Path;
													currentPath = currentPath.Replace("[0].", "");
													currentPath = currentPath.Replace("[1].", "");
													currentPath = currentPath.Replace("[2].", "");
												}
												// A protocol other than POP3, IMAP or SMTP marks no
												// slot, and the second pass then stores none of that
												// entry's fields either.
												if (!string.IsNullOrEmpty(currentPath) && currentPath == "protocol")
												{
													objProperty = childArray.ToObject<JValue>();
													if (objProperty != null)
														protocol = objProperty.ToObject<string>();
													if (string.IsNullOrEmpty(protocol))
														break;
													switch (protocol)
													{
														case "POP3":
															tMailServerSettings.POP3.Protocol = protocol;
															break;

														case "IMAP":
															tMailServerSettings.IMAP.Protocol = protocol;
															break;

														case "SMTP":
															tMailServerSettings.SMTP.Protocol = protocol;
															break;
													}
													break;
												}
											}
											foreach (JToken childArray in jsonArray[j].Values())
											{
												if (!string.IsNullOrEmpty(childArray.Path))
												{
													currentPath = childArray.Path;
													currentPath = currentPath.Replace("[0].", "");
													currentPath = currentPath.Replace("[1].", "");
													currentPath = currentPath.Replace("[2].", "");
												}
												// Each of the four switches below matches one key
												// and does nothing for any other path.
												if (!string.IsNullOrEmpty(currentPath))
												{
													switch (currentPath)
													{
														case "address":
															objProperty = childArray.ToObject<JValue>();
															if (objProperty != null && !string.IsNullOrEmpty(protocol))
															{
																switch(protocol)
				                                                {
																	case "POP3":
																		tMailServerSettings.POP3.Address = objProperty.ToObject<string>();
																		break;
																	case "IMAP":
																		tMailServerSettings.IMAP.Address = objProperty.ToObject<string>();
																		break;
																	case "SMTP":
																		tMailServerSettings.SMTP.Address = objProperty.ToObject<string>();
																		break;	
																}
															}
															break;
													}
													switch (currentPath)
													{
														case "port":
															objProperty = childArray.ToObject<JValue>();
															if (objProperty != null && !string.IsNullOrEmpty(protocol))
															{ 
																switch(protocol)
												                {
																   case "POP3":
																	  // A port that cannot convert to an integer throws,
																	  // which ends the lookup through the catch.
																	  tMailServerSettings.POP3.Port =objProperty.ToObject<Int32>();
																	  break;
																   case "IMAP":
																	   tMailServerSettings.IMAP.Port =objProperty.ToObject<Int32>();
																	   break;
																   case "SMTP":
																	   tMailServerSettings.SMTP.Port = objProperty.ToObject<Int32>();
																	   break;	
																}
															}
															break;
													}
													switch (currentPath)
													{
														case "secure":
															objProperty = childArray.ToObject<JValue>();
															if (objProperty != null && !string.IsNullOrEmpty(protocol))
																{ 
																switch(protocol)
													                {
																    case "POP3":
																	    tMailServerSettings.POP3.Secure =objProperty.ToObject<string>();
																	    break;
																   case "IMAP":
																	    tMailServerSettings.IMAP.Secure =objProperty.ToObject<string>();
																	    break;
																   case "SMTP":
																	    tMailServerSettings.SMTP.Secure =objProperty.ToObject<string>();
																	    break;	
																    }
																}
															break;
													}
													switch (currentPath)
													{
														case "username":
															objProperty = childArray.ToObject<JValue>();
															if (objProperty != null && !string.IsNullOrEmpty(protocol))
															{ 
																switch(protocol)
												                {
																   case "POP3":
																	  tMailServerSettings.POP3.Username =objProperty.ToObject<string>();
																	  break;
																   case "IMAP":
																	  tMailServerSettings.IMAP.Username =objProperty.ToObject<string>();
																	  break;
																   case "SMTP":
																	   tMailServerSettings.SMTP.Username = objProperty.ToObject<string>();
																	   break;	
																 }
															}
															break;
													}

												}
											}

										}
									}
									if (child.Type == JTokenType.String)
									{
										if (!string.IsNullOrEmpty(child.Path))
										{
											// For a top-level string property the path is the
											// property name itself, such as "domain".
											switch (child.Path)
											{
												case "domain":
													objProperty = child.ToObject<JValue>();
													
													if (objProperty != null)
													{
														tMailServerSettings.Domain = objProperty.ToObject<string>();
													}
													break;

												case "password":
													objProperty = child.ToObject<JValue>();

													if (objProperty != null)
													{
														tMailServerSettings.Password = objProperty.ToObject<string>();							
													}
													break;
											}
										}
									}
								}
							}
						}
					}
				}
				}
				catch (Exception)
				{
					// Clearing Domain stops the fill step below from using a partial result, so
					// control falls through to the XML list.
					tMailServerSettings.Domain = null;
				}
			}

			// IMAP is preferred when both IMAP and POP3 entries exist. SSL is used only when
			// Secure is exactly "SSL", and the SSL variant of the server type is chosen then.
			bool bFilled = false;
			
			if (!string.IsNullOrEmpty(tMailServerSettings.Domain))
			{
				if (!string.IsNullOrEmpty(tMailServerSettings.IMAP.Protocol))
				{
					account.IncomingType = EmailAccount.ServerType.IMAP;
					account.IncomingAddress = tMailServerSettings.IMAP.Address;
					account.IncomingPort = tMailServerSettings.IMAP.Port;
					account.IncomingSSL = (tMailServerSettings.IMAP.Secure == @"SSL");
					if (account.IncomingSSL)
						account.IncomingType = EmailAccount.ServerType.IMAP_SSL;

					account.Username = tMailServerSettings.IMAP.Username;
					account.StoreCheckedEmails = false;
					account.UseOAUTH = false;

					if ((emailAddress.ToLower().IndexOf("gmail.com") > 0) || (emailAddress.ToLower().IndexOf("googlemail.com") > 0))
					     account.UseOAUTH = true;
					if (emailAddress.ToLower().IndexOf("yahoo.com") > 0)
						account.UseOAUTH = true;

					bFilled = true;
				}
				else if (!string.IsNullOrEmpty(tMailServerSettings.POP3.Protocol))
				{
					account.IncomingType = EmailAccount.ServerType.POP3;
					account.IncomingAddress = tMailServerSettings.POP3.Address;
					account.IncomingPort = tMailServerSettings.POP3.Port;
					account.IncomingSSL = (tMailServerSettings.POP3.Secure == @"SSL");
					if (account.IncomingSSL)
						account.IncomingType = EmailAccount.ServerType.POP3_SSL;

					account.Username = tMailServerSettings.POP3.Username;
					// POP3 accounts keep checked emails by default, unlike the IMAP branch, which
					// sets this to false.
					account.StoreCheckedEmails = true;
					account.UseOAUTH = false;
					if ((emailAddress.ToLower().IndexOf("gmail.com") > 0) || (emailAddress.ToLower().IndexOf("googlemail.com") > 0))
						account.UseOAUTH = true;
					if (emailAddress.ToLower().IndexOf("yahoo.com") > 0)
						account.UseOAUTH = true;

					bFilled = true;
				}
			}

			if (bFilled)
			{
				// Only a freshly fetched result is added to the cache, so an entry that was read
				// from the cache is never added twice.
				if (i==-1)
					App.MWPMainWindow.AddMailServerSettings(tMailServerSettings);

				return true;
			}

			// serverList is opened as an XML location. With XmlResolver set to null, no external
			// resources referenced by the document are loaded.
			XmlTextReader reader = new XmlTextReader(serverList);
			if (reader == null)
			{
				return false;
			}
			reader.XmlResolver = null;
			bool finished = false;

			// Stops at the first Server element whose Domain attribute equals the domain exactly,
			// including case.
			while (reader.Read() && !finished)
			{
				XmlNodeType nType = reader.NodeType;
				if (nType == XmlNodeType.Element)
				{
					if (reader.Name.Equals("Server"))
					{
						string attr = reader.GetAttribute("Domain");

						if (attr != null && attr.Equals(domain))
						{
							// Moves to the first Incoming element inside the matching Server. A
							// Type other than POP3 or IMAP leaves IncomingType unchanged.
							if (reader.ReadToDescendant("Incoming"))
							{
								attr = reader.GetAttribute("Type");

								if ("POP3".Equals(attr))
								{
									account.IncomingType = EmailAccount.ServerType.POP3;
								}
								else if ("IMAP".Equals(attr))
								{
									account.IncomingType = EmailAccount.ServerType.IMAP;
								}

								attr = reader.GetAttribute("Address");
								account.IncomingAddress = attr;
								attr = reader.GetAttribute("Port");
								int iAttr;
								if (!int.TryParse(attr, out iAttr))
								{
									// A missing or non-numeric Port falls back to the numeric
									// value of the IncomingType enum member.
									account.IncomingPort = (int)account.IncomingType;
								}
								else
								{
									account.IncomingPort = iAttr;
								}

								attr = reader.GetAttribute("SSL");
								bool bAttr;
								// TryParse yields false on a missing or invalid value, so SSL is
								// off unless the attribute says true.
								bool.TryParse(attr, out bAttr);
								account.IncomingSSL = bAttr;

								attr = reader.GetAttribute("APOP");
								if (attr != null)
								{
									// Only the values true and false are accepted; any other value
									// makes bool.Parse throw out of this method.
									account.DisableAPOP = !bool.Parse(attr);
								}

								attr = reader.GetAttribute("FullUsername");
								bool fullUser;
								bool.TryParse(attr, out fullUser);
								if (string.IsNullOrEmpty(account.Username))
								{
									account.Username = fullUser ? emailAddress :
										emailAddress.Substring(0, pos);
								}

								// IMAP never keeps checked emails. For other types the Cache
								// attribute decides, and it defaults to true when missing or
								// invalid.
								if (account.IncomingType == EmailAccount.ServerType.IMAP)
								{
									account.StoreCheckedEmails = false;
								}
								else
								{
									attr = reader.GetAttribute("Cache");
									bool cache;
									if (bool.TryParse(attr, out cache))
									{
										account.StoreCheckedEmails = cache;
									}
									else
									{
										account.StoreCheckedEmails = true;
									}
								}
							}

							// Set even when the Server has no Incoming child, so the method still
							// returns true in that case.
							finished = true;
						}
					}
				}
			}
			reader.Close();

			return finished;
		}


		private void DetachEvents()
		{
			// Removing a handler that is not attached has no effect, so this can run before any
			// AttachEvents.
			TxtBxAccountName.TextChanged -= TxtBxAccountName_TextChanged;
			TxtBxEmailAddress.TextChanged -= TxtBxEmailAddress_TextChanged;
		}


		private void AttachEvents()
		{
			// Must stay paired with DetachEvents, because calling this twice subscribes each
			// handler twice.
			TxtBxAccountName.TextChanged += TxtBxAccountName_TextChanged;
			TxtBxEmailAddress.TextChanged += TxtBxEmailAddress_TextChanged;
		}


		/// <summary>
		/// Check the field values of this screen.
		/// </summary>
		/// <returns>A null string if this screen validates otherwise a message indicating a validation error.</returns>
		public string ValidateSettings()
		{
			string message = null;
			// Writing the trimmed text raises TextChanged while the handlers are attached, which
			// also stores the trimmed address in the account.
			TxtBxEmailAddress.Text = TxtBxEmailAddress.Text.Trim();

			// The description is checked first, and only the first failing field is reported and
			// focused.
			if(!ValidateAccountDescription(TxtBxAccountName.Text))
			{
				message = VldtDescription.TooltipText;
				TxtBxAccountName.Focus();
			}
			else if(!ValidateEmailAddress(TxtBxEmailAddress.Text))
			{
				message = VldtAddress.TooltipText;
				TxtBxEmailAddress.Focus();
			}
			return message;
		}


		private void GeneralAccountSettings_Loaded(object sender, RoutedEventArgs e)
		{
			// Focus on the control with a validation error.
			if(VldtDescription.ValidState == ValidateIcon.IconState.Invalid)
			{
				TxtBxAccountName.Focus();
			}
			else if(VldtAddress.ValidState == ValidateIcon.IconState.Invalid)
			{
				TxtBxEmailAddress.Focus();
			}
		}


		private void TxtBxAccountName_TextChanged(object sender, TextChangedEventArgs e)
		{
			string description = TxtBxAccountName.Text.Trim();
			// The trimmed name is stored even when it fails validation.
			account.AccountName = description;

			ValidateAccountDescription(description);
		}


		private bool ValidateAccountDescription(string text)
		{
			if(string.IsNullOrEmpty(text))
			{
				VldtDescription.SetValidState(ValidateIcon.IconState.Invalid,
				                              App.FindLanguageString(LanguageFeedbackSection, "Errors", "InvalidAccount"));
				return false;
			}

			// An exact, case-sensitive match against the other accounts' names counts as a
			// duplicate.
			if(existingAccountNames.Contains(text))
			{
				VldtDescription.SetValidState(ValidateIcon.IconState.Invalid,
				                              App.FindLanguageString(LanguageFeedbackSection, "Errors", "AccountNameExists"));
				return false;
			}

			VldtDescription.SetValidState(ValidateIcon.IconState.Hidden, null);
			return true;
		}


		private void TxtBxEmailAddress_TextChanged(object sender, TextChangedEventArgs e)
		{
			string emailAddress = TxtBxEmailAddress.Text;
			// Null or empty text is stored as "", and surrounding spaces are removed before the
			// address is stored and validated.
			emailAddress = string.IsNullOrEmpty(emailAddress) ? "" : emailAddress.Trim();
			account.SetDefaultEmailAddress(emailAddress);

			ValidateEmailAddress(emailAddress);
		}


		private bool ValidateEmailAddress(string text)
		{
			// An empty address counts as valid, and EmailAccount.ValidateEmail decides every other
			// value.
			if(string.IsNullOrEmpty(text) || EmailAccount.ValidateEmail(text))
			{
				VldtAddress.SetValidState(ValidateIcon.IconState.Hidden, null);
				return true;
			}
			else
			{
				VldtAddress.SetValidState(ValidateIcon.IconState.Invalid,
				                          App.FindLanguageString(LanguageFeedbackSection, "Errors", "InvalidEmail"));
				return false;
			}
		}


		private void ChkBxDefaultCheck_Click(object sender, RoutedEventArgs e)
		{
			// The cast assumes IsChecked is never null, that is, the box is not used in
			// three-state mode.
			account.DefaultCheck = (bool) ChkBxDefaultCheck.IsChecked;
		}

		
		private void DefaultHelpInfo(object sender, MouseEventArgs e)
		{
			// Called with a null MouseEventArgs from ChkBxDefaultCheck_LostFocus, and it uses
			// neither argument.
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
		}


		private void TxtBxAccountName_LostFocus(object sender, RoutedEventArgs e)
		{
			// Reopens the validation tooltip once the user leaves the field, so any error becomes
			// visible.
			VldtDescription.IsToolTipOpen = true;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}


		private void TxtBxEmailAddress_LostFocus(object sender, RoutedEventArgs e)
		{
			VldtAddress.IsToolTipOpen = true;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}


		private void TxtBxAccountName_GotFocus(object sender, RoutedEventArgs e)
		{
			VldtDescription.IsToolTipOpen = false;
			// Gaining focus passes true, so this help text becomes the default; mouse-enter
			// handlers pass false.
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "AccountDescription", "Help"), true);
		}


		private void TxtBxEmailAddress_GotFocus(object sender, RoutedEventArgs e)
		{
			VldtAddress.IsToolTipOpen = false;
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "EmailAddress", @"Help"), true);
		}


		private void AccountName_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "AccountDescription", @"Help"), false);
		}


		private void EmailAddress_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "EmailAddress", @"Help"), false);
		}


		private void ChkBxDefaultCheck_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "DefaultMailCheck", @"Help"), false);
		}


		private void ChkBxDefaultCheck_LostFocus(object sender, RoutedEventArgs e)
		{
			DefaultHelpInfo(sender, null);
		}


		private void ChkBxDefaultCheck_MouseEnter(object sender, MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
			                          App.FindLanguageString(LanguageXMLSection, "DefaultMailCheck", @"Help"), false);
		}


		private void GeneralAccountSettings_Unloaded(object sender, RoutedEventArgs e)
		{
			CloseAllTooltips();
		}

		private void ChkBxSync_GotFocus(object sender, RoutedEventArgs e)
		{

		}

		private void ChkBxSync_LostFocus(object sender, RoutedEventArgs e)
		{

		}

		private void ChkBxSync_MouseEnter(object sender, MouseEventArgs e)
		{

		}

        /// <summary>
        /// Flat, depth-first list of the visuals found by EnumVisual.
        /// </summary>
        private readonly List<Visual> visualList = new List<Visual>();
        /// <summary>
        /// Adds each child before its own children, so parents come before descendants. An
        /// exception ends the walk at that level and keeps what was gathered so far.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    // Retrieve child visual at specified index value.
                    var childVisual = (Visual)System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i);
                    // Do processing of the child visual object.
                    visualList.Add(childVisual);

                    // Enumerate children of the child visual object.
                    EnumVisual(childVisual);
                }
            }
            catch
            {;}
        }

        public void UpdateSearchSuggestions()
        {
            // Both lists are cleared first, so each call reflects only the current visual tree.
            SearchSuggestions.Clear();
            visualList.Clear();
          
            EnumVisual(LayoutRoot);

            // text is not reset at the start of each element, so the value from an earlier element
            // can still be in it when the next element is checked.
            string text = "";
            try
            {
                foreach (var z in visualList)
                {
                    // Non-string content is added as its ToString result. A null Content or Header
                    // throws, which ends the whole scan with the suggestions gathered so far.
                    if (z is Label)
                        text = (z as Label).Content.ToString();

                    if (z is CheckBox)
                        text = (z as CheckBox).Content.ToString();

                    if (z is GroupBox)
                        text = (z as GroupBox).Header.ToString();

                    if (z is TextBlock)
                        text = (z as TextBlock).Text.ToString();

                    if (z is RadioButton)
                        text = (z as RadioButton).Content.ToString();

                    if (z is Button)
                        text = (z as Button).Content.ToString();

                    if (z is TextBox)
                        text = (z as TextBox).Text.ToString();

                    if (z is ComboBox)
                    {
                        // Each ComboBoxItem or string item is added separately, and text is then
                        // cleared so the last item is not added again below.
                        if ((z as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (z as ComboBox).Items.Count; i++)
                            {
                                if ((z as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    var cbi = (ComboBoxItem)(z as ComboBox).Items[i];
                                    if (cbi != null)
                                        text = cbi.Content.ToString();
                                }
                                else if ((z as ComboBox).Items[i] is string)
                                {
                                    text = (z as ComboBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(text))
                                    SearchSuggestions.Add(text);
                            }
                        }
                        text = "";
                    }

                    if (z is ListBox)
                        if ((z as ListBox).Items.Count > 0)
                        {
                            // Handles list items like the combo box above, and clears text only
                            // when the list has items.
                            for (int i = 0; i < (z as ListBox).Items.Count; i++)
                            {
                                if ((z as ListBox).Items[i] is ListBoxItem)
                                {
                                    var cbi = (ListBoxItem)(z as ListBox).Items[i];
                                    if (cbi != null)
                                        text = cbi.Content.ToString();
                                }
                                else if ((z as ListBox).Items[i] is string)
                                {
                                    text = (z as ListBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(text))
                                    SearchSuggestions.Add(text);
                            }
                            text = "";
                        }

                    if (!string.IsNullOrEmpty(text))
                        SearchSuggestions.Add(text);
                }
            }
            catch
            {;}
        }

        private void UserControl3_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }
    }
}
