/*
 * Imports and exports the addresses of a friends list or blacklist control, and raises change and
 * help-text events for the rest of the settings UI. ImportEmailThread asks the user what to do,
 * then either writes the current list to a chosen file and returns, or gathers new addresses from
 * the chosen sources into one set, with most sources skipping addresses already found by a binary
 * search of emailAddressList. The gathered set is written to an import file and passed to
 * importFromFileDelegate. Each address is then added in memory through AddEmailListItem, plus
 * AddEmailListItemLV for friends, which raise the added event on the UI thread before the list is
 * re-sorted. A wait cursor and disabled list controls bracket the work, and the add loop stops
 * early when allowImporting is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MailWasherPro.SettingsControls.SpamTools;
using MailWasherPro.Utils;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web;

namespace MailWasherPro
{
    public partial class FriendAndBlackLists : UserControl
    {
        /// <summary>
        /// Runs the whole import or export for the current list type: one choice dialog, then
        /// either an export that returns early, or collection from every chosen source followed by
        /// a single bulk add. UI work is marshalled through App.MainDispatcher or this control's
        /// Dispatcher, and each Invoke blocks this method until the UI thread finishes it.
        /// </summary>
        private void ImportEmailThread(object o)
        {
            string google = "";
            string hotmail = "";
            string yahoo = "";
            string icloud = "";
            // The import flags are fields, so they are reset before the dialog; both branches of
            // the dialog result overwrite all of them again.
            importiCloud = false;
            importMyprogram = true;
            importCsv = false;
            importOutlook = false;
            importYahoo = false;
            importGmail = false;
            bool ExportSelected = false;
            bool ImportSelected = false;
            HashSet<string> importList = new HashSet<string>();
            // Raw addresses from the local contact importer and from the Blacklist.txt section.
            // They reach importList only through the passes below that read this set.
            HashSet<string> importListExe = new HashSet<string>();

            // The choice dialog is modal and shown through a synchronous Invoke, so the captured
            // locals and flags are final once this call returns.
            App.MainDispatcher.Invoke(new Action(() =>
            {
                var dlgChoice = new ImportChoise();
                dlgChoice.ShowTypePanel = true;
                dlgChoice.ExportSelected = false;
                dlgChoice.ImportSelected = false;
                // Tells the dialog it serves the blacklist rather than the friends list.
                if (type == ListType.Blacklist)
                {
                    dlgChoice.IsBlackList = true;
                }

                dlgChoice.ShowDialog();
                // Any result other than true, such as closing the dialog, clears every choice, so
                // the export branch and each flag-guarded source below are skipped.
                if (dlgChoice.DialogResult.Value == true)
                {
                    importMyprogram = dlgChoice.LocalContacts;
                    importOutlook = dlgChoice.OutlookContacts;
                    importGmail = dlgChoice.GmailContacts;
                    importYahoo = dlgChoice.YahooContacts;
                    importiCloud = dlgChoice.iCloudContacts;
                    importCsv = dlgChoice.PlainTextContacts;
                    ImportSelected = dlgChoice.ImportSelected;
                    ExportSelected = dlgChoice.ExportSelected;
                }
                else
                {
                    importMyprogram = false;
                    importOutlook = false;
                    importGmail = false;
                    importYahoo = false;
                    importiCloud = false;
                    importCsv = false;
                    ImportSelected = false;
                    ExportSelected = false;

                }
            }));

            // Export returns from both branches, so an export never also imports.
            if (ExportSelected)
            {
                if (type == ListType.Blacklist)
                {
                    // An empty blacklist writes nothing. Any failure while building or writing the
                    // file is swallowed, and the UI is still re-enabled below.
                    if (emailAddressList.Count > 0)
                    {

                        string fileContent = "";
                        try
                        {
                            foreach (FBLModel item in emailAddressList)
                            {
                                fileContent = fileContent + item.Text + "\r\n";
                            }

                            if (!string.IsNullOrEmpty(fileContent))
                            {
                                var dlg = new Microsoft.Win32.SaveFileDialog();
                                dlg.DefaultExt = "*.*";
                                // A WPF file filter is "label|pattern"; the label comes from the
                                // language file and the pattern accepts every file.
                                dlg.Filter = App.FindLanguageString(LanguageXMLSection, "AllFilesDialog", "@Text") + "|*.*";
                                dlg.CheckFileExists = false;
                                dlg.CheckPathExists = true;
                                // Suggests this name in the user's Documents folder;
                                // CheckFileExists is false so a new file can be created.
                                dlg.FileName = "blacklist.txt";
                                string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                dlg.InitialDirectory = myDocs;
                                var result = dlg.ShowDialog();
                                if (result == true)
                                {
                                    File.WriteAllText(dlg.FileName, fileContent);
                                }
                            }
                        }
                        catch { }
                    }

                    // Restores the cursor and controls whether or not a file was written.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Cursor = null;
                        LstBxEmailList.IsEnabled = true;
                        BtnTransfer.IsEnabled = true;
                        BtnClearList.IsEnabled = true;
                    }));

                    return;
                }
                else if (type == ListType.FriendsList)
                {
                    // The friends export writes a header plus one row per complete entry.
                    if (emailAddressListLV != null && emailAddressListLV.Count > 0)
                    {
                        Microsoft.Win32.SaveFileDialog dlg = null;
                        bool? result = false;
                        // The dialog runs on the application dispatcher; dlg and result are
                        // captured so this thread can use the chosen path afterwards.
                        System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {

                            dlg = new Microsoft.Win32.SaveFileDialog();
                            dlg.DefaultExt = "*.*";
                            dlg.Filter = App.FindLanguageString(LanguageXMLSection, "AllFilesDialog", "@Text") + "|*.*";
                            dlg.CheckFileExists = false;
                            dlg.CheckPathExists = true;
                            dlg.FileName = "friendslist.txt";
                            string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            dlg.InitialDirectory = myDocs;
                            result = dlg.ShowDialog();
                        }));
                        if (result == true)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                            {
                                // Shows the wait cursor only once a path was chosen; the finally
                                // block below clears it.
                                Cursor = System.Windows.Input.Cursors.Wait;
                            }));

                            try
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine("Name;Email;Category;");
                                // ToList copies the collection first, so the loop enumerates a
                                // fixed snapshot even if the list changes meanwhile.
                                foreach (FBLModelLV item in emailAddressListLV.ToList())
                                {
                                    if (!string.IsNullOrEmpty(item.Email) && !string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Category))
                                    {
                                        if (item.Email.Contains("@"))
                                        {
                                            sb.AppendLine(string.Format("{0};{1};{2};", item.Name, item.Email, item.Category));
                                        }
                                    }
                                }

                                File.WriteAllText(dlg.FileName, sb.ToString());
                            }
                            catch (Exception ex)
                            {
                                // Write failures are logged rather than shown; the finally block
                                // still re-enables the UI.
                                App.LogExceptionError(ex);
                            }
                            finally
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    Cursor = null;
                                    LstBxEmailList.IsEnabled = true;
                                    BtnTransfer.IsEnabled = true;
                                    BtnClearList.IsEnabled = true;
                                }));
                            }
                        }
                    }

                    return;
                }


            }
            // CSV import applies only to the friends list, and its rows are added directly here
            // instead of going through importList.
            if (importCsv)
            {
                if (type == ListType.FriendsList)
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog();

                    dlg.DefaultExt = "*.*";
                    dlg.Filter = App.FindLanguageString(LanguageXMLSection, "AllFilesDialog", "@Text") + "|*.*";
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    dlg.Multiselect = false;
                    string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dlg.InitialDirectory = myDocs;
                    var result = dlg.ShowDialog();
                    if (result == true)
                    {
                        if (File.Exists(dlg.FileName))
                        {
                            // flItems is cleared so the count checked after LoadCSV reflects only
                            // this file. Parse errors are swallowed by the empty catch.
                            flItems.Clear();
                            try
                            {
                                LoadCSV(dlg.FileName);

                                if (flItems.Count > 0)
                                {
                                    // All list changes run on the main dispatcher. A row gets a
                                    // list-view entry and category only when AddEmail returns
                                    // non-null.
                                    App.MainDispatcher.Invoke(new Action(() =>
                                                        {
                                                            foreach (FriendsListItem item in flItems)
                                                            {
                                                                var itemData = AddEmail(item.Email);
                                                                if (itemData != null)
                                                                {
                                                                    AddEmailLV(item.Name, item.Email, item.Category);
                                                                    // The category id stays 0 unless a category's Name
                                                                    // matches exactly; with categories [Work id 3],
                                                                    // "Work" gives 3 and "Home" gives 0.
                                                                    int cat = 0;
                                                                    if (categoryList.Count > 0)
                                                                    {
                                                                        for (int i = 0; i < categoryList.Count; i++)
                                                                        {
                                                                            if (categoryList[i].Name == item.Category)
                                                                            {
                                                                                cat = categoryList[i].id;
                                                                                break;
                                                                            }
                                                                        }
                                                                    }
                                                                    // The address is escaped the same way as the lines
                                                                    // of the import file written further down.
                                                                    UpdateFriendNameCategory(item.Name, EscapeRegexCharacters(item.Email), cat);
                                                                }
                                                            }
                                                            // Refresh makes the view re-read items whose
                                                            // properties changed without a collection change.
                                                            lstvwEmailList.Items.Refresh();
                                                        }));
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }

            // Contacts known to the local program and to mail clients on this machine, friends
            // list only.
            if (importMyprogram)
            {
                if (type == ListType.FriendsList)
                {
                    Dictionary<string, string> emailCollect = new Dictionary<string, string>();
                    // Fills a dictionary keyed by address; only the keys are used here.
                    ContactImporter.ImportContactsFromEXE(emailCollect);
                    importListExe.UnionWith(emailCollect.Keys);

                    string emailExe = "";
                    foreach (string email in importListExe)
                    {
                        // Lowercased so the lookup and the set match the lowercase form stored by
                        // AddEmailListItem.
                        emailExe = email.ToLower();
                        // With an empty list every address is new, so the search is skipped.
                        if (emailAddressList.Count == 0)
                        {
                            importList.Add(emailExe);
                        }
                        else
                        {
                            FBLModel item = new FBLModel(emailExe);
                            // BinarySearch returns a negative value when no equal item exists.
                            // This depends on emailAddressList being sorted under FBLModel's
                            // ordering, which XThreadSortList restores after each bulk add.
                            if (emailAddressList.BinarySearch(item) < 0)
                            {
                                importList.Add(emailExe);
                            }
                        }
                    }

                    // Each mail-client importer has its own try, so one failing does not stop the
                    // others. These addresses are added as read; AddEmailListItem lowercases them
                    // later.
                    try
                    {
                        eMClientContactsImporter emc = new eMClientContactsImporter();
                        emc.LoadEmails();
                        if (emc.Emails.Count > 0)
                        {
                            foreach (string email in emc.Emails)
                            {
                                FBLModel item = new FBLModel(email);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(email);
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        WinMailContactsImporter wmc = new WinMailContactsImporter();
                        wmc.LoadEmails();
                        if (wmc.Emails.Count > 0)
                        {
                            foreach (string email in wmc.Emails)
                            {
                                FBLModel item = new FBLModel(email);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(email);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            // Outlook contacts come from an OAuth window on the main dispatcher. Entries may have
            // the form "name|email".
            if (importOutlook)
            {
                if (type == ListType.FriendsList)
                {
                    OauthWindow oauth=null;
                    App.MainDispatcher.Invoke(new Action(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acOutlook;
                        oauth.Email = "";
                        oauth.ImportOutlookContacts = true;
                        oauth.InitBrowser();
                        // When the window authenticates through the default browser, the Outlook
                        // login starts before the modal dialog opens.
                        if (oauth.DefaultBrowserAuth)
                        {
                            oauth.doOutlookLogin();
                        }
                        oauth.ShowDialog();
                        if (oauth.OutlookContacts != null && oauth.OutlookContacts.Count > 0)
                        {
                            foreach(string cont in oauth.OutlookContacts)
                            {
                                var email = cont;
                                int a = cont.IndexOf("|");
                                if (a != -1)
                                {
                                    email = cont.Substring(a + 1, cont.Length - (a + 1));
                                }
                                FBLModel item = new FBLModel(email);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(cont);
                                }
                            }
                        }
                    }));
                }
            }
            // Google contacts are plain addresses read from the OAuth window after it closes.
            if (importGmail)
            {
                if (type == ListType.FriendsList)
                {
                    OauthWindow oauth = null;
                    App.MainDispatcher.Invoke(new Action(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acGmail;
                        oauth.Email = "";
                        oauth.ImportGoogleContacts = true;
                        oauth.InitBrowser();
                        oauth.ShowDialog();
                        if (oauth.GoogleContacts != null && oauth.GoogleContacts.Count > 0)
                        {
                            foreach (string cont in oauth.GoogleContacts)
                            {
                                FBLModel item = new FBLModel(cont);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(cont);
                                }
                            }
                        }
                    }));
                }
            }
            // Yahoo follows the Outlook flow, including the optional default-browser login, but
            // its contacts are used as plain addresses.
            if (importYahoo)
            {
                if (type == ListType.FriendsList)
                {
                    OauthWindow oauth = null;
                    App.MainDispatcher.Invoke(new Action(() =>
                    {
                        oauth = new OauthWindow();
                        oauth.AuthenticationClient = OauthWindow.AuthenticationClientType.acYahoo;
                        oauth.Email = "";
                        oauth.ImportYahooContacts = true;
                        oauth.InitBrowser();
                        if (oauth.DefaultBrowserAuth)
                        {
                            oauth.doYahooLogin();
                        }
                        oauth.ShowDialog();
                        if (oauth.YahooContacts != null && oauth.YahooContacts.Count > 0)
                        {
                            foreach (string cont in oauth.YahooContacts)
                            {
                                FBLModel item = new FBLModel(cont);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(cont);
                                }
                            }
                        }
                    }));
                }
            }
            // iCloud results with an empty Email are skipped; the rest go straight into the set.
            if (importiCloud)
            {
                if (type == ListType.FriendsList)
                {
                    App.MainDispatcher.Invoke(new Action(() =>
                    {
                        iCloudContactsImporter icc = new iCloudContactsImporter();
                        icc.ShowDialog();
                        if (icc.Emails != null)
                        {
                            foreach (iCloudContactsImporter.iCloudContactResult cont in icc.Emails)
                            {
                                if (!string.IsNullOrEmpty(cont.Email))
                                {
                                    importList.Add(cont.Email);
                                }
                            }
                        }
                    }));
                }
            }

            // Path of Blacklist.txt under the roaming application-data folder.
            var importFile = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar.ToString() + "MailWasherPro" + Path.DirectorySeparatorChar.ToString() + "Blacklist.txt");

            if (File.Exists(importFile))
            {
                // Reads the section for this list type into importListExe. This must come before
                // the friends-list pass over importListExe below, which is what moves these
                // addresses into importList.
                GetImportList(importFile, type, importListExe);
            }

            // Locks the list controls with a wait cursor for the rest of the import; the final
            // Invoke undoes this.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;
                LstBxEmailList.IsEnabled = false;
                BtnClearList.IsEnabled = false;
            }));

            // The intermediate import file lives in the user's app-data directory, while
            // importFromFileDelegate receives only the file name.
            var saveFilename = (App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar.ToString() + ImportListFilename);

            // For a blacklist a text file is chosen here, independent of the choices made in the
            // first dialog.
            if (type == ListType.Blacklist)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();

                dlg.DefaultExt = "*.*";
                dlg.Filter = App.FindLanguageString(LanguageXMLSection, "AllFilesDialog", "@Text") + "|*.*";
                dlg.CheckFileExists = true;
                dlg.CheckPathExists = true;
                dlg.Multiselect = false;
                string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dlg.InitialDirectory = myDocs;
                var result = dlg.ShowDialog();
                if (result == true)
                {
                    if (File.Exists(dlg.FileName))
                    {
                        string fileContent = File.ReadAllText(dlg.FileName);

                        if (!String.IsNullOrEmpty(fileContent))
                        {
                            // Lines are split on CRLF only; Trim then removes any stray CR or LF
                            // left at either end.
                            string[] lines = fileContent.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                            if (lines.Length > 0)
                            {
                                for (int index = 0; index < lines.Length; index++)
                                {
                                    lines[index] = lines[index].Trim();
                                    var oLine = lines[index];
                                    if (!string.IsNullOrEmpty(oLine))
                                    {
                                        if (oLine.IndexOf(",") != -1)
                                        {
                                            var emailSplit = oLine.Split(new char[] { ',' });
                                            if (emailSplit.Length > 0)
                                            {
                                                for (int j = 0; j < emailSplit.Length; j++)
                                                {
                                                    string cont = emailSplit[j].Trim();
                                                    if (!String.IsNullOrEmpty(cont))
                                                    {
                                                        var emailSingle = cont;
                                                        FBLModel item = new FBLModel(emailSingle);
                                                        if (emailAddressList.BinarySearch(item) < 0)
                                                        {
                                                            importList.Add(emailSingle);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (oLine.IndexOf(";") != -1)
                                        {
                                            var emailSplit = oLine.Split(new char[] { ';' });
                                            if (emailSplit.Length > 0)
                                            {
                                                for (int j = 0; j < emailSplit.Length; j++)
                                                {
                                                    string cont = emailSplit[j].Trim();
                                                    if (!String.IsNullOrEmpty(cont))
                                                    {
                                                        var emailSingle = cont;
                                                        FBLModel item = new FBLModel(emailSingle);
                                                        if (emailAddressList.BinarySearch(item) < 0)
                                                        {
                                                            importList.Add(emailSingle);

                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            string emailSingle = oLine.Trim();
                                            if (!String.IsNullOrEmpty(emailSingle))
                                            {
                                                FBLModel item = new FBLModel(emailSingle);
                                                if (emailAddressList.BinarySearch(item) < 0)
                                                {
                                                    importList.Add(emailSingle);

                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }

                    }
                }
            }

            // The friends list also merges contacts returned by App.MailAPI, as lines of the form
            // "label:address".
            if (type == ListType.FriendsList)
            {
                string contact = "";

                if (importMyprogram)
                {
                    contact = App.MailAPI.WebContactsGetThnbContacts();
                    // An empty reply adds nothing.
                    if (contact != "")
                    {
                        string[] contacts = contact.Split('\n');
                        int doublepoint = 0;
                        foreach (string str in contacts)
                        {
                            doublepoint = 0;
                            doublepoint = str.IndexOf(":");
                            if (doublepoint > 0)
                            {
                                string secondPart = str.Substring(doublepoint + 1, str.Length - doublepoint - 1).Trim().ToLower();

                                FBLModel item = new FBLModel(secondPart);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(secondPart);
                                    // Each new address is written to the contacts log.
                                    App.LogContactsInfo(secondPart);
                                }
                            }
                        }
                    }
                }

                {
                    // Lowercases each address from the local importer and the Blacklist.txt
                    // section. Ones the earlier local-program pass already added are absorbed by
                    // the set.
                    App.LogContactsInfo("Imported Emails:");
                    foreach (string str in importListExe)
                    {
                        var secondPart = str.ToLower();

                        FBLModel item = new FBLModel(secondPart);
                        if (emailAddressList.BinarySearch(item) < 0)
                        {
                            importList.Add(secondPart);
                            App.LogContactsInfo(secondPart);
                        }
                    }

                    App.LogContactsInfo("Google Contacts:");
                    string[] contacts1 = google.Split('\n');
                    int doublepoint1 = 0;
                    foreach (string str in contacts1)
                    {
                        doublepoint1 = 0;
                        doublepoint1 = str.IndexOf(":");
                        if (doublepoint1 > 0)
                        {
                            string secondPart = str.Substring(doublepoint1 + 1, str.Length - doublepoint1 - 1).Trim().ToLower();

                            FBLModel item = new FBLModel(secondPart);
                            if (emailAddressList.BinarySearch(item) < 0)
                            {
                                importList.Add(secondPart);
                                App.LogContactsInfo(secondPart);
                            }
                        }
                    }

                    App.LogContactsInfo("MS Hotmail Contacts:");
                    string[] contacts2 = hotmail.Split('\n');
                    int doublepoint2 = 0;
                    foreach (string str in contacts2)
                    {
                        doublepoint2 = 0;
                        doublepoint2 = str.IndexOf(":");
                        if (doublepoint2 > 0)
                        {
                            string secondPart = str.Substring(doublepoint2 + 1, str.Length - doublepoint2 - 1).Trim().ToLower();

                            FBLModel item = new FBLModel(secondPart);
                            if (emailAddressList.BinarySearch(item) < 0)
                            {
                                importList.Add(secondPart);
                                App.LogContactsInfo(secondPart);
                            }
                        }
                    }
                }

                // Same "label:address" parsing as above, for the MFW contacts reply.
                if (importMyprogram)
                {
                    App.LogContactsInfo("MFW Contacts:");
                    contact = App.MailAPI.WebContactsGetMFWContacts();
                    if (contact != "")
                    {
                        string[] contacts = contact.Split('\n');
                        int doublepoint = 0;
                        foreach (string str in contacts)
                        {
                            doublepoint = 0;
                            doublepoint = str.IndexOf(":");
                            if (doublepoint > 0)
                            {
                                string secondPart = str.Substring(doublepoint + 1, str.Length - doublepoint - 1).Trim().ToLower();

                                FBLModel item = new FBLModel(secondPart);
                                if (emailAddressList.BinarySearch(item) < 0)
                                {
                                    importList.Add(secondPart);
                                    App.LogContactsInfo(secondPart);
                                }
                            }
                        }
                    }
                }

                {
                    App.LogContactsInfo("Yahoo Contacts:");
                    string[] contacts1 = yahoo.Split('\n');
                    int doublepoint1 = 0;
                    foreach (string str in contacts1)
                    {
                        doublepoint1 = 0;
                        doublepoint1 = str.IndexOf(":");
                        if (doublepoint1 > 0)
                        {
                            string secondPart = str.Substring(doublepoint1 + 1, str.Length - doublepoint1 - 1).Trim().ToLower();

                            FBLModel item = new FBLModel(secondPart);
                            if (emailAddressList.BinarySearch(item) < 0)
                            {
                                importList.Add(secondPart);
                                App.LogContactsInfo(secondPart);
                            }
                        }
                    }

                    App.LogContactsInfo("iCloud Contacts:");
                    string[] contacts2 = icloud.Split('\n');
                    int doublepoint2 = 0;
                    foreach (string str in contacts2)
                    {
                        doublepoint2 = 0;
                        doublepoint2 = str.IndexOf(":");
                        if (doublepoint2 > 0)
                        {
                            string secondPart = str.Substring(doublepoint2 + 1, str.Length - doublepoint2 - 1).Trim().ToLower();

                            FBLModel item = new FBLModel(secondPart);
                            if (emailAddressList.BinarySearch(item) < 0)
                            {
                                importList.Add(secondPart);
                                App.LogContactsInfo(secondPart);
                            }
                        }
                    }
                }
            }            

            // With nothing gathered, the code goes straight to restoring the UI.
            if (importList.Count > 0)
            {
                // Subscribed once per import that has entries; the handler removes itself when the
                // table import reports completion.
                App.MailAPIEvents.APIDatabaseUpgrade += MailAPIEvents_APIDatabaseUpgrade;

                // The progress total is the number of distinct entries collected.
                XThreadShowImportProgressWindow(true);
                XThreadSetImportProgressTotal(importList.Count);

                //save as text document for easier import
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(saveFilename))
                {
                    foreach (string line in importList)
                    {
                        // A "name|email" entry is written in the import's "entry|name" order.
                        int bar = line.IndexOf("|");
                        // Only the address goes through EscapeRegexCharacters; the name after the
                        // bar is written unchanged.
                        file.WriteLine(bar != -1 ? EscapeRegexCharacters(line.Substring(bar + 1)) + "|" + line.Substring(0, bar) : EscapeRegexCharacters(line));
                    }
                }

                // Pauses 100 ms after the writer is disposed, before the file is handed to the
                // import delegate.
                System.Threading.Thread.Sleep(100);

                // Hands the written file to the import delegate before the in-memory lists are
                // updated one by one.
                importFromFileDelegate(ImportListFilename, true);

                int count = 0;

                foreach (string email in importList)
                {
                    // Stops the loop early; addresses already added stay, and the sort and window
                    // close below still run.
                    if (!allowImporting)
                    {
                        break;
                    }
                    string entryEmail = "";
                    string entryName = "";
                    if (email.IndexOf("|") != -1)
                    {
                        int index = email.IndexOf("|");
                        // For "Name|ab", the part before the bar is the name and the part after
                        // it is the email.
                        entryName = email.Substring(0, index);
                        entryEmail = email.Substring(index + 1, email.Length - (index + 1));
                    }
                    else
                    {
                        entryEmail = email;
                    }
                    // Both list types add to emailAddressList with the added event. Friends also
                    // get a list-view row on the main dispatcher.
                    if (type == ListType.Blacklist)
                    {
                        AddEmailListItem(entryEmail, true);
                    }
                    else
                    {
                        AddEmailListItem(entryEmail, true);
                        App.MainDispatcher.Invoke(new Action(() =>
                        {
                            if (string.IsNullOrEmpty(entryName))
                            {
                                // A contact without a name shows its address as the name; category
                                // "None" with id 1 is used for every imported row.
                                entryName = entryEmail;
                            }
                            AddEmailListItemLV(entryEmail, entryName, "None", 1);
                            lstvwEmailList.Items.Refresh();
                        }));
                    }
                    App.LogContactsInfo("Email added: " + entryEmail);
                    // Pre-increment reports 1 after the first address and importList.Count after
                    // the last when the loop is not stopped.
                    XThreadSetImportProgressCount(++count);
                }

                // Re-sorts the list after the unsorted appends, so later BinarySearch lookups are
                // valid again.
                XThreadSortList();

                XThreadShowImportProgressWindow(false);
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Cursor = null;
                LstBxEmailList.IsEnabled = true;
                BtnTransfer.IsEnabled = true;
                BtnClearList.IsEnabled = true;
            }));
            // Clears any stop request so the next import can run its loop.
            allowImporting = true;

        }

        /// <summary>
        /// Ignores every action except IMPORT_TABLE_DONE, matched case-insensitively, and then
        /// unsubscribes itself so handlers don't pile up across imports.
        /// </summary>
        private void MailAPIEvents_APIDatabaseUpgrade(object sender, System.Xml.XmlDocument doc, string actionID, string message)
        {
            if (string.Equals(actionID, "IMPORT_TABLE_DONE", StringComparison.OrdinalIgnoreCase))
            {
                App.MailAPIEvents.APIDatabaseUpgrade -= MailAPIEvents_APIDatabaseUpgrade;
            }
        }


        /// <summary>
        /// Reads the addresses that follow the "Blacklisted" or "Whitelisted" heading of the file
        /// into the given set. If the heading is missing, reading reaches the end and nothing is
        /// added.
        /// </summary>
        public static void GetImportList(string file, ListType type, HashSet<string> importList)
        {
            using (StreamReader sr = new StreamReader(file))
            {
                string line = sr.ReadLine();

                string matchString = string.Empty;

                //Determines the start point in the file to read from
                if (type == ListType.Blacklist)
                {
                    matchString = "Blacklisted";
                }
                else
                {
                    matchString = "Whitelisted";
                }

                while ((!sr.EndOfStream) && line != null)
                {
                    // A case-insensitive substring match, so any line containing the word counts
                    // as the heading.
                    if (line.IndexOf(matchString, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        break;
                    }

                    line = sr.ReadLine();
                }

                //Read addresses. Check each line ignoring lines that do not have an address.
                line = sr.ReadLine(); //read in blank line
                line = sr.ReadLine(); //read first addres line

                // Reading stops at the first empty line or at the end of the file.
                while (!String.IsNullOrEmpty(line))
                {
                    int space = line.IndexOf(' ');
                    if (space > -1)
                    {
                        line = line.Substring(0, space);
                    }
                    if (line.Length > 0 && line[0] != '!' && !line.EndsWith("1"))
                    {
                        importList.Add(line);
                    }

                    line = sr.ReadLine();
                }
            }
        }

        /// <summary>
        /// Marshals to the UI thread with a synchronous Invoke, so the caller waits until the
        /// handlers have run.
        /// </summary>
        private void XThreadRaiseEmailAddedEvent(string email)
        {
            //raise old FBLChanged event rfom a non main thread
            if (!App.IsMainThread)
            {
                this.Dispatcher.Invoke(new MWPEventDelegates.XThreadOneArgDelegate(RaiseEmailAddedEvent), new object[] { email });
                return;
            }

            RaiseEmailAddedEvent(email);
        }

        /// <summary>
        /// The parameter is typed object to fit the one-argument delegate. A non-string argument
        /// skips the FBLChanged event but still reaches the inbox refresh.
        /// </summary>
        private void RaiseEmailAddedEvent(object o)
        {
            //avoid COM/OLE errors by raising the event from the main thread

            if (o is string)
            {
                if (FBLChanged != null) FBLChanged(new FBLEventArgs(type, FBLEventArgs.ModifyType.ADDED, (string)o));
            }
            // When the settings window is visible, re-selects the inbox tab so it reflects the
            // changed list.
            if ((App.MWPMainWindow != null && App.MWPMainWindow.SettingsWnd != null && App.MWPMainWindow.SettingsWnd.Visibility == Visibility.Visible))
            {
                App.MWPMainWindow.TabItmInbox_Selected(null, null);
            }
        }

        /// <summary>
        /// Empty or null addresses are ignored. The address is lowercased and appended without a
        /// lookup, and the list is left unsorted, so callers here check with BinarySearch first and
        /// sort afterwards.
        /// </summary>
        public void AddEmailListItem(string email, bool raiseAddedEvent)
        {
            if (!string.IsNullOrEmpty(email))
            {
                email = email.ToLower();

                FBLModel item = new FBLModel(email);
                emailAddressList.Add(item);

                if (type == ListType.Blacklist)
                {
                    // The blacklist counter is changed under a lock on this control, because
                    // imports call this method off the UI thread.
                    lock (this)
                    {
                        ++blacklistCount;
                    }
                }

                // Bulk imports pass true, so every added address raises the event on the UI
                // thread.
                if (raiseAddedEvent) XThreadRaiseEmailAddedEvent(email);
            }
        }

        /// <summary>
        /// The list-view entry for friends. A duplicate is skipped according to the Equals of
        /// FBLModelLV, and the check and add share _emailListLVLock so that threads cannot insert
        /// the same item twice.
        /// </summary>
        public void AddEmailListItemLV(string email, string name,string categoryName="None", int categoryId = 1)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            // Each item gets its own brush in the fixed colour "#FF76798B".
            var colour = System.Windows.Media.ColorConverter.ConvertFromString("#FF76798B");
            SolidColorBrush brushlight = new SolidColorBrush((System.Windows.Media.Color)colour);

            // Lowercased so entries from different sources compare alike.
            email = email.ToLower();
            FBLModelLV item = new FBLModelLV();
            item.Name = name;
            item.Email = email;
            item.Category = categoryName;
            item.CategoryID = categoryId;
            item.CategoryColour = brushlight;

            // Text is set to the address as well as Email.
            item.Text = email;

            lock (_emailListLVLock)
            {
                if (!emailAddressListLV.Contains(item))
                {
                    emailAddressListLV.Add(item);
                }
            }
        }
        
        private void TxtBxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarts the one-shot timer on each keystroke, with an infinite period, so its
            // callback fires once, searchDelay after the last change.
            searchDelayTimer.Change(searchDelay, System.Threading.Timeout.Infinite);
        }
        
        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority rather than run inline; clearing the box and showing the
            // overlay prompt happen once the dispatcher reaches it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtBxSearch.Clear();
                StkPnlSearchOverlay.Visibility = Visibility.Visible;
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing.
        /// </summary>
        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            UpdateHelpInfo?.Invoke(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            // Pointer leave and similar events restore the default help text.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // The address prompt overlay comes back only if the box is empty.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
            StkPnlAddressOverlay.Visibility = string.IsNullOrEmpty(TxtBxEmailAddress.Text) ? Visibility.Visible : Visibility.Hidden;
        }

        private void TxtBxTestWildCard_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "TestWildcard/TextBox", "Help"), false);
        }

        private void BtnTestEmail_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "TestWildcard/TestButton", "Help"), false);
        }

        private void BtnTransfer_MouseEnter(object sender, MouseEventArgs e)
        {
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ButtonImport", "Help"), false);
        }

        private void TxtBxEmailAddress_MouseEnter(object sender, MouseEventArgs e)
        {
            // The help key follows the wildcard radio button, so the text matches the kind of
            // entry being typed.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, RdioBtnWildcard.IsChecked.Value ? "Wildcard" : "EmailAddress", "Help"), false);
        }

        private void TxtBxEmailAddress_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus sets this text as the default, unlike the hover handlers, and hides the prompt
            // overlay while typing.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, RdioBtnWildcard.IsChecked.Value ? "Wildcard" : "EmailAddress", "Help"), true);
            StkPnlAddressOverlay.Visibility = Visibility.Hidden;
        }

        private void TxtBxSearch_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering over the search box shows the search prompt help.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Search/Prompt", "Help"), false);
        }

        private void BtnAdd_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering over the add button shows its help text.
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "AddButton", "Help"), false);
        }
    }
}
