/*
 * Checks that GetRowStatus is null when the sender matched no list, and the blacklisted tag when
 * it matched the blacklist. When the row also has a friend match, the friend tag wins.
 */
using MailWasherPro.Data;
using Xunit;

namespace MailWasherPro.Tests
{
    public class RowStatusTests
    {
        [Fact]
        public void StatusNamesTheListTheSenderMatched()
        {
            EmailDataSet.EmailTableDataTable table = new EmailDataSet.EmailTableDataTable();
            EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)table.NewRow();
            table.Rows.Add(row);
            Assert.Null(EmailDataSet.GetRowStatus(row));

            row.BlacklistMatch = "*@spam.example";
            Assert.Equal(EmailClassificationText.BlacklistedTag, EmailDataSet.GetRowStatus(row));

            // The callers take any status but the friend tag as blacklisted.
            row.FriendMatch = "jane@example.com";
            Assert.Equal(EmailClassificationText.FriendTag, EmailDataSet.GetRowStatus(row));
        }
    }
}
