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

        // The page's account domain option is saved with the service and read back when the
        // services load.
        [Fact]
        public void Account_domain_only_is_kept_when_a_service_is_saved_and_loaded()
        {
            XmlElement saved = new ReportingService("Abuse desk") { AccountDomainOnly = true }.ToXmlElement(new XmlDocument());
            saved.RemoveChild(saved["SendAccount"]); // finding the account needs the main window

            Assert.True(new ReportingService(saved).AccountDomainOnly);
        }
    }
}
