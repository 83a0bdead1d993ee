/*
 * Fills a preview-pane tab that explains how an email was classified. Setting LoadedRow first
 * collapses every section. It then shows only the grids whose data is present on the row and turns
 * the row's Bayesian debug XML into text. The text boxes refuse typed input and any command named
 * in MailPreview.TextDisplayBlockedCommands.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using MailWasherPro.Data;

namespace MailWasherPro;

/// <summary>
/// Interaction logic for InfoTabSpamTools.xaml
/// </summary>
public partial class InfoTabSpamTools : UserControl
{
	private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/SpamToolsInfo";

	/// <summary>
	/// This is the row now shown. It is null after ClearContent or when LoadedRow was given an
	/// invalid row.
	/// </summary>
	private EmailDataSet.EmailTableRow loadedRow;

	public InfoTabSpamTools()
	{
		InitializeComponent();
	}

	public void BindToLanguageFile()
	{
		var path = LanguageXMLSection + "/FriendsList";
		TxtBlkFriendsHeader.Text = App.FindLanguageString(path, "@Text");
		TxtBlkFriendEmailLabel.Text = App.FindLanguageString(path, "Email", "@Text");
		TxtBlkFriendTriggerLabel.Text = App.FindLanguageString(path, "Trigger", "@Text");

		path = LanguageXMLSection + "/Blacklist";
		TxtBlkBlacklistHeader.Text = App.FindLanguageString(path, "@Text");
		TxtBlkBlacklistEmailLabel.Text = App.FindLanguageString(path, "Email", "@Text");
		TxtBlkBlacklistTriggerLabel.Text = App.FindLanguageString(path, "Trigger", "@Text");

		path = LanguageXMLSection + "/Filter";
		TxtBlkFilterHeader.Text = App.FindLanguageString(path, "@Text");
		TxtBlkFilterTriggerLabel.Text = App.FindLanguageString(path, "Trigger", "@Text");

		path = LanguageXMLSection + "/RBL";
		TxtBlkRBLHeader.Text = App.FindLanguageString(path, "@Text");
		TxtBlkRBLipLabel.Text = App.FindLanguageString(path, "IP", "@Text");
		TxtBlkRBLTriggerLabel.Text = App.FindLanguageString(path, "Trigger", "@Text");

		path = LanguageXMLSection + "/FirstAlert";
		TxtBlkFirstAlertHeader.Text = App.FindLanguageString(path, "@Text");
		TxtBlkFATriggerLabel.Text = App.FindLanguageString(path, "Trigger", "@Text");
		TxtBxFATriggerValue.Text = App.FindLanguageString(path, "Trigger", "Content");

		TxtBlkBayesianHeader.Text = App.FindLanguageString(LanguageXMLSection, "Bayesian", "@Text");
	}

	/// <summary>
	/// Sets the ContactRow that is loaded in the Info Form
	/// </summary>
	public EmailDataSet.EmailTableRow LoadedRow
	{
		set
		{
			// Clear contents (also sets loadedRow = null)
			ClearContent();

			if (value != null)
			{
				// An invalid row leaves every section collapsed and loadedRow null, just as
				// setting null does.
				if (!EmailDataSet.RowValid(value))
				{
					return;
				}
				loadedRow = value;
				LoadSpamToolInfo(loadedRow);
				LoadBayesian(loadedRow);
			}
		}
	}

	private void LoadSpamToolInfo(EmailDataSet.EmailTableRow row)
	{
		if (!row.IsBlacklistMatchNull())
		{
			TxtBxBlacklistEmailValue.Text = row.From;
			TxtBxBlackListTriggerValue.Text = row.BlacklistMatch;
			GrdBlacklist.Visibility = Visibility.Visible;
		}

		if (!row.IsFriendMatchNull())
		{
			TxtBxFriendEmailValue.Text = row.From;
			TxtBxFriendTriggerValue.Text = row.FriendMatch;
			GrdFriendsList.Visibility = Visibility.Visible;
		}

		// RBLHit holds the IP and the list address, joined by RBLDelimiter. Index 0 is shown as
		// the IP. Index 1 is shown as a list name, or as the raw address when FindNameFromAddress
		// returns null.
		if (!row.IsRBLHitNull() && !string.IsNullOrEmpty(row.RBLHit))
		{
			var splitTrigger = row.RBLHit.Split(EmailClassificationInfo.RBLDelimiter);
			var rblName = OriginOfSpam.FindNameFromAddress(splitTrigger[1]);
			rblName ??= splitTrigger[1];

			TxtBxRBLipValue.Text = splitTrigger[0];
			TxtBxRBLTriggerValue.Text = rblName;
			GrdRBL.Visibility = Visibility.Visible;
		}

		if (row.FirstAlertHit)
		{
			GrdFirstAlert.Visibility = Visibility.Visible;
		}

		// The filter section appears only if GetFilter still finds a filter for the stored key.
		if (!row.IsFilterMatchNull() && !string.IsNullOrEmpty(row.FilterMatch))
		{
			var filter = Filters.GetFilter(row.FilterMatch, out _);
			if (filter is not null)
			{
				TxtBxFilterTriggerValue.Text = filter.Name;
				GrdFilters.Visibility = Visibility.Visible;
			}
		}
	}

	private void LoadBayesian(EmailDataSet.EmailTableRow row)
	{
		// With no debug data, the text is cleared and the Bayesian grid stays collapsed from
		// ClearContent.
		if (row.IsBayesianDebugNull())
		{
			TxtBxBayesianStats.Text = null;
		}
		else
		{
			var bayesDebugXML = new XmlDocument();
			bayesDebugXML.LoadXml(row.BayesianDebug);
			TxtBxBayesianStats.Text = FormatBayesianXML(bayesDebugXML);
			GrdBayesian.Visibility = Visibility.Visible;
		}

		// Using the row to remember a text box's visible email
		if (TxtBxBayesianStats.Tag != row)
		{
			// Remember new row
			TxtBxBayesianStats.Tag = row;
            // unlike most other cases this does not call UpdateLayout() first, which seems to make a difference.
			TxtBxBayesianStats.ScrollToHome();
		}
	}

	public void ClearContent()
	{
		GrdBlacklist.Visibility = Visibility.Collapsed;
		GrdFilters.Visibility = Visibility.Collapsed;
		GrdFirstAlert.Visibility = Visibility.Collapsed;
		GrdFriendsList.Visibility = Visibility.Collapsed;
		GrdRBL.Visibility = Visibility.Collapsed;
		GrdBayesian.Visibility = Visibility.Collapsed;

		// LoadedRow calls ClearContent before LoadBayesian, so this reset makes every load scroll
		// the Bayesian text to the top, even for the same row.
		TxtBxBayesianStats.Tag = null;
		loadedRow = null;
	}

	private void RchTxtBxEmailPreviewPlainText_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
	{
		if (e.Command is RoutedUICommand command)
		{
			var commandName = command.Name;
			if (MailPreview.TextDisplayBlockedCommands.Contains(commandName))
			{
				e.CanExecute = false;
				e.Handled = true;
			}
		}
	}

	private void ReadOnlyTextControl_PreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		// Handling every text input event stops typing into these read-only text boxes.
		e.Handled = true;
	}

	private string FormatBayesianXML(XmlDocument xml)
	{
		var bayesStr = new StringBuilder();
		BayesianXMLToStringRec(xml, bayesStr);
		return bayesStr.ToString();
	}

	/// <summary>
	/// Walks the XML depth-first, and each leaf text node adds one line "ParentName: text". Under a
	/// WORD element, the text is padded to 20 characters and followed by its prob and count
	/// attributes. For example, prob 0.99 and count 3 give "...\tprob=0.99...\toccurrences=3".
	/// Empty elements add nothing.
	/// </summary>
	private void BayesianXMLToStringRec(XmlNode xml, StringBuilder sb)
	{
		if (xml != null)
		{
			if (xml.HasChildNodes)
			{
				foreach (XmlNode child in xml.ChildNodes)
				{
					BayesianXMLToStringRec(child, sb);
				}
			}
			else if (xml.NodeType == XmlNodeType.Text)
			{
				var elementValue = xml.Value;
				if (xml.ParentNode.Name.Equals("WORD"))
				{
					if (xml.ParentNode is XmlElement xmlElement)
					{
						elementValue = $"{elementValue,-20}\t{"prob=" + xmlElement.GetAttribute("prob"),-20}\toccurrences={xmlElement.GetAttribute("count")}";
					}
				}

				sb.AppendLine(xml.ParentNode.Name + ": " + elementValue);
			}
		}
	}
}
