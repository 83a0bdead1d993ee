using System;

namespace MWP_API
{
    /// <summary>
    /// Checking, washing and sending mail (issue 11): declared here so the program compiles;
    /// the bodies are still to be written.
    /// </summary>
    public partial class MWPapi
    {
        /// <summary>
        /// Rates a fetched message through the spam tools (MWPapi.SpamTools.cs): fills its ratings
        /// and flags before OnFetchEmail reports it.
        /// </summary>
        partial void RateMessage(FetchMailEventArgs message);

        /// <summary>
        /// Checks one account on an engine thread: raises OnFetchEmail for each message (its
        /// headers and the first fetchLines lines, kept in the message cache and rated) and then
        /// OnFetchDone. imapFoldersXml is the account's IMAPFolders XML ("" for the inbox only).
        /// </summary>
        public void CheckMail(string accountName, string accountId, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, bool imap, int fetchLines, string imapFoldersXml)
        {
            throw new NotImplementedException("Checking mail (issue 11)");
        }

        /// <summary>
        /// Washes the messages uids of one account on an engine thread: deletes them, or on IMAP
        /// moves them to moveToFolder when one is given, raising OnDeleteEmail / OnWashedEmail for
        /// each and then OnDeleteDone / OnWashDone.
        /// </summary>
        public void WashMail(string accountName, string accountId, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, bool imap, string[] uids, string moveToFolder)
        {
            throw new NotImplementedException("Washing mail (issue 11)");
        }

        /// <summary>Returns the raw IMAP LIST lines as XML, one child of the root each.</summary>
        public string GetIMAPfolders(string accountName, string accountUid, string host, int port, string user, string passwordOrToken,
            eLoginType loginType, eSSLmode sslMode, bool useOAuth, string extra)
        {
            throw new NotImplementedException("IMAP folders (issue 11)");
        }

        public void ClearMessageToSendMailList()
        {
            throw new NotImplementedException("Sending mail (issue 11)");
        }

        public void AddMessageToSendMailList(string listId, string listName, string message)
        {
            throw new NotImplementedException("Sending mail (issue 11)");
        }

        /// <summary>Sends the send list over SMTP on an engine thread, raising OnSentEmail and OnSendDone.</summary>
        public void SendMailList(string listId, string listName, string host, int port, string user, string password,
            eLoginType loginType, eSSLmode sslMode, bool isOAuth, int timeout)
        {
            throw new NotImplementedException("Sending mail (issue 11)");
        }
    }
}
