using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace MailWasherPro.Utils
{
    /// <summary>
    /// Reads the address book of the user's own mail program: the Outlook contacts folder, or
    /// the address books of each Thunderbird profile. eM Client and Windows Mail have importers
    /// of their own.
    /// </summary>
    public static class ContactImporter
    {
        private const int OutlookContactsFolder = 10;

        /// <summary>
        /// Adds each address found as a key, with the contact's display name (or the address
        /// when there is none) as its value. Addresses already present are kept as they are.
        /// </summary>
        public static void ImportContactsFromEXE(Dictionary<string, string> contacts)
        {
            if (MailPrefs.GetClientDisplayName().IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ImportOutlookContacts(contacts);
            }
            foreach (string profile in MailPrefs.ThunderbirdProfiles())
            {
                foreach (string book in Directory.GetFiles(profile, "abook*.sqlite"))
                {
                    ImportThunderbirdBook(book, contacts);
                }
            }
        }

        private static void Add(Dictionary<string, string> contacts, string email, string name)
        {
            if (!string.IsNullOrWhiteSpace(email) && !contacts.ContainsKey(email.Trim()))
            {
                contacts.Add(email.Trim(), string.IsNullOrWhiteSpace(name) ? email.Trim() : name.Trim());
            }
        }

        private static void ImportOutlookContacts(Dictionary<string, string> contacts)
        {
            Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                return;
            }
            dynamic outlook = Activator.CreateInstance(outlookType);
            dynamic items = outlook.GetNamespace("MAPI").GetDefaultFolder(OutlookContactsFolder).Items;
            foreach (dynamic item in items)
            {
                try
                {
                    Add(contacts, item.Email1Address, item.FullName);
                    Add(contacts, item.Email2Address, item.FullName);
                    Add(contacts, item.Email3Address, item.FullName);
                }
                catch (Exception)
                {
                    // Distribution lists in the folder have no addresses of their own.
                }
            }
        }

        /// <summary>
        /// A Thunderbird address book keeps each card as name/value pairs.
        /// </summary>
        private static void ImportThunderbirdBook(string file, Dictionary<string, string> contacts)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            List<KeyValuePair<string, string>> emails = new List<KeyValuePair<string, string>>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";Version=3;Read Only=True;"))
            {
                connection.Open();
                SQLiteCommand command = new SQLiteCommand("SELECT card, name, value FROM properties WHERE name IN ('DisplayName', 'PrimaryEmail', 'SecondEmail');", connection);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.GetString(1) == "DisplayName")
                        {
                            names[reader.GetString(0)] = reader.GetString(2);
                        }
                        else
                        {
                            emails.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(2)));
                        }
                    }
                }
            }
            foreach (KeyValuePair<string, string> email in emails)
            {
                string name;
                names.TryGetValue(email.Key, out name);
                Add(contacts, email.Value, name);
            }
        }
    }
}
