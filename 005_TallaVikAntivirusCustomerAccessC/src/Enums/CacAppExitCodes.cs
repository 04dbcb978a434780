// ReSharper disable once CheckNamespace (shared code)

namespace TallaVik.Antivirus.CustomerAccessControlApp.Enums
{
    /// <summary>
    /// Values are returned as the process exit code; zero means proceed, any other value denies.
    /// </summary>
    internal enum CacAppExitCodes
    {
        AllowAction = 0,
        DenyActionUninstallDialogTimeout = 1460, // ERROR_TIMEOUT
        DenyActionUninstallUserCanceled = 15608 // ERROR_INSTALL_CANCEL (selected cancel button)
    }
}
