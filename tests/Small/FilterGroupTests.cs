/*
 * Checks how a filter group's XML is read and written. Operator attributes are read whatever their
 * case, and unknown or missing operators become None. Saving writes an operator for every rule,
 * and a save then read back keeps the rule joins.
 */
using System.Xml;
using Xunit;

namespace MailWasherPro.Tests
{
    public class FilterGroupTests
    {
        [Fact]
        public void OperatorsAreReadWhateverTheCaseAndUnknownOnesBecomeNone()
        {
            XmlDocument doc = new XmlDocument();
            // The operators cover lower case, upper case, an unknown word, a missing attribute and
            // mixed case in a nested group.
            doc.LoadXml("<FilterGroup FilterName='g' Operator='not'><Rule Index='2' Operator='AND'/><Rule Index='3' Operator='xor'/>"
                + "<Rule Index='4'/><FilterGroup Operator='Or'/></FilterGroup>");

            FilterGroupItem group = new FilterGroupItem(doc.DocumentElement);

            Assert.Equal(FilterGroupOperator.Not, group.Operator);
            Assert.Equal(new[] { FilterGroupOperator.And, FilterGroupOperator.None, FilterGroupOperator.None },
                group.Rules.ConvertAll(r => r.Operator).ToArray());
            Assert.Equal(FilterGroupOperator.Or, group.Groups[0].Operator);
        }

        [Fact]
        public void SavedGroupJoinsUnsetRulesWithOrUnlessItIsAnAndGroup()
        {
            XmlDocument doc = new XmlDocument();
            FilterGroupItem group = new FilterGroupItem { FilterName = "g", Operator = FilterGroupOperator.Not };
            group.Rules.Add(new FilterGroupRuleItem { Index = 1 });
            group.Rules.Add(new FilterGroupRuleItem { Index = 2 });

            // In a Not group the first unset rule is written as Or, and the last one stays None.
            Assert.Equal("<FilterGroup FilterName=\"g\" Operator=\"Not\"><Rule Index=\"1\" Operator=\"Or\" /><Rule Index=\"2\" Operator=\"None\" /></FilterGroup>",
                group.ToXmlElement(doc).OuterXml);

            group.Operator = FilterGroupOperator.And;
            group.Rules[0].Operator = FilterGroupOperator.None;
            FilterGroupItem read = new FilterGroupItem(group.ToXmlElement(doc));
            Assert.Equal(FilterGroupOperator.And, read.Operator);
            // In an And group, a rule set to None comes back as And after a save and read.
            Assert.Equal(FilterGroupOperator.And, read.Rules[0].Operator);
        }
    }
}
