/*
 * Points a fake Thunderbird profile at a temp folder through XDG_CONFIG_HOME and sets the default
 * mail client in the registry. It checks that MailPrefs edits prefs.js only when Thunderbird is
 * the default. In that case it turns off checking and login at startup for POP3 and IMAP servers,
 * and leave-on-server for POP3 ones. Any environment and registry state the test changes is
 * restored afterwards.
 */
using System;
using System.IO;
using MailWasherPro.Utils;
using Microsoft.Win32;
using Xunit;

namespace MailWasherPro.Tests
{
    public class MailPrefsTests
    {
        [Fact]
        public void ThunderbirdStopsCheckingAndKeepingCopiesOtherProgramsAreLeftAlone()
        {
            // The profile folder is moved through XDG_CONFIG_HOME, which only Mono reads; elsewhere
            // this would change the user's own mail program.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // On other platforms, the test passes without checking anything.
                return;
            }
            string config = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string profile = Path.Combine(config, "Thunderbird", "Profiles", "x1.default");
            Directory.CreateDirectory(profile);
            // profiles.ini marks x1.default as the default profile, with a path relative to the
            // Thunderbird folder.
            File.WriteAllText(Path.Combine(config, "Thunderbird", "profiles.ini"),
                "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/x1.default\nDefault=1\n");
            string prefs = Path.Combine(profile, "prefs.js");
            // There are three servers: POP3 with leave_on_server true, IMAP, and a server of type
            // none.
            string original = "user_pref(\"mail.server.server1.type\", \"pop3\");\n" +
                "user_pref(\"mail.server.server1.leave_on_server\", true);\n" +
                "user_pref(\"mail.server.server2.type\", \"imap\");\n" +
                "user_pref(\"mail.server.server3.type\", \"none\");\n";
            File.WriteAllText(prefs, original);

            // The old value is kept so the finally block can restore it.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The key this test adds, if it is not there yet: Software\Clients or its Mail key.
            string added = Registry.CurrentUser.OpenSubKey(@"Software\Clients") == null ? @"Software\Clients"
                : Registry.CurrentUser.OpenSubKey(@"Software\Clients\Mail") == null ? @"Software\Clients\Mail" : null;
            // CreateSubKey opens the key if it exists; its default (unnamed) value holds the
            // default mail client's name.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Clients\Mail");
            object oldClient = key.GetValue(null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                key.SetValue(null, "Eudora");
                MailPrefs.TurnOffAutoCheck();
                MailPrefs.TurnOffLeaveMessage();
                // Another client is the default, so both calls leave prefs.js byte for byte as it
                // was.
                Assert.Equal(original, File.ReadAllText(prefs));

                key.SetValue(null, "Mozilla Thunderbird");
                Assert.Equal("Mozilla Thunderbird", MailPrefs.GetClientDisplayName());
                MailPrefs.TurnOffAutoCheck();
                MailPrefs.TurnOffLeaveMessage();
                string text = File.ReadAllText(prefs);
                // The existing true line is rewritten in place, so no true is left anywhere in the
                // file.
                Assert.Contains("user_pref(\"mail.server.server1.leave_on_server\", false);", text);
                Assert.DoesNotContain("true", text);
                // Both the POP3 and the IMAP server get check_new_mail and login_at_startup set to
                // false.
                foreach (string server in new[] { "server1", "server2" })
                {
                    Assert.Contains("user_pref(\"mail.server." + server + ".check_new_mail\", false);", text);
                    Assert.Contains("user_pref(\"mail.server." + server + ".login_at_startup\", false);", text);
                }
                // leave_on_server is added only for POP3 servers, and the server of type none gets
                // no lines at all.
                Assert.DoesNotContain("server2.leave_on_server", text);
                Assert.DoesNotContain("server3.check_new_mail", text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                if (oldClient != null)
                {
                    key.SetValue(null, oldClient);
                }
                else
                {
                    // The false argument stops DeleteValue from throwing if the value is missing.
                    key.DeleteValue("", false);
                }
                key.Close();
                if (added != null)
                {
                    // Only the outermost key this test created is removed, taking any subkeys with
                    // it.
                    Registry.CurrentUser.DeleteSubKeyTree(added);
                }
                Directory.Delete(config, true);
            }
        }
    }
}
