// Stand-in for the online First Alert service (it can't be had): answers the engine's look-ups
// over HTTP from the entries it is given, "host|rule" each. A host asked about is listed when it
// or a domain above it is an entry. Request: POST FAQUERY/ITEM (one host each); answer:
// FARESULT/ITEM, one per host asked, with rule="..." for a listed one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace FirstAlertStandIn
{
    public class FirstAlertService : IDisposable
    {
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpListener listener = new HttpListener();

        /// <summary>prefix: the address to serve, e.g. "http://127.0.0.1:8471/".</summary>
        public FirstAlertService(string prefix, IEnumerable<string> entryLines)
        {
            foreach (string line in entryLines)
            {
                string[] parts = line.Split('|');
                if (parts[0].Trim().Length > 0)
                {
                    entries[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : parts[0].Trim();
                }
            }
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                XmlDocument answer = new XmlDocument();
                answer.AppendChild(answer.CreateElement("FARESULT"));
                try
                {
                    XmlDocument query = new XmlDocument();
                    query.Load(context.Request.InputStream);
                    foreach (XmlNode item in query.SelectNodes("FAQUERY/ITEM"))
                    {
                        XmlElement result = answer.CreateElement("ITEM");
                        result.InnerText = item.InnerText.Trim();
                        string rule = Find(result.InnerText);
                        if (rule != null)
                        {
                            result.SetAttribute("rule", rule);
                        }
                        answer.DocumentElement.AppendChild(result);
                    }
                }
                catch (XmlException)
                {
                    context.Response.StatusCode = 400;
                }
                byte[] body = Encoding.UTF8.GetBytes(answer.OuterXml);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Find(string host)
        {
            for (string name = host; name.Length > 0; name = name.IndexOf('.') > -1 ? name.Substring(name.IndexOf('.') + 1) : "")
            {
                if (entries.ContainsKey(name))
                {
                    return entries[name];
                }
            }
            return null;
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>FirstAlertStandIn.exe PREFIX ENTRIES-FILE: serves until the process is ended.</summary>
        public static void Main(string[] args)
        {
            new FirstAlertService(args[0], File.ReadAllLines(args[1]));
            Console.WriteLine("First Alert stand-in at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
