using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalveLio.Core.Security
{
    /// <summary>
    /// Impersonates the user signed in to a Windows session until disposed, so a process started
    /// meanwhile by a service running as SYSTEM runs as that user.
    /// </summary>
    public class OsLoginUserImpersonator : IDisposable
    {
        private const int TokenImpersonation = 2;
        private const int SecurityImpersonation = 2;
        private const uint MaximumAllowed = 0x02000000;

        private IntPtr _userToken = IntPtr.Zero;
        private IntPtr _impersonationToken = IntPtr.Zero;

        /// <summary>
        /// The user's primary token, as a process created for the user needs it.
        /// </summary>
        public IntPtr UserToken => _userToken;

        /// <param name="sessionId">The session of the user; -1 for the active console session.</param>
        public OsLoginUserImpersonator(int sessionId)
        {
            uint session = sessionId == -1 ? WTSGetActiveConsoleSessionId() : (uint)sessionId;

            if (!WTSQueryUserToken(session, out _userToken)
                || !DuplicateTokenEx(_userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenImpersonation, out _impersonationToken)
                || !ImpersonateLoggedOnUser(_impersonationToken))
            {
                int error = Marshal.GetLastWin32Error();
                Dispose();
                throw new Win32Exception(error, $"Failed to impersonate the user of session {session}.");
            }
        }

        public void Dispose()
        {
            RevertToSelf();

            if (_impersonationToken != IntPtr.Zero)
            {
                CloseHandle(_impersonationToken);
                _impersonationToken = IntPtr.Zero;
            }

            if (_userToken != IntPtr.Zero)
            {
                CloseHandle(_userToken);
                _userToken = IntPtr.Zero;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
