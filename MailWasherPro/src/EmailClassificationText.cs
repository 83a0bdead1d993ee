namespace MailWasherPro
{
    /// <summary>
    /// The words for a message's classification: the tags of a friends-list or blacklist match
    /// (EmailDataSet.GetRowStatus) and the shown names of "Good", "Spam" and "Undetermined".
    /// </summary>
    public static class EmailClassificationText
    {
        public const string FriendTag = "Friend";
        public const string BlacklistedTag = "Blacklisted";
        /// <summary>
        /// A friends-list entry that need not be an email address.
        /// </summary>
        public const string MagicSubject = "MWP-MAGIC";

        /// <summary>
        /// The language file's name for a classification, or the classification itself.
        /// </summary>
        public static string GetDisplayText(string classification)
        {
            return App.FindLanguageString("Language/MailGrid/Classifications", classification) ?? classification;
        }

        /// <summary>
        /// A rating above zero reads as good, below zero as spam.
        /// </summary>
        public static string GetDisplayTextFromValue(int value)
        {
            return GetDisplayText(value > 0 ? "Good" : value < 0 ? "Spam" : "Undetermined");
        }
    }
}
