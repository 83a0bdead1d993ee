using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// The spam tools: the rating of each checked message, the filters and their statistics.
    /// Learning, the DNS blacklists and First Alert are in MWPapi.Learning.cs, MWPapi.RBL.cs and
    /// MWPapi.FirstAlert.cs.
    /// </summary>
    public partial class MWPapi
    {
        private readonly object filterLock = new object();
        private FilterSet liveFilters = new FilterSet(new RegExFilter[0], new string[0]);
        private FilterSet testFilters = new FilterSet(new RegExFilter[0], new string[0]);

        /// <summary>Makes set the live filters (or, with test, the filter being tested).</summary>
        internal void SetFilterSet(bool test, FilterSet set)
        {
            lock (filterLock)
            {
                if (test)
                {
                    testFilters = set;
                }
                else
                {
                    liveFilters = set;
                }
            }
        }

        /// <summary>
        /// Rates a cached message again (after the filters, lists or learning changed), by the size
        /// the server gave at the check, and returns it with its ratings, raising the hit events as
        /// a check does; null when the message is not cached. Filter statistics are not counted again.
        /// </summary>
        public FetchMailEventArgs ReEvaluateEmail(string accountId, string accountName, string uid)
        {
            string source = GetCachedEmail(uid, accountId);
            if (source.Length == 0 || source.StartsWith("<EXCEPTION>"))
            {
                return null;
            }
            int size;
            using (SQLiteConnection connection = OpenDatabase())
            {
                size = Convert.ToInt32(Scalar(connection, "SELECT IFNULL(size, 0) FROM cache WHERE accountid = @p0 AND uid = @p1;", accountId, uid));
            }
            MessageFields fields = new MessageFields(source, size, accountName);
            FetchMailEventArgs message = new FetchMailEventArgs
            {
                AccountID = accountId,
                AccountName = accountName,
                Uid = uid,
                Headers = fields.HeaderBlock,
                Body = fields.RawBody,
                Size = fields.Size
            };
            Rate(message, false);
            return message;
        }

        /// <summary>Fills the spam tools' findings of a message; countStats counts a filter match in its statistics.</summary>
        internal void Rate(FetchMailEventArgs message, bool countStats)
        {
            MessageFields fields = MessageFields.From(message);
            XmlDocument bayesKnobs = GetBayesianKnobsXml();

            message.FriendMatch = NullIfEmpty(FriendsListFind(fields.Sender));
            message.BlacklistMatch = NullIfEmpty(BlacklistFind(fields.Sender));
            message.FilterMatch = GetSettingInt(bayesKnobs, "BayesKnobs/RegExEnable", 1) == 0 ? null : MatchFilters(message, fields, countStats);
            message.RBLHit = CheckRBL(fields, message.AccountID, message.Uid);
            message.FirstAlertHit = CheckFirstAlert(fields, message.AccountID, message.Uid);
            RateByLearning(message, fields, bayesKnobs);
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Runs the live filters; returns the name of the first filter (in priority order) that
        /// matched, counting the match in its statistics and raising OnRegExEmail, or null.
        /// </summary>
        private string MatchFilters(FetchMailEventArgs message, MessageFields fields, bool countStats)
        {
            FilterSet set;
            lock (filterLock)
            {
                set = liveFilters;
            }
            string matched = FilterSet.Matched(RunFilters(set, fields)).FirstOrDefault();
            if (matched == null)
            {
                return null;
            }
            string name = FilterName(matched);
            if (countStats)
            {
                using (SQLiteConnection connection = OpenDatabase())
                {
                    Execute(connection, "INSERT OR IGNORE INTO filterstats (name) VALUES (@p0);", name);
                    Execute(connection, "UPDATE filterstats SET matched = matched + 1, lastmatch = @p1 WHERE name = @p0;", name, DbDate(DateTime.Now));
                }
            }
            events.OnRegExEmail(this, new RegExEventArgs { AccountID = message.AccountID, Uid = message.Uid, FilterName = name });
            return name;
        }

        private List<KeyValuePair<string, int>> RunFilters(FilterSet set, MessageFields fields)
        {
            return set.Run(fields, address => FriendsListFind(address).Length > 0, address => BlacklistFind(address).Length > 0);
        }

        /// <summary>The settings pages send each filter under its name in Base64 (UTF-8).</summary>
        private static string FilterName(string base64Name)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64Name));
            }
            catch (FormatException)
            {
                return base64Name;
            }
        }

        /// <summary>
        /// Runs the live filters and then the filter being tested on a cached message; returns
        /// FILTERTEST/REGEX/FILTERS/FILTER/{NAME, OUTPUT_SIZE}, one FILTER for each entry (none
        /// when the message is not cached).
        /// </summary>
        public string FilterTest(string accountId, string accountName, string msgId, eFilterTest test)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<FILTERTEST><REGEX><FILTERS /></REGEX></FILTERTEST>");
            XmlNode filtersNode = doc.SelectSingleNode("FILTERTEST/REGEX/FILTERS");
            string source = GetCachedEmail(msgId, accountId);
            if (source.Length > 0 && !source.StartsWith("<EXCEPTION>"))
            {
                int size;
                using (SQLiteConnection connection = OpenDatabase())
                {
                    size = Convert.ToInt32(Scalar(connection, "SELECT IFNULL(size, 0) FROM cache WHERE accountid = @p0 AND uid = @p1;", accountId, msgId));
                }
                MessageFields fields = new MessageFields(source, size, accountName);
                FilterSet[] sets;
                lock (filterLock)
                {
                    sets = new[] { liveFilters, testFilters };
                }
                foreach (KeyValuePair<string, int> result in sets.SelectMany(s => RunFilters(s, fields)))
                {
                    XmlElement filter = doc.CreateElement("FILTER");
                    filter.AppendChild(doc.CreateElement("NAME")).InnerText = result.Key;
                    filter.AppendChild(doc.CreateElement("OUTPUT_SIZE")).InnerText = result.Value.ToString();
                    filtersNode.AppendChild(filter);
                }
            }
            return doc.OuterXml;
        }

        #region Filter statistics

        // Each filter's match count and last match date, by its name (case ignored).

        public void FSAdd(string filterName)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "INSERT OR IGNORE INTO filterstats (name) VALUES (@p0);", filterName);
            }
        }

        /// <summary>A renamed filter keeps its statistics.</summary>
        public void FSEdit(string oldName, string newName)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                if (Execute(connection, "UPDATE OR REPLACE filterstats SET name = @p1 WHERE name = @p0;", oldName, newName) == 0)
                {
                    Execute(connection, "INSERT OR IGNORE INTO filterstats (name) VALUES (@p0);", newName);
                }
            }
        }

        public void FSDelete(string filterName)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM filterstats WHERE name = @p0;", filterName);
            }
        }

        /// <summary>matched is the number of matches ("0" for none); lastDate the last one's date or "".</summary>
        public void FSGetStats(string filterName, out string matched, out string lastDate)
        {
            matched = "0";
            lastDate = "";
            using (SQLiteConnection connection = OpenDatabase())
            using (SQLiteCommand command = CreateCommand(connection, "SELECT matched, lastmatch FROM filterstats WHERE name = @p0;", filterName))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    matched = reader.GetValue(0).ToString();
                    lastDate = reader.IsDBNull(1) ? "" : reader.GetString(1);
                }
            }
        }

        #endregion
    }
}
