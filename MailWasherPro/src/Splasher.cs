/*
 * Keeps one shared splash window in a static field: callers assign it through Splash, then
 * ShowSplash and CloseSplash act on it and do nothing while it is null.
 */
using System;
using System.Windows;


namespace MailWasherPro
{
    public static class Splasher
    {
        private static Window mSplash;       
        
        public static Window Splash
        {
            set { mSplash = value;  }
            get { return mSplash; }
        }

        public static void ShowSplash() {
            if (mSplash != null)
            {            
                mSplash.Show();
            }
        }

        public static void CloseSplash()
        {
            if (mSplash != null)
            {                
                mSplash.Close();
                // Clearing the field afterwards makes repeated CloseSplash calls harmless until
                // another window is assigned.
                if (mSplash is IDisposable) (mSplash as IDisposable).Dispose();
                mSplash = null;
            }
        }
    }
}
