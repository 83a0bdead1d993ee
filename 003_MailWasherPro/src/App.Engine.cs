using System;
using System.IO;
using System.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// The engine the program drives: its events, its filters and its start.
    /// </summary>
    public partial class App
    {
        public static MWP_API.MWPapi MailAPI = null;
        public static APIEvents MailAPIEvents = null;
        public static MWP_API.RegExFilters FiltersAPI = null;
        /// <summary>
        /// True when the engine's database file was held by another process at start.
        /// </summary>
        public static bool databaseFileLocked = false;

        /// <summary>
        /// Compiles the filters on a pool thread.
        /// </summary>
        public static void CompileFilterAsync(bool forceRecompile)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MailAPI.CompileFilter(forceRecompile);
                }
                catch (Exception ex)
                {
                    LogExceptionError(ex);
                }
            });
        }

        /// <summary>
        /// The engine keeps its database and stores under the user data folder.
        /// </summary>
        partial void StartEngine()
        {
            MailAPIEvents = new APIEvents();
            WatchDatabaseUpgrade();
            MailAPI = new MWP_API.MWPapi(MailAPIEvents, MWPUserAppDataDirectory);
            FiltersAPI = new MWP_API.RegExFilters(MailAPI);
            databaseFileLocked = DatabaseUpgrade.IsFileLocked(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar + "MWP.db3");
            MailAPI.Start();
        }
    }
}
