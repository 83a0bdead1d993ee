using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// The engine database cache/MWP.db3: its schema and version, the SQL helpers the other parts use, the
    /// row counts and the upgrade that rebuilds it keeping the chosen tables.
    /// </summary>
    public partial class MWPapi
    {
        internal const string FriendsTable = "friendslist";
        internal const string BlacklistTable = "blacklist";
        internal const string CorpusTable = "corpus";
        internal const string CacheTable = "cache";
        /// <summary>
        /// The version a new database is stamped with; one of an older version asks for the upgrade at start.
        /// Version 2 keeps the size the server gave with each cached message.
        /// </summary>
        internal const int DatabaseVersion = 2;

        /// <summary>Category 1 is "None", the category every friend gets unless given another.</summary>
        private static readonly string[] Schema =
        {
            "CREATE TABLE IF NOT EXISTS friendscategories (idx INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, colour TEXT);",
            "INSERT OR IGNORE INTO friendscategories (idx, name, colour) VALUES (1, 'None', '#00FFFFFF');",
            "CREATE TABLE IF NOT EXISTS friendslist (idx INTEGER PRIMARY KEY AUTOINCREMENT, entry TEXT NOT NULL UNIQUE COLLATE NOCASE, " +
                "name TEXT, category INTEGER NOT NULL DEFAULT 1, added TEXT, lastseen TEXT);",
            "CREATE TABLE IF NOT EXISTS blacklist (idx INTEGER PRIMARY KEY AUTOINCREMENT, entry TEXT NOT NULL UNIQUE COLLATE NOCASE, " +
                "name TEXT, category INTEGER NOT NULL DEFAULT 1, added TEXT, lastseen TEXT);",
            "CREATE TABLE IF NOT EXISTS corpus (idx INTEGER PRIMARY KEY AUTOINCREMENT, spam INTEGER NOT NULL, accountid TEXT, uid TEXT, " +
                "source TEXT, added TEXT);",
            "CREATE TABLE IF NOT EXISTS cache (accountid TEXT NOT NULL, uid TEXT NOT NULL, source TEXT, xtra TEXT, added TEXT, size INTEGER, " +
                "PRIMARY KEY (accountid, uid));",
            "CREATE TABLE IF NOT EXISTS filterstats (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, matched INTEGER NOT NULL DEFAULT 0, " +
                "lastmatch TEXT);",
            "CREATE TABLE IF NOT EXISTS rblcache (ip TEXT NOT NULL, zone TEXT NOT NULL COLLATE NOCASE, listed INTEGER NOT NULL, added TEXT, " +
                "PRIMARY KEY (ip, zone));",
            "CREATE TABLE IF NOT EXISTS facache (item TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, rule TEXT, added TEXT);",
            "CREATE TABLE IF NOT EXISTS dbversion (version INTEGER NOT NULL);"
        };

        private readonly object upgradeLock = new object();

        internal string DatabaseFile
        {
            get { return Path.Combine(CacheDirectory, "MWP.db3"); }
        }

        /// <summary>
        /// Opens the database, creating the file and any missing table first. A new file gets the current
        /// version; one written before the version was kept has none, so it counts as older.
        /// </summary>
        internal SQLiteConnection OpenDatabase()
        {
            Directory.CreateDirectory(CacheDirectory);
            bool created = !File.Exists(DatabaseFile);
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + DatabaseFile + ";Version=3;Pooling=False;Default Timeout=30;");
            connection.Open();
            foreach (string sql in Schema)
            {
                Execute(connection, sql);
            }
            if (created)
            {
                Execute(connection, "INSERT INTO dbversion (version) VALUES (@p0);", DatabaseVersion);
            }
            return connection;
        }

        /// <summary>Raises UPGRADE_START when the database is of an older version, else UPGRADE_NOT_REQUIRED.</summary>
        private void CheckDatabaseVersion()
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                bool older = Convert.ToInt32(Scalar(connection, "SELECT IFNULL(MAX(version), 0) FROM dbversion;")) < DatabaseVersion;
                RaiseUpgrade(older ? "UPGRADE_START" : "UPGRADE_NOT_REQUIRED", "");
            }
        }

        /// <summary>Runs SQL whose values are given as @p0, @p1 … in the order of args.</summary>
        internal static int Execute(SQLiteConnection connection, string sql, params object[] args)
        {
            using (SQLiteCommand command = CreateCommand(connection, sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal static object Scalar(SQLiteConnection connection, string sql, params object[] args)
        {
            using (SQLiteCommand command = CreateCommand(connection, sql, args))
            {
                return command.ExecuteScalar();
            }
        }

        internal static SQLiteCommand CreateCommand(SQLiteConnection connection, string sql, params object[] args)
        {
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>Dates are kept as sortable text, so comparing the text compares the dates.</summary>
        internal static string DbDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public MWPdatabaseMetrics GetDatabaseMetrics()
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                return new MWPdatabaseMetrics
                {
                    FriendsCount = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM friendslist;")),
                    BlackCount = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM blacklist;")),
                    CorpusCount = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM corpus;")),
                    CacheCount = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM cache;"))
                };
            }
        }

        /// <summary>
        /// Rebuilds the database on an engine thread, in the current version. Each argument is 0 to keep that table's rows
        /// or -1 to let them go; the friends' categories and the filter statistics are always kept. Progress is reported
        /// through OnDatabaseUpgradeEvent, the message naming the table.
        /// </summary>
        public void DatabaseUpgrade(int cache, int corpus, int friends, int blacklist)
        {
            List<string> keep = new List<string>();
            if (friends == 0) keep.Add(FriendsTable);
            if (blacklist == 0) keep.Add(BlacklistTable);
            if (corpus == 0) keep.Add(CorpusTable);
            if (cache == 0) keep.Add(CacheTable);
            keep.Add("friendscategories");
            keep.Add("filterstats");

            RunOnEngineThread("MWP database upgrade", () =>
            {
                lock (upgradeLock)
                {
                    UpgradeDatabase(keep);
                }
            });
        }

        private void UpgradeDatabase(List<string> keep)
        {
            Dictionary<string, List<object[]>> rows = new Dictionary<string, List<object[]>>();
            Dictionary<string, string[]> columns = new Dictionary<string, string[]>();

            RaiseUpgrade("EXPORT_START", "");
            using (SQLiteConnection connection = OpenDatabase())
            {
                foreach (string table in keep)
                {
                    RaiseUpgrade("EXPORT_TABLE_START", table);
                    List<object[]> tableRows = new List<object[]>();
                    using (SQLiteCommand command = CreateCommand(connection, "SELECT * FROM " + table + ";"))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        string[] names = new string[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                        }
                        columns[table] = names;
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            tableRows.Add(values);
                        }
                    }
                    rows[table] = tableRows;
                    RaiseUpgrade("EXPORT_TABLE_DONE", table);
                }
            }
            RaiseUpgrade("EXPORT_DONE", "");

            RaiseUpgrade("MAKE_DB_START", "");
            string oldFile = DatabaseFile + ".old";
            File.Delete(oldFile);
            File.Move(DatabaseFile, oldFile);
            using (SQLiteConnection connection = OpenDatabase())
            {
                RaiseUpgrade("MAKE_DB_DONE", "");

                RaiseUpgrade("IMPORT_START", "");
                foreach (string table in keep)
                {
                    RaiseUpgrade("IMPORT_TABLE_START", table);
                    string[] names = columns[table];
                    string[] parameters = new string[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        parameters[i] = "@p" + i;
                    }
                    string sql = "INSERT OR REPLACE INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", parameters) + ");";
                    int count = 0;
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        foreach (object[] values in rows[table])
                        {
                            Execute(connection, sql, values);
                            // One progress event stands for ten records.
                            if (++count % 10 == 0)
                            {
                                RaiseUpgrade("IMPORT_PROGRESS", table);
                            }
                        }
                        transaction.Commit();
                    }
                    RaiseUpgrade("IMPORT_TABLE_DONE", table);
                }
                RaiseUpgrade("IMPORT_DONE", "");
            }
            File.Delete(oldFile);
            RaiseUpgrade("UPGRADE_DONE", "");
        }

        private void RaiseUpgrade(string actionID, string message)
        {
            events.OnDatabaseUpgradeEvent(this, null, actionID, message);
        }
    }
}
