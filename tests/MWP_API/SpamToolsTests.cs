/*
 * Tests the engine's spam tools on one cached multipart message: regular-expression filters with
 * groups and statistics, Bayesian learning, RBL lookups and First Alert checks. Each test gets a
 * fresh data folder and engine, and the constructor caches the message under account A1 and uid
 * m1, which FilterTest reads back by those keys. Rate builds a FetchMailEventArgs and has the
 * engine fill in its verdict fields. SpamEvents records the per-tool events and locks its list,
 * since they may come from other threads, and TinyDns answers the RBL queries on loopback and
 * records each name asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using FirstAlertStandIn;
using MWP_API;
using Xunit;

namespace MailWasherPro.Tests.MWP_API
{
    /// <summary>Records the spam tools' events.</summary>
    public class SpamEvents : MWPevents
    {
        public readonly List<string> Hits = new List<string>();
        public readonly ManualResetEvent Notified = new ManualResetEvent(false);
        /// <summary>
        /// Thread that raised FilterComplete, compared with the test thread.
        /// </summary>
        public int NotifyThread;

        public override void OnRegExEmail(object sender, RegExEventArgs e) { lock (Hits) Hits.Add("filter " + e.FilterName); }
        public override void OnRBL_Email(object sender, RBL_EventArgs e) { lock (Hits) Hits.Add("rbl " + e.IP + " " + e.Server); }
        public override void OnFirstAlertEmail(object sender, FirstAlertEventArgs e) { lock (Hits) Hits.Add("fa " + e.Rule); }

        public override void OnNotify(object sender, MWPnotifyEventArgs e)
        {
            if (e.NotifyID == eNotifyEventId.FilterComplete)
            {
                NotifyThread = Thread.CurrentThread.ManagedThreadId;
                Notified.Set();
            }
        }
    }

    public class SpamToolsTests : IDisposable
    {
        /// <summary>
        /// Three Received hops: an outside address, a private 10. address and a second outside
        /// address; the RBL test checks which of them get looked up.
        /// </summary>
        private const string Headers =
            "Received: from near.example (near.example [198.51.100.9]) by mx.local.example; Mon, 1 Jan 2024 10:00:00 +0000\r\n" +
            "Received: from inner (10.0.0.5) by near.example; Mon, 1 Jan 2024 09:59:00 +0000\r\n" +
            "Received: from far.example ([203.0.113.7]) by inner; Mon, 1 Jan 2024 09:58:00 +0000\r\n" +
            "From: Ann Lee <ann@sender.example.ru>\r\nTo: bob@local.example\r\nSubject: Cheap watches\r\n" +
            "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"";
        /// <summary>
        /// A text part with a link and a ZIP attachment, which the body, email, filetype and First
        /// Alert checks look at.
        /// </summary>
        private const string Body =
            "--b1\r\nContent-Type: text/plain\r\n\r\nBuy now at http://www.pills.example/buy\r\n" +
            "--b1\r\nContent-Type: application/zip; name=\"invoice.zip\"\r\nContent-Disposition: attachment; filename=\"invoice.zip\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nUEsDBA==\r\n--b1--\r\n";

        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "mwpspam-" + Guid.NewGuid().ToString("N"));
        private readonly SpamEvents events = new SpamEvents();
        private readonly MWPapi api;
        private readonly RegExFilters filters;

        public SpamToolsTests()
        {
            Directory.CreateDirectory(dataDir);
            api = new MWPapi(events, dataDir);
            filters = new RegExFilters(api);
            // The blank line separates the headers from the body in the cached source that
            // FilterTest loads as A1 and m1.
            api.CacheEmail("A1", "m1", Headers + "\r\n\r\n" + Body);
        }

        public void Dispose()
        {
            Directory.Delete(dataDir, true);
        }

        /// <summary>
        /// Filter names start with the group name in Base64, and FilterMatch reports the decoded
        /// group name.
        /// </summary>
        private static string B64(string name)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
        }

        /// <summary>
        /// The engine fills the verdict fields on the object passed in, so that same object is
        /// returned; the default 900 bytes stays under the size rules' thresholds.
        /// </summary>
        private FetchMailEventArgs Rate(string headers = Headers, string body = Body, string uid = "m1", int size = 900)
        {
            FetchMailEventArgs message = new FetchMailEventArgs { AccountID = "A1", AccountName = "Work", Uid = uid, Headers = headers, Body = body, Size = size };
            api.Rate(message, true);
            return message;
        }

        private Dictionary<string, int> FilterTest()
        {
            XmlDocument result = new XmlDocument();
            // Runs the filter test on the cached m1 and maps each filter's name to its output
            // size, where 0 means no match.
            result.LoadXml(api.FilterTest("A1", "Work", "m1", (eFilterTest)32));
            return result.SelectNodes("FILTERTEST/REGEX/FILTERS/FILTER").Cast<XmlNode>()
                .ToDictionary(f => f["NAME"].InnerText, f => int.Parse(f["OUTPUT_SIZE"].InnerText));
        }

        /// <summary>
        /// Each row gives a field, a pattern that matches the cached message and one that does not;
        /// for size the pattern is a threshold, and for filetype a comma-separated list of
        /// extensions.
        /// </summary>
        [Theory]
        [InlineData("body", "buy now", "free money")]
        [InlineData("subject", "^Cheap watches$", "^watches")]
        [InlineData("from", "ann@sender", "bob@")]
        [InlineData("email", "UEsDBA==", "nothing")]
        [InlineData("header", "MIME-Version", "X-Spam")]
        [InlineData("account", "^Work$", "^Home$")]
        [InlineData("domain", "^sender\\.example\\.ru$", "^example\\.com$")]
        [InlineData("tld", "^ru$", "^com$")]
        [InlineData("size", "100_UNDER_KB", "1_OVER_MB")]
        [InlineData("filetype", "EXE,ZIP", "PDF")]
        public void EachFieldMatchesAndMissesAsWritten(string field, string hit, string miss)
        {
            filters.TestFilters.Add(new RegExFilter("T_1", "OR", field, hit, true));
            filters.TestFilters.Add(new RegExFilter("T_2", "OR", field, miss, true));
            // SyncTestFilter makes the engine use TestFilters, which is kept apart from
            // AllFilters.
            filters.SyncTestFilter();

            Dictionary<string, int> sizes = FilterTest();

            Assert.True(sizes["T_1"] > 0, field);
            Assert.Equal(0, sizes["T_2"]);
        }

        [Fact]
        public void ListsNotAndFinalEntriesAndGroupsCombine()
        {
            // The sender is now a friend, so the friendslist entry matches.
            api.FriendsListAdd(@"ann@sender\.example\.ru");
            string spam = B64("Spam");
            string both = B64("Both");
            // Both needs all three: the sender is a friend, the sender is not blacklisted and the
            // subject lacks watches. Spam needs watches or lottery.
            filters.AllFilters.AddRange(new[]
            {
                new RegExFilter(both + "_1", "OR", "friendslist", "", false),
                new RegExFilter(both + "_2", "NOT", "blacklist", "", false),
                new RegExFilter(both + "_3", "NOT", "subject", "watches", false),
                new RegExFilter(both + "_final", "AND", both + "_1," + both + "_2," + both + "_3", "", true),
                new RegExFilter(spam + "_1", "OR", "subject", "watches", true),
                new RegExFilter(spam + "_2", "OR", "body", "lottery", true),
                new RegExFilter(spam + "_final", "OR", spam + "_1," + spam + "_2", "", true)
            });
            filters.SyncAllFilters();

            Dictionary<string, int> sizes = FilterTest();
            // 1 for the friend, 1 for not blacklisted, 0 for the NOT on a subject that matches, so
            // the AND final entry gives 0.
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { both + "_1", both + "_2", both + "_3", both + "_final" }.Select(n => sizes[n]));
            // Spam matches through the subject alone.
            Assert.Equal(1, sizes[spam + "_final"]);

            // group lines replace the final entry's OR: rule 0 And rule 1
            filters.Groups.Add(spam + "|0|0|And|0|And\n" + spam + "|0|0|And|1|None\n");
            filters.SyncAllFilters();
            // With And, the missing lottery makes the final entry fail.
            Assert.Equal(0, FilterTest()[spam + "_final"]);
        }

        [Fact]
        public void SizeAndFileTypeRulesRateByTheServersSizeAndTheAttachmentsNames()
        {
            // "over 100 KB" or "has an .exe attachment", with its group, as the filters page sends it
            string big = B64("Big");
            filters.AllFilters.AddRange(new[]
            {
                new RegExFilter(big + "_1", "AND", "size", "100_OVER_KB", true),
                new RegExFilter(big + "_2", "OR", "filetype", "EXE", true),
                new RegExFilter(big + "_final", "OR", big + "_1," + big + "_2", "", true)
            });
            // Two group lines, one for each rule, both joined by Or.
            filters.Groups.Add(big + "|0|0|Or|0|Or\n" + big + "|0|0|Or|1|Or\n");
            filters.SyncAllFilters();

            // 300 * 1024 = 307,200 bytes, which is over 100 KB.
            Assert.Equal("Big", Rate(size: 300 * 1024).FilterMatch);
            // Renaming the attachment to .exe matches the filetype rule while the size stays at
            // 900.
            Assert.Equal("Big", Rate(body: Body.Replace("invoice.zip", "invoice.exe")).FilterMatch);
            // Neither rule matches: 900 bytes and a .zip attachment.
            Assert.Null(Rate().FilterMatch);
        }

        [Fact]
        public void FilterMatchIsCountedAndStatisticsSurviveARename()
        {
            // Created in lower case and looked up below as Spam and junk, so statistics names are
            // matched regardless of case.
            api.FSAdd("spam");
            filters.AllFilters.Add(new RegExFilter(B64("Spam") + "_1", "OR", "subject", "watches", true));
            filters.AllFilters.Add(new RegExFilter(B64("Spam") + "_final", "OR", B64("Spam") + "_1", "", true));
            filters.SyncAllFilters();

            FetchMailEventArgs message = Rate();
            // Renaming after the match moves its count to the new name.
            api.FSEdit("Spam", "Junk");

            Assert.Equal("Spam", message.FilterMatch);
            Assert.Contains("filter Spam", events.Hits);
            string matched, lastDate;
            // A new engine reads the count, so it was saved in the data folder.
            new MWPapi(new MWPevents(), dataDir).FSGetStats("junk", out matched, out lastDate);
            Assert.Equal("1", matched);
            // The last match date begins with the local date in yyyy-MM-dd form.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), lastDate);
            api.FSGetStats("Spam", out matched, out lastDate);
            // The old name no longer has a count.
            Assert.Equal("0", matched);
        }

        [Fact]
        public void LearningRatesNewMailAndEmptyingNotifiesFromAnotherThread()
        {
            XmlDocument knobs = api.GetBayesianKnobsXml();
            foreach (string knob in new[] { "MinGoodWords", "MinBadWords", "MinCountForInclusion" })
            {
                // Lowered to 1 so that three learned messages on each side are enough to build a
                // filter.
                knobs.SelectSingleNode("BayesKnobs/" + knob).InnerText = "1";
            }
            api.SetBayesianKnobsXml(knobs);
            string[] good = { "meeting agenda for tuesday project", "project budget review meeting", "lunch tuesday with the project team" };
            string[] bad = { "cheap viagra pills online", "winner lottery claim prize money", "cheap pills casino prize" };
            for (int i = 0; i < 3; i++)
            {
                api.CacheEmail("A1", "g" + i, "Subject: note\r\n\r\n" + good[i]);
                api.CacheEmail("A1", "b" + i, "Subject: offer\r\n\r\n" + bad[i]);
                // LearnEmail reads the cached message by account and uid; false learns it as good
                // and true as spam.
                Assert.True(api.LearnEmail("A1", "g" + i, false));
                Assert.True(api.LearnEmail("A1", "b" + i, true));
            }
            // Learned words take effect only after CompileFilter.
            api.CompileFilter(true);

            FetchMailEventArgs spam = Rate("Subject: offer", "claim your prize pills now", "new1");
            // Spam rates below zero and good mail above it, and the debug text lists the words
            // used.
            Assert.True(spam.BayesianValue < 0);
            Assert.Contains("<WORD", spam.BayesianDebug);
            Assert.True(Rate("Subject: note", "project meeting on tuesday", "new2").BayesianValue > 0);
            // A message already learned as spam rates -999 rather than a computed score.
            Assert.Equal(-999, Rate("Subject: offer", bad[0], "b0").BayesianValue);

            // The purge reports completion through OnNotify from another thread; once recompiled,
            // the same spam rates 0.
            api.EmptyRecycleBin(eRecycleBinAction.PurgeBlacklist, "*");
            Assert.True(events.Notified.WaitOne(10000));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, events.NotifyThread);
            api.CompileFilter(true);
            Assert.Equal(0, Rate("Subject: offer", "claim your prize pills now", "new1").BayesianValue);
        }

        [Fact]
        public void RelaysAreLookedUpLessRejectedMasksAndCached()
        {
            using (TinyDns dns = new TinyDns("7.113.0.203.rbl.test"))
            {
                XmlDocument knobs = api.GetRBLknobsXml();
                knobs.SelectSingleNode("RBLknobs/RBLenable").InnerText = "1";
                // With deep scan on, addresses from more than the nearest Received line are looked
                // up, as the two queries below show.
                knobs.SelectSingleNode("RBLknobs/RBLservices").InnerXml = "<RBLservice><ServiceURL>rbl.test</ServiceURL><RBLdeepScan>1</RBLdeepScan></RBLservice>";
                // 10.* covers the private hop, so that address is never queried.
                knobs.SelectSingleNode("RBLknobs/RejectedIPs").InnerXml = "<RejectedIP><Mask>10.*</Mask></RejectedIP>";
                // Lookups go to TinyDns on its loopback port.
                knobs.SelectSingleNode("RBLknobs/DNSserver").InnerText = "127.0.0.1:" + dns.Port;
                api.SetRBLknobsXml(knobs);

                // The hit is reported as address;service.
                Assert.Equal("203.0.113.7;rbl.test", Rate().RBLHit);
                Assert.Equal(new[] { "7.113.0.203.rbl.test", "9.100.51.198.rbl.test" }, dns.Queries.OrderBy(q => q));
                // The second rating makes no new query, and its result gains a trailing ;1.
                Assert.Equal("203.0.113.7;rbl.test;1", Rate().RBLHit);
                Assert.Equal(2, dns.Queries.Count);
                // Each of the two ratings raises one OnRBL_Email event.
                Assert.Equal(new[] { "rbl 203.0.113.7 rbl.test", "rbl 203.0.113.7 rbl.test" }, events.Hits.Where(h => h.StartsWith("rbl")));
                // A different far address is not listed, so there is no hit.
                Assert.Null(Rate(Headers.Replace("203.0.113.7", "203.0.113.8")).RBLHit);
            }
        }

        [Fact]
        public void FirstAlertHitAndMissAgainstItsStandIn()
        {
            // Binding port 0 finds a free port, which is released so the First Alert service can
            // use it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            // The service knows one rule, tying pills.example to the rule name Pharma run.
            using (new FirstAlertService(url, new[] { "pills.example|Pharma run" }))
            {
                XmlDocument knobs = api.GetFirstAlertKnobsXml();
                knobs.SelectSingleNode("FAknobs/FAenable").InnerText = "1";
                knobs.SelectSingleNode("FAknobs/FAservices/FAservice/FA_URL").InnerText = url;
                api.SetFirstAlertKnobsXml(knobs);

                FetchMailEventArgs hit = Rate();
                Assert.True(hit.FirstAlertHit);
                Assert.Contains("fa Pharma run", events.Hits);
                // A body whose only link points to another domain misses.
                Assert.False(Rate("Subject: hi", "see http://shop.example/", "m2").FirstAlertHit);
            }
        }

        /// <summary>A DNS server on loopback answering A queries: 127.0.0.2 for the listed names, else NXDOMAIN.</summary>
        private sealed class TinyDns : IDisposable
        {
            /// <summary>
            /// Bound to port 0 on loopback, so the OS picks a free port, read back through Port.
            /// </summary>
            private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly HashSet<string> listed;
            public readonly List<string> Queries = new List<string>();

            public TinyDns(params string[] listed)
            {
                this.listed = new HashSet<string>(listed, StringComparer.OrdinalIgnoreCase);
                // A background thread, so a blocked Receive does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; }
            }

            /// <summary>
            /// Answers one query per datagram; the loop ends when Dispose closes the socket and
            /// Receive throws into the empty catch.
            /// </summary>
            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint client = null;
                        byte[] query = udp.Receive(ref client);
                        List<string> labels = new List<string>();
                        // The DNS header is 12 bytes, and the question name follows as
                        // length-prefixed labels that end in a zero byte.
                        int i = 12;
                        for (; query[i] != 0; i += query[i] + 1)
                        {
                            labels.Add(Encoding.ASCII.GetString(query, i + 1, query[i]));
                        }
                        string name = string.Join(".", labels);
                        lock (Queries) Queries.Add(name);
                        bool hit = listed.Contains(name);
                        // i points at that zero byte, so i + 5 copies the header and the question
                        // up to and including its type and class fields.
                        List<byte> answer = new List<byte>(query.Take(i + 5));
                        // Marks the copy as a response with the recursion-desired bit; the next
                        // byte sets recursion available and, on a miss, the NXDOMAIN code.
                        answer[2] = 0x81;
                        answer[3] = (byte)(hit ? 0x80 : 0x83);
                        // The answer count is 1 on a hit and 0 otherwise, and the authority and
                        // additional counts are cleared.
                        answer[7] = (byte)(hit ? 1 : 0);
                        answer[9] = answer[11] = 0;
                        if (hit)
                        {
                            // An A record that points back to the question name at offset 12, with
                            // a 60-second TTL and four address bytes.
                            answer.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 2 });
                        }
                        udp.Send(answer.ToArray(), answer.Count, client);
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                udp.Close();
            }
        }
    }
}
