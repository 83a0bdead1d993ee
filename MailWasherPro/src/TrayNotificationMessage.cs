namespace MailWasherPro
{
    /// <summary>
    /// One new message in the tray notification list. Uid identifies the message when the item is
    /// clicked; the list shows Text.
    /// </summary>
    public class TrayNotificationMessage
    {
        public string Uid { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
