using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// Learning: the good and bad mail the user classified (table corpus) is compiled into word
    /// counts, kept in cache/crypto (GW.0011 good, BW.0010 bad), and each message is rated from
    /// the words it shares with them, by the Bayesian knobs. A message that is itself in the
    /// corpus rates +999 (good) or -999 (spam).
    /// </summary>
    public partial class MWPapi
    {
        private static readonly Regex WordPattern = new Regex(@"[\p{L}\p{N}$'-]+");

        private readonly object learningLock = new object();
        private WordCounts goodWords;
        private WordCounts badWords;

        /// <summary>Word counts of one side of the corpus: in how many of its messages each word stands.</summary>
        private class WordCounts
        {
            public string Signature = "";
            public int Messages;
            public Dictionary<string, int> Counts = new Dictionary<string, int>();

            public int Total
            {
                get { return Counts.Values.Sum(); }
            }
        }

        private string GoodWordsFile
        {
            get { return Path.Combine(CacheDirectory, "crypto", "GW.0011"); }
        }

        private string BadWordsFile
        {
            get { return Path.Combine(CacheDirectory, "crypto", "BW.0010"); }
        }

        /// <summary>
        /// Learns a cached message as spam or good (the user's classification), replacing an
        /// earlier one of the same message; the oldest learned mail beyond MaxBadEmails or
        /// MaxGoodEmails goes. Returns false when the message is not cached.
        /// </summary>
        public bool LearnEmail(string accountId, string uid, bool spam)
        {
            string source = GetCachedEmail(uid, accountId);
            if (source.Length == 0 || source.StartsWith("<EXCEPTION>"))
            {
                return false;
            }
            int max = GetSettingInt(GetBayesianKnobsXml(), spam ? "BayesKnobs/MaxBadEmails" : "BayesKnobs/MaxGoodEmails", 1500);
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM corpus WHERE accountid = @p0 AND uid = @p1;", accountId, uid);
                Execute(connection, "INSERT INTO corpus (spam, accountid, uid, source, added) VALUES (@p0, @p1, @p2, @p3, @p4);",
                    spam ? 1 : 0, accountId, uid, source, DbDate(DateTime.Now));
                Execute(connection, "DELETE FROM corpus WHERE spam = @p0 AND idx NOT IN " +
                    "(SELECT idx FROM corpus WHERE spam = @p0 ORDER BY idx DESC LIMIT @p1);", spam ? 1 : 0, max);
            }
            return true;
        }

        /// <summary>Forgets a learned message (the user took back its classification).</summary>
        public void ForgetEmail(string accountId, string uid)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM corpus WHERE accountid = @p0 AND uid = @p1;", accountId, uid);
            }
        }

        /// <summary>
        /// Forgets the learned good (PurgeWhitelist) or bad (PurgeBlacklist) mail whose source
        /// matches pattern ('*' and '?' wildcards), on an engine thread, then raises OnNotify with
        /// FilterComplete. CompileFilter brings the word counts up to date.
        /// </summary>
        public void EmptyRecycleBin(eRecycleBinAction action, string pattern)
        {
            string like = (string.IsNullOrEmpty(pattern) ? "*" : pattern).Replace('*', '%').Replace('?', '_');
            RunOnEngineThread("MWP empty recycle bin", () =>
            {
                try
                {
                    using (SQLiteConnection connection = OpenDatabase())
                    {
                        Execute(connection, "DELETE FROM corpus WHERE spam = @p0 AND source LIKE @p1;",
                            action == eRecycleBinAction.PurgeBlacklist ? 1 : 0, like);
                    }
                }
                finally
                {
                    events.OnNotify(this, new MWPnotifyEventArgs(eNotifyEventId.FilterComplete));
                }
            });
        }

        /// <summary>
        /// Brings the word counts up to date with the corpus: read from their files when those
        /// were compiled from the corpus as it is, else compiled again and written. force
        /// compiles them again in any case.
        /// </summary>
        public void CompileFilter(bool force)
        {
            lock (learningLock)
            {
                XmlDocument knobs = GetBayesianKnobsXml();
                using (SQLiteConnection connection = OpenDatabase())
                {
                    string signature = string.Join(":", Scalar(connection, "SELECT COUNT(*) FROM corpus;"),
                        Scalar(connection, "SELECT IFNULL(MAX(idx), 0) FROM corpus;"), knobs.SelectSingleNode("BayesKnobs/MinWordLength")?.InnerText,
                        knobs.SelectSingleNode("BayesKnobs/MaxWordLength")?.InnerText, knobs.SelectSingleNode("BayesKnobs/UseLowerCase")?.InnerText);
                    if (!force && goodWords == null)
                    {
                        goodWords = ReadWordCounts(GoodWordsFile);
                        badWords = ReadWordCounts(BadWordsFile);
                    }
                    if (!force && goodWords != null && badWords != null && goodWords.Signature == signature && badWords.Signature == signature)
                    {
                        return;
                    }

                    WordCounts good = new WordCounts { Signature = signature };
                    WordCounts bad = new WordCounts { Signature = signature };
                    using (SQLiteCommand command = CreateCommand(connection, "SELECT spam, source FROM corpus;"))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            WordCounts side = reader.GetInt64(0) == 1 ? bad : good;
                            side.Messages++;
                            foreach (string word in Words(new MessageFields(reader.GetString(1), 0, ""), knobs))
                            {
                                int count;
                                side.Counts.TryGetValue(word, out count);
                                side.Counts[word] = count + 1;
                            }
                        }
                    }
                    WriteWordCounts(GoodWordsFile, good);
                    WriteWordCounts(BadWordsFile, bad);
                    goodWords = good;
                    badWords = bad;
                }
            }
        }

        private static WordCounts ReadWordCounts(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            WordCounts counts = new WordCounts { Signature = lines[0], Messages = int.Parse(lines[1]) };
            foreach (string line in lines.Skip(2))
            {
                int tab = line.IndexOf('\t');
                counts.Counts[line.Substring(0, tab)] = int.Parse(line.Substring(tab + 1));
            }
            return counts;
        }

        /// <summary>Lines: the corpus signature, the number of messages, then "word TAB count".</summary>
        private static void WriteWordCounts(string file, WordCounts counts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[] { counts.Signature, counts.Messages.ToString() }
                .Concat(counts.Counts.Select(c => c.Key + "\t" + c.Value)), Encoding.UTF8);
        }

        /// <summary>The distinct words of the subject and body within the word-length and case knobs.</summary>
        private static HashSet<string> Words(MessageFields fields, XmlDocument knobs)
        {
            int min = GetSettingInt(knobs, "BayesKnobs/MinWordLength", 4);
            int max = GetSettingInt(knobs, "BayesKnobs/MaxWordLength", 30);
            bool lower = GetSettingInt(knobs, "BayesKnobs/UseLowerCase", 1) != 0;
            HashSet<string> words = new HashSet<string>();
            foreach (Match match in WordPattern.Matches(fields.Subject + "\n" + fields.Body))
            {
                string word = match.Value.Trim('-', '\'');
                if (word.Length >= min && word.Length <= max)
                {
                    words.Add(lower ? word.ToLowerInvariant() : word);
                }
            }
            return words;
        }

        /// <summary>
        /// Fills BayesianValue (from +100 good to -100 spam; 0 while too little is learned) and
        /// BayesianDebug (BAYESIAN/{PROBABILITY, WORD (prob, count)}). Each word seen at least
        /// MinCountForInclusion times (good ones counting GoodTokenWeight each) gets a spam
        /// probability; one seen only in spam at least CertainSpamCount times (-1: never) is
        /// certain; the InterestingWordCount words farthest from 0.5 are combined.
        /// </summary>
        private void RateByLearning(FetchMailEventArgs message, MessageFields fields, XmlDocument knobs)
        {
            message.BayesianValue = 0;
            message.BayesianDebug = null;
            if (GetSettingInt(knobs, "BayesKnobs/BayesianEnable", 1) == 0)
            {
                return;
            }
            using (SQLiteConnection connection = OpenDatabase())
            {
                object learned = Scalar(connection, "SELECT spam FROM corpus WHERE accountid = @p0 AND uid = @p1;", message.AccountID, message.Uid);
                if (learned != null)
                {
                    message.BayesianValue = Convert.ToInt32(learned) == 1 ? -999 : 999;
                    return;
                }
            }

            CompileFilter(false);
            WordCounts good;
            WordCounts bad;
            lock (learningLock)
            {
                good = goodWords;
                bad = badWords;
            }
            if (good.Messages == 0 || bad.Messages == 0 || good.Total < GetSettingInt(knobs, "BayesKnobs/MinGoodWords", 800)
                || bad.Total < GetSettingInt(knobs, "BayesKnobs/MinBadWords", 800))
            {
                return;
            }

            double goodWeight;
            if (!double.TryParse(knobs.SelectSingleNode("BayesKnobs/GoodTokenWeight")?.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out goodWeight))
            {
                goodWeight = 2;
            }
            int minCount = GetSettingInt(knobs, "BayesKnobs/MinCountForInclusion", 5);
            int certain = GetSettingInt(knobs, "BayesKnobs/CertainSpamCount", -1);
            List<KeyValuePair<string, double>> probabilities = new List<KeyValuePair<string, double>>();
            foreach (string word in Words(fields, knobs))
            {
                int g;
                int b;
                good.Counts.TryGetValue(word, out g);
                bad.Counts.TryGetValue(word, out b);
                if (goodWeight * g + b < minCount)
                {
                    continue;
                }
                double badShare = (double)b / bad.Messages;
                double p = certain >= 0 && g == 0 && b >= certain ? 0.9999
                    : Math.Max(0.01, Math.Min(0.99, badShare / (Math.Min(1.0, goodWeight * g / good.Messages) + badShare)));
                probabilities.Add(new KeyValuePair<string, double>(word, p));
            }
            List<KeyValuePair<string, double>> interesting = probabilities.OrderByDescending(p => Math.Abs(p.Value - 0.5))
                .Take(GetSettingInt(knobs, "BayesKnobs/InterestingWordCount", 20)).ToList();
            if (interesting.Count == 0)
            {
                return;
            }
            double logSpam = interesting.Sum(p => Math.Log(p.Value));
            double logGood = interesting.Sum(p => Math.Log(1 - p.Value));
            double spamProbability = 1 / (1 + Math.Exp(logGood - logSpam));
            message.BayesianValue = (int)Math.Round((0.5 - spamProbability) * 200);

            XmlDocument debug = new XmlDocument();
            XmlElement root = debug.CreateElement("BAYESIAN");
            debug.AppendChild(root);
            root.AppendChild(debug.CreateElement("PROBABILITY")).InnerText = spamProbability.ToString("0.0000", CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, double> p in interesting)
            {
                int g;
                int b;
                good.Counts.TryGetValue(p.Key, out g);
                bad.Counts.TryGetValue(p.Key, out b);
                XmlElement word = debug.CreateElement("WORD");
                word.SetAttribute("prob", p.Value.ToString("0.00##", CultureInfo.InvariantCulture));
                word.SetAttribute("count", (g + b).ToString());
                word.InnerText = p.Key;
                root.AppendChild(word);
            }
            message.BayesianDebug = debug.OuterXml;
        }
    }
}
