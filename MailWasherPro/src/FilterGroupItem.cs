/*
 * Models a tree of filter groups for XML storage. Each FilterGroupItem names a filter, carries an
 * operator, and holds a list of FilterGroupRuleItem entries and a list of nested child groups. The
 * XML constructor reads Rule and FilterGroup children recursively, and ToXmlElement writes the
 * same shape back. While writing, the group tells each rule whether it is the last one and whether
 * the group's operator is And, so a rule with no operator can pick And or Or for its link to the
 * next rule.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MailWasherPro
{
    /// <summary>
    /// <see cref="FilterGroupRuleItem"/> is a class used to store information about a rule within a filter grouping
    /// </summary>
    public class FilterGroupRuleItem
    {
        /// <summary>
        /// Position of the referenced rule: -1 from the parameterless constructor, but 0 when read
        /// from XML without a usable Index attribute.
        /// </summary>
        private int index;
        private FilterGroupOperator oper;

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        public FilterGroupOperator Operator
        {
            get
            {
                return oper;
            }
            set
            {
                oper = value;
            }
        }

        public FilterGroupRuleItem()
        {
            index = -1;
            oper = FilterGroupOperator.None;
        }

        public FilterGroupRuleItem(XmlNode node)
        {
            // These defaults remain when the node, its attribute collection, or an attribute is
            // missing or cannot be parsed.
            this.Index = 0;
            this.Operator = FilterGroupOperator.None;

            if (node != null && node.Attributes != null)
            {
                if (node.Attributes["Index"] != null)
                {
                    int i;
                    if (int.TryParse(node.Attributes["Index"].Value, out i))
                    {
                        this.Index = i;
                    }
                }
                if (node.Attributes["Operator"] != null)
                {
                    FilterGroupOperator oper;
                    // Operator names are matched ignoring case, so "and" reads as And.
                    if (Enum.TryParse<FilterGroupOperator>(node.Attributes["Operator"].Value, true, out oper))
                    {
                        this.Operator = oper;
                    }
                    else
                    {
                        this.Operator = FilterGroupOperator.None;
                    }
                }
            }
        }

        public XmlElement ToXmlElement(XmlDocument doc, bool isLastRule, bool matchAll)
        {
            XmlElement output = doc.CreateElement("Rule");

            output.SetAttribute("Index", this.Index.ToString());

            // A rule with no operator that is not the last one gets And in a matchAll group and Or
            // otherwise; this assigns the property, so writing changes the item itself. The last
            // rule keeps None, so three None rules in an And group are written as And, And, None.
            if (this.Operator == FilterGroupOperator.None && !isLastRule)
            {
                this.Operator = matchAll ? FilterGroupOperator.And : FilterGroupOperator.Or;
            }

            output.SetAttribute("Operator", this.Operator.ToString());

            return output;
        }
    }

    public class FilterGroupItem
    {
        private string filtername;
        private FilterGroupOperator oper;
        private int level;

        /// <summary>
        /// Public fields, created non-null by both constructors; Rules lists this group's rule
        /// entries and Groups its nested child groups.
        /// </summary>
        public List<FilterGroupRuleItem> Rules;

        public List<FilterGroupItem> Groups;

        public string FilterName
        {
            get
            {
                return filtername;
            }
            set
            {
                filtername = value;
            }
        }

        public FilterGroupOperator Operator
        {
            get
            {
                return oper;
            }
            set
            {
                oper = value;
            }
        }

        /// <summary>
        /// Neither read from nor written to XML.
        /// </summary>
        public int Level
        {
            get
            {
                return level;
            }
            set
            {
                level = value;
            }
        }

        public FilterGroupItem()
        {
            this.Rules = new List<FilterGroupRuleItem>();
            this.Groups = new List<FilterGroupItem>();
        }

        public FilterGroupItem(XmlNode filterGroupNode)
            : base()
        {
            this.Rules = new List<FilterGroupRuleItem>();
            this.Groups = new List<FilterGroupItem>();

            // A null node yields an empty group with FilterName null and Operator None.
            if (filterGroupNode == null)
            {
                return;
            }

            // The null-conditional covers nodes that have no attribute collection.
            var temp = filterGroupNode.Attributes?.GetNamedItem("FilterName");
            if (temp != null)
            {
                this.filtername = temp.Value;
            }
            this.oper = FilterGroupOperator.None;
            var temp2 = filterGroupNode.Attributes?.GetNamedItem("Operator");
            if (temp2 != null && !string.IsNullOrEmpty(temp2.Value))
            {
                FilterGroupOperator oper;
                if (Enum.TryParse<FilterGroupOperator>(temp2.Value, true, out oper))
                {
                    this.oper = oper;
                }
            }
            // Only direct Rule and FilterGroup children are read; each FilterGroup child goes
            // through this same constructor, so nesting of any depth is rebuilt.
            var rules = filterGroupNode.SelectNodes("Rule");
            if (rules != null)
            {
                foreach (XmlNode node in rules)
                {
                    FilterGroupRuleItem groupRule = new FilterGroupRuleItem(node);
                    this.Rules.Add(groupRule);
                }
            }
            var groups = filterGroupNode.SelectNodes("FilterGroup");
            if (groups != null)
            {
                foreach (XmlNode groupNode in groups)
                {
                    FilterGroupItem childGroup = new FilterGroupItem(groupNode);
                    this.Groups.Add(childGroup);
                }
            }

        }

        public XmlElement ToXmlElement(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("FilterGroup");

            // A null name is written as an empty attribute, which reads back as an empty string
            // rather than null.
            element.SetAttribute("FilterName", this.filtername ?? string.Empty);
            element.SetAttribute("Operator", this.oper.ToString());
            if (this.Rules.Count > 0)
            {
                // Only an And group counts as matchAll; in Or and None groups, the rules that get
                // an operator assigned get Or.
                bool matchAll = this.oper == FilterGroupOperator.And;
                for (int i = 0; i < this.Rules.Count; i++)
                {
                    bool isLast = i == this.Rules.Count - 1;
                    XmlElement ruleElement = this.Rules[i].ToXmlElement(doc, isLast, matchAll);
                    if (ruleElement != null)
                    {
                        element.AppendChild(ruleElement);
                    }
                }
            }
            if (this.Groups.Count > 0)
            {
                foreach (FilterGroupItem childGroup in this.Groups)
                {
                    XmlElement childElement = childGroup.ToXmlElement(doc);
                    if (childElement != null)
                    {
                        element.AppendChild(childElement);
                    }
                }
            }
            return element;
        }
    }
}
