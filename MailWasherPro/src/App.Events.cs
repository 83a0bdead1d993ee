namespace MailWasherPro
{
    /// <summary>
    /// The engine's events and its start.
    /// </summary>
    public partial class App
    {
        public static APIEvents MailAPIEvents = null;

        /// <summary>
        /// The engine keeps its database and stores under the user data folder. It starts once the
        /// main window has attached its handlers (OnStartup).
        /// </summary>
        partial void StartEngine()
        {
            MailAPIEvents = new APIEvents();
            WatchDatabaseUpgrade();
            MailAPI = new MWP_API.MWPapi(MailAPIEvents, MWPUserAppDataDirectory);
            FiltersAPI = new MWP_API.RegExFilters(MailAPI);
        }
    }
}
