using System.Linq;
using System.Text;
using Xunit;

namespace MailWasherPro.Tests
{
    public class EAGetMailTests
    {
        // The calls InfoTabContent makes on a cached message (InfoTabContent.xaml.cs:256-364).
        [Fact]
        public void MessageSourceGivesSubjectBodyHeadersAndAttachmentNames()
        {
            string source = "Return-Path: <a@example.org>\r\nFrom: A <a@example.org>\r\nTo: b@example.org\r\n"
                + "Subject: =?utf-8?B?SGVsbG8gd8O2cmxk?=\r\nMIME-Version: 1.0\r\n"
                + "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
                + "--b1\r\nContent-Type: text/plain; charset=\"iso-8859-1\"; format=flowed\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n"
                + "Visit http://www.example.org/x now=\r\n.\r\n"
                + "--b1\r\nContent-Type: application/pdf; name=\"a.pdf\"\r\nContent-Disposition: attachment; filename=\"bill.pdf\"\r\n"
                + "Content-Transfer-Encoding: base64\r\n\r\nJVBERg==\r\n--b1--\r\n";

            EAGetMail.Mail mail = new EAGetMail.Mail("key");
            mail.Load(Encoding.Default.GetBytes(source));

            Assert.Equal("b@example.org", mail.To.ToString());
            Assert.Equal("Hello wörld", mail.Subject);
            Assert.Equal("Visit http://www.example.org/x now.", mail.TextBody.Trim());
            Assert.Null(mail.HtmlBody);
            Assert.Equal("<a@example.org>", mail.Headers.First(h => h.HeaderKey.ToLowerInvariant() == "return-path").HeaderValue);
            Assert.Equal(new[] { "Content-Type", "Content-Transfer-Encoding" }, mail.BodyHeaders.Select(h => h.HeaderKey));
            Assert.Contains("charset=\"iso-8859-1\";", mail.BodyHeaders[0].HeaderValue);
            Assert.Equal(new[] { "bill.pdf" }, mail.Attachments.Select(a => a.Name));
        }
    }
}
