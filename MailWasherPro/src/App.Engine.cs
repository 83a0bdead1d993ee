using System;
using System.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// The engine the program drives and its filters.
    /// </summary>
    public partial class App
    {
        public static MWP_API.MWPapi MailAPI = null;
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
    }
}
