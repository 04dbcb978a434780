/*
 * Builds the Installer2 install folder under the 64-bit Program Files. ProgramW6432 is preferred
 * because a 32-bit process gets the x86 folder from SpecialFolder.ProgramFiles.
 */
using System;
using System.IO;

namespace TallaVik.Antivirus.Installer1.CustomActions.Helpers
{
    internal static class PathHelper
    {
        internal static string GetInstaller2InstallFolder()
        {
            var programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ??
                               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            return Path.Combine(
                programFiles,
                "Northwind Labs", "TallaVik Components", "TallaVik Security Center");
        }
    }
}
