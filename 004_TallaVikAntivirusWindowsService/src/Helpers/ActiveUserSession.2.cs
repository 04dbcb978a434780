/*
 * Finds a Windows session with a logged-on interactive user and hands out that user's primary
 * token for work that must run as the user. The console session is tried first: it is accepted
 * only when it is not session 0 and WTSQueryUserToken succeeds for it. Otherwise the WTS session
 * list is walked for the first Active, non-zero session, such as a remote desktop one.
 * TryGetUserToken drives this lookup and then queries a fresh token that the caller owns and must
 * pass to ReleaseToken.
 */
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Resolves the console session and user token that should host user-context work.
    /// <para>
    /// Uses <c>WTSGetActiveConsoleSessionId</c> and accepts the console session when a user token can be obtained for it.
    /// </para>
    /// <para>
    /// Falls back to enumerating sessions for an Active remote (RDP) session otherwise.
    /// </para>
    /// </summary>
    internal static class ActiveUserSession
    {
        /// <summary>
        /// All-ones value that WTSGetActiveConsoleSessionId returns when no session is attached to
        /// the console; reused here as the "no session found" result.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer, int reserved, int version,
            ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Returns a user token bound to the console or a remote session; caller releases with <see cref="ReleaseToken"/>.
        /// </summary>
        internal static bool TryGetUserToken(out IntPtr userToken, out int lastError)
        {
            userToken = IntPtr.Zero;
            lastError = 0;

            uint sessionId = GetSessionId();
            if (sessionId == INVALID_SESSION_ID)
                return false;

            // The token probed in GetSessionId has already been closed, so a second query is made;
            // if the user logged off in between, this fails and the Win32 error is reported.
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                lastError = Marshal.GetLastWin32Error();
                return false;
            }

            return true;
        }

        internal static void ReleaseToken(IntPtr userToken)
        {
            if (userToken != IntPtr.Zero)
                CloseHandle(userToken);
        }

        private static uint GetSessionId()
        {
            uint consoleSession = WTSGetActiveConsoleSessionId();
            // Session 0 hosts services rather than users, so it is skipped even when the console
            // reports it.
            if (consoleSession != INVALID_SESSION_ID &&
                consoleSession != 0 &&
                WTSQueryUserToken(consoleSession, out var token))
            {
                // The token only proves that a user is logged on, so it is closed at once.
                CloseHandle(token);
                return consoleSession;
            }

            return GetRemoteSessionId();
        }

        private static uint GetRemoteSessionId()
        {
            IntPtr pSessionInfo = IntPtr.Zero;
            int count = 0;

            // A null server handle with version 1 enumerates sessions on the local machine;
            // pSessionInfo receives a WTS-allocated array of count entries.
            if (!WTSEnumerateSessions(
                    IntPtr.Zero, 0, 1,
                    ref pSessionInfo, ref count))
            {
                return INVALID_SESSION_ID;
            }

            try
            {
                int dataSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                IntPtr current = pSessionInfo;

                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(current);

                    if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive &&
                        info.SessionId != 0)
                    {
                        return (uint)info.SessionId;
                    }

                    // Entries lie back to back, so the pointer advances by the marshalled struct
                    // size.
                    current += dataSize;
                }
            }
            finally
            {
                // Also runs on the early return, after the matching session id has been copied out
                // of the array.
                WTSFreeMemory(pSessionInfo);
            }

            return INVALID_SESSION_ID;
        }

        /// <summary>
        /// Field order mirrors the native ANSI session info entry, hence LPStr, so PtrToStructure
        /// reads each array element correctly.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public int SessionId;

            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Member order must match the native enum, because State is read as its raw integer value.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }
    }
}
