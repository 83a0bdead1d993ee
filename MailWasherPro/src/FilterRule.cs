/*
 * Represents one test inside a filter, stored as a Rule XML element with Field, Operator, Type and
 * Expression children. For Language rules the expression is a comma-separated list of language
 * names. On first use it is turned into character-set names from a fixed table, which are then
 * searched for in a caller's encoding string. The XML constructor reads Type before Expression
 * because trimming of trailing '|' applies only to RegEx rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace MailWasherPro
{
    public class FilterRule
    {
        /// <summary>
        /// Initializes a new instance of the FilterRule class
        /// </summary>
        public FilterRule()
        {
        }

        /// <summary>
        /// Initializes a new instance of the FilterRule class
        /// </summary>
        public FilterRule(XmlNode ruleNode)
            : base()
        {
            // Each child element is optional; a missing one leaves the property at the enum's
            // first member, while a value for which App.ParseEnum returns null falls back to the
            // default named on that line.
            XmlNode temp = ruleNode.SelectSingleNode("Field");
            if (temp != null)
            {
                object o = App.ParseEnum(typeof(RuleFields), temp.InnerText);
                this.RuleField = o != null ? (RuleFields)o : RuleFields.EntireMessage;
            }
            temp = ruleNode.SelectSingleNode("Operator");
            if (temp != null)
            {
                object o = App.ParseEnum(typeof(RuleOperators), temp.InnerText);
                this.RuleOperator = o != null ? (RuleOperators)o : RuleOperators.Contains;
            }
            temp = ruleNode.SelectSingleNode("Type");
            if (temp != null)
            {
                object o = App.ParseEnum(typeof(RuleTypes), temp.InnerText);
                // A missing Type element leaves PlainText, but an unrecognised one becomes RegEx.
                this.RuleType = o != null ? (RuleTypes)o : RuleTypes.RegEx;
            }
            temp = ruleNode.SelectSingleNode("Expression");
            if (temp != null)
            {
                if (this.RuleType == RuleTypes.RegEx &&
                    temp.InnerText != null)
                {
                    // Trailing '|' characters are stripped from RegEx expressions, so
                    // "cash|prize||" becomes "cash|prize"; other types keep the text unchanged.
                    this.Expression = temp.InnerText.TrimEnd('|');
                }
                else
                {
                    this.Expression = temp.InnerText;
                }
            }
        }

        /// <summary>
        /// Matches the language encoding.
        /// </summary>
        /// <param name="encodingsToMatch">The encodings to match.</param>
        public bool MatchesLanguageEncoding(string encodingsToMatch)
        {
            // Only a Language rule given a non-empty encoding string can match; everything else
            // returns false.
            if (this.RuleType == RuleTypes.Language &&
                !string.IsNullOrEmpty(encodingsToMatch))
            {
                bool matchesEncoding = false;
                // The list is built on the first call and then reused, so later changes to
                // Expression do not reach this instance's matching.
                if (this.encodingsCache == null)
                {
                    this.encodingsCache = this.GetLanguageEncodings();
                }
                foreach (string enc in this.encodingsCache)
                {
                    // Each encoding name is searched for as a case-insensitive substring, e.g.
                    // Expression "Greek" yields WINDOWS_1253 and ISO_8859_7, so an input
                    // containing "windows_1253" matches.
                    if (encodingsToMatch.IndexOf(enc, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        matchesEncoding = true;
                        break;
                    }
                }
                return matchesEncoding;
            }
            return false;
        }

        private List<string> encodingsCache = null;

        /// <summary>
        /// Maps each language name to a comma-separated list of character-set names; keys use the
        /// default case-sensitive comparer, so "greek" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, string> languageEncodings = new Dictionary<string, string>()
        {
            { "Arabic", "ISO_8859_6,WINDOWS_1256,IBM864,X_MAC_ARABIC" },
            { "Baltic", "WINDOWS_1257,ISO_8859_4,ISO8859_13" },
            { "Chinese", "BIG5,GB18030,GB2312,GBK,HZ_GB_2312,GB18030,X_GBK,BIG5_HKSCS,X_EUC_TW" },
            { "Cyrillic", "WINDOWS_1251,KOI8_R,KOI8_U,KOI7,MIK,ISO_8859_5,IBM855,ISO_IR_111,IBM866" },
            { "Greek", "WINDOWS_1253,ISO_8859_7" },
            { "Hebrew", "ISO_8859_8,WINDOWS_1255,ISO_8859_8_I,IBM862,X_MAC_HEBREW" },
            { "Indic", "ISCII" },
            { "Japanese", "SHIFT_JIS,ISO_2022_JP,ISO_2022_JP_2004,UTF_EDBCDIC,EUC_JP" },
            { "Korean", "EUC_KR,ISO_2022_KR,KS_C_5601_1987,X_JOHAB,X_WINDOWS_949" },
            { "Tamil", "TSCII" },
            { "Thai", "WINDOWS_874,TIS_620,ISO_8859_11" },
            { "Turkish", "WINDOWS_1254,ISO_8859_9,IBM857" },
            { "Vietnamese", "VISCII" }
        };

        /// <summary>
        /// Gets the language encodings.
        /// </summary>
        private List<string> GetLanguageEncodings()
        {
            if (this.RuleType == RuleTypes.Language)
            {
                List<string> langList = new List<string>();

                // Each part is trimmed before lookup, so "Greek, Thai" gives the two Greek names
                // followed by the three Thai ones; unknown names add nothing.
                string[] expressionParts = this.Expression.Split(new char[] { ',' });
                if (expressionParts != null &&
                    expressionParts.Length > 0)
                {
                    string encodings;
                    foreach (string part in expressionParts)
                    {
                        if (languageEncodings.TryGetValue(part.Trim(), out encodings))
                        {
                            langList.AddRange(encodings.Split(new char[] { ',' }));
                        }
                    }
                }
                return langList;
            }
            // Non-Language rules get null; MatchesLanguageEncoding calls this only for Language
            // rules.
            return null;
        }

        #region Public properties

        public RuleFields RuleField { get; set; }
        public RuleOperators RuleOperator { get; set; }
        public RuleTypes RuleType { get; set; }

        public string Expression { get; set; }

        /// <summary>
        /// Not read or written by the XML constructor or ToXmlElement.
        /// </summary>
        public string DefaultTLDs { get; set; }
        #endregion

        #region Enumerated types
        public enum RuleFields
        {
            EntireMessage,
            From,
            Subject,
            To,
            Cc,
            Bcc,
            Body,
            Header,
            ReturnPath,
            Account,
            Received,
            FriendsList,
            Blacklist,
            NotFriend,
            NotBlacklisted,
            Size,
            AttachFileType,
            ReplyTo,
            DeliveredTo,
            Domain,
            TLD
        }

        public enum RuleOperators
        {
            Contains,
            NotContain,
            Is,
            Under,
            Over
        }

        public enum RuleTypes
        {
            PlainText,
            Language,
            RegEx,
            SpamToolMatch,
            Kilobytes,
            Megabytes,
            FileType
        }

        #endregion

    /// <summary>
    /// Returns an xml element containing the rule data
    /// </summary>
    public XmlElement ToXmlElement(XmlDocument doc)
        {
            // Writes the four child elements the XML constructor reads, using the enum member
            // names as text.
            XmlElement output = doc.CreateElement("Rule");
            XmlElement tempElement = doc.CreateElement("Field");
            tempElement.InnerText = this.RuleField.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("Operator");
            tempElement.InnerText = this.RuleOperator.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("Type");
            tempElement.InnerText = this.RuleType.ToString();
            output.AppendChild(tempElement);
            tempElement = doc.CreateElement("Expression");
            tempElement.InnerText = this.Expression;
            output.AppendChild(tempElement);
            return output;
        }
    }
}
