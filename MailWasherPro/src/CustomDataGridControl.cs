/*
 * Data grid that contains failures in its own selection and key handling. An exception from the
 * base selection-change logic is logged in full and reported through SelectionException. An
 * exception from key handling is logged by its message only and then dropped. Automation peers are
 * created only when automation clients are present and automation isn't disabled for performance.
 */
using System;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using Xceed.Wpf.DataGrid;

namespace MailWasherPro
{
    public class CustomDataGridControl : DataGridControl
    {
        public event MWPEventDelegates.NoArgEventDelegate SelectionException;

        protected override void OnSelectionChanged(DataGridSelectionChangedEventArgs e)
        {
            try
            {
                base.OnSelectionChanged(e);
            }
            catch (Exception ex)
            {
                App.LogError("Selection change exception occurred");
                App.LogExceptionError(ex);
                if (SelectionException != null)
                    SelectionException(this);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                return;
            }
            catch (Exception ex)
            {
                App.LogError("Key down exception occurred");
                App.LogError(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Returning null means no automation peer is created for the grid, so automation clients
        /// see no grid structure.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            if (App.HasAutomationClients && !Performance.DisableAutomation)
            {
                return base.OnCreateAutomationPeer();
            }
            return null;
        }
    }
}
