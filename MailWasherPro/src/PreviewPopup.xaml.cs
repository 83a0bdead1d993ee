/*
 * Hosts a MailPreview control in its own window. Setting LoadedRow passes the row to the preview
 * and titles the window with the row's subject, and SelectedTab passes straight through to the
 * preview. The static Win32 region declares message numbers, hit-test results, flags, a RECT
 * layout and user32/dwmapi entry points. It also has a composition check that never throws for a
 * missing dwmapi.dll, and helpers that split a packed 32-bit value into 16-bit words.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using MailWasherPro.Data;

namespace MailWasherPro
{
    /// <summary>
    /// A window holding one mail preview, opened from the grids. It also holds the Win32 calls
    /// that the custom-framed windows use.
    /// </summary>
    public partial class PreviewPopup : Window
    {
        public PreviewPopup()
        {
            InitializeComponent();
            // Owning the popup to the main window keeps it above that window and closes it with
            // it. When there is no main window, the popup stays unowned.
            if (App.MWPMainWindow != null)
            {
                Owner = App.MWPMainWindow;
            }
            // Language strings are bound when the popup is built, before any row is loaded.
            MWPMailPreview.BindToLanguageFile();
        }

        public EmailDataSet.EmailTableRow LoadedRow
        {
            get { return MWPMailPreview.LoadedRow; }
            set
            {
                MWPMailPreview.LoadedRow = value;
                // A row that fails RowValid or has a null subject gives an empty title. Checking
                // IsSubjectNull first avoids reading a null column through the typed row.
                Title = EmailDataSet.RowValid(value) && !value.IsSubjectNull() ? value.Subject : "";
            }
        }

        public MailPreview.PreviewTab SelectedTab
        {
            get { return MWPMailPreview.SelectedTab; }
            set { MWPMailPreview.SelectedTab = value; }
        }

        #region Win32

        public const int WA_INACTIVE = 0;
        public const int TRUE = 1;

        /// <summary>
        /// These are the Win32 message numbers, compared against the msg argument a window
        /// procedure receives.
        /// </summary>
        public enum WM
        {
            WM_ACTIVATE = 0x0006,
            WM_NCCALCSIZE = 0x0083,
            WM_NCHITTEST = 0x0084,
            WM_NCPAINT = 0x0085
        }

        /// <summary>
        /// The WM_NCHITTEST results.
        /// </summary>
        public enum WM_NCHITTEST
        {
            HTCLIENT = 1,
            HTCAPTION = 2,
            HTMENU = 5,
            HTLEFT = 10,
            HTRIGHT = 11,
            HTTOP = 12,
            HTTOPLEFT = 13,
            HTTOPRIGHT = 14,
            HTBOTTOM = 15,
            HTBOTTOMLEFT = 16,
            HTBOTTOMRIGHT = 17
        }

        [Flags]
        public enum SWP : uint
        {
            SWP_FRAMECHANGED = 0x0020
        }

        [Flags]
        public enum RDW : uint
        {
            INVALIDATE = 0x0001,
            ALLCHILDREN = 0x0080,
            UPDATENOW = 0x0100
        }

        /// <summary>
        /// Sequential layout matches the Win32 RECT of four 32-bit ints, so it can be passed by ref
        /// to GetWindowRect. For example, left 100 and right 400 give a Width of 300.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, RDW flags);

        [DllImport("dwmapi.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DwmDefWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, out IntPtr plResult);

        /// <summary>
        /// It is bound under another name so the public wrapper can catch the DllNotFoundException
        /// raised when dwmapi.dll cannot be loaded.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        private static extern int NativeDwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

        /// <summary>
        /// True when desktop composition (Aero) is on; false where it cannot be asked.
        /// </summary>
        public static bool DwmIsCompositionEnabled()
        {
            bool enabled;
            try
            {
                // The native call returns an HRESULT. Only 0 (S_OK) together with a true flag
                // counts as enabled, so a failing call also gives false.
                return NativeDwmIsCompositionEnabled(out enabled) == 0 && enabled;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the low 16 bits of a packed value such as an lParam. For example, 0x00C80064 gives
        /// 0x64, which is 100.
        /// </summary>
        public static int LoWord(int value)
        {
            return value & 0xFFFF;
        }

        /// <summary>
        /// Shifts and then masks, so the result is always 0 to 65535. For example, 0x00C80064 gives
        /// 0xC8, which is 200. A negative 16-bit coordinate therefore comes back as a value above
        /// 32767, not as a negative number.
        /// </summary>
        public static int HiWord(int value)
        {
            return (value >> 16) & 0xFFFF;
        }

        #endregion
    }
}
