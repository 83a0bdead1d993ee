/*
 * Builds a vertical list with one framed summary per email account. LoadAccounts clears the stack
 * panel, then wraps a filled AccountDescription for each account in a styled group box headed by
 * the account name in capitals. It strips the description's border and its inner grid margin so
 * the details sit flush inside the group box. BindToLanguageFile sets the header label, and the
 * constructor does not call it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
    public partial class AccountSummary : UserControl
    {
        public AccountSummary()
        {
            this.InitializeComponent();
        }

        public void LoadAccounts(List<EmailAccount> accounts)
        {
            // Clearing first lets the method be called again without duplicating entries; an empty
            // list leaves the panel empty.
            StkPnlAccounts.Children.Clear();
            foreach (EmailAccount account in accounts)
            {
                GroupBox groupBox = new GroupBox();
                groupBox.Style = this.FindResource("GroupBoxStyle2") as Style;
                groupBox.Margin = new Thickness(25, 25, 25, 25);

                TextBlock header = new TextBlock();
                header.FontWeight = FontWeights.SemiBold;
                header.Text = account.AccountName.ToUpper();
                groupBox.Header = header;

                AccountDescription accountDescription = new AccountDescription();
                accountDescription.FillAccountDetails(account);
                accountDescription.border.BorderThickness = new Thickness(0);
                // Only LayoutRoot's first child is inspected; if that child is not a Grid, its
                // margin is left unchanged.
                if (accountDescription.LayoutRoot.Children[0] is System.Windows.Controls.Grid)
                {
                    System.Windows.Controls.Grid grid = accountDescription.LayoutRoot.Children[0] as System.Windows.Controls.Grid;
                    if (grid != null)
                    {
                        grid.Margin = new Thickness(0);
                    }
                }

                // Remove extra margin on grid
                
                groupBox.Content = accountDescription;

                StkPnlAccounts.Children.Add(groupBox);
            }
        }

        public void BindToLanguageFile()
        {
            LblHeader.Content = App.FindLanguageString("Language/AccountWizard/AccountSummary/Header");
        }
    }
}
