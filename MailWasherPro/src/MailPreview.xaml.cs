using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MailWasherPro.Data;
using MailWasherPro.SettingsControls.SpamTools;
using MailWasherPro.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MailWasherPro
{
    /// <summary>
    /// The preview pane of a mail grid: the message header with its action buttons, and one tab
    /// each for the general info, the HTML body (without and with remote images), the plain text,
    /// the source and the spam evaluation.
    /// </summary>
    public partial class MailPreview : UserControl
    {
        private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/Tabs";

        public enum PreviewTab { GeneralInfo, HTML, HTMLWI, PlainText, Source, Evaluation }

        /// <summary>
        /// Names of the commands that would change text; read-only text boxes refuse them so
        /// their links stay clickable.
        /// </summary>
        public static readonly HashSet<string> TextDisplayBlockedCommands = new HashSet<string>
        {
            "Cut", "Paste", "Delete", "Undo", "Redo", "Backspace", "DeleteNextWord", "DeletePreviousWord",
            "EnterParagraphBreak", "EnterLineBreak", "TabForward", "TabBackward", "ToggleBold", "ToggleItalic",
            "ToggleUnderline", "ToggleSubscript", "ToggleSuperscript", "IncreaseFontSize", "DecreaseFontSize",
            "ToggleBullets", "ToggleNumbering", "IncreaseIndentation", "DecreaseIndentation", "AlignLeft",
            "AlignCenter", "AlignRight", "AlignJustify", "ToggleInsert", "CorrectSpellingError"
        };

        private static int maxMailToLength = 500;

        /// <summary>
        /// The longest mailto link kept from a message; longer ones are cut to this length.
        /// </summary>
        public static int MaxMailToLength
        {
            get { return maxMailToLength; }
            set { maxMailToLength = value; }
        }

        private static readonly Regex anchorRegex = new Regex(@"<a\b[^>]*?\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))[^>]*>(.*?)</a\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex tagRegex = new Regex(@"<[^>]*>", RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Replaces each HTML link with a "[$text;address]" marker, which survives the conversion
        /// to text and which the general info tab lists as a link.
        /// </summary>
        public static string ParseHREFLinks(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            return anchorRegex.Replace(html, match =>
            {
                string address = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                address = WebUtility.HtmlDecode(address).Trim();
                if (address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && address.Length > maxMailToLength)
                {
                    address = address.Substring(0, maxMailToLength);
                }
                string text = WebUtility.HtmlDecode(tagRegex.Replace(match.Groups[4].Value, " "));
                text = Regex.Replace(text, @"[\s;\]]+", " ").Trim();
                address = address.Replace(";", "%3B").Replace("]", "%5D");
                return "[$" + text + ";" + address + "]";
            });
        }

        public event MWPEventDelegates.NoArgEventDelegate NextEmailRequest;
        public event MWPEventDelegates.NoArgEventDelegate PreviousEmailRequest;

        /// <summary>
        /// The filter rules whose matches are marked in the source, with FilterColour.
        /// </summary>
        public ObservableCollection<ListBoxItem> ruleItems = new ObservableCollection<ListBoxItem>();

        private static Task<CoreWebView2Environment> webViewEnvironment;
        private readonly Dictionary<WebView2, Task> webViewReady = new Dictionary<WebView2, Task>();

        private EmailDataSet.EmailTableRow loadedRow;
        private PreviewTab selectedTab = PreviewTab.HTML;
        private PreviewTab previousTab = PreviewTab.HTML;
        private bool canLoadContent = true;
        private bool useAltEvaluationPreview;
        private bool showEvaluationPreview = true;
        private int loadVersion;
        private string source, htmlBody, textBody;
        /// <summary>The listed words the profanity filter found to blur, null for none.</summary>
        private List<string> profaneWords;
        private string filterColour;

        public MailPreview()
        {
            InitializeComponent();
            MWPPreviewEvaluation.CloseRequest += MWPPreviewEvaluation_CloseRequest;
            ShowSelectedTab();
        }

        public void BindToLanguageFile()
        {
            LblGeneralInfo.Text = App.FindLanguageString(LanguageXMLSection, "GeneralInfo", "@Text");
            LblHTML.Text = App.FindLanguageString(LanguageXMLSection, "HTML", "@Text");
            LblHTMLWI.Text = App.FindLanguageString(LanguageXMLSection, "HTMLWithImages", "@Text");
            LblPlainText.Text = App.FindLanguageString(LanguageXMLSection, "PlainText", "@Text");
            LblSourceView.Text = App.FindLanguageString(LanguageXMLSection, "Source", "@Text");
            LblEvaluation.Text = App.FindLanguageString(LanguageXMLSection, "Evaluation", "@Text");
            BtnPrevious.ToolTip = App.FindLanguageString(LanguageXMLSection, "PreviousEmail", "@ToolTip");
            BtnNext.ToolTip = App.FindLanguageString(LanguageXMLSection, "NextEmail", "@ToolTip");

            MWPEmailHeaderInfo.BindToLanguageFile();
            MWPInfoTabContent.BindToLanguageFile();
            MWPPreviewEvaluation.BindToLanguageFile();
            MWPInfoTabSpamTools.BindToLanguageFile();
        }

        #region Properties

        /// <summary>
        /// The message shown. Setting it refreshes the header and the evaluation, and the content
        /// while content may load; null clears the pane.
        /// </summary>
        public EmailDataSet.EmailTableRow LoadedRow
        {
            get { return loadedRow; }
            set
            {
                loadedRow = value;
                if (!EmailDataSet.RowValid(value))
                {
                    loadedRow = null;
                    MWPEmailHeaderInfo.ClearInfo();
                    RectClassification.Fill = null;
                    RefreshEvaluation();
                    ClearContent();
                    return;
                }
                RefreshHeader();
                UpdateMailPreviewHeaderColours();
                RefreshEvaluation();
                if (canLoadContent)
                {
                    RefreshContent(false);
                }
            }
        }

        public PreviewTab SelectedTab
        {
            get { return selectedTab; }
            set
            {
                if (value != selectedTab)
                {
                    previousTab = selectedTab;
                    selectedTab = value;
                    ShowSelectedTab();
                }
            }
        }

        /// <summary>
        /// While false, the content tabs are not loaded (the grid shows its loading panel
        /// instead); the grid refreshes the content when it sets this back.
        /// </summary>
        public bool CanLoadContent
        {
            get { return canLoadContent; }
            set { canLoadContent = value; }
        }

        public bool ForceCollapseLabels
        {
            set { MWPEmailHeaderInfo.ForceCollapseLabels = value; }
        }

        public bool IsBounceVisible
        {
            set { MWPEmailHeaderInfo.IsBounceVisible = value; }
        }

        /// <summary>
        /// Whether the header fields (subject, from, to, date) are shown above the tabs.
        /// </summary>
        public bool ShowEmailHeader
        {
            get { return MWPEmailHeaderInfo.ShowEmailHeader; }
            set { MWPEmailHeaderInfo.ShowEmailHeader = value; }
        }

        public bool ShowActionButtons
        {
            get { return MWPEmailHeaderInfo.ShowActionButtons; }
            set { MWPEmailHeaderInfo.ShowActionButtons = value; }
        }

        /// <summary>
        /// Whether the evaluation tab is offered. Hiding it while it is shown goes back to the tab
        /// shown before.
        /// </summary>
        public bool ShowEvaluationPreview
        {
            get { return showEvaluationPreview; }
            set
            {
                showEvaluationPreview = value;
                brdEvaluation.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (!value && selectedTab == PreviewTab.Evaluation)
                {
                    SelectedTab = previousTab == PreviewTab.Evaluation ? PreviewTab.HTML : previousTab;
                }
            }
        }

        /// <summary>
        /// The narrow (vertical) layout shows the spam tool results as a list in the evaluation
        /// tab instead of the evaluation summary.
        /// </summary>
        public bool UseAltEvaluationPreview
        {
            set
            {
                useAltEvaluationPreview = value;
                RefreshEvaluation();
                ShowSelectedTab();
            }
        }

        /// <summary>
        /// Height of the header and the tab strip above the content.
        /// </summary>
        public double HeaderInfoHeight
        {
            get { return MWPEmailHeaderInfo.ActualHeight + RectClassification.ActualHeight + GrdTabs.ActualHeight; }
        }

        /// <summary>
        /// Colour (as text, e.g. "#FFFF0000") that marks the rule matches in the source.
        /// </summary>
        public string FilterColour
        {
            set { filterColour = value; }
        }

        #endregion

        #region Refresh

        public void RefreshHeader()
        {
            if (EmailDataSet.RowValid(loadedRow))
            {
                MWPEmailHeaderInfo.LoadEmail(loadedRow);
            }
        }

        /// <summary>
        /// Colours the strip under the header by the message's classification.
        /// </summary>
        public void UpdateMailPreviewHeaderColours()
        {
            if (!EmailDataSet.RowValid(loadedRow))
            {
                return;
            }
            if (string.Equals(loadedRow.SpamFlag, "Spam"))
            {
                RectClassification.Fill = GridColours.SelectedSpamBrush;
            }
            else if (string.Equals(loadedRow.SpamFlag, "Good"))
            {
                RectClassification.Fill = GridColours.SelectedGoodBrush;
            }
            else
            {
                RectClassification.Fill = GridColours.SelectedUndeterminedBrush;
            }
        }

        public void RefreshEvaluation()
        {
            if (EmailDataSet.RowValid(loadedRow))
            {
                if (useAltEvaluationPreview)
                {
                    MWPInfoTabSpamTools.LoadedRow = loadedRow;
                }
                else
                {
                    MWPPreviewEvaluation.LoadEmail(loadedRow);
                }
            }
            else
            {
                MWPPreviewEvaluation.ClearInfo();
                MWPInfoTabSpamTools.ClearContent();
            }
        }

        /// <summary>
        /// Reads the message source from the cache on a pool thread and fills the content tabs.
        /// A newer refresh makes an older one drop its result.
        /// </summary>
        public void RefreshContent(bool preserveScroll)
        {
            EmailDataSet.EmailTableRow row = loadedRow;
            int version = Interlocked.Increment(ref loadVersion);
            if (!EmailDataSet.RowValid(row))
            {
                ClearContent();
                return;
            }
            MWPInfoTabContent.LoadedRow = row;
            string uid = row.Uid;
            string accountID = row.AccountID;
            double plainOffset = preserveScroll ? TxtBxPlainText.VerticalOffset : 0;
            double sourceOffset = preserveScroll ? RchTxtBxSource.VerticalOffset : 0;

            ThreadPool.QueueUserWorkItem(state =>
            {
                string rawSource = null, html = null, text = null;
                try
                {
                    rawSource = App.MailAPI.GetCachedEmail(uid, accountID);
                    if (!string.IsNullOrWhiteSpace(rawSource) && !rawSource.StartsWith("<EXCEPTION>"))
                    {
                        EAGetMail.Mail mail = new EAGetMail.Mail(App.EAGetMailKey);
                        mail.Load(Encoding.Default.GetBytes(rawSource));
                        html = mail.HtmlBody;
                        text = mail.TextBody;
                        if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(html))
                        {
                            text = HTMLToText.ConvertHtml(html);
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }

                if (Dispatcher.HasShutdownStarted)
                {
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    if (version != loadVersion)
                    {
                        return;
                    }
                    source = rawSource ?? "";
                    htmlBody = html;
                    textBody = text ?? "";
                    profaneWords = FindProfaneWords(textBody);
                    TxtBxPlainText.Effect = RchTxtBxSource.Effect = profaneWords != null && ProfanityFilter.RadEmail ? new BlurEffect() : null;
                    TxtBxPlainText.Text = textBody;
                    TxtBxPlainText.ScrollToVerticalOffset(plainOffset);
                    FillSource();
                    RchTxtBxSource.ScrollToVerticalOffset(sourceOffset);
                    ShowHtml(webView, false);
                    ShowHtml(webViewWI, true);
                });
            });
        }

        /// <summary>
        /// Empties the content tabs; the header and evaluation stay.
        /// </summary>
        public void ClearContent()
        {
            Interlocked.Increment(ref loadVersion);
            source = htmlBody = null;
            textBody = "";
            MWPInfoTabContent.ClearContent();
            TxtBxPlainText.Clear();
            RchTxtBxSource.Document.Blocks.Clear();
            foreach (WebView2 view in new WebView2[] { webView, webViewWI })
            {
                if (view.CoreWebView2 != null)
                {
                    view.CoreWebView2.Navigate("about:blank");
                }
            }
        }

        /// <summary>
        /// Shows the source, with every match of the plain text and regular expression rules in
        /// ruleItems marked in FilterColour.
        /// </summary>
        private void FillSource()
        {
            RchTxtBxSource.Document.Blocks.Clear();
            if (string.IsNullOrEmpty(source))
            {
                return;
            }
            bool[] marked = new bool[source.Length];
            foreach (ListBoxItem item in ruleItems)
            {
                FilterSettings.RulesListItem rule = item as FilterSettings.RulesListItem;
                if (rule == null || string.IsNullOrEmpty(rule.Expression))
                {
                    continue;
                }
                try
                {
                    string pattern = rule.RuleType == FilterRule.RuleTypes.RegEx ? rule.Expression
                        : rule.RuleType == FilterRule.RuleTypes.PlainText ? Regex.Escape(rule.Expression) : null;
                    if (pattern == null)
                    {
                        continue;
                    }
                    foreach (Match match in Regex.Matches(source, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500)))
                    {
                        for (int i = match.Index; i < match.Index + match.Length; i++)
                        {
                            marked[i] = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
            }

            Brush markBrush = null;
            try
            {
                markBrush = string.IsNullOrEmpty(filterColour) ? Brushes.Yellow : (Brush)new BrushConverter().ConvertFromString(filterColour);
            }
            catch (FormatException)
            {
                markBrush = Brushes.Yellow;
            }

            Paragraph paragraph = new Paragraph();
            int start = 0;
            for (int i = 1; i <= source.Length; i++)
            {
                if (i == source.Length || marked[i] != marked[start])
                {
                    Run run = new Run(source.Substring(start, i - start));
                    if (marked[start])
                    {
                        run.Background = markBrush;
                    }
                    paragraph.Inlines.Add(run);
                    start = i;
                }
            }
            RchTxtBxSource.Document.Blocks.Add(paragraph);
        }

        #endregion

        #region HTML views

        /// <summary>
        /// Shows the HTML body (or the plain text when there is none) with scripts off. Without
        /// images, a content policy lets only embedded images load, so nothing is fetched from
        /// the sender's servers.
        /// </summary>
        private async void ShowHtml(WebView2 view, bool withImages)
        {
            string html = htmlBody;
            if (string.IsNullOrEmpty(html))
            {
                html = "<pre style=\"white-space:pre-wrap;font-family:inherit\">" + WebUtility.HtmlEncode(textBody ?? "") + "</pre>";
            }
            if (profaneWords != null)
            {
                // The whole message, or each found word outside the tags, is blurred.
                html = ProfanityFilter.RadEmail ? "<style>body{filter:blur(6px)}</style>" + html
                    : profaneWords.Count == 0 ? html
                    : Regex.Replace(html, @"\b(" + string.Join("|", profaneWords.Select(Regex.Escape)) + @")\b(?![^<]*>)",
                        "<span style=\"display:inline-block;filter:blur(4px)\">$1</span>", RegexOptions.IgnoreCase);
            }
            string policy = withImages
                ? "default-src 'none'; img-src * data: cid:; style-src * 'unsafe-inline'; font-src * data:"
                : "default-src 'none'; img-src data: cid:; style-src 'unsafe-inline'; font-src data:";
            html = "<meta http-equiv=\"Content-Security-Policy\" content=\"" + policy + "\">" + html;
            try
            {
                await EnsureWebView(view);
                view.NavigateToString(html);
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        /// <summary>
        /// With the profanity filter on and its blur option set, the listed words found in the
        /// text (a wildcard entry locates none, so the list may be empty); null when none is found.
        /// </summary>
        private static List<string> FindProfaneWords(string text)
        {
            List<int> found = ProfanityFilter.EnablePF && ProfanityFilter.BlurProfanity ? ProfanityFilter.FindProfanity(text) : new List<int>();
            if (found.Count == 0)
            {
                return null;
            }
            // The positions count in " " + the lower-cased text + " ".
            string padded = " " + text.ToLower() + " ";
            return found.Select(index => Regex.Match(padded.Substring(index), @"^\w+").Value).Where(word => word.Length > 0).Distinct().ToList();
        }

        private Task EnsureWebView(WebView2 view)
        {
            Task ready;
            if (!webViewReady.TryGetValue(view, out ready))
            {
                ready = InitWebView(view);
                webViewReady[view] = ready;
            }
            return ready;
        }

        private async Task InitWebView(WebView2 view)
        {
            if (webViewEnvironment == null)
            {
                string cachedir = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "cache" +
                    System.IO.Path.DirectorySeparatorChar + "webview2" + System.IO.Path.DirectorySeparatorChar;
                webViewEnvironment = CoreWebView2Environment.CreateAsync(null, cachedir, null);
            }
            await view.EnsureCoreWebView2Async(await webViewEnvironment);
            view.CoreWebView2.Settings.IsScriptEnabled = false;
            view.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            view.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
            view.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
        }

        /// <summary>
        /// Only the message itself loads in the view; a clicked link opens in the browser.
        /// </summary>
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            e.Cancel = true;
            App.OpenWebLink(e.Uri);
        }

        private void WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            App.OpenWebLink(e.Uri);
        }

        #endregion

        #region Tabs

        private void ShowSelectedTab()
        {
            MWPInfoTabContent.Visibility = selectedTab == PreviewTab.GeneralInfo ? Visibility.Visible : Visibility.Collapsed;
            webView.Visibility = selectedTab == PreviewTab.HTML ? Visibility.Visible : Visibility.Collapsed;
            webViewWI.Visibility = selectedTab == PreviewTab.HTMLWI ? Visibility.Visible : Visibility.Collapsed;
            TxtBxPlainText.Visibility = selectedTab == PreviewTab.PlainText ? Visibility.Visible : Visibility.Collapsed;
            RchTxtBxSource.Visibility = selectedTab == PreviewTab.Source ? Visibility.Visible : Visibility.Collapsed;
            MWPPreviewEvaluation.Visibility = selectedTab == PreviewTab.Evaluation && !useAltEvaluationPreview ? Visibility.Visible : Visibility.Collapsed;
            MWPInfoTabSpamTools.Visibility = selectedTab == PreviewTab.Evaluation && useAltEvaluationPreview ? Visibility.Visible : Visibility.Collapsed;

            foreach (Border tab in new Border[] { brdGeneralInfo, brdHTML, brdHTMLWI, brdPlainText, brdSourceView, brdEvaluation })
            {
                bool selected = string.Equals(tab.Tag as string, selectedTab.ToString());
                tab.BorderThickness = new Thickness(0, 0, 0, selected ? 2 : 0);
                tab.BorderBrush = SystemColors.HighlightBrush;
                tab.Opacity = selected ? 1.0 : 0.6;
            }
        }

        private void Tab_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PreviewTab tab;
            if (sender is Border && Enum.TryParse((string)((Border)sender).Tag, out tab))
            {
                SelectedTab = tab;
            }
        }

        private void MWPPreviewEvaluation_CloseRequest(object sender)
        {
            SelectedTab = previousTab == PreviewTab.Evaluation ? PreviewTab.HTML : previousTab;
        }

        private void BtnPrevious_Click(object sender, RoutedEventArgs e)
        {
            PreviousEmailRequest?.Invoke(this);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            NextEmailRequest?.Invoke(this);
        }

        /// <summary>
        /// With the Inter UI font the tab labels use its semibold face.
        /// </summary>
        public void UpdateSemiboldControls()
        {
            FontFamily interSemiBold = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
            LblGeneralInfo.FontFamily = LblHTML.FontFamily = LblHTMLWI.FontFamily =
            LblPlainText.FontFamily = LblSourceView.FontFamily = LblEvaluation.FontFamily = interSemiBold;
        }

        #endregion
    }
}
