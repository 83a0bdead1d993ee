using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace MWP_API
{
    /// <summary>
    /// The parts of one message the spam tools look at: its raw text, header block, decoded
    /// headers and body, sender, attachments' file types and the hosts its links point to. The
    /// message may be cut short after its first body lines.
    /// </summary>
    internal class MessageFields
    {
        private static readonly Regex LinkHost = new Regex(@"https?://([a-z0-9.-]+)", RegexOptions.IgnoreCase);

        private readonly MimeMessage message;

        public MessageFields(string source, int size, string accountName)
        {
            Source = (source ?? "").TrimEnd('\x7F');
            Size = size > 0 ? size : Source.Length;
            AccountName = accountName ?? "";
            Match blank = Regex.Match(Source, @"\r?\n\r?\n");
            HeaderBlock = blank.Success ? Source.Substring(0, blank.Index) : Source;
            RawBody = blank.Success ? Source.Substring(blank.Index + blank.Length) : "";
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(Source)))
                {
                    message = MimeMessage.Load(stream);
                }
            }
            catch (FormatException)
            {
                // Headers that cannot be read leave only the raw text to rate.
                message = new MimeMessage();
            }
            Body = message.TextBody ?? message.HtmlBody ?? RawBody;
            MailboxAddress sender = message.From.Mailboxes.FirstOrDefault();
            Sender = sender == null ? "" : sender.Address ?? "";
            int at = Sender.LastIndexOf('@');
            Domain = at > -1 ? Sender.Substring(at + 1).ToLowerInvariant() : "";
            Tld = Domain.Substring(Domain.LastIndexOf('.') + 1);
        }

        /// <summary>Builds the fields of a message found during a check.</summary>
        public static MessageFields From(FetchMailEventArgs mail)
        {
            return new MessageFields((mail.Headers ?? "").TrimEnd() + "\r\n\r\n" + mail.Body, mail.Size, mail.AccountName);
        }

        public string Source { get; private set; }
        public int Size { get; private set; }
        public string AccountName { get; private set; }
        public string HeaderBlock { get; private set; }
        /// <summary>The body as it stands in the source.</summary>
        public string RawBody { get; private set; }
        /// <summary>The decoded text (else HTML) body.</summary>
        public string Body { get; private set; }
        /// <summary>The address of the first From mailbox; "" when there is none.</summary>
        public string Sender { get; private set; }
        public string Domain { get; private set; }
        public string Tld { get; private set; }

        public string Subject
        {
            get { return message.Subject ?? ""; }
        }

        /// <summary>The decoded values of every header of that name, one a line.</summary>
        public string Header(string name)
        {
            return string.Join("\n", message.Headers.Where(h => string.Equals(h.Field, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value));
        }

        /// <summary>The extensions (without the dot) of the attachments' file names.</summary>
        public IEnumerable<string> FileTypes()
        {
            foreach (MimeEntity part in message.BodyParts)
            {
                string name = part.ContentDisposition?.FileName ?? part.ContentType.Name;
                if (!string.IsNullOrEmpty(name) && name.LastIndexOf('.') > -1)
                {
                    yield return name.Substring(name.LastIndexOf('.') + 1);
                }
            }
        }

        /// <summary>The host names the body's links point to, lower case, each once.</summary>
        public List<string> LinkHosts()
        {
            return LinkHost.Matches(Body).Cast<Match>().Select(m => m.Groups[1].Value.TrimEnd('.').ToLowerInvariant()).Distinct().ToList();
        }
    }
}
