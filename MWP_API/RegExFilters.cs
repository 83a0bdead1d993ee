using System.Collections.Generic;

namespace MWP_API
{
    /// <summary>
    /// One engine filter entry. Op is "OR", "AND" or "NOT"; for a "name_final" entry Field is the
    /// comma list of the entries it combines and Expression is empty.
    /// </summary>
    public class RegExFilter
    {
        public RegExFilter(string name, string op, string field, string expression, bool enabled)
        {
            Name = name;
            Operator = op;
            Field = field;
            Expression = expression;
            Enabled = enabled;
        }

        public string Name { get; private set; }
        public string Operator { get; private set; }
        public string Field { get; private set; }
        public string Expression { get; private set; }
        public bool Enabled { get; private set; }
    }

    /// <summary>
    /// The filter sets the settings pages fill in place and then push to the engine: the live set
    /// (AllFilters, Groups) and the set of the filter being tested (TestFilters, TestGroups).
    /// Each Groups string holds lines "name|groupIdx|subGroupIdx|groupOperator|ruleIndex|ruleOperator".
    /// </summary>
    public class RegExFilters
    {
        private readonly MWPapi api;

        public RegExFilters(MWPapi api)
        {
            this.api = api;
            AllFilters = new List<RegExFilter>();
            Groups = new List<string>();
            TestFilters = new List<RegExFilter>();
            TestGroups = new List<string>();
        }

        public List<RegExFilter> AllFilters { get; private set; }
        public List<string> Groups { get; private set; }
        public List<RegExFilter> TestFilters { get; private set; }
        public List<string> TestGroups { get; private set; }

        public void ClearAllFilters()
        {
            AllFilters.Clear();
            Groups.Clear();
        }

        public void ClearTestFilter()
        {
            TestFilters.Clear();
            TestGroups.Clear();
        }

        /// <summary>Makes AllFilters and Groups the filters every checked message is rated by.</summary>
        public void SyncAllFilters()
        {
            api.SetFilterSet(false, new FilterSet(AllFilters, Groups));
        }

        /// <summary>Makes TestFilters and TestGroups the set FilterTest runs.</summary>
        public void SyncTestFilter()
        {
            api.SetFilterSet(true, new FilterSet(TestFilters, TestGroups));
        }
    }
}
