/*
 * Plain data shape for a contacts payload (header positions, sync and preference tokens, ordering,
 * collections, groups, restriction flags and the contact list), with no behaviour of its own.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;

namespace MailWasherPro.SettingsControls.Accounts.Importers
{
  public class iCloudContactRoot
  {
    public HeaderPositions headerPositions { get; set; }
    public string syncToken { get; set; }
    public List<string> contactsOrder { get; set; }
    /// <summary>
    /// Typed as object, so whatever value is stored here stays untyped.
    /// </summary>
    public object meCardId { get; set; }
    public List<Collection> collections { get; set; }
    public bool restricted { get; set; }
    public bool isGuardianRestricted { get; set; }
    public string prefToken { get; set; }
    public List<object> groups { get; set; }
    public List<Contact> contacts { get; set; }

  }
}
