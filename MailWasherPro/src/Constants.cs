namespace MailWasherPro
{
    public static class Constants
    {
        /// <summary>
        /// A list entry holding this word is an unsubscribe address, not checked as an email address.
        /// </summary>
        public const string UNSUBSCRIBE_KEYWORD = "unsubscribe";
    }
}
