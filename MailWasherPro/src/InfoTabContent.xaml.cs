/*
 * Shows header, content, link and attachment details for one email row in a preview pane. Setting
 * LoadedRow clears the display, records the row, shows a wait cursor and queues
 * LoadSourceContentInfo on the thread pool. That method fetches the cached raw source and parses
 * it with EAGetMail off the UI thread, then fills the controls on the UI thread through
 * ProcessHeaderItem and ProcessLinks. ClearContent collapses every label and value pair, so a
 * field becomes visible only when loading finds a value for it. The shared loadedRow field lets
 * that UI-thread step drop results for a row that has been replaced or cleared meanwhile.
 */
using MailWasherPro.Data;
using MailWasherPro.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Windows;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for InfoTabContent.xaml
	/// </summary>
	public partial class InfoTabContent : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Section path for the two top-level headers looked up in BindToLanguageFile.
		/// </summary>
		private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/GeneralEmailInfo";

		/// <summary>
		/// Row currently shown or being loaded, null after ClearContent; background work compares
		/// the row it was started with against this field to detect a changed selection.
		/// </summary>
		private EmailDataSet.EmailTableRow loadedRow;
		/// <summary>
		/// Domains taken from links in the body, bound to ItmCtrlContentDomains; ProcessLinks adds
		/// each domain only once.
		/// </summary>
		private ObservableCollection<string> contentDomains = new ObservableCollection<string>();
		/// <summary>
		/// Domains taken from Received headers, bound to ItmCtrlReceivedDomains; ProcessHeaderItem
		/// adds each domain only once.
		/// </summary>
		private ObservableCollection<string> receivedDomains = new ObservableCollection<string>();

		public InfoTabContent()
		{
			InitializeComponent();

			// Binding the observable collections once here lets later Add and Clear calls update
			// the item controls without reassigning ItemsSource.
			ItmCtrlContentDomains.ItemsSource = contentDomains;
			ItmCtrlReceivedDomains.ItemsSource = receivedDomains;
		}

		/// <summary>
		/// Refuses routed UI commands whose names appear in MailPreview.TextDisplayBlockedCommands
		/// and marks them handled; any other command passes through untouched.
		/// </summary>
		private void RchTxtBxEmailPreviewPlainText_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (e.Command is RoutedUICommand cmd)
			{
				string command = cmd.Name;

				if (MailPreview.TextDisplayBlockedCommands.Contains(command))
				{
					e.CanExecute = false;
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Swallows every piece of typed text so keyboard input cannot edit the read-only control.
		/// </summary>
		private void ReadOnlyTextControl_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = true;
		}

		public void BindToLanguageFile()
		{
			TxtBlkSourceHeader.Text = App.FindLanguageString(LanguageXMLSection, "HeaderInfo", "@Text");

			string xmlPrefix = "Language/MailGrid/PreviewPane/GeneralEmailInfo/HeaderInfo";
			TxtBlkSenderLabel.Text = App.FindLanguageString(xmlPrefix, "Sender", "@Text");
			TxtBlkReplyToLabel.Text = App.FindLanguageString(xmlPrefix, "ReplyTo", "@Text");
			TxtBlkReturnPathLabel.Text = App.FindLanguageString(xmlPrefix, "ReturnPath", "@Text");
			TxtBlkOriginalToLabel.Text = App.FindLanguageString(xmlPrefix, "OriginalTo", "@Text");
			TxtBlkDeliveredToLabel.Text = App.FindLanguageString(xmlPrefix, "DeliveredTo", "@Text");
			TxtBlkSubjectLabel.Text = App.FindLanguageString(xmlPrefix, "Subject", "@Text");
			TxtBlkSentViaLabel.Text = App.FindLanguageString(xmlPrefix, "SentVia", "@Text");
			TxtBlkDomainLabel.Text = App.FindLanguageString(xmlPrefix, "FromDomain", "@Text");
			TxtBlkDomainMoreInfo.Text = App.FindLanguageString(xmlPrefix, "FromDomain/MoreInfo", "@Text");

			TxtBlkContentHeader.Text = App.FindLanguageString(LanguageXMLSection, "ContentInfo", "@Text");

			// The prefix is switched for the content labels; the Links and Attachments headers are
			// also looked up under this content prefix.
			xmlPrefix = "Language/MailGrid/PreviewPane/GeneralEmailInfo/ContentInfo";
			TxtBlkLanguageLabel.Text = App.FindLanguageString(xmlPrefix, "Language", "@Text");
			TxtBlkCharSetLabel.Text = App.FindLanguageString(xmlPrefix, "CharSet", "@Text");
			TxtBlkEncodingLabel.Text = App.FindLanguageString(xmlPrefix, "Encoding", "@Text");

			TxtBlkLinkHeader.Text = App.FindLanguageString(xmlPrefix, "Links", "@Text");
			TxtBlkAttachmentHeader.Text = App.FindLanguageString(xmlPrefix, "Attachments", "@Text");
		}

		/// <summary>
		/// Maps the four expanders to one flag value so their open state can be saved and restored;
		/// for example, Source and Links open gives 1 | 4 = 5.
		/// </summary>
		public ExpanderSections OpenSections
		{
			get
			{
				ExpanderSections sections = ExpanderSections.None;

				if (ExpndrSource.IsExpanded)
				{
					sections |= ExpanderSections.Source;
				}

				if (ExpndrContent.IsExpanded)
				{
					sections |= ExpanderSections.Content;
				}

				if (ExpndrLinks.IsExpanded)
				{
					sections |= ExpanderSections.Links;
				}

				if (ExpndrAttachments.IsExpanded)
				{
					sections |= ExpanderSections.Attachments;
				}

				return sections;
			}
			set
			{
				// Each expander is set from its flag, so absent flags collapse their expander and
				// None closes all four.
				ExpndrSource.IsExpanded = value.HasFlag(ExpanderSections.Source);
				ExpndrContent.IsExpanded = value.HasFlag(ExpanderSections.Content);
				ExpndrLinks.IsExpanded = value.HasFlag(ExpanderSections.Links);
				ExpndrAttachments.IsExpanded = value.HasFlag(ExpanderSections.Attachments);
			}
		}

		/// <summary>
		/// Each section owns one bit (Source 1, Content 2, Links 4, Attachments 8), so any
		/// combination fits in a single value.
		/// </summary>
		[Flags]
		public enum ExpanderSections
		{
			None = 0,
			Source = (1 << 0),
			Content = (1 << 1),
			Links = (1 << 2),
			Attachments = (1 << 3)
		}

		/// <summary>
		/// Write-only; a null or invalid row only clears the display, while a valid row also starts
		/// a background load.
		/// </summary>
		public EmailDataSet.EmailTableRow LoadedRow
		{
			set
			{
				if (value == null || !EmailDataSet.RowValid(value))
				{
					ClearContent();
					return;
				}

				// ClearContent sets loadedRow to null, so the new row must be stored after this
				// call, not before.
				ClearContent();
				loadedRow = value;
				// The wait cursor is reset by the finally block of LoadSourceContentInfo once this
				// row's load ends.
				this.Cursor = Cursors.Wait;
				// The row is handed over as state so the worker knows which row it was started
				// for, even if loadedRow changes before it runs.
				ThreadPool.QueueUserWorkItem(LoadSourceContentInfo, loadedRow);
			}
		}

		/// <summary>
		/// Clears every TextBox that is a direct child of the panel and, when recursive, of nested
		/// Panels; TextBoxes inside other container types are not reached.
		/// </summary>
		public static void ClearTextBoxFromContainer(Panel container, bool recursive)
		{
			foreach (UIElement uiElement in container.Children)
			{
				if (uiElement is TextBox)
				{
					((TextBox)uiElement).Clear();
				}
				else
				{
					if (recursive)
					{
						if (uiElement is Panel)
						{
							ClearTextBoxFromContainer((Panel)uiElement, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Resets texts and counts to " (0)", empties both domain lists and collapses every label,
		/// value and the three optional expanders; setting loadedRow to null makes any pending load
		/// discard its result.
		/// </summary>
		public void ClearContent()
		{
			TxtBxAttachments.Clear();
			loadedRow = null;
			ClearTextBoxFromContainer(GrdSource, true);
			ClearTextBoxFromContainer(GrdContent, true);
			TxtBlkDomainMoreInfo.Visibility = Visibility.Collapsed;
			RchTxtBxLinks.Document.Blocks.Clear();
			TxtBlkLinkCount.Text = " (0)";
			TxtBlkAttachmentCount.Text = " (0)";
			TxtBlkContentDomainsCount.Text = " (0)";
			contentDomains.Clear();
			receivedDomains.Clear();

			TxtBlkSenderLabel.Visibility = Visibility.Collapsed;
			TxtBxSenderValue.Visibility = Visibility.Collapsed;
			TxtBlkReplyToLabel.Visibility = Visibility.Collapsed;
			TxtBxReplyToValue.Visibility = Visibility.Collapsed;
			TxtBlkReturnPathLabel.Visibility = Visibility.Collapsed;
			TxtBxReturnPathValue.Visibility = Visibility.Collapsed;
			TxtBlkOriginalToLabel.Visibility = Visibility.Collapsed;
			TxtBxOriginalToValue.Visibility = Visibility.Collapsed;
			TxtBlkDeliveredToLabel.Visibility = Visibility.Collapsed;
			TxtBxDeliveredToValue.Visibility = Visibility.Collapsed;
			TxtBlkSubjectLabel.Visibility = Visibility.Collapsed;
			TxtBxSubjectValue.Visibility = Visibility.Collapsed;
			TxtBlkSentViaLabel.Visibility = Visibility.Collapsed;
			TxtBxSentViaValue.Visibility = Visibility.Collapsed;
			TxtBlkDomainLabel.Visibility = Visibility.Collapsed;
			StkPnlDomainValue.Visibility = Visibility.Collapsed;
			
			TxtBlkReceivedLabel.Visibility = Visibility.Collapsed;
			ItmCtrlReceivedDomains.Visibility = Visibility.Collapsed;

			TxtBlkLanguageLabel.Visibility = Visibility.Collapsed;
			TxtBxLanguageValue.Visibility = Visibility.Collapsed;
			TxtBlkCharSetLabel.Visibility = Visibility.Collapsed;
			TxtBxCharSetValue.Visibility = Visibility.Collapsed;
			TxtBxEncodingValue.Visibility = Visibility.Collapsed;
			ExpndrLinks.Visibility = Visibility.Collapsed;
			ExpndrAttachments.Visibility = Visibility.Collapsed;
			ExpndrContentDomains.Visibility = Visibility.Collapsed;
			TxtBlkEncodingLabel.Visibility = Visibility.Collapsed;
		}

		// Load source from email dataset
		private void LoadSourceContentInfo(object state)
		{
			try
			{
				// The row captured when the work was queued; the UI-thread step compares it with
				// loadedRow.
				EmailDataSet.EmailTableRow tmpRow = (EmailDataSet.EmailTableRow)state;
				if (tmpRow == null)
				{
					return;
				}

				// Raw source is read from the cache by Uid and account; an empty result returns
				// early, and the finally block still resets the cursor.
				string tmpSource = App.MailAPI.GetCachedEmail(tmpRow.Uid, tmpRow.AccountID);
				if (string.IsNullOrWhiteSpace(tmpSource))
				{
					return;
				}

				// Strips surrounding whitespace, then any DEL characters (char 127) left at the
				// end.
				tmpSource = tmpSource.Trim().TrimEnd(new char[] { Convert.ToChar(127) }); // remove all white space and delete character from end

				// A source beginning with the "<EXCEPTION>" marker is not parsed.
				if (tmpSource.StartsWith("<EXCEPTION>"))
				{
					return;
				}

				EAGetMail.Mail oMail = new EAGetMail.Mail(App.EAGetMailKey);

				App.LogInfo("Loading source into EA");

				// Load the message from byte array
				oMail.Load(Encoding.Default.GetBytes(tmpSource));
				
				// To and Subject are read in their own try blocks so a malformed header leaves an
				// empty string instead of aborting the load; a To failure is logged, a Subject
				// failure is ignored.
				string toInfo = string.Empty;
				try 
				{
					toInfo = oMail.To != null ? oMail.To.ToString() : string.Empty;

				}
				catch(Exception e1) 
				{
					App.LogError("Failed to parse 'To' header: " + e1.Message);
				}
				string subject = string.Empty;
				try
				{
					subject = oMail.Subject ?? string.Empty;
				}
				catch { /* Ignore invalid subject */ }
				// The plain-text body is preferred; only when it is empty is the HTML body used,
				// with href links rewritten by MailPreview.ParseHREFLinks before the HTML is
				// converted to text.
				string content = oMail.TextBody;
				if (string.IsNullOrEmpty(content))
				{
					content = oMail.HtmlBody;
					if (!string.IsNullOrEmpty(content))
					{
						App.LogInfo("Parsing for HTML links");
						content = MailPreview.ParseHREFLinks(content);
						App.LogInfo("Converting html body");
						content = HTMLToText.ConvertHtml(content);
						App.LogInfo("Conversion complete");
					}
				}

				// Invoke runs this block synchronously on the UI thread, where the controls and
				// bound collections must be changed; parsing stays on the worker so the UI thread
				// only does display work.
				this.Dispatcher.Invoke(() => 
				{
					// A different or null loadedRow means the selection changed or was cleared
					// meanwhile, so this parsed result is dropped.
					if (loadedRow != tmpRow)
					{
						return;
					}
					{
						// Sender comes from the row's From column rather than the parsed message.
						TxtBxSenderValue.Text = tmpRow.From;
						if (TxtBxSenderValue.Visibility == Visibility.Collapsed)
						{
							TxtBxSenderValue.Visibility = Visibility.Visible;
							TxtBlkSenderLabel.Visibility = Visibility.Visible;
						}

						TxtBxSubjectValue.Text = subject;
						if (TxtBxSubjectValue.Visibility == Visibility.Collapsed)
						{
							TxtBxSubjectValue.Visibility = Visibility.Visible;
							TxtBlkSubjectLabel.Visibility = Visibility.Visible;
						}

						// Top-level headers run before body-part headers, and ProcessHeaderItem
						// overwrites fields, so a later header with the same key wins, e.g. a body
						// part's charset replaces the top-level one.
						if (oMail.Headers != null)
						{
							foreach (EAGetMail.HeaderItem item in oMail.Headers)
							{
								if (item == null || string.IsNullOrEmpty(item.HeaderKey)) continue;
								ProcessHeaderItem(item);
							}
						}

						if (oMail.BodyHeaders != null)
						{
							foreach (EAGetMail.HeaderItem item in oMail.BodyHeaders)
							{
								if (item == null || string.IsNullOrEmpty(item.HeaderKey)) continue;
								ProcessHeaderItem(item);
							}
						}

						// Original To falls back to the row's To column only when no X-Original-To
						// header filled it.
						if (string.IsNullOrEmpty(TxtBxOriginalToValue.Text))
						{
							TxtBxOriginalToValue.Text = tmpRow.To;
							if (TxtBxOriginalToValue.Visibility == Visibility.Collapsed)
							{
								TxtBxOriginalToValue.Visibility = Visibility.Visible;
								TxtBlkOriginalToLabel.Visibility = Visibility.Visible;
							}
						}

						// Unnamed attachments are skipped in the list, but the count uses the full
						// array length; three attachments with one unnamed show two names and "
						// (3)".
						if (oMail.Attachments != null && oMail.Attachments.Length > 0)
						{
							StringBuilder tmpFileNameString = new StringBuilder();

							foreach (EAGetMail.Attachment item in oMail.Attachments)
							{
								if (item == null || string.IsNullOrEmpty(item.Name)) continue;
								tmpFileNameString.AppendLine(item.Name);
							}

							TxtBxAttachments.Text = tmpFileNameString.ToString().Trim();
							if (ExpndrAttachments.Visibility == Visibility.Collapsed)
							{
								ExpndrAttachments.Visibility = Visibility.Visible;
							}
							TxtBlkAttachmentCount.Text = string.Format(" ({0})", oMail.Attachments.Length);
						}
						else
						{
							TxtBxAttachments.Clear();
							TxtBlkAttachmentCount.Text = " (0)";
						}

						string emailAddress = EmailDataSet.ExtractSenderEmail(tmpRow.From); // Use this instead of oMail.From since it handles the display name for us and should be equal
						if (emailAddress != null)
						{
							int atIndex = emailAddress.IndexOf('@');
							if (atIndex >= 0 && atIndex < (emailAddress.Length - 1)) // Make sure @ sign exists in the string and isn't at the very end of the string
							{
								string domain = EmailDataSet.GetDomain(emailAddress.Substring(atIndex + 1)); // Truncate domain from email address
								if (domain != null)
								{
									TxtBxDomainValue.Text = domain;
									// The more-info text opens a whois lookup for this domain
									// through TxtBlkDomainMoreInfo_MouseLeftButtonDown.
									TxtBlkDomainMoreInfo.Visibility = Visibility.Visible;
									if (StkPnlDomainValue.Visibility == Visibility.Collapsed)
									{
										StkPnlDomainValue.Visibility = Visibility.Visible;
										TxtBlkDomainLabel.Visibility = Visibility.Visible;
									}
								}
							}
						}

						// Links are scanned last, in the plain-text body or the text converted
						// from HTML.
						ProcessLinks(content);
					}
				});
				return;
			}
			catch (Exception ex)
			{
				// The exception is logged and swallowed; the display keeps whatever was set before
				// the failure.
				App.LogError("Error while loading source info");
				App.LogExceptionError(ex);
				return;
			}
			finally
			{
				// Restores the cursor, including after an early return or an exception, unless a
				// newer row has been queued since, because the setter sets it to Wait before queuing this work.
				this.Dispatcher.Invoke(() =>
				{
					// A null loadedRow means the display was cleared, so no load still needs the
					// wait cursor.
					if (loadedRow == null || (object)loadedRow == state)
					{
						this.Cursor = null;
					}
				});
			}
		}

		/// <summary>
		/// Routes one header by its lower-cased key to a display field and ignores unknown keys.
		/// User-Agent and X-Mailer share Sent Via, and Delivered-To and X-Envelope-To share
		/// Delivered To, so the last one seen wins. It changes controls and must run on the UI
		/// thread.
		/// </summary>
		private void ProcessHeaderItem(EAGetMail.HeaderItem item)
		{
			string tmpKeyInLowerCase = item.HeaderKey.ToLowerInvariant();

			switch (tmpKeyInLowerCase)
			{

			case "content-transfer-encoding":
				TxtBxEncodingValue.Text = item.HeaderValue;
				if (TxtBxEncodingValue.Visibility == Visibility.Collapsed)
				{
					TxtBxEncodingValue.Visibility = Visibility.Visible;
					TxtBlkEncodingLabel.Visibility = Visibility.Visible;
				}
				return;
			case "content-type":
				{
					/* ContentTypes are very loosely formatted and some entries are poorly formatted
					 * so we cant rely on libraries (EAGetMail or HtmlAgilityPack) to give us a
					 * CharSet or it gives us inaccurate results.
					 */
					int charsetStartIndex = item.HeaderValue.IndexOf("charset=");
					// For "text/plain; charset=\"utf-8\"; format=flowed" the end is the next ';',
					// the start moves past the 8 characters of "charset=", and trimming quotes
					// gives utf-8. Without a following ';' the rest of the value is used. The
					// search is case-sensitive, so "Charset=" leaves the field unchanged.
					if (charsetStartIndex > -1)
					{
						int charsetEndIndex = item.HeaderValue.IndexOf(';', charsetStartIndex);
						charsetStartIndex += 8; // Add 8 for 'charset='
						if (charsetEndIndex > -1)
						{
							TxtBxCharSetValue.Text = item.HeaderValue.Substring(charsetStartIndex, (charsetEndIndex - charsetStartIndex)).Trim(new char[] { '"' }).Trim();
						}
						else
						{
							TxtBxCharSetValue.Text = item.HeaderValue.Substring(charsetStartIndex).Trim(new char[] { '"' }).Trim();
						}

						if (TxtBxCharSetValue.Visibility == Visibility.Collapsed)
						{
							TxtBxCharSetValue.Visibility = Visibility.Visible;
							TxtBlkCharSetLabel.Visibility = Visibility.Visible;
						}
					}
				}
				return;
			case "return-path":
				TxtBxReturnPathValue.Text = item.HeaderValue;
				if (TxtBxReturnPathValue.Visibility == Visibility.Collapsed)
				{
					TxtBxReturnPathValue.Visibility = Visibility.Visible;
					TxtBlkReturnPathLabel.Visibility = Visibility.Visible;
				}
				return;
			case "x-original-to":
				TxtBxOriginalToValue.Text = item.HeaderValue;
				if (TxtBxOriginalToValue.Visibility == Visibility.Collapsed)
				{
					TxtBxOriginalToValue.Visibility = Visibility.Visible;
					TxtBlkOriginalToLabel.Visibility = Visibility.Visible;
				}
				return;
			case "user-agent":
				TxtBxSentViaValue.Text = item.HeaderValue;
				if (TxtBxSentViaValue.Visibility == Visibility.Collapsed)
				{
					TxtBxSentViaValue.Visibility = Visibility.Visible;
					TxtBlkSentViaLabel.Visibility = Visibility.Visible;
				}
				return;
			case "x-mailer":
				TxtBxSentViaValue.Text = item.HeaderValue;
				if (TxtBxSentViaValue.Visibility == Visibility.Collapsed)
				{
					TxtBxSentViaValue.Visibility = Visibility.Visible;
					TxtBlkSentViaLabel.Visibility = Visibility.Visible;
				}
				return;
			case "delivered-to":
				TxtBxDeliveredToValue.Text = item.HeaderValue;
				if (TxtBxDeliveredToValue.Visibility == Visibility.Collapsed)
				{
					TxtBxDeliveredToValue.Visibility = Visibility.Visible;
					TxtBlkDeliveredToLabel.Visibility = Visibility.Visible;
				}
				return;
			case "x-envelope-to":
				TxtBxDeliveredToValue.Text = item.HeaderValue;
				if (TxtBxDeliveredToValue.Visibility == Visibility.Collapsed)
				{
					TxtBxDeliveredToValue.Visibility = Visibility.Visible;
					TxtBlkDeliveredToLabel.Visibility = Visibility.Visible;
				}
				return;
			// Unlike the other cases, the label and value visibility are checked separately.
			case "reply-to":
				TxtBxReplyToValue.Text = item.HeaderValue;
				if (TxtBxReplyToValue.Visibility == Visibility.Collapsed)
				{
					TxtBxReplyToValue.Visibility = Visibility.Visible;
				}
				if (TxtBlkReplyToLabel.Visibility == Visibility.Collapsed)
				{
					TxtBlkReplyToLabel.Visibility = Visibility.Visible;
				}
				return;
			case "received":
				{
					// Takes only the first token with two letter-or-hyphen labels followed by a
					// dot and more non-space characters, e.g. "mail.example.com" in "from
					// mail.example.com (...)". A match taking over 500 ms throws a timeout
					// exception to the caller.
					Match m = Regex.Match(item.HeaderValue, @"\b[-A-Za-z]+\.[-A-Za-z]+\.[^\s>]+", RegexOptions.None, TimeSpan.FromMilliseconds(500));
					if (m.Success)
					{
						string domain = EmailDataSet.GetDomain(m.Value);
						// Skips domains already listed, so repeated relays appear once.
						if (!receivedDomains.Contains(domain))
						{
							receivedDomains.Add(domain);
							if (ItmCtrlReceivedDomains.Visibility == Visibility.Collapsed)
							{
								ItmCtrlReceivedDomains.Visibility = Visibility.Visible;
								TxtBlkReceivedLabel.Visibility = Visibility.Visible;
							}
						}
					}
				}
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Rebuilds the links document and the content domain list from scratch, then writes both
		/// counts.
		/// </summary>
		private void ProcessLinks(string content)
		{
			int numLinks = 0;
			RchTxtBxLinks.Document.Blocks.Clear();
			contentDomains.Clear();
			Paragraph tmpParagraph = new Paragraph();
			MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(content, @"(?<html_link>\[\$[^;]*;[^\]]*\])|(?<text_link>\b(https?:\/\/|www\.|ftps?:\/\/)[\w\d\:#@%\/;$()~_?\+-=\\\.&\*]+)\s?", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
			if (matches.Count > 0)
			{
				InlineCollection inlines = tmpParagraph.Inlines;
				// Every hyperlink gets the loaded row's account ID, or null if the row was
				// cleared.
				string accountID = loadedRow == null ? null : loadedRow.AccountID;
				string domain = null;
				string linkHelperText = App.FindLanguageString("Language/MailGrid/PreviewPane/Hyperlink/LinkHelper");
				foreach (Match match in matches)
				{
					// Links are separated by a newline, with none before the first.
					if (inlines.Count > 0)
					{
						inlines.Add(Environment.NewLine);
					}
					if (match.Groups["html_link"].Success)
					{
						string[] split = match.Groups["html_link"].Value.Trim(new char[] { '[', ']' }).Split(new char[] { ';' });
						if (split.Length > 1)
						{
							string webLink = split[1];
							if(!string.IsNullOrEmpty(webLink))
							{
								inlines.Add(CreateHyperlink(webLink, accountID));
								domain = EmailDataSet.GetDomain(webLink);
								numLinks++;	
							}
						}
					}
					else if (match.Groups["text_link"].Success)
					{
						string address = match.Groups["text_link"].Value;
						if(address.EndsWith(".", StringComparison.Ordinal))
						{
							address = address.TrimEnd(new char[]{'.'});
						}
						else if (address.EndsWith(",", StringComparison.Ordinal))
						{
							address = address.TrimEnd(new char[] { ',' });
						}
						else if (address.EndsWith(")"))
						{
							address = address.Substring(0, address.Length - 1);
						}
						domain = EmailDataSet.GetDomain(address);
						inlines.Add(CreateHyperlink(address, accountID));
						numLinks++;
					}

					// Each new domain is added once, and the domain expander appears with the
					// first.
					if(domain != null)
					{
						if (!contentDomains.Contains(domain))
						{
							contentDomains.Add(domain);
							if (ExpndrContentDomains.Visibility == Visibility.Collapsed)
							{
								ExpndrContentDomains.Visibility = Visibility.Visible;
							}
						}
					}
				}

				RchTxtBxLinks.Document.Blocks.Add(tmpParagraph);
				if (ExpndrLinks.Visibility == Visibility.Collapsed)
				{
					ExpndrLinks.Visibility = Visibility.Visible;
				}
			}
			// Counts are written even with no matches, giving " (0)".
			TxtBlkContentDomainsCount.Text = string.Format(" ({0})", contentDomains.Count);
			TxtBlkLinkCount.Text = string.Format(" ({0})", numLinks);
		}

		/// <summary>
		/// Every link is created with its domain part in bold.
		/// </summary>
		private PlainTextHyperlink CreateHyperlink(string link, string accountID)
		{
			return new PlainTextHyperlink(link, accountID, PlainTextHyperlink.FormatOptions.BoldDomain);
		}

		/// <summary>
		/// Points the context menu's DataContext at the clicked hyperlink so MnuItmCopyLink_Click
		/// can read its address.
		/// </summary>
		private void hLink_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is PlainTextHyperlink)
			{
				((PlainTextHyperlink)sender).ContextMenu.DataContext = sender;
			}
		}

		/// <summary>
		/// Runs a whois lookup for the shown sender domain; the event stays unhandled when no popup
		/// is returned.
		/// </summary>
		private void TxtBlkDomainMoreInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			WhoisPopup whoisPopup = App.MWPMainWindow.GetWhoisPopup();
			if (whoisPopup != null)
			{
				whoisPopup.WhoisLookup(TxtBxDomainValue.Text);
				whoisPopup.Show();
				whoisPopup.Activate();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Copies the address of the hyperlink that hLink_PreviewMouseRightButtonDown stored as the
		/// menu's DataContext.
		/// </summary>
		private void MnuItmCopyLink_Click(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement)
			{
				PlainTextHyperlink hlink = ((FrameworkElement)sender).DataContext as PlainTextHyperlink;
				if (hlink != null)
				{
					Clipboard.SetText(hlink.LinkAddress);
				}
			}
		}

		/// <summary>
		/// Items in the content domain list carry their domain string as DataContext, which is
		/// passed to the whois lookup.
		/// </summary>
		private void ContentDomain_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is string)
			{
				WhoisPopup whoisPopup = App.MWPMainWindow.GetWhoisPopup();
				if (whoisPopup != null)
				{
					whoisPopup.WhoisLookup((string)((FrameworkElement)sender).DataContext);
					whoisPopup.Show();
					whoisPopup.Activate();
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// When the main window uses the Inter UI font, the section headers and counts switch to
		/// the semi-bold face from the application's font resources.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if(App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
			{
				FontFamily wfInterSemiBoldFam = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
				TxtBlkSourceHeader.FontFamily = wfInterSemiBoldFam;
				TxtBlkContentHeader.FontFamily = wfInterSemiBoldFam;
				TxtBlkLinkHeader.FontFamily = wfInterSemiBoldFam;
				TxtBlkLinkCount.FontFamily = wfInterSemiBoldFam;
				TxtBlkAttachmentHeader.FontFamily = wfInterSemiBoldFam;
				TxtBlkAttachmentCount.FontFamily = wfInterSemiBoldFam;
				TxtBlkContentDomainsHeader.FontFamily = wfInterSemiBoldFam;
				TxtBlkContentDomainsCount.FontFamily = wfInterSemiBoldFam;
			}
		}
	}
}
