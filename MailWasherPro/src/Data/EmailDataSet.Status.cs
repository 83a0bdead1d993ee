namespace MailWasherPro.Data
{
    public partial class EmailDataSet
    {
        /// <summary>
        /// The list a message's sender matched: the friend tag, the blacklist tag, or null when
        /// neither list matched. A friends-list match wins over a blacklist match.
        /// </summary>
        public static string GetRowStatus(EmailTableRow row)
        {
            if (!row.IsFriendMatchNull())
            {
                return EmailClassificationText.FriendTag;
            }
            if (!row.IsBlacklistMatchNull())
            {
                return EmailClassificationText.BlacklistedTag;
            }
            return null;
        }
    }
}
