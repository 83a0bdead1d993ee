/*
 * Tests the header parser's static helpers: reading the address and domain from From header text,
 * base64 decoding, the Yahoo token cache and id-token check, and a choice dialog that is
 * cancelled. The Yahoo cache test builds a temporary home folder, writes cache files into it and
 * runs the example program under mono through RunExample, then deletes the folder. Some types and
 * members are looked up by name through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MWPHeaderParser;
using Xunit;

namespace MailWasherPro.Tests.MWPHeaderParser
{
    public class HeaderParserTests
    {
        /// <summary>
        /// The domain comes back lower case while the address keeps its case, and text with no
        /// address gives empty strings for both.
        /// </summary>
        [Theory]
        [InlineData("\"Doe, Jane\" <Jane.Doe@Example.com>", "Jane.Doe@Example.com", "example.com")]
        [InlineData("\"jane@quoted.test\" <jane@mail.example.org>", "jane@mail.example.org", "mail.example.org")]
        [InlineData("jane@example.net (Jane Doe)", "jane@example.net", "example.net")]
        [InlineData("Jane Doe", "", "")]
        [InlineData("", "", "")]
        public void ExtractEmailAddress_and_ExtractDomain_read_the_From_header(string from, string address, string domain)
        {
            Assert.Equal(address, HeaderParser.ExtractEmailAddress(from));
            Assert.Equal(domain, HeaderParser.ExtractDomain(from));
        }

        [Fact]
        public void DecodeBase64_decodes_text_and_answers_NONE_to_anything_else()
        {
            Assert.Equal("Grüße", HeaderParser.DecodeBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes("Grüße"))));
            // Input that is not base64 gives the text NONE instead of an exception.
            Assert.Equal("NONE", HeaderParser.DecodeBase64("not base64!"));
        }

        [Fact]
        public void Yahoo_token_cache_is_read_by_GetYToken_and_YOAuth2()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string userData = (string)typeof(HeaderParser).Assembly.GetType("MWPHeaderParser.Languages")
                .GetField("MWPUserAppDataDirectory").GetValue(null);
            // Rebuilds the user data path under home by replacing the ApplicationData prefix, so
            // the child process finds the cache there: with ApplicationData /root/.config and user
            // data /root/.config/M, the cache becomes home + "/M/cache/".
            string cache = home + userData.Substring(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Length) + "/cache/";
            Directory.CreateDirectory(cache);
            try
            {
                // With an empty cache, GetYToken prints only its label.
                Assert.Equal("GetYToken:", RunExample(home, "GetYToken", "Acct-1", "jane@yahoo.com"));

                // Unix seconds ten minutes from now, so the cached token has not yet expired.
                long expires = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 600;
                File.WriteAllText(cache + "jane@yahoo.com_token", "access_token:tok42\r\nrefresh_token:ref\r\nexpires:" + expires + "\r\n");
                Assert.Equal("GetYToken: tok42", RunExample(home, "GetYToken", "Acct-1", "jane@yahoo.com"));
                // The expected value is the base64 of the XOAUTH2 SASL string: user=, one \x01,
                // auth=Bearer and the token, then two \x01.
                Assert.Equal("YOAuth2: " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user=jane@yahoo.com\x01" + "auth=Bearer tok42\x01\x01")),
                    RunExample(home, "YOAuth2", "Acct-1", "jane@yahoo.com"));

                // A custom data root with no redirect.dat for this user leaves the cache where it was.
                Directory.CreateDirectory(home + "/share/Fenrorex/MailWasher");
                File.WriteAllText(home + "/share/Fenrorex/MailWasher/CustomDateFilesPath.dat", home + "/custom\n");
                Assert.Equal("GetYToken: tok42", RunExample(home, "GetYToken", "Acct-1", "jane@yahoo.com"));
            }
            finally
            {
                // Runs even when an assert fails, and removes the hosts copy, share and cache
                // folders together.
                Directory.Delete(home, true);
            }
        }

        // The id token's payload is base64url: '-' and '_' stand for '+' and '/' of base64.
        [Fact]
        public void Yahoo_id_token_payload_is_read_as_base64url()
        {
            Func<string, string> base64Url = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Three dot-separated parts, like a JWT, with the email in the payload matching the
            // address passed below.
            string idToken = base64Url("{\"alg\":\"RS256\"}") + "." + base64Url("{\"email\":\"jane@yahoo.com\",\"name\":\"J???>>\"}") + ".sig";
            System.Reflection.MethodInfo isTokenValid = typeof(HeaderParser).Assembly.GetType("MWPHeaderParser.yahoooauth2").GetMethod("IsTokenValid");

            // IsTokenValid is static, so Invoke takes null as its target.
            Assert.Equal(true, isTokenValid.Invoke(null, new object[] { idToken, "tok", "jane@yahoo.com" }));
        }

        // The calls first ping yahoo.com: the example runs in a mount namespace of its own, where a
        // copy of /etc/hosts sends that name to this machine, with its user data folder under home
        // and its common data folder (/usr/share under Mono) in home/share.
        private static string RunExample(string home, params string[] args)
        {
            string hosts = Path.Combine(home, "hosts");
            // Keeps the machine's existing entries and adds one that points yahoo.com at loopback.
            File.WriteAllText(hosts, File.ReadAllText("/etc/hosts") + "\n127.0.0.1 yahoo.com\n");
            string share = Path.Combine(home, "share");
            Directory.CreateDirectory(share);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HeaderParserExample.exe");
            // unshare -m gives sh a private mount namespace. $0 is the hosts copy and $1 is share,
            // and each is bound over its system path. After shift, "$@" holds the exe and its
            // arguments for mono.
            ProcessStartInfo start = new ProcessStartInfo("unshare",
                "-m sh -c 'mount --bind \"$0\" /etc/hosts && mount --bind \"$1\" /usr/share && shift && exec mono \"$@\"' " + hosts + " " + share + " " + exe + " " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // The child's ApplicationData resolves under home.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            using (Process example = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe from stalling the child.
                string answer = example.StandardOutput.ReadToEnd().TrimEnd();
                example.WaitForExit();
                return answer;
            }
        }

        [Fact]
        public void WCGetChoise_answers_000000_when_cancelled()
        {
            // A Windows Forms timer ticks on the message loop that the dialog runs, so it fires
            // while WCGetChoise is waiting. It stops itself before clicking, so Cancel is pressed
            // only once.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.CancelButton == null) continue;
                    timer.Stop();
                    form.CancelButton.PerformClick();
                    return;
                }
            };
            timer.Start();
            Assert.Equal("000000", HeaderParser.WCGetChoise());
            timer.Dispose();
        }
    }
}
