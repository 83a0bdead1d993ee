using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml;

[assembly: InternalsVisibleTo("MailWasherPro.Tests")]

namespace MWP_API
{
    /// <summary>
    /// The mail and spam engine. It keeps its database and settings under the user data folder,
    /// works on its own threads and reports through the MWPevents it was given.
    /// This file: construction, start-up and the settings stores. The other parts are in
    /// MWPapi.*.cs.
    /// </summary>
    public partial class MWPapi
    {
        private const string SettingsDefault =
            "<SETTINGS><MaxCacheDays>7</MaxCacheDays><MaxRBLthreads>5</MaxRBLthreads></SETTINGS>";
        private const string RBLknobsDefault =
            "<RBLknobs><RBLenable>0</RBLenable><RBLcacheEnable>1</RBLcacheEnable><RBLmaxCacheDays>3</RBLmaxCacheDays>" +
            "<RBLservices /><RejectedIPs /><DNSserver /></RBLknobs>";
        private const string FirstAlertKnobsDefault =
            "<FAknobs><FAenable>0</FAenable><FAcacheEnable>1</FAcacheEnable><FAmaxCacheDays>3</FAmaxCacheDays>" +
            "<FAservices><FAservice><FA_URL /><FA_User /><FA_Pass /></FAservice></FAservices></FAknobs>";
        private const string BayesianKnobsDefault =
            "<BayesKnobs><MinWordLength>4</MinWordLength><MaxWordLength>30</MaxWordLength><UseLowerCase>1</UseLowerCase>" +
            "<GoodTokenWeight>2.00</GoodTokenWeight><MinCountForInclusion>5</MinCountForInclusion>" +
            "<CertainSpamCount>-1</CertainSpamCount><InterestingWordCount>20</InterestingWordCount>" +
            "<RegExEnable>1</RegExEnable><BayesianEnable>1</BayesianEnable><MinGoodWords>800</MinGoodWords>" +
            "<MinBadWords>800</MinBadWords><MaxGoodEmails>1500</MaxGoodEmails><MaxBadEmails>1500</MaxBadEmails></BayesKnobs>";

        private readonly MWPevents events;
        private readonly string userDataDirectory;
        private readonly object settingsLock = new object();

        /// <summary>
        /// userDataDirectory is the program's user data folder; the database and the engine's
        /// settings go in its "cache" subfolder.
        /// </summary>
        public MWPapi(MWPevents events, string userDataDirectory)
        {
            this.events = events;
            this.userDataDirectory = userDataDirectory;
        }

        internal string CacheDirectory
        {
            get { return Path.Combine(userDataDirectory, "cache"); }
        }

        /// <summary>
        /// Opens the database (creating it when missing) and tells whether it needs the upgrade,
        /// drops cached messages older than
        /// MaxCacheDays, starts the watchdog and raises OnServerReady with the time it took, all on
        /// an engine thread.
        /// </summary>
        public void Start()
        {
            Stopwatch watch = Stopwatch.StartNew();
            RunOnEngineThread("MWP engine start", () =>
            {
                CheckDatabaseVersion();
                PurgeCache(GetMaxCacheDays());
                watchDog = new Timer(WatchDogTick, null, 1000, 1000);
                events.OnServerReady(this, watch.Elapsed);
            });
        }

        #region Watchdog

        /// <summary>Seconds a check or wash may go without progress before the watchdog stops it.</summary>
        private const int WatchDogSeconds = 120;

        private readonly List<MailOperation> mailOperations = new List<MailOperation>();
        private Timer watchDog;

        /// <summary>A running exchange with a mail server, which the watchdog can stop.</summary>
        internal sealed class MailOperation
        {
            internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            internal int TimeoutSeconds;
            internal DateTime LastProgress = DateTime.UtcNow;

            internal CancellationToken Token
            {
                get { return Cancel.Token; }
            }

            internal void Progress()
            {
                LastProgress = DateTime.UtcNow;
            }
        }

        internal MailOperation BeginMailOperation(int timeoutSeconds)
        {
            MailOperation operation = new MailOperation { TimeoutSeconds = timeoutSeconds };
            lock (mailOperations)
            {
                mailOperations.Add(operation);
            }
            return operation;
        }

        internal void EndMailOperation(MailOperation operation)
        {
            lock (mailOperations)
            {
                mailOperations.Remove(operation);
            }
        }

        /// <summary>Runs mail work on an engine thread, watched by the watchdog.</summary>
        internal void RunMailOperation(string name, int timeoutSeconds, Action<MailOperation> work)
        {
            MailOperation operation = BeginMailOperation(timeoutSeconds);
            RunOnEngineThread(name, () =>
            {
                try
                {
                    work(operation);
                }
                finally
                {
                    EndMailOperation(operation);
                }
            });
        }

        /// <summary>
        /// Each second from Start: raises OnWatchDogTick with whether mail work is running, and
        /// stops work that made no progress for its timeout, raising OnWatchDogTimeout with the
        /// seconds it waited.
        /// </summary>
        private void WatchDogTick(object state)
        {
            MailOperation[] running;
            lock (mailOperations)
            {
                running = mailOperations.ToArray();
            }
            events.OnWatchDogTick(this, running.Length > 0);
            foreach (MailOperation operation in running)
            {
                int idle = (int)(DateTime.UtcNow - operation.LastProgress).TotalSeconds;
                if (idle >= operation.TimeoutSeconds && !operation.Cancel.IsCancellationRequested)
                {
                    operation.Cancel.Cancel();
                    events.OnWatchDogTimeout(this, idle);
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs work on a new background thread; an exception is reported through OnException.
        /// </summary>
        internal void RunOnEngineThread(string name, Action work)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    events.OnException(this, new MWPexceptionEventArgs(ex));
                }
            });
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        #region Settings stores

        public XmlDocument GetSettingXml()
        {
            return LoadStore("Settings.xml", SettingsDefault);
        }

        /// <summary>Stores the settings; a changed MaxCacheDays drops the cached messages now older.</summary>
        public void SetSettingXml(XmlDocument settings)
        {
            SaveStore("Settings.xml", settings);
            PurgeCache(GetMaxCacheDays());
        }

        public XmlDocument GetRBLknobsXml()
        {
            return LoadStore("RBLknobs.xml", RBLknobsDefault);
        }

        public void SetRBLknobsXml(XmlDocument knobs)
        {
            SaveStore("RBLknobs.xml", knobs);
        }

        public XmlDocument GetFirstAlertKnobsXml()
        {
            return LoadStore("FAknobs.xml", FirstAlertKnobsDefault);
        }

        public void SetFirstAlertKnobsXml(XmlDocument knobs)
        {
            SaveStore("FAknobs.xml", knobs);
        }

        public XmlDocument GetBayesianKnobsXml()
        {
            return LoadStore("BayesKnobs.xml", BayesianKnobsDefault);
        }

        public void SetBayesianKnobsXml(XmlDocument knobs)
        {
            SaveStore("BayesKnobs.xml", knobs);
        }

        internal int GetMaxCacheDays()
        {
            return GetSettingInt(GetSettingXml(), "SETTINGS/MaxCacheDays", 7);
        }

        /// <summary>The integer at xpath in a settings document, or fallback when missing or not a number.</summary>
        internal static int GetSettingInt(XmlDocument doc, string xpath, int fallback)
        {
            XmlNode node = doc.SelectSingleNode(xpath);
            int value;
            return (node != null && int.TryParse(node.InnerText, out value)) ? value : fallback;
        }

        /// <summary>
        /// Returns a new copy of a stored document, or of the default when none is saved or the
        /// file cannot be read.
        /// </summary>
        private XmlDocument LoadStore(string fileName, string defaultXml)
        {
            XmlDocument doc = new XmlDocument();
            string path = Path.Combine(CacheDirectory, fileName);
            lock (settingsLock)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        doc.Load(path);
                        return doc;
                    }
                }
                catch (XmlException)
                {
                }
                doc.LoadXml(defaultXml);
            }
            return doc;
        }

        private void SaveStore(string fileName, XmlDocument doc)
        {
            lock (settingsLock)
            {
                Directory.CreateDirectory(CacheDirectory);
                doc.Save(Path.Combine(CacheDirectory, fileName));
            }
        }

        #endregion
    }
}
