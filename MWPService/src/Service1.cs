/*
 * Runs a LocalSystem Windows service that answers short text commands from other local processes
 * over a named pipe. In response it finds, closes or launches Outlook, and creates, enables,
 * disables or removes an outbound firewall rule that blocks Outlook on given remote TCP ports (the
 * IMAP ports by default). OnStart sets isRunning and starts a background thread in PipeServer,
 * which loops: create a pipe, serve one client, dispose the pipe. Each request is split into a
 * command word and an argument, dispatched through a switch to a helper that returns a status
 * string, and that string is written back. Log lines reach a file only after a client has sent
 * setlogpath.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using WindowsFirewallHelper;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using File = System.IO.File;
using System.Linq;

namespace MWPService
{
    /// <summary>
    /// Found by installer tools through RunInstaller(true); registers the service to run under the
    /// LocalSystem account and start automatically with Windows.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private ServiceInstaller serviceInstaller;


        public ProjectInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.ServiceName = "MailWasher Service"; 
            serviceInstaller.DisplayName = "MailWasher Service"; 
            serviceInstaller.Description = "MailWasher Service description"; 
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }

    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Exact rule name used to find, create, enable, disable and remove the block rule;
        /// CreateRules looks for it among rules whose names start with "MailWasher".
        /// </summary>
        static string imapRuleName = "MailWasher Block IMAP";

        private Thread pipeServerThread;

        /// <summary>
        /// Volatile because OnStop clears it on the service control thread while PipeServer reads
        /// it on the pipe thread.
        /// </summary>
        private volatile bool isRunning;

        private string LogFilename = "MWPService.log";
        /// <summary>
        /// Empty until a client sends setlogpath; while it is empty, LogWrite writes nothing.
        /// </summary>
        private string LogPath = "";

        /// <summary>
        /// Per-connection buffer of log lines: cleared when each connection starts and written to
        /// the file after the client has been answered. Only PipeServer uses it, and it runs on the
        /// single pipe thread.
        /// </summary>
        private static List<string> log = new List<string>();


        public Service1()
        {
            // InitializeComponent sets ServiceName to "Service1", so the assignment below must
            // come after it to take effect.
            InitializeComponent();
            this.ServiceName = "MailWasher service";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // LogPath is empty on a fresh start, so this line and the next write nothing
                // unless a client has already set a log path.
                LogWrite(ServiceName + " started.");
                isRunning = true;
                // IsBackground lets the process exit even while this thread is blocked waiting for
                // a client.
                pipeServerThread = new Thread(PipeServer) { IsBackground = true };
                pipeServerThread.Start();
                LogWrite(ServiceName + " pipe thread started.");
            }
            catch (Exception ex)
            {
                LogWrite("Error: " + ex.Message);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Clearing the flag ends the loop only after the current WaitForConnection
                // returns. Join therefore waits at most one second, and the service then stops
                // anyway.
                isRunning = false;
                LogWrite(ServiceName + " stopped.");
                pipeServerThread.Join(1000);
                LogWrite(ServiceName + " pipe thread stopped.");

            }
            catch (Exception ex)
            {
                LogWrite("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one line as "time: message", using the current culture's long time format; write
        /// errors are swallowed so logging never throws into the caller.
        /// </summary>
        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.WriteLine("{0}: {1}", DateTime.Now.ToLongTimeString(), logMessage);
            }
            catch
            {
            }
        }


        public void LogWrite(string logMessage)
        {
            if (string.IsNullOrEmpty(LogPath))
                return;

            try
            {
                // Opens, appends and closes the file for every message, joining LogPath and the
                // file name with a backslash; for example "C:\Logs" gives
                // "C:\Logs\MWPService.log". Any IO failure is ignored.
                using (StreamWriter w = File.AppendText(LogPath + "\\" + LogFilename))
                {
                    Log(logMessage, w);
                }
            }
            catch
            {
            }
        }

        public void PipeServer()
        { 
            var pipeSecurity = new PipeSecurity();
            // Grants read and write on the pipe to the Everyone group, so processes running as
            // ordinary users can reach this LocalSystem service.
            pipeSecurity.AddAccessRule(new PipeAccessRule("Everyone",
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));


            while (isRunning)
            {
                try
                {
                    // A fresh pipe instance for each client. Since at most one instance is
                    // allowed, a second client cannot connect until the next pass creates a new
                    // one.
                    using (var server = CreatePipe(pipeSecurity))
                    {
                        log.Clear();
                        log.Add("Waiting for client connection...");
                        // The thread blocks here, which is also where a cleared isRunning goes
                        // unnoticed until some client connects.
                        server.WaitForConnection();
                        log.Add("Client connected");

                        try
                        {
                            byte[] buffer = new byte[4096];
                            // Only a single Read of up to 4096 bytes is made, so each request must
                            // fit in one message of that size. Each connection carries exactly one
                            // request and one reply.
                            int bytes = server.Read(buffer, 0, buffer.Length);

                            try
                            {
                                if (bytes > 0)
                                {

                                    string msg = System.Text.Encoding.UTF8.GetString(buffer, 0, bytes);
                                    string input = "";

                                    // Splits at the first space: "createrules 143, 993" gives
                                    // command "createrules" and input "143, 993". With no space,
                                    // the whole untrimmed text is the command and input stays
                                    // empty, as with "check".
                                    string command = msg;
                                    int num = msg.IndexOf(" ");
                                    if (num != -1)
                                    {
                                        command = msg.Substring(0, num);
                                        command = command.Trim();
                                        input = msg.Substring(num + 1, msg.Length - (num + 1));
                                        input = input.Trim();
                                    }
                                    log.Add(string.Format("Received: {0}", command));

                                    // Unknown commands fall through the switch and are answered
                                    // with "NONE".
                                    string output = "NONE";
                                    switch (command)
                                    {
                                            case "check":
                                            output = "ok";
                                            break;
                                        case "getoutlookpath":
                                            output = GetOutlookPath();
                                            break;
                                        // Stores the argument as the log directory for all later
                                        // LogWrite calls; an empty argument turns file logging off
                                        // again.
                                        case "setlogpath":
                                            LogPath = input;
                                            output = "ok";
                                            break;
                                        case "closeoutlook":
                                            output = CloseOutlook();
                                            break;
                                        case "openoutlook":
                                            output = OpenOutlook();
                                            break;
                                        case "createrules":
                                            output = CreateRules(input);
                                            break;
                                        case "deleterules":
                                            output = DeleteRules();
                                            break;
                                        // The names refer to IMAP traffic, not to the rule:
                                        // disableimap enables the block rule, and enableimap below
                                        // disables it.
                                        case "disableimap":
                                            output = DisableIMAP();
                                            break;
                                        case "enableimap":
                                            output = EnableIMAP();
                                            break;
                                    }
                                    byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(output);
                                    server.Write(responseBytes, 0, responseBytes.Length);
                                    server.Flush();

                                    log.Add("Response sent: " + output);
                                }
                                else
                                {
                                    log.Add("No data received from client");
                                }
                                // Waits until the client has read the reply before the pipe is
                                // disconnected; platforms without this call throw
                                // PlatformNotSupportedException, which is ignored.
                                try
                                {
                                    server.WaitForPipeDrain();
                                }
                                catch (PlatformNotSupportedException)
                                {
                                }
                                log.Add("Client disconnected");

                                // Buffered lines reach the file only here, after a complete
                                // exchange. If an exception is caught below, they are skipped and
                                // only the error line is written.
                                for (int l = 0; l < log.Count; l++)
                                {
                                    LogWrite(log[l]);
                                }


                            }
                            catch (IOException e)
                            {
                                LogWrite(string.Format("Pipe error: {0}", e.Message));
                            }
                            catch (Exception e)
                            {
                                LogWrite(string.Format("Unexpected error in connection: {0}", e.Message));
                            }
                        }
                        finally
                        {
                            // Ends this client's session before the pipe is disposed; skipped when
                            // the pipe is no longer connected.
                            if (server.IsConnected)
                                server.Disconnect();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Pipe creation and connection failures land here; the one-second pause keeps
                    // a repeating failure from spinning the loop.
                    LogWrite(string.Format("Server setup error: {0}", e.Message));
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Fixed pipe name that clients connect to, in message mode with 4096-byte buffers matching
        /// the read buffer; the fallback keeps the same name, instance limit and buffer sizes.
        /// </summary>
        private static NamedPipeServerStream CreatePipe(PipeSecurity pipeSecurity)
        {
            try
            {
                return new NamedPipeServerStream(
                    "MWPServicePipe",
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous, 4096, 4096, pipeSecurity);
            }
            catch (PlatformNotSupportedException)
            {
                // Mono refuses Message mode and any PipeSecurity: the same pipe in byte mode without the ACL
                return new NamedPipeServerStream("MWPServicePipe", PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
            }
        }

        /// <summary>
        /// Reads the default value of the App Paths key for OUTLOOK.EXE under HKLM. Returns that
        /// path only when the file exists. Returns null when the value is empty or the file is
        /// missing, and the string "NULL" when the key is absent or reading fails. Callers check
        /// the result with File.Exists.
        /// </summary>
        private string GetOutlookPath()
        {
            string ret = "NULL";
            try
            {
                using (RegistryKey appPathKey = Registry.LocalMachine.OpenSubKey(string.Join("\\",
                    "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "App Paths", "OUTLOOK.EXE")))
                {
                    if (appPathKey != null)
                    {
                        ret = appPathKey.GetValue("")?.ToString();
                        return (!string.IsNullOrEmpty(ret) && File.Exists(ret)) ? ret : null;
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        private string CloseOutlook()
        {
            string res = "NONE";
            // KillOutlook returns true when no OUTLOOK process is running. It kills each running
            // one and waits for it to exit before "ok" is sent. Any exception makes it return
            // false, which leaves "NONE".
            if (KillOutlook())
            {
                res = "ok";
            }
            return res;
        }

        private bool KillOutlook()
        {
            try
            {
                Process[] outlookProcesses = Process.GetProcessesByName("OUTLOOK");
                if (outlookProcesses.Length == 0)
                {
                    return true;
                }
                foreach (Process process in outlookProcesses)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Launches Outlook through explorer.exe, passing Outlook's path as the argument, rather
        /// than starting it directly. "ok" means explorer was started, not that Outlook has opened.
        /// </summary>
        private string OpenOutlook()
        {
            string ret = "NONE";
            try
            {
                string outlookPath = GetOutlookPath();
                // File.Exists returns false for null, so both the null and the missing-file
                // results from GetOutlookPath skip the launch.
                if (File.Exists(outlookPath))
                {
                    LogWrite("path: " + outlookPath);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = GetFullSystemFilename("explorer.exe"),
                        Arguments = outlookPath,
                        UseShellExecute = false
                    });
                    ret = "ok";
                }
            }
            catch (Exception)
            {
                ret = "NONE";
            }
            return ret;
        }

        /// <summary>
        /// Prefers the SystemX86 folder, then System, then the bare name; on 64-bit Windows, for
        /// example, explorer.exe is looked for in SysWOW64 first. If neither file exists, the name
        /// is returned unchanged for the process start to resolve.
        /// </summary>
        public static string GetFullSystemFilename(string name)
        {
            string res = "";

            var windir32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            var path32 = windir32 + Path.DirectorySeparatorChar + name;
            var windir64 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var path64 = windir64 + Path.DirectorySeparatorChar + name;

            if (File.Exists(path32))
            {
                res = path32;
            }
            else if (File.Exists(path64))
            {
                res = path64;
            }
            else
            {
                res = name;
            }
            return res;
        }

        /// <summary>
        /// Removes every rule whose name equals ruleName. Returns "ok" if at least one was removed,
        /// an error text if an exception occurs, and "" when none matched or the firewall manager
        /// or its rule collection is missing or read-only.
        /// </summary>
        private static string RemoveFirewallRule(string ruleName)
        {
            string ret = "";
            try
            {
                if (FirewallManager.Instance == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules.IsReadOnly)
                {
                    return ret;
                }

                int num = 0;
                var rules = FirewallManager.Instance.Rules.Where(r => r.Name == ruleName);
                if (rules != null)
                {
                    // Matches are copied into a list first, so the Rules collection is not changed
                    // while the Where query is still enumerating it.
                    List<IFirewallRule> list = new List<IFirewallRule>();
                    foreach (var rule in rules)
                    {
                        if (rule != null)
                        {
                            list.Add(rule);
                        }
                    }

                    if (list.Count() > 0)
                    {
                        foreach (IFirewallRule rule in list)
                        {
                            if (rule != null)
                            {
                                FirewallManager.Instance.Rules.Remove(rule);
                                ret = "ok";
                                num++;
                            }
                        }
                    }
                    list.Clear();
                }
            }
            catch (Exception ex)
            {
                ret = "Removing rule error: " + ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Same lookup and return values as RemoveFirewallRule, but it sets IsEnable to true on
        /// each match instead of removing it.
        /// </summary>
        private static string EnableFirewallRule(string ruleName)
        {
            string ret = "";
            try
            {
                if (FirewallManager.Instance == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules.IsReadOnly)
                {
                    return ret;
                }

                int num = 0;
                var rules = FirewallManager.Instance.Rules.Where(r => r.Name == ruleName);
                if (rules != null)
                {
                    List<IFirewallRule> list = new List<IFirewallRule>();
                    foreach (var rule in rules)
                    {
                        if (rule != null)
                        {
                            list.Add(rule);
                        }
                    }

                    if (list.Count() > 0)
                    {
                        foreach (IFirewallRule rule in list)
                        {
                            if (rule != null)
                            {
                                rule.IsEnable = true;
                                ret = "ok";
                                num++;
                            }
                        }
                    }
                    list.Clear();
                }
            }
            catch (Exception ex)
            {
                ret = "Removing rule error: " + ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Same lookup and return values as RemoveFirewallRule, but it sets IsEnable to false on
        /// each match.
        /// </summary>
        private static string DisableFirewallRule(string ruleName)
        {
            string ret = "";
            try
            {
                if (FirewallManager.Instance == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules == null)
                {
                    return ret;
                }
                if (FirewallManager.Instance.Rules.IsReadOnly)
                {
                    return ret;
                }

                int num = 0;
                var rules = FirewallManager.Instance.Rules.Where(r => r.Name == ruleName);
                if (rules != null)
                {
                    List<IFirewallRule> list = new List<IFirewallRule>();
                    foreach (var rule in rules)
                    {
                        if (rule != null)
                        {
                            list.Add(rule);
                        }
                    }

                    if (list.Count() > 0)
                    {
                        foreach (IFirewallRule rule in list)
                        {
                            if (rule != null)
                            {
                                rule.IsEnable = false;
                                ret = "ok";
                                num++;
                            }
                        }
                    }
                    list.Clear();
                }
            }
            catch (Exception ex)
            {
                ret = "Removing rule error: " + ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Adds a disabled outbound TCP rule that blocks Outlook's executable on the given remote
        /// ports. It does so only if Outlook's path resolves to an existing file and no rule named
        /// imapRuleName exists yet. Returns "ok" only when a rule was added; an existing rule, a
        /// missing Outlook or any exception gives "NONE".
        /// </summary>
        public string CreateRules(string args)
        {
            string res = "NONE";
            try
            {
                string outlookPath = GetOutlookPath();
                if (!File.Exists(outlookPath))
                {
                    return res;
                }
                bool flagIMAP = false;

                if (FirewallManager.Instance != null && !FirewallManager.Instance.Rules.IsReadOnly)
                {

                    // Because an existing rule is detected here and left alone, a repeated
                    // createrules never changes that rule's ports or enabled state.
                    var rules = FirewallManager.Instance.Rules.Where(r => r.Name.StartsWith("MailWasher"));
                    foreach (var r in rules)
                    {
                        if (r != null && r.Name == imapRuleName)
                        {
                            flagIMAP = true;
                        }
                    }
                    if (!flagIMAP)
                    {
                        IFirewallRule rule = FirewallManager.Instance.CreateApplicationRule(imapRuleName, outlookPath);
                        rule.Action = FirewallAction.Block;
                        rule.Direction = FirewallDirection.Outbound;
                        // Created disabled; the block takes effect only after a disableimap
                        // command enables it.
                        rule.IsEnable = false;
                        rule.Name = imapRuleName;
                        rule.ApplicationName = outlookPath;
                        rule.Protocol = FirewallProtocol.TCP;
                        if (!string.IsNullOrEmpty(args))
                        {
                            try
                            {
                                // args is a comma-separated port list: "143, 993" becomes {143,
                                // 993}. A non-numeric entry or a value above 65535 makes
                                // ushort.Parse throw, and the IMAP defaults 143 and 993 are used
                                // instead.
                                rule.RemotePorts = args.Split(',').Select(s => ushort.Parse(s.Trim())).ToArray();
                            }
                            catch
                            {
                                rule.RemotePorts = new ushort[] { 143, 993 };
                            }

                        }
                        else
                        {
                            rule.RemotePorts = new ushort[] { 143, 993 };
                        }

                        FirewallManager.Instance.Rules.Add(rule);
                        res = "ok";
                    }
                }
            }
            catch (Exception ex)
            {
                res = ex.Message;
                res = "NONE";
            }
            return res;
        }

        /// <summary>
        /// "ok" only when at least one rule named imapRuleName was removed; no such rule or any
        /// failure gives "NONE".
        /// </summary>
        public string DeleteRules()
        {
            string res = "NONE";
            try
            {
                var resp1 = RemoveFirewallRule(imapRuleName);
                if (resp1 == "ok")
                {
                    res = "ok";
                }
            }
            catch (Exception)
            {
                res = "NONE";
            }
            return res;
        }
        /// <summary>
        /// Enabling the block rule stops Outlook's traffic on the rule's ports, so
        /// EnableFirewallRule is called here; "ok" only if a matching rule exists.
        /// </summary>
        public string DisableIMAP()
        {
            string res = "NONE";
            try
            {
                var resp1 = EnableFirewallRule(imapRuleName);
                if (resp1 == "ok")
                {
                    res = "ok";
                }
            }
            catch (Exception)
            {
                res = "NONE";
            }
            return res;
        }

        /// <summary>
        /// Lifts the block by disabling the rule while keeping it in place for later disableimap
        /// commands.
        /// </summary>
        public string EnableIMAP()
        {
            string res = "NONE";
            try
            {
                var resp1 = DisableFirewallRule(imapRuleName);
                if (resp1 == "ok")
                {
                    res = "ok";
                }
            }
            catch (Exception)
            {
                res = "NONE";
            }
            return res;
        }

        /// <summary>
        /// Releases the designer's component container, if any, before the base service cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Component Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
