/*
 * A WPF control that shows an account's IMAP folder hierarchy as a tree of checkable items. It
 * keeps two trees built side by side: a coded tree holding folder names as stored and written
 * back, and a decoded tree whose labels have modified UTF-7 runs converted to readable text. Only
 * the decoded tree is shown and clicked. Folders are filled either from the account's saved XML or
 * from a server folder listing, and GetFoldersXML copies the checkbox states back onto the coded
 * tree by position before serializing it. While a load runs, enableChangeEvents is false, so
 * FoldersChanged is raised only for later checkbox clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Linq;

namespace MailWasherPro
{
	public partial class ImapFolders : UserControl
	{
		/// <summary>
		/// GetFoldersXML uses these as the root and per-folder element names; the loaders read
		/// child nodes by their Name and Checked attributes, not by element name.
		/// </summary>
		public static readonly string IMAPFoldersElement = "IMAPFolders";
		public static readonly string IMAPFolderItemElement = "Folder";
		private const string LanguageXMLSection = "Language/SettingsTab/EmailAccountSettings/IMAPSettings";

		public event EventHandler FoldersChanged;
		public event MWPEventDelegates.NoArgEventDelegate RefreshFoldersRequest;
		public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

		public bool enableChangeEvents;

		/// <summary>
		/// The two lists are filled in pairs, so index i in one matches index i in the other, down
		/// through every child level; GetFoldersXML and SyncCheckboxes_DecodedToCoded rely on that.
		/// </summary>
		private List<FolderTreeViewItem> codedFoldersTVI;
		private List<FolderTreeViewItem> decodedFoldersTVI;
		/// <summary>
		/// Set by either loader, written as the Delimiter attribute, and used to join the folder
		/// paths that remember checked folders across a server refresh.
		/// </summary>
		private string foldersDelimiter;
		public List<string> SearchSuggestions = new List<string>();
		/// <summary>
		/// Filled by EnumVisual, which adds to it and never clears it.
		/// </summary>
		private List<Visual> visualList = new List<Visual>();

		public ImapFolders()
		{
			InitializeComponent();
			codedFoldersTVI = new List<FolderTreeViewItem>();
			decodedFoldersTVI = new List<FolderTreeViewItem>();
			// A plain List raises no change notifications, so every method that alters these lists
			// calls TVFoldersList.Items.Refresh afterwards.
			TVFoldersList.ItemsSource = decodedFoldersTVI;
			// Change events stay off until a loader finishes, so building the tree does not report
			// changes.
			enableChangeEvents = false;
		}

		/// <summary>
		/// The header is a horizontal panel holding a checkbox, then an icon rectangle and a label;
		/// the styles come from resource lookups.
		/// </summary>
		public class FolderTreeViewItem : TreeViewItem
		{
			public enum IconType
			{
				Inbox,
				SpamFolder,
				Trash,
				Sent,
				Folder
			}

			CheckBox chkBxSelection;
			Rectangle rectIcon;
			Label lblText;

			public FolderTreeViewItem()
			{
				this.chkBxSelection = new CheckBox();
				this.chkBxSelection.VerticalAlignment = System.Windows.VerticalAlignment.Center;
				this.chkBxSelection.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				this.chkBxSelection.Style = this.FindResource("CheckBoxStyle") as Style;
				this.chkBxSelection.Margin = new System.Windows.Thickness(0, 0, 0, 0);
				this.rectIcon = new Rectangle();
				this.rectIcon.Width = 20;
				this.rectIcon.Height = 18;
				this.lblText = new Label();
				this.lblText.Padding = new System.Windows.Thickness(10, 0, 0, 0);
				this.lblText.Style = this.FindResource("LabelStyle") as Style;
				this.lblText.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

				StackPanel spHeader = new StackPanel();
				StackPanel spImageText = new StackPanel();
				spHeader.Orientation = System.Windows.Controls.Orientation.Horizontal;
				spImageText.Orientation = System.Windows.Controls.Orientation.Horizontal;
				spImageText.Margin = new System.Windows.Thickness(0, 0, 0, 0);
				spHeader.Children.Add(this.chkBxSelection);
				spImageText.Children.Add(this.rectIcon);
				spImageText.Children.Add(this.lblText);
				spHeader.Children.Add(spImageText);
				Header = spHeader;
				this.Style = this.FindResource("TreeViewItemStyleIMAPFolders1") as Style;
				this.Margin = new System.Windows.Thickness(0, 5, 0, 0);
			}

			public string HeaderText
			{
				get { return this.lblText.Content.ToString(); }
				set { this.lblText.Content = value; }
			}

			public bool IsChecked
			{
				get { return chkBxSelection.IsChecked.Value; }
				set { chkBxSelection.IsChecked = value; }
			}

			public bool IsCheckEnabled
			{
				set { chkBxSelection.IsEnabled = value; }
			}

			public CheckBox SelectionCheck
			{
				get { return chkBxSelection; }
			}

			public IconType FolderIcon
			{
				set
				{
					// The first lookup uses the enum name as the key, but every branch below
					// replaces it; SpamFolder and Folder fall to the last branch and get the inbox
					// brush.
					Brush resourceBrush = this.FindResource(value.ToString()) as Brush;
					if (value == IconType.Trash)
					{
						resourceBrush = this.FindResource("IMAP_Trash") as Brush;
					}
					else if (value == IconType.Sent)
					{
						resourceBrush = this.FindResource("IMAP_Sent") as Brush;
					}
					else if (value == IconType.Inbox)
					{
						resourceBrush = this.FindResource("IMAP_Inbox") as Brush;
					}
					else
					{
						resourceBrush = this.FindResource("IMAP_Inbox") as Brush;
					}
					// An "as Brush" cast gives null when the resource is not a Brush, and the icon
					// is then filled red.
					if (resourceBrush != null)
					{
						rectIcon.Fill = resourceBrush;
					}
					else
					{
						rectIcon.Fill = Brushes.Red;
					}
				}
			}
		}

		public void BindToLanguageFile()
		{
			LblHeaderInfo.Content = App.FindLanguageString(LanguageXMLSection, "HeaderInfo");
			BtnRefresh.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "RefreshButton", "@Text");
			TxtBlkMessage.Text = App.FindLanguageString(LanguageXMLSection, "NoFoldersMessage");
		}

		/// <summary>
		/// The idle checkbox is always cleared, then enabled only if the server supports it.
		/// </summary>
		public void SetIdleSupport(bool supported)
		{
			ChkBxIdle.IsChecked = false;
			ChkBxIdle.IsEnabled = supported;
		}

		public bool EnableChangeEvents
		{
			get { return enableChangeEvents; }
			set { enableChangeEvents = value; }
		}

		public void SetErrorMessageState(bool show)
		{
			if (show)
			{
				StkPnlError.Visibility = Visibility.Visible;
			}
			else
			{
				// Collapsed rather than Hidden, so the error panel takes no layout space.
				StkPnlError.Visibility = Visibility.Collapsed;
			}
		}

		public void ClearFolderList()
		{
			codedFoldersTVI.Clear();
			decodedFoldersTVI.Clear();
			TVFoldersList.Items.Refresh();
		}

		/// <summary>
		/// Returns false only when the account has no IMAPFolders node; both lists are still
		/// cleared, so the tree then shows empty. Each root child gives one coded item and one
		/// decoded item, and both builders skip the same nodes, so the two lists stay paired.
		/// </summary>
		public bool LoadFoldersFromAccount(EmailAccount account)
		{
			enableChangeEvents = false;
			bool loadSuccessValue = false;
			FolderTreeViewItem folderItem;
			XmlNode foldersItem;
			codedFoldersTVI.Clear();
			decodedFoldersTVI.Clear();
			foldersItem = account.IMAPFolders;
			if (foldersItem != null)
			{
				XmlNode delimiterItem;
				delimiterItem = foldersItem.Attributes.GetNamedItem("Delimiter");
				if (delimiterItem != null)
				{
					this.foldersDelimiter = delimiterItem.InnerText;
				}
				else
				{
					// "/" is the fallback when the saved XML has no Delimiter attribute.
					this.foldersDelimiter = "/";
				}
				foreach (XmlNode folderElement in foldersItem.ChildNodes)
				{
					folderItem = LoadFoldersFromXMLRecCoded(folderElement);
					if (folderItem != null)
					{
						codedFoldersTVI.Add(folderItem);
					}
					folderItem = LoadFoldersFromXMLRecDecoded(folderElement);
					if (folderItem != null)
					{
						decodedFoldersTVI.Add(folderItem);
					}
				}
				loadSuccessValue = true;
			}
			TVFoldersList.Items.Refresh();
			enableChangeEvents = true;
			return loadSuccessValue;
		}

		/// <summary>
		/// Finds each run that starts at '&amp;' and ends at a closing '-'. Inputs shorter than
		/// three characters give an empty array. For example, "x&amp;ABC-yz" gives ["&amp;ABC-"]:
		/// the scan starts at index 1, and the '-' at index 5 is followed by 'y', with index 6
		/// below length-1.
		/// </summary>
		private string[] SplitEncodedFolderNameToWords(string encodedFolderName)
		{
			string[] words = new string[0];
			List<string> wordsList = new List<string>();
			string word = "";
			string inputString = encodedFolderName;
			if (encodedFolderName.Length < 3)
			{
				return words;
			}

			for (int i = 0; i < inputString.Length; i++)
			{
				// An '&' in the last position cannot start a run.
				if (inputString[i] == '&' && i + 1 < inputString.Length)
				{
					word = "";
					for (int z = i; z < inputString.Length; z++)
					{
						word += inputString[z].ToString();
						// A '-' at the very end closes the run only if the run has no space;
						// otherwise the loop ends and the run is dropped. An earlier '-' closes it
						// only when the next character is not '-', that character is not the last
						// one, and the run has no space.
						if ((inputString[z] == '-'))
						{
							if (z == inputString.Length - 1)
							{
								if (word.IndexOf(' ') != -1)
								{
									continue;
								}
								wordsList.Add(word);
								word = "";
								break;
							}
							else if ((z + 1 < inputString.Length - 1) && inputString[z + 1] != '-'
								&& word.Length > 0 && word.IndexOf(' ') == -1)
							{
								wordsList.Add(word);
								word = "";
								break;
							}
						}
					}

				}
			}
			if (wordsList.Count > 0)
			{
				words = wordsList.ToArray();
			}
			return words;
		}

		/// <summary>
		/// Converts each '&amp;'…'-' run found by SplitEncodedFolderNameToWords and then turns
		/// every "&amp;-" into a plain '&amp;'. For example, "R&amp;-D" yields no runs, because its
		/// '-' is followed only by the final 'D', and it becomes "R&amp;D" at the last step.
		/// </summary>
		private string decodeString(string utfString)
		{
			string outputStr = utfString;
			// Short names, and names without '&', skip the run decoding but still get the "&-"
			// replacement below.
			if (utfString.Length > 3 && utfString.IndexOf("&") > -1)
			{
				outputStr = utfString;
				string[] words = SplitEncodedFolderNameToWords(outputStr);
				foreach (string word in words)
				{
					if (word.Length > 3 && word[0] == '&' && word[word.Length - 1] == '-')
					{
						string sourceStr = word;
						sourceStr = sourceStr.Trim();
						string trimmedSourceStr = word;
						trimmedSourceStr = trimmedSourceStr.Trim();
						// IMAP's modified UTF-7 uses ',' where standard UTF-7 base64 uses '/', and
						// '&' where it uses '+'; these two replacements map the run onto the
						// alphabet System.Text.Encoding.UTF7 expects.
						if (sourceStr.IndexOf(',') > -1)
						{
							sourceStr = sourceStr.Replace(',', '/');
						}
						string resultString = word;
						sourceStr = sourceStr.Replace("&", "+");
						Encoding sourceEncoding = System.Text.Encoding.UTF7;
						Encoding destinationEncoding = System.Text.Encoding.UTF8;
						
						// Encoding to UTF-7 and converting to UTF-8 gives back the same ASCII
						// characters as bytes. The base64 run is therefore actually decoded by the
						// UTF-7 GetString on the last line.
						byte[] sourceBytes = sourceEncoding.GetBytes(sourceStr);
						byte[] destinationBytes = Encoding.Convert(sourceEncoding, destinationEncoding, sourceBytes);
						resultString = sourceEncoding.GetString(destinationBytes);
						// The trimmed run is replaced when present; otherwise the untrimmed one
						// is.
						if (outputStr.IndexOf(trimmedSourceStr) > -1)
							outputStr = outputStr.Replace(trimmedSourceStr, resultString);
						else if (outputStr.IndexOf(word) > -1)
							outputStr = outputStr.Replace(word, resultString);
						
					}
				}
			}
			outputStr = outputStr.Replace("&-", "&");
			if ( !utfString.Equals(outputStr))
			{
				return outputStr;
			}
			return utfString;
		}

		/// <summary>
		/// A node needs both a Name and a Checked attribute; otherwise it and its whole subtree are
		/// skipped. A Checked value that fails to parse counts as false. Names are kept exactly as
		/// saved.
		/// </summary>
		private FolderTreeViewItem LoadFoldersFromXMLRecCoded(XmlNode node)
		{
			XmlAttributeCollection attributesList;
			XmlAttribute nameAttrib, selectedAttrib;
			attributesList = node.Attributes;
			nameAttrib = attributesList["Name"];
			selectedAttrib = attributesList["Checked"];
			if (nameAttrib != null && selectedAttrib != null)
			{
				bool selected;
				bool.TryParse(selectedAttrib.Value, out selected);
				// The saved Checked value is applied after CreateFolderItem, so it overrides
				// defaults such as Inbox being checked.
				FolderTreeViewItem item = CreateFolderItem(nameAttrib.Value);
				item.IsChecked = selected;

				foreach (XmlNode childNode in node.ChildNodes)
				{
					FolderTreeViewItem childItem = LoadFoldersFromXMLRecCoded(childNode);
					if (childItem != null)
					{
						item.Items.Add(childItem);
					}
				}
				return item;
			}
			return null;
		}

		/// <summary>
		/// Mirrors LoadFoldersFromXMLRecCoded node for node, so both trees get the same shape, but
		/// each label is passed through decodeString.
		/// </summary>
		private FolderTreeViewItem LoadFoldersFromXMLRecDecoded(XmlNode node)
		{
			XmlAttributeCollection attributesList;
			XmlAttribute nameAttrib, selectedAttrib;
			attributesList = node.Attributes;
			nameAttrib = attributesList["Name"];
			selectedAttrib = attributesList["Checked"];
			if (nameAttrib != null && selectedAttrib != null)
			{
				bool selected;
				bool.TryParse(selectedAttrib.Value, out selected);
				// CreateFolderItem still sees the raw name, so icon and default-check choices are
				// made from it before the label is decoded.
				FolderTreeViewItem item = CreateFolderItem(nameAttrib.Value);
				item.HeaderText = decodeString(item.HeaderText);
				item.IsChecked = selected;

				foreach (XmlNode childNode in node.ChildNodes)
				{
					FolderTreeViewItem childItem = LoadFoldersFromXMLRecDecoded(childNode);
					if (childItem != null)
					{
						childItem.HeaderText = decodeString(childItem.HeaderText);
						item.Items.Add(childItem);
					}
				}
				return item;
			}
			return null;
		}

		/// <summary>
		/// Pairs children by index and recurses, copying the decoded tree's checkbox states onto
		/// the coded tree. This depends on both trees having been built in the same order.
		/// </summary>
		private void SyncCheckboxes_DecodedToCoded(FolderTreeViewItem decodedItem, FolderTreeViewItem codedItem)
		{
			if (decodedItem == null || codedItem == null)
			{
				return;
			}

			codedItem.IsChecked = decodedItem.IsChecked;

			for (int i = 0; i < decodedItem.Items.Count; i++)
			{
				if (i <= codedItem.Items.Count)
				{
					SyncCheckboxes_DecodedToCoded((FolderTreeViewItem)decodedItem.Items[i], (FolderTreeViewItem)codedItem.Items[i]);
				}
			}
		}


		/// <summary>
		/// The user clicks only the decoded tree, so its states are synced onto the coded tree
		/// before the coded names are serialized. The root index i must exist in both lists.
		/// </summary>
		public XmlDocument GetFoldersXML()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement(IMAPFoldersElement);
			XmlElement folderElem = null;
			root.SetAttribute("Delimiter", this.foldersDelimiter);

			for (int i = 0; i < codedFoldersTVI.Count; i++)
			{
				SyncCheckboxes_DecodedToCoded(this.decodedFoldersTVI[i], this.codedFoldersTVI[i]);
				folderElem = CreateFolderElementRec(doc, this.codedFoldersTVI[i]);
				if (folderElem != null)
				{
					root.AppendChild(folderElem);
				}
			}
			doc.AppendChild(root);
			return doc;
		}

		private XmlElement CreateFolderElementRec(XmlDocument doc, FolderTreeViewItem folder)
		{
			if (doc != null && folder != null)
			{
				XmlElement folderElem = doc.CreateElement(IMAPFolderItemElement);
				// bool.ToString writes "True" or "False", which the loaders' bool.TryParse reads
				// back.
				folderElem.SetAttribute("Checked", folder.IsChecked.ToString());
				folderElem.SetAttribute("Name", folder.HeaderText);
				XmlElement childElem = null;
				foreach (FolderTreeViewItem childFolder in folder.Items)
				{
					childElem = CreateFolderElementRec(doc, childFolder);
					if (childElem != null)
					{
						folderElem.AppendChild(childElem);
					}
				}
				return folderElem;
			}
			return null;
		}

		/// <summary>
		/// Rebuilds both trees from a folder listing and keeps the checks the user had made.
		/// Checked paths are collected first, from the old decoded tree and with the old delimiter,
		/// because both lists are cleared next.
		/// </summary>
		public void LoadFoldersFromServer(XmlDocument doc)
		{
			EnableChangeEvents = false;

			// Save checked folder names
			var checkedFolderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			SaveCheckedFolderStates(decodedFoldersTVI, string.Empty, checkedFolderPaths);

			this.codedFoldersTVI.Clear();
			this.decodedFoldersTVI.Clear();
			
			// Each child's InnerText is one listing line that ends with a delimiter token and a
			// folder name, either of which may be quoted.
			XmlNodeList docNodes = doc.DocumentElement.ChildNodes;
			string delimiter = null;
			string folder = null;
			var folderList = new List<string>();

			foreach (XmlNode node in docNodes) {
				folder = node.InnerText;
				App.LogInfo("Found folder: " + folder);
				if (!string.IsNullOrEmpty(folder)) 
				{
					int length = folder.Length;
					// The delimiter is taken from the first line where it can be found. For
					// example, with (\HasNoChildren) "/" "Sent Items", index is the space before
					// the opening quote of the name and lastSpace is the space before "/". The
					// substring is then "/" with its quotes, and Trim removes them.
					if (delimiter == null) {
						int index;
						int lastSpace;
						//look for the spaces around the delimiter
						if (folder[length - 1] == '"')
						{
							int index2 = folder.LastIndexOf('"', length - 2);
							index = folder.LastIndexOf(' ', index2 == -1 ?
								length - 1 : index2);
						}
						else {
							index = folder.LastIndexOf(' ');
						}

						lastSpace = folder.LastIndexOf(' ', index == -1 ?
							length - 1 : index - 1);
						if (index > -1 && lastSpace > -1)
						{
							lastSpace++;
							delimiter = folder.Substring(lastSpace, index - lastSpace).Trim('\"');
						}
					}
					// Extract out only the folder name
					if (folder[length - 1] == '"')
					{
						// A quoted name is the text between the last two quotes, so it may contain
						// spaces; an unquoted name is whatever follows the last space.
						int index = folder.LastIndexOf('"', length - 2);
						if (index > -1) {
							index++;
							folder = folder.Substring(index, length - 1 - index);
						}
					}
					else {
						folder = folder.Substring(folder.LastIndexOf(' ') + 1);
					}
					folderList.Add(folder);
				}
			}
			// With no delimiter found, nothing is added and the tree stays empty.
			if (delimiter != null)
			{
				this.foldersDelimiter = delimiter;
				foreach (string listedFolder in folderList) {
					IList currentCodedFolderSet = codedFoldersTVI;
					IList currentDecodedFolderSet = decodedFoldersTVI;
					// RemoveEmptyEntries drops the empty pieces left by leading, trailing or
					// doubled delimiters.
					string[] pathEntries = listedFolder.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
					// Decoded path used to look up a previous checkbox selection.
					string currentPath = string.Empty;
					foreach (string currentFolderPath in pathEntries)
					{
						string currentDecodedFolderPath = decodeString(currentFolderPath);
						// The coded (saved) name keeps a plain '&', as the rules list and the engine read it.
						string currentCodedFolderPath = currentFolderPath.Replace("&-", "&");
						// For example, "Archive/Clients" gives the paths "Archive" and then
						// "Archive/Clients". These are matched against the saved set, which
						// ignores case.
						currentPath = string.IsNullOrEmpty(currentPath) ? currentDecodedFolderPath : currentPath + delimiter + currentDecodedFolderPath;
						// Looking up each level first lets folders that share a parent, such as
						// A/B and A/C, share one "A" node in both trees.
						FolderTreeViewItem codedItem = FindFolder(currentCodedFolderSet, currentCodedFolderPath);
						FolderTreeViewItem decodedItem = FindFolder(currentDecodedFolderSet, currentDecodedFolderPath);
						// The restore below only sets items checked. Items that were unchecked
						// keep whatever default CreateFolderItem gives them.
						if (codedItem == null)
						{
							//This is a new folder node that is not in the TV list.
							codedItem = CreateFolderItem(currentCodedFolderPath);
							currentCodedFolderSet.Add(codedItem);
							decodedItem = CreateFolderItem(currentDecodedFolderPath);
							if (checkedFolderPaths.Contains(currentPath))
							{
								//This folder was checked before, place the previous checked state in both the Coded and Decoded TV structure.
								decodedItem.IsChecked = true;
								codedItem.IsChecked = true;
							}
							currentDecodedFolderSet.Add(decodedItem);
						}
						// Descend one level in both trees for the next path piece.
						currentCodedFolderSet = codedItem.Items;
						currentDecodedFolderSet = decodedItem.Items;
					}
				}
			}
			TVFoldersList.Items.Refresh();
			EnableChangeEvents = true;
		}

		// Records the path of each folder that is checked
		private void SaveCheckedFolderStates(IList folderItems, string parentPath, HashSet<string> checkedFolderPaths)
		{
			if (folderItems == null)
				return;

			foreach (object item in folderItems)
			{
				// Entries that are not FolderTreeViewItem are ignored.
				if (item is FolderTreeViewItem folder)
				{
					var folderName = folder.HeaderText ?? string.Empty;
					// Paths are joined with the current foldersDelimiter, or "/" when it is empty,
					// so they match the paths LoadFoldersFromServer builds once the new delimiter
					// equals the old one.
					var path = string.IsNullOrEmpty(parentPath) ? folderName : parentPath + (string.IsNullOrEmpty(foldersDelimiter) ? "/" : foldersDelimiter) + folderName;

					if (folder.IsChecked)
						checkedFolderPaths.Add(path);

					if (folder.Items != null && folder.Items.Count > 0)
						SaveCheckedFolderStates(folder.Items, path, checkedFolderPaths);
				}
			}
		}

		/// <summary>
		/// Sets the label, hooks the checkbox click and picks an icon and default state by name,
		/// ignoring case under the current culture. A folder named Inbox is checked, expanded and
		/// locked so it cannot be unchecked.
		/// </summary>
		private FolderTreeViewItem CreateFolderItem(string name)
		{
			FolderTreeViewItem item = new FolderTreeViewItem();
			item.HeaderText = name;
			item.SelectionCheck.Click += new RoutedEventHandler(FolderCheckChanged);
			if (string.Equals(name, "Inbox", StringComparison.CurrentCultureIgnoreCase))
			{
				item.FolderIcon = FolderTreeViewItem.IconType.Inbox;
				item.IsChecked = true;
				item.IsExpanded = true;
				item.IsCheckEnabled = false;
			}
			else if (string.Equals(name, "Sent", StringComparison.CurrentCultureIgnoreCase))
			{
				item.FolderIcon = FolderTreeViewItem.IconType.Sent;
			}
			else if (string.Equals(name, "Spam", StringComparison.CurrentCultureIgnoreCase)
				|| name.StartsWith("Junk", StringComparison.CurrentCultureIgnoreCase)
				|| name.StartsWith("Bulk", StringComparison.CurrentCultureIgnoreCase)
				|| name.EndsWith("Spam", StringComparison.CurrentCultureIgnoreCase))
			{
				item.FolderIcon = FolderTreeViewItem.IconType.SpamFolder;
				if (item.Parent == null)
				{
					bool checkJunkFolder = false;
					try {
						// If any link in this settings chain is missing, the spam-like folder
						// starts unchecked; it also starts unchecked when reading the option
						// throws.
						if (App.MWPMainWindow?.MWPSettingsNav?.MWPGeneralSettings?.MWPCheckMail?.ChkBxJunkOption != null)
						{
							checkJunkFolder = App.MWPMainWindow.MWPSettingsNav.MWPGeneralSettings.MWPCheckMail.ChkBxJunkOption.IsChecked ?? false;
						}
					}
					catch (Exception ex) {
						App.LogExceptionError(ex);
					}
					item.IsChecked = checkJunkFolder;
					item.IsExpanded = false;
					item.IsCheckEnabled = true;
				}
			}
			else if (string.Equals(name, "Trash", StringComparison.CurrentCultureIgnoreCase))
			{
				item.FolderIcon = FolderTreeViewItem.IconType.Trash;
			}
			else
			{
				item.FolderIcon = FolderTreeViewItem.IconType.Folder;
			}
			return item;
		}

		/// <summary>
		/// Click is raised by user interaction, not by code setting IsChecked, so loaders that set
		/// checks do not fire this; the flag also blocks it while a load runs.
		/// </summary>
		private void FolderCheckChanged(object sender, RoutedEventArgs e)
		{
			if (enableChangeEvents)
			{
				if (FoldersChanged != null)
				{
					FoldersChanged(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Compares names with case-sensitive ordinal equality and returns the first match. This
		/// differs from the checked-path set, which ignores case.
		/// </summary>
		private FolderTreeViewItem FindFolder(IList folders, string name)
		{
			foreach (FolderTreeViewItem folder in folders)
			{
				if (folder.HeaderText.Equals(name))
				{
					return folder;
				}
			}
			return null;
		}

		/// <summary>
		/// The refresh itself is handled by whatever subscribes to RefreshFoldersRequest; this only
		/// raises it.
		/// </summary>
		private void BtnRefresh_Click(object sender, RoutedEventArgs e)
		{
			if (RefreshFoldersRequest != null)
			{
				RefreshFoldersRequest(this);
			}
		}

		private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
		{
			if (UpdateHelpInfo != null)
			{
				UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
			}
		}

		private void DefaultHelpInfo(object sender, System.Windows.Input.MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
		}
		private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
		}
		private void BtnRefresh_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RefreshButton", "Help"), false);
		}
		/// <summary>
		/// Unlike mouse-over, keyboard focus passes setAsDefault as true, so the help text stays as
		/// the default.
		/// </summary>
		private void BtnRefresh_GotFocus(object sender, RoutedEventArgs e)
		{
			InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "RefreshButton", "Help"), true);
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			
		}

		/// <summary>
		/// Adds every descendant visual depth-first to visualList; any exception during the walk is
		/// swallowed, leaving whatever was already added.
		/// </summary>
		private void EnumVisual(Visual myVisual)
		{
			try
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
				{
					Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
					visualList.Add(childVisual);
					EnumVisual(childVisual);
				}
			}
			catch
			{

			}
		}

		public void UpdateSearchSuggestions()
		{

		}
	}
}
