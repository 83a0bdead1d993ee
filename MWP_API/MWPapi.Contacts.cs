using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// Addresses from the address books of local mail programs, as "label:address" lines joined
    /// by "\n" ("" when there are none), for the friends list import.
    /// </summary>
    public partial class MWPapi
    {
        /// <summary>
        /// The Thunderbird address books: every abook*.sqlite of each profile under the roaming
        /// application data folder; the label is the card property (PrimaryEmail, SecondEmail).
        /// </summary>
        public string WebContactsGetThnbContacts()
        {
            List<string> lines = new List<string>();
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird", "Profiles");
            if (!Directory.Exists(profiles))
            {
                return "";
            }
            foreach (string book in Directory.GetFiles(profiles, "abook*.sqlite", SearchOption.AllDirectories))
            {
                try
                {
                    using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + book + ";Version=3;Read Only=True;Pooling=False;"))
                    {
                        connection.Open();
                        using (SQLiteCommand command = CreateCommand(connection,
                            "SELECT name, value FROM properties WHERE name = @p0 OR name = @p1;", "PrimaryEmail", "SecondEmail"))
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(1) && reader.GetString(1).Trim().Length > 0)
                                {
                                    lines.Add(reader.GetString(0) + ":" + reader.GetString(1).Trim());
                                }
                            }
                        }
                    }
                }
                catch (SQLiteException)
                {
                    // A book that is locked or not an address book is passed over.
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Windows Contacts, the address book of Windows Mail: the *.contact files under the
        /// user's Contacts folder; the label is the contact's file name.
        /// </summary>
        public string WebContactsGetMFWContacts()
        {
            List<string> lines = new List<string>();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts");
            if (!Directory.Exists(folder))
            {
                return "";
            }
            foreach (string file in Directory.GetFiles(folder, "*.contact", SearchOption.AllDirectories))
            {
                try
                {
                    XmlDocument contact = new XmlDocument();
                    contact.Load(file);
                    XmlNamespaceManager ns = new XmlNamespaceManager(contact.NameTable);
                    ns.AddNamespace("c", "http://schemas.microsoft.com/Contact");
                    foreach (XmlNode address in contact.SelectNodes("//c:EmailAddress/c:Address", ns))
                    {
                        if (address.InnerText.Trim().Length > 0)
                        {
                            lines.Add(Path.GetFileNameWithoutExtension(file) + ":" + address.InnerText.Trim());
                        }
                    }
                }
                catch (XmlException)
                {
                }
            }
            return string.Join("\n", lines);
        }
    }
}
