using System;
using System.Text;

namespace MWPHeaderParser
{
    /// <summary>
    /// Decodes base64 text to a UTF-8 string. Input that is not base64 gives "NONE", which the
    /// id_token decoding in yahoooauth2 checks for.
    /// </summary>
    class base64decode
    {
        public static string decode(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (Exception)
            {
                return "NONE";
            }
        }
    }
}
