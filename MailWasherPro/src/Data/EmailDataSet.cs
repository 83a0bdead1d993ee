using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace MailWasherPro.Data
{
    /// <summary>
    /// Typed data set behind the inbox and recycle-bin grids, the preview and the filter test
    /// grid. Its one table holds a row per message; the main window fills it, the grids only
    /// attach to it.
    /// </summary>
    public partial class EmailDataSet : DataSet
    {
        private static readonly Regex hostName = new Regex(@"^[\p{L}\p{N}._\-]+", RegexOptions.Compiled);

        private readonly EmailTableDataTable tableEmailTable;

        public EmailDataSet()
        {
            DataSetName = "EmailDataSet";
            tableEmailTable = new EmailTableDataTable();
            Tables.Add(tableEmailTable);
        }

        public EmailTableDataTable EmailTable
        {
            get { return tableEmailTable; }
        }

        /// <summary>
        /// A row may be read only while it is still in its table: removed (Detached) and deleted
        /// rows throw on every column read.
        /// </summary>
        public static bool RowValid(EmailTableRow row)
        {
            return row != null && row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted;
        }

        /// <summary>
        /// The sender's address from a From header, with the display name and quoting removed;
        /// null when the header holds no address.
        /// </summary>
        public static string ExtractSenderEmail(string from)
        {
            return global::MWPHeaderParser.ExtractSenderEmail._ExtractSenderEmail(from);
        }

        /// <summary>
        /// The host of a URL, host name or domain (scheme, user, port and path dropped), or the
        /// domain of an address such as a mailto link; lower case, null when there is none.
        /// </summary>
        public static string GetDomain(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            string host = address.Trim();
            int schemeEnd = host.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                host = host.Substring(schemeEnd + 3);
            }
            int pathStart = host.IndexOfAny(new char[] { '/', '?', '#', '\\' });
            if (pathStart >= 0)
            {
                host = host.Substring(0, pathStart);
            }
            if (host.IndexOf('@') >= 0)
            {
                return global::MWPHeaderParser.ExtractSenderEmail._ExtractSenderDomain(host);
            }

            host = hostName.Match(host).Value.Trim('.');
            return host.Length > 0 ? host.ToLowerInvariant() : null;
        }

        public partial class EmailTableDataTable : TypedTableBase<EmailTableRow>
        {
            public EmailTableDataTable()
            {
                TableName = "EmailTable";
                AddColumns(typeof(string), null, "Uid", "AccountID", "From", "To", "Subject", "SpamFlag", "Status",
                    "BayesianDebug", "FriendMatch", "BlacklistMatch", "FilterMatch", "RBLHit", "Reporting",
                    "Sender", "Account", "Domain", "CategoryName");
                AddColumns(typeof(DateTime), null, "Sent", "SentDate", "Received", "ReceivedDate", "DeleteDate");
                AddColumns(typeof(bool), false, "DeleteFlag", "UserDelete", "UserActioned", "IMAPDeleted", "Bounce",
                    "Hide", "IsRead", "MarkAsRead", "FirstAlertHit", "Attachment", "Restored", "Profanity");
                AddColumns(typeof(int), 0, "BayesianValue", "TotalValue", "Size");

                // The grid sorts the status-like columns through these copies (see
                // MailGridAndPreview.ChangeSpecialSortFields).
                Columns.Add("SpamFlagSpecial", typeof(string), "SpamFlag");
                Columns.Add("DeleteFlagSpecial", typeof(bool), "DeleteFlag");
                Columns.Add("StatusSpecial", typeof(string), "Status");
            }

            private void AddColumns(Type type, object defaultValue, params string[] names)
            {
                foreach (string name in names)
                {
                    DataColumn column = Columns.Add(name, type);
                    if (defaultValue != null)
                    {
                        column.DefaultValue = defaultValue;
                        column.AllowDBNull = false;
                    }
                }
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// The grid groups by day on SentDate and ReceivedDate, so they follow the date part
            /// of Sent and Received.
            /// </summary>
            protected override void OnColumnChanged(DataColumnChangeEventArgs e)
            {
                base.OnColumnChanged(e);
                string name = e.Column.ColumnName;
                if (name == "Sent" || name == "Received")
                {
                    e.Row[name + "Date"] = e.ProposedValue is DateTime ? (object)((DateTime)e.ProposedValue).Date : DBNull.Value;
                }
            }

            protected override Type GetRowType()
            {
                return typeof(EmailTableRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new EmailTableRow(builder);
            }
        }

        /// <summary>
        /// Like a designer-made row: reading a null column through its property throws, so the
        /// nullable columns are checked with their IsXNull method first.
        /// </summary>
        public partial class EmailTableRow : DataRow
        {
            internal EmailTableRow(DataRowBuilder builder) : base(builder)
            {
            }

            private T Get<T>([CallerMemberName] string column = null)
            {
                object value = this[column];
                if (value == DBNull.Value)
                {
                    throw new StrongTypingException("The value for column '" + column + "' in table 'EmailTable' is DBNull.", null);
                }
                return (T)value;
            }

            private void Set(object value, [CallerMemberName] string column = null)
            {
                this[column] = value ?? DBNull.Value;
            }

            public string Uid { get { return Get<string>(); } set { Set(value); } }
            public string AccountID { get { return Get<string>(); } set { Set(value); } }
            public string From { get { return Get<string>(); } set { Set(value); } }
            public string To { get { return Get<string>(); } set { Set(value); } }
            public string Subject { get { return Get<string>(); } set { Set(value); } }
            public DateTime Sent { get { return Get<DateTime>(); } set { Set(value); } }
            public string SpamFlag { get { return Get<string>(); } set { Set(value); } }
            public string Status { get { return Get<string>(); } set { Set(value); } }
            public bool DeleteFlag { get { return Get<bool>(); } set { Set(value); } }
            public bool UserDelete { get { return Get<bool>(); } set { Set(value); } }
            public bool UserActioned { get { return Get<bool>(); } set { Set(value); } }
            public bool IMAPDeleted { get { return Get<bool>(); } set { Set(value); } }
            public bool Bounce { get { return Get<bool>(); } set { Set(value); } }
            public bool Hide { get { return Get<bool>(); } set { Set(value); } }
            public bool IsRead { get { return Get<bool>(); } set { Set(value); } }
            public bool MarkAsRead { get { return Get<bool>(); } set { Set(value); } }
            public int BayesianValue { get { return Get<int>(); } set { Set(value); } }
            public int TotalValue { get { return Get<int>(); } set { Set(value); } }
            public string BayesianDebug { get { return Get<string>(); } set { Set(value); } }
            public string FriendMatch { get { return Get<string>(); } set { Set(value); } }
            public string BlacklistMatch { get { return Get<string>(); } set { Set(value); } }
            public string FilterMatch { get { return Get<string>(); } set { Set(value); } }
            public string RBLHit { get { return Get<string>(); } set { Set(value); } }
            public bool FirstAlertHit { get { return Get<bool>(); } set { Set(value); } }

            public bool IsFromNull() { return IsNull("From"); }
            public bool IsToNull() { return IsNull("To"); }
            public bool IsSubjectNull() { return IsNull("Subject"); }
            public bool IsSentNull() { return IsNull("Sent"); }
            public bool IsStatusNull() { return IsNull("Status"); }
            public bool IsBayesianDebugNull() { return IsNull("BayesianDebug"); }
            public bool IsFriendMatchNull() { return IsNull("FriendMatch"); }
            public bool IsBlacklistMatchNull() { return IsNull("BlacklistMatch"); }
            public bool IsFilterMatchNull() { return IsNull("FilterMatch"); }
            public bool IsRBLHitNull() { return IsNull("RBLHit"); }
        }
    }
}
