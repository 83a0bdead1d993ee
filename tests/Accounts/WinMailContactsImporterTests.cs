/*
 * Writes contact files into a throwaway group folder inside the user's Contacts folder, runs
 * WinMailContactsImporter.LoadEmails, and checks the addresses it collects. The importer reads
 * .contact files in subfolders too and ignores files with other extensions. A file it cannot parse
 * sets LastError, but the other files' addresses are still kept.
 */
using System;
using System.IO;
using MailWasherPro;
using Xunit;

namespace MailWasherPro.Tests.Accounts
{
    public class WinMailContactsImporterTests
    {
        /// <summary>
        /// The {0} placeholder takes one or more EmailAddress elements, filled in with
        /// string.Format.
        /// </summary>
        private const string Contact =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<c:contact c:Version=\"1\" xmlns:c=\"http://schemas.microsoft.com/Contact\">" +
            "<c:EmailAddressCollection>{0}</c:EmailAddressCollection></c:contact>";

        private static string Address(string email)
        {
            // The spaces around the address mean the exact-match asserts also check that the
            // importer trims them.
            return "<c:EmailAddress c:ElementID=\"1\"><c:Type>SMTP</c:Type><c:Address> " + email + " </c:Address></c:EmailAddress>";
        }

        // The importer reads the user's own Contacts folder, so the files go into a folder of their
        // own inside it (a contact group), which is removed afterwards.
        [Fact]
        public void LoadEmails_reads_every_address_of_the_contact_files_and_skips_broken_ones()
        {
            string contacts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts");
            // This is recorded before anything is created, so cleanup removes the whole Contacts
            // folder only when this test made it.
            bool created = !Directory.Exists(contacts);
            string group = Path.Combine(contacts, "test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(group, "sub"));
            try
            {
                // One file with two addresses checks that every address in a contact is read, not
                // just the first.
                File.WriteAllText(Path.Combine(group, "Ann.contact"), string.Format(Contact, Address("ann@example.org") + Address("ann.work@example.com")));
                File.WriteAllText(Path.Combine(group, "sub", "Bob.contact"), string.Format(Contact, Address("bob@example.net")));
                // This is truncated XML that cannot be parsed.
                File.WriteAllText(Path.Combine(group, "Broken.contact"), "<c:contact");
                // The content is valid but the extension is .txt, which shows that files are
                // chosen by name and not by content.
                File.WriteAllText(Path.Combine(group, "notes.txt"), string.Format(Contact, Address("not@example.org")));

                WinMailContactsImporter importer = new WinMailContactsImporter();
                importer.LoadEmails();

                Assert.Contains("ann@example.org", importer.Emails);
                Assert.Contains("ann.work@example.com", importer.Emails);
                Assert.Contains("bob@example.net", importer.Emails);
                Assert.DoesNotContain("not@example.org", importer.Emails);
                // The broken file left an error, yet the addresses from the good files above were
                // still collected.
                Assert.NotNull(importer.LastError);
            }
            finally
            {
                Directory.Delete(created ? contacts : group, true);
            }
        }
    }
}
