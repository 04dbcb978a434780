/*
 * Builds file paths without checking that they exist. The installer path is under an Assets folder
 * in the application's base directory. The config.json path is under a root the caller passes in.
 */
using System;
using System.IO;

namespace TallaVik.Antivirus.EndpointProtectionClient
{
    public class PathService : IPathService
    {
        private const string AssetsFolder = "Assets";

        // Resolved next to the running binaries.
        public string GetEndpointProtectionServiceInstaller()
        {
            return Path.Combine(GetAppRootFolder(), AssetsFolder, "endpoint-protection-installer-x64.exe");
        }

        public string GetEndpointProtectionServiceConfig(string appRoot)
        {
            return Path.Combine(appRoot, "config.json");
        }

        private static string GetAppRootFolder()
        {
            return AppContext.BaseDirectory;
        }
    }
}
