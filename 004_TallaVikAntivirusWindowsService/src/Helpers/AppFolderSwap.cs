using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Swaps a freshly installed web app folder in place of the live one and restores the previous folder when registration is cut.
    /// The live folder key is written before it is renamed with the app running: the installer keeps the folder handle open, so
    /// the rename fails and the customer gets a clear error instead of a broken folder.
    /// </summary>
    public class AppFolderSwap
    {
        private const string RegistryKeyPath = @"Software\TallaVik";
        private const string StageValueName = "AppUpdateStage";
        private const string DirValueName = "AppUpdateDir";

        /// <summary>
        /// The folder swap is in place, the app is not registered yet.
        /// A cut here is restored with <see cref="Complete(bool)"/> isRegistered false.
        /// </summary>
        private const string SwappingStage = "Swapping";

        /// <summary>
        /// The Register API answered; stays set while the app is registered.
        /// A cut here is an unregistered live folder only when the package field is set.
        /// </summary>
        private const string RegisteredStage = "Registered";
        private const string ManifestFileName = "AppxManifest.xml";
        private const string IdentityElementName = "Identity";
        private readonly ILogger _logger;
        /// <summary>
        /// Tracks the swap of a web app folder with its freshly staged new version,
        /// so an update cut off before registration can be restored or completed.
        /// </summary>
        /// <param name="installDir"> Live folder of the web app. </param>
        /// <param name="logger"> Log errors useful for installer debug. </param>
        public AppFolderSwap(string installDir, ILogger logger)
        {
            // Trailing separators are trimmed so the suffixes name sibling folders: "C:\App\"
            // gives "C:\App.new", not a folder inside the live one.
            InstallDir = installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _logger = logger;
        }

        /// <summary>
        /// The install directory.
        /// For the most current version of the app, that's the folder data is in.
        /// </summary>
        public string InstallDir { get; }
        /// <summary>
        /// The staging directory, holding the new version to be swapped in.
        /// </summary>
        public string StagingDir => InstallDir + ".new";
        /// <summary>
        /// The backup directory of the current version folder, kept until the swap completes.
        /// </summary>
        private string BackupDir => InstallDir + ".backup";
        /// <summary>
        /// The directory a not registered live folder is moved to when the backup is restored.
        /// </summary>
        private string FailedDir => InstallDir + ".failed";

        /// <summary>
        /// Reads the install directory of an update cut off by a process halt or machine reboot.
        /// </summary>
        /// <param name="logger">Holds error logging parameters from instance.</param>
        /// <returns>A swap of the interrupted update, null when no update was cut off; </returns>
        public static AppFolderSwap FindInterrupted(ILogger logger)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                /// Web app folder location written when the swap started.
                string installDir = key?.GetValue(DirValueName) as string;
                return string.IsNullOrEmpty(installDir) ? null : new AppFolderSwap(installDir, logger);
            }
        }
        /// <summary>
        /// Replaces the install directory with the staging one.
        /// The current folder becomes the backup folder under ".backup" suffix.
        /// </summary>
        public void SwapIn()
        {
            // A leftover backup must be gone first, because Directory.Move fails when the target
            // already exists.
            DeleteDirectory(BackupDir);
            if (Directory.Exists(BackupDir))
            {
                /// The delete is best effort, a locked swap-out folder must cancel the install, not be swapped onto.
                throw new IOException(BackupDir + " is left from an earlier update and cannot be deleted");
            }

            // The stage is written before the first move, so a cut between the two moves is still
            // found by FindInterrupted. Complete(false) then moves the backup back into the empty
            // install path.
            WriteStage(SwappingStage);
            /// The live folder becomes the backup.
            Directory.Move(InstallDir, BackupDir);
            /// The new install directory instance with new app version
            Directory.Move(StagingDir, InstallDir);
        }

        /// <summary>
        /// Records that the app was registered to its new version.
        /// From now on <see cref="Complete(bool)"/> leaves the live folder in place even if registration is cut off.
        /// </summary>
        public void MarkRegistered()
        {
            // WriteStage rewrites the install dir too, so FindInterrupted still finds this swap in
            // the Registered stage.
            WriteStage(RegisteredStage);
        }

        /// <summary>
        /// True when the registration was recorded with <see cref="MarkRegistered"/>.
        /// From here the live folder holds the new version and must stay, whatever the registration check answers.
        /// </summary>
        public bool IsMarkedRegistered => ReadStage() == RegisteredStage;

        /// <summary>
        /// Reads the package the live folder is being registered with, to re-register once on restart if a cut left it output.
        /// </summary>
        /// <returns>
        /// The package identity of the live folder;
        /// Null when no swap is pending or the identity cannot be read.
        /// </returns>
        public (string Name, string Version)? ReadSwappedInPackage()
        {
            // Once Complete deletes the backup, this returns null even if the stage value is still
            // there.
            if (ReadStage() == null || !Directory.Exists(BackupDir))
            {
                return null;
            }
            /// Swap into the new version folder done : a restart of registration may be required.
            return ReadPackageIdentity(InstallDir, _logger);
        }

        /// <summary>
        /// Reads a package identity from a folder containing AppxManifest.xml.
        /// </summary>
        /// <param name="dir"> Folder path of the package. </param>
        /// <param name="logger"> Holds logged error parameters from instance. </param>
        /// <returns>Package identity (package name & its version number), ; Null when it is not found in AppxManifest.xml. </returns>
        public static (string Name, string Version)? ReadPackageIdentity(string dir, ILogger logger)
        {
            string manifestFile = Path.Combine(dir, ManifestFileName);
            if (!File.Exists(manifestFile))
            {
                return null;
            }
            try
            {
                // Matching on LocalName ignores the manifest's XML namespace. Only direct children
                // of the root are searched.
                XElement identity = XDocument.Load(manifestFile).Root?
                    .Elements().FirstOrDefault(element => element.Name.LocalName == IdentityElementName);
                string name = identity?.Attribute("Name")?.Value;
                string version = identity?.Attribute("Version")?.Value;
                // Both Name and Version must be non-empty. A partial identity is treated as
                // unreadable.
                return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(version)
                    ? (name, version) : null;
            }
            catch (Exception exception)
            {
                /// Do not interrupt current app update for that.
                logger.LogWarning(exception, "Failed to read the package identity from {ManifestPath}", manifestFile);
                return null;
            }
        }

        /// <summary>
        /// Finishes the swap once registration is decided.
        /// </summary>
        /// <param name="isRegistered"> On whether is app is finally registered.</param>
        /// <returns>True when there is no need at later application launch for swap/update cleanup method ; False otherwise. </returns>
        public bool Complete(bool isRegistered)
        {
            // Staging is removed even when no swap is pending, clearing a staged copy that never
            // got swapped in.
            DeleteDirectory(StagingDir);
            try
            {
                // A null stage means nothing was recorded, so the folders are left as they are.
                if (ReadStage() == null)
                {
                    /// No update was cut off.
                    return true;
                }
                // When registered, the backup is simply deleted below and the new folder stays
                // live.
                if (!isRegistered)
                {
                    RestoreBackup();
                }
                /// Here when weither an update succeeded on , or a safe restoration to previous version was succesfull.
                DeleteDirectory(BackupDir);
                DeleteDirectory(FailedDir);
                // The stage is cleared last: any failure above leaves it set for the next service
                // start to retry.
                ClearStage();
                return true;
            }
            catch (Exception exception)
            {
                /// The stage is kept so the next service start retries this instead of serving an undefined folder.
                _logger.LogError(
                    exception,
                    "Failed to restore the previous app version from {BackupDir}; the next service start tries again",
                    BackupDir);
                return false;
            }
        }
        /// <summary>
        /// Swaps the backup folder in place of the not registered live one, which is moved aside.
        /// </summary>
        private void RestoreBackup()
        {
            // Without a backup there is nothing to restore, and Complete goes on to clear the
            // stage.
            if (!Directory.Exists(BackupDir))
            {
                return;
            }
            _logger.LogWarning("Restoring the previous app version from {BackupDir}", BackupDir);
            // The failed folder is cleared first because the move below needs a free target name.
            // If deleting it fails, that move throws and the stage is kept.
            DeleteDirectory(FailedDir);
            // The live folder may be missing when a cut fell between the two moves in SwapIn.
            if (Directory.Exists(InstallDir))
            {
                Directory.Move(InstallDir, FailedDir);
            }
            /// The previous web app version folder becomes the live one again.
            Directory.Move(BackupDir, InstallDir);
        }
        /// <summary>
        /// Reads the update stage written to the registry, not to loose track of package registration step.
        /// </summary>
        /// <returns> The current stage ; Null when no update is pending. </returns>
        private static string ReadStage()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                // A value of any non-string type reads as null, that is, no pending update.
                return key?.GetValue(StageValueName) as string;
            }
        }

        private void WriteStage(string stage)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath))
            {
                // The install dir is written with every stage so either stage can be resumed.
                key.SetValue(DirValueName, InstallDir);
                key.SetValue(StageValueName, stage);
            }
        }

        private static void ClearStage()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, true))
            {
                // false means a missing value is not an error. With both values gone,
                // FindInterrupted returns null.
                key?.DeleteValue(StageValueName, false);
                key?.DeleteValue(DirValueName, false);
            }
        }

        private void DeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception exception)
            {
                /// A leftover folder is harmless, a failed swap is not.
                _logger.LogWarning(exception, "Failed to delete directory {Dir}", dir);
            }
        }
    }
}
