/*
 * Overridable callbacks whose empty bodies let a derived class override only the ones it needs.
 * The engine calls them from its start and mail threads and from the watchdog timer, so an
 * override that touches the user interface has to marshal the call itself.
 */
using System;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// The callbacks the engine reports through. Each does nothing here; the program derives from
    /// this class and hands the instance to MWPapi. The engine calls them from its own threads.
    /// </summary>
    public class MWPevents
    {
        public MWPevents()
        {
        }

        public virtual void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string actionID, string message) { }
        /// <summary>
        /// Raised at most once for each mail operation, right after its token is cancelled. seconds
        /// is the idle time, at least that operation's timeout, so 120 or more for a timeout of
        /// 120.
        /// </summary>
        public virtual void OnWatchDogTimeout(object sender, int seconds) { }
        /// <summary>
        /// Raised every second after Start, even when idle; state is true while any mail operation
        /// is registered.
        /// </summary>
        public virtual void OnWatchDogTick(object sender, bool state) { }
        /// <summary>
        /// readyTimeSpan is measured from the Start call, so it includes the database check and the
        /// cache purge.
        /// </summary>
        public virtual void OnServerReady(object sender, TimeSpan readyTimeSpan) { }
        public virtual void OnWashDone(object sender, MWPwashDoneEventArgs e) { }
        public virtual void OnRBL_Email(object sender, RBL_EventArgs e) { }
        public virtual void OnFirstAlertEmail(object sender, FirstAlertEventArgs e) { }
        public virtual void OnFetchEmail(object sender, FetchMailEventArgs e) { }
        /// <summary>
        /// Gets any exception that escapes work run on an engine thread; that thread then ends
        /// without resuming the work.
        /// </summary>
        public virtual void OnException(object sender, MWPexceptionEventArgs e) { }
        public virtual void OnMessage(object sender, MWPmessageEventArgs e) { }
        public virtual void OnDeleteEmail(object sender, DeleteMailEventArgs e) { }
        public virtual void OnWashedEmail(object sender, WashedMailEventArgs e) { }
        public virtual void OnRegExEmail(object sender, RegExEventArgs e) { }
        public virtual void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { }
        public virtual void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e) { }
        public virtual void OnNotify(object sender, MWPnotifyEventArgs e) { }
        public virtual void OnSentEmail(object sender, MWPsentMailEventArgs e) { }
        public virtual void OnSendDone(object sender, MWPsendDoneEventArgs e) { }
    }
}
