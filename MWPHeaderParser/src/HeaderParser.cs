/*
 * Exposes static entry points whose string parameters and results are marshalled as LPStr
 * (null-terminated ANSI strings) for a native caller. Each entry point forwards to a helper:
 * sender parsing, base64 decoding, the two OAuth2 sign-in classes, or the web-contacts dialogs.
 * All wrappers except the two WC methods turn a null result into an empty string, so the caller
 * does not get a null pointer from them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace MWPHeaderParser
{
    public class HeaderParser
    {
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string ExtractEmailAddress([MarshalAs(UnmanagedType.LPStr)]  string sender)
        {

            // The helper's result may be null, and the next line maps that to an empty string.
            string result = ExtractSenderEmail._ExtractSenderEmail(sender);
            if(result == null) result = "";
            return result;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string ExtractDomain([MarshalAs(UnmanagedType.LPStr)]  string sender)
        {

            string result = ExtractSenderEmail._ExtractSenderDomain(sender);
            if (result == null) result = "";
            return result;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string OAuth2([MarshalAs(UnmanagedType.LPStr)] string accountName, [MarshalAs(UnmanagedType.LPStr)] string sender)
        {
            if (sender.Contains("recent:")) sender = sender.Substring("recent:".Length);
            // Failures come back as text beginning "OAUTH2 Problem:" rather than as exceptions, so
            // the caller must inspect the string.
            string authCredential = googleoaut2.GetUIOAuth2(accountName, sender);
            if (authCredential == null) authCredential = "";
            return authCredential;
        }
        
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string GetToken([MarshalAs(UnmanagedType.LPStr)] string accountName, [MarshalAs(UnmanagedType.LPStr)] string sender)
        {
            if (sender.Contains("recent:")) sender = sender.Substring("recent:".Length);
            // Same flow as OAuth2 above, but the result is the raw access token instead of the
            // encoded credential.
            string authToken = googleoaut2.GetUIToken(accountName, sender);
            if (authToken == null) authToken = "";
            return authToken;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string YOAuth2([MarshalAs(UnmanagedType.LPStr)] string accountName, [MarshalAs(UnmanagedType.LPStr)] string sender)
        {
            // Same prefix stripping and null mapping as the pair above, forwarded to yahoooauth2.
            if (sender.Contains("recent:")) sender = sender.Substring("recent:".Length);
            string authCredential = yahoooauth2.GetUIOAuth2(accountName, sender);
            if (authCredential == null) authCredential = "";
            return authCredential;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string GetYToken([MarshalAs(UnmanagedType.LPStr)] string accountName, [MarshalAs(UnmanagedType.LPStr)] string sender)
        {
            if (sender.Contains("recent:")) sender = sender.Substring("recent:".Length);
            string authToken = yahoooauth2.GetUIToken(accountName, sender);
            if (authToken == null) authToken = "";
            return authToken;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string DecodeBase64([MarshalAs(UnmanagedType.LPStr)] string text)
        {
            string decodedText = base64decode.decode(text);
            if (decodedText == null) decodedText = "";
            return decodedText;
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string WCGetChoise()
        {
            // Six characters, each '0' or '1', one per checkbox in the order GetWebServiceChoise
            // builds them.
            return (WebContacts.GetWebServiceChoise());
        }

        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string WCGetToken([MarshalAs(UnmanagedType.LPStr)] string Url, int ServiceType)
        {
            // Blocks until the sign-in dialog closes; this result is not null-mapped.
            return (WebContacts.GetWebServiceToken(Url, ServiceType));
        }
    }

}
