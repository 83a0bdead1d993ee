namespace MailWasherPro.Data
{
    public partial class EmailDataSet
    {
        /// <summary>
        /// The account with the given ID from the main window's account list, or null.
        /// </summary>
        public static EmailAccount GetAccount(string accountID)
        {
            return MWPMainWindow.FindAccountByUID(accountID);
        }

        public static string GetAccountName(string accountID)
        {
            EmailAccount account = GetAccount(accountID);
            return account != null ? account.AccountName : null;
        }
    }
}
