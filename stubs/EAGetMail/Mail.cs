// Replacement for the EAGetMail library (not available here): the parts of Mail, HeaderItem and
// Attachment that the preview's general info tab reads, with the parsing done by MimeKit.
using System.IO;
using System.Linq;
using MimeKit;

namespace EAGetMail
{
    /// <summary>
    /// One header line: its name and its unfolded, decoded value.
    /// </summary>
    public class HeaderItem
    {
        public HeaderItem(string key, string value)
        {
            HeaderKey = key;
            HeaderValue = value;
        }

        public string HeaderKey { get; private set; }
        public string HeaderValue { get; private set; }
    }

    public class Attachment
    {
        public Attachment(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A message parsed from its source with Load. Headers are the top-level headers; BodyHeaders
    /// are those of the body part shown (the plain-text one first; for a single-part message, its
    /// own Content-* headers).
    /// </summary>
    public class Mail
    {
        private MimeMessage message;

        /// <param name="licenseCode">The library's licence code; parsing needs none.</param>
        public Mail(string licenseCode)
        {
        }

        public void Load(byte[] source)
        {
            using (MemoryStream stream = new MemoryStream(source))
            {
                message = MimeMessage.Load(stream);
            }
        }

        public string To
        {
            get { return message.To.ToString(); }
        }

        public string Subject
        {
            get { return message.Subject; }
        }

        public string TextBody
        {
            get { return message.TextBody; }
        }

        public string HtmlBody
        {
            get { return message.HtmlBody; }
        }

        public HeaderItem[] Headers
        {
            get { return ToItems(message.Headers); }
        }

        public HeaderItem[] BodyHeaders
        {
            get
            {
                TextPart[] bodies = message.BodyParts.OfType<TextPart>().Where(part => !part.IsAttachment).ToArray();
                TextPart body = bodies.FirstOrDefault(part => part.IsPlain) ?? bodies.FirstOrDefault();
                return body == null ? null : ToItems(body.Headers);
            }
        }

        public Attachment[] Attachments
        {
            get
            {
                return message.Attachments
                    .Select(entity => new Attachment((entity as MimePart)?.FileName ?? entity.ContentType.Name))
                    .ToArray();
            }
        }

        private static HeaderItem[] ToItems(HeaderList headers)
        {
            return headers.Select(header => new HeaderItem(header.Field, header.Value)).ToArray();
        }
    }
}
