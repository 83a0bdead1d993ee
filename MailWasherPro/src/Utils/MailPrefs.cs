using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MailWasherPro.Utils
{
    /// <summary>
    /// The settings of the user's own mail program (the default mail client named in the
    /// registry) that get in the way when mail is washed before that program fetches it: its
    /// automatic send/receive, and keeping a copy of each message on the server. Thunderbird is
    /// changed here, through the prefs.js of each of its profiles; the other programs get the
    /// written instructions of the DisableAutoChecking page.
    /// </summary>
    public static class MailPrefs
    {
        private const string ClientsKey = @"Software\Clients\Mail";
        private const string Thunderbird = "thunderbird";

        private static readonly Regex serverType = new Regex(@"^user_pref\(""mail\.server\.(server\d+)\.type"",\s*""(\w+)""\);", RegexOptions.Multiline);

        /// <summary>
        /// The name the default mail client is registered under, e.g. "Mozilla Thunderbird";
        /// empty when none is set.
        /// </summary>
        public static string GetClientDisplayName()
        {
            foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey key = root.OpenSubKey(ClientsKey))
                {
                    string name = key?.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            return string.Empty;
        }

        public static bool IsMailProgramSupported(DisableAutoChecking.MailProgram program)
        {
            return program == DisableAutoChecking.MailProgram.Thunderbird;
        }

        /// <summary>
        /// Stops the mail program checking its POP3 and IMAP accounts by itself, at start-up and
        /// on its timer.
        /// </summary>
        public static void TurnOffAutoCheck()
        {
            ChangeServerPrefs(new string[] { "pop3", "imap" }, "check_new_mail", "login_at_startup");
        }

        /// <summary>
        /// Makes the mail program delete POP3 messages from the server once it has fetched them.
        /// </summary>
        public static void TurnOffLeaveMessage()
        {
            ChangeServerPrefs(new string[] { "pop3" }, "leave_on_server");
        }

        /// <summary>
        /// Warns that the mail program may keep copies on the server; the action button turns
        /// that off where the program is supported.
        /// </summary>
        public static void ShowCheckMailSettings()
        {
            WarningServerCopySetting warning = new WarningServerCopySetting();
            warning.IsCloseClientMode = false;
            if (warning.ShowDialog() == true)
            {
                TurnOffLeaveMessage();
            }
        }

        /// <summary>
        /// The prefs.js of every Thunderbird profile, when Thunderbird is the default client.
        /// </summary>
        internal static List<string> ThunderbirdProfiles()
        {
            List<string> profiles = new List<string>();
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
            string ini = Path.Combine(baseDir, "profiles.ini");
            if (GetClientDisplayName().IndexOf(Thunderbird, StringComparison.OrdinalIgnoreCase) < 0 || !File.Exists(ini))
            {
                return profiles;
            }

            bool relative = true;
            foreach (string line in File.ReadAllLines(ini))
            {
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    relative = true;
                }
                else if (line.StartsWith("IsRelative=", StringComparison.Ordinal))
                {
                    relative = line.EndsWith("1", StringComparison.Ordinal);
                }
                else if (line.StartsWith("Path=", StringComparison.Ordinal))
                {
                    // IsRelative comes before Path in each section Thunderbird writes.
                    string path = line.Substring(5).Replace('/', Path.DirectorySeparatorChar);
                    profiles.Add(relative ? Path.Combine(baseDir, path) : path);
                }
            }
            return profiles;
        }

        private static void ChangeServerPrefs(string[] types, params string[] prefs)
        {
            List<string> profiles = ThunderbirdProfiles();
            if (profiles.Count == 0 || !CloseMailProgram())
            {
                return;
            }

            foreach (string profile in profiles)
            {
                string file = Path.Combine(profile, "prefs.js");
                if (!File.Exists(file))
                {
                    continue;
                }
                string text = File.ReadAllText(file);
                foreach (Match match in serverType.Matches(text))
                {
                    if (Array.IndexOf(types, match.Groups[2].Value) < 0)
                    {
                        continue;
                    }
                    foreach (string pref in prefs)
                    {
                        string name = "mail.server." + match.Groups[1].Value + "." + pref;
                        string line = "user_pref(\"" + name + "\", false);";
                        Regex existing = new Regex(@"^user_pref\(""" + Regex.Escape(name) + @""",.*$", RegexOptions.Multiline);
                        text = existing.IsMatch(text) ? existing.Replace(text, line) : text.TrimEnd() + Environment.NewLine + line + Environment.NewLine;
                    }
                }
                File.WriteAllText(file, text);
            }
        }

        /// <summary>
        /// Thunderbird writes prefs.js again when it quits, so it is closed first, once the user
        /// agrees. False when it is still running.
        /// </summary>
        private static bool CloseMailProgram()
        {
            Process[] running = Process.GetProcessesByName(Thunderbird);
            if (running.Length == 0)
            {
                return true;
            }
            if (!AskToCloseMailProgram())
            {
                return false;
            }
            bool closed = true;
            foreach (Process process in running)
            {
                process.CloseMainWindow();
                closed &= process.WaitForExit(15000);
            }
            return closed;
        }

        private static bool AskToCloseMailProgram()
        {
            WarningServerCopySetting prompt = new WarningServerCopySetting();
            prompt.IsCloseClientMode = true;
            return prompt.ShowDialog() == true;
        }
    }
}
