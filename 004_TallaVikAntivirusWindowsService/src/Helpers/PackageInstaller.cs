/*
 * Installs, removes and checks Windows app packages for a desktop user by running a separate
 * updater executable under that user's token. Callers either let the class find the active user
 * session (console first, then an active remote session) and query the token, or pass a token they
 * already hold. RunUpdater locates the updater two directories above the service executable,
 * starts it hidden on the user's default desktop, and blocks until it exits. Its exit code is
 * mapped to a bool or a PackageRegistrationResult. Registration state is read directly through
 * PackageManager for the token's SID, and WaitForRunningUpdatersAsync waits out updaters that are
 * still running.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using TallaVik.Antivirus.WindowsService.Enums;
using Windows.Management.Deployment;

// ReSharper disable InconsistentNaming

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    public static class PackageInstaller
    {
        #region Native and Constants

        /// <summary>
        /// WaitForSingleObject timeout meaning no limit; RunUpdater blocks its calling thread until
        /// the updater ends.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Keeps a console updater from opening a console window.
        /// </summary>
        private const uint CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// Makes CreateProcessAsUser honour wShowWindow, which RunUpdater sets to SW_HIDE so any
        /// window starts hidden.
        /// </summary>
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;

        /// <summary>
        /// Looked up two directories above the service executable and, by its name without the
        /// extension, among running processes.
        /// </summary>
        private const string UpdaterExeName = "TallaVik.Updater.exe";
        private const string AddPackageCommand = "add";
        private const string RemovePackageCommand = "remove";
        /// <summary>
        /// The updater's own failure codes: a usage error, and a failed deployment.
        /// </summary>
        private const uint UpdaterUsageError = 1;
        private const uint UpdaterFailed = 2;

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

        /// <summary>
        /// Sequential Unicode layout matching the native STARTUPINFOW; cb must hold the marshalled
        /// size before the struct is passed to CreateProcessAsUser.
        /// </summary>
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

        /// <summary>
        /// Filled by CreateProcessAsUser; both handles belong to the caller and must be closed.
        /// </summary>
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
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

        /// <summary>
        /// Mirrors one entry of the array returned by WTSEnumerateSessions, ANSI variant, so
        /// PtrToStructure can step through it.
        /// </summary>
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
            // Each value is quoted on its own, so paths with spaces or quotes reach the updater as
            // single arguments.
            var arguments = $"{AddPackageCommand} {QuoteArgument(packagePath)} {QuoteArgument(externalLocation)}";
            return RunUpdaterAsActiveUser(arguments, logger);
        }

        /// <summary>
        /// Registers the package for the user of <paramref name="userToken"/>: the updater runs with
        /// that token. No start, or one of the updater's failure codes, is a failure; any other exit
        /// code (a killed or crashed updater) leaves the outcome unknown.
        /// </summary>
        public static PackageRegistrationResult AddPackage(string packagePath, string externalLocation, nint userToken, ILogger logger)
        {
            var arguments = $"{AddPackageCommand} {QuoteArgument(packagePath)} {QuoteArgument(externalLocation)}";
            // For example, exit code 0 gives Registered, 2 gives Failed, and 5 falls through to
            // Unknown.
            return RunUpdater(userToken, arguments, logger) switch
            {
                0 => PackageRegistrationResult.Registered,
                null or UpdaterUsageError or UpdaterFailed => PackageRegistrationResult.Failed,
                _ => PackageRegistrationResult.Unknown,
            };
        }

        /// <summary>
        /// True when the package of that name and version is registered for the user, false when not,
        /// null when the registrations cannot be read.
        /// </summary>
        public static bool? IsRegistered(string name, string version, nint userToken, ILogger logger)
            => CheckRegistration(name, version, userToken, logger) is { } state
                ? state == PackageRegistrationState.Current
                : null;

        /// <summary>
        /// Reads the registrations of the user of <paramref name="userToken"/>, by the token's SID, and
        /// matches them on the package identity name. Current needs the expected version in a
        /// state Windows reports as intact. Null when they cannot be read.
        /// </summary>
        public static PackageRegistrationState? CheckRegistration(string name, string version, nint userToken, ILogger logger)
        {
            try
            {
                // The identity only serves to read the token's user SID, which FindPackagesForUser
                // needs as a string.
                using var identity = new WindowsIdentity(userToken);
                var packages = new PackageManager().FindPackagesForUser(identity.User!.Value)
                    .Where(package => string.Equals(package.Id.Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (packages.Count == 0)
                    return PackageRegistrationState.Absent;

                return packages.Any(package => FormatVersion(package.Id.Version) == version && package.Status.VerifyIsOK())
                    ? PackageRegistrationState.Current
                    : PackageRegistrationState.Outdated;
            }
            catch (Exception ex)
            {
                // Any exception while opening the identity or querying packages yields null rather
                // than Absent, so callers can tell "unknown" from "not installed".
                logger.LogWarning(ex, "Failed to read the registrations of package {Name}", name);
                return null;
            }
        }

        /// <summary>
        /// Waits, at most <paramref name="timeout"/>, for updater processes that are still running
        /// (for example, started before the service restarted) to end.
        /// </summary>
        public static async Task WaitForRunningUpdatersAsync(TimeSpan timeout, ILogger logger)
        {
            // GetProcessesByName matches the name without ".exe"; every returned Process object is
            // disposed in the finally block, including on the empty and timeout paths.
            var updaters = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UpdaterExeName));
            try
            {
                if (updaters.Length == 0)
                    return;

                logger.LogInformation("Waiting for {Count} running updater(s) to end", updaters.Length);
                // WaitAsync throws TimeoutException once the timeout passes but does not stop the
                // updaters; they keep running.
                await Task.WhenAll(updaters.Select(updater => updater.WaitForExitAsync())).WaitAsync(timeout);
            }
            catch (TimeoutException)
            {
                logger.LogWarning("An updater is still running after {Timeout}; going on", timeout);
            }
            finally
            {
                foreach (var updater in updaters)
                    updater.Dispose();
            }
        }

        private static string FormatVersion(Windows.ApplicationModel.PackageVersion version)
            => $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

        public static bool RemovePackage(string packageFamilyName, ILogger logger)
        {
            // Removal is by package family name, passed as one quoted argument.
            var arguments = $"{RemovePackageCommand} {QuoteArgument(packageFamilyName)}";
            return RunUpdaterAsActiveUser(arguments, logger);
        }

        private static string QuoteArgument(string? value)
        {
            // Doubles backslashes that come before a quote and escapes the quote, per Windows
            // argument parsing: a\"b becomes a\\\"b, which the updater parses back to a\"b.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote added next:
            // C:\dir\ becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return $"\"{escaped}\"";
        }

        /// <summary>
        /// Returns the console session when it is not session 0 and has a user token, otherwise the
        /// first Active non-zero session from enumeration, otherwise the invalid-session value from
        /// ActiveUserSession.
        /// </summary>
        private static uint GetActiveUserSessionId()
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId != ActiveUserSession.InvalidSessionId && sessionId != 0 && WTSQueryUserToken(sessionId, out var token))
            {
                // The probe token is only a check that a user is logged on; RunUpdaterAsActiveUser
                // queries its own token afterwards.
                CloseHandle(token);
                return sessionId;
            }

            // RDP user
            IntPtr pSessionInfo = IntPtr.Zero;
            int count = 0;
            int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            if (!WTSEnumerateSessions(
                    IntPtr.Zero,
                    0,
                    1,
                    ref pSessionInfo,
                    ref count
                ))
            {
                return ActiveUserSession.InvalidSessionId;
            }
            var current = pSessionInfo;

            for (int i = 0; i < count; i++)
            {
                var info = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO))!;

                if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive &&
                    info.SessionId != 0)
                {
                    // The session id is already copied out, so the WTS array can be freed before
                    // returning.
                    WTSFreeMemory(pSessionInfo);
                    return (uint)info.SessionId;
                }

                current += dataSize;
            }

            // No Active user session was found, so the array is freed and the invalid value is
            // returned.
            WTSFreeMemory(pSessionInfo);
            return ActiveUserSession.InvalidSessionId;
        }

        private static bool RunUpdaterAsActiveUser(string arguments, ILogger logger)
        {
            uint userSessionId = GetActiveUserSessionId();

            if (userSessionId == ActiveUserSession.InvalidSessionId)
            {
                logger.LogWarning("No active user found to perform Update");
                return false;
            }

            var token = IntPtr.Zero;

            try
            {
                // The token is queried again because the lookup closed its own; if the user logged
                // off in the meantime, this fails and no update runs.
                if (!WTSQueryUserToken(userSessionId, out token))
                {
                    var error = Marshal.GetLastWin32Error();
                    logger.LogError($"User Session token not found {userSessionId}. Error: {error}");
                    return false;
                }

                logger.LogInformation($"Updater start in session: {userSessionId}.");
                // A failure to start and any non-zero exit both give false here, unlike the
                // AddPackage overload that maps exit codes to three outcomes.
                return RunUpdater(token, arguments, logger) == 0;
            }
            finally
            {
                // This method queried the token and so owns it; tokens that callers pass to the
                // other overloads are not closed here.
                if (token != IntPtr.Zero)
                    CloseHandle(token);
            }
        }

        /// <summary>
        /// Runs the updater with the user's token and waits for it. Returns its exit code, or null
        /// when it did not start.
        /// </summary>
        private static uint? RunUpdater(IntPtr token, string arguments, ILogger logger)
        {
            var serviceExePath = Environment.ProcessPath!;
            // Two levels up from the service executable: for C:\App\Service\svc.exe this gives
            // C:\App, where the updater is expected and which also becomes its working directory.
            var appPath = Path.GetDirectoryName(Path.GetDirectoryName(serviceExePath));
            var updaterPath = Path.Combine(appPath!, UpdaterExeName);

            if (!File.Exists(updaterPath))
            {
                logger.LogError("Updater not found by path {UpdaterPath}", updaterPath);
                return null;
            }

            var si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(si);
            // Targets the default desktop of the interactive window station, so the process runs
            // on the user's desktop rather than the service's.
            si.lpDesktop = @"winsta0\default";
            si.dwFlags = STARTF_USESHOWWINDOW;
            si.wShowWindow = SW_HIDE;

            var pi = new PROCESS_INFORMATION();
            // lpApplicationName is null, so the first token of the command line names the
            // executable; the quotes keep a path with spaces intact.
            var cmdLine = $"\"{updaterPath}\" {arguments}";

            logger.LogInformation($"Updater command: {cmdLine}");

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
                // No timeout, so an updater that never exits also stalls the caller.
                WaitForSingleObject(pi.hProcess, INFINITE);
                GetExitCodeProcess(pi.hProcess, out uint exitCode);
                // Both handles from PROCESS_INFORMATION are closed once the exit code has been
                // read.
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);

                if (exitCode != 0)
                    logger.LogError($"Updater exited with code: {exitCode}");
                return exitCode;
            }

            // Read right after the failed call, before logging can change the thread's last error.
            var win32Error = Marshal.GetLastWin32Error();
            logger.LogError($"CreateProcessAsUser error. Win32: {win32Error}");
            return null;
        }
    }
}
