/*
 * Builds the text by walking the HtmlAgilityPack tree depth first, with one StringBuilder shared
 * by every call. AppendNode writes each text node as it comes. EndLine closes a line before and
 * after each block element and at each br, and first strips the spaces left at the end of the
 * line. ConvertHtml then reduces the long runs of new lines that nested blocks leave behind and
 * trims the ends.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace MailWasherPro.Utils
{
    /// <summary>
    /// The plain text of an HTML mail body: scripts, styles and the head are dropped, blocks and
    /// line breaks become new lines, entities are decoded and runs of white space collapse. The
    /// "[$text;url]" link markers put in by MailPreview.ParseHREFLinks are text and stay.
    /// </summary>
    public static class HTMLToText
    {
        private static readonly HashSet<string> skippedTags = new HashSet<string> { "head", "script", "style", "title" };
        private static readonly HashSet<string> blockTags = new HashSet<string>
        {
            "p", "div", "table", "tr", "ul", "ol", "li", "h1", "h2", "h3", "h4", "h5", "h6",
            "blockquote", "pre", "hr", "dl", "dt", "dd", "center", "form", "address"
        };
        /// <summary>
        /// Matches tabs and new lines inside a text node as well as spaces, so source line breaks
        /// become single spaces and only the markup decides where lines end.
        /// </summary>
        private static readonly Regex whiteSpace = new Regex(@"\s+");

        public static string ConvertHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                // Null and empty input come back unchanged, not as an empty string.
                return html;
            }
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);
            StringBuilder text = new StringBuilder();
            AppendNode(document.DocumentNode, text);
            // Nested blocks pile up new lines: "<div><p>x</p></div>" builds "\n\nx\n\n". Three or
            // more new lines, together with any spaces before them, become one blank line. Trim
            // then removes the new lines at both ends, leaving "x".
            return Regex.Replace(text.ToString(), @" *\n{3,}", "\n\n").Trim();
        }

        private static void AppendNode(HtmlNode node, StringBuilder text)
        {
            if (node.NodeType == HtmlNodeType.Comment)
            {
                return;
            }
            if (node.NodeType == HtmlNodeType.Text)
            {
                string value = whiteSpace.Replace(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text), " ");
                // The leading space of a text node is dropped at the start, after a new line or
                // after a space, so "a" followed by " b" gives "a b" and no line starts with a
                // space.
                if (text.Length == 0 || text[text.Length - 1] == '\n' || text[text.Length - 1] == ' ')
                {
                    value = value.TrimStart();
                }
                text.Append(value);
                return;
            }

            string name = node.Name.ToLowerInvariant();
            if (skippedTags.Contains(name))
            {
                return;
            }
            if (name == "br")
            {
                EndLine(text);
                return;
            }
            bool block = blockTags.Contains(name);
            if (block)
            {
                EndLine(text);
            }
            foreach (HtmlNode child in node.ChildNodes)
            {
                AppendNode(child, text);
            }
            if (block)
            {
                EndLine(text);
            }
        }

        private static void EndLine(StringBuilder text)
        {
            // Only spaces are stripped, so the new lines already written stay and build up for the
            // regex in ConvertHtml.
            while (text.Length > 0 && text[text.Length - 1] == ' ')
            {
                text.Length--;
            }
            text.Append('\n');
        }
    }
}
