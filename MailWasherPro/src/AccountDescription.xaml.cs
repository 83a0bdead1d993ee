/*
 * Shows one email account's details as read-only text next to labels taken from the language file.
 * The constructor fills the labels once. FillAccountDetails then copies the account's name,
 * default address, incoming server address and type, username and import source into the value
 * text blocks, and can be called again to show a different account.
 */
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    public partial class AccountDescription : UserControl
    {
        public AccountDescription()
        {
            this.InitializeComponent();
            BindToLanguageFile();

        }

        /// <summary>
        /// Overwrites all six value text blocks, so a second call fully replaces the previous
        /// account's details; account must not be null.
        /// </summary>
        public void FillAccountDetails(EmailAccount account)
        {
            TxtBlkAcctDesc.Text = account.AccountName;
            TxtBlkEmailAddr.Text = account.GetDefaultEmailAddress();
            TxtBlkServerAddress.Text = account.IncomingAddress;
            TxtBlkServerType.Text = account.IncomingType.ToString();
            TxtBlkUsername.Text = account.Username;
            // Add Account Source
            TxtBlkAcctSource.Text = account.ImportedFrom;
        }

        public void BindToLanguageFile()
        {
            // Every label key is looked up under this one language path.
            string languageBase = "Language/AccountWizard/AccountDescription";
            LblDescription.Content = App.FindLanguageString(languageBase, "Description");
            LblEmailAddress.Content = App.FindLanguageString(languageBase, "Email");
            LblIncomingAddress.Content = App.FindLanguageString(languageBase, "IncomingAddress");
            LblIncomingType.Content = App.FindLanguageString(languageBase, "IncomingType");
            LblUsername.Content = App.FindLanguageString(languageBase, "Username");
            // Add source
            LblSource.Content = App.FindLanguageString(languageBase, "Source");
        }
    }
}
