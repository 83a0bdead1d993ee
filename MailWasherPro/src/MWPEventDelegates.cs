using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// The delegate types the controls use for their events and cross-thread calls.
    /// </summary>
    public static partial class MWPEventDelegates
    {
        public delegate void NoArgEventDelegate(object sender);
        public delegate void BooleanEventDelegate(object sender, bool value);
        public delegate void StringEventDelegate(object sender, string value);
        public delegate void IntEventDelegate(object sender, int value);
        public delegate void ColourEventDelegate(object sender, Color colour);
        /// <summary>
        /// The flag is true when the colour is the default undetermined colour.
        /// </summary>
        public delegate void UnknownColourEventDelegate(object sender, Color colour, bool isDefault);

        public delegate void XThreadNoArgsDelegate();
        public delegate void XThreadOneArgDelegate(object arg);
        public delegate void XThreadTwoArgsDelegate(object arg1, object arg2);
        public delegate void TwoArgsGeneric<T1, T2>(T1 arg1, T2 arg2);
    }

    public delegate void FBLEventDelegate(FBLEventArgs args);
}
