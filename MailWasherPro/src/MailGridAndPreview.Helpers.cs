using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Xceed.Wpf.DataGrid;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// Members the other pieces of MailGridAndPreview call that none of them holds.
    /// </summary>
    public partial class MailGridAndPreview
    {
        /// <summary>
        /// True while a multi-select marking runs on its worker (between the Reset and Set of
        /// allowMultiSelectEvent).
        /// </summary>
        private bool IsMultiselecting
        {
            get { return !allowMultiSelectEvent.WaitOne(0); }
        }

        /// <summary>
        /// Sets the control's cursor from any thread; null restores the default.
        /// </summary>
        private void XThreadSetCursor(Cursor cursor)
        {
            if (Dispatcher.CheckAccess())
            {
                Cursor = cursor;
            }
            else if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.Invoke(new Action(() => Cursor = cursor));
            }
        }

        /// <summary>
        /// Gives the sidebar column back its automatic width (the hidden and narrow sidebar
        /// states); only the expanded state has a set width.
        /// </summary>
        private void ResetSidebarColumnWidth()
        {
            ClmDefSidebar.Width = GridLength.Auto;
        }

        /// <summary>
        /// Applies the saved preview ratio to the vertical layout: the preview column takes that
        /// share of the width it splits with the grid's star column.
        /// </summary>
        private void UpdateVerticalPreviewRatio()
        {
            if (previewRowRatio < 1)
            {
                ClmDefPreview.Width = new GridLength(previewRowRatio / (1 - previewRowRatio), GridUnitType.Star);
            }
        }

        /// <summary>
        /// Puts the "sort by" text, followed by the column title, on each sortable column header.
        /// </summary>
        private void RefreshSortByToolTips()
        {
            foreach (var column in dataGrid.Columns)
            {
                Rectangle icon;
                if (column is Column col && columnSortIcons.TryGetValue(col.FieldName, out icon))
                {
                    FrameworkElement header = (icon.Parent as FrameworkElement) ?? icon;
                    header.ToolTip = sortByText + " " + col.Title;
                }
            }
        }

        private void QuickReplyToSelectedEmail()
        {
            EmailDataSet.EmailTableRow row = SelectedEmailRow();
            if (row != null)
            {
                string address = row.IsFromNull() ? null : EmailDataSet.ExtractSenderEmail(row.From);
                OpenMailTo(address, "Re: ", row);
            }
        }

        private void QuickForwardSelectedEmail()
        {
            EmailDataSet.EmailTableRow row = SelectedEmailRow();
            if (row != null)
            {
                OpenMailTo(null, "Fw: ", row);
            }
        }

        private EmailDataSet.EmailTableRow SelectedEmailRow()
        {
            DataRowView drv = dataGrid.SelectedItem as DataRowView;
            EmailDataSet.EmailTableRow row = drv == null ? dataGrid.SelectedItem as EmailDataSet.EmailTableRow : drv.Row as EmailDataSet.EmailTableRow;
            return row != null && row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted ? row : null;
        }

        /// <summary>
        /// Opens a new message in the user's mail program, to the given address, with the row's
        /// subject after the prefix.
        /// </summary>
        private static void OpenMailTo(string address, string subjectPrefix, EmailDataSet.EmailTableRow row)
        {
            string subject = subjectPrefix + (row.IsSubjectNull() ? string.Empty : row.Subject);
            try
            {
                Process.Start("mailto:" + address + "?subject=" + Uri.EscapeDataString(subject));
            }
            catch (Exception ex)
            {
                App.LogExceptionError(ex);
            }
        }

        private void ColumnManagerRow_Initialized(object sender, EventArgs e)
        {
            columnManagerRow = sender as ColumnManagerRow;
        }

        /// <summary>
        /// Registers a header's sort icon under its column's field name (carried in Tag, which is
        /// then cleared for the sort direction).
        /// </summary>
        private void RectSortIcon_Initialized(object sender, EventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            string fieldName = rect != null ? rect.Tag as string : null;
            if (!string.IsNullOrEmpty(fieldName))
            {
                columnSortIcons[fieldName] = rect;
                rect.Tag = null;
            }
        }

        private void ChkBxToggleDeleteHeader_Loaded(object sender, RoutedEventArgs e)
        {
            chkBxToggleDeleteHeader = sender as CheckBox;
        }

        private void ChkBxToggleDeleteHeader_Click(object sender, RoutedEventArgs e)
        {
            DeleteAll(chkBxToggleDeleteHeader.IsChecked == true);
        }

        private void BtnHiddenEmailStatus_Click(object sender, RoutedEventArgs e)
        {
            int count;
            if (int.TryParse(TxtBxHiddenEmailCount.Text, out count))
            {
                OpenStatusPopupHiddenEmails(count);
            }
        }
    }
}
