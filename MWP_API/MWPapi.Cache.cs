using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// The message cache: the source of each checked message and its "extra" XML (EXTRA_XML, e.g.
    /// a Read child once read), per account and uid. Entries older than MaxCacheDays are dropped.
    /// </summary>
    public partial class MWPapi
    {
        private readonly object xtraLock = new object();
        private List<string[]> xtraItems = new List<string[]>();

        /// <summary>Keeps the source of a checked message and the size the server gave; its extra XML stays as it was.</summary>
        internal void CacheEmail(string accountId, string uid, string source, int size = 0)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                if (Execute(connection, "UPDATE cache SET source = @p0, size = @p3 WHERE accountid = @p1 AND uid = @p2;", source, accountId, uid, size) == 0)
                {
                    Execute(connection, "INSERT INTO cache (accountid, uid, source, added, size) VALUES (@p0, @p1, @p2, @p3, @p4);",
                        accountId, uid, source, DbDate(DateTime.Now), size);
                }
            }
        }

        /// <summary>
        /// Returns the source of a cached message, "" when it is not cached, or text starting
        /// with &lt;EXCEPTION&gt; when the cache cannot be read.
        /// </summary>
        public string GetCachedEmail(string uid, string accountId)
        {
            try
            {
                using (SQLiteConnection connection = OpenDatabase())
                {
                    object source = Scalar(connection, "SELECT source FROM cache WHERE accountid = @p0 AND uid = @p1;", accountId, uid);
                    return source as string ?? "";
                }
            }
            catch (Exception ex)
            {
                return "<EXCEPTION>" + System.Security.SecurityElement.Escape(ex.Message) + "</EXCEPTION>";
            }
        }

        /// <summary>Returns the extra XML of a message; a document with no root when there is none.</summary>
        public XmlDocument GetCachedXtra(string accountId, string uid)
        {
            XmlDocument doc = new XmlDocument();
            using (SQLiteConnection connection = OpenDatabase())
            {
                string xtra = Scalar(connection, "SELECT xtra FROM cache WHERE accountid = @p0 AND uid = @p1;", accountId, uid) as string;
                if (!string.IsNullOrEmpty(xtra))
                {
                    doc.LoadXml(xtra);
                }
            }
            return doc;
        }

        /// <summary>Starts a batch of extra XML writes.</summary>
        public void InitCachedXtraDataItemsList()
        {
            lock (xtraLock)
            {
                xtraItems = new List<string[]>();
            }
        }

        public void AddToCachedXtraDataItemsList(string accountId, string uid, XmlDocument xtra)
        {
            lock (xtraLock)
            {
                xtraItems.Add(new[] { accountId, uid, xtra.OuterXml });
            }
        }

        /// <summary>Writes the batch in one transaction and empties it.</summary>
        public void DoCachedXtraDataItems()
        {
            List<string[]> items;
            lock (xtraLock)
            {
                items = xtraItems;
                xtraItems = new List<string[]>();
            }
            string now = DbDate(DateTime.Now);
            using (SQLiteConnection connection = OpenDatabase())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                foreach (string[] item in items)
                {
                    if (Execute(connection, "UPDATE cache SET xtra = @p0 WHERE accountid = @p1 AND uid = @p2;", item[2], item[0], item[1]) == 0)
                    {
                        Execute(connection, "INSERT INTO cache (accountid, uid, xtra, added) VALUES (@p0, @p1, @p2, @p3);", item[0], item[1], item[2], now);
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>Drops the messages cached more than days ago.</summary>
        internal void PurgeCache(int days)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM cache WHERE added < @p0;", DbDate(DateTime.Now.AddDays(-days)));
            }
        }
    }
}
