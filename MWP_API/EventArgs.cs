using System;

namespace MWP_API
{
    /// <summary>
    /// One message found on the server during a check: its headers, size, the first lines of its
    /// body and each rating the spam tools gave it (the columns of the inbox row).
    /// </summary>
    public class FetchMailEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string AccountName { get; set; }
        public string Uid { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Received { get; set; }
        public int Size { get; set; }
        public bool Attachment { get; set; }
        public bool IsRead { get; set; }
        /// <summary>The raw header block as the server sent it.</summary>
        public string Headers { get; set; }
        /// <summary>The first lines of the body that were fetched.</summary>
        public string Body { get; set; }
        public string FriendMatch { get; set; }
        public string BlacklistMatch { get; set; }
        public string FilterMatch { get; set; }
        /// <summary>"ip;server", with ";1" added when the result came from the cache.</summary>
        public string RBLHit { get; set; }
        public bool FirstAlertHit { get; set; }
        public int BayesianValue { get; set; }
        /// <summary>XML explaining the learning rating.</summary>
        public string BayesianDebug { get; set; }
    }

    /// <summary>A check of one account has ended.</summary>
    public class MWPfetchDoneEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public int MessageCount { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>A message was deleted from the server.</summary>
    public class DeleteMailEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string Uid { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Deleting the marked messages of one account has ended.</summary>
    public class MWPdeleteDoneEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>A marked message was washed: deleted, or moved to the account's folder on IMAP.</summary>
    public class WashedMailEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string Uid { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>A wash of one account has ended.</summary>
    public class MWPwashDoneEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public int WashedCount { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>One message of a send list was sent (or failed).</summary>
    public class MWPsentMailEventArgs : EventArgs
    {
        public string ListName { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>A send list has been worked through.</summary>
    public class MWPsendDoneEventArgs : EventArgs
    {
        public string ListName { get; set; }
        public int SentCount { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    public class MWPnotifyEventArgs : EventArgs
    {
        public MWPnotifyEventArgs(eNotifyEventId notifyID)
        {
            NotifyID = notifyID;
        }

        public eNotifyEventId NotifyID { get; private set; }
    }

    public class MWPexceptionEventArgs : EventArgs
    {
        public MWPexceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
        public string AccountID { get; set; }
        public string Message { get { return Exception == null ? null : Exception.Message; } }
    }

    public class MWPmessageEventArgs : EventArgs
    {
        public MWPmessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
        public string AccountID { get; set; }
    }

    /// <summary>A relay of a message is listed by a DNS blacklist.</summary>
    public class RBL_EventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string Uid { get; set; }
        public string IP { get; set; }
        public string Server { get; set; }
    }

    /// <summary>A message matched a First Alert entry.</summary>
    public class FirstAlertEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string Uid { get; set; }
        public string Rule { get; set; }
    }

    /// <summary>A message matched a filter.</summary>
    public class RegExEventArgs : EventArgs
    {
        public string AccountID { get; set; }
        public string Uid { get; set; }
        public string FilterName { get; set; }
    }
}
