/*
 * Holds one mail filter: its name, display and delete options, and an ordered list of FilterRule
 * objects. It also moves that data to and from a Filter XML element. A filter is built either
 * empty from a name or from a saved XML node. The XML constructor also creates each rule and notes
 * whether any of them is a Language rule, and ToXmlElement writes back the same element names that
 * constructor reads. That language flag gates MatchEncodingTypes, which checks only the Language
 * rules against a string of message encodings and combines them as all-or-any according to
 * matchAll.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EAGetMail;

namespace MailWasherPro
{
    /// <summary>
    /// Filter is a class used to store the information about a filter; it's also what's used to init a new filter
    /// </summary>
    public class Filter : IComparable
    {
        // Fields
        private string name;
        /// <summary>
        /// Encoded copy of name, recomputed by the name constructor and the Name setter whenever
        /// name changes; the XML constructor sets it only when a Name attribute exists.
        /// </summary>
        private string base64Name;
        private string description;

        /// <summary>
        /// When true, MatchEncodingTypes requires every Language rule to match; when false, one
        /// matching Language rule is enough.
        /// </summary>
        private bool matchAll;
        /// <summary>
        /// Null means the option was never set; ToXmlElement then leaves out the OverrideDelete
        /// element, so reloading keeps it null.
        /// </summary>
        private bool? overrideDelete;

        private bool autoDelete;

        private string colour;

        /// <summary>
        /// True when at least one rule is a Language rule; MatchEncodingTypes returns false at once
        /// while it is false, and IsLanguageFilter starts from it.
        /// </summary>
        private bool hasLanguageRule = false;

        /// <summary>
        /// Defaults to White, the enum's zero value, when no TextColour element is read.
        /// </summary>
        private FilterTextColour textColour;

        private bool hideEmail = false;

        private int rating;

        /// <summary>
        /// Rules in the order their Rule elements appear in the XML; ToXmlElement writes them back
        /// in that same order.
        /// </summary>
        private List<FilterRule> rules = new List<FilterRule>();

        /// <summary>
        /// Not filled by the XML constructor and not written by ToXmlElement; it is reached only
        /// through Groups.
        /// </summary>
        private List<FilterGroupItem> groups = new List<FilterGroupItem>();

        /// <summary>
        /// A filter made from a name starts enabled, but the XML constructor sets this to false
        /// when the Enabled attribute is absent.
        /// </summary>
        private bool enabled = true;

        private MailGridAndPreview.HideEmailOptions hideEmailOption = MailGridAndPreview.HideEmailOptions.All;

        /// <summary>
        /// Kept only in memory; ToXmlElement does not write it.
        /// </summary>
        private bool visible = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="Filter"/> class.
        /// </summary>
        public Filter(string name)
            : base()
        {
            this.name = name;
            this.base64Name = App.Base64Encode(name);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Filter"/> class.
        /// </summary>
        public Filter(XmlNode filterNode)
            : base()
        {
            XmlNode temp;
            // Name is read from an attribute, not a child element; without it, name and base64Name
            // stay null and ToXmlElement on this filter returns null.
            temp = filterNode.Attributes.GetNamedItem("Name");
            if (temp != null)
            {
                this.name = temp.Value;
                this.base64Name = App.Base64Encode(name);
            }
            temp = filterNode.Attributes.GetNamedItem("Enabled");
            if (temp != null)
            {
                // Boolean.Parse accepts True or False in any case, matching what ToXmlElement
                // writes, and throws FormatException on any other text.
                this.enabled = Boolean.Parse(temp.InnerText);
            }
            else
            {
                this.enabled = false;
            }
            temp = filterNode.SelectSingleNode("Description");
            if (temp != null)
            {
                this.description = temp.InnerText;
            }
            temp = filterNode.SelectSingleNode("MatchAll");
            if (temp != null)
            {
                this.matchAll = Boolean.Parse(temp.InnerText);
            }
            temp = filterNode.SelectSingleNode("Rating");
            if (temp != null)
            {
                // TryParse sets rating to 0 when the text is not a whole number, so a bad value
                // does not stop loading; "7" gives 7, "high" gives 0.
                Int32.TryParse(temp.InnerText, out this.rating);
            }
            temp = filterNode.SelectSingleNode("Colour");
            if (temp != null)
            {
                this.colour = temp.InnerText;
            }
            temp = filterNode.SelectSingleNode("TextColour");
            if (temp != null)
            {
                string t = temp.InnerText;
                // Only the exact, case-sensitive text "Black" selects Black; any other text,
                // including "black", becomes White.
                if (t.Equals(FilterTextColour.Black.ToString()))
                {
                    this.textColour = FilterTextColour.Black;
                }
                else
                {
                    this.textColour = FilterTextColour.White;
                }
            }
            temp = filterNode.SelectSingleNode("OverrideDelete");
            if (temp != null)
            {
                this.overrideDelete = Boolean.Parse(temp.InnerText);
            }
            temp = filterNode.SelectSingleNode("AutoDelete");
            if (temp != null)
            {
                this.autoDelete = Boolean.Parse(temp.InnerText);
            }
            temp = filterNode.SelectSingleNode("HideEmail");
            if (temp != null)
            {
                this.hideEmail = Boolean.Parse(temp.InnerText);
            }
            temp = filterNode.SelectSingleNode("HideEmailOption");
            if (temp != null)
            {
                MailGridAndPreview.HideEmailOptions option;
                // Parsing ignores case, and an unrecognised name keeps the default All instead of
                // failing.
                if (Enum.TryParse(temp.InnerText, true, out option))
                {
                    this.hideEmailOption = option;
                }
            }
            // Only direct Rule children are read, each turned into a FilterRule; one Language rule
            // is enough to set hasLanguageRule, which nothing here clears.
            XmlNodeList nodeList = filterNode.SelectNodes("Rule");
            FilterRule tempRule = null;
            foreach (XmlNode node in nodeList)
            {
                tempRule = new FilterRule(node);
                this.rules.Add(tempRule);
                if (tempRule.RuleType == FilterRule.RuleTypes.Language)
                {
                    this.hasLanguageRule = true;
                }
            }
        }

        /// <summary>
        /// Compares to.
        /// </summary>
        /// <param name="obj">The obj.</param>
        public int CompareTo(object obj)
        {
            // Orders by name with ordinal comparison ignoring case, so "alpha" sorts before
            // "Beta"; anything that is not a Filter, including null, makes this filter compare as
            // greater.
            if (obj is Filter)
            {
                return String.Compare(this.name, ((Filter)obj).Name, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is Filter))
            {
                return false;
            }
            // Two filters are equal when their names are equal as ordinal, case-sensitive strings;
            // rules and settings play no part.
            return String.Equals(this.name, ((Filter)obj).Name);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes the name only, so filters that Equals treats as equal get equal hash codes.
            return this.name.GetHashCode();
        }

        /// <summary>
        /// Matches the encoding types.
        /// </summary>
        /// <param name="encodingsToMatch">The encodings to match.</param>
        public bool MatchEncodingTypes(string encodingsToMatch)
        {
            // Returns false at once while hasLanguageRule is false, whatever the rules hold.
            if (this.hasLanguageRule)
            {
                int matches = 0;
                int ruleCount = 0;
                // Rules of other types are skipped, so only Language rules affect matches and
                // ruleCount.
                foreach (FilterRule rule in rules)
                {
                    if (rule.RuleType == FilterRule.RuleTypes.Language)
                    {
                        if (rule.MatchesLanguageEncoding(encodingsToMatch))
                        {
                            matches++;
                            // With matchAll every language rule must match; ruleCount counts the
                            // rules reached, and the first miss is counted before it stops the
                            // loop.
                            if (this.matchAll)
                            {
                                ruleCount++;
                                continue;
                            }
                            // Without matchAll the first matching Language rule ends the loop, and
                            // the result is true.
                            break;
                        }
                        else if (this.matchAll)
                        {
                            ruleCount++;
                            break;
                        }
                        else
                        {
                            ruleCount++;
                        }
                    }
                }
                // No match at all gives false in both modes. With matchAll and three Language
                // rules where the first two match and the third misses, matches is 2 and ruleCount
                // is 3, so the result is false; if all three match, both are 3 and it is true.
                if (matches > 0)
                {
                    if (this.matchAll)
                    {
                        // Since ruleCount rises with each rule reached and the loop stops on the
                        // first miss, this equals true only when every language rule was reached
                        // and matched; a later miss after earlier matches leaves ruleCount one
                        // above matches.
                        return (matches == ruleCount);
                    }
                    else
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Clears the rules.
        /// </summary>
        public void ClearRules()
        {
            // Only the list is emptied; hasLanguageRule keeps its value, so MatchEncodingTypes and
            // IsLanguageFilter keep using the old flag until HasLanguageRule is set.
            this.rules.Clear();
        }

        #region Public properties

        /// <summary>
        /// Gets if is language filter.
        /// </summary>
        public bool IsLanguageFilter
        {
            get
            {
                // True only when the flag is set and every rule is a Language rule; one rule of
                // another type makes it false, while a set flag with an empty list stays true.
                bool isLang = this.hasLanguageRule;

                if (isLang)
                {
                    foreach (FilterRule rule in rules)
                    {
                        if (rule.RuleType != FilterRule.RuleTypes.Language)
                        {
                            isLang = false;
                            break;
                        }
                    }
                }

                return isLang;
            }
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value> The count. </value>
        public int Count
        {
            get
            {
                return this.rules.Count;
            }
        }

        /// <summary>
        /// Gets the rules.
        /// </summary>
        /// <value> The rules. </value>
        public List<FilterRule> Rules
        {
            get
            {
                // The field itself is returned, so rules added or removed through it change this
                // filter directly, without the hasLanguageRule update that the XML constructor
                // does.
                return this.rules;
            }
        }

        public List<FilterGroupItem> Groups
        {
            get
            {
                // The field itself is returned, so callers edit this filter's groups in place.
                return this.groups;
            }
        }

        /// <summary>
        /// Gets or sets the colour.
        /// </summary>
        /// <value> The colour. </value>
        public string Colour
        {
            get
            {
                return colour;
            }
            set
            {
                colour = value;
            }
        }

        public FilterTextColour TextColour
        {
            get
            {
                return this.textColour;
            }
            set
            {
                this.textColour = value;
            }
        }

        /// <summary>
        /// Gets or sets the override delete option for the filter.
        /// </summary>
        /// <value>The override delete.</value>
        public bool? OverrideDelete
        {
            get
            {
                return this.overrideDelete;
            }
            set
            {
                this.overrideDelete = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [auto delete].
        /// </summary>
        /// <value> <c>true</c> if [auto delete]; otherwise, <c>false</c> . </value>
        public bool AutoDelete
        {
            get
            {
                return this.autoDelete;
            }
            set
            {
                this.autoDelete = value;
            }
        }

        public bool HideEmail
        {
            get
            {
                return this.hideEmail;
            }
            set
            {
                this.hideEmail = value;
            }
        }

        public MailGridAndPreview.HideEmailOptions HideEmailOption
        {
            get
            {
                return this.hideEmailOption;
            }
            set
            {
                this.hideEmailOption = value;
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value> The name. </value>
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
                this.base64Name = App.Base64Encode(name);
            }
        }

        public string Base64Name
        {
            get
            {
                return this.base64Name;
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value> The description. </value>
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
            }
        }

        public bool Visible
        {
            get
            {
                return this.visible;
            }
            set
            {
                this.visible = value;
            }
        }

        public bool MatchAll
        {
            get
            {
                return this.matchAll;
            }
            set
            {
                this.matchAll = value;
            }
        }

        /// <summary>
        /// Gets or sets the rating.
        /// </summary>
        /// <value>The spam rating.</value>
        public int Rating
        {
            get
            {
                return this.rating;
            }
            set
            {
                this.rating = value;
            }
        }

        public bool HasLanguageRule
        {
            get
            {
                return this.hasLanguageRule;
            }
            set
            {
                // Setting this does not inspect the rules; it only changes what MatchEncodingTypes
                // and IsLanguageFilter start from.
                this.hasLanguageRule = value;
            }
        }

        #endregion
        #region Enumerated types

        public enum FilterTypes
        {
            Good = 0,
            Spam = 1,
            Undetermined = 2
        }

        public enum FilterTextColour
        {
            White = 0,
            Black = 1
        }

        #endregion

        public override string ToString()
        {
            // Returns the name, which is null for a filter loaded without a Name attribute.
            return this.name;
        }

        /// <summary>
        /// Returns an xml element containing the filter data
        /// </summary>
        public XmlElement ToXmlElement(XmlDocument doc)
        {
            XmlElement tempElement;
            // A filter with no name produces no element, so callers must handle a null return.
            if (String.IsNullOrEmpty(this.name))
            {
                return null;
            }
            // Name and Enabled go out as attributes and the rest as child elements, the same
            // layout the XML constructor reads.
            XmlElement output = doc.CreateElement("Filter");
            output.SetAttribute("Name", this.name);
            output.SetAttribute("Enabled", this.enabled.ToString());
            // Description is left out when empty, and reloading then leaves description null
            // instead of empty.
            if (!String.IsNullOrEmpty(this.description))
            {
                tempElement = doc.CreateElement("Description");
                tempElement.InnerText = this.description;
                output.AppendChild(tempElement);
            }
            tempElement = doc.CreateElement("MatchAll");
            tempElement.InnerText = this.matchAll.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("Rating");
            tempElement.InnerText = this.rating.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("Colour");
            tempElement.InnerText = this.colour;
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("TextColour");
            // Written as the enum name, "Black" or "White", which the constructor compares against
            // on reload.
            tempElement.InnerText = this.textColour.ToString();
            output.AppendChild(tempElement);
            if (this.overrideDelete != null)
            {
                tempElement = doc.CreateElement("OverrideDelete");
                tempElement.InnerText = this.overrideDelete.Value.ToString();
                output.AppendChild(tempElement);
            }

            tempElement = doc.CreateElement("AutoDelete");
            tempElement.InnerText = this.autoDelete.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("HideEmail");
            tempElement.InnerText = this.hideEmail.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("HideEmailOption");
            tempElement.InnerText = this.hideEmailOption.ToString();
            output.AppendChild(tempElement);
            // Each rule builds its own element, and any null result is skipped.
            foreach (FilterRule filterRule in this.rules)
            {
                tempElement = filterRule.ToXmlElement(doc);
                if (tempElement != null)
                {
                    output.AppendChild(tempElement);
                }
            }
            return output;
        }
    }
}
