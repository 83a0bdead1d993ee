using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// Reads contact addresses from the Windows Contacts folder, where Windows Mail keeps one
    /// .contact XML file per contact, into Emails. Errors are stored in LastError rather than
    /// thrown.
    /// </summary>
    public class WinMailContactsImporter
    {
        private const string ContactNamespace = "http://schemas.microsoft.com/Contact";

        private string contactsFolder;
        public string LastError { get; set; }
        public List<string> Emails { get; set; }

        public WinMailContactsImporter()
        {
            contactsFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar + "Contacts";
            Emails = new List<string>();
        }

        /// <summary>
        /// Returns silently, leaving Emails untouched, when the folder is missing. Contact files in
        /// subfolders (contact groups) are read too; a file that cannot be read is skipped.
        /// </summary>
        public void LoadEmails()
        {
            if (!Directory.Exists(contactsFolder))
            {
                return;
            }

            Emails.Clear();
            foreach (string file in Directory.GetFiles(contactsFolder, "*.contact", SearchOption.AllDirectories))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(file);
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("c", ContactNamespace);
                    foreach (XmlNode address in doc.SelectNodes("//c:EmailAddressCollection/c:EmailAddress/c:Address", ns))
                    {
                        string email = address.InnerText.Trim();
                        if (email.Length > 0)
                        {
                            Emails.Add(email);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }
            }
        }
    }
}
