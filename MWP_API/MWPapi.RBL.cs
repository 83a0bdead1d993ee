using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using DnsClient;

namespace MWP_API
{
    /// <summary>
    /// The origin of spam: the relays a message came through, from its Received headers, looked
    /// up in the DNS blacklist zones of RBLknobs/RBLservices (in priority order). A relay is
    /// listed when "d.c.b.a.zone" has an A record. RBLknobs/DNSserver ("host" or "host:port")
    /// names the resolver to ask; empty asks the system's.
    /// </summary>
    public partial class MWPapi
    {
        private static readonly Regex IPv4 = new Regex(@"(?<![\d.])(\d{1,3}(?:\.\d{1,3}){3})(?![\d.])");

        /// <summary>
        /// Returns "ip;zone" for the first listing found (";1" added when it came from the cache)
        /// and raises OnRBL_Email, or null. With RBLdeepScan 0 a zone is asked about the nearest
        /// relay alone, else about every relay; at most MaxRBLthreads look-ups run at once and
        /// results are cached for RBLmaxCacheDays while RBLcacheEnable is 1.
        /// </summary>
        private string CheckRBL(MessageFields fields, string accountId, string uid)
        {
            XmlDocument knobs = GetRBLknobsXml();
            if (GetSettingInt(knobs, "RBLknobs/RBLenable", 0) == 0)
            {
                return null;
            }
            List<string> masks = knobs.SelectNodes("RBLknobs/RejectedIPs/RejectedIP/Mask").Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToList();
            List<string> relays = RelayAddresses(fields).Where(ip => !masks.Any(m => MaskMatches(m, ip))).ToList();
            List<Tuple<string, string>> lookups = new List<Tuple<string, string>>();
            foreach (XmlNode service in knobs.SelectNodes("RBLknobs/RBLservices/RBLservice"))
            {
                string zone = (service.SelectSingleNode("ServiceURL")?.InnerText ?? "").Trim().Trim('.');
                bool deep = service.SelectSingleNode("RBLdeepScan")?.InnerText.Trim() == "1";
                if (zone.Length > 0)
                {
                    lookups.AddRange(relays.Take(deep ? relays.Count : 1).Select(ip => Tuple.Create(ip, zone)));
                }
            }
            if (lookups.Count == 0)
            {
                return null;
            }

            int days = GetSettingInt(knobs, "RBLknobs/RBLcacheEnable", 1) == 1 ? GetSettingInt(knobs, "RBLknobs/RBLmaxCacheDays", 3) : 0;
            LookupClient client = CreateResolver((knobs.SelectSingleNode("RBLknobs/DNSserver")?.InnerText ?? "").Trim());
            bool[] listed = new bool[lookups.Count];
            bool[] cached = new bool[lookups.Count];
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, GetSettingInt(GetSettingXml(), "SETTINGS/MaxRBLthreads", 5)) };
            Parallel.For(0, lookups.Count, options, i => listed[i] = LookupRBL(client, lookups[i].Item1, lookups[i].Item2, days, out cached[i]));

            int hit = Array.IndexOf(listed, true);
            if (hit < 0)
            {
                return null;
            }
            events.OnRBL_Email(this, new RBL_EventArgs
            {
                AccountID = accountId,
                Uid = uid,
                IP = lookups[hit].Item1,
                Server = lookups[hit].Item2
            });
            return lookups[hit].Item1 + ";" + lookups[hit].Item2 + (cached[hit] ? ";1" : "");
        }

        private static LookupClient CreateResolver(string server)
        {
            if (server.Length == 0)
            {
                return new LookupClient(new LookupClientOptions { UseCache = false });
            }
            int colon = server.LastIndexOf(':');
            int port = colon > -1 ? int.Parse(server.Substring(colon + 1)) : 53;
            IPAddress address = IPAddress.Parse(colon > -1 ? server.Substring(0, colon) : server);
            return new LookupClient(new LookupClientOptions(new IPEndPoint(address, port))
            {
                UseCache = false,
                Timeout = TimeSpan.FromSeconds(5),
                Retries = 1
            });
        }

        /// <summary>
        /// Whether ip is listed in zone (false when the look-up failed); fromCache tells that the
        /// answer came from the cache.
        /// </summary>
        private bool LookupRBL(LookupClient client, string ip, string zone, int cacheDays, out bool fromCache)
        {
            fromCache = false;
            if (cacheDays > 0)
            {
                using (SQLiteConnection connection = OpenDatabase())
                {
                    object cached = Scalar(connection, "SELECT listed FROM rblcache WHERE ip = @p0 AND zone = @p1 AND added >= @p2;",
                        ip, zone, DbDate(DateTime.Now.AddDays(-cacheDays)));
                    if (cached != null)
                    {
                        fromCache = true;
                        return Convert.ToInt32(cached) == 1;
                    }
                }
            }
            bool listed;
            try
            {
                string name = string.Join(".", Enumerable.Reverse(ip.Split('.'))) + "." + zone;
                listed = client.Query(name, QueryType.A).Answers.ARecords().Any();
            }
            catch (DnsResponseException)
            {
                return false;
            }
            if (cacheDays > 0)
            {
                using (SQLiteConnection connection = OpenDatabase())
                {
                    Execute(connection, "INSERT OR REPLACE INTO rblcache (ip, zone, listed, added) VALUES (@p0, @p1, @p2, @p3);",
                        ip, zone, listed ? 1 : 0, DbDate(DateTime.Now));
                }
            }
            return listed;
        }

        /// <summary>The IPv4 addresses of the sending hosts in the Received headers, nearest first, each once.</summary>
        private static List<string> RelayAddresses(MessageFields fields)
        {
            List<string> relays = new List<string>();
            foreach (string received in fields.Header("Received").Split('\n'))
            {
                string from = Regex.Split(received, @"\sby\s", RegexOptions.IgnoreCase)[0];
                foreach (Match match in IPv4.Matches(from))
                {
                    IPAddress address;
                    if (IPAddress.TryParse(match.Value, out address) && !relays.Contains(match.Value))
                    {
                        relays.Add(match.Value);
                    }
                }
            }
            return relays;
        }

        /// <summary>A mask is "a.b.c.d/bits", a pattern with '*' and '?' wildcards, or a prefix ending in '.'.</summary>
        internal static bool MaskMatches(string mask, string ip)
        {
            int slash = mask.IndexOf('/');
            if (slash > -1)
            {
                IPAddress network;
                int bits;
                if (!IPAddress.TryParse(mask.Substring(0, slash), out network) || !int.TryParse(mask.Substring(slash + 1), out bits))
                {
                    return false;
                }
                uint netMask = bits <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(32, bits));
                return (ToUInt(network) & netMask) == (ToUInt(IPAddress.Parse(ip)) & netMask);
            }
            if (mask.EndsWith("."))
            {
                return ip.StartsWith(mask);
            }
            return Regex.IsMatch(ip, "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }

        private static uint ToUInt(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public void PurgeRBLcache()
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM rblcache;");
            }
        }

        /// <summary>Drops the cached look-ups older than days.</summary>
        public void PurgeRBLrange(int days)
        {
            using (SQLiteConnection connection = OpenDatabase())
            {
                Execute(connection, "DELETE FROM rblcache WHERE added < @p0;", DbDate(DateTime.Now.AddDays(-days)));
            }
        }
    }
}
