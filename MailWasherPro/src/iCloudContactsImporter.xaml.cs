/*
 * Shows a sign-in dialog that takes an Apple ID and password, signs in to the iCloud web service,
 * fetches the account's contacts and turns each non-empty email field into a result.
 * BtnImport_Click drives the flow: LoadContacts makes both HTTP calls through one cookie
 * container, so the contacts request carries the sign-in session, and GetResults flattens the
 * reply. A successful import sets Emails before DialogResult, which closes a window shown with
 * ShowDialog. A failure at any step is logged and shown as a sign-in failure, and the window stays
 * open for another try.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MailWasherPro.SettingsControls.Accounts.Importers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MailWasherPro
{
    /// <summary>
    /// Imports contact addresses from iCloud. The user signs in with an Apple ID and password,
    /// and the contacts reply (iCloudContactRoot) gives one result per address. Emails stays null
    /// when the window is closed without an import.
    /// </summary>
    public partial class iCloudContactsImporter : Window
    {
        public class iCloudContactResult
        {
            public string Email { get; set; }
        }

        private const string LanguageXMLSection = "Language/iCloudContactsImporter";
        private const string AccountLoginUrl = "https://setup.icloud.com/setup/ws/1/accountLogin";
        private const string WebOrigin = "https://www.icloud.com";

        public iCloudContactsImporter()
        {
            InitializeComponent();
            if (App.IsHighContrastDark)
            {
                // Clearing the window's own resource dictionary makes style and brush lookups fall
                // through to the application's resources in the high-contrast dark mode.
                this.Resources.Clear();
            }
            BindToLanguageFile();
        }

        public List<iCloudContactResult> Emails { get; private set; }

        private void BindToLanguageFile()
        {
            LblTitle.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Text");
            LblAppleId.Content = App.FindLanguageString(LanguageXMLSection, "AppleId", "@Label");
            LblPassword.Content = App.FindLanguageString(LanguageXMLSection, "Password", "@Label");
            BtnImport.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "ImportButton", "@Text");
        }

        private async void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            BtnImport.IsEnabled = false;
            Cursor = Cursors.Wait;
            // Clears the message of an earlier failed attempt.
            TxtBlkFeedback.Text = "";
            try
            {
                // The Apple ID is trimmed, but the password is sent exactly as typed.
                iCloudContactRoot contacts = await LoadContacts(TxtBxAppleId.Text.Trim(), TxtBxPassword.Password);
                Emails = GetResults(contacts);
                // Emails is set first because setting DialogResult closes the dialog and the
                // caller reads Emails afterwards.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                App.LogContactsInfo("iCloud import: " + ex.Message);
                TxtBlkFeedback.Text = App.FindLanguageString(LanguageXMLSection, "SignInFailed");
            }
            // Runs after success and after failure, so the button is usable again after a failed
            // sign-in.
            Cursor = null;
            BtnImport.IsEnabled = true;
        }

        /// <summary>
        /// Signs in to the iCloud web service, which names the account's contacts service, and
        /// reads the contacts from there with the sign-in cookies.
        /// </summary>
        private static async Task<iCloudContactRoot> LoadContacts(string appleId, string password)
        {
            // This setting is process-wide, so it also applies to other connections the program
            // opens later.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // One client id is made for each import and sent on both requests.
            string clientId = Guid.NewGuid().ToString().ToUpper();
            // The cookies set by the sign-in reply are kept here and sent on the contacts request.
            // Disposing the client also disposes this handler.
            HttpClientHandler handler = new HttpClientHandler() { CookieContainer = new CookieContainer() };
            using (HttpClient client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Add("Origin", WebOrigin);
                string login = JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "apple_id", appleId },
                    { "password", password },
                    { "extended_login", false }
                });
                HttpResponseMessage response = await client.PostAsync(AccountLoginUrl + "?clientId=" + clientId, new StringContent(login, Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                JObject account = JObject.Parse(await response.Content.ReadAsStringAsync());
                // For a missing key, the JObject indexer gives null, so the next index throws
                // NullReferenceException and the import fails.
                string dsid = (string)account["dsInfo"]["dsid"];
                string contactsUrl = (string)account["webservices"]["contacts"]["url"];

                // The contacts service address comes from the sign-in reply. The dsid is escaped,
                // and %2C is a comma, so the order is "last,first".
                response = await client.GetAsync(contactsUrl + "/co/startup?clientId=" + clientId + "&clientVersion=2.1&dsid=" + Uri.EscapeDataString(dsid) + "&locale=en_US&order=last%2Cfirst");
                response.EnsureSuccessStatusCode();
                // A body of "null" deserializes to null, which GetResults turns into an empty
                // list.
                return JsonConvert.DeserializeObject<iCloudContactRoot>(await response.Content.ReadAsStringAsync());
            }
        }

        private static List<iCloudContactResult> GetResults(iCloudContactRoot contacts)
        {
            List<iCloudContactResult> results = new List<iCloudContactResult>();
            if (contacts == null || contacts.contacts == null)
            {
                return results;
            }
            foreach (Contact contact in contacts.contacts)
            {
                if (contact.emailAddresses == null)
                {
                    continue;
                }
                foreach (ContactEmailAddress address in contact.emailAddresses)
                {
                    if (!string.IsNullOrEmpty(address.field))
                    {
                        results.Add(new iCloudContactResult() { Email = address.field.Trim() });
                    }
                }
            }
            return results;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TxtBxAppleId.Focus();
            // With no main window, the window keeps its default caption and border brushes.
            if (App.MWPMainWindow != null)
            {
                borderCaption.Background = App.MWPMainWindow.CustomBackground;
                borderContent.BorderBrush = App.MWPMainWindow.CustomBackground;
                if (App.MWPMainWindow.InterUIUsed)
                {
                    LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
                }
            }
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with false and leaves Emails unchanged.
            DialogResult = false;
        }
    }
}
