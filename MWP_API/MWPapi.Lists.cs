using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// The friends list and the blacklist. Each entry is stored as the settings page writes it:
    /// an address with its regex characters escaped, where a wildcard stands as a regex. An
    /// address is on a list when an entry matches all of it, ignoring case. The operations have
    /// the shapes of the list delegates of the friends and blacklist page.
    /// </summary>
    public partial class MWPapi
    {
        public XmlDocument FriendsListImportFromFile(string filename, bool append) { return ImportListFromFile(FriendsTable, filename, append); }
        public string FriendsListPurge() { return PurgeList(FriendsTable); }
        public string FriendsListAdd(string item) { return AddToList(FriendsTable, item); }
        public string FriendsListModify(string oldItem, string newItem) { return ModifyListItem(FriendsTable, oldItem, newItem); }
        public string FriendsListDelete(string item) { return DeleteFromList(FriendsTable, item); }
        public string FriendsListCleanup(int days) { return ListCleanup(FriendsTable, days); }
        public string FriendsListFind(string address) { return FindListEntry(FriendsTable, address); }
        public XmlDocument FriendsListGet(int page, int pageSize, string pattern) { return GetList(FriendsTable, page, pageSize, pattern); }

        public XmlDocument BlacklistImportFromFile(string filename, bool append) { return ImportListFromFile(BlacklistTable, filename, append); }
        public string BlacklistPurge() { return PurgeList(BlacklistTable); }
        public string BlacklistAdd(string item) { return AddToList(BlacklistTable, item); }
        public string BlacklistModify(string oldItem, string newItem) { return ModifyListItem(BlacklistTable, oldItem, newItem); }
        public string BlacklistDelete(string item) { return DeleteFromList(BlacklistTable, item); }
        public string BlacklistCleanup(int days) { return ListCleanup(BlacklistTable, days); }
        public string BlacklistFind(string address) { return FindListEntry(BlacklistTable, address); }
        public XmlDocument BlacklistGet(int page, int pageSize, string pattern) { return GetList(BlacklistTable, page, pageSize, pattern); }

        /// <summary>
        /// Imports one entry a line (optionally "entry|name") from a file; a name without a folder
        /// is taken from the user data folder. Without append the list is emptied first. Raises
        /// IMPORT_TABLE_START, IMPORT_PROGRESS for each ten lines and IMPORT_TABLE_DONE, and
        /// returns IMPORT/{TABLE, IMPORTED, SKIPPED}.
        /// </summary>
        private XmlDocument ImportListFromFile(string table, string filename, bool append)
        {
            string path = Path.IsPathRooted(filename) ? filename : Path.Combine(userDataDirectory, filename);
            int imported = 0;
            int skipped = 0;
            RaiseUpgrade("IMPORT_TABLE_START", table);
            try
            {
                string now = DbDate(DateTime.Now);
                using (SQLiteConnection connection = OpenDatabase())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    if (!append)
                    {
                        Execute(connection, "DELETE FROM " + table + ";");
                    }
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string entry = line.Trim();
                        string name = null;
                        int bar = entry.IndexOf('|');
                        if (bar > -1)
                        {
                            name = entry.Substring(bar + 1).Trim();
                            entry = entry.Substring(0, bar).TrimEnd('\\').Trim();
                        }
                        if (entry.Length > 0 && Execute(connection, "INSERT OR IGNORE INTO " + table +
                            " (entry, name, added, lastseen) VALUES (@p0, @p1, @p2, @p2);", entry, name, now) > 0)
                        {
                            imported++;
                        }
                        else
                        {
                            skipped++;
                        }
                        if ((imported + skipped) % 10 == 0)
                        {
                            RaiseUpgrade("IMPORT_PROGRESS", table);
                        }
                    }
                    transaction.Commit();
                }
            }
            finally
            {
                RaiseUpgrade("IMPORT_TABLE_DONE", table);
            }

            XmlDocument result = new XmlDocument();
            result.LoadXml("<IMPORT><TABLE /><IMPORTED /><SKIPPED /></IMPORT>");
            result.DocumentElement["TABLE"].InnerText = table;
            result.DocumentElement["IMPORTED"].InnerText = imported.ToString();
            result.DocumentElement["SKIPPED"].InnerText = skipped.ToString();
            return result;
        }

        /// <summary>Empties the list; returns how many entries went.</summary>
        private string PurgeList(string table)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                return Execute(connection, "DELETE FROM " + table + ";").ToString();
            }
        }

        /// <summary>Returns the entry added, or "" when it is empty or already on the list.</summary>
        private string AddToList(string table, string item)
        {
            string entry = (item ?? "").Trim();
            if (entry.Length == 0)
            {
                return "";
            }
            string now = DbDate(DateTime.Now);
            using (SQLiteConnection connection = OpenDatabase())
            {
                return Execute(connection, "INSERT OR IGNORE INTO " + table + " (entry, added, lastseen) VALUES (@p0, @p1, @p1);", entry, now) > 0 ? entry : "";
            }
        }

        /// <summary>Returns the new entry, or "" when the old one is not on the list or the new one already is.</summary>
        private string ModifyListItem(string table, string oldItem, string newItem)
        {
            string entry = (newItem ?? "").Trim();
            using (SQLiteConnection connection = OpenDatabase())
            {
                return entry.Length > 0 && Execute(connection, "UPDATE OR IGNORE " + table + " SET entry = @p0 WHERE entry = @p1;", entry, oldItem) > 0 ? entry : "";
            }
        }

        /// <summary>Returns the entry deleted, or "" when it was not on the list.</summary>
        private string DeleteFromList(string table, string item)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                return Execute(connection, "DELETE FROM " + table + " WHERE entry = @p0;", item) > 0 ? item : "";
            }
        }

        /// <summary>Drops the entries no message has matched for the given number of days; returns how many.</summary>
        private string ListCleanup(string table, int days)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                return Execute(connection, "DELETE FROM " + table + " WHERE lastseen < @p0;", DbDate(DateTime.Now.AddDays(-days))).ToString();
            }
        }

        /// <summary>
        /// Returns the first entry that matches the whole address (as text or as a regex, ignoring
        /// case) and marks it seen now, or "" when none does.
        /// </summary>
        private string FindListEntry(string table, string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return "";
            }
            using (SQLiteConnection connection = OpenDatabase())
            {
                string found = null;
                using (SQLiteCommand command = CreateCommand(connection, "SELECT entry FROM " + table + ";"))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (found == null && reader.Read())
                    {
                        string entry = reader.GetString(0);
                        if (EntryMatches(entry, address))
                        {
                            found = entry;
                        }
                    }
                }
                if (found == null)
                {
                    return "";
                }
                Execute(connection, "UPDATE " + table + " SET lastseen = @p0 WHERE entry = @p1;", DbDate(DateTime.Now), found);
                return found;
            }
        }

        internal static bool EntryMatches(string entry, string address)
        {
            if (string.Equals(entry, address, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                return Regex.IsMatch(address, "^(?:" + entry + ")$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// One page (from 0; a pageSize below 1 gives all) of the entries containing pattern in
        /// the entry or the name, '*' and '?' being wildcards; "" or "*" gives every entry.
        /// Returns LIST (total, page, pageSize) / ITEM (idx) / {ENTRY, NAME, CATEGORYID, CATEGORY,
        /// COLOUR, LASTSEEN}, sorted by entry.
        /// </summary>
        private XmlDocument GetList(string table, int page, int pageSize, string pattern)
        {
            string like = string.IsNullOrEmpty(pattern) ? "*" : pattern;
            like = like.IndexOfAny(new[] { '*', '?' }) > -1 ? like : "*" + like + "*";
            like = like.Replace('*', '%').Replace('?', '_');
            string where = " FROM " + table + " t LEFT JOIN friendscategories c ON c.idx = t.category WHERE t.entry LIKE @p0 OR t.name LIKE @p0";

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("LIST");
            doc.AppendChild(root);
            using (SQLiteConnection connection = OpenDatabase())
            {
                root.SetAttribute("total", Scalar(connection, "SELECT COUNT(*)" + where + ";", like).ToString());
                root.SetAttribute("page", page.ToString());
                root.SetAttribute("pageSize", pageSize.ToString());
                string sql = "SELECT t.idx, t.entry, t.name, t.category, c.name, c.colour, t.lastseen" + where +
                    " ORDER BY t.entry COLLATE NOCASE LIMIT @p1 OFFSET @p2;";
                using (SQLiteCommand command = CreateCommand(connection, sql, like, pageSize < 1 ? -1 : pageSize, pageSize < 1 ? 0 : page * pageSize))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    string[] names = { "ENTRY", "NAME", "CATEGORYID", "CATEGORY", "COLOUR", "LASTSEEN" };
                    while (reader.Read())
                    {
                        XmlElement item = doc.CreateElement("ITEM");
                        item.SetAttribute("idx", reader.GetValue(0).ToString());
                        for (int i = 0; i < names.Length; i++)
                        {
                            XmlElement child = doc.CreateElement(names[i]);
                            child.InnerText = reader.IsDBNull(i + 1) ? "" : reader.GetValue(i + 1).ToString();
                            item.AppendChild(child);
                        }
                        root.AppendChild(item);
                    }
                }
            }
            return doc;
        }
    }
}
