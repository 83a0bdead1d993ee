/*
 * Collects contact email addresses from eM Client's contact index database. LoadEmails copies
 * contact_index.dat and any -wal and -shm files into a new temporary directory, then opens the
 * copy and reads every value of the email column in ContactEmails. Each non-empty value is reduced
 * to its first address-like substring and appended to Emails, keeping duplicates. Database and
 * read errors go to LastError, while the copy steps run outside the try and can throw to the
 * caller.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows.Media.Media3D;

namespace MailWasherPro
{
    public class eMClientContactsImporter
    {
        private string contactsFilename;
        public string LastError { get; set; }
        public List<string> Emails { get; set; }

        public eMClientContactsImporter()
        {
            // Resolves to <roaming application data>\eM Client\Local Folders\contact_index.dat on
            // Windows.
            contactsFilename = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"eM Client" + Path.DirectorySeparatorChar + @"Local Folders" + Path.DirectorySeparatorChar + @"contact_index.dat";
            Emails = new List<string>();
        }

        public string GetTemporaryDirectory()
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory + Path.DirectorySeparatorChar;
        }

        public void LoadEmails()
        {
            if (System.IO.File.Exists(contactsFilename) == false)
            {
                return;
            }

            // The copies run outside any try, so a locked or unreadable file throws to the caller
            // and LastError is not set.
            string tempDirectory = GetTemporaryDirectory();
            System.IO.File.Copy(contactsFilename, tempDirectory + @"contact_index.dat");
            if (System.IO.File.Exists(contactsFilename + "-wal"))
            {
                System.IO.File.Copy(contactsFilename + "-wal", tempDirectory + @"contact_index.dat-wal");
            }
            if (System.IO.File.Exists(contactsFilename + "-shm"))
            {
                System.IO.File.Copy(contactsFilename + "-shm", tempDirectory + @"contact_index.dat-shm");
            }

            if (System.IO.File.Exists(tempDirectory + @"contact_index.dat") == false)
            {
                return;
            }
            contactsFilename = tempDirectory + @"contact_index.dat";

            // With Pooling=False, Close releases the copied file instead of keeping the connection
            // in a pool.
            string databaseSource = "Data Source=" + contactsFilename + ";Version=3;Pooling=False;";
            if (System.IO.File.Exists(contactsFilename + "-wal"))
            {
                databaseSource = "Data Source=" + contactsFilename + ";Version=3;PRAGMA journal_mode=WAL;Pooling=False;";
            }

            // Cleared only once the copy exists, so an early return keeps the earlier results.
            Emails.Clear();
            try
            {
                SQLiteConnection con = new SQLiteConnection(databaseSource);
                con.Open();

                SQLiteCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT email FROM ContactEmails;";
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string importentry = "";
                    // A null column makes GetString throw. The row is then treated as empty and
                    // skipped.
                    try
                    {
                        importentry = reader.GetString(0);
                    }
                    catch (Exception)
                    {
                        importentry = "";
                    }
                    if (string.IsNullOrEmpty(importentry) == false)
                    {
                        // If no address pattern is found, the original text is added trimmed.
                        // Duplicates are not removed.
                        importentry = ExtractEmail(importentry);
                        importentry = importentry.Trim();
                        Emails.Add(importentry);
                    }
                }
                reader.Close();
                con.Close();
            }
            catch (SQLiteException sqlEx)
            {
                LastError = sqlEx.Message;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Returns the first address-like substring, trimmed. If nothing matches or the 500 ms
        /// regex timeout is hit, the input is returned unchanged, and a timeout message goes to
        /// LastError.
        /// </summary>
        private string ExtractEmail(string text)
        {
            string email = text;

            try
            {
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*",
                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                                                TimeSpan.FromMilliseconds(500));
                System.Text.RegularExpressions.Match m = rx.Match(text);

                if (m != null)
                {
                    string results = m.Value;
                    if (string.IsNullOrEmpty(results) == false)
                    {
                        results = results.Trim();
                        email = results;
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return email;
        }
    }
}
