/*
 * Runs the Windows service's named-pipe command server inside the test process and drives it as a
 * client would. ServiceFixture registers an Outlook path under the HKLM App Paths key before
 * starting the service, so the commands that read that key or build firewall rules for Outlook see
 * a known file. Each test sends text commands through Send and checks the reply strings, and the
 * firewall tests then look up the resulting rule through WindowsFirewallHelper. The fixture is
 * shared by the whole class, so all tests talk to one running service.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using WindowsFirewallHelper;
using Xunit;

namespace MailWasherPro.Tests.MWPService
{
    // Starts Service1 in this process (as the service host would, through OnStart) with Outlook's App Paths key set.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Writing under HKLM needs administrative rights; Dispose removes this whole key again.
        /// </summary>
        public const string OutlookKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly string Outlook;

        public ServiceFixture()
        {
            Outlook = Path.Combine(Dir, "OUTLOOK.EXE");
            // An empty file is enough, since the tests only compare its path.
            File.WriteAllText(Outlook, "");
            // The default value, which has an empty name, holds the path that getoutlookpath
            // returns and createrules uses as the rule's application.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(OutlookKey))
                k.SetValue("", Outlook);
            var service = new global::MWPService.Service1();
            // OnStart is not public, so it is invoked through reflection with an empty argument
            // array; the service object is not kept and is never stopped.
            typeof(global::MWPService.Service1).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { new string[0] });
        }

        public void Dispose()
        {
            // false: no exception if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(OutlookKey, false);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fx;

        public ServiceTests(ServiceFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Uses one pipe connection per request; the server ends its reply by closing the pipe, so
        /// CopyTo reads until then. The filter lets an IOException through on the third attempt, so
        /// a lasting failure fails the test.
        /// </summary>
        private static string Send(string request)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", "MWPServicePipe", PipeDirection.InOut))
                    {
                        client.Connect(10000);
                        byte[] bytes = Encoding.UTF8.GetBytes(request);
                        client.Write(bytes, 0, bytes.Length);
                        client.Flush();
                        var reply = new MemoryStream();
                        client.CopyTo(reply);
                        return Encoding.UTF8.GetString(reply.ToArray());
                    }
                }
                catch (IOException) when (attempt < 3)
                {
                    // Mono resets a client that connects while the server still closes the last connection
                }
            }
        }

        private static IFirewallRule Rule()
        {
            // Null when no such rule exists; SingleOrDefault throws if two rules share the name.
            return FirewallManager.Instance.Rules.SingleOrDefault(r => r.Name == "MailWasher Block IMAP");
        }

        [Fact]
        public void CheckAnswersOkAndUnknownCommandsNone()
        {
            Assert.Equal("ok", Send("check"));
            Assert.Equal("NONE", Send("nosuchcommand"));
        }

        [Fact]
        public void SetLogPathWritesTheSessionLog()
        {
            string dir = Path.Combine(fx.Dir, "logs");
            Directory.CreateDirectory(dir);
            Assert.Equal("ok", Send("setlogpath " + dir));
            Send("check"); // the server takes the next client only after it wrote the last session
            string log = File.ReadAllText(Path.Combine(dir, "MWPService.log"));
            Assert.Contains("Received: setlogpath", log);
            Assert.Contains("Response sent: ok", log);
        }

        [Fact]
        public void GetOutlookPathReadsTheAppPathsKey()
        {
            Assert.Equal(fx.Outlook, Send("getoutlookpath"));
        }

        [Fact]
        public void ImapRuleIsCreatedSwitchedAndDeleted()
        {
            // Ports follow the command as a comma-separated list, and the rule is created switched
            // off.
            Assert.Equal("ok", Send("createrules 143,993"));
            IFirewallRule rule = Rule();
            Assert.False(rule.IsEnable);
            Assert.Equal(FirewallAction.Block, rule.Action);
            Assert.Equal(FirewallDirection.Outbound, rule.Direction);
            Assert.Same(FirewallProtocol.TCP, rule.Protocol);
            Assert.Equal(fx.Outlook, rule.ApplicationName);
            Assert.Equal(new ushort[] { 143, 993 }, rule.RemotePorts);

            // Disabling IMAP switches the blocking rule on, and enabling IMAP switches it off.
            Assert.Equal("ok", Send("disableimap"));
            Assert.True(rule.IsEnable);
            Assert.Equal("ok", Send("enableimap"));
            Assert.False(rule.IsEnable);
            Assert.Equal("ok", Send("deleterules"));
            Assert.Null(Rule());
        }

        [Fact]
        public void BadPortListFallsBackToImapPorts()
        {
            // One non-numeric item replaces the whole list with 143 and 993.
            Assert.Equal("ok", Send("createrules 143,imap"));
            Assert.Equal(new ushort[] { 143, 993 }, Rule().RemotePorts);
            Assert.Equal("ok", Send("deleterules"));
        }
    }
}
