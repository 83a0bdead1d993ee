/*
 * Lets the user pick saved mail filters and export them as formatted XML, either to a file or to
 * the clipboard. The filter and filter-group definitions are read from XML files in the user data
 * directory into filtersList and Groups, and each entry's XML is rebuilt as a string. The list box
 * binds directly to filtersList, so the user's checkbox choices live on the FiltersItem objects
 * themselves. Next joins the checked filters, plus any groups whose name matches a checked filter,
 * into one text that BtnCopy_Click and BtnExport_Click then send out. ClearAll resets the panel to
 * the selection step and reloads both sources.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for ExportFilters.xaml
    /// </summary>
    public partial class ExportFilters : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Pairs of escaped filter name and a rebuilt FilterGroup element; filled by LoadGroups and
        /// matched by name against checked filters in Next.
        /// </summary>
        private List<Tuple<string, string>> Groups;
        /// <summary>
        /// The same list instance serves as the list box's ItemsSource, and each item keeps its
        /// rebuilt Filter element for export.
        /// </summary>
        private List<FiltersItem> filtersList;
        private static readonly string FiltersFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Filters.xml";

        public ExportFilters()
        {
            InitializeComponent();
            filtersList = new List<FiltersItem>();
            Groups = new List<Tuple<string, string>>();
            // WPF refuses to set ItemsSource while Items holds entries, so the collection is
            // emptied first.
            FiltersListBox.Items.Clear();
            FiltersListBox.ItemsSource = filtersList;
            ClearAll();
            BindToLanguage();

            FontFamily templateFontFamily = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            // The semibold face is applied to the three headings only when the main window uses
            // the Inter UI family.
            if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
            {
                TxtBlcFilterSelect.FontFamily = templateFontFamily;
                TxtBlcExportToFile.FontFamily = templateFontFamily;
                TxtBlcExportToClipboard.FontFamily = templateFontFamily;
            }
        }

        /// <summary>
        /// Puts the panel back on the selection step, empties the export text and reloads filters
        /// and groups from disk.
        /// </summary>
        public void ClearAll()
        {
            GrdSelectFilters.Visibility = Visibility.Visible;
            GrdExport.Visibility = Visibility.Collapsed;
            // The selection row takes the star space while the export row shrinks to its content;
            // Next and Back swap these heights.
            GrdRowDefSelectFilters.Height = new GridLength(2, GridUnitType.Star);
            GrdRowDefExportFilters.Height = new GridLength(0, GridUnitType.Auto);
            BtnNext.Visibility = Visibility.Visible;
            BtnBack.Visibility   = Visibility.Collapsed;
            // The default export target is in the common data directory, while filters are read
            // from the user data directory.
            TxtBxFilterPath.Text = App.MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "Filters.xml";
            TxtBxClipboard.Text = "";
            LoadFilters();
            LoadGroups();
        }

        private void LoadGroups()
        {
            string path = "";
            string filterName = "";
            string filterNode = "";
            string group = "";

            Groups.Clear();

            // path stays empty when Filters.xml is missing, so the File.Exists check below returns
            // early and no groups load.
            if (File.Exists(FiltersFile))
            {
                // The groups file is expected to sit in the same directory as Filters.xml.
                path = Path.GetDirectoryName(FiltersFile) + "\\\\" + "FilterGroups.xml";
            }

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                XmlNode xmlRoot = App.GetDocumentFromFile(path).SelectSingleNode("FilterGroups");
                if (xmlRoot != null)
                {
                    foreach (XmlNode xmlFilterGroup in xmlRoot.SelectNodes("FilterGroup"))
                    {
                        filterName = xmlFilterGroup.Attributes["FilterName"].Value;
                        // The attribute values are escaped again because they are spliced into
                        // hand-built XML below. For example, a stored name of a&b becomes a&amp;b
                        // so that PrintXML can still parse it.
                        filterName = XmlString(filterName, true);
                        group = xmlFilterGroup.Attributes["Operator"].Value;
                        group = XmlString(group, true);
                        filterNode = xmlFilterGroup.InnerXml;

                        if (!String.IsNullOrEmpty(filterNode))
                        {
                            // The element is rebuilt with only its two attributes, re-escaped,
                            // around the original inner XML.
                            filterNode = "<FilterGroup FilterName=\"" + filterName + "\" Operator=\"" + group + "\">" + filterNode + "</FilterGroup>";
                        }

                        // A group with an empty name, operator or body is skipped.
                        if (!String.IsNullOrEmpty(filterName) && !String.IsNullOrEmpty(group) && !String.IsNullOrEmpty(filterNode))
                        {
                            Groups.Add(new Tuple<string, string>(filterName, filterNode));
                        }
                    }
                }
            }
            catch
            {
                // Any failure, such as a FilterGroup without one of its attributes, drops every
                // group rather than keeping a partial list.
                Groups.Clear();
            }
        }

        private void LoadFilters()
        {
            // With no filters file the existing list is left as it is.
            if (!File.Exists(FiltersFile)) 
            { 
                return; 
            }
            try
            {
                // filtersList raises no change events, so the source is detached here and
                // reattached after loading to make the list box re-read it.
                FiltersListBox.ItemsSource = null;
                filtersList.Clear();
                XmlNode xmlRoot = App.GetDocumentFromFile(FiltersFile).SelectSingleNode("FilterList");

                if (xmlRoot != null)
                {
                    XmlNodeList Nodes = xmlRoot.SelectNodes("Filter");
                    string filterName;
                    string enabled;
                    FiltersItem itm;
                    // Escaped names already added; when two filters share a name, only the first
                    // one is listed.
                    HashSet<string> filters = new HashSet<string>();

                    foreach (XmlNode xmlFilter in Nodes)
                    {
                        // A filter missing its Name or Enabled attribute fails on its own, and
                        // only that filter is skipped.
                        try
                        {
                            filterName = xmlFilter.Attributes["Name"].Value;
                            filterName = XmlString(filterName, true);
                            enabled = xmlFilter.Attributes["Enabled"].Value;
                            if (!String.IsNullOrEmpty(enabled))
                            {
                                // Lower-casing lets "True" count as checked, and the lower-case
                                // value is what gets written back into the rebuilt element.
                                enabled = enabled.ToLower();
                            }
                            if (!filters.Contains(filterName))
                            {
                                itm = new FiltersItem();
                                itm.Text = filterName;
                                if (enabled == "true")
                                {
                                    itm.IsFilterSelected = true;
                                }
                                else
                                {
                                    itm.IsFilterSelected = false;
                                }
                                string filterNode = xmlFilter.InnerXml;

                                if (!String.IsNullOrEmpty(filterNode))
                                {
                                    // Only the Name and Enabled attributes survive in the rebuilt
                                    // element; an empty body leaves Filter as an empty string.
                                    filterNode = "<Filter Name=\"" + filterName + "\" Enabled=\"" + enabled + "\">" + filterNode + "</Filter>";
                                }
                                itm.Filter = filterNode;
                                filtersList.Add(itm);
                                filters.Add(filterName);
                            }
                        }
                        catch {}
                    }
                }
                FiltersListBox.ItemsSource = filtersList;
            }
            catch
            {
            }
        }      

        private void BindToLanguage()
        {
            string strBaseExpression = "Language/SettingsTab/SpamTools/ExportFilters";
            if (App.MWPMainWindow != null)
            {
                // The headings are set only when a main window exists, but the button captions are
                // always set.
                TxtBlcFilterSelect.Text = App.FindLanguageString(strBaseExpression, "FilterSelect", "@Text").ToUpper();
                TxtBlcExportToFile.Text = App.FindLanguageString(strBaseExpression, "ExportToFile", "@Text").ToUpper();
            }
            BtnBrowse.Content = App.FindLanguageStringUppercase(strBaseExpression, "ButtonBrowse", "@Text");
            if (App.MWPMainWindow != null) 
            {
                TxtBlcExportToClipboard.Text = App.FindLanguageString(strBaseExpression, "ExportToClipboard", "@Text").ToUpper();
            }
            BtnCopy.Content = App.FindLanguageStringUppercase(strBaseExpression, "ButtonCopy", "@Text");
            BtnExport.Content = App.FindLanguageStringUppercase(strBaseExpression, "ButtonExport", "@Text");
        }

        /// <summary>
        /// Builds the same export text as Next but without the filter groups.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            GrdSelectFilters.Visibility = Visibility.Collapsed;
            GrdExport.Visibility = Visibility.Visible;
            GrdRowDefSelectFilters.Height = new GridLength(0, GridUnitType.Auto);
            GrdRowDefExportFilters.Height = new GridLength(2, GridUnitType.Star);
            string filterXML = "";

            if (filtersList.Count > 0)
            {
                foreach (FiltersItem itm in filtersList)
                {
                    if (itm.IsFilterSelected)
                    {
                        filterXML = filterXML + itm.Filter + "\r\n";
                    }
                }
            }

            if (!String.IsNullOrEmpty(filterXML))
            {
                // Adds one root element around the joined fragments so that PrintXML can parse
                // them as a single document.
                filterXML = "<FilterList>" + filterXML + "</FilterList>";
                filterXML = PrintXML(filterXML);
                TxtBxClipboard.Text = filterXML;
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Whenever the dialog is cancelled, fails or returns a path that does not exist, the
            // path already shown is kept.
            string curPath = TxtBxFilterPath.Text;
            string path = "";
            try
            {
                var openFileDlg = new OpenFileDialog();
                bool? result = openFileDlg.ShowDialog();
                if (result.HasValue == true && result.Value == true)
                    {
                    path = openFileDlg.FileName;
                    if (!File.Exists(path))
                    {
                        path = curPath;
                    }
                }
                else
                {
                    path = curPath;
                }
            }
            catch
            {
                path = curPath;
            }
            TxtBxFilterPath.Text = path;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // An empty export text leaves the clipboard untouched.
            if (!String.IsNullOrEmpty(TxtBxClipboard.Text))
            {
                Clipboard.SetText(TxtBxClipboard.Text);
            }
            if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.BtnExportFilters_Click(null, null);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // When the export text is empty nothing is written and the panel still closes.
            if (!String.IsNullOrEmpty(TxtBxClipboard.Text))
            {
                // Writes the XML to the path as typed and overwrites any existing file. An invalid
                // path leaves the panel open so the path can be changed.
                try
                {
                    System.IO.File.WriteAllText(TxtBxFilterPath.Text, TxtBxClipboard.Text);
                }
                catch
                {
                    return;
                }
            }
            if (App.MWPMainWindow != null)
            {
                App.MWPMainWindow.BtnExportFilters_Click(null, null);
                // Hides the export panel in the spam tools settings; the cancel button does the
                // same.
                App.MWPSettings.MWPSpamTools.ExportVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

        /// <summary>
        /// Parses the text as XML and writes it back out indented. Any parse or write failure
        /// returns an empty string instead of throwing.
        /// </summary>
        public static string PrintXML(string xml)
        {
            string result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();
            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(xml);
                writer.Formatting = Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();
                // The stream is rewound so the reader starts at the first written byte.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                result = new StreamReader(mStream).ReadToEnd();
            }
            catch
            { 
            }
            // Close the MemoryStream.
            mStream.Close();
            writer.Close();
            return result;
        }

        /// <summary>
        /// Escapes the markup characters, and in attribute mode also quotes and whitespace, the
        /// latter as character references. For example, with isAttribute true, the text say "hi"
        /// becomes say &amp;quot;hi&amp;quot;.
        /// </summary>
        public static string XmlString(string text, bool isAttribute = false)
        {
            StringBuilder sb = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '&') sb.Append("&amp;");
                else if (isAttribute && c == '\"') sb.Append("&quot;");
                else if (isAttribute && c == '\'') sb.Append("&apos;");
                else if (c == '\n') sb.Append(isAttribute ? "&#xA;" : "\n");
                else if (c == '\r') sb.Append(isAttribute ? "&#xD;" : "\r");
                else if (c == '\t') sb.Append(isAttribute ? "&#x9;" : "\t");
                else if (c < 0x20) return sb.ToString();
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Switches to the export step and builds the text. Checked filters come first, in list
        /// order, wrapped in FilterList; any matching groups follow under FilterGroups.
        /// </summary>
        public void Next()
        {
            GrdSelectFilters.Visibility = Visibility.Collapsed;
            GrdExport.Visibility = Visibility.Visible;
            GrdRowDefSelectFilters.Height = new GridLength(0, GridUnitType.Auto);
            GrdRowDefExportFilters.Height = new GridLength(2, GridUnitType.Star);
            string filterXML = "";
            string groupXML = "";

            if (filtersList.Count > 0)
            {
                foreach (FiltersItem itm in filtersList)
                {
                    if (itm.IsFilterSelected)
                    {
                        filterXML = filterXML + itm.Filter + "\r\n";
                    }
                }
                // A second pass appends the groups in the order of the checked filters, and every
                // group stored under a matching name is included.
                foreach (FiltersItem itm in filtersList)
                {
                    if (itm.IsFilterSelected)
                    {
                        for (int g=0; g<Groups.Count; g++)
                        {
                            // Both names were escaped the same way when loaded, so the comparison
                            // is exact and case-sensitive.
                            if (Groups[g].Item1.Equals(itm.Text))
                            {
                                groupXML = groupXML + Groups[g].Item2 + "\r\n";
                            }
                        }
                   }
                }
            }

            if (!String.IsNullOrEmpty(filterXML))
            {
                filterXML = "<FilterList>" + filterXML + "</FilterList>";
                filterXML = PrintXML(filterXML);
                // Groups are exported only when at least one filter produced text.
                if (!String.IsNullOrEmpty(groupXML))
                {
                    groupXML = "<FilterGroups>" + groupXML + "</FilterGroups>";
                    groupXML = PrintXML(groupXML);
                    // The result is the formatted FilterList, a blank line, then the formatted
                    // FilterGroups and a final line break.
                    filterXML = filterXML + "\r\n\r\n" + groupXML + "\r\n";
                }

                TxtBxClipboard.Text = filterXML;
            }
        }

        /// <summary>
        /// Only the layout changes; the checked filters and the export text stay as they are.
        /// </summary>
        public void Back()
        {
            GrdSelectFilters.Visibility = Visibility.Visible;
            GrdExport.Visibility = Visibility.Collapsed;
            GrdRowDefSelectFilters.Height = new GridLength(2, GridUnitType.Star);
            GrdRowDefExportFilters.Height = new GridLength(0, GridUnitType.Auto);
        }

        private void BtnNext_Click_1(object sender, RoutedEventArgs e)
        {
            // The Next and Back buttons swap so that exactly one of them shows for the current
            // step.
            BtnNext.Visibility = Visibility.Collapsed;
            BtnBack.Visibility = Visibility.Visible;
            Next();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BtnNext.Visibility = Visibility.Visible;
            BtnBack.Visibility = Visibility.Collapsed;
            Back();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.ExportVisible = false;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

        /// <summary>
        /// Applies the main window's display slider value as a uniform layout scale, so the panel
        /// is resized with its layout recomputed.
        /// </summary>
        public void UpdateScale()
        {
            try
            {
                ScaleTransform scale = new ScaleTransform();
                // If the main window or its slider is not available, the exception is swallowed
                // and the previous transform stays.
                double value = App.MWPMainWindow.MWPQuickDisplay.DisplayScaleSlider.Value;
                scale.ScaleX = value;
                scale.ScaleY = value;
                TransformGroup group = new TransformGroup();
                group.Children.Add(scale);
                LayoutRoot.LayoutTransform = group;
            }
            catch {}
        }
    }
}
