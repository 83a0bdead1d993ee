/*
 * Builds a data folder in the temp directory and exports it with ExportHelper to a zip archive.
 * The export runs in the background, and the test waits for ExportFinished. It then reads every
 * entry back and checks names and bytes. A second export, with learning data requested, must add
 * the crypto folder's file.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using MailWasherPro.Utils;
using Xunit;

namespace MailWasherPro.Tests
{
    public class ExportHelperTests
    {
        [Fact]
        public void ExportHoldsEveryDataFileAndLearningOnlyWhenAsked()
        {
            string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(data, "cache", "crypto"));
            File.WriteAllText(Path.Combine(data, "Accounts.xml"), "<root><Account Name=\"Home\" /></root>");
            File.WriteAllBytes(Path.Combine(data, "cache", "MWP.db3"), new byte[] { 1, 2, 3, 0, 255 });
            // This file is in cache/crypto, which the second BeginExport argument controls.
            File.WriteAllBytes(Path.Combine(data, "cache", "crypto", "BW.0010"), new byte[] { 9, 9 });
            // The archive is written inside the folder being exported, yet the exact entry list
            // below shows it is not packed into itself.
            string target = Path.Combine(data, "backup.mwp");

            ExportHelper exporter = new ExportHelper(data);
            ManualResetEvent finished = new ManualResetEvent(false);
            // ExportFinished fires off the test thread, so the event bridges the two threads, and
            // WaitOne's ten-second limit makes a stalled export fail instead of hang.
            exporter.ExportFinished += sender => finished.Set();
            exporter.BeginExport(target, false);
            Assert.True(finished.WaitOne(10000));
            Assert.False(exporter.HasAborted);
            Assert.False(exporter.IsExporting);

            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            using (ZipArchive archive = new ZipArchive(File.OpenRead(target)))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (MemoryStream content = new MemoryStream())
                    {
                        entry.Open().CopyTo(content);
                        // Entry names use forward slashes, for example cache/MWP.db3.
                        entries.Add(entry.FullName, content.ToArray());
                    }
                }
            }
            // There are exactly two entries: with false, the crypto file is left out, and the
            // folder's empty directories add no entries.
            Assert.Equal(new[] { "Accounts.xml", "cache/MWP.db3" }, entries.Keys.OrderBy(k => k));
            Assert.Equal(File.ReadAllBytes(Path.Combine(data, "Accounts.xml")), entries["Accounts.xml"]);
            // Bytes 0 and 255 survive, which shows binary files are stored unchanged.
            Assert.Equal(new byte[] { 1, 2, 3, 0, 255 }, entries["cache/MWP.db3"]);

            // Reset ensures the next wait sees only the second export's signal.
            finished.Reset();
            // This export overwrites the existing archive at the same path.
            exporter.BeginExport(target, true);
            Assert.True(finished.WaitOne(10000));
            using (ZipArchive archive = new ZipArchive(File.OpenRead(target)))
            {
                Assert.NotNull(archive.GetEntry("cache/crypto/BW.0010"));
            }
            Directory.Delete(data, true);
        }
    }
}
