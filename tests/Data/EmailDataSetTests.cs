/*
 * Checks two static helpers of EmailDataSet. GetDomain pulls a lower-case host out of header
 * values, URLs, bare host paths and mailto links, and gives null when there is no host. RowValid
 * is true only while a row belongs to its table: false when the row is detached, null or deleted,
 * and true when added or modified.
 */
using System.Data;
using MailWasherPro.Data;
using Xunit;

namespace MailWasherPro.Tests
{
    public class EmailDataSetTests
    {
        [Fact]
        public void DomainComesFromHeadersLinksAndHosts()
        {
            // InfoTabContent: the From domain, a Received host, html and text links.
            Assert.Equal("mail.example.org", EmailDataSet.GetDomain("Mail.Example.org"));
            // A trailing semicolon, as in a Received header, is stripped.
            Assert.Equal("mx1.example.net", EmailDataSet.GetDomain("mx1.example.net;"));
            // The scheme, user info, port, path and query are all removed, leaving only the host.
            Assert.Equal("shop.example.com", EmailDataSet.GetDomain("https://user:pw@shop.example.com:8080/a/b?c=d"));
            Assert.Equal("www.example.com", EmailDataSet.GetDomain("www.example.com/offer.html"));
            // For mailto, the host is the part after the @, without the query.
            Assert.Equal("example.org", EmailDataSet.GetDomain("mailto:news@example.org?subject=stop"));
            // A scheme with nothing after it gives null rather than an empty string.
            Assert.Null(EmailDataSet.GetDomain("http://"));
        }

        [Fact]
        public void RowIsValidOnlyWhileInItsTable()
        {
            EmailDataSet.EmailTableDataTable table = new EmailDataSet.EmailTableDataTable();
            EmailDataSet.EmailTableRow row = (EmailDataSet.EmailTableRow)table.NewRow();
            // NewRow gives a detached row, which is not yet valid.
            Assert.False(EmailDataSet.RowValid(row));
            Assert.False(EmailDataSet.RowValid(null));

            table.Rows.Add(row);
            Assert.True(EmailDataSet.RowValid(row));
            table.AcceptChanges();
            row.Status = "Good";
            Assert.Equal(DataRowState.Modified, row.RowState);
            // Edits after AcceptChanges leave the row Modified and still valid.
            Assert.True(EmailDataSet.RowValid(row));

            row.Delete();
            Assert.False(EmailDataSet.RowValid(row));
            // Once the deletion is accepted, the row is detached for good and stays invalid.
            table.AcceptChanges();
            Assert.False(EmailDataSet.RowValid(row));
        }
    }
}
