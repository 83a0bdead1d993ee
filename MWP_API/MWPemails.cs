using System;
using System.Xml;

namespace MWP_API
{
    /// <summary>Builds the messages the engine's send list sends.</summary>
    public class MWPemails
    {
        public MWPemails()
        {
        }

        /// <summary>
        /// Reads the subject and body of a message template from the language document at xpath.
        /// </summary>
        public void GetMessageParts(XmlDocument languageDoc, string xpath, ref string subject, ref string body)
        {
            throw new NotImplementedException("Sending mail (issue 11)");
        }

        /// <summary>Returns the RFC 822 text of a message, for MWPapi.AddMessageToSendMailList.</summary>
        public string BuildMessageForSendMailList(string from, string replyTo, string subject, string cc, string to, string body)
        {
            throw new NotImplementedException("Sending mail (issue 11)");
        }
    }
}
