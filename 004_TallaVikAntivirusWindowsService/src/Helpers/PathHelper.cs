namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Provides access to Windows-specific binary paths using SysNative virtual mapping.
    /// </summary>
    /// <remarks>
    /// This mechanism resolves the WoW64 "file system redirection" issue:
    /// If a 32-bit service (using the System32) accesses system paths, accesses are redirected to 
    /// SysWOW64. Using %SystemRoot%\SysNative allows the service to bypass this and access the 
    /// actual 64-bit directory on 64-bit OS versions.
    /// </remarks>
    internal static class PathHelper
    {
        /// <summary>
        /// Retrieves the absolute file path to the native powershell.exe, falling back to the System32 path.
        /// </summary>
        /// <returns>The appropriate PowerShell path.</returns>
        internal static string GetPowerShellPath()
        {
            // Falls back to the default Windows folder when SystemRoot is unset.
            var windir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            var nativePath = Path.Combine(windir, "SysNative", "WindowsPowerShell", "v1.0", "powershell.exe");
            // SysNative exists only for 32-bit processes on 64-bit Windows; otherwise System32
            // already resolves to the native folder.
            return File.Exists(nativePath)
                ? nativePath
                : Path.Combine(windir, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        }
    }
}
