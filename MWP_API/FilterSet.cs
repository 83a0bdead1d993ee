using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MWP_API
{
    /// <summary>
    /// A filter set as the settings pages send it, ready to run on a message. Each entry gives an
    /// output size: the length of the text its expression matched (at least 1), or 1 for a field
    /// that only holds or fails (size, friendslist, blacklist, filetype, a NOT entry), 0 for no
    /// match. A "name_final" entry combines the entries listed in its field with OR or AND; when
    /// the group lines name the filter, they decide it instead.
    /// </summary>
    internal class FilterSet
    {
        private const string FinalSuffix = "_final";

        private readonly List<RegExFilter> entries;
        private readonly Dictionary<string, List<string[]>> groupLines = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);

        public FilterSet(IEnumerable<RegExFilter> filters, IEnumerable<string> groups)
        {
            entries = filters.ToList();
            foreach (string line in groups.SelectMany(g => g.Split('\n')))
            {
                // name|groupIdx|subGroupIdx|groupOperator|ruleIndex|ruleOperator
                string[] parts = line.Trim().Split('|');
                if (parts.Length == 6)
                {
                    if (!groupLines.ContainsKey(parts[0]))
                    {
                        groupLines[parts[0]] = new List<string[]>();
                    }
                    groupLines[parts[0]].Add(parts);
                }
            }
        }

        /// <summary>Runs every entry in order; returns each entry's name and output size.</summary>
        public List<KeyValuePair<string, int>> Run(MessageFields message, Func<string, bool> onFriendsList, Func<string, bool> onBlacklist)
        {
            Dictionary<string, int> sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, int>> results = new List<KeyValuePair<string, int>>();
            foreach (RegExFilter entry in entries)
            {
                int size;
                if (entry.Name.EndsWith(FinalSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    string baseName = entry.Name.Substring(0, entry.Name.Length - FinalSuffix.Length);
                    bool hit = groupLines.ContainsKey(baseName)
                        ? EvaluateGroups(groupLines[baseName], baseName, sizes)
                        : Combine(entry, sizes);
                    size = entry.Enabled && hit ? 1 : 0;
                }
                else
                {
                    size = RunEntry(entry, message, onFriendsList, onBlacklist);
                }
                sizes[entry.Name] = size;
                results.Add(new KeyValuePair<string, int>(entry.Name, size));
            }
            return results;
        }

        /// <summary>The base names of the filters whose "_final" entry matched, in priority order.</summary>
        public static IEnumerable<string> Matched(List<KeyValuePair<string, int>> results)
        {
            return results.Where(r => r.Value > 0 && r.Key.EndsWith(FinalSuffix, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Key.Substring(0, r.Key.Length - FinalSuffix.Length));
        }

        private static bool Combine(RegExFilter final, Dictionary<string, int> sizes)
        {
            List<bool> parts = final.Field.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0)
                .Select(n => sizes.ContainsKey(n) && sizes[n] > 0).ToList();
            if (parts.Count == 0)
            {
                return false;
            }
            return final.Operator == "AND" ? parts.All(p => p) : parts.Any(p => p);
        }

        /// <summary>
        /// Within a group each rule joins the next with its own operator (And, Or, Not = and not;
        /// None as And), left to right; a run of lines with the same group and subgroup index is
        /// one group, joined to the groups before it of the same top-level group by its group
        /// operator; top-level groups join with And. A rule index i stands for the entry
        /// "name_(i+1)"; indices with no entry are passed over.
        /// </summary>
        private static bool EvaluateGroups(List<string[]> lines, string baseName, Dictionary<string, int> sizes)
        {
            bool? total = null;
            bool? top = null;
            bool? group = null;
            string groupOperator = null;
            string ruleOperator = null;
            string topKey = null;
            string groupKey = null;
            foreach (string[] line in lines)
            {
                int index;
                string entryName = int.TryParse(line[4], out index) ? baseName + "_" + (index + 1) : null;
                if (entryName == null || !sizes.ContainsKey(entryName))
                {
                    continue;
                }
                if (line[1] != topKey)
                {
                    top = Join(top, groupOperator, group);
                    total = Join(total, "And", top);
                    top = null;
                    group = null;
                    topKey = line[1];
                    groupKey = null;
                }
                if (line[2] + "|" + line[3] != groupKey)
                {
                    top = Join(top, groupOperator, group);
                    group = null;
                    groupKey = line[2] + "|" + line[3];
                    groupOperator = line[3];
                }
                group = Join(group, ruleOperator, sizes[entryName] > 0);
                ruleOperator = line[5];
            }
            top = Join(top, groupOperator, group);
            total = Join(total, "And", top);
            return total == true;
        }

        private static bool? Join(bool? left, string op, bool? right)
        {
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }
            switch ((op ?? "").ToLowerInvariant())
            {
                case "or":
                    return left.Value || right.Value;
                case "not":
                    return left.Value && !right.Value;
                default:
                    return left.Value && right.Value;
            }
        }

        private static int RunEntry(RegExFilter entry, MessageFields message, Func<string, bool> onFriendsList, Func<string, bool> onBlacklist)
        {
            int size;
            string expression = entry.Expression ?? "";
            switch ((entry.Field ?? "").ToLowerInvariant())
            {
                case "size":
                    size = SizeMatches(expression, message.Size) ? 1 : 0;
                    break;
                case "friendslist":
                    size = onFriendsList(message.Sender) ? 1 : 0;
                    break;
                case "blacklist":
                    size = onBlacklist(message.Sender) ? 1 : 0;
                    break;
                case "filetype":
                    HashSet<string> types = new HashSet<string>(expression.Split(',').Select(t => t.Trim().TrimStart('*', '.')), StringComparer.OrdinalIgnoreCase);
                    size = message.FileTypes().Any(types.Contains) ? 1 : 0;
                    break;
                default:
                    size = MatchSize(expression, FieldText(entry.Field, message));
                    break;
            }
            if (entry.Operator == "NOT")
            {
                size = size > 0 ? 0 : 1;
            }
            return size;
        }

        private static string FieldText(string field, MessageFields message)
        {
            switch (field.ToLowerInvariant())
            {
                case "body":
                    return message.Body;
                case "subject":
                    return message.Subject;
                case "email":
                    return message.Source;
                case "header":
                    return message.HeaderBlock;
                case "account":
                    return message.AccountName;
                case "domain":
                    return message.Domain;
                case "tld":
                    return message.Tld;
                default:
                    // from, to, reply-to, cc, bcc, received, delivered-to, return-path
                    return message.Header(field);
            }
        }

        private static int MatchSize(string expression, string text)
        {
            try
            {
                Match match = Regex.Match(text ?? "", expression, RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(2));
                return match.Success ? Math.Max(1, match.Length) : 0;
            }
            catch (ArgumentException)
            {
                return 0;
            }
            catch (RegexMatchTimeoutException)
            {
                return 0;
            }
        }

        /// <summary>"N_OVER_KB", "N_UNDER_MB" and so on: the message size against N kilo- or megabytes.</summary>
        private static bool SizeMatches(string expression, int size)
        {
            string[] parts = expression.Split('_');
            double amount;
            if (parts.Length != 3 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount))
            {
                return false;
            }
            double limit = amount * (parts[2].Equals("MB", StringComparison.OrdinalIgnoreCase) ? 1024 * 1024 : 1024);
            return parts[1].Equals("OVER", StringComparison.OrdinalIgnoreCase) ? size > limit : size < limit;
        }
    }
}
