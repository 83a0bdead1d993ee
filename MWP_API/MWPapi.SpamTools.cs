using System;

namespace MWP_API
{
    /// <summary>
    /// The spam tools (issue 12): filters and their statistics, learning, the DNS blacklist
    /// look-ups and First Alert. Declared here so the program compiles; the bodies are still to be
    /// written.
    /// </summary>
    public partial class MWPapi
    {
        /// <summary>Runs a filter test on a cached message; returns FILTERTEST/REGEX/FILTERS/FILTER/{NAME, OUTPUT_SIZE}.</summary>
        public string FilterTest(string accountId, string accountName, string msgId, eFilterTest test)
        {
            throw new NotImplementedException("Filters (issue 12)");
        }

        public void FSAdd(string filterName)
        {
            throw new NotImplementedException("Filter statistics (issue 12)");
        }

        public void FSEdit(string oldName, string newName)
        {
            throw new NotImplementedException("Filter statistics (issue 12)");
        }

        public void FSDelete(string filterName)
        {
            throw new NotImplementedException("Filter statistics (issue 12)");
        }

        public void FSGetStats(string filterName, out string matched, out string lastDate)
        {
            throw new NotImplementedException("Filter statistics (issue 12)");
        }

        /// <summary>Rebuilds the learning model; force rebuilds it even when nothing changed.</summary>
        public void CompileFilter(bool force)
        {
            throw new NotImplementedException("Learning (issue 12)");
        }

        /// <summary>
        /// Forgets the learned good (PurgeWhitelist) or bad (PurgeBlacklist) mail matching pattern,
        /// on an engine thread, then raises OnNotify with FilterComplete.
        /// </summary>
        public void EmptyRecycleBin(eRecycleBinAction action, string pattern)
        {
            throw new NotImplementedException("Learning (issue 12)");
        }

        public void PurgeRBLcache()
        {
            throw new NotImplementedException("DNS blacklists (issue 12)");
        }

        public void PurgeRBLrange(int days)
        {
            throw new NotImplementedException("DNS blacklists (issue 12)");
        }

        public void PurgeFirstAlertCache()
        {
            throw new NotImplementedException("First Alert (issue 12)");
        }
    }
}
