/*
 * Holds the event log table and looks up the strings the event log needs. A single static
 * XmlDocument keeps the event definitions: a chosen language's file or the default one is loaded
 * once, and XPath queries read text from it. Classification and priority numbers become names
 * translated through the language file. Each row reads its typed columns by property name and
 * throws when a null column is read that way.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;

namespace MailWasherPro.Data
{
    /// <summary>
    /// Typed data set behind the event log grid: one row per logged event, with its RTF details
    /// and recommended actions. The event definitions file holds the RTF pieces the preview adds
    /// for antivirus problems.
    /// </summary>
    public partial class EventLogDataSet : DataSet
    {
        private const string LanguageXMLSection = "Language/EventLogTab/MailGrid";

        /// <summary>
        /// Each path is in the program's base directory; the empty suffix gives the default file
        /// that a language without its own file falls back to.
        /// </summary>
        public static readonly string EventDefinitionsFile = DefinitionsPath("");
        public static readonly string EventDefinitionsFile_fi = DefinitionsPath("FI");
        public static readonly string EventDefinitionsFile_it = DefinitionsPath("IT");
        public static readonly string EventDefinitionsFile_cz = DefinitionsPath("CZ");
        public static readonly string EventDefinitionsFile_pl = DefinitionsPath("PL");

        /// <summary>
        /// Indexed by the stored number: classification 0 is Error, 1 Information, 2 Warning; the
        /// priorities below follow the same order, 0 being High.
        /// </summary>
        private static readonly string[] classificationNames = { "Error", "Information", "Warning" };
        private static readonly string[] priorityNames = { "High", "Medium", "Low" };

        /// <summary>
        /// Shared by all instances and null until a load succeeds; a later load that fails leaves
        /// the previously loaded document in place.
        /// </summary>
        private static XmlDocument eventDefinitions;

        private readonly EventLogTableDataTable tableEventLogTable;

        public EventLogDataSet()
        {
            DataSetName = "EventLogDataSet";
            tableEventLogTable = new EventLogTableDataTable();
            Tables.Add(tableEventLogTable);
        }

        public EventLogTableDataTable EventLogTable
        {
            get { return tableEventLogTable; }
        }

        private static string DefinitionsPath(string language)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventDefinitions" + language + ".xml");
        }

        /// <summary>
        /// Loads the definitions of the current language; a language without its own file uses
        /// the default one.
        /// </summary>
        public static void LoadEventDefinitions(string file)
        {
            // A missing language file swaps in the default path; if the default also cannot be
            // read, the exception is only logged.
            if (!File.Exists(file))
            {
                file = EventDefinitionsFile;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // Assigned only after Load returns, so a file that fails to parse never replaces
                // the document already held.
                eventDefinitions = doc;
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        /// <summary>
        /// The text of the element or attribute at the XPath, or null. The default definitions
        /// are loaded on first use.
        /// </summary>
        public static string FindEventDefinitionString(string xpath)
        {
            // If even the default file fails, eventDefinitions stays null, the null-conditional
            // calls below return null instead of throwing, and the next call tries the load again.
            if (eventDefinitions == null)
            {
                LoadEventDefinitions(EventDefinitionsFile);
            }
            XmlNode node = eventDefinitions?.SelectSingleNode(xpath);
            return node?.InnerText;
        }

        public static string ClassificationStringFromInt(int classification)
        {
            return NameFromInt(classificationNames, classification, "Classifications");
        }

        public static string PriorityStringFromInt(int priority)
        {
            return NameFromInt(priorityNames, priority, "Priorities");
        }

        /// <summary>
        /// Out-of-range values such as 3 or -1 come back as their digits; an in-range value is
        /// looked up by its English name under the section, and the English name is used when the
        /// language file has no text.
        /// </summary>
        private static string NameFromInt(string[] names, int value, string section)
        {
            if (value < 0 || value >= names.Length)
            {
                return value.ToString();
            }
            string text = App.FindLanguageString(LanguageXMLSection + "/" + section, names[value]);
            return string.IsNullOrEmpty(text) ? names[value] : text;
        }

        public partial class EventLogTableDataTable : TypedTableBase<EventLogTableRow>
        {
            public EventLogTableDataTable()
            {
                TableName = "EventLogTable";
                Columns.Add("Classification", typeof(int));
                Columns.Add("Priority", typeof(int));
                Columns.Add("Subject", typeof(string));
                Columns.Add("Account", typeof(string));
                Columns.Add("LogDate", typeof(DateTime));
                Columns.Add("Details", typeof(string));
                Columns.Add("RecommendedActions", typeof(string));
                // AV is the only column with a default and no nulls, so a new row reads false; the
                // other columns start as DBNull and need their IsXNull check before the typed
                // property is read.
                DataColumn av = Columns.Add("AV", typeof(bool));
                av.DefaultValue = false;
                av.AllowDBNull = false;
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public void RemoveEventLogTableRow(EventLogTableRow row)
            {
                Rows.Remove(row);
            }

            protected override Type GetRowType()
            {
                return typeof(EventLogTableRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new EventLogTableRow(builder);
            }
        }

        /// <summary>
        /// Reading a null column through its property throws; check IsXNull first.
        /// </summary>
        public partial class EventLogTableRow : DataRow
        {
            internal EventLogTableRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// CallerMemberName passes the calling property's name, so each property reads the
            /// column of that exact name and must be named the same as its column.
            /// </summary>
            private T Get<T>([CallerMemberName] string column = null)
            {
                object value = this[column];
                if (value == DBNull.Value)
                {
                    throw new StrongTypingException("The value for column '" + column + "' in table 'EventLogTable' is DBNull.", null);
                }
                return (T)value;
            }

            private void Set(object value, [CallerMemberName] string column = null)
            {
                // Null is stored as DBNull, so assigning null to a string property clears the
                // column and its IsXNull then returns true.
                this[column] = value ?? DBNull.Value;
            }

            public int Classification { get { return Get<int>(); } set { Set(value); } }
            public int Priority { get { return Get<int>(); } set { Set(value); } }
            public string Subject { get { return Get<string>(); } set { Set(value); } }
            public string Details { get { return Get<string>(); } set { Set(value); } }
            public string RecommendedActions { get { return Get<string>(); } set { Set(value); } }
            public bool AV { get { return Get<bool>(); } set { Set(value); } }

            public bool IsClassificationNull() { return IsNull("Classification"); }
            public bool IsPriorityNull() { return IsNull("Priority"); }
            public bool IsSubjectNull() { return IsNull("Subject"); }
            public bool IsDetailsNull() { return IsNull("Details"); }
            public bool IsRecommendedActionsNull() { return IsNull("RecommendedActions"); }
        }
    }
}
