/*
 * Applies an app update that arrives as a zip-format package, with an optional Installer1 bundle,
 * and makes sure the user is left with a running app. ApplySparsePackageUpdateAsync admits one
 * update at a time and checks the package and install folder. It then shows progress, closes every
 * app process and extracts the package to a fresh temp folder. ReplaceInstalledPackageAsync moves
 * the install folder to a sibling backup, copies the new files in and registers the package,
 * restoring the backup if that fails. A volatile flag set by StopForUninstall is checked between
 * steps so that an uninstall halts further work, and the finally blocks relaunch the app and clean
 * up the temp package, temp folder and user token.
 */
using System.Diagnostics;
using System.IO.Compression;
using TallaVik.Antivirus.WindowsService.Enums;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services
{
    public class AppUpdateService : IAppUpdateService
    {
        private const string AppProcessName = "TallaVik";
        private const string UpdateTempFolderPrefix = "TallaVikUpdate_";
        /// <summary>
        /// Each wait on an app process gives up after 10 seconds; a process still running after
        /// that is handled by the kill step in EnsureAppProcessesExited.
        /// </summary>
        private const int ProcessExitTimeoutMs = 10000;
        /// <summary>
        /// UnprotectPath tries up to 5 times and waits for an SDK update to finish after each
        /// failed attempt.
        /// </summary>
        private const int UnprotectFolderAttempts = 5;
        /// <summary>
        /// With 5 attempts and a 2000 ms sleep after each of the first 4 failures, a file that
        /// stays locked costs about 8 seconds before the fifth failure is rethrown.
        /// </summary>
        private const int CopyFileMaxAttempts = 5;
        private const int CopyFileRetryDelayMs = 2000;

        private readonly ISdkManagementService _sdkManagementService;
        private readonly ISparsePackageLaunchService _sparsePackageLaunchService;
        private readonly IUpdateProgressUiService _updateProgressUi;
        private readonly IUpdateArtifactPolicy _artifactPolicy;
        private readonly IPublisherVerifier _publisherVerifier;
        private readonly IServiceTrustKeeper _trustKeeper;
        private readonly ILogger<AppUpdateService> _logger;

        /// <summary>
        /// Only ever set to true; nothing in this class clears it. It is volatile so the update
        /// flow, which runs on other threads and across awaits, sees the write made by
        /// StopForUninstall.
        /// </summary>
        private volatile bool _uninstallStarting;
        /// <summary>
        /// A count of one with WaitAsync(0) turns a second concurrent update away at once instead
        /// of queueing it.
        /// </summary>
        private readonly SemaphoreSlim _updateGate = new(1, 1);

        public AppUpdateService(
            ISdkManagementService sdkManagementService,
            ISparsePackageLaunchService sparsePackageLaunchService,
            IUpdateProgressUiService updateProgressUi,
            IUpdateArtifactPolicy artifactPolicy,
            IPublisherVerifier publisherVerifier,
            IServiceTrustKeeper trustKeeper,
            ILogger<AppUpdateService> logger)
        {
            _sdkManagementService = sdkManagementService;
            _sparsePackageLaunchService = sparsePackageLaunchService;
            _updateProgressUi = updateProgressUi;
            _artifactPolicy = artifactPolicy;
            _publisherVerifier = publisherVerifier;
            _trustKeeper = trustKeeper;
            _logger = logger;
        }

        /// <summary>
        /// Once called, every later update returns false at its first IsStoppedForUninstall check,
        /// and any running update stops at its next check and closes its progress UI.
        /// </summary>
        public void StopForUninstall()
        {
            _uninstallStarting = true;
            _logger.LogInformation("Uninstall is starting; app updates are stopped");
        }

        /// <summary>
        /// Returns true only when the files were replaced and registered and the app was relaunched
        /// or handed to the Installer1 step. Any rejection, missing user session, uninstall or
        /// exception returns false. Once the gate is taken, the finally block always completes
        /// progressWindowStarted so the waiting RPC can answer.
        /// </summary>
        public async Task<bool> ApplySparsePackageUpdateAsync(
            string packagePath,
            string installDir,
            int clientPid,
            string? installer1BundlePath,
            TaskCompletionSource progressWindowStarted)
        {
            // The early return sits before the try so the finally block never releases a gate this
            // call did not take.
            if (!await _updateGate.WaitAsync(0).ConfigureAwait(false))
            {
                _logger.LogWarning("An app update is already in progress; ignoring the concurrent request");
                return false;
            }

            // These three values drive the finally block: the token is released there,
            // mainAppLaunched prevents a second relaunch, and packageAccepted decides whether the
            // package file may be deleted.
            var userToken = IntPtr.Zero;
            var mainAppLaunched = false;
            var packageAccepted = false;
            // The "N" format gives a GUID of 32 hex digits without hyphens, so each run extracts
            // into its own new folder.
            var tempDir = Path.Combine(Path.GetTempPath(), $"{UpdateTempFolderPrefix}{Guid.NewGuid():N}");

            try
            {
                if (IsStoppedForUninstall("begin"))
                {
                    return false;
                }

                // ValidateArgs renames the package once the path rules passed, because the
                // signature check runs on the renamed path.
                if (!ValidateArgs(packagePath, installDir, out packagePath))
                {
                    return false;
                }

                // From here packagePath refers to the possibly renamed .msix file, which the
                // finally block deletes.
                packageAccepted = true;

                if (!TryGetActiveUserToken(out userToken))
                {
                    return false;
                }

                await _updateProgressUi.ShowAsync(packagePath, installDir);
                _updateProgressUi.SetStage(UpdateProgressStage.Updating);
                // Releases the RPC caller as soon as the window is up; the TrySetResult in the
                // finally block is then a no-op.
                progressWindowStarted.TrySetResult();

                // Both the client and every other app process must be gone before extraction and
                // the file swap, since running processes keep install files locked.
                await WaitForAppExit(clientPid);

                if (IsStoppedForUninstall("extracting the package"))
                {
                    return false;
                }

                _logger.LogInformation("Extracting update package to " + tempDir);
                // The target folder is new, so the overwrite rule of ExtractToDirectory cannot
                // trip here. A corrupt archive throws into the catch, and the finally block
                // relaunches the current version.
                ZipFile.ExtractToDirectory(packagePath, tempDir);

                if (IsStoppedForUninstall("replacing the installed app"))
                {
                    return false;
                }

                // A non-empty bundle path selects the Installer1 route, which needs the trust
                // helper before any installed file is touched.
                var updatesInstaller1 = !string.IsNullOrEmpty(installer1BundlePath);

                if (updatesInstaller1 && !_trustKeeper.PrepareHelper())
                {
                    // Without the trust helper the update is skipped and the still-working
                    // current version is relaunched.
                    _logger.LogWarning("Trust helper is not ready — the update is skipped, the current version stays");
                    _trustKeeper.CleanUpHelper();
                    await LaunchAppAsync(userToken);
                    mainAppLaunched = true;
                    return false;
                }

                // False means registration failed or an exception was thrown. The previous files
                // have then been moved back where a backup existed.
                var replaceSucceeded = await ReplaceInstalledPackageAsync(packagePath, tempDir, installDir, userToken);

                if (!replaceSucceeded)
                {
                    // Tear the helper down before relaunching the previous version.
                    _trustKeeper.CleanUpHelper();
                    await LaunchAppAsync(userToken);
                    mainAppLaunched = true;
                    return false;
                }

                // ApplyMsiPatchAsync calls LaunchAppAsync on each of its own paths, so the app is
                // not launched here. Its result is not checked, and mainAppLaunched is set either
                // way.
                if (updatesInstaller1)
                {
                    await ApplyMsiPatchAsync(installer1BundlePath!, userToken);
                }
                else
                {
                    await LaunchAppAsync(userToken);
                }

                mainAppLaunched = true;

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply sparse package update");
                return false;
            }
            finally
            {
                progressWindowStarted.TrySetResult();
                _updateProgressUi.ScheduleCleanup();
                // A package that passed the checks is deleted even on a later failure; a path that
                // was not accepted is never touched.
                if (packageAccepted)
                {
                    DeleteTemporaryFile(packagePath);
                }
                DeleteDirectory(tempDir);
                // The gate is released before the relaunch, so a new update request can already be
                // admitted while the app starts.
                _updateGate.Release();

                if (!mainAppLaunched)
                {
                    await LaunchAppAsync(userToken);
                }

                // Released last because LaunchAppAsync above still needs the token.
                ActiveUserSession.ReleaseToken(userToken);
            }
        }

        // Once an uninstall has begun, no further update step runs and the progress UI is closed.
        private bool IsStoppedForUninstall(string nextStep)
        {
            // Callers return false when this returns true. The step name is logged only to show
            // where the update stopped.
            if (!_uninstallStarting)
            {
                return false;
            }

            _logger.LogWarning("App update stopped before {Step}", nextStep);
            _updateProgressUi.Close();
            return true;
        }

        private bool TryGetActiveUserToken(out IntPtr userToken)
        {
            // On failure the error code from ActiveUserSession is logged, and the caller returns
            // false without showing any progress UI.
            if (ActiveUserSession.TryGetUserToken(out userToken, out var error))
            {
                return true;
            }

            _logger.LogWarning("No active user session to update for (error {Error})", error);
            return false;
        }

        /// <summary>
        /// Launch errors are logged and swallowed, so the finally blocks that call this method
        /// always run to their end.
        /// </summary>
        private async Task LaunchAppAsync(IntPtr userToken)
        {
            if (IsStoppedForUninstall("relaunching the app"))
            {
                return;
            }

            try
            {
                _updateProgressUi.SetStage(UpdateProgressStage.Starting);
                await _sparsePackageLaunchService.LaunchAppViaShellAsync(userToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch app");
            }
        }

        /// <summary>
        /// Works in this order: wait for the SDK, unprotect the folder, move it to a backup, copy
        /// the new files, register the package and restore the backup on failure. Returns whether
        /// registration succeeded. An unprotect failure does not stop the swap.
        /// </summary>
        private async Task<bool> ReplaceInstalledPackageAsync(string packagePath, string tempDir, string installDir, IntPtr userToken)
        {
            // Lets any running SDK update finish before folder protection is changed.
            await _sdkManagementService.WaitForSdkUpdateCompletionAsync();

            var dirWasUnprotected = await UnprotectPath(installDir);
            var backupDir = GetBackupDir(installDir);
            var packageRegistered = false;
            var backupMade = false;

            try
            {
                // The whole install folder is moved away, so installDir does not exist until
                // CopyDirectory creates it again.
                BackupCurrentInstall(installDir, backupDir);
                backupMade = true;

                _logger.LogInformation("Copying update files from " + tempDir + " to " + installDir);

                CopyDirectory(tempDir, installDir);

                _updateProgressUi.SetStage(UpdateProgressStage.Registering);
                // Registration runs on the renamed .msix path and the freshly copied folder.
                packageRegistered = PackageInstaller.AddPackage(packagePath, installDir, _logger);

                if (!packageRegistered)
                {
                    _logger.LogError("Sparse package registration failed — restoring previous version");
                    RestoreInstall(backupDir, installDir);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update failed while replacing files — restoring previous version");
                // A backup that was not made by this run (the move failed) is not this install's.
                if (backupMade)
                {
                    RestoreInstall(backupDir, installDir);
                }
            }
            finally
            {
                // The backup is removed only on success. A restore has moved it back into place,
                // and a failed restore keeps it as the only copy of the previous version.
                if (packageRegistered)
                {
                    DeleteDirectory(backupDir);
                }

                // Protection is put back only if this run removed it, after waiting for the SDK
                // again.
                if (dirWasUnprotected)
                {
                    await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
                    ProtectPath(installDir);
                }
            }

            return packageRegistered;
        }

        /// <summary>
        /// Returns true once the bundle process has been started, not when it finishes; a null
        /// process still returns true. Rejection and exceptions return false. The app is relaunched
        /// on every path, and the trust helper is cleaned up unless it took over the bundle.
        /// </summary>
        public async Task<bool> ApplyMsiPatchAsync(string bundlePath, IntPtr userToken)
        {
            var appLaunched = false;
            var isHelperStarted = false;

            try
            {
                var bundle = _artifactPolicy.ValidateArtifact(bundlePath);
                if (!bundle.IsValid)
                {
                    _logger.LogError("Rejected Installer1 bundle: {Reason}", bundle.Reason);
                    return false;
                }

                // The bundle must carry an .exe extension to be launched and verified;
                // rename it if it arrived under another one.
                string exePath;
                if (bundlePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    exePath = bundlePath;
                }
                else
                {
                    exePath = Path.ChangeExtension(bundlePath, ".exe");
                    // File.Move without overwrite throws if the .exe name is already taken, and
                    // the catch then returns false.
                    File.Move(bundlePath, exePath);
                }

                var sigCheck = _publisherVerifier.Verify(exePath);
                if (!sigCheck.IsValid)
                {
                    _logger.LogError("Rejected Installer1 bundle: publisher check failed - {Reason}", sigCheck.Reason);
                    return false;
                }

                // The target folder is the service's own executable folder. A null ProcessPath
                // gives an empty string, which UnprotectPath rejects without trying.
                var installDir = Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty;

                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();

                // The result is not checked, and this method never calls ProtectPath on the
                // folder.
                await UnprotectPath(installDir);

                // Relaunch the app before the bundle and before the IsStoppedForUninstall gate: a bundle
                // failure (or an uninstall that began meanwhile) must still leave the user a working app.
                await LaunchAppAsync(userToken);
                appLaunched = true;

                if (IsStoppedForUninstall("starting the Installer1 bundle"))
                {
                    return false;
                }

                // No /norestart switch here — Burn rejects it on an /update apply and rolls the sparse update back.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "/quiet /update",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(processStartInfo);
                _logger.LogInformation("Installer1 bundle launched: {Path}", exePath);

                // The helper is handed the bundle's process and takes over its own cleanup.
                if (process != null)
                {
                    // StartHelper receives the bundle's process id; if it returns false, the
                    // finally block tears the helper down.
                    isHelperStarted = _trustKeeper.StartHelper(process.Id);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch Installer1 bundle");
                return false;
            }
            finally
            {
                // Unless the helper was started and took over its cleanup, tear it down here.
                if (!isHelperStarted)
                {
                    _trustKeeper.CleanUpHelper();
                }

                if (!appLaunched)
                {
                    await LaunchAppAsync(userToken);
                }
            }
        }

        /// <summary>
        /// The checks run in this order: install folder, then artifact policy, then the rename to
        /// .msix, then publisher signature. The first failure stops the rest.
        /// </summary>
        private bool ValidateArgs(string packagePath, string installDir, out string msixPath)
        {
            // Setting the out value first means an early rejection hands the caller back its
            // original path unchanged.
            msixPath = packagePath;
            var dirCheck = _artifactPolicy.ValidateInstallDir(installDir);
            if (!dirCheck.IsValid)
            {
                _logger.LogError("Rejected sparse package update: {Reason}", dirCheck.Reason);
                return false;
            }

            var pkgCheck = _artifactPolicy.ValidateArtifact(packagePath);
            if (!pkgCheck.IsValid)
            {
                _logger.LogError("Rejected sparse package update: {Reason}", pkgCheck.Reason);
                return false;
            }

            // The rename happens before the signature check, so the check always sees a .msix
            // path.
            msixPath = EnsureMsixExtension(packagePath);
            var sigCheck = _publisherVerifier.Verify(msixPath);
            if (!sigCheck.IsValid)
            {
                _logger.LogError("Rejected sparse package update: package publisher check failed - {Reason}", sigCheck.Reason);
                return false;
            }

            return true;
        }

        // Signature verification requires a .msix extension; rename the package if it arrived
        // under another one.
        private string EnsureMsixExtension(string packagePath)
        {
            if (packagePath.EndsWith(".msix", StringComparison.OrdinalIgnoreCase))
            {
                return packagePath;
            }

            // For example, "C:\T\pkg.tmp" becomes "C:\T\pkg.msix". overwrite: true replaces any
            // file that already has that name.
            var msixPath = Path.ChangeExtension(packagePath, ".msix");
            File.Move(packagePath, msixPath, overwrite: true);
            _logger.LogInformation("Renamed update package to {MsixPath} for signature verification", msixPath);

            return msixPath;
        }

        private async Task WaitForAppExit(int clientPid)
        {
            // A pid of 0 or less, such as when the RPC found no client, skips straight to the scan
            // by name.
            if (clientPid > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // the catch below treats as already exited.
                    using var clientProcess = Process.GetProcessById(clientPid);
                    _logger.LogInformation($"Waiting for client process {clientPid} to exit");
                    // Task.Run keeps the blocking wait off the calling thread. The wait returns
                    // after 10 seconds even if the client is still running, and the scan below
                    // handles that case.
                    await Task.Run(() => clientProcess.WaitForExit(ProcessExitTimeoutMs));
                }
                catch (ArgumentException)
                {
                    // The client PID refers to no live process — already exited, nothing to wait for.
                }
            }

            await EnsureAppProcessesExited();
        }

        // Waiting for the client alone misses any other running app process, which would keep
        // the install files locked and fail ReplaceInstalledPackageAsync.
        private async Task EnsureAppProcessesExited()
        {
            // Each returned Process is disposed in the loop's finally block.
            var processes = Process.GetProcessesByName(AppProcessName);

            if (processes.Length == 0)
            {
                return;
            }

            _logger.LogWarning("[UpdateDiag] {Count} '{Name}' process(es) still running before update file copy; ensuring exit", processes.Length, AppProcessName);

            foreach (var process in processes)
            {
                try
                {
                    // Each process first gets up to 10 seconds to exit on its own. A killed one
                    // gets up to 10 more, so each process can add about 20 seconds.
                    await Task.Run(() => process.WaitForExit(ProcessExitTimeoutMs));

                    if (!process.HasExited)
                    {
                        _logger.LogWarning("[UpdateDiag] Forcing termination of '{Name}' (pid={Pid}) to release locked update files", AppProcessName, process.Id);
                        // Killing the whole process tree also frees files held by any child
                        // processes.
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(ProcessExitTimeoutMs);
                    }
                }
                catch (Exception ex)
                {
                    // One failed process is logged and the loop moves on, so the remaining
                    // processes are still handled.
                    _logger.LogWarning(ex, "[UpdateDiag] Failed to wait for/terminate '{Name}' process", AppProcessName);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        private async Task<bool> UnprotectPath(string path)
        {
            // A blank path returns false without calling the SDK.
            if (string.IsNullOrWhiteSpace(path))
            {
                _logger.LogWarning($"Path is empty. Failed to prepare directory security for App update");
                return false;
            }

            for (var attempt = 1; attempt <= UnprotectFolderAttempts; attempt++)
            {
                // Success on any attempt returns at once; five failures return false, and the
                // callers carry on anyway.
                if (_sdkManagementService.UnprotectPathFromModification(path))
                {
                    return true;
                }

                _logger.LogWarning("UnprotectPath attempt {Attempt}/{Max} failed — waiting for SDK", attempt, UnprotectFolderAttempts);
                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
            }

            _logger.LogWarning("Failed to prepare directory security for App update after {Max} attempts", UnprotectFolderAttempts);
            return false;
        }

        private bool ProtectPath(string path)
        {
            // Returns the SDK result after logging a failure; ReplaceInstalledPackageAsync does
            // not use it.
            var protectResult = _sdkManagementService.ProtectPathFromModification(path);
            if (!protectResult)
            {
                _logger.LogWarning($"Failed to protect directory");
            }

            return protectResult;
        }

        // Sibling of the install dir.
        private static string GetBackupDir(string installDir)
        {
            // Trimming trailing separators keeps the backup a sibling rather than a child. For
            // example, "C:\Apps\X\" becomes "C:\Apps\X.backup".
            return installDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".backup";
        }

        private void BackupCurrentInstall(string installDir, string backupDir)
        {
            // A backup left from an earlier run is removed first, because Directory.Move throws
            // when the destination exists. If that delete fails, only a warning is logged and the
            // move below throws.
            DeleteDirectory(backupDir);

            if (Directory.Exists(installDir))
            {
                _logger.LogInformation("Moving current app install to backup {BackupDir}", backupDir);
                Directory.Move(installDir, backupDir);
            }
        }

        // Restores the previous install over a partial new one.
        private void RestoreInstall(string backupDir, string installDir)
        {
            try
            {
                if (!Directory.Exists(backupDir))
                {
                    _logger.LogError("Backup {BackupDir} is missing — cannot restore previous version files", backupDir);
                    return;
                }

                _logger.LogWarning("Restoring previous app install files from {BackupDir}", backupDir);

                // If this delete fails, only a warning is logged, and the move then throws because
                // the destination exists; the backup is left in place.
                DeleteDirectory(installDir);
                Directory.Move(backupDir, installDir);
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the caller's finally block still runs.
                _logger.LogError(ex, "Failed to restore previous app install files from {BackupDir}", backupDir);
            }
        }

        private void CopyDirectory(string sourceDir, string destDir)
        {
            // Also creates installDir again after BackupCurrentInstall moved it away.
            Directory.CreateDirectory(destDir);

            // Files at each level are copied before the subfolders, which are handled by
            // recursion; existing files are overwritten.
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                CopyFileWithRetry(file, Path.Combine(destDir, Path.GetFileName(file)));
            }

            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)));
            }
        }

        // A file held by a just-killed process is released asynchronously, so the copy is
        // retried a bounded number of times.
        private void CopyFileWithRetry(string sourceFile, string destFile)
        {
            for (var attempt = 1; attempt <= CopyFileMaxAttempts; attempt++)
            {
                try
                {
                    File.Copy(sourceFile, destFile, true);
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (attempt == CopyFileMaxAttempts)
                    {
                        throw;
                    }

                    _logger.LogWarning("[UpdateDiag] Update file '{File}' locked (attempt {Attempt}/{Max}): {Message}. Retrying in {Delay}ms", Path.GetFileName(destFile), attempt, CopyFileMaxAttempts, ex.Message, CopyFileRetryDelayMs);
                    // Thread.Sleep blocks the calling thread for the whole delay.
                    Thread.Sleep(CopyFileRetryDelayMs);
                }
            }
        }

        private void DeleteTemporaryFile(string tempFilePath)
        {
            // Cleanup is best effort: errors are logged, never thrown, so it cannot change the
            // update's result.
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up temp update package");
            }
        }

        private void DeleteDirectory(string dir)
        {
            // Like DeleteTemporaryFile, this never throws; callers that need the folder gone find
            // out later through the next file operation.
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete directory {Dir}", dir);
            }
        }
    }
}
