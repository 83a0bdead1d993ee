// Stand-in for the process privileges library (not served here): enables privileges of a process's
// token for the lifetime of a using block, through the Windows token functions, and restores the
// token's previous state when disposed.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ProcessPrivileges
{
    public enum Privilege
    {
        /// <summary>
        /// The library's Privilege enum lists many Windows privileges; this stub declares only this
        /// one. The names array below is indexed by this enum's value, so the two must stay in the
        /// same order.
        /// </summary>
        TakeOwnership
    }

    public sealed class PrivilegeEnabler : IDisposable
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const uint TOKEN_QUERY = 0x8;
        private const uint SE_PRIVILEGE_ENABLED = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState,
            int length, out TokenPrivileges previousState, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private static readonly string[] names = { "SeTakeOwnershipPrivilege" };

        private IntPtr token;
        private readonly TokenPrivileges[] previous;

        /// <summary>
        /// Enables each privilege the process holds; one it does not hold stays off, as the
        /// system leaves it.
        /// </summary>
        public PrivilegeEnabler(Process process, params Privilege[] privileges)
        {
            if (!OpenProcessToken(process.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw new InvalidOperationException("The process token cannot be opened (error " + Marshal.GetLastWin32Error() + ").");
            }
            previous = new TokenPrivileges[privileges.Length];
            for (int i = 0; i < privileges.Length; i++)
            {
                TokenPrivileges state = new TokenPrivileges { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                int length;
                if (LookupPrivilegeValue(null, names[(int)privileges[i]], out state.Luid))
                {
                    AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf(typeof(TokenPrivileges)), out previous[i], out length);
                }
            }
        }

        public void Dispose()
        {
            if (token == IntPtr.Zero)
            {
                return;
            }
            foreach (TokenPrivileges state in previous)
            {
                if (state.PrivilegeCount > 0)
                {
                    TokenPrivileges restore = state;
                    TokenPrivileges unused;
                    int length;
                    AdjustTokenPrivileges(token, false, ref restore, Marshal.SizeOf(typeof(TokenPrivileges)), out unused, out length);
                }
            }
            CloseHandle(token);
            token = IntPtr.Zero;
        }
    }
}
