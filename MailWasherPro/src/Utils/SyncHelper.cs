namespace MailWasherPro.Utils
{
    public static class SyncHelper
    {
        /// <summary>
        /// Puts the signed-in sync account into the sync settings and writes them to their file.
        /// </summary>
        public static void SaveSyncData()
        {
            SyncAccountSettings.UpdateSettings();
            SyncSettingsLayout.SaveSyncSettingsXML();
        }
    }
}
