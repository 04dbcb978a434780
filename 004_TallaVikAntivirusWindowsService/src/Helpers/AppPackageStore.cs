using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Keeps the app package across restarts under ProgramData. The service starts as SYSTEM and can neither access the
    /// user's AppData packages nor find a folder under the last targeted user his "AppData/Local" location.
    /// Completes <see cref="AppFolderSwap"/> to preserve app package compatibility and registration even with no signed in user.
    /// </summary>
    public static class AppPackageStore
    {
        private const string PackageExtension = ".msix";
        private const string PartialExtension = ".partial";
        /// <summary>
        /// This is a machine-wide ProgramData folder, not under any user profile, so it resolves
        /// the same whichever account runs the service.
        /// </summary>
        private static string StoreDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TallaVik", "AppPackage");

        /// <summary>
        /// Keeps a copy of the package for registering it again once on restart.
        /// Copies to a partial file then renames it, so a read never sees a half written package.
        /// </summary>
        /// <param name="packagePath"> Location of the extracted MSIX package. </param>
        /// <param name="version"> New web app version of the package, used as filename. </param>
        /// <param name="logger"> Error logging object, a cut pakage logging error is not an interruption of the installation. </param>
        public static void Keep(string packagePath, string version, ILogger logger)
        {
            try
            {
                // This does nothing when the folder already exists.
                Directory.CreateDirectory(StoreDir);
                string target = GetPath(version);
                string partialTarget = target + PartialExtension;
                // overwrite replaces a .partial file left by an earlier cut copy.
                File.Copy(packagePath, partialTarget, overwrite: true);
                // Find only looks for the final name, so a package is visible only after this
                // rename completes.
                File.Move(partialTarget, target, overwrite: true);
                logger.LogInformation("Kept the app package {Version} for registering it again", version);
            }
            catch (Exception exception)
            {
                /// A package that could not be kept does not stop the installation.
                logger.LogWarning(exception,
                    "Failed to keep the app package {Version}; a cut registration of it cannot be redone", version);
            }
        }
        /// <summary>
        /// Gets the package to register again (GetPath(version))
        /// </summary>
        /// <param name="version"> New version number the package may contain. </param>
        /// <returns> AppPackage path of given package version ; Null when it was cut before it is kept. </returns>
        public static string Find(string version)
        {
            string path = GetPath(version);
            return File.Exists(path) ? path : null;
        }
        /// <summary>
        /// Deletes every kept package but the given one. Drops the running version from the previous installation and the older
        /// ones with it, so the store holds at most one package.
        /// </summary>
        /// <param name="version"> The version that is kept; null deletes all of them. </param>
        /// <param name="logger"> Error logging object, a package that stays is not an interruption. </param>
        public static void KeepOnly(string version, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(StoreDir))
                {
                    return;
                }
                // With a null version, kept is null and no file matches it, so every file is
                // deleted, .partial leftovers included.
                string kept = version == null ? null : GetPath(version);
                foreach (string file in Directory.GetFiles(StoreDir))
                {
                    // GetFiles returns full paths built from StoreDir, the same form GetPath
                    // gives. The comparison ignores case, like Windows file names.
                    if (!string.Equals(file, kept, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first failing delete ends the loop, and the remaining files stay
                        // until the next call.
                        File.Delete(file);
                    }
                }
            }
            catch (Exception exception)
            {
                /// A package that stays does no harm
                logger.LogWarning(exception, "Failed to delete kept app packages");
            }
        }

        /// <summary>
        /// Gets the package path of the given version.
        /// </summary>
        /// <param name="version"> Version number of the package. </param>
        /// <returns> The path of the package file in the store. </returns>
        private static string GetPath(string version)
        {
            // The version is used as the file name without any checks.
            return Path.Combine(StoreDir, version + PackageExtension);
        }
    }
}
