using System;
using System.Windows.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// Runs a call on the main UI thread (App.MainDispatcher) and waits for it. A caller already
    /// on that thread, or running before the dispatcher exists, makes the call directly; once the
    /// dispatcher is shutting down the call is dropped.
    /// </summary>
    public static class MWPXThreadUtils
    {
        public static void XThreadNoArgsInvoke(MWPEventDelegates.XThreadNoArgsDelegate method)
        {
            Invoke(() => method());
        }

        public static void XThreadOneArgInvoke(MWPEventDelegates.XThreadOneArgDelegate method, object arg)
        {
            Invoke(() => method(arg));
        }

        public static void XThreadOneArgInvokeGeneric<T>(Action<T> method, T arg)
        {
            Invoke(() => method(arg));
        }

        public static void XThreadTwoArgsInvokeGeneric<T1, T2>(MWPEventDelegates.TwoArgsGeneric<T1, T2> method, T1 arg1, T2 arg2)
        {
            Invoke(() => method(arg1, arg2));
        }

        private static void Invoke(Action call)
        {
            Dispatcher dispatcher = App.MainDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                call();
            }
            else if (!dispatcher.HasShutdownStarted)
            {
                dispatcher.Invoke(call);
            }
        }
    }
}
