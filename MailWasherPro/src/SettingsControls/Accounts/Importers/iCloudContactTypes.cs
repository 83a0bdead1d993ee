using System.Collections.Generic;

namespace MailWasherPro.SettingsControls.Accounts.Importers
{
    // Parts of the iCloud contacts reply that iCloudContactRoot holds. As there, property names
    // are the service's JSON keys; keys not listed here are skipped on deserialization.

    /// <summary>
    /// Index letter of the contact list to the position of its first contact.
    /// </summary>
    public class HeaderPositions : Dictionary<string, int>
    {
    }

    public class Collection
    {
    }

    public class Contact
    {
        public List<ContactEmailAddress> emailAddresses { get; set; }
    }

    public class ContactEmailAddress
    {
        public string field { get; set; }
    }
}
