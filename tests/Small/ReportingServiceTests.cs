using System.Xml;
using MailWasherPro.Models;
using Xunit;

namespace MailWasherPro.Tests
{
    public class ReportingServiceTests
    {
        // A service added on the spam reporting page starts with a name only; saving it writes an
        // empty symbol text.
        [Fact]
        public void Service_with_a_name_only_is_saved_with_an_empty_symbol_text()
        {
            XmlElement saved = new ReportingService("Abuse desk").ToXmlElement(new XmlDocument());

            Assert.Equal("", saved["SymbolText"].InnerText);
        }
    }
}
