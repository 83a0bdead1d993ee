/*
 * Checks the email table behind the main window's message list: rows built from fetched messages,
 * rated, filtered through a DataView, moved to a recycle bin and saved and loaded. Each test
 * starts from its own table or data set, so no state is shared between tests. Rows are made
 * through the Fetched helper, and the tests then read the row's typed properties and raw columns.
 */
using System;
using System.Data;
using System.IO;
using MailWasherPro.Data;
using MWP_API;
using Xunit;

namespace MailWasherPro.Tests
{
    public class MainWindowRowsTests
    {
        /// <summary>
        /// Takes the row from NewRow so it has the table's columns, fills it from the message,
        /// rates it against the filter rating, and only then adds it to the table and returns it.
        /// </summary>
        private static EmailDataSet.EmailTableRow Fetched(EmailDataSet.EmailTableDataTable table, FetchMailEventArgs e, int filterRating)
        {
            EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)table.NewRow();
            EmailDataSet.FillRow(row, e);
            EmailDataSet.RateRow(row, e, filterRating);
            table.Rows.Add(row);
            return row;
        }

        [Fact]
        public void FetchedMessageBecomesRatedRowAndUserMarksStay()
        {
            EmailDataSet.EmailTableDataTable table = new EmailDataSet.EmailTableDataTable();
            DateTime received = new DateTime(2024, 5, 6, 7, 8, 9);
            FetchMailEventArgs e = new FetchMailEventArgs
            {
                AccountID = "Acct1", AccountName = "Home", Uid = "INBOX:7", From = "\"Jane\" <Jane@Mail.Example.org>",
                Subject = "Offer", Received = received, BlacklistMatch = "*@mail.example.org", RBLHit = "192.0.2.1;zen", BayesianValue = 30
            };
            // 30 - 200 (blacklist) - 50 (RBL) + 20 (filter) = -200: spam, marked for deletion.
            EmailDataSet.EmailTableRow row = Fetched(table, e, 20);
            Assert.Equal(-200, row.TotalValue);
            Assert.Equal("Spam", row.SpamFlag);
            Assert.Equal("Spam", row.Status);
            Assert.True(row.DeleteFlag);
            // Sender is the address from inside the angle brackets with its case kept, and Domain
            // is the part after the @ in lower case.
            Assert.Equal("Jane@Mail.Example.org", row["Sender"]);
            Assert.Equal("mail.example.org", row["Domain"]);
            Assert.Equal(received, row.Sent);
            // SentDate keeps only the date part of the received time, here 6 May at midnight.
            Assert.Equal(received.Date, row["SentDate"]);

            // Rated again as good: a row the user marked keeps its mark, one set for deletion by
            // hand keeps that.
            FetchMailEventArgs good = new FetchMailEventArgs { FriendMatch = "jane@mail.example.org", BayesianValue = 1 };
            row.UserDelete = true;
            // A friend match makes the row Good, but the user's delete mark keeps DeleteFlag set.
            EmailDataSet.RateRow(row, good, 0);
            Assert.Equal("Good", row.SpamFlag);
            Assert.True(row.DeleteFlag);
            row.UserActioned = true;
            row.SpamFlag = "Spam";
            // Once UserActioned is set, rating keeps the user's Spam flag but still recomputes the
            // score: 200 for the friend plus 1 Bayesian makes 201.
            EmailDataSet.RateRow(row, good, 0);
            Assert.Equal("Spam", row.SpamFlag);
            Assert.Equal(201, row.TotalValue);
        }

        [Fact]
        public void ListTickRatesTheRowWhateverItsMark()
        {
            EmailDataSet.EmailTableDataTable table = new EmailDataSet.EmailTableDataTable();
            // -100 (learning) - 50 (RBL) - 150 (First Alert) = -300; a friend's +200 leaves it spam.
            FetchMailEventArgs e = new FetchMailEventArgs
            {
                AccountID = "A", Uid = "1", From = "ann@example.org", Received = DateTime.Now, RBLHit = "192.0.2.1;zen", FirstAlertHit = true, BayesianValue = -100
            };
            EmailDataSet.EmailTableRow row = Fetched(table, e, 0);

            // The grid's tick sets UserActioned before the main window rates the row (ChangeListEntry).
            row.UserActioned = true;
            e.FriendMatch = "ann@example.org";
            // The fourth argument is the mark the tick passes in, and Good wins even though the
            // score of -300 + 200 = -100 is still negative; the row is also no longer marked for
            // deletion.
            EmailDataSet.RateRow(row, e, 0, "Good");
            Assert.Equal("Good", row.SpamFlag);
            Assert.False(row.DeleteFlag);
            e.FriendMatch = null;
            // An empty mark with no friend leaves the score at -300, so the row goes back to Spam
            // and is marked for deletion, even though UserActioned is set.
            EmailDataSet.RateRow(row, e, 0, "");
            Assert.Equal("Spam", row.SpamFlag);
            Assert.True(row.DeleteFlag);
        }

        [Fact]
        public void RowFilterNarrowsToAccountSearchAndVisibleRows()
        {
            EmailDataSet.EmailTableDataTable table = new EmailDataSet.EmailTableDataTable();
            // The apostrophe, % and brackets are special in DataView filter text, so the filter
            // only matches if BuildRowFilter escapes them.
            Fetched(table, new FetchMailEventArgs { AccountID = "A'1", Uid = "1", From = "a@x.org", Subject = "50% off [now]", Received = DateTime.Now }, 0);
            Fetched(table, new FetchMailEventArgs { AccountID = "A'1", Uid = "2", From = "b@x.org", Subject = "50 off now", Received = DateTime.Now }, 0);
            Fetched(table, new FetchMailEventArgs { AccountID = "B", Uid = "3", From = "c@x.org", Subject = "50% off [now]", Received = DateTime.Now.AddYears(-1) }, 0).Hide = true;

            DataView view = new DataView(table);
            // Only the exact subject matches. The true first argument lets the hidden third row
            // count, giving 2.
            view.RowFilter = EmailDataSet.BuildRowFilter(true, null, null, null, "50% off [now]", null);
            Assert.Equal(2, view.Count);
            // With false the hidden row drops out, leaving only the first row.
            view.RowFilter = EmailDataSet.BuildRowFilter(false, null, null, null, "50% off [now]", null);
            Assert.Single(view);
            view.RowFilter = EmailDataSet.BuildRowFilter(true, "A'1", null, null, null, null);
            Assert.Equal(2, view.Count);
            // The year-old row falls before the seven-day cutoff, so the two rows received now
            // remain.
            view.RowFilter = EmailDataSet.BuildRowFilter(true, null, null, null, null, DateTime.Today.AddDays(-7));
            Assert.Equal(2, view.Count);
        }

        [Fact]
        public void WashedRowsMoveToRecycleBinKeptWhileRecent()
        {
            EmailDataSet inbox = new EmailDataSet();
            EmailDataSet.EmailTableRow old = Fetched(inbox.EmailTable, new FetchMailEventArgs { AccountID = "A", Uid = "1", Subject = "old", Received = DateTime.Now }, 0);
            EmailDataSet.EmailTableRow recent = Fetched(inbox.EmailTable, new FetchMailEventArgs { AccountID = "A", Uid = "2", Subject = "recent", Received = DateTime.Now }, 0);
            recent.DeleteFlag = true;

            EmailDataSet recycleBin = new EmailDataSet();
            // The time passed in is kept with the moved row, and Load compares it against its
            // cutoff.
            recycleBin.EmailTable.MoveFrom(old, DateTime.Now.AddDays(-40));
            recycleBin.EmailTable.MoveFrom(recent, DateTime.Now);
            Assert.Equal(0, inbox.EmailTable.Rows.Count);
            // The row is moved out of the inbox, and it arrives in the bin with its deletion mark
            // cleared.
            Assert.False(recycleBin.EmailTable.FindMessage("A", "2").DeleteFlag);

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                recycleBin.EmailTable.Save(file);
                EmailDataSet loaded = new EmailDataSet();
                // The cutoff is 30 days ago, so the row moved 40 days ago is dropped on load and
                // the recent one stays.
                loaded.EmailTable.Load(file, DateTime.Now.AddDays(-30));
                Assert.Equal(1, loaded.EmailTable.Rows.Count);
                Assert.Equal("recent", loaded.EmailTable.FindMessage("A", "2").Subject);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
