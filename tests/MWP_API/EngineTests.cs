/*
 * Exercises the MWPapi engine against a fresh database folder for each test: friends-list editing
 * and import, the message cache and its batched extra XML, settings kept across engine instances,
 * and the database version check and upgrade. RecordingEvents subclasses MWPevents to capture
 * upgrade actions and the server-ready signal. Some of these events arrive on engine worker
 * threads, so it locks its list and exposes ManualResetEvents that the tests wait on. An older
 * database is made by dropping the version table through the engine's own connection helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using MWP_API;
using Xunit;

namespace MailWasherPro.Tests.MWP_API
{
    /// <summary>Records the database events the engine raises.</summary>
    public class RecordingEvents : MWPevents
    {
        /// <summary>
        /// Each entry is the action ID and the message joined by a space, so an empty message
        /// leaves a trailing space, as in "UPGRADE_DONE ".
        /// </summary>
        public readonly List<string> Actions = new List<string>();
        public readonly ManualResetEvent UpgradeDone = new ManualResetEvent(false);
        public readonly ManualResetEvent Ready = new ManualResetEvent(false);
        /// <summary>
        /// Thread that raised UPGRADE_DONE, compared with the test thread to show the upgrade ran
        /// in the background.
        /// </summary>
        public int UpgradeThread;

        public override void OnServerReady(object sender, TimeSpan readyTimeSpan)
        {
            Ready.Set();
        }

        public override void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string actionID, string message)
        {
            // Locked because upgrade events come from a worker thread while the test may be
            // reading the list.
            lock (Actions)
            {
                Actions.Add(actionID + " " + message);
            }
            if (actionID == "UPGRADE_DONE")
            {
                UpgradeThread = Thread.CurrentThread.ManagedThreadId;
                UpgradeDone.Set();
            }
        }
    }

    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new EngineTests for every test, so each test gets its own folder and
        /// database.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "mwpapi-" + Guid.NewGuid().ToString("N"));
        private readonly RecordingEvents events = new RecordingEvents();
        private readonly MWPapi api;

        public EngineTests()
        {
            Directory.CreateDirectory(dataDir);
            api = new MWPapi(events, dataDir);
        }

        public void Dispose()
        {
            // true removes the database and any files written for the test together with the
            // folder.
            Directory.Delete(dataDir, true);
        }

        [Fact]
        public void FriendsListAddFindModifyDelete()
        {
            // Add returns the stored entry; entries are regular expressions, which is why the dots
            // are escaped.
            Assert.Equal(@"joe@example\.com", api.FriendsListAdd(@"joe@example\.com"));
            // A second add that differs only in case is refused with an empty string.
            Assert.Equal("", api.FriendsListAdd(@"JOE@example\.com"));
            Assert.Equal(@"[\w\.-]+@friends\.org", api.FriendsListAdd(@"[\w\.-]+@friends\.org"));

            // Find matches an address against the stored patterns regardless of case and returns
            // the pattern that matched; the escaped dot is why friendsXorg misses.
            Assert.Equal(@"joe@example\.com", api.FriendsListFind("Joe@Example.com"));
            Assert.Equal(@"[\w\.-]+@friends\.org", api.FriendsListFind("ann.lee@friends.org"));
            Assert.Equal("", api.FriendsListFind("ann@friendsXorg"));
            // The blacklist is a separate list, so a friend is not found there.
            Assert.Equal("", api.BlacklistFind("joe@example.com"));

            // Modify and Delete return the resulting entry, and after each step the old pattern no
            // longer matches.
            Assert.Equal(@"jo@example\.com", api.FriendsListModify(@"joe@example\.com", @"jo@example\.com"));
            Assert.Equal("", api.FriendsListFind("joe@example.com"));
            Assert.Equal(@"jo@example\.com", api.FriendsListDelete(@"jo@example\.com"));
            Assert.Equal("", api.FriendsListFind("jo@example.com"));
        }

        [Fact]
        public void FriendsListImportsFileAndPages()
        {
            // One entry per line, optionally as pattern|name; the blank line and the repeated a
            // entry are not imported, which leaves 3.
            File.WriteAllLines(Path.Combine(dataDir, "import.txt"),
                new[] { @"c@x\.com|Cee", @"a@x\.com", "", @"b@x\.com", @"a@x\.com" });

            // The relative file name is resolved against the data folder, where the file was
            // written.
            XmlDocument result = api.FriendsListImportFromFile("import.txt", true);

            Assert.Equal("3", result.SelectSingleNode("IMPORT/IMPORTED").InnerText);
            // Three rows raise only the table start and done events, with no progress event.
            Assert.Equal(new[] { "IMPORT_TABLE_START friendslist", "IMPORT_TABLE_DONE friendslist" }, events.Actions);
            // total counts all three stored entries, while the page asked for here holds a single
            // item.
            XmlDocument page = api.FriendsListGet(1, 2, "");
            Assert.Equal("3", page.DocumentElement.GetAttribute("total"));
            XmlNode item = page.SelectSingleNode("LIST/ITEM");
            Assert.Single(page.SelectNodes("LIST/ITEM"));
            Assert.Equal(@"c@x\.com", item["ENTRY"].InnerText);
            Assert.Equal("Cee", item["NAME"].InnerText);
            Assert.Equal("None", item["CATEGORY"].InnerText);
            // A non-empty filter narrows the total to the matching entries, here only b@x\.com.
            Assert.Equal("1", api.FriendsListGet(0, 0, "b@").DocumentElement.GetAttribute("total"));
        }

        [Fact]
        public void CachedMessageAndXtraBatchReadBack()
        {
            // CacheEmail takes the account and then the uid, while GetCachedEmail takes the uid
            // and then the account; a missing uid gives an empty string.
            api.CacheEmail("Acct1", "uid1", "Subject: hi\r\n\r\nbody");
            Assert.Equal("Subject: hi\r\n\r\nbody", api.GetCachedEmail("uid1", "Acct1"));
            Assert.Equal("", api.GetCachedEmail("uid2", "Acct1"));
            // With no extra data stored, the returned document is empty rather than null.
            Assert.Null(api.GetCachedXtra("Acct1", "uid1").DocumentElement);

            XmlDocument xtra = new XmlDocument();
            xtra.LoadXml("<EXTRA_XML><Read /></EXTRA_XML>");
            // Items added to the batch are written only by DoCachedXtraDataItems, so the read
            // before that call still finds nothing.
            api.InitCachedXtraDataItemsList();
            api.AddToCachedXtraDataItemsList("Acct1", "uid1", xtra);
            Assert.Null(api.GetCachedXtra("Acct1", "uid1").DocumentElement);
            api.DoCachedXtraDataItems();

            Assert.NotNull(api.GetCachedXtra("Acct1", "uid1").SelectSingleNode("EXTRA_XML/Read"));
            // Storing the extra data leaves the cached source unchanged.
            Assert.Equal("Subject: hi\r\n\r\nbody", api.GetCachedEmail("uid1", "Acct1"));
        }

        [Fact]
        public void SettingsAreKeptForANewEngine()
        {
            XmlDocument settings = api.GetSettingXml();
            // A new database starts with a maximum cache age of 7.
            Assert.Equal("7", settings.SelectSingleNode("SETTINGS/MaxCacheDays").InnerText);
            settings.SelectSingleNode("SETTINGS/MaxRBLthreads").InnerText = "15";
            api.SetSettingXml(settings);
            XmlDocument knobs = api.GetBayesianKnobsXml();
            knobs.SelectSingleNode("BayesKnobs/MinWordLength").InnerText = "3";
            api.SetBayesianKnobsXml(knobs);

            // A second engine over the same folder sees only what the first one saved.
            MWPapi restarted = new MWPapi(new MWPevents(), dataDir);

            Assert.Equal("15", restarted.GetSettingXml().SelectSingleNode("SETTINGS/MaxRBLthreads").InnerText);
            Assert.Equal("3", restarted.GetBayesianKnobsXml().SelectSingleNode("BayesKnobs/MinWordLength").InnerText);
            // RBL checking is off by default.
            Assert.Equal("0", restarted.GetRBLknobsXml().SelectSingleNode("RBLknobs/RBLenable").InnerText);
        }

        /// <summary>Makes the database one written before the engine kept its version.</summary>
        private void MakeDatabaseOlder()
        {
            // Without the dbversion table, the engine treats the database as one written before
            // versioning.
            using (System.Data.SQLite.SQLiteConnection connection = api.OpenDatabase())
            {
                MWPapi.Execute(connection, "DROP TABLE dbversion;");
            }
        }

        [Fact]
        public void StartAsksForTheUpgradeOfAnOlderDatabaseOnly()
        {
            // Start checks the version in the background and raises OnServerReady when it
            // finishes, so the test waits on Ready before it reads the actions.
            api.Start();
            Assert.True(events.Ready.WaitOne(10000));
            Assert.Equal(new[] { "UPGRADE_NOT_REQUIRED " }, events.Actions);

            MakeDatabaseOlder();
            RecordingEvents restarted = new RecordingEvents();
            new MWPapi(restarted, dataDir).Start();

            Assert.True(restarted.Ready.WaitOne(10000));
            // For an older database, Start only announces the upgrade and does not run it.
            Assert.Equal(new[] { "UPGRADE_START " }, restarted.Actions);
        }

        [Fact]
        public void DatabaseUpgradeRaisesEventsInOrderAndKeepsChosenRows()
        {
            // Twelve rows raise one IMPORT_PROGRESS event during the upgrade, where the three rows
            // in the import test raised none.
            for (int i = 0; i < 12; i++)
            {
                api.FriendsListAdd("friend" + i + @"@x\.com");
            }
            api.BlacklistAdd(@"spam@x\.com");
            api.CacheEmail("Acct1", "uid1", "source");
            MakeDatabaseOlder();

            // With these arguments, the friends list is carried into the new database while the
            // blacklist and the cache are not, as the metrics below show.
            api.DatabaseUpgrade(-1, -1, 0, -1);

            // The upgrade runs on another thread, and waiting for UPGRADE_DONE is what lets the
            // order check below see the full list.
            Assert.True(events.UpgradeDone.WaitOne(10000));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, events.UpgradeThread);
            // Three tables are exported, the database is rebuilt, and the same three tables are
            // imported.
            Assert.Equal(new[]
            {
                "EXPORT_START ", "EXPORT_TABLE_START friendslist", "EXPORT_TABLE_DONE friendslist",
                "EXPORT_TABLE_START friendscategories", "EXPORT_TABLE_DONE friendscategories",
                "EXPORT_TABLE_START filterstats", "EXPORT_TABLE_DONE filterstats", "EXPORT_DONE ",
                "MAKE_DB_START ", "MAKE_DB_DONE ", "IMPORT_START ", "IMPORT_TABLE_START friendslist",
                "IMPORT_PROGRESS friendslist", "IMPORT_TABLE_DONE friendslist", "IMPORT_TABLE_START friendscategories",
                "IMPORT_TABLE_DONE friendscategories", "IMPORT_TABLE_START filterstats", "IMPORT_TABLE_DONE filterstats",
                "IMPORT_DONE ", "UPGRADE_DONE "
            }, events.Actions);
            MWPdatabaseMetrics metrics = api.GetDatabaseMetrics();
            Assert.Equal(12, metrics.FriendsCount);
            Assert.Equal(0, metrics.BlackCount);
            Assert.Equal(0, metrics.CacheCount);
            Assert.Equal(@"friend3@x\.com", api.FriendsListFind("friend3@x.com"));
            using (System.Data.SQLite.SQLiteConnection connection = api.OpenDatabase())
            {
                // The rebuilt database stores the current version in dbversion.
                Assert.Equal((long)MWPapi.DatabaseVersion, MWPapi.Scalar(connection, "SELECT version FROM dbversion;"));
            }
        }
    }
}
