/*
 * Exports on a background thread. BeginExport starts a run unless one is already going. Export
 * first collects every file name, then streams each file into its own zip entry, raising
 * ProgressUpdate before each file and once at 100 when done. Abort only sets a flag that the copy
 * loop checks between files, so the current file is finished first. ProgressUpdate and
 * ExportFinished are raised on the worker thread, so UI handlers must move their work to the UI
 * thread themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace MailWasherPro.Utils
{
    /// <summary>
    /// Exports the user's data folder (settings, lists, accounts, filters and the engine cache)
    /// into one .mwp file, a zip archive holding each file under its path in the folder. The
    /// learning data (cache/crypto) goes in only when asked for. Runs on its own thread.
    /// </summary>
    public class ExportHelper
    {
        public delegate void ProgressUpdateDelegate(object sender, ProgressUpdateArgs arg);

        public class ProgressUpdateArgs : EventArgs
        {
            public ProgressUpdateArgs(double value, string text)
            {
                Value = value;
                Text = text;
            }

            /// <summary>
            /// Percentage done, 0 to 100.
            /// </summary>
            public double Value { get; private set; }

            /// <summary>
            /// The file being exported.
            /// </summary>
            public string Text { get; private set; }
        }

        /// <summary>
        /// Raised when the export ends, also when it was aborted or failed (HasAborted is then
        /// true and no file is left behind).
        /// </summary>
        public event MWPEventDelegates.NoArgEventDelegate ExportFinished;
        public event ProgressUpdateDelegate ProgressUpdate;

        /// <summary>
        /// This prefix is compared against each file's path relative to the data folder, such as
        /// "cache\crypto\..." on Windows.
        /// </summary>
        private static readonly string learningFolder = "cache" + Path.DirectorySeparatorChar + "crypto" + Path.DirectorySeparatorChar;

        private readonly string dataDirectory;
        /// <summary>
        /// Both flags are volatile because the caller's thread and the worker thread each read and
        /// write them.
        /// </summary>
        private volatile bool isExporting;
        private volatile bool hasAborted;

        public ExportHelper() : this(App.MWPUserAppDataDirectory)
        {
        }

        public ExportHelper(string dataDirectory)
        {
            this.dataDirectory = dataDirectory;
        }

        public bool IsExporting
        {
            get { return isExporting; }
        }

        public bool HasAborted
        {
            get { return hasAborted; }
        }

        public void BeginExport(string path, bool includeLearning)
        {
            if (isExporting)
            {
                // A second call while an export is running is ignored, and the running export
                // keeps its own path and options.
                return;
            }
            isExporting = true;
            // hasAborted is reset here so an earlier abort cannot stop the new run. An Abort
            // called before BeginExport is therefore lost.
            hasAborted = false;
            Thread thread = new Thread(() => Export(path, includeLearning));
            // It is a background thread, so a running export does not keep the process alive at
            // exit.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Abort()
        {
            hasAborted = true;
        }

        private void Export(string path, bool includeLearning)
        {
            bool created = false;
            try
            {
                string target = Path.GetFullPath(path);
                // The root always ends in exactly one separator, so Substring(root.Length) gives a
                // name with no leading separator. For example, root C:\Data\ and file
                // C:\Data\lists\a.xml give lists\a.xml.
                string root = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                List<string> names = new List<string>();
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    string name = file.Substring(root.Length);
                    // Learning files are skipped unless asked for. The target file itself is also
                    // skipped, so an export saved inside the data folder never packs itself.
                    if ((includeLearning || !name.StartsWith(learningFolder, StringComparison.OrdinalIgnoreCase)) &&
                        !string.Equals(file, target, StringComparison.OrdinalIgnoreCase))
                    {
                        names.Add(name);
                    }
                }

                // FileMode.Create overwrites an existing file. created is set as soon as the
                // stream opens, so the cleanup below deletes only a file this run opened.
                using (FileStream stream = new FileStream(target, FileMode.Create))
                {
                    created = true;
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < names.Count && !hasAborted; i++)
                        {
                            // Progress is reported before each copy. With 4 files the values are
                            // 0, 25, 50 and 75, then the final 100 after the loop.
                            ProgressUpdate?.Invoke(this, new ProgressUpdateArgs(100d * i / names.Count, names[i]));
                            // Entry names use '/' as the separator regardless of the platform's
                            // path separator.
                            ZipArchiveEntry entry = archive.CreateEntry(names[i].Replace(Path.DirectorySeparatorChar, '/'));
                            // The engine may hold its database open.
                            using (FileStream source = new FileStream(root + names[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (Stream destination = entry.Open())
                            {
                                source.CopyTo(destination);
                            }
                        }
                    }
                }
                // An aborted run never reports 100.
                if (!hasAborted)
                {
                    ProgressUpdate?.Invoke(this, new ProgressUpdateArgs(100d, string.Empty));
                }
            }
            catch (Exception ex)
            {
                // Any failure, even while listing files, is treated as an abort. The finished
                // handler then sees HasAborted, and a partial archive is deleted.
                hasAborted = true;
                LogError(ex);
            }

            if (hasAborted && created)
            {
                try
                {
                    // By this point the using blocks have closed both streams, so the partial
                    // archive can be deleted.
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
            // isExporting is cleared before ExportFinished is raised, so a handler may start
            // another export.
            isExporting = false;
            ExportFinished?.Invoke(this);
        }

        private static void LogError(Exception ex)
        {
            App.LogExceptionError(ex);
        }
    }
}
