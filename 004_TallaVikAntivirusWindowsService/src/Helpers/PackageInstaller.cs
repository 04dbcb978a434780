using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

// ReSharper disable InconsistentNaming

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    public static class PackageInstaller
    {
        #region Native and Constants

        private const uint INFINITE = 0xFFFFFFFF;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;

        /// <summary>
        /// Looked up one directory above the service executable's own folder.
        /// </summary>
        private const string UpdaterExeName = "TallaVik.Updater.exe";
        private const string AddPackageCommand = "add";
        private const string RemovePackageCommand = "remove";

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string? lpApplicationName,
            string? lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer, int Reserved, int Version,
            ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize;
            public int dwXCountChars, dwYCountChars, dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput, hStdOutput, hStdError;
        }

        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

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

        private struct WTS_SESSION_INFO
        {
            public int SessionId;

            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        #endregion

        /// <summary>
        /// Stages the package. This MUST be called from a session outside of session 0 to be able to discover the right windows apps folder (User/AppData/Local/Microsoft/Windows/Windowsapps),
        /// so the updater is run in the active user's session.
        /// </summary>
        public static bool AddPackage(string packagePath, string externalLocation, ILogger logger)
        {
            // Each argument is quoted so paths with spaces or quotes reach the updater as single
            // arguments.
            var arguments = $"{AddPackageCommand} {QuoteArgument(packagePath)} {QuoteArgument(externalLocation)}";
            return RunUpdaterAsActiveUser(arguments, logger);
        }

        public static bool RemovePackage(string packageFamilyName, ILogger logger)
        {
            var arguments = $"{RemovePackageCommand} {QuoteArgument(packageFamilyName)}";
            return RunUpdaterAsActiveUser(arguments, logger);
        }

        private static string QuoteArgument(string? value)
        {
            // Backslashes before a quote are doubled and the quote escaped, e.g. a\"b becomes
            // a\\\"b, matching the rules Windows uses to split command lines.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote added next is not escaped:
            // C:\dir\ becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return $"\"{escaped}\"";
        }

        private static uint GetActiveUserSessionId()
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            // Session 0 and the no-console sentinel are skipped; the probe token is closed at once
            // and re-queried by the caller.
            if (sessionId != 0xFFFFFFFF && sessionId != 0 && WTSQueryUserToken(sessionId, out var token))
            {
                CloseHandle(token);
                return sessionId;
            }

            // RDP user
            IntPtr pSessionInfo = IntPtr.Zero;
            int count = 0;
            int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            // On failure no buffer exists, so there is nothing to free.
            if (!WTSEnumerateSessions(
                    IntPtr.Zero,
                    0,
                    1,
                    ref pSessionInfo,
                    ref count
                ))
            {
                return 0xFFFFFFFF;
            }
            var current = pSessionInfo;

            for (int i = 0; i < count; i++)
            {
                var info = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO))!;

                if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive &&
                    info.SessionId != 0)
                {
                    // Freed before returning because no finally guards this loop.
                    WTSFreeMemory(pSessionInfo);
                    return (uint)info.SessionId;
                }

                current += dataSize;
            }

            WTSFreeMemory(pSessionInfo);
            return 0xFFFFFFFF;
        }

        private static bool RunUpdaterAsActiveUser(string arguments, ILogger logger)
        {
            var serviceExePath = Environment.ProcessPath!;
            // Two directory levels up: the service lives one folder below the updater.
            var appPath = Path.GetDirectoryName(Path.GetDirectoryName(serviceExePath));
            var updaterPath = Path.Combine(appPath!, UpdaterExeName);

            if (!File.Exists(updaterPath))
            {
                logger.LogError("Updater not found by path {UpdaterPath}", updaterPath);
                return false;
            }

            uint userSessionId = GetActiveUserSessionId();

            // Without an interactive user session the updater cannot run, so the update is refused
            // rather than run in session 0.
            if (userSessionId == 0xFFFFFFFF)
            {
                logger.LogWarning("No active user found to perform Update");
                return false;
            }

            var token = IntPtr.Zero;

            try
            {
                if (!WTSQueryUserToken(userSessionId, out token))
                {
                    var error = Marshal.GetLastWin32Error();
                    logger.LogError($"User Session token not found {userSessionId}. Error: {error}");
                    return false;
                }

                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(si);
                // The interactive desktop of the user session; a hidden window still needs a
                // desktop to attach to.
                si.lpDesktop = @"winsta0\default";
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = SW_HIDE;

                var pi = new PROCESS_INFORMATION();
                var cmdLine = $"\"{updaterPath}\" {arguments}";

                logger.LogInformation($"Updater start in session: {userSessionId}. Command: {cmdLine}");

                // The executable comes from the quoted first token of the command line; the
                // working directory is the updater's folder and no handles are inherited.
                bool result = CreateProcessAsUser(
                    token,
                    null,
                    cmdLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CREATE_NO_WINDOW,
                    IntPtr.Zero,
                    appPath,
                    ref si,
                    out pi);

                if (result)
                {
                    // Blocks without timeout until the updater ends; a hung updater stalls this
                    // call.
                    WaitForSingleObject(pi.hProcess, INFINITE);
                    GetExitCodeProcess(pi.hProcess, out uint exitCode);
                    CloseHandle(pi.hProcess);
                    CloseHandle(pi.hThread);

                    // Only exit code 0 counts as success.
                    if (exitCode == 0)
                        return true;

                    logger.LogError($"Updater exited wit code: {exitCode}");
                    return false;
                }

                var win32Error = Marshal.GetLastWin32Error();
                logger.LogError($"CreateProcessAsUser error. Win32: {win32Error}");
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero)
                    CloseHandle(token);
            }
        }
    }
}
