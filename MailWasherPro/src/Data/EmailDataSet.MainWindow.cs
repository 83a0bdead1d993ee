using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using MWP_API;

namespace MailWasherPro.Data
{
    /// <summary>
    /// What the main window does with the rows: a message the engine fetched becomes a row and is
    /// rated, the grid's view is narrowed to the left panel's choice and the search, and washed
    /// rows go to the recycle bin, which is kept in a file between runs.
    /// </summary>
    public partial class EmailDataSet
    {
        /// <summary>
        /// Copies the message fields of a fetched message into the row; the sender, its domain
        /// and the account name are worked out for their columns. A message without a Date
        /// header gets its received time as sent time.
        /// </summary>
        public static void FillRow(EmailTableRow row, FetchMailEventArgs e)
        {
            row.Uid = e.Uid;
            row.AccountID = e.AccountID;
            row["Account"] = e.AccountName;
            row.From = e.From;
            row.To = e.To;
            row.Subject = e.Subject;
            row.Sent = e.Sent ?? e.Received;
            row["Received"] = e.Received;
            row["Size"] = e.Size;
            row["Attachment"] = e.Attachment;
            row.IsRead = e.IsRead;
            string sender = ExtractSenderEmail(e.From);
            row["Sender"] = (object)sender ?? DBNull.Value;
            row["Domain"] = (object)GetDomain(sender) ?? DBNull.Value;
        }

        /// <summary>
        /// Takes the engine's findings for the message and totals them with the spam ratings
        /// page's points (FilterWeights) and the matched filter's own rating, which the engine
        /// leaves to the program. A row the user has marked keeps its classification, and one the
        /// user set or cleared for deletion keeps that; otherwise spam is marked for deletion.
        /// The user's own friends list or blacklist change (listMark) outranks a mark: a sender
        /// added as a friend is Good, one blacklisted Spam, and one taken off ("") is rated again.
        /// </summary>
        public static void RateRow(EmailTableRow row, FetchMailEventArgs e, int filterRating, string listMark = null)
        {
            row.FriendMatch = e.FriendMatch;
            row.BlacklistMatch = e.BlacklistMatch;
            row.FilterMatch = e.FilterMatch;
            row.RBLHit = e.RBLHit;
            row.FirstAlertHit = e.FirstAlertHit;
            row.BayesianValue = e.BayesianValue;
            row.BayesianDebug = e.BayesianDebug;

            int total = e.BayesianValue + filterRating;
            total += e.FriendMatch != null ? FilterWeights.FriendsListWeight : 0;
            total += e.BlacklistMatch != null ? FilterWeights.BlacklistWeight : 0;
            total += e.RBLHit != null ? FilterWeights.RBLWeight : 0;
            total += e.FirstAlertHit ? FilterWeights.FirstAlertWeight : 0;
            row.TotalValue = Math.Max(-999, Math.Min(999, total));

            if (!row.UserActioned || listMark != null)
            {
                string flag = !string.IsNullOrEmpty(listMark) ? listMark
                    : total >= FilterWeights.GoodThreshold ? "Good" : total <= FilterWeights.SpamThreshold ? "Spam" : "Undetermined";
                row.SpamFlag = flag;
                row.Status = flag == "Undetermined" ? null : flag;
                if (!row.UserDelete && !row.IMAPDeleted)
                {
                    row.DeleteFlag = flag == "Spam";
                }
            }
        }

        /// <summary>
        /// The grid view's row filter: rows hidden by a spam tool only when asked for, the
        /// account, filter or friends category chosen in the left panel, and the search text
        /// (already quoted for a filter literal) in the sender, recipient or subject, received
        /// since the search period's start. Null arguments narrow nothing.
        /// </summary>
        public static string BuildRowFilter(bool showHidden, string accountId, string filterName, string categoryName,
            string searchText, DateTime? since)
        {
            List<string> parts = new List<string>();
            if (!showHidden)
            {
                parts.Add("Hide = False");
            }
            if (accountId != null)
            {
                parts.Add("AccountID = '" + accountId.Replace("'", "''") + "'");
            }
            if (filterName != null)
            {
                parts.Add("FilterMatch = '" + filterName.Replace("'", "''") + "'");
            }
            if (categoryName != null)
            {
                parts.Add("CategoryName = '" + categoryName.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrEmpty(searchText))
            {
                string like = "LIKE '%" + EscapeLike(searchText) + "%'";
                parts.Add("(From " + like + " OR To " + like + " OR Subject " + like + ")");
            }
            if (since != null)
            {
                parts.Add("Received >= #" + since.Value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#");
            }
            return string.Join(" AND ", parts);
        }

        /// <summary>The wildcard characters of a LIKE pattern match themselves in brackets.</summary>
        private static string EscapeLike(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                {
                    sb.Append('[').Append(c).Append(']');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public partial class EmailTableDataTable
        {
            /// <summary>The row of a message, or null when it is not in the table.</summary>
            public EmailTableRow FindMessage(string accountId, string uid)
            {
                foreach (EmailTableRow row in Rows)
                {
                    if (RowValid(row) && row.AccountID == accountId && row.Uid == uid)
                    {
                        return row;
                    }
                }
                return null;
            }

            /// <summary>
            /// Copies a washed row here with the time it was washed, and takes it out of its own
            /// table.
            /// </summary>
            public EmailTableRow MoveFrom(EmailTableRow row, DateTime washed)
            {
                ImportRow(row);
                EmailTableRow copy = (EmailTableRow)Rows[Rows.Count - 1];
                copy["DeleteDate"] = washed;
                copy.DeleteFlag = false;
                row.Table.Rows.Remove(row);
                return copy;
            }

            /// <summary>
            /// Reads the rows kept in file, leaving out those washed before keepSince; nothing
            /// when the file is missing.
            /// </summary>
            public void Load(string file, DateTime keepSince)
            {
                if (!File.Exists(file))
                {
                    return;
                }
                ReadXml(file);
                foreach (EmailTableRow row in new List<EmailTableRow>(this))
                {
                    if (row.IsNull("DeleteDate") || (DateTime)row["DeleteDate"] < keepSince)
                    {
                        Rows.Remove(row);
                    }
                }
                AcceptChanges();
            }

            public void Save(string file)
            {
                WriteXml(file, XmlWriteMode.IgnoreSchema);
            }
        }
    }
}
