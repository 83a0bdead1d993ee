/*
 * Checks that ConvertHtml drops head, script, style and comments, decodes entities, collapses
 * spaces, maps br and block breaks to newlines, and keeps [$text;url] link markers intact.
 */
using MailWasherPro.Utils;
using Xunit;

namespace MailWasherPro.Tests
{
    public class HTMLToTextTests
    {
        [Fact]
        public void HtmlMailBecomesTextKeepingLinkMarkers()
        {
            string html = "<html><head><title>Offer</title><style>p { color: red; }</style></head><body>" +
                "<script>var x = 1;</script><p>Dear&nbsp;customer,</p>\r\n<div>Fish &amp; chips<br>for   <b>you</b></div>" +
                "<!-- hidden --><p>Click [$here;http://example.com/a?b=1&c=2] now</p></body></html>";

            Assert.Equal("Dear customer,\n\nFish & chips\nfor you\n\nClick [$here;http://example.com/a?b=1&c=2] now",
                HTMLToText.ConvertHtml(html));
        }
    }
}
