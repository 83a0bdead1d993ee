/*
 * Imports and exports a friends list and a blacklist on a worker thread, marshalling every UI and
 * dialog step through the dispatcher. The friends import gathers candidate contacts from sources
 * chosen by the importCsv, importMyprogram, importOutlook, importGmail and
 * importiCloud/importYahoo flags. It merges each source into one list that keeps the first
 * occurrence of each address, ignoring case, and drops addresses already shown in
 * emailAddressListLV. The blacklist import reads addresses from a file and from Blacklist.txt,
 * skipping any that a binary search finds in emailAddressList. Both imports write the new
 * addresses to a temporary file for importFromFileDelegate, add them one by one under a progress
 * window, and sort the list. Every method resets state and re-enables the list controls in its
 * finally block.
 */
using Microsoft.Win32;
using MWP_API;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro
{
    public partial class FriendAndBlackLists : UserControl
    {
        /// <summary>
        /// Fills a deduplicated importList from each enabled source, then imports the new entries.
        /// Each source first fills importListRaw, which is merged into importList and then cleared,
        /// so that importListRaw holds only the current source's items. Because each source is
        /// merged in turn, the first source that yields an address supplies its name and category.
        /// CSV rows keep their name and category, while every other source uses the address as the
        /// name and the "None" category with id 1.
        /// </summary>
        private void ImportFriendsListThread(string csvFile)
        {
            try
            {
                // importList is the running, deduplicated result across all sources; importListRaw
                // is the per-source staging list described above.
                List<FBLModelLV> importList = new List<FBLModelLV>();
                List<FBLModelLV> importListRaw = new List<FBLModelLV>();


                // The CSV step runs only when the flag is set and the file exists. flItems is
                // cleared before LoadCSV and then read back, so only rows from this call are
                // converted.
                if (importCsv && File.Exists(csvFile))
                {
                    flItems.Clear();
                    // This try ends in an empty catch, so any failure while loading or converting
                    // the CSV ends this step quietly and the other sources still run.
                    try
                    {
                        LoadCSV(csvFile);

                        if (flItems.Count > 0)
                        {
                            foreach (FriendsListItem friend in flItems)
                            {
                                FBLModelLV model = new FBLModelLV();
                                model.Email = friend.Email;
                                model.Name = friend.Name;
                                try
                                {
                                    // If the CSV category matches a known one, its stored id and
                                    // colour string are used. Otherwise the code tries to create
                                    // the category on the fly.
                                    EditFriendWindow.CategoryItem categoryItem = GetCategory(friend.Category);

                                    if (!string.IsNullOrEmpty(categoryItem.Name))
                                    {
                                        model.Category = categoryItem.Name;
                                        model.CategoryID = categoryItem.id;
                                        // ColorConverter throws on an unparseable colour string;
                                        // the catch below then logs it and the row falls back to
                                        // "None".
                                        SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(categoryItem.Colour));
                                        // A frozen brush can be read from any thread, which
                                        // matters because this model is built on the worker thread
                                        // and later shown in UI bound lists.
                                        brush.Freeze();
                                        model.CategoryColour = brush;
                                    }
                                    else
                                    {
                                        // New categories are created only while the count is 20 or
                                        // lower. For example, with 20 categories present one more
                                        // is still added, and with 21 present an unknown name
                                        // falls through to "None".
                                        if(CategoryList.Count <= 20)
                                        {
                                            // Every category created during an import gets this
                                            // fixed colour.
                                            string colourHex = "#FF0078D4";                                            

                                            // AddCategory runs on the UI thread. Invoke is
                                            // synchronous, so the model fields set inside the
                                            // lambda are in place before the empty-category check
                                            // below reads them. A null id leaves Category empty.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                long? id = AddCategory(friend.Category, colourHex);

                                                if (id.HasValue)
                                                {
                                                    model.Category = friend.Category;
                                                    model.CategoryID = (int)id.Value;
                                                    SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colourHex));
                                                    brush.Freeze();
                                                    model.CategoryColour = brush;
                                                }
                                            });
                                        }                                   
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed lookup or colour conversion is logged but does not
                                    // drop the row; it still gets the "None" fallback.
                                    App.LogInfo("Import CSV error: " + ex.Message);
                                }

                                // make sure the category is set to none if not found
                                if (string.IsNullOrEmpty(model.Category))
                                {
                                    // Id 1 is paired with the "None" name everywhere in this file,
                                    // both here and for every non-CSV source.
                                    model.Category = "None";
                                    model.CategoryID = 1;
                                }
                                importListRaw.Add(model);
                            }
                        }
                        

                        if (importListRaw.Count > 0)
                        {                           
                            foreach (var item in importListRaw)
                            {
                                if (!string.IsNullOrEmpty(item.Email))
                                {
                                    string emailKey = item.Email.ToLower().Trim();
                                    if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        importList.Add(item);
                                    }
                                }
                            }
                            // Clearing here lets the next source reuse importListRaw without
                            // reprocessing CSV rows.
                            importListRaw.Clear();
                        }
                    }
                    catch
                    {; }
                }

                // import contacts from exe
                if (importMyprogram == true)
                {
                    // Each local source has its own try with an empty catch, so a failure in one
                    // leaves the others free to run and keeps what was already merged.
                    try
                    {
                        // merge exe imported contacts with importList
                        Dictionary<string, string> exeContacts = new Dictionary<string, string>();
                        // ImportContactsFromEXE fills the dictionary; only its keys are used, each
                        // becoming both the email and the display name.
                        MailWasherPro.Utils.ContactImporter.ImportContactsFromEXE(exeContacts);

                        foreach (string key in exeContacts.Keys)
                        {
                            // As with every non-CSV source, the item gets the "None" category with
                            // id 1.
                            FBLModelLV item = new FBLModelLV();
                            item.Email = key;
                            item.Name = key;
                            item.Category = "None";
                            item.CategoryID = 1;
                            importListRaw.Add(item);
                        }

                        // This runs the same first-wins, case-insensitive merge as the CSV step,
                        // applied against everything already in importList.
                        if (importListRaw.Count > 0)
                        {
                            foreach (var item in importListRaw)
                            {
                                if (!string.IsNullOrEmpty(item.Email))
                                {
                                    string emailKey = item.Email.ToLower().Trim();
                                    if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        importList.Add(item);
                                    }
                                }
                            }
                            importListRaw.Clear();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // import email from eMClient
                    try
                    {
                        // The importer is loaded first and its Emails collection is read
                        // afterwards; an empty result skips the merge entirely.
                        eMClientContactsImporter eMClientContacts = new eMClientContactsImporter();
                        eMClientContacts.LoadEmails();

                        if (eMClientContacts.Emails.Count > 0)
                        {
                            foreach (string email in eMClientContacts.Emails)
                            {
                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }

                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // import email from Windows e-mail
                    try
                    {
                        // This follows the same load-then-read pattern as the eMClient source,
                        // merged with the same rule.
                        WinMailContactsImporter emailContacts = new WinMailContactsImporter();
                        emailContacts.LoadEmails();

                        if (emailContacts.Emails.Count > 0)
                        {
                            foreach (string email in emailContacts.Emails)
                            {
                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }

                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The OAuth window must be created and shown on the UI thread, so the whole step
                // runs inside MainDispatcher.Invoke. The worker waits until the dialog closes, and
                // the lists are filled inside the lambda while the worker is blocked.
                if (importOutlook == true)
                {
                    OauthWindow oauth = null;
                    App.MainDispatcher.Invoke(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlook;
                        oauth.Email = "";
                        oauth.ImportOutlookContacts = true;
                        oauth.InitBrowser();
                        // When DefaultBrowserAuth is set, the login is started before the dialog
                        // is shown.
                        if (oauth.DefaultBrowserAuth == true)
                        {
                            oauth.doOutlookLogin();
                        }

                        // ShowDialog blocks until the user finishes or closes the window;
                        // OutlookContacts is read only afterwards.
                        oauth.ShowDialog();

                        if (oauth.OutlookContacts != null && oauth.OutlookContacts.Count > 0)
                        {
                            foreach (string contact in oauth.OutlookContacts)
                            {
                                string email = contact;
                                int sep = contact.IndexOf("|");
                                if (sep != -1)
                                {
                                    email = contact.Substring(sep + 1, contact.Length - (sep + 1));
                                }
                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }

                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    // This is the same merge rule as the other sources, applied
                                    // inside the dispatcher call.
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    });
                }

                // The Gmail flow has no default-browser branch; the dialog is shown straight after
                // InitBrowser and GoogleContacts is read once it closes.
                if (importGmail == true)
                {
                    OauthWindow oauth = null;
                    App.MainDispatcher.Invoke(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acGmail;
                        oauth.Email = "";
                        oauth.ImportGoogleContacts = true;
                        oauth.InitBrowser();
                        oauth.ShowDialog();
                        if (oauth.GoogleContacts != null && oauth.GoogleContacts.Count > 0)
                        {
                            foreach (string contact in oauth.GoogleContacts)
                            {
                                string email = contact;
                                // Contacts are split on the first '|' in the same way as the
                                // Outlook branch.
                                int sep = contact.IndexOf("|");
                                if (sep != -1)
                                {
                                    email = contact.Substring(sep + 1, contact.Length - (sep + 1));
                                }

                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }

                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    });
                }

                // The Yahoo flow mirrors Outlook: it optionally starts doYahooLogin when
                // DefaultBrowserAuth is set, then shows the dialog modally.
                if (importYahoo == true)
                {
                    OauthWindow oauth = null;
                    App.MainDispatcher.Invoke(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acYahoo;
                        oauth.Email = "";
                        oauth.ImportYahooContacts = true;
                        oauth.InitBrowser();

                        if (oauth.DefaultBrowserAuth == true)
                        {
                            oauth.doYahooLogin();
                        }

                        oauth.ShowDialog();

                        if (oauth.YahooContacts != null && oauth.YahooContacts.Count > 0)
                        {
                            foreach (string contact in oauth.YahooContacts)
                            {
                                string email = contact;
                                // Contacts are split on the first '|' in the same way as the
                                // Outlook branch.
                                int sep = contact.IndexOf("|");
                                if (sep != -1)
                                {
                                    email = contact.Substring(sep + 1, contact.Length - (sep + 1));
                                }

                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }


                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    });
                }

                // The iCloud importer is itself a dialog. Its Emails collection holds result
                // objects whose Email field is used, and a null collection skips this source.
                if (importiCloud == true)
                {
                    App.MainDispatcher.Invoke(() =>
                    {
                        iCloudContactsImporter contacts = new iCloudContactsImporter();
                        contacts.ShowDialog();

                        if (contacts.Emails != null)
                        {
                            foreach (iCloudContactsImporter.iCloudContactResult result in contacts.Emails)
                            {
                                string email = result.Email;
                                FBLModelLV item = new FBLModelLV();
                                item.Email = email;
                                item.Name = email;
                                item.Category = "None";
                                item.CategoryID = 1;
                                importListRaw.Add(item);
                            }

                            if (importListRaw.Count > 0)
                            {
                                foreach (var item in importListRaw)
                                {
                                    if (!string.IsNullOrEmpty(item.Email))
                                    {
                                        string emailKey = item.Email.ToLower().Trim();
                                        if (!importList.Exists(x => string.Equals(x.Email, emailKey, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            importList.Add(item);
                                        }
                                    }
                                }
                                importListRaw.Clear();
                            }
                        }
                    });
                }

                // The set of addresses already in the list is case-insensitive and is filled with
                // trimmed values. It is read on the main dispatcher because emailAddressListLV
                // belongs to the control.
                var existingEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                App.MainDispatcher.Invoke(() =>
                {
                    if (emailAddressListLV != null)
                    {
                        foreach (var x in emailAddressListLV)
                        {
                            if (!string.IsNullOrEmpty(x.Email))
                                existingEmails.Add(x.Email.Trim());
                        }
                    }
                });

                var importListFiltered = new List<FBLModelLV>();
                foreach (var item in importList)
                {
                    if (string.IsNullOrEmpty(item.Email)) continue;
                    var normalized = item.Email.Trim();
                    if (existingEmails.Contains(normalized)) continue;
                    importListFiltered.Add(item);
                }

                // Nothing is written, shown or subscribed unless at least one new address remains.
                if (importListFiltered.Count > 0)
                {
                    // The temporary file lives in the user app-data directory. Only the bare file
                    // name is passed to importFromFileDelegate below.
                    string tempFilePath = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + ImportListFilename;
                    // The database-upgrade handler is attached before the file import is started.
                    App.MailAPIEvents.APIDatabaseUpgrade += new APIEvents.MWPDatabaseUpgradeHandler(MailAPIEvents_APIDatabaseUpgrade);
                    XThreadShowImportProgressWindow(true);
                    // The progress total is the filtered count, so the bar finishes when every
                    // item below has been added.
                    XThreadSetImportProgressTotal(importListFiltered.Count);

                    // StreamWriter overwrites any previous file. Each address is written on its
                    // own line after EscapeRegexCharacters, and only the addresses are written.
                    using (StreamWriter sw = new StreamWriter(tempFilePath))
                    {
                        foreach (var item in importListFiltered)
                        {
                            sw.WriteLine(EscapeRegexCharacters(item.Email));
                        }
                    }

                    // The file is fully written and closed by the using block before
                    // importFromFileDelegate is called.
                    importFromFileDelegate(ImportListFilename, true);

                    int importCount = 0;
                    // Items are added one at a time in the filtered order. allowImporting is
                    // checked before each add; once it is false the loop stops and items already
                    // added stay. For example, with 10 items and a stop after the third, the
                    // progress shows 3.
                    foreach (var item in importListFiltered)
                    {
                        if(allowImporting == false)
                        {
                            break;
                        }

                        App.MainDispatcher.Invoke(() =>
                        {                        
                            // AddEmailListItemLV touches the bound list, so each add runs
                            // synchronously on the UI thread.
                            AddEmailListItemLV(item.Email, item.Name, item.Category, item.CategoryID);
                        });
                        XThreadSetImportProgressCount(++importCount);
                    }

                    // Sorting happens once after all adds, not per item, and then the progress
                    // window is hidden.
                    XThreadSortList();
                    XThreadShowImportProgressWindow(false);
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the source steps or the add loop is logged here, and the
                // finally block still restores the UI.
                App.LogInfo("Import friends list error: " + ex.Message);
            }

            finally
            {
                // allowImporting is reset so that a stop requested during this run does not cancel
                // the next import immediately.
                allowImporting = true;
                
                // The control state is restored on the UI thread: the cursor is cleared and the
                // list and buttons are enabled again, whether the import succeeded or failed.
                App.MainDispatcher.Invoke(() =>
                {
                    Cursor = null;
                    lstvwEmailList.IsEnabled = true;
                    BtnClearList.IsEnabled = true;
                    BtnTransfer.IsEnabled = true;
                });
            }

        }

        /// <summary>
        /// Export the friend's list to csv file
        /// </summary>
        /// <param name="path">csv file path</param>
        public void ExportFriendsListThread(string path, List<FBLModelLV> snapshot)
        {

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Name;Email;Category;");

                foreach (var item in snapshot)
                {
                    if (!string.IsNullOrEmpty(item.Email)
                        && !string.IsNullOrEmpty(item.Name)
                        && !string.IsNullOrEmpty(item.Category)
                        && item.Email.Contains("@"))
                    {
                        sb.AppendLine(string.Format("{0};{1};{2};", item.Name, item.Email, item.Category));
                    }
                }

                // WriteAllText replaces any existing file with the complete text in one call.
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                // A write failure is only logged, but the finally block below still re-enables the
                // UI.
                App.LogExceptionError(ex);
            }
            finally
            {
                // This restores the control state on the UI thread, matching the friends import's
                // finally block.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Cursor = null;
                    lstvwEmailList.IsEnabled = true;
                    BtnTransfer.IsEnabled = true;
                    BtnClearList.IsEnabled = true;
                }));
            }

        }

        /// <summary>
        /// Import emails from the given path, the csv file that was exported using export method
        /// </summary>
        /// <param name="path">CSV file path</param>
        public void ImportBlacklistThread(string path)
        {
            try
            {
                HashSet<string> emailHashSet = new HashSet<string>();

                HashSet<string> subscriptionMailHashSet = new HashSet<string>();

                // The path is built from the roaming ApplicationData folder plus the
                // "MailWasherPro" folder. If the file exists, GetImportList fills
                // subscriptionMailHashSet using this.type.
                string BlackListPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "MailWasherPro" + Path.DirectorySeparatorChar + "Blacklist.txt";
                // Import the Subscription list as well
                if (File.Exists(BlackListPath) == true)
                {
                    GetImportList(BlackListPath, this.type, subscriptionMailHashSet);
                }

                // process external import file
                if (File.Exists(path))
                {
                    var fileContent = File.ReadAllText(path);

                    if (!String.IsNullOrEmpty(fileContent))
                    {
                        // Lines are split only on "\r\n". Each line is trimmed, and empty lines
                        // are skipped.
                        string[] emailList = fileContent.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        if (emailList.Length > 0)
                        {
                            for (int i = 0; i < emailList.Length; i++)
                            {
                                emailList[i] = emailList[i].Trim();
                                string email = emailList[i];
                                if (!string.IsNullOrEmpty(email))
                                {
                                    if (email.IndexOf(",") != -1)
                                    {
                                        string[] tokens = email.Split(new char[] { ',' });
                                        if (tokens.Length > 0)
                                        {
                                            for (int j = 0; j < tokens.Length; j++)
                                            {
                                                string tokenEmail = tokens[j].Trim();
                                                if (!string.IsNullOrEmpty(tokenEmail))
                                                {
                                                    string e = tokenEmail;
                                                    FBLModel model = new FBLModel(e);
                                                    // List.BinarySearch gives meaningful results only if
                                                    // emailAddressList is sorted by the same ordering
                                                    // that FBLModel's comparison defines. A negative
                                                    // result means the address is absent and may be
                                                    // added.
                                                    int i1 = this.emailAddressList.BinarySearch(model);
                                                    if (i1 < 0)
                                                    {
                                                        // Duplicates within the file collapse here, but only
                                                        // when they match exactly, including case.
                                                        if (!emailHashSet.Contains(e))
                                                        {
                                                            emailHashSet.Add(e);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (email.IndexOf(";") != -1)
                                    {
                                        string[] tokens = email.Split(new char[] { ';' });
                                        if (tokens.Length > 0)
                                        {
                                            for (int j = 0; j < tokens.Length; j++)
                                            {
                                                string tokenEmail = tokens[j].Trim();
                                                if (!string.IsNullOrEmpty(tokenEmail))
                                                {
                                                    string e = tokenEmail;
                                                    FBLModel model = new FBLModel(e);
                                                    // This is the same presence check as in the comma
                                                    // branch, applied to semicolon-separated tokens.
                                                    int i1 = this.emailAddressList.BinarySearch(model);
                                                    if (i1 < 0)
                                                    {
                                                        if (!emailHashSet.Contains(e))
                                                        {
                                                            emailHashSet.Add(e);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }                                    
                                    else
                                    {
                                        // A line with neither separator is treated as one address
                                        // and checked the same way.
                                        string e = email.Trim();
                                        if (!String.IsNullOrEmpty(e))
                                        {
                                            FBLModel model = new FBLModel(e);
                                            int i1 = this.emailAddressList.BinarySearch(model);
                                            if (i1 < 0)
                                            {
                                                if (!emailHashSet.Contains(e))
                                                {
                                                    emailHashSet.Add(e);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // process Subscriptions import
                if (subscriptionMailHashSet.Count > 0)
                {
                    foreach (string subEmail in subscriptionMailHashSet)
                    {
                        // Addresses from Blacklist.txt are lowercased and trimmed before the
                        // presence check, unlike addresses from the external file.
                        string e = subEmail.ToLower().Trim();
                        FBLModel model = new FBLModel(e);
                        int i = this.emailAddressList.BinarySearch(model);
                        if (i < 0)
                        {
                            if (!emailHashSet.Contains(e))
                            {
                                emailHashSet.Add(e);
                            }
                        }
                    }
                }

                // finish importing the filtered emails
                if (emailHashSet.Count > 0)
                {
                    // The same temporary-file, progress and handler sequence as the friends import
                    // follows, sized to the number of collected addresses.
                    string tempFilePath = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + ImportListFilename;
                    App.MailAPIEvents.APIDatabaseUpgrade += new APIEvents.MWPDatabaseUpgradeHandler(MailAPIEvents_APIDatabaseUpgrade);
                    XThreadShowImportProgressWindow(true);
                    XThreadSetImportProgressTotal(emailHashSet.Count);
                    using (StreamWriter sw = new StreamWriter(tempFilePath))
                    {
                        foreach (string email in emailHashSet)
                        {
                            // Each address is written on its own line after EscapeRegexCharacters,
                            // and the file is closed before importFromFileDelegate runs.
                            sw.WriteLine(EscapeRegexCharacters(email));
                        }
                    }

                    importFromFileDelegate(ImportListFilename, true);

                    int importCount = 0;
                    // allowImporting is checked before each add, so a stop request ends the loop
                    // early and keeps the addresses already added.
                    foreach (string email in emailHashSet)
                    {
                        if (allowImporting == false)
                        {
                            break;
                        }

                        // Each address is added with the true flag and the progress count is
                        // raised by one.
                        AddEmailListItem(email, true);
                        XThreadSetImportProgressCount(++importCount);
                    }

                    // Sorting runs after all adds, and then the progress window is hidden.
                    XThreadSortList();
                    XThreadShowImportProgressWindow(false);
                }
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            finally
            {
                // The reset and UI restore mirror the friends import, but they re-enable
                // LstBxEmailList, the blacklist view, instead of lstvwEmailList.
                allowImporting = true;
                
                App.MainDispatcher.Invoke(() =>
                {
                    Cursor = null;
                    LstBxEmailList.IsEnabled = true;
                    BtnClearList.IsEnabled = true;
                    BtnTransfer.IsEnabled = true;
                });
            }

        }
        /// <summary>
        /// Writes one line per non-empty Text from the snapshot, with no header. On Windows,
        /// AppendLine ends each line with "\r\n", which is the separator ImportBlacklistThread
        /// splits on, so the file can be read back one address per line.
        /// </summary>
        public void ExportBlackListThread(string path, List<FBLModel> snapshot)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                foreach (var item in snapshot)
                {
                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        sb.AppendLine(item.Text);
                    }
                }
                // The whole file is replaced at once, and any failure is logged in the catch
                // below.
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
            finally
            {
                // This restores the cursor and re-enables the blacklist controls on the UI thread
                // whether or not the write succeeded.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Cursor = null;
                    LstBxEmailList.IsEnabled = true;
                    BtnTransfer.IsEnabled = true;
                    BtnClearList.IsEnabled = true;
                }));
            }
        }
    }
}
