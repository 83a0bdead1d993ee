namespace MailWasherPro
{
    /// <summary>
    /// The points the spam ratings page (SpamRatings) gives each kind of hit, and the totals at
    /// which a message counts as good or spam; the main window rates each message with them.
    /// AutoDeleteValue is the total at or below which a message is marked for deletion without
    /// asking, 0 when auto delete is off.
    /// </summary>
    public static class FilterWeights
    {
        public static int FriendsListWeight { get; set; } = 200;
        public static int BlacklistWeight { get; set; } = -200;
        public static int FirstAlertWeight { get; set; } = -150;
        public static int RBLWeight { get; set; } = -50;
        public static int AutoDeleteValue { get; set; } = 0;

        public static int SpamThreshold
        {
            get { return -50; }
        }

        public static int GoodThreshold
        {
            get { return 50; }
        }
    }
}
