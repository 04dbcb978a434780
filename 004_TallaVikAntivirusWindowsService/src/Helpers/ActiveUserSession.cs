using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Resolves the interactive user session and its access token. The tray host runs in that session and holds the user's settings, so
    /// per-user work such as MSIX prepare and install runs through this token. The query Win32 calls:
    /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken,
    /// https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-wtsgetactiveconsolesessionid,
    /// https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-processidtosessionid
    /// </summary>
    internal static class ActiveUserSession
    {
        /// <summary>Session id that means "none", a background process or one with no interactive session. Matches C++ MAXDWORD.</summary>
        internal const uint InvalidSessionId = 0xFFFFFFFF;
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken">WTSQueryUserToken</see>
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-wtsgetactiveconsolesessionid">WTSGetActiveConsoleSessionId</see>
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-processidtosessionid">ProcessIdToSessionId</see>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/handleapi/nf-handleapi-closehandle">CloseHandle</see>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Acquires the interactive user's access token. Per the API, it requires the SE_TCB_NAME privilege; the called must assume it.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken">WTSQueryUserToken</see>
        /// </summary>
        /// <param name="processId"> Process owning the interactive session to query ; ignored when 0.</param>
        /// <param name="userToken">
        /// Interactive user's token, owned by the caller; release it with <see cref="ReleaseToken(IntPtr)"/>.
        /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken
        /// </param>
        /// <param name="lastError"> Win32 error for caller logging; 0 when no user session exists (nothing to query, not an API error).</param>
        /// <returns> True when a query for the user's credentials succeeds, false otherwise. </returns>
        internal static bool TryGetUserToken(int processId, out IntPtr userToken, out int lastError)
        {
            // Both out values are set before any early return, so callers can always pass
            // userToken to ReleaseToken, even after a failure.
            userToken = IntPtr.Zero;
            lastError = 0;
            // A processId of 0 or below picks the console session, falling back to the first
            // active remote session.
            uint sessionId = GetSessionId(processId);
            // No session to query returns false with lastError still 0, so callers can tell "no
            // user" apart from a failed API call.
            if (sessionId == InvalidSessionId)
            {
                return false;
            }
            /// Token's credentials are used to make user level calls for application NOT be install as SYSTEM.
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                /// Captured immediately so any later managed P/Invoke can't overwrite it (fail fast logging purpose).
                lastError = Marshal.GetLastWin32Error();
                // False here carries the Win32 error. Callers must not treat userToken as a live
                // handle.
                return false;
            }
            // The caller now owns the token handle and must close it with ReleaseToken.
            return true;
        }
        /// <summary>
        /// Acquires the logged-in user's credentials token for a given session.
        /// Requires SE_TCB_NAME privilege, that the called must assume.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken">WTSQueryUserToken</see>
        /// </summary>
        /// <param name="sessionId">
        /// Id of a targeted session from WTS API, for now only Active one or Logged-in one.
        /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsenumeratesessionsa
        /// </param>
        /// <param name="userToken">
        /// User credential token received from session he's logged in.
        /// </param>
        /// <returns> True when the token was acquired ; False otherwise. </returns>
        internal static bool TryGetSessionUserToken(int sessionId, out IntPtr userToken)
        {
            // A negative id wraps in the uint cast; for example, -1 becomes 0xFFFFFFFF. The Win32
            // error is not captured, so a caller needing it must call Marshal.GetLastWin32Error
            // right after this returns.
            return WTSQueryUserToken((uint)sessionId, out userToken);
        }
        /// <summary>
        /// Gets the ids of the active user sessions on the current windows machine.
        /// <see href="https://learn.microsoft.com/en-gb/windows/win32/api/wtsapi32/nf-wtsapi32-wtsenumeratesessionsa">WTSEnumerateSessionsA</see>
        /// </summary>
        /// <returns> List of the active user session ids ; Empty list in case of query failure. </returns>
        internal static IReadOnlyList<int> GetActiveSessionIds()
        {
            // The same empty list comes back when enumeration fails and when no user is signed in.
            var sessionIds = new List<int>();
            IntPtr sessionInfo = IntPtr.Zero;
            int sessionCount = 0;
            // reserved must be 0 and version must be 1. sessionInfo is only valid, and only freed,
            // when this returns true.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref sessionInfo, ref sessionCount))
            {
                /// Enumerating would fail when no right to query sessions information's (Token not of a local admin).
                return sessionIds;
            }
            try
            {
                // Entries are contiguous and stepped by their marshalled size: 24 bytes in a
                // 64-bit process (int, padding, name pointer, enum, padding) and 12 bytes in a
                // 32-bit one.
                int structSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                IntPtr current = sessionInfo;
                for (int i = 0; i < sessionCount; i++)
                {
                    var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(current);
                    // Only WTSActive counts, so disconnected sessions are skipped even when a user
                    // is still signed in to them.
                    if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive && session.SessionId != 0)
                    {
                        /// Session id 0 is the service session (Session 0) and never a user one.
                        sessionIds.Add(session.SessionId);
                    }
                    current += structSize;
                }
            }
            finally
            {
                // The block is freed even if reading an entry throws. Only plain int ids leave the
                // loop, so nothing points into the freed block afterwards.
                WTSFreeMemory(sessionInfo);
            }
            return sessionIds;
        }
        /// <summary>
        /// Releases an interactive user's token given by <see cref="WTSQueryUserToken"/>.
        /// Must be closed when no longer used for memory leak.
        /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsqueryusertoken
        /// https://learn.microsoft.com/en-us/windows/win32/api/handleapi/nf-handleapi-closehandle
        /// </summary>
        /// <param name="userToken"> Interactive user's token. </param>
        internal static void ReleaseToken(IntPtr userToken)
        {
            // The zero check lets callers release the output of a failed query without testing it
            // first. The CloseHandle result is ignored.
            if (userToken != IntPtr.Zero)
            {
                CloseHandle(userToken);
            }
        }
        /// <summary>
        /// Resolves the session to query for the given holder process, or the console session when there is no holder.
        /// </summary>
        /// <param name="processId"> Holder process whose session is wanted; ignored when 0. </param>
        /// <returns> A session id whose token can be queried, or <see cref="InvalidSessionId"/>. </returns>
        private static uint GetSessionId(int processId)
        {
            // Only a positive id is looked up. Zero and negative ids go to the console or remote
            // lookup.
            if (processId > 0)
            {
                /// The holder's own session; none when this fails.
                /// See: https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-processidtosessionid
                if (!ProcessIdToSessionId((uint)processId, out uint holderSessionId))
                {
                    // There is no fallback to the console here: a holder process yields its own
                    // session or none.
                    return InvalidSessionId;
                }
                return holderSessionId;
            }
            // The token query runs only after InvalidSessionId and session 0 are ruled out,
            // because the && short-circuits.
            uint sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId != InvalidSessionId && sessionId != 0 && WTSQueryUserToken(sessionId, out IntPtr consoleToken))
            {
                /// Not the system session (0) nor a console without session,
                /// and verified that the token for the given session is accessible.
                CloseHandle(consoleToken);
                // The probe token is closed here. The caller queries its own token for this
                // session, so nothing opened here leaks.
                return sessionId;
            }
            /// Token for console session couldn't be accessed, meaning this machine is a remote one, a RDP session is needed for common users credentials.
            return GetRemoteSessionId();
        }
        /// <summary>
        /// Resolves the interactive session of an RDP user signed in while this machine's console is at the login screen.
        /// Used to install a web package into an account that isn't at the console.
        /// </summary>
        /// <returns> A live session id whose token can be queried, or <see cref="InvalidSessionId"/>. </returns>
        private static uint GetRemoteSessionId()
        {
            // This returns the first active non-zero session in enumeration order. Other signed-in
            // users are not considered.
            IntPtr sessionInfo = IntPtr.Zero;
            int sessionCount = 0;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref sessionInfo, ref sessionCount))
            {
                return InvalidSessionId;
            }

            try
            {
                int structSize = Marshal.SizeOf<WTS_SESSION_INFO>();
                IntPtr current = sessionInfo;
                for (int i = 0; i < sessionCount; i++)
                {
                    var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(current);
                    // Disconnected RDP sessions are skipped, like in GetActiveSessionIds.
                    if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive && session.SessionId != 0)
                    {
                        /// Session id 0 is the system session (Session 0); any signed-in account sits in another one.
                        return (uint)session.SessionId;
                    }
                    current += structSize;
                }
            }
            finally
            {
                // This runs after the return inside the loop too, so the block is freed on every
                // path.
                WTSFreeMemory(sessionInfo);
            }
            return InvalidSessionId;
        }

        /// <see href="https://learn.microsoft.com/en-us/windows/win32/termserv/wtsconnectstateclass"/>
        private enum WTS_CONNECTSTATE_CLASS
        {
            /// A user is logged on to the WinStation.
            WTSActive = 0,
            /// The WinStation is connected to the client.
            WTSConnected = 1,
            /// The WinStation is in the process of connecting to the client.
            WTSConnectQuery = 2,
            /// The WinStation is shadowing another WinStation.
            WTSShadow = 3,
            /// The WinStation is active but the client is disconnected.
            WTSDisconnected = 4,
            /// The WinStation is waiting for a client to connect.
            WTSIdle = 5,
            /// The WinStation is listening for a connection.
            WTSListen = 6,
            /// The WinStation is being reset.
            WTSReset = 7,
            /// The WinStation is down due to an error.
            WTSDown = 8,
            /// The WinStation is initializing.
            WTSInit = 9,
        }

        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ns-wtsapi32-wts_session_info">WTS_SESSION_INFO</see>
        private struct WTS_SESSION_INFO
        {
            /// <summary>
            /// Field order must match the native struct (id, name pointer, state). PtrToStructure
            /// and the stride both depend on it.
            /// </summary>
            public int SessionId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Retrieves session identifiers of a Remote Desktop Services session host server, to get a targeted account session id to query from credentials there.
        /// <see href="https://learn.microsoft.com/en-gb/windows/win32/api/wtsapi32/nf-wtsapi32-wtsenumeratesessionsa">WTSEnumerateSessionsA</see>
        /// </summary>
        /// <param name="hServer"> Handle to an RD Session Host server, here null meaning current machine's one. </param>
        /// <param name="reserved"> Reserved, must be 0; </param>
        /// <param name="version"> Version to use for enumeration, must be kept as 1. </param>
        /// <param name="ppSessionInfo">
        /// Now valid memory handle to WTS_SESSION_INFO ; must be Freed after query reading : <see cref="WTSFreeMemory(IntPtr)"/>
        /// https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsfreememory
        /// </param>
        /// <param name="pCount"> Number of <see cref="WTS_SESSION_INFO"/> entries returned. </param>
        /// <returns> True when query run with success and session's info memory handle filled in ; False otherwise. </returns>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            int reserved,
            int version,
            ref IntPtr ppSessionInfo,
            ref int pCount);

        /// <summary>
        /// Frees memory allocated by the Remote Desktop Services for use by other functions that run in the same process.
        /// Here to release once done with the Remote Desktop Services session's info received from <see cref="WTSEnumerateSessions(IntPtr, int, int, ref IntPtr, ref int)"/>
        /// <see href="https://learn.microsoft.com/en-gb/windows/win32/api/wtsapi32/nf-wtsapi32-wtsfreememory"/>
        /// </summary>
        /// <param name="pMemory"> Handle to memory to deallocate. </param>
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
    }
}
