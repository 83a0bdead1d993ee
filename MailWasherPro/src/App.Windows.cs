using System;
using System.IO;
using System.Windows;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// The windows and pages the start opens: the settings pages, the database upgrade and the
    /// first-run account wizard.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// The settings pages; created after the main window, since some pages read it while
        /// loading.
        /// </summary>
        public static SettingsNavigation MWPSettings = null;

        /// <summary>
        /// The pages read their files; the spam tools send theirs on to the engine. The update
        /// page's updater.ini goes on the first start from beside the program to the common data
        /// folder, where an installer puts it, and from there to the user data folder, where the
        /// page reads and rewrites it. The profanity filter's word list, badwords.txt, goes from
        /// beside the program to the user data folder, where the filter reads it and its page
        /// writes the edits.
        /// </summary>
        partial void LoadSettingsPages()
        {
            string commonUpdaterFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "updater.ini";
            string updaterFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "updater.ini";
            if (!File.Exists(commonUpdaterFile))
                File.Copy(AppDomain.CurrentDomain.BaseDirectory + "updater.ini", commonUpdaterFile);
            if (!File.Exists(updaterFile))
                File.Copy(commonUpdaterFile, updaterFile);
            string badWordsFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "badwords.txt";
            if (!File.Exists(badWordsFile))
                File.Copy(AppDomain.CurrentDomain.BaseDirectory + "badwords.txt", badWordsFile);
            MWPSettings = new SettingsNavigation();
            MWPSettings.BindToLanguageFile();
            MWPSettings.MWPGeneralSettings.LoadSettings();
            MWPSettings.MWPSpamTools.LoadAppSettings();
        }

        /// <summary>
        /// Runs before the engine opens its database (cache\MWP.db3 under the user data folder),
        /// so a lock found here is another process's.
        /// </summary>
        partial void WatchDatabaseUpgrade()
        {
            databaseFileLocked = DatabaseUpgrade.IsFileLocked(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "MWP.db3");
            MailAPIEvents.APIDatabaseUpgrade += MailAPIEvents_APIDatabaseUpgrade;
        }

        /// <summary>
        /// UPGRADE_START is the engine asking for an upgrade: the upgrade window opens with the
        /// database's counts. The window itself follows the later steps.
        /// </summary>
        private void MailAPIEvents_APIDatabaseUpgrade(object sender, XmlDocument doc, string actionID, string message)
        {
            if (actionID != "UPGRADE_START")
                return;
            MainDispatcher.BeginInvoke(new Action(() =>
            {
                DatabaseUpgrade upgrade = new DatabaseUpgrade();
                upgrade.BindToLanguageFile();
                upgrade.DatabaseMetrics = MailAPI.GetDatabaseMetrics();
                if (MWPMainWindow != null && MWPMainWindow.IsVisible)
                    upgrade.Owner = MWPMainWindow;
                upgrade.ShowDialog();
            }));
        }

        /// <summary>
        /// With no Accounts.xml yet, the wizard sets up the first accounts, which are written to
        /// Accounts.xml before the main window is shown.
        /// </summary>
        partial void RunInitialSetup()
        {
            string accountsFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Accounts.xml";
            if (File.Exists(accountsFile))
                return;
            AccountWizard wizard = new AccountWizard(AccountWizard.WizardMode.INITIAL_SETUP);
            wizard.BindToLanguageFile();
            if (wizard.ShowDialog() == true)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Accounts");
                doc.AppendChild(root);
                foreach (EmailAccount account in wizard.GetAccounts())
                {
                    root.AppendChild(account.ToXmlElement(doc));
                }
                doc.Save(accountsFile);
            }
        }
    }
}
