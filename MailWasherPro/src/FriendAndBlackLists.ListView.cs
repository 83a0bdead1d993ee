/*
 * Runs the list-view page of the friend and black lists. It covers adding, editing and deleting
 * entries through dialogs, managing categories, filtering by category, sizing columns and showing
 * hover help. Add and edit read their values from EditFriendWindow on the UI thread and turn the
 * category name into its id. They then write the name and category to storage on a background
 * task, update the shared collections and raise FBLChanged. Category changes, from
 * CategoriesWindow or from the friendscategories table, replace categoryList and re-sync each list
 * item's category name, id and brush. Storage gets escaped text, while the list models and events
 * keep the entered text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
    public partial class FriendAndBlackLists : UserControl
    {
        /// <summary>
        /// async void click handler, so every failure must be caught inside: the outer catch logs
        /// only the message, and the inner one logs the full exception once the dialog has returned
        /// OK.
        /// </summary>
        private async void BtnLVAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //trigger add friend window and get email+name delcaration
                EditFriendWindow edWindow = new EditFriendWindow();
                // The dialog starts with an empty name and the "None" category, so an untouched
                // category still passes the non-empty check further down.
                edWindow.CategoryList = categoryList;
                edWindow.FriendName = "";
                edWindow.Category = "None";
                edWindow.ShowDialog();
                
                //if user had declared a new email+name add to lstvwBlockEmailList
                if (edWindow.DialogResult == true)
                {
                    string email = edWindow.Email;
                    string name = edWindow.FriendName;
                    if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(email))
                    {
                        // Prevent empty friend names - make the email address
                        name = email;
                    }
                    string category = edWindow.Category;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(category))
                    {
                       
                        // The wait cursor is cleared in the finally block, so an exception from
                        // AddEmailLV or the storage update cannot leave it stuck.
                        this.Cursor = Cursors.Wait;
                        try
                        {
                            // find category ID
                            int categoryId = 0;
                            // categoryId stays 0 when there is no category list or no name
                            // matches. The category re-sync code treats id 0 items as "None".
                            if (categoryList != null && categoryList.Count > 0)
                            {
                                // Matches on the exact category name. If several categories share
                                // a name, the first one's id is used.
                                var foundCategory = categoryList.FirstOrDefault(c => c.Name == category);
                                if (foundCategory != null)
                                    categoryId = foundCategory.id;
                            }
                            FBLModelLV model = null;
                            // The click already runs on the UI thread, so Dispatcher.Invoke runs
                            // the delegate at once, and model is set before the next line reads
                            // it.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                model = AddEmailLV(name, email, category);
                            });
                            // If AddEmailLV returns null, nothing is written to storage and no
                            // event is raised.
                            if (model != null)
                            {
                                
                                // The name goes through EscapeEmailChars and the address through
                                // EscapeRegexCharacters, the same pairing the edit path uses, so
                                // both paths key rows the same way. The await returns to the UI
                                // thread before FBLChanged is raised.
                                await Task.Run(() => { UpdateFriendNameCategory(EscapeEmailChars(name), EscapeRegexCharacters(email), categoryId); });
                                
                               
                                // The event carries the address as entered, not the escaped form
                                // written to storage.
                                FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.ADDED, email));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Log the error and continue
                            App.LogExceptionError(ex);
                        }
                        finally
                        {
                            this.Cursor = null;
                        }                       
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogInfo(ex.Message);
            }
        }

        /// <summary>
        /// Also reached from a double-click with null arguments, so it works only from
        /// lstvwEmailList.SelectedItem. If the selection is empty or not an FBLModelLV, it returns
        /// without showing a dialog.
        /// </summary>
        private async void BtnLVEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Early return if nothing selected
                if (lstvwEmailList.SelectedItem == null)
                    return;

                // Get the selected item
                var friendToEdit = lstvwEmailList.SelectedItem as FBLModelLV;
                if (friendToEdit == null)
                    return;

                // Load dialog language
                string dialogLangSection = "Language/AddEditFriendWindow";

                // Prepare dialog
                EditFriendWindow edWindow = new EditFriendWindow();
                edWindow.CategoryList = categoryList;
                // The dialog opens filled with the entry's current category, name and address, and
                // the header is switched to the edit title.
                edWindow.Category = friendToEdit.Category;
                edWindow.FriendName = friendToEdit.Name;
                edWindow.Email = friendToEdit.Email;
                edWindow.LblHeader.Content = App.FindLanguageStringUppercase(dialogLangSection, "EditFriendTitle", "@Text");

                // Show dialog
                edWindow.ShowDialog();

                if (edWindow.DialogResult == true)
                {
                    // Only process if something actually changed AND all fields are filled
                    if ((edWindow.FriendName != UnescapeRegexCharacters(friendToEdit.Name) ||
                         edWindow.Email != friendToEdit.Email ||
                         edWindow.Category != friendToEdit.Category) &&
                        !string.IsNullOrEmpty(edWindow.FriendName) &&
                        !string.IsNullOrEmpty(edWindow.Email) &&
                        !string.IsNullOrEmpty(edWindow.Category))
                    {
                        // The cursor is reset in finally whether the background write or the UI
                        // update fails.
                        this.Cursor = Cursors.Wait;
                        try
                        {
                            // Find category ID
                            int categoryId = 0;
                            // The same name-to-id lookup as the add path. An unknown or missing
                            // category gives id 0.
                            if (categoryList != null && categoryList.Count > 0)
                            {
                                var selectedCategory = categoryList.FirstOrDefault(c => c.Name == edWindow.Category);
                                if (selectedCategory != null)
                                {
                                    categoryId = selectedCategory.id;
                                }
                            }

                            // Update DB async
                            // Capture edit values for use in Task.Run
                            string updatedFriendName = edWindow.FriendName;
                            string updatedEmail = edWindow.Email;
                            string updatedCategory = edWindow.Category;
                            // Both old and new addresses are escaped the way storage holds them
                            // before being passed to modifyDelegate.
                            string escapedOldEmail = EscapeRegexCharacters(friendToEdit.Email);
                            string escapedNewEmail = EscapeRegexCharacters(updatedEmail);
                            
                            // Awaited, so the UI block below runs only after storage is updated.
                            // If the task throws, the catch logs it and the list and model keep
                            // their old values.
                            await Task.Run(() =>
                            {
                                // The row is keyed by the entry Modify stored; when Modify changed nothing the old
                                // entry is still the key.
                                string storedEmail = modifyDelegate(escapedOldEmail, escapedNewEmail);
                                UpdateFriendNameCategory(
                                    EscapeEmailChars(updatedFriendName),
                                    string.IsNullOrEmpty(storedEmail) ? escapedOldEmail : storedEmail,
                                    categoryId);
                            });

                            // UI updates after database completes
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                // The sorted list of entries follows the changed address.
                                emailAddressList.Remove(new FBLModel(friendToEdit.Email));
                                // BinarySearch returns the bitwise complement of the insertion
                                // point when the item is absent. For example, in [a, c] a search
                                // for b returns -2, and ~(-2) = 1 inserts it between them. A
                                // non-negative result means the new address is already present, so
                                // no duplicate is added. This keeps the list sorted only if it was
                                // already sorted by the comparer BinarySearch uses.
                                int at = emailAddressList.BinarySearch(new FBLModel(updatedEmail));
                                if (at < 0) emailAddressList.Insert(~at, new FBLModel(updatedEmail));
                                // The selected model is changed in place, so the selection and its
                                // position in the collection stay the same.
                                friendToEdit.Name = updatedFriendName;
                                friendToEdit.Email = updatedEmail;
                                friendToEdit.Category = updatedCategory;
                                friendToEdit.CategoryID = categoryId;

                                // An id of 0 or an id with no category gets a transparent brush.
                                // ConvertFromString takes forms such as "#FF0000" or "Red" and
                                // throws on anything else, which the catch logs.
                                var matchedCategory = categoryList.FirstOrDefault(c => c.id == categoryId);
                                if (matchedCategory != null)
                                {
                                    var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(matchedCategory.Colour));
                                    // Frozen brushes are immutable and can be shared between items
                                    // and threads.
                                    brush.Freeze();
                                    friendToEdit.CategoryColour = brush;
                                }
                                else
                                {
                                    friendToEdit.CategoryColour = Brushes.Transparent;
                                }

                                // Items.Refresh rebuilds the view so the edited row shows its new
                                // values under the current sort and filter.
                                lstvwEmailList.Items.Refresh();
                                // Raised with the new address as entered, after the model already
                                // holds the new values.
                                FBLChanged?.Invoke(new FBLEventArgs(type, FBLEventArgs.ModifyType.MODIFIED, updatedEmail));
                                // Trigger refresh for blocklist and friends list
                                TriggerInboxRefresh();
                            }, System.Windows.Threading.DispatcherPriority.Normal);
                        }
                        catch (Exception ex)
                        {
                            // Log the error and continue
                            App.LogExceptionError(ex);
                        }
                        finally
                        {
                            this.Cursor = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogInfo(ex.Message);
            }
        }


        /// <summary>
        /// Deleting is handled entirely by DeleteSelected.
        /// </summary>
        private void BtnLVDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }
        /// <summary>
        /// Splits the list width into fifths: columns 0 and 1 get two fifths each, and column 2
        /// gets one fifth minus 30. For example, ActualWidth 500 gives colWidth 100, so the columns
        /// are 200, 200 and 70 wide. Column 2 is set only when colWidth is above 10.
        /// </summary>
        private void ResizeColumns()
        {
            // ActualWidth can be NaN before layout, and dividing it would spread NaN into every
            // column width.
            if (double.IsNaN(lstvwEmailList.ActualWidth) == false)
            {
                if (lstvwEmailList.View is GridView gridView && gridView.Columns.Count > 0)
                {
                    double colWidth = (lstvwEmailList.ActualWidth / 5);
                    gridView.Columns[0].Width = colWidth * 2;
                    gridView.Columns[1].Width = colWidth * 2;
                    if (colWidth - 10 > 0)
                        gridView.Columns[2].Width = colWidth - 30;
                }
            }
        }

        private void lstvwEmailList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        //Enable buttons when select a item in list view
        private void lstvwEmailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit and Delete are enabled only while a row is selected, so their click handlers
            // see a selection when reached from the buttons.
            if (lstvwEmailList.SelectedItem != null)
            {
                BtnLVEdit.IsEnabled = true;
                BtnLVDelete.IsEnabled = true;
            }
            else
            {
                BtnLVEdit.IsEnabled = false;
                BtnLVDelete.IsEnabled = false;
            }
        }

        //Edit double clicked item in list view
        private void lstvwEmailList_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The edit handler is called with null sender and arguments. Its own selection check
            // makes a double-click on empty space do nothing.
            BtnLVEdit_Click(null, null);
        }

        /// <summary>
        /// Opens the category editor on the current list. On OK it takes the returned list and
        /// re-syncs every entry: names and colours are updated by id, and entries whose id has gone
        /// are reset to "None", id 0 and transparent. Afterwards the combobox and the main window's
        /// left panel are rebuilt from the new list.
        /// </summary>
        private async void BtnCategories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Code for editing categories
                CategoriesWindow catWindow = new CategoriesWindow();
                catWindow.CategoryList = categoryList;
                catWindow.ShowDialog();
                if (catWindow.DialogResult == true)
                {
                    this.Cursor = Cursors.Wait;
                    try
                    {
                        categoryList = catWindow.CategoryList;
                        // ToDictionary throws if two categories share an id. The catch then logs
                        // it, but categoryList has already been replaced and the items are not
                        // re-synced.
                        var categoryLookup = categoryList.ToDictionary(c => c.id, c => c);

                        await Task.Run(() =>{
                        });
                       
                        // All UI updates on UI thread with Normal priority to allow rendering between batches
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Update all items on UI thread
                            foreach (var item in emailAddressListLV)
                            {
                                // Entries are matched by CategoryID, so a renamed category keeps
                                // its entries and only the shown name and colour change.
                                if (categoryLookup.TryGetValue(item.CategoryID, out var cat))
                                {
                                    if (item.Category != cat.Name) item.Category = cat.Name;
                                    var color = (Color)ColorConverter.ConvertFromString(cat.Colour);
                                    // The cast expects each item's CategoryColour to be a
                                    // SolidColorBrush, as every assignment in this file makes it.
                                    // A new brush is created only when the colour differs, so
                                    // unchanged items are not touched.
                                    if (!((SolidColorBrush)item.CategoryColour).Color.Equals(color))
                                    {
                                        var brush = new SolidColorBrush(color);
                                        brush.Freeze();
                                        item.CategoryColour = brush;
                                    }
                                }
                                else
                                {
                                    // Each field is written only when it differs, so re-syncing an
                                    // already-reset item changes nothing.
                                    if (item.Category != "None") item.Category = "None";
                                    if (item.CategoryID != 0) item.CategoryID = 0;
                                    if (!((SolidColorBrush)item.CategoryColour).Color.Equals(Colors.Transparent)) 
                                        item.CategoryColour = Brushes.Transparent;
                                }
                            }

                            // The combobox is rebuilt after the items, so a filter applied from it
                            // sees the updated CategoryIDs.
                            FillCategoryCombobox();
                            // --- Update left panel categories ---
                            if (App.MWPMainWindow != null)
                            {
                                App.MWPMainWindow.UpdateLeftPanelCategories(categoryList);
                            }
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    catch (Exception ex)
                    {
                        // Log the error without a popup
                        App.LogExceptionError(ex);
                    }
                    finally
                    {
                        this.Cursor = null;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogInfo(ex.Message);
            }
        }

        /// <summary>
        /// Creates the default view of emailAddressListLV on first use and adds a Category sort
        /// only then, so repeated selections do not stack duplicate sort descriptions.
        /// </summary>
        private void cmbbxCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_emailListView == null)
            {
                _emailListView = CollectionViewSource.GetDefaultView(emailAddressListLV);
                _emailListView.SortDescriptions.Add(new SortDescription("Category", ListSortDirection.Ascending));
            }

            // Cache combobox values before filter - avoid combobox access during filter application
            int selectedIndex = cmbbxCategory.SelectedIndex;
            var comboItem = cmbbxCategory.SelectedItem as ComboBoxItem;
            var categoryItem = comboItem?.Tag as MailWasherPro.EditFriendWindow.CategoryItem;

            _emailListView.Filter = item =>
            {
                var fblItem = item as FBLModelLV;
                if (fblItem == null) return false;
                // If "All" category selected (index 0), include everything
                if (selectedIndex == 0) return true;
                return categoryItem != null && fblItem.CategoryID == categoryItem.id;
            };

            // Refresh reapplies the new filter to the current items.
            _emailListView.Refresh();
        }

        /// <summary>
        /// Public and not awaited: it sets the wait cursor and returns at once while a pool thread
        /// reads the categories. The cursor is cleared later on the UI thread.
        /// </summary>
        public void UpdateCategories()
        {
            this.Cursor = Cursors.Wait;
            Task.Run(() =>
            {
                var dbCategories = new List<EditFriendWindow.CategoryItem>();
                // If the database file is missing, dbCategories stays empty, and the re-sync below
                // resets every entry to "None" with id 0.
                string dbPath = System.IO.Path.Combine(App.MWPUserAppDataDirectory, "cache", "MWP.db3");
                try
                {
                    if (System.IO.File.Exists(dbPath))
                    {
                        using (var conn = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                        {
                            conn.Open();
                            using (var cmd = new SQLiteCommand("SELECT name, colour, idx FROM friendscategories;", conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Columns are read by position: name, colour, idx. A NULL in
                                    // any of them makes the typed getter throw, which stops the
                                    // load before categoryList is replaced, and the error is
                                    // logged.
                                    dbCategories.Add(new EditFriendWindow.CategoryItem
                                    {
                                        Name = reader.GetString(0),
                                        Colour = reader.GetString(1),
                                        id = reader.GetInt32(2)
                                    });
                                }
                            }
                        }
                    }

                    // A repeated idx makes ToDictionary throw, so the categories are not applied
                    // and the error is logged.
                    var categoryLookup = dbCategories.ToDictionary(c => c.id, c => c);
                   
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // categoryList is replaced only on the UI thread, together with the item
                        // re-sync, so UI handlers never see the new list with stale items.
                        categoryList = dbCategories;
                        // Batch process items on UI thread
                        foreach (var item in emailAddressListLV)
                        {
                            // Same re-sync rules as after the category dialog: matched ids take
                            // the database name and colour, and unmatched ids fall back to "None"
                            // and a transparent brush.
                            if (categoryLookup.TryGetValue(item.CategoryID, out var cat))
                            {
                                if (item.Category != cat.Name) item.Category = cat.Name;
                                var color = (Color)ColorConverter.ConvertFromString(cat.Colour);
                                if (!((SolidColorBrush)item.CategoryColour).Color.Equals(color))
                                {
                                    var brush = new SolidColorBrush(color);
                                    brush.Freeze();
                                    item.CategoryColour = brush;
                                }
                            }
                            else
                            {
                                if (item.Category != "None") item.Category = "None";
                                if (item.CategoryID != 0) item.CategoryID = 0;
                                if (!((SolidColorBrush)item.CategoryColour).Color.Equals(Colors.Transparent)) 
                                    item.CategoryColour = Brushes.Transparent;
                            }
                        }
                        FillCategoryCombobox();
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                catch (Exception ex)
                {
                    App.LogExceptionError(ex);
                }
                finally
                {
                    // Cursor belongs to the UI thread, so the reset goes through the dispatcher
                    // and runs whether the load succeeded or failed.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.Cursor = null;
                    });
                }
            });
        }




        #region LeftPane_Events

        /// <summary>
        /// Each hover handler sends the matching "Help" language string to the help area through
        /// InvokeUpdateHelpInfoEvent.
        /// </summary>
        private void BtnLVAdd_MouseEnter(object sender, MouseEventArgs e)
        {
            //help info
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ButtonAdd", "Help"), false);
        }
        private void BtnLVEdit_MouseEnter(object sender, MouseEventArgs e)
        {
            //help info
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ButtonEdit", "Help"), false);
        }

        private void BtnLVDelete_MouseEnter(object sender, MouseEventArgs e)
        {
            //help info
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ButtonDelete", "Help"), false);
        }
        private void BtnCategories_MouseEnter(object sender, MouseEventArgs e)
        {
            //help info
            InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "ButtonCategories", "Help"), false);
        }
        private void CmbBxType_MouseEnter(object sender, MouseEventArgs e)
        {
            //help info
            if (CmbBxType != null)
            {
                // Index 0 shows the EmailAddress help and index 1 the Wildcard help. Any other
                // index leaves the help text as it was.
                switch (CmbBxType.SelectedIndex)
                {
                    case 0:
                        InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "EmailAddress", "Help"), false);
                        break;
                    case 1:
                        InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update, App.FindLanguageString(LanguageXMLSection, "Wildcard", "Help"), false);
                        break;
                }
            }
        }

        private void CmbBxType_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the type box returns the help area to its default text.
            DefaultHelpInfo(sender, e);
        }

        private void CmbBxItmWideExpression_Selected(object sender, RoutedEventArgs e)
        {
            // Does nothing while TxtBlkAddressOverlay is null.
            if (TxtBlkAddressOverlay != null)
            {
                TxtBlkAddressOverlay.Text = App.FindLanguageString(LanguageXMLSection, "AddWildcardOverlay", "@Text");
            }
        }

        /// <summary>
        /// BtnAdd_Click is called with null sender and arguments here, so it must not depend on
        /// them.
        /// </summary>
        private void TxtBxEmailAddress_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return adds the address only on the blacklist page, which has the box, and only while
            // the Add button is enabled, so a key press cannot get past the button's own rules.
            if (type == ListType.Blacklist && e.Key == Key.Return)
                if (BtnAdd.IsEnabled == true)
                    BtnAdd_Click(null, null);
        }

        #endregion
    }
}
