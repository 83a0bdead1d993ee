namespace MailWasherPro
{
    /// <summary>
    /// The inbox display setting that keeps messages out of the HTML view: set by the inbox
    /// display page when its settings are applied.
    /// </summary>
    public static class FriendView
    {
        private static bool disableHTMLViewMode;

        public static void SetDisableHTMLViewMode(bool disable)
        {
            disableHTMLViewMode = disable;
        }

        public static bool GetDisableHTMLViewMode()
        {
            return disableHTMLViewMode;
        }
    }
}
