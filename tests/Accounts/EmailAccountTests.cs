/*
 * Checks that an account's saved XML carries its IMAP folders only once a successful login has
 * been recorded. It also checks that UpdateLoginSuccess stores the incoming server under
 * LastLogin.
 */
using System.Xml;
using MailWasherPro;
using Xunit;

namespace MailWasherPro.Tests.Accounts
{
    public class EmailAccountTests
    {
        // The main window records the login of a successful check; Accounts.xml keeps the IMAP
        // folders only with it.
        [Fact]
        public void Recorded_login_keeps_the_imap_folders_in_the_saved_account()
        {
            EmailAccount account = new EmailAccount { AccountName = "Work", Username = "joe", IncomingAddress = "imap.example.com" };
            XmlDocument folders = new XmlDocument();
            folders.LoadXml("<IMAPFolders Delimiter=\"/\"><Folder>INBOX</Folder><Folder>Work/Spam</Folder></IMAPFolders>");
            account.IMAPFolders = folders.DocumentElement;
            // No login has been recorded yet, so ToXmlElement writes no IMAPFolders element, even
            // though the account holds folders.
            Assert.Null(account.ToXmlElement(new XmlDocument())["IMAPFolders"]);

            account.UpdateLoginSuccess();

            XmlElement saved = account.ToXmlElement(new XmlDocument());
            Assert.Equal("imap.example.com", saved["LastLogin"]["Server"].InnerText);
            // The saved folders element matches the loaded one exactly, including its Delimiter
            // attribute.
            Assert.Equal(folders.DocumentElement.OuterXml, saved["IMAPFolders"].OuterXml);
            // Straight after recording, the current settings match the recorded login, so the
            // comparison gives an empty result.
            Assert.Empty(account.CompareLastSuccessfulLogin());
        }
    }
}
