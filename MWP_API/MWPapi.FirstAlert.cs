/*
 * Checks whether any host that a message's links point to is listed by a remote look-up service,
 * and raises OnFirstAlertEmail when one is. CheckFirstAlert reads the knobs and answers what it
 * can from the facache table while caching is on. It sends only the remaining hosts to
 * AskFirstAlert in one POST, and stores each answer back with the current time. A failed request
 * or an unreadable reply is reported through OnException, and the check goes on with the answers
 * it already has. PurgeFirstAlertCache empties facache, so every host is asked again on its next
 * check.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// First Alert: the hosts a message's links point to are looked up at the service FA_URL,
    /// which knows the hosts of spam runs going on now. The look-up is an HTTP POST (Basic
    /// authorization FA_User:FA_Pass) of FAQUERY/ITEM, one ITEM per host; the answer is
    /// FARESULT/ITEM, one per host asked, with a "rule" attribute naming the alert for a listed
    /// host. Answers are cached for FAmaxCacheDays while FAcacheEnable is 1.
    /// </summary>
    public partial class MWPapi
    {
        /// <summary>Returns true, raising OnFirstAlertEmail, when a link host of the message is listed.</summary>
        private bool CheckFirstAlert(MessageFields fields, string accountId, string uid)
        {
            XmlDocument knobs = GetFirstAlertKnobsXml();
            XmlNode service = knobs.SelectSingleNode("FAknobs/FAservices/FAservice");
            string url = (service?.SelectSingleNode("FA_URL")?.InnerText ?? "").Trim();
            List<string> hosts = fields.LinkHosts();
            if (GetSettingInt(knobs, "FAknobs/FAenable", 0) == 0 || url.Length == 0 || hosts.Count == 0)
            {
                return false;
            }
            // days is how long a cached answer stays good, and 0 turns the cache off so facache is
            // neither read nor written. For example, FAcacheEnable 1 with no FAmaxCacheDays gives
            // 3 days.
            int days = GetSettingInt(knobs, "FAknobs/FAcacheEnable", 1) == 1 ? GetSettingInt(knobs, "FAknobs/FAmaxCacheDays", 3) : 0;

            // host -> rule ("" when the host is not listed)
            Dictionary<string, string> rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection connection = OpenDatabase())
            {
                if (days > 0)
                {
                    foreach (string host in hosts)
                    {
                        // DbDate text sorts like the date it holds, so added >= cutoff keeps only
                        // answers from the last days. Scalar gives null only when no row matches.
                        object rule = Scalar(connection, "SELECT rule FROM facache WHERE item = @p0 AND added >= @p1;", host, DbDate(DateTime.Now.AddDays(-days)));
                        if (rule != null)
                        {
                            // A stored NULL rule comes back as DBNull, which is still a cached
                            // answer and maps to "" here (not listed).
                            rules[host] = rule as string ?? "";
                        }
                    }
                }
                // Only hosts with no fresh cached answer are sent, so when every host is cached no
                // request is made.
                List<string> ask = hosts.Where(h => !rules.ContainsKey(h)).ToList();
                if (ask.Count > 0)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> answer in AskFirstAlert(url, service.SelectSingleNode("FA_User")?.InnerText,
                            service.SelectSingleNode("FA_Pass")?.InnerText, ask))
                        {
                            // A host the service leaves out of its answer gets no entry in rules,
                            // so it counts as not listed and is not cached.
                            rules[answer.Key] = answer.Value;
                            if (days > 0)
                            {
                                Execute(connection, "INSERT OR REPLACE INTO facache (item, rule, added) VALUES (@p0, @p1, @p2);", answer.Key, answer.Value, DbDate(DateTime.Now));
                            }
                        }
                    }
                    catch (Exception ex) when (ex is WebException || ex is XmlException)
                    {
                        events.OnException(this, new MWPexceptionEventArgs(ex) { AccountID = accountId });
                    }
                }
            }

            // Hosts are tried in link order, and the first one with a non-empty rule names the
            // alert raised.
            string hit = hosts.FirstOrDefault(h => rules.ContainsKey(h) && rules[h].Length > 0);
            if (hit == null)
            {
                return false;
            }
            events.OnFirstAlertEmail(this, new FirstAlertEventArgs { AccountID = accountId, Uid = uid, Rule = rules[hit] });
            return true;
        }

        private static IEnumerable<KeyValuePair<string, string>> AskFirstAlert(string url, string user, string password, List<string> hosts)
        {
            XmlDocument query = new XmlDocument();
            query.AppendChild(query.CreateElement("FAQUERY"));
            foreach (string host in hosts)
            {
                query.DocumentElement.AppendChild(query.CreateElement("ITEM")).InnerText = host;
            }
            byte[] body = Encoding.UTF8.GetBytes(query.OuterXml);

            // A URL with no scheme is sent over http.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Contains("://") ? url : "http://" + url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The timeout is in milliseconds, so this allows 10 seconds.
            request.Timeout = 10000;
            if (!string.IsNullOrEmpty(user))
            {
                // Credentials are added only when a user is set, and a missing password leaves
                // "user:" to be encoded.
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            XmlDocument answer = new XmlDocument();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                answer.Load(stream);
            }
            // ToList reads the reply here, before the method returns. A missing rule attribute
            // gives "", the same as not listed.
            return answer.SelectNodes("FARESULT/ITEM").Cast<XmlElement>()
                .Select(item => new KeyValuePair<string, string>(item.InnerText.Trim(), item.GetAttribute("rule")))
                .ToList();
        }

        /// <summary>Drops every cached First Alert answer.</summary>
        public void PurgeFirstAlertCache()
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                // The next checks of all hosts go to the service.
                Execute(connection, "DELETE FROM facache;");
            }
        }
    }
}
