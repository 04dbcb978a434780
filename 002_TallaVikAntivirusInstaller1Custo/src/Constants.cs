/*
 * Shared string constants: the Installer2 package name and relative install path, the WiX log-line
 * prefix, a registry value name, an EPP Uninstall registry key, and ProgramW6432, the Windows
 * variable for the 64-bit Program Files folder.
 */
namespace TallaVik.Antivirus.Installer1.CustomActions
{
    internal class Constants
    {
        internal const string Installer2PackageName = "TallaVik";
        internal const string WixLogPrefix = "CUSTOM ACTION";
        internal const string SilentModeRegistryValueName = "SilentMode";
        internal const string X64BitEnvironmentVariable = "ProgramW6432";
        internal const string Installer2InstallDirName = "Contoso Software Ltd\\TallaVik Components\\TallaVik Security Center";
        internal const string EppInstallerRegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{68E1CCB4-4965-4713-BDEB-77F6D6C9BF9D}_is1";
    }
}
