/*
 * Builds a hyperlink whose visible text is the link itself, either as one run or as three runs
 * with the host part bold, with the full address as its tooltip, a one-item Copy context menu and
 * a click that hands the address to App.OpenWebLink.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// A link found in a message's text, shown as its plain address (with the domain in bold for
    /// BoldDomain). A click opens it; the context menu copies it.
    /// </summary>
    public class PlainTextHyperlink : Hyperlink
    {
        public enum FormatOptions { None, BoldDomain }

        public string LinkAddress { get; private set; }
        public string AccountID { get; private set; }

        public PlainTextHyperlink(string link, string accountID, FormatOptions options)
        {
            LinkAddress = link;
            AccountID = accountID;
            ToolTip = link;

            int start = link.IndexOf("://", StringComparison.Ordinal);
            start = start < 0 ? 0 : start + 3;
            int end = link.IndexOfAny(new char[] { '/', '?', '#' }, start);
            if (end < 0)
            {
                end = link.Length;
            }
            if (options == FormatOptions.BoldDomain && end > start)
            {
                Inlines.Add(new Run(link.Substring(0, start)));
                Inlines.Add(new Bold(new Run(link.Substring(start, end - start))));
                Inlines.Add(new Run(link.Substring(end)));
            }
            else
            {
                Inlines.Add(new Run(link));
            }

            // The Copy item copies LinkAddress, not the displayed inlines, and takes its header
            // from the Copy command's own text.
            MenuItem copyItem = new MenuItem { Header = ApplicationCommands.Copy.Text };
            copyItem.Click += (sender, e) => Clipboard.SetText(LinkAddress);
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(copyItem);
            Click += (sender, e) => App.OpenWebLink(LinkAddress);
        }
    }
}
