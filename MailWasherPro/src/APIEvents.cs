/*
 * Forwards notifications from the MWP_API base type MWPevents to the rest of the application as
 * ordinary .NET events. Each overridden On… method raises one matching public event and passes its
 * arguments through unchanged. If no handler is attached, the call does nothing. Most events are
 * raised on whatever thread called the override. Delete and washed notifications are instead
 * marshalled onto App.MainDispatcher, and they are not raised at all when that dispatcher is
 * missing or has begun shutting down.
 */
namespace MailWasherPro
{
    using System;
    using System.Xml;
    using System.Windows;
    using MWP_API;

    /// <summary>
    /// Subscribers attach to the API… events below; the matching On… override is the only place in
    /// this class that raises each of them.
    /// </summary>
    public class APIEvents : MWPevents
    {
        public delegate void MWPexceptionEventHandler(object sender, MWPexceptionEventArgs e);
        public event MWPexceptionEventHandler APIException;

        public delegate void MWPmessageEventHandler(object sender, MWPmessageEventArgs e);
        public event MWPmessageEventHandler APIMessage;

        public delegate void DeleteMailEventHandler(object sender, DeleteMailEventArgs e);
        public event DeleteMailEventHandler APIDelete;

        public delegate void FetchMailEventHandler(object sender, FetchMailEventArgs e);
        public event FetchMailEventHandler APIFetch;

        public delegate void WashedMailEventHandler(object sender, WashedMailEventArgs e);
        public event WashedMailEventHandler APIWashed;

        public delegate void MWPfetchDoneEventHandler(object sender, MWPfetchDoneEventArgs e);
        public event MWPfetchDoneEventHandler APIFetchDone;

        public delegate void MWPdeleteDoneEventHandler(object sender, MWPdeleteDoneEventArgs e);
        public event MWPdeleteDoneEventHandler APIDeleteDone;

        public delegate void MWPnotifyEventHandler(object sender, MWPnotifyEventArgs e);
        public event MWPnotifyEventHandler APINotify;

        public delegate void MWPsentMailEventHandler(object sender, MWPsentMailEventArgs e);
        public event MWPsentMailEventHandler APISent;

        public delegate void MWPsendDoneEventHandler(object sender, MWPsendDoneEventArgs e);
        public event MWPsendDoneEventHandler APISentDone;

        public delegate void MWPwashDoneEventHandler(object sender, MWPwashDoneEventArgs e);
        public event MWPwashDoneEventHandler APIWashDone;


        public delegate void MWPRBLEventHandler(object sender, RBL_EventArgs e);
        public event MWPRBLEventHandler APIRBLCheck;

        public delegate void MWPFirstAlertEventHandler(object sender, FirstAlertEventArgs e);
        public event MWPFirstAlertEventHandler APIFirstAlertCheck;

        /// <summary>
        /// Server-ready handlers receive the TimeSpan directly as their second parameter rather
        /// than wrapped in an EventArgs object.
        /// </summary>
        public delegate void MWPServerReadyEventHandler(object sender, TimeSpan readyTimeSpan);
        public event MWPServerReadyEventHandler APIServerReady;

        /// <summary>
        /// The watchdog events use delegate types from MWPEventDelegates instead of ones declared
        /// here; Tick passes a bool state and Timeout an int count of seconds.
        /// </summary>
        public event MWPEventDelegates.BooleanEventDelegate APIWatchDogTick;
        public event MWPEventDelegates.IntEventDelegate APIWatchDogTimeout;

        public delegate void MWPRegExEventHandler(object sender, RegExEventArgs e);
        public event MWPRegExEventHandler APIRegExFilter;

        /// <summary>
        /// The upgrade notification passes the XmlDocument, action id and message as separate
        /// parameters, not as an EventArgs object.
        /// </summary>
        public delegate void MWPDatabaseUpgradeHandler(object sender, XmlDocument doc, string actionID, string message);
        public event MWPDatabaseUpgradeHandler APIDatabaseUpgrade;

        /// <summary>
        /// Only runs the base constructor; every event starts with no handlers.
        /// </summary>
        public APIEvents() : base()
        {
        }

        public override void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string actionID, string message)
        {
            // The null check skips the call when nothing is subscribed, which would otherwise
            // throw a NullReferenceException; the same pattern guards every override below.
            if (APIDatabaseUpgrade != null) APIDatabaseUpgrade(sender, doc, actionID, message);
        }

        public override void OnWatchDogTimeout(object sender, int seconds)
        {
            if (APIWatchDogTimeout != null) APIWatchDogTimeout(sender, seconds);
        }

        public override void OnWatchDogTick(object sender, bool state)
        {
            if (APIWatchDogTick != null) APIWatchDogTick(sender, state);
        }

        public override void OnServerReady(object sender, TimeSpan ReadyTimeSpan)
        {
            if (APIServerReady != null) APIServerReady(sender, ReadyTimeSpan);
        }

        public override void OnWashDone(object sender, MWPwashDoneEventArgs e)
        {
            if (APIWashDone != null) APIWashDone(sender, e);
        }

        public override void OnRBL_Email(object sender, RBL_EventArgs e)
        {
            if (APIRBLCheck != null) APIRBLCheck(sender, e);
        }

        public override void OnFirstAlertEmail(object sender, FirstAlertEventArgs e)
        {
            if (APIFirstAlertCheck != null) APIFirstAlertCheck(sender, e);
        }

        public override void OnFetchEmail(object sender, FetchMailEventArgs e)
        {
            if (APIFetch != null) APIFetch(sender, e);
        }

        /// <summary>
        /// Raised synchronously on the thread that called OnException, so a handler that updates
        /// WPF controls must marshal to the UI thread itself.
        /// </summary>
        public override void OnException(object sender, MWPexceptionEventArgs e)
        {
            if (APIException != null) APIException(sender, e);
        }

        public override void OnMessage(object sender, MWPmessageEventArgs e)
        {
            if (APIMessage != null) APIMessage(sender, e);
        }

        public override void OnDeleteEmail(object sender, DeleteMailEventArgs e)
        {
            // Handlers run on the UI thread through Dispatcher.Invoke, which blocks the caller
            // until they return, so they may touch WPF controls directly.
            if (APIDelete != null)
            {
                // When the dispatcher is null or shutdown has started, the event is silently not
                // raised.
                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
                {
                    App.MainDispatcher.Invoke((Action)(() =>
                    {
                        APIDelete(sender, e);
                    }));
                }
            }
        }

        public override void OnWashedEmail(object sender, WashedMailEventArgs e)
        {
            // Same UI-thread marshalling and shutdown guard as OnDeleteEmail.
            if (APIWashed != null)
            {
                if (App.MainDispatcher != null && !App.MainDispatcher.HasShutdownStarted)
                {
                    App.MainDispatcher.Invoke((Action)(() =>
                    {
                        APIWashed(sender, e);
                    }));
                }
            }
        }

        /// <summary>
        /// Unlike the delete and washed events, the regex filter event runs on the caller's thread.
        /// </summary>
        public override void OnRegExEmail(object sender, RegExEventArgs e)
        {
            if (APIRegExFilter != null) APIRegExFilter(sender, e);
        }

        public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e)
        {
            if (APIFetchDone != null) APIFetchDone(sender, e);
        }

        public override void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e)
        {
            if (APIDeleteDone != null) APIDeleteDone(sender, e);
        }

        public override void OnNotify(object sender, MWPnotifyEventArgs e)
        {
            if (APINotify != null) APINotify(sender, e);
        }

        public override void OnSentEmail(object sender, MWPsentMailEventArgs e)
        {
            if (APISent != null) APISent(sender, e);
        }

        public override void OnSendDone(object sender, MWPsendDoneEventArgs e)
        {
            if (APISentDone != null) APISentDone(sender, e);
        }
    }
}
