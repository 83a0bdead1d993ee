using System;
using System.Text.RegularExpressions;

namespace MWPHeaderParser
{
    /// <summary>
    /// Pulls the sender's address and domain out of a From header: "Name" &lt;a@b.c&gt;, Name &lt;a@b.c&gt;,
    /// a@b.c (Name) or a bare a@b.c. Null when the header holds no address.
    /// </summary>
    public class ExtractSenderEmail
    {
        private static readonly Regex angleAddress = new Regex(@"<\s*([^<>\s""]+@[^<>\s""]+)\s*>", RegexOptions.Compiled);
        private static readonly Regex bareAddress = new Regex(@"[A-Za-z0-9!#$%&'*+/=?^_`{|}~.\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*", RegexOptions.Compiled);

        public static string _ExtractSenderEmail(string from)
        {
            if (string.IsNullOrEmpty(from)) return null;

            Match match = angleAddress.Match(from);
            if (match.Success) return match.Groups[1].Value.Trim().Trim('.');

            // Without angle brackets the display name may be quoted and hold an '@' of its own.
            string unquoted = Regex.Replace(from, "\"[^\"]*\"", " ");
            match = bareAddress.Match(unquoted);
            if (match.Success) return match.Value.Trim('.');
            return null;
        }

        public static string _ExtractSenderDomain(string from)
        {
            string address = _ExtractSenderEmail(from);
            if (address == null) return null;
            int at = address.LastIndexOf('@');
            string domain = address.Substring(at + 1).Trim();
            return domain.Length > 0 ? domain.ToLowerInvariant() : null;
        }
    }
}
