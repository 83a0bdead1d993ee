namespace MailWasherPro
{
    // Kept apart: it needs EmailAccount, the other delegates build without it.
    public static partial class MWPEventDelegates
    {
        public delegate void AccountEventDelegate(object sender, EmailAccount account);
    }
}
