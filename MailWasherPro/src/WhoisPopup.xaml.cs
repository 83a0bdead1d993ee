using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace MailWasherPro
{
    /// <summary>
    /// Shows the whois record of a domain named in a message.
    /// </summary>
    public partial class WhoisPopup : Window
    {
        private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/Whois";

        /// <summary>
        /// The registry of registries: it names the whois server of each top-level domain.
        /// </summary>
        private const string RootWhoisServer = "whois.iana.org";
        private const int WhoisPort = 43;
        private const int TimeoutMs = 10000;

        private static readonly Regex referRegex = new Regex(@"^\s*(?:refer|whois):\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex noMatchRegex = new Regex(@"no match|not found|no data found|no entries found", RegexOptions.IgnoreCase);

        private int lookupVersion;

        public WhoisPopup()
        {
            InitializeComponent();
            if (App.MWPMainWindow != null)
            {
                Owner = App.MWPMainWindow;
            }
            Title = App.FindLanguageString(LanguageXMLSection, "@Header");
            BtnClose.Content = App.FindLanguageString(LanguageXMLSection, "CloseButton", "@Text");
        }

        /// <summary>
        /// Looks the domain up on a pool thread and shows the record; a later lookup replaces an
        /// earlier one still running.
        /// </summary>
        public void WhoisLookup(string domain)
        {
            domain = (domain ?? "").Trim().TrimEnd('.');
            TxtBlkDomain.Text = domain;
            TxtBxResult.Text = App.FindLanguageString(LanguageXMLSection, "Searching", "@Text");
            int version = Interlocked.Increment(ref lookupVersion);

            ThreadPool.QueueUserWorkItem(state =>
            {
                string result;
                try
                {
                    result = Lookup(domain);
                }
                catch (Exception ex)
                {
                    App.LogInfo("Whois lookup of " + domain + " failed: " + ex.Message);
                    result = App.FindLanguageString(LanguageXMLSection, "Failed", "@Text") + Environment.NewLine + ex.Message;
                }
                if (!Dispatcher.HasShutdownStarted)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (version == lookupVersion)
                        {
                            TxtBxResult.Text = result;
                        }
                    }));
                }
            });
        }

        /// <summary>
        /// Asks the root server which server holds the top-level domain, then asks that one. A
        /// host name the registry does not know (e.g. mail.example.com) is retried without its
        /// first label until two labels are left.
        /// </summary>
        private static string Lookup(string domain)
        {
            string tld = domain.Substring(domain.LastIndexOf('.') + 1);
            string rootAnswer = Query(RootWhoisServer, tld);
            Match refer = referRegex.Match(rootAnswer);
            if (!refer.Success)
            {
                return rootAnswer;
            }
            string server = refer.Groups[1].Value;
            string name = domain;
            string answer = Query(server, name);
            while (noMatchRegex.IsMatch(answer) && name.IndexOf('.') != name.LastIndexOf('.'))
            {
                name = name.Substring(name.IndexOf('.') + 1);
                answer = Query(server, name);
            }
            return answer;
        }

        private static string Query(string server, string query)
        {
            using (TcpClient client = new TcpClient())
            {
                if (!client.ConnectAsync(server, WhoisPort).Wait(TimeoutMs))
                {
                    throw new TimeoutException(server);
                }
                client.ReceiveTimeout = client.SendTimeout = TimeoutMs;
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] request = Encoding.ASCII.GetBytes(query + "\r\n");
                    stream.Write(request, 0, request.Length);
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Hidden rather than closed, so the same window can show the next lookup.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
