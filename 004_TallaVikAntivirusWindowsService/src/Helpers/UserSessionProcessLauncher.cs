using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers;

/// <summary>
/// Launches an application in an unprivileged user's session, on the interactive desktop,
/// using that user's token.
/// </summary>
internal static class UserSessionProcessLauncher
{
    /// <summary>
    /// Console helpers run without a console window; Start passes 0 so the launched GUI app shows
    /// normally.
    /// </summary>
    private const uint CREATE_NO_WINDOW = 0x08000000;
    /// <summary>
    /// Without an explicit desktop the child would get the service's own window station and
    /// desktop, which the signed-in user cannot see.
    /// </summary>
    private const string InteractiveDesktop = @"winsta0\default";

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CreateProcessAsUser(
        nint hToken,
        string? lpApplicationName,
        string? lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Runs a console-subsystem helper in the user's session and waits for it to exit. A path that
    /// can't be launched returns false; one that launched but didn't exit within the timeout returns
    /// true — the helper does not gate any decision, and a hang must not hold the caller.
    /// </summary>
    internal static bool RunAndWait(nint userToken, string applicationName, string commandLine,
        TimeSpan timeout, out int lastError)
    {
        if (!TryCreate(userToken, applicationName, commandLine, workingDirectory: null,
                CREATE_NO_WINDOW, out var processInfo, out lastError))
            return false;

        try
        {
            // The wait result is not checked, so exit and timeout both return true.
            WaitForSingleObject(processInfo.hProcess, (uint)timeout.TotalMilliseconds);
            return true;
        }
        finally
        {
            // Both handles from CreateProcessAsUser must be closed or they leak; closing them does
            // not end the process.
            CloseHandle(processInfo.hProcess);
            CloseHandle(processInfo.hThread);
        }
    }

    /// <summary>
    /// Starts the application in the user's session and returns once it is running.
    /// </summary>
    internal static bool Start(nint userToken, string? applicationName, string commandLine,
        string? workingDirectory, out int processId, out int lastError)
    {
        processId = 0;

        if (!TryCreate(userToken, applicationName, commandLine, workingDirectory,
                creationFlags: 0, out var processInfo, out lastError))
            return false;

        // Only the pid is kept: the handles are closed below, so the caller cannot wait on the
        // process, and the pid may be reused once it exits.
        processId = processInfo.dwProcessId;

        CloseHandle(processInfo.hProcess);
        CloseHandle(processInfo.hThread);

        return true;
    }

    private static bool TryCreate(nint userToken, string? applicationName, string? commandLine,
        string? workingDirectory, uint creationFlags, out PROCESS_INFORMATION process, out int lastError)
    {
        // cb must hold the struct size or the call fails.
        STARTUPINFO startupInfo = new STARTUPINFO
        {
            cb = Marshal.SizeOf<STARTUPINFO>(),
            lpDesktop = InteractiveDesktop
        };

        lastError = 0;

        if (CreateProcessAsUser(userToken, applicationName, commandLine,
                IntPtr.Zero, IntPtr.Zero, bInheritHandles: false, creationFlags,
                IntPtr.Zero, workingDirectory, ref startupInfo, out process))
            return true;

        // Read right after the failing call, before another P/Invoke can overwrite the last error.
        lastError = Marshal.GetLastWin32Error();
        return false;
    }

    /// <summary>
    /// Field order and widths must match the native STARTUPINFO; Auto resolves to Unicode on
    /// Windows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
