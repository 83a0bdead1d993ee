namespace MailWasherPro
{
    /// <summary>
    /// The ratings of the spam tools as the spam ratings page sets them (these are its defaults),
    /// and the totals at which a message counts as good or spam, the engine's thresholds.
    /// </summary>
    public static class FilterWeights
    {
        public static int FriendsListWeight { get; set; } = 200;
        public static int BlacklistWeight { get; set; } = -200;
        public static int FirstAlertWeight { get; set; } = -150;
        public static int RBLWeight { get; set; } = -50;
        /// <summary>
        /// The auto-delete rating of the spam ratings page; 0 when auto-delete is off.
        /// </summary>
        public static int AutoDeleteValue { get; set; }

        public static int GoodThreshold
        {
            get { return 50; }
        }

        public static int SpamThreshold
        {
            get { return -50; }
        }
    }
}
