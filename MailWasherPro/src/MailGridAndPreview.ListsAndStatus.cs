/*
 * Handles the mail grid's friend and blacklist checkboxes, the header checkboxes, the status
 * popups, the status cells in each row, and which grid groups stay collapsed. A friend or
 * blacklist checkbox normally acts through its Click handler on the row under the mouse, which
 * DataRow_MouseEnter and DataRow_MouseLeave track in CurrentDataRowIndex. When the clicked row is
 * part of a selection of several rows, the preview mouse-down handler takes over instead: it marks
 * the press handled, raises stopMultiSelect, waits on allowMultiSelectEvent and then raises the
 * add/remove event once. The shared flags multiSelected and isProcessingMultiSelect keep the two
 * paths from both running. Collapsed groups are remembered as backslash-joined group values in
 * _savedCollapsedGroupPaths and are collapsed again when their headers reload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Shapes;
using Xceed.Wpf.DataGrid;
using System.Windows.Threading;
using System.Xml;
using static MailWasherPro.Data.EmailDataSet;

using DataRow = System.Data.DataRow;
using Group = Xceed.Wpf.DataGrid.Group;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace MailWasherPro
{
    /// <summary>
    /// Interaction logic for MailGridAndPreview.xaml
    /// </summary>
    public partial class MailGridAndPreview : UserControl
    {
        ////////////////////////////////////
        //METHODS 
        ////////////////////////////////////
        void ChkBxFriend_Click(object sender, RoutedEventArgs e)
        {
            // multiSelected is set by ChkBxBlacklist_PreviewMouseLeftButtonDown while a multi-row
            // action waits, and here it makes the single-row path do nothing until that action
            // finishes.
            if (multiSelected == true)
            {
                return;
            }
            //get the calling control
            CheckBox chkBx = sender as CheckBox;

            if (chkBx != null)
            {
                //reselect the datagrid row
                if (CurrentDataRowIndex != -1)
                {
                    // CurrentDataRowIndex is the index of the row under the mouse, or -1 when the
                    // mouse is over no row. Selecting that row makes the checkbox act on the row
                    // it sits in rather than on whatever row was selected before the click.
                    dataGrid.SelectedIndex = CurrentDataRowIndex;
                }

                if ((dataGrid.SelectedItem != null))
                {
                    // The current item is moved to the selected item, so the grid's current row
                    // and its selection point at the same row.
                    dataGrid.CurrentItem = dataGrid.SelectedItem;

                }
                //get the DataRowView from the grid selecteditem property
                DataRowView rowView = dataGrid.SelectedItem as DataRowView;

                // The click has no further effect if nothing is selected or if the selected item
                // is not a DataRowView.
                if (rowView != null)
                {
                    //get the datarow from the datarowview 
                    EmailTableRow row = rowView.Row as EmailTableRow;

                    if (row != null)
                    {
                        //don't attempt banish selected emails if already gone (for whatever reason)
                        if (row.RowState != DataRowState.Detached)
                        {
                            //if the grouping field is for the friend email
                            //we have to move to another row in the grid
                            if (IsGroupedByField("FriendMatch") == true)
                            {
                                // When the grid is grouped by FriendMatch, changing this flag can
                                // move the row into another group, so the selection is moved to
                                // the next row before the change is raised.
                                SelectNextGridRow();
                            }

                            // An indeterminate (null) checkbox state counts as unchecked, so it is
                            // sent as false.
                            bool isFriend = chkBx.IsChecked ?? false;

                            // UserActioned is set on the row before the event is raised. If no
                            // handler is attached to AddRemoveFriend, this flag is the only change
                            // the click makes.
                            row.UserActioned = true;

                            AddRemoveFriend?.Invoke(this, isFriend);
                        }
                    }

                }
            }
        }

        async void ChkBxFriend_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A multi-row friend action is already waiting. Marking the press handled stops the
            // checkbox from toggling, so a second action cannot start.
            if (isProcessingMultiSelect)
            {
                e.Handled = true;
                return;
            }

            //get the calling control
            CheckBox chkBx = sender as CheckBox;

            if (chkBx != null)
            {
                //make copy of selected items we can use to compare with reassignment of dataGrid.SelectedItems
                List<object> selectedItemsCopy = dataGrid.SelectedItems.Cast<object>().ToList();

                //If the clicked checkbox's row is highlighted/selected and there's more than 1 highlighted/selected row then we handle the multiselect event
                EmailTableRow row = FindRowFromCheckBox(chkBx);
                // The multi-row path is taken only when more than one row is selected and the
                // clicked checkbox's row is one of them. For example, with three rows selected, a
                // click on one of them comes here; a click on an unselected fourth row, or a click
                // with a single row selected, falls through to ChkBxFriend_Click.
                if (selectedItemsCopy.Count > 1 && IsRowInSelection(selectedItemsCopy, row))
                {
                    e.Handled = true; //stop the locally attached eventhandler for the selected row from executing

                    // The press is handled before the checkbox can toggle, so the wanted state is
                    // the opposite of the current one: an unchecked box gives true.
                    bool newState = !(chkBx.IsChecked ?? false);

                    try
                    {
                        // The flag is set before the await, so any further presses that arrive
                        // during the wait are rejected by the check at the top of this handler.
                        isProcessingMultiSelect = true;

                        //stop multiselect gracefully (we do it here and handle allowing multiselect inside washmail)
                        stopMultiSelect = true;

                        // The wait runs on a pool thread so the UI thread stays free. It ends
                        // either when allowMultiSelectEvent is signalled or when
                        // StatusPopupInterval has passed. Its result is not checked, so the event
                        // is raised in both cases.
                        await Task.Run(() => allowMultiSelectEvent.WaitOne(StatusPopupInterval));

                        stopMultiSelect = false;

                        // The new state is raised only once for the whole selection, not once per
                        // row.
                        AddRemoveFriend?.Invoke(this, newState);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The flag is cleared in finally, so later presses are not blocked even if
                        // the wait or a handler of AddRemoveFriend throws.
                        isProcessingMultiSelect = false;
                    }
                }
            }
        }

        void ChkBxBlacklist_Click(object sender, RoutedEventArgs e)
        {
            // This is the same guard as in ChkBxFriend_Click: a pending multi-row blacklist action
            // turns this click into a no-op.
            if (multiSelected == true)
            {
                return;
            }

            CheckBox chkBx = sender as CheckBox;

            if (chkBx != null)
            {

                //reselect the datagrid row
                if (CurrentDataRowIndex != -1)
                {
                    // As with the friend checkbox, the hovered row is selected first so the
                    // blacklist change applies to the row holding the clicked checkbox.
                    dataGrid.SelectedIndex = CurrentDataRowIndex;
                }
                if ((dataGrid.SelectedItem != null))
                {
                    dataGrid.CurrentItem = dataGrid.SelectedItem;

                }
                //get the DataRowView from the grid selecteditem property
                DataRowView rowView = dataGrid.SelectedItem as DataRowView;

                if (rowView != null)
                {

                    //get the datarow from the datarowview 
                    EmailTableRow row = rowView.Row as EmailTableRow;

                    if (row != null)
                    {
                        //don't attempt banish selected emails if already gone (for whatever reason)
                        if (row.RowState != DataRowState.Detached)
                        {
                            //if the grouping field is for the blacklist
                            //we have to move to another row in the grid
                            if (IsGroupedByField("BlacklistMatch") == true)
                            {
                                // Grouping by BlacklistMatch means the change can move the row
                                // into another group, so the selection moves to the next row
                                // first.
                                SelectNextGridRow();
                            }

                            // A null checkbox state counts as not blacklisted.
                            bool isBlacklist = chkBx.IsChecked ?? false;
                            row.UserActioned = true;

                            AddRemoveBlacklist?.Invoke(this, isBlacklist);
                        }
                    }
                }
            }
        }

        async void ChkBxBlacklist_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //get the calling control
            CheckBox chkBx = sender as CheckBox;

            if (chkBx != null)
            {
                //make copy of selected items we can use to compare with reassignment of dataGrid.SelectedItems
                List<object> selectedItemsCopy = dataGrid.SelectedItems.Cast<object>().ToList();

                EmailTableRow row = FindRowFromCheckBox(chkBx);
                // The same rule as the friend handler applies: more than one row must be selected
                // and the clicked row must be among them, or the normal Click handler runs
                // instead.
                if (selectedItemsCopy.Count > 1 && IsRowInSelection(selectedItemsCopy, row))
                {
                    e.Handled = true; //stop the locally attached eventhandler for the selected row from executing

                    // The press is handled before the box toggles, so the opposite of the current
                    // state is what the user asked for.
                    bool newState = !(chkBx.IsChecked ?? false);

                    // multiSelected makes ChkBxFriend_Click, ChkBxBlacklist_Click and
                    // DataRow_MouseEnter ignore input while this action waits.
                    multiSelected = true;
                    stopMultiSelect = true;

                    try
                    {
                        // The wait ends when allowMultiSelectEvent is signalled or when
                        // StatusPopupInterval passes, and it does not block the UI thread.
                        // AddRemoveBlacklist is raised either way.
                        await Task.Run(() => allowMultiSelectEvent.WaitOne(StatusPopupInterval));

                        stopMultiSelect = false;

                        AddRemoveBlacklist?.Invoke(this, newState);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Both flags are reset even when the wait or a handler throws, so later
                        // clicks and hover tracking resume.
                        stopMultiSelect = false;
                        multiSelected = false;
                    }
                }
            }
        }
        //Tool tips for checkbox header
        void ChkBxToggleDeleteHeader_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The tooltip text is looked up in the language strings each time the tooltip opens,
            // so it follows the language currently loaded.
            if (sender is FrameworkElement)
            {
                (sender as FrameworkElement).ToolTip = App.FindLanguageString(@"Language/InboxTab/GridContextMenu/DeleteAll/@Text");
            }
        }
        public void UpdateDeleteHeader(bool newState)
        {
            if (chkBxToggleDeleteHeader != null)
            {
                // Setting IsChecked from code does not raise Click, so the header's click handling
                // does not run when the state is only being reflected.
                chkBxToggleDeleteHeader.IsChecked = newState;
            }
        }
        /// <summary>
        /// Handles the PreviewMouseWheel event of the dataGrid control.
        /// This is because when a supressed window is open the scroll viewer 
        /// doesn't change the scroll position. ...so this handles it.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseWheelEventArgs"/> instance containing the event data.</param>
        private void dataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // WheelScrollLines is -1 when Windows is set to scroll one screen per wheel notch.
            // Only in that case does this handler page the grid itself; otherwise the default
            // scrolling applies.
            if (SystemParameters.WheelScrollLines == -1)
            {
                //using datagrid scroll viewer because it was not possible to use this handler elsewhere (this was impossible to exp[lain!)
                if (svDatagrid != null)
                {
                    // A negative Delta means the wheel was turned toward the user, which pages
                    // down; zero or a positive Delta pages up.
                    if (e.Delta < 0)
                    {
                        svDatagrid.PageDown();
                    }
                    else
                    {
                        svDatagrid.PageUp();
                    }

                    // Marking the event handled stops the default wheel handling from also
                    // scrolling.
                    e.Handled = true;
                }
            }
        }

        void ChkBxToggleReadHeader_Click(object sender, RoutedEventArgs e)
        {

            // chkBxToggleReadHeader is captured in ChkBoxReadLoaded. Until that checkbox has
            // loaded, a click does nothing.
            if (chkBxToggleReadHeader != null)
            {
                // The header's state after the click is applied to every eligible row; a checked
                // header marks them all read.
                SetAllRead(((bool)chkBxToggleReadHeader.IsChecked));
            }
        }
        //Set all read the mail status read/unread
        private void SetAllRead(bool setRead)
        {
            // The setting is read once, so every row in this pass is judged against the same
            // value.
            bool showHiddenEmails = App.MWPMainWindow.ShowHiddenEmails;

            if (table.Count > 0)
            {
                try
                {
                    EmailTableRow row;

                    // The loop walks table.DefaultView, so only rows that view exposes are
                    // considered.
                    foreach (DataRowView rowView in table.DefaultView)
                    {
                        row = (EmailTableRow)rowView.Row;
                        // A row is skipped if marking read is disabled, if the row is deleted or
                        // detached, if it fails RowValid, or if IMAPDeleted is set.
                        if ((canMarkRead == true) && (row != null) && (row.RowState != DataRowState.Deleted) && (row.RowState != DataRowState.Detached) && (RowValid(row) == true) && (row.IMAPDeleted == false))
                        {
                            // Hidden rows change only while hidden emails are shown. For example,
                            // with ShowHiddenEmails false, a row with Hide true keeps its read
                            // state.
                            if ((showHiddenEmails == true) || ((showHiddenEmails == false) && (row.Hide == false)))
                            {
                                // Rows already in the target state are skipped, so no XML is
                                // written for them.
                                if (row.IsRead != setRead)
                                {
                                    //while we reapply ready state
                                    row.IsRead = setRead;
                                    // IsRead and MarkAsRead are both set to the same value.
                                    row.MarkAsRead = setRead;

                                    MWP_API.MWPapi api = App.MailAPI;
                                    ////////////////////////////////////////////////
                                    //We record the add xml data which is editable
                                    ////////////////////////////////////////////////
                                    //we record the add xml data which is editable
                                    //preserve the add xml data but we'll amend our read data bit
                                    XmlDocument xmlDoc = null;
                                    XmlElement xmlRoot = null;
                                    XmlNode xmlRead = null;

                                    // With preserveAddXML, the cached extra XML for this account
                                    // and Uid is loaded and edited, so its other elements survive.
                                    // Otherwise a new document holding only an EXTRA_XML root is
                                    // built, and it ends up carrying at most the Read element.
                                    if (preserveAddXML == true)
                                    {
                                        xmlDoc = api.GetCachedXtra(row.AccountID, row.Uid);
                                        xmlRoot = xmlDoc.DocumentElement;

                                        // The cached document may have no root element. One is
                                        // created so the Read element has a parent.
                                        if (xmlRoot == null)
                                        {
                                            xmlRoot = xmlDoc.CreateElement("EXTRA_XML");
                                            xmlDoc.AppendChild(xmlRoot);
                                        }
                                    }
                                    else
                                    {
                                        xmlDoc = new XmlDocument();
                                        xmlRoot = xmlDoc.CreateElement("EXTRA_XML");
                                        xmlDoc.AppendChild(xmlRoot);
                                    }

                                    // The read state is carried by whether a Read child of the
                                    // root exists, not by any content inside it.
                                    xmlRead = xmlRoot.SelectSingleNode("Read");

                                    // Read is added only when it is absent and removed only when
                                    // it is present, so this code never adds a second Read
                                    // element.
                                    if ((setRead == true) && (xmlRead == null))
                                    {
                                        xmlRead = xmlDoc.CreateElement("Read");
                                        xmlRoot.AppendChild(xmlRead);

                                    }
                                    else if ((setRead == false) && (xmlRead != null))
                                    {
                                        xmlRoot.RemoveChild(xmlRead);
                                    }
                                    //are we catching up the database i.e. UI has sped ahead of wash mail
                                    //It will when a lot of washing is ocurring with an incomplete grid mess things up... so only do it when not washing
                                    if (App.MWPMainWindow.IsWashingMail == false)
                                    {
                                        // This write happens only while mail is not being washed.
                                        // The init, add and flush calls run for each changed row,
                                        // so each row's XML is written as its own batch.
                                        api.InitCachedXtraDataItemsList();
                                        api.AddToCachedXtraDataItemsList(row.AccountID, row.Uid, xmlDoc);
                                        api.DoCachedXtraDataItems();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop. Rows already changed keep their new state, and
                    // the error is only logged.
                    App.LogExceptionError(ex);
                }
            }
        }

        void ChkBoxReadLoaded(object sender, RoutedEventArgs e)
        {
            // This stores the header checkbox when it loads, so ChkBxToggleReadHeader_Click can
            // read its state later.
            chkBxToggleReadHeader = sender as CheckBox;
        }
        void GroupBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The scrollbar theme is reloaded whenever the group bar changes size.
            ReloadScrollbarTheme();
        }
        void GroupBarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The group bar is hidden and IsGroupBarVisible is cleared together, so the flag and
            // the visible state stay the same.
            groupBar.Visibility = Visibility.Collapsed;
            IsGroupBarVisible = false;
        }

        void StkPnlDeleteStatus_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering raises the delete status button and count to full opacity; leaving puts
            // them back to 0.75.
            BtnDeleteStatus.Opacity = 1;
            TxtBlkDeleteCountStatus.Opacity = 1;
        }
        void StkPnlDeleteStatus_MouseLeave(object sender, MouseEventArgs e)
        {
            BtnDeleteStatus.Opacity = 0.75;
            TxtBlkDeleteCountStatus.Opacity = 0.75;
        }
        void StkPnlHiddenEmailStatus_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hidden-email status uses the same rule: full opacity while hovered, 0.75
            // otherwise.
            BtnHiddenEmailStatus.Opacity = 1;
            TxtBxHiddenEmailCount.Opacity = 1;
        }

        void StkPnlHiddenEmailStatus_MouseLeave(object sender, MouseEventArgs e)
        {
            BtnHiddenEmailStatus.Opacity = 0.75;
            TxtBxHiddenEmailCount.Opacity = 0.75;
        }
        void StatusPopupTimer_Tick(object sender, EventArgs e)
        {
            // When the timer fires, the popup closes.
            CloseStatusPopup();
        }

        void CloseStatusPopup()
        {
            // The timer is stopped first, so a popup closed by any caller does not get a late tick
            // from an earlier start.
            statusPopupTimer.Stop();
            MWPStatusPopup.Close();
        }

        void PositionStatusPopup(FrameworkElement element, double offset)
        {
            // This is the top-left corner of the element, measured in LayoutRoot's coordinates.
            Point button = element.TranslatePoint(new Point(), LayoutRoot);
            double marginRight, marginBottom;

            // The toolbar's display scale slider value scales the element's width, the offset and
            // the bottom gap.
            double scale = App.MWPMainWindow.MWPQuickDisplay.DisplayScaleToolbarSlider.Value;

            // Worked example: LayoutRoot width 800, element X 600, element width 20, scale 1 and
            // offset 50 give 800 - (600 + 32.2 + 20 + 50) = 97.8. With X at 700, the result is
            // -2.2.
            marginRight = LayoutRoot.ActualWidth - (button.X + 32.2 + element.ActualWidth * scale + offset * scale);
            // Worked example: height 600, element Y 580 and scale 1.5 give 600 - 580 - 3 = 17.
            marginBottom = LayoutRoot.ActualHeight - button.Y - 2 * scale;

            // Negative margins are clamped to zero. In the example above, -2.2 becomes 0.
            MWPStatusPopup.Margin = new Thickness(0, 0, 
                marginRight > 0 ? marginRight : 0, 
                marginBottom > 0 ? marginBottom : 0);
        }

        public void OpenStatusPopupHiddenEmails(int count)
        {
            // A count of zero or less opens no popup. OpenStatusPopupDeleted has no such check and
            // opens even for zero.
            if (count > 0)
            {
                // Opening uses an offset of 50, while UpdateStatusPopupPosition uses 5 for the
                // hidden-email button and 0 for the delete button.
                PositionStatusPopup(BtnHiddenEmailStatus, 50);
                MWPStatusPopup.Open(StatusPopup.Mode.HiddenEmails, count);
                StartStatusPopupTimer(StatusPopupInterval);
            }
        }

        public void OpenStatusPopupDeleted(int count)
        {
            PositionStatusPopup(BtnDeleteStatus, 50);
            MWPStatusPopup.Open(StatusPopup.Mode.Deleted, count);
            StartStatusPopupTimer(StatusPopupInterval);
        }

        void StartStatusPopupTimer(double interval)
        {
            // The interval is taken in milliseconds. Calling Start again restarts the countdown,
            // so each opening gets the full interval.
            statusPopupTimer.Interval = TimeSpan.FromMilliseconds(interval);
            statusPopupTimer.Start();
        }

        public void UpdateStatusPopupPosition()
        {
            // For any other mode, the popup is left where it is.
            switch (MWPStatusPopup.CurrentMode)
            {
                case StatusPopup.Mode.HiddenEmails:
                    // If the status panel the popup points at is no longer visible, the popup
                    // closes instead of being repositioned.
                    if (StkPnlHiddenEmailStatus.Visibility != Visibility.Visible)
                    {
                        MWPStatusPopup.Close();
                        return;
                    }

                    PositionStatusPopup(BtnHiddenEmailStatus, 5);
                    break;
                case StatusPopup.Mode.Deleted:
                    if (StkPnlDeleteStatus.Visibility != Visibility.Visible)
                    {
                        MWPStatusPopup.Close();
                        return;
                    }

                    PositionStatusPopup(BtnDeleteStatus, 0);
                    break;
            }
        }

        void MWPStatusPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the mouse is over the popup, the timer is stopped so the popup stays open.
            statusPopupTimer.Stop();
        }

        void MWPStatusPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the popup restarts the close timer with StatusPopupMouseLeaveInterval
            // instead of the normal interval.
            StartStatusPopupTimer(StatusPopupMouseLeaveInterval);
        }

        void DataRow_MouseEnter(object sender, MouseEventArgs e)
        {
            // While multiSelected is set, hover is not tracked and CurrentDataRowIndex keeps its
            // last value.
            if (multiSelected == false)
            {
                if (sender is Xceed.Wpf.DataGrid.DataRow)
                {
                    Xceed.Wpf.DataGrid.DataRow row = sender as Xceed.Wpf.DataGrid.DataRow;

                    if (row != null)
                    {
                        // IndexOf gives -1 if the row's item is not found in the grid's items. The
                        // Click handlers treat -1 as "no hovered row" and keep the existing
                        // selection.
                        CurrentDataRowIndex = this.dataGrid.Items.IndexOf(row.DataContext);
                    }
                }
            }
        }
        void DataRow_MouseLeave(object sender, MouseEventArgs e)
        {
            // -1 tells the checkbox Click handlers that no row is hovered.
            CurrentDataRowIndex = -1;
        }

        public void UpdateSemiboldControls()
        {
            // Only the preview pane is updated.

            if (MWPMailPreview != null)
            {
                // If no preview pane exists, nothing is updated.
                MWPMailPreview.UpdateSemiboldControls();
            }
        }
        void HeaderTitle_Loaded(object sender, RoutedEventArgs e)
        {
            //store the headers when loaded

            if ((headerTextblocks != null) && (sender is TextBlock))
            {
                // Each header TextBlock is added to headerTextblocks as it loads. Nothing is
                // stored while that list is null.
                headerTextblocks.Add((sender as TextBlock));
            }
        }

        void stkpnlStatus_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is StackPanel)
            {
                StackPanel stkpnlStatus = sender as StackPanel;
                Grid grdStatus = null; ;

                if ((stkpnlStatus != null) && (stkpnlStatus.Children != null) && (stkpnlStatus.Children.Count > 0))
                {
                    // Only direct children are scanned. On hover, the child grid named grdStatus
                    // is hidden and grdActions is shown, so the status display swaps for the
                    // action buttons; other children are untouched.
                    for (int i = 0; i < stkpnlStatus.Children.Count; i++)
                    {
                        if (stkpnlStatus.Children[i] is Grid)
                        {
                            grdStatus = null;
                            grdStatus = stkpnlStatus.Children[i] as Grid;

                            if (grdStatus != null)
                            {
                                if (grdStatus.Name == "grdStatus")
                                {
                                    grdStatus.Visibility = Visibility.Collapsed;
                                }

                                if (grdStatus.Name == "grdActions")
                                {
                                    grdStatus.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }
                }
            }
        }

        void stkpnlStatus_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is StackPanel)
            {
                StackPanel stkpnlStatus = sender as StackPanel;
                Grid grdStatus = null; ;
                StackPanel stkpnlBusy = null;

                if (stkpnlStatus != null)
                {
                    if (stkpnlStatus.Tag != null)
                    {
                        string currentBusy = stkpnlStatus.Tag as string;
                        // A Tag of "1" is set by stkpnlBusy_MouseEnter when it swapped the busy
                        // panel out for this one. In that case, leaving restores the busy view
                        // instead of the normal status view.
                        if ((currentBusy != null)&&(currentBusy == "1"))
                        {
                            if (stkpnlStatus.Parent != null)
                            {
                                if (stkpnlStatus.Parent is Grid)
                                {
                                    grdStatus = stkpnlStatus.Parent as Grid;

                                    if ((grdStatus!=null) && (grdStatus.Children.Count > 0))
                                    {
                                        // The busy panel is looked up by name among the siblings
                                        // in the parent Grid, and the first child named stkpnlBusy
                                        // is used.
                                        for (int i = 0; i < grdStatus.Children.Count; i++)
                                        {
                                            if(grdStatus.Children[i] is StackPanel)
                                            {
                                                if ((grdStatus.Children[i] as StackPanel).Name == "stkpnlBusy")
                                                {
                                                    stkpnlBusy = grdStatus.Children[i] as StackPanel;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            // If no busy sibling is found, this panel stays as it is, but the Tag
                            // is still cleared.
                            if (stkpnlBusy != null)
                            {
                                stkpnlStatus.Visibility = System.Windows.Visibility.Collapsed;
                                stkpnlBusy.Visibility = System.Windows.Visibility.Visible;
                            }

                            // Clearing the Tag means the next mouse leave does the normal
                            // status/actions swap.
                            stkpnlStatus.Tag = null;

                            return;
                        }

                    }

                    // A normal leave reverses stkpnlStatus_MouseEnter: grdStatus is shown again
                    // and grdActions is hidden.
                    if ((stkpnlStatus.Children != null) && (stkpnlStatus.Children.Count > 0))
                    {
                        for (int i = 0; i < stkpnlStatus.Children.Count; i++)
                        {
                            if (stkpnlStatus.Children[i] is Grid)
                            {
                                grdStatus = null;
                                grdStatus = stkpnlStatus.Children[i] as Grid;

                                if (grdStatus != null)
                                {
                                    if (grdStatus.Name == "grdStatus")
                                    {
                                        grdStatus.Visibility = Visibility.Visible;
                                    }

                                    if (grdStatus.Name == "grdActions")
                                    {
                                        grdStatus.Visibility = Visibility.Collapsed;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        void rectSpam_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle)
            {
                Rectangle rect = sender as Rectangle;
                string s = rect.Tag.ToString();
                if (s != null)
                {
                    // The Tag works as a toggle. On "0", the selection is marked spam and the Tag
                    // becomes "1". On any other value, the selection goes back to undetermined and
                    // the Tag becomes "0". The preview's evaluation is refreshed in both cases.
                    if (s == "0")
                    {
                        MarkSelectedAsSpam();
                        MWPMailPreview.RefreshEvaluation();

                        rect.Tag = "1";
                    }
                    else
                    {
                        MarkSelectedAsUndetermined();
                        MWPMailPreview.RefreshEvaluation();
                        rect.Tag = "0";
                    }
                }
            }
        }

        void rectGood_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike rectSpam_PreviewMouseDown, this handler marks the press handled before
            // acting.
            e.Handled = true;

            if (sender is Rectangle)
            {
                Rectangle rect = sender as Rectangle;
                string s = rect.Tag.ToString();
                if (s != null)
                {
                    // This uses the same "0"/"1" toggle as the spam rectangle: "0" marks the
                    // selection good, and anything else returns it to undetermined.
                    if (s == "0")
                    {
                        MarkSelectedAsGood(null);

                        rect.Tag = "1";
                    }
                    else
                    {
                        MarkSelectedAsUndetermined();
                        rect.Tag = "0";
                    }
                }
            }
        }

        void stkpnlBusy_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is StackPanel)
            {

                StackPanel stkpnlBusy = sender as StackPanel;
                ProgressBar progressBar = null;

                if (stkpnlBusy != null)
                {

                    // The range is set only when the panel becomes visible; hiding the panel
                    // leaves the range unchanged.
                    if (stkpnlBusy.Visibility == System.Windows.Visibility.Visible)
                    {
                        if ((stkpnlBusy.Children != null) && (stkpnlBusy.Children.Count > 0))
                        {
                            // Only the first ProgressBar child of the busy panel is used.
                            for (int i = 0; i < stkpnlBusy.Children.Count; i++)
                            {
                                if (stkpnlBusy.Children[i] is ProgressBar)
                                {
                                    progressBar = null;
                                    progressBar = stkpnlBusy.Children[i] as ProgressBar;
                                    break;
                                }
                            }
                        }

                        // The full range runs from the spam threshold to the good threshold.
                        // pbBusy_ValueChanged narrows it to one side once a non-zero value
                        // arrives.
                        progressBar.Minimum = FilterWeights.SpamThreshold;
                        progressBar.Maximum = FilterWeights.GoodThreshold;
                    }
                }
            }
        }


        void pbBusy_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ProgressBar progressBar = sender as ProgressBar;

            if (progressBar != null)
            {

                // A value of exactly zero gets the undetermined colours and keeps the current
                // range.
                if (e.NewValue == 0)
                {
                    progressBar.Foreground = GridColours.SelectedUndeterminedBrush;
                    progressBar.BorderBrush = GridColours.SelectedUndeterminedBrush;
                }
                else if (e.NewValue < 0)
                {
                    // A negative value narrows the range to run from SpamThreshold up to 0 and
                    // uses the spam colours.
                    progressBar.Minimum = FilterWeights.SpamThreshold;
                    progressBar.Maximum = 0;
                    progressBar.Foreground = GridColours.SelectedSpamBrush;
                    progressBar.BorderBrush = GridColours.SelectedSpamBrush;
                }
                else if (e.NewValue > 0)
                {
                    // A positive value narrows the range to run from 0 up to GoodThreshold and
                    // uses the good colours.
                    progressBar.Minimum = 0;
                    progressBar.Maximum = FilterWeights.GoodThreshold;
                    progressBar.Foreground = GridColours.SelectedGoodBrush;
                    progressBar.BorderBrush = GridColours.SelectedGoodBrush;
                }

                //change the colour of the rectangle		
                if (progressBar.Parent != null)
                {
                    // The first Rectangle child of the bar's parent StackPanel is filled with the
                    // bar's border brush, so that rectangle shows the same colour as the bar.
                    if (progressBar.Parent is StackPanel)
                    {
                        StackPanel stkpnlStatus = progressBar.Parent as StackPanel;
                        Rectangle middleBarRectangle = null;

                        if ((stkpnlStatus != null) && (stkpnlStatus.Children != null) && (stkpnlStatus.Children.Count > 0))
                        {
                            for (int i = 0; i < stkpnlStatus.Children.Count; i++)
                            {
                                if (stkpnlStatus.Children[i] is Rectangle)
                                {
                                    middleBarRectangle = null;
                                    middleBarRectangle = stkpnlStatus.Children[i] as Rectangle;
                                    break;
                                }
                            }
                        }

                        if (middleBarRectangle != null)
                        {
                            middleBarRectangle.Fill = progressBar.BorderBrush;
                        }
                    }
                }
            }
        }
        void stkpnlBusy_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is StackPanel)
            {

                StackPanel stkpnlBusy = sender as StackPanel;
                Grid grdParent = null;
                StackPanel stkpnlStatus = null;
                Grid grdActions = null;
                ActionToggle actionToggle = null;

                // Hovering the busy panel finds its sibling stkpnlStatus in the same parent Grid,
                // then looks inside it for grdActions and actionToggleStatus.
                if ((stkpnlBusy != null) && (stkpnlBusy.Parent != null) && (stkpnlBusy.Parent is Grid))
                {
                    grdParent = stkpnlBusy.Parent as Grid;

                    if (grdParent != null)
                    {
                        for (int i = 0; i < grdParent.Children.Count; i++)
                        {
                            if ((grdParent.Children[i] is StackPanel) && ((grdParent.Children[i] as StackPanel).Name == "stkpnlStatus"))
                            {
                                stkpnlStatus = grdParent.Children[i] as StackPanel;
                                break;
                            }
                        }
                    }

                    if (stkpnlStatus != null && stkpnlStatus.Children.Count > 0)
                    {
                        // This loop does not stop at the first match, so if several children share
                        // a name, the last one found is used.
                        for (int i = 0; i < stkpnlStatus.Children.Count; i++)
                        {
                            if ((stkpnlStatus.Children[i] is Grid) && ((stkpnlStatus.Children[i] as Grid).Name == "grdActions"))
                            {
                                grdActions = stkpnlStatus.Children[i] as Grid;
                            }

                            if ((stkpnlStatus.Children[i] is ActionToggle) && ((stkpnlStatus.Children[i] as ActionToggle).Name == "actionToggleStatus"))
                            {
                                actionToggle = stkpnlStatus.Children[i] as ActionToggle;
                            }
                        }
                    }

                    // Nothing changes unless both the status panel and its actions grid were
                    // found.
                    if (grdActions != null && stkpnlStatus != null)
                    {
                        // The "1" Tag tells stkpnlStatus_MouseLeave to put the busy panel back
                        // when the mouse leaves.
                        stkpnlStatus.Tag = "1";
                        stkpnlStatus.Visibility = System.Windows.Visibility.Visible;
                        grdActions.Visibility = System.Windows.Visibility.Visible;

                        if (actionToggle != null)
                        {
                            actionToggle.Visibility = System.Windows.Visibility.Visible;
                        }

                        stkpnlBusy.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
        }

        void stkpnlStatus_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is StackPanel)
            {

                StackPanel stkpnlStatus = sender as StackPanel;
                ProgressBar progressBar = null;

                if (stkpnlStatus != null)
                {
                    // Only the first ProgressBar child is resized.
                    for (int i = 0; i < stkpnlStatus.Children.Count; i++)
                    {
                        if (stkpnlStatus.Children[i] is ProgressBar)
                        {
                            progressBar = stkpnlStatus.Children[i] as ProgressBar;
                            break;
                        }
                    }
                }

                if (progressBar != null)
                {
                    // This uses the panel's Width property, not ActualWidth. When Width is unset
                    // it is NaN, and the bar then sizes automatically.
                    progressBar.Width = stkpnlStatus.Width;
                }
            }
        }

        void pbBusy_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ProgressBar)
            {

                ProgressBar progressBar = sender as ProgressBar;

                if (progressBar != null)
                {


                    // A bar starts in the undetermined colours until pbBusy_ValueChanged recolours
                    // it.
                    progressBar.Foreground = GridColours.SelectedUndeterminedBrush;
                    progressBar.BorderBrush = GridColours.SelectedUndeterminedBrush;
                }
            }
        }

        void txtblkFrom_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;
            if (textBlock != null)
            {
                if (textBlock.TextTrimming != TextTrimming.None)
                {
                    // Text counts as trimmed when its desired width is more than 0.5 wider than
                    // the space it got. For example, an ActualWidth of 120 with a desired width of
                    // 121 shows the tooltip; a desired width of 120.3 does not.
                    bool isEllipsisActive = textBlock.ActualWidth < textBlock.DesiredSize.Width - 0.5;

                    //make a bit easier on the eye
                    textBlock.SetCurrentValue(FrameworkElement.ToolTipProperty, isEllipsisActive ? textBlock.Text : null);
                }

            }
        }

        void TxtBlkContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;
            if (textBlock != null)
            {
                if (textBlock.TextTrimming != TextTrimming.None)
                {
                    // This uses a tolerance of 1 instead of 0.5 and assigns ToolTip directly,
                    // which replaces any binding on it.
                    bool isEllipsisActive = textBlock.ActualWidth < textBlock.DesiredSize.Width - 1;

                    //make a bit easier on the eye
                    textBlock.ToolTip = isEllipsisActive ? textBlock.Text : null;
                }

            }
        }

        void btnGood_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // The handler acts only when the sender is a Rectangle, and then uses the same "0"/"1"
            // Tag toggle as rectGood_PreviewMouseDown.
            if (sender is Rectangle)
            {
                Rectangle rect = sender as Rectangle;
                string s = rect.Tag.ToString();
                if (s != null)
                {
                    if (s == "0")
                    {
                        MarkSelectedAsGood(null);

                        rect.Tag = "1";
                    }
                    else
                    {
                        MarkSelectedAsUndetermined();
                        rect.Tag = "0";
                    }
                }
            }
        }

        void GroupHeaderControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is GroupHeaderControl)
            {
                var xceedGroup = (sender as GroupHeaderControl).Group;
                // A header with no Group has nothing to restore.
                if (xceedGroup == null) return;

                var groupHeaderControl = (GroupHeaderControl)sender;

                // Defer the check to ensure the Group metadata is fully initialized
                groupHeaderControl.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // When no paths are saved, the header keeps its default expansion.
                    if (_savedCollapsedGroupPaths != null && _savedCollapsedGroupPaths.Count > 0)
                    {
                        // Build the group path using the Group object itself
                        string groupPath = BuildGroupPath(xceedGroup);
                        if (!string.IsNullOrEmpty(groupPath) && _savedCollapsedGroupPaths.Contains(groupPath))
                        {
                            // Collapse the group if it was saved as collapsed
                            xceedGroup.IsExpanded = false;
                        }
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private string BuildGroupPath(Group group)
        {
            // A null group gives an empty path, which callers treat as "no path".
            if (group == null)
                return string.Empty;

            var pathSegments = new List<string>();

            // Collect path segments of parent groups
            if (group.ParentGroups != null)
            {
                // The parent group values come first, in the order ParentGroups lists them,
                // followed by this group's own value. For example, "Friends" and "Unread" give
                // "Friends\Unread". A level whose value is null is left out.
                foreach (var parentGroup in group.ParentGroups)
                {
                    if (parentGroup != null && parentGroup.Value != null)
                    {
                        pathSegments.Add(parentGroup.Value.ToString());
                    }
                }
            }

            // Add the current group's value
            if (group.Value != null)
            {
                pathSegments.Add(group.Value.ToString());
            }

            // Return the full path as a string, e.g., "ParentGroup\CurrentGroup"
            return string.Join("\\", pathSegments);
        }

        public void ClearCollapsedGroupPaths()
        {
            // After this, headers that load later are no longer collapsed by saved state.
            this._savedCollapsedGroupPaths.Clear();
        }

        public void HandleGroupCollapsed(RoutedEventArgs e)
        {
            if (e is GroupExpansionChangedEventArgs groupExpansionChangedEventArgs && groupExpansionChangedEventArgs.Group != null)
            {
                string groupPath = BuildGroupPath(groupExpansionChangedEventArgs.Group);
                if (!string.IsNullOrEmpty(groupPath))
                {
                    // Each group the user collapses is recorded by its path, so
                    // GroupHeaderControl_Loaded can collapse it again when its header reloads.
                    this._savedCollapsedGroupPaths.Add(groupPath);
                }
            }
        }

        public void HandleGroupExpanded(RoutedEventArgs e)
        {
            if (e is GroupExpansionChangedEventArgs groupExpansionChangedEventArgs && groupExpansionChangedEventArgs.Group != null)
            {
                string groupPath = BuildGroupPath(groupExpansionChangedEventArgs.Group);
                if (!string.IsNullOrEmpty(groupPath))
                {
                    // Expanding a group removes its path, so it stays expanded when its header
                    // reloads.
                    this._savedCollapsedGroupPaths.Remove(groupPath);
                }
            }
        }
    }
}
