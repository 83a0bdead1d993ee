namespace MWP_API
{
    /// <summary>
    /// How the engine logs in to a server. The numbers are the ones the settings pages cast.
    /// </summary>
    public enum eLoginType
    {
        eLogin = 0,
        cncPop3Smtp = 5,
        eNTLM = 7,
        eCramMD5 = 8,
        eTLS = 9,
        cncSmtpOnly = 10
    }

    public enum eSSLmode
    {
        eNoSSL = 0,
        eImplicitSSL = 1
    }

    public enum eRecycleBinAction
    {
        PurgeWhitelist,
        PurgeBlacklist
    }

    public enum eNotifyEventId
    {
        FilterComplete
    }

    public enum eFilterTest
    {
        RegEx = 32
    }
}
