using System;
using System.IO;
using System.Text;
using System.Xml;
using MimeKit;

namespace MWP_API
{
    /// <summary>Builds the messages the engine's send list sends.</summary>
    public class MWPemails
    {
        /// <summary>The character the language templates use to mark a line break.</summary>
        private const char LineBreakMarker = '\u8043';

        public MWPemails()
        {
        }

        /// <summary>
        /// Reads the subject and body of a message template from the language document: the
        /// Subject/Template and Body/Template nodes under xpath. A part not found is left as it is.
        /// </summary>
        public void GetMessageParts(XmlDocument languageDoc, string xpath, ref string subject, ref string body)
        {
            XmlNode subjectNode = languageDoc == null ? null : languageDoc.SelectSingleNode(xpath + "/Subject/Template");
            XmlNode bodyNode = languageDoc == null ? null : languageDoc.SelectSingleNode(xpath + "/Body/Template");
            if (subjectNode != null)
            {
                subject = subjectNode.InnerText;
            }
            if (bodyNode != null)
            {
                body = bodyNode.InnerText;
            }
        }

        /// <summary>
        /// Returns the RFC 822 text of an HTML message, for MWPapi.AddMessageToSendMailList. to
        /// and cc are comma-separated address lists; line-break markers left in the body become
        /// line breaks.
        /// </summary>
        public string BuildMessageForSendMailList(string from, string replyTo, string subject, string cc, string to, string body)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            if (!string.IsNullOrEmpty(replyTo))
            {
                message.ReplyTo.Add(MailboxAddress.Parse(replyTo));
            }
            if (!string.IsNullOrEmpty(cc))
            {
                message.Cc.AddRange(InternetAddressList.Parse(cc));
            }
            if (!string.IsNullOrEmpty(to))
            {
                message.To.AddRange(InternetAddressList.Parse(to));
            }
            message.Subject = subject;
            message.Body = new TextPart("html") { Text = body.Replace(LineBreakMarker.ToString(), "\r\n") };
            message.Prepare(EncodingConstraint.SevenBit);
            using (MemoryStream stream = new MemoryStream())
            {
                message.WriteTo(stream);
                return Encoding.ASCII.GetString(stream.ToArray());
            }
        }
    }
}
