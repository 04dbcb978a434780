/*
 * Runs app updates from a Windows service. A sparse package and an optional Installer1 bundle are
 * checked, the running app is waited out, the package is extracted into a staging folder and
 * swapped in, the package is registered for the signed-in user, the app is started again and the
 * SDK folder protection is put back. One-slot semaphore _updateGate keeps updates, restart
 * recovery and registration repair from overlapping. The start methods take the gate without
 * waiting, and StartSparsePackageUpdateAsync hands it to a background task that releases it. After
 * a restart, RecoverAfterRestartAsync finishes a swap that was cut short, repairs each session's
 * registration and restores folder protection. The _uninstallStarting flag stops any of this work
 * at fixed checkpoints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TallaVik.Antivirus.WindowsService.Enums;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.WindowsServiceApi;
using Microsoft.Extensions.Logging;

namespace TallaVik.Antivirus.WindowsService.Services
{
    public class AppUpdateService : IAppUpdateService
    {
        /// <summary>
        /// GetProcessesByName matches this name both to wait for the app to exit before copying and
        /// to tell whether the app already runs in a session.
        /// </summary>
        private const string AppProcessName = "TallaVik";
        /// <summary>
        /// Each update extracts into its own temp folder: this prefix plus a fresh GUID. Two runs
        /// never share a folder, and the folder is deleted when the run ends.
        /// </summary>
        private const string UpdateTempFolderPrefix = "TallaVikUpdate_";
        /// <summary>
        /// Each wait on one process is capped at 10 s. A process that needs killing can take 20 s
        /// in all: 10 s before the kill and 10 s after it.
        /// </summary>
        private const int ProcessExitTimeoutMs = 10000;
        /// <summary>
        /// Unprotect and protect calls each get this many tries, with a wait for any SDK update
        /// after each failed try.
        /// </summary>
        private const int FolderProtectionAttempts = 5;

        /// <summary>
        /// Up to five copy tries per file, with a 2 s sleep between them. A file locked for the
        /// whole time blocks about 8 s in sleeps before the last failure is rethrown.
        /// </summary>
        private const int CopyFileMaxAttempts = 5;
        private const int CopyFileRetryDelayMs = 2000;

        /// <summary>
        /// Recovery waits up to this long for Updater processes left from before the restart, so it
        /// does not judge a swap that an Updater is still working on.
        /// </summary>
        private static readonly TimeSpan UpdaterExitTimeout = TimeSpan.FromMinutes(3);
        /// <summary>
        /// When the Updater ends without a result, the code waits this long before asking whether
        /// the package got registered.
        /// </summary>
        private static readonly TimeSpan RegistrationSettleTime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Repair makes up to three tries and waits 10 s after each failed one, even after the
        /// third. A session that never settles therefore costs about 30 s of waiting.
        /// </summary>
        private static readonly TimeSpan RepairRetryDelay = TimeSpan.FromSeconds(10);
        private const int RepairAttempts = 3;

        private readonly ISdkManagementService _sdkManagementService;
        private readonly EndpointProtectionClient.IEndpointProtectionClient _sdkClient;
        private readonly ISparsePackageLaunchService _sparsePackageLaunchService;
        private readonly IUpdateProgressUiService _updateProgressUi;
        private readonly IUpdateArtifactPolicy _artifactPolicy;
        private readonly IPublisherVerifier _publisherVerifier;
        private readonly IServiceTrustKeeper _trustKeeper;
        private readonly ILogger<AppUpdateService> _logger;
        /// <summary>
        /// Set by StopForUninstall, possibly on another thread, and read without the gate by the
        /// background update. volatile makes the running update see it at its next checkpoint. The
        /// shown code never resets it.
        /// </summary>
        private volatile bool _uninstallStarting;

        /// <summary>
        /// One slot. The start methods call WaitAsync(0), so a second request gets Busy instead of
        /// queueing. Recovery and repair wait for the slot. SemaphoreSlim is not reentrant, so no
        /// code path may try to take it while already holding it.
        /// </summary>
        private readonly SemaphoreSlim _updateGate = new(1, 1);

        public AppUpdateService(
            ISdkManagementService sdkManagementService,
            EndpointProtectionClient.IEndpointProtectionClient sdkClient,
            ISparsePackageLaunchService sparsePackageLaunchService,
            IUpdateProgressUiService updateProgressUi,
            IUpdateArtifactPolicy artifactPolicy,
            IPublisherVerifier publisherVerifier,
            IServiceTrustKeeper trustKeeper,
            ILogger<AppUpdateService> logger)
        {
            _sdkManagementService = sdkManagementService;
            _sdkClient = sdkClient;
            _sparsePackageLaunchService = sparsePackageLaunchService;
            _updateProgressUi = updateProgressUi;
            _artifactPolicy = artifactPolicy;
            _publisherVerifier = publisherVerifier;
            _trustKeeper = trustKeeper;
            _logger = logger;
        }

        /// <summary>
        /// Does not take the gate: a running update keeps going until its next
        /// IsStoppedForUninstall check, and then closes its progress window.
        /// </summary>
        public void StopForUninstall()
        {
            _uninstallStarting = true;
            _logger.LogInformation("Uninstall is starting; app updates are stopped");
            // KeepOnly(null) is the same call the publisher-check branch in repair uses to delete
            // the kept package, so no package is kept for a later re-registration.
            AppPackageStore.KeepOnly(null, _logger);
        }

        /// <summary>
        /// Returns once the checks pass and the progress window is up. The rest of the update runs
        /// in the background, and that background task owns the gate, the user token and the
        /// package file. Any rejection is returned at once, and the gate is released at that point.
        /// </summary>
        public async Task<UpdateRejectReason> StartSparsePackageUpdateAsync(
            string packagePath,
            string installDir,
            int clientPid,
            string installer1BundlePath)
        {
            // A zero timeout makes this a try-acquire: false means another update, a recovery step
            // or a repair holds the gate.
            if (!await _updateGate.WaitAsync(0).ConfigureAwait(false))
            {
                _logger.LogWarning("An app update is already in progress; ignoring the concurrent request");
                return UpdateRejectReason.Busy;
            }

            // Out parameters write straight into these locals, so they hold whatever the check had
            // set before it returned or threw.
            var msixPath = packagePath;
            var userToken = nint.Zero;
            UpdateRejectReason rejectReason;
            try
            {
                rejectReason = CheckSparsePackageUpdate(packagePath, installDir, clientPid, out msixPath, out userToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check the sparse package update");
                rejectReason = UpdateRejectReason.Failed;
            }

            // No background task will run, so the token (still zero unless one was obtained) and
            // the gate are released here.
            if (rejectReason != UpdateRejectReason.None)
            {
                ActiveUserSession.ReleaseToken(userToken);
                _updateGate.Release();
                return rejectReason;
            }

            // RunContinuationsAsynchronously keeps the caller's continuation off the background
            // thread that calls TrySetResult, so the update goes on without waiting for the
            // caller.
            var progressWindowStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Fire and forget. Every exception is caught inside, and the finally block there
            // releases the gate, deletes the package and temp folder, and releases the token.
            _ = Task.Run(() => ApplySparsePackageUpdateAsync(
                msixPath,
                installDir,
                clientPid,
                installer1BundlePath,
                userToken,
                progressWindowStarted));
            // Also completes when the background task fails before showing the window, because its
            // finally calls TrySetResult. The caller still gets None in that case.
            await progressWindowStarted.Task;
            return UpdateRejectReason.None;
        }

        /// <summary>
        /// Holds the gate only until the bundle process has started. The bundle keeps running after
        /// the gate is released, and this method does not wait for it to finish.
        /// </summary>
        public async Task<UpdateRejectReason> StartInstaller1UpdateAsync(string bundlePath)
        {
            if (!await _updateGate.WaitAsync(0).ConfigureAwait(false))
            {
                _logger.LogWarning("An update is already in progress; ignoring the Installer1 update request");
                return UpdateRejectReason.Busy;
            }

            try
            {
                if (IsStoppedForUninstall("preparing the Installer1 update"))
                {
                    return UpdateRejectReason.Uninstalling;
                }

                // May rename the bundle on disk to end in .exe. exePath is the name that passed
                // the publisher check.
                var rejectReason = CheckInstaller1Bundle(bundlePath, out var exePath);
                if (rejectReason != UpdateRejectReason.None)
                {
                    return rejectReason;
                }

                // The trust helper must be ready before anything is unprotected or launched. On
                // failure it is cleaned up so nothing half-prepared stays behind.
                if (!_trustKeeper.PrepareHelper())
                {
                    _logger.LogWarning("Trust helper is not ready — the Installer1 update is skipped");
                    _trustKeeper.CleanUpHelper();
                    return UpdateRejectReason.Failed;
                }

                // True only means the process started. RunInstaller1BundleAsync checks for
                // uninstall itself and unprotects the service folder first.
                var started = await RunInstaller1BundleAsync(exePath);
                return started
                    ? UpdateRejectReason.None
                    : UpdateRejectReason.Failed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start the Installer1 update");
                return UpdateRejectReason.Failed;
            }
            finally
            {
                _updateGate.Release();
            }
        }

        /// <summary>
        /// Runs in three phases and frees the gate between them. RepairRegistrationAsync takes the
        /// gate on each try, so holding it across the per-session loop would block forever. Errors
        /// are logged, and the method never throws.
        /// </summary>
        public async Task RecoverAfterRestartAsync()
        {
            try
            {
                await _updateGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Updaters still running from before the restart could still change the
                    // registration, so the swap decision waits for them.
                    await PackageInstaller.WaitForRunningUpdatersAsync(UpdaterExitTimeout, _logger);

                    var swap = AppFolderSwap.FindInterrupted(_logger);
                    if (swap is not null)
                    {
                        _logger.LogWarning("An app update was cut short; finishing it in {InstallDir}", swap.InstallDir);
                        // Decides between the swapped-in version and the previous one. A true
                        // result from Complete means the app folder settled, so kept packages are
                        // pruned to the version now in it.
                        var keep = await ShouldKeepSwappedInVersionAsync(swap);
                        if (swap.Complete(keep))
                        {
                            KeepOnlyAppFolderPackage();
                        }
                    }

                    // A progress window still open means an update ended before the app was
                    // started again.
                    await RelaunchAppForOpenProgressWindowsAsync();
                }
                finally
                {
                    _updateGate.Release();
                }

                // Repair may unprotect and register, so it waits for a running SDK update first.
                // The gate is not held here, so this wait blocks no update.
                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
                foreach (var sessionId in ActiveUserSession.GetActiveSessionIds())
                {
                    await RepairRegistrationAsync(sessionId);
                }

                // Taken again after the repairs so a protection step that was skipped or failed
                // during recovery is made up.
                await _updateGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    RestoreAppFolderProtection();
                }
                finally
                {
                    _updateGate.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to recover the app update state after the service start");
            }
        }

        /// <summary>
        /// Checks in order: a swap marked registered is kept. A swap whose package identity cannot
        /// be read is reverted. A version with a kept package is kept, since repair can register it
        /// again for each user. Otherwise the answer comes from asking the updating user's
        /// registration.
        /// </summary>
        private async Task<bool> ShouldKeepSwappedInVersionAsync(AppFolderSwap swap)
        {
            if (swap.IsMarkedRegistered)
            {
                return true;
            }

            var package = swap.ReadSwappedInPackage();
            if (package is null)
            {
                return false;
            }

            // Keeping is safe here because RepairRegistrationInSessionAsync registers from this
            // kept package in any session where it is outdated.
            if (AppPackageStore.Find(package.Value.Version) is not null)
            {
                _logger.LogWarning("App version {Version} stays; its registration is checked and done again for each signed-in user", package.Value.Version);
                return true;
            }

            return await IsRegisteredForUpdatingUserAsync(package.Value);
        }

        /// <summary>
        /// True only on a definite yes. A missing user, an unknown answer or an exception all make
        /// recovery fall back to the previous version.
        /// </summary>
        private async Task<bool> IsRegisteredForUpdatingUserAsync((string Name, string Version) package)
        {
            var userToken = nint.Zero;
            try
            {
                // The user is found through the first open progress window. With no window open,
                // FirstOrDefault yields pid 0.
                var clientPid = _updateProgressUi.FindOpenWindows().Select(window => window.ProcessId).FirstOrDefault();
                if (!TryGetUserToken(clientPid, out userToken))
                {
                    return false;
                }

                // Compared with true because the check returns bool?, and null means unknown,
                // which must not keep the new version.
                if (await AskIsRegisteredAsync(package, userToken) == true)
                {
                    _logger.LogWarning(
                        "App version {Version} got registered after the service stopped; keeping it",
                        package.Version);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check whether app version {Version} is registered; the previous version stays", package.Version);
                return false;
            }
            finally
            {
                ActiveUserSession.ReleaseToken(userToken);
            }
        }

        /// <summary>
        /// Three-way result: true means registered, false means not registered, null means unknown.
        /// Errors count as unknown. If the first answer is a definite no and a package for that
        /// version was kept, the code registers it once more from the kept package and uses that
        /// result.
        /// </summary>
        private async Task<bool?> WaitForRegistrationWithoutUpdaterAsync(AppFolderSwap swap, nint userToken)
        {
            try
            {
                var package = swap.ReadSwappedInPackage();
                if (package is null)
                {
                    return false;
                }

                // Gives the system's registration time to finish before the question is asked.
                await Task.Delay(RegistrationSettleTime);
                var registered = await AskIsRegisteredAsync(package.Value, userToken);
                _logger.LogWarning("After the Updater ended without a result, app version {Version} is registered: {IsRegistered}",
                    package.Value.Version, registered?.ToString() ?? "unknown");

                var keptPackage = AppPackageStore.Find(package.Value.Version);
                // Worked cases: unknown returns null. Yes returns true. No with nothing kept
                // returns false. No with a kept package goes on to AddPackage below.
                if (registered != false || keptPackage is null)
                {
                    return registered;
                }

                var addResult = await Task.Run(() => PackageInstaller.AddPackage(keptPackage, swap.InstallDir, userToken, _logger));
                // Any result other than Registered or Failed, such as the Updater again ending
                // without a result, maps to unknown.
                return addResult switch
                {
                    PackageRegistrationResult.Registered => true,
                    PackageRegistrationResult.Failed => false,
                    _ => null,
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check the app registration after the Updater ended without a result");
                return null;
            }
        }

        /// <summary>
        /// IsRegistered blocks, so it runs on the thread pool to keep the caller's await free.
        /// </summary>
        private Task<bool?> AskIsRegisteredAsync((string Name, string Version) package, nint userToken) =>
            Task.Run(() => PackageInstaller.IsRegistered(package.Name, package.Version, userToken, _logger));

        /// <summary>
        /// Prunes the kept packages to the version found in the app folder. If that identity cannot
        /// be read, null is passed, which deletes them all.
        /// </summary>
        private void KeepOnlyAppFolderPackage()
        {
            var identity = AppFolderSwap.ReadPackageIdentity(_artifactPolicy.AppDir, _logger);
            AppPackageStore.KeepOnly(identity?.Version, _logger);
        }

        /// <summary>
        /// Each try holds the gate only while it runs and frees it during the 10 s wait, so an
        /// update can start between tries. Errors are logged and not thrown.
        /// </summary>
        public async Task RepairRegistrationAsync(int sessionId)
        {
            try
            {
                for (var attempt = 1; attempt <= RepairAttempts; attempt++)
                {
                    await _updateGate.WaitAsync().ConfigureAwait(false);
                    bool done;
                    try
                    {
                        done = await RepairRegistrationInSessionAsync(sessionId);
                    }
                    finally
                    {
                        _updateGate.Release();
                    }

                    if (done)
                    {
                        return;
                    }

                    // A false result means try again later, for example when there is no token yet
                    // or the service is not yet trusted.
                    await Task.Delay(RepairRetryDelay);
                }

                _logger.LogWarning("Could not check or repair the app registration in session {SessionId}; the next sign-in or service start tries again", sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to repair the app registration in session {SessionId}", sessionId);
            }
        }

        /// <summary>
        /// True means nothing more to do in this session, either because the work is done or
        /// because repair does not apply. False asks the caller to retry.
        /// </summary>
        private async Task<bool> RepairRegistrationInSessionAsync(int sessionId)
        {
            // An uninstall, or an unfinished swap that recovery must settle first, makes repair
            // stand aside without retrying.
            if (_uninstallStarting || AppFolderSwap.FindInterrupted(_logger) is not null)
            {
                return true;
            }

            var appDir = _artifactPolicy.AppDir;
            var package = AppFolderSwap.ReadPackageIdentity(appDir, _logger);
            // Without a kept package for the installed version there is nothing to register from.
            // If the identity cannot be read, keptPackage stays null.
            var keptPackage = package is null ? null : AppPackageStore.Find(package.Value.Version);
            if (keptPackage is null)
            {
                return true;
            }

            // A session with no user token yet is retried instead of being skipped.
            if (!ActiveUserSession.TryGetSessionUserToken(sessionId, out var userToken))
            {
                return false;
            }

            try
            {
                // keptPackage is non-null only when package is non-null, so the null-forgiving
                // operators hold. A null registration state means unknown, and the session is
                // retried.
                var registration = await Task.Run(() => PackageInstaller.CheckRegistration(package!.Value.Name, package.Value.Version, userToken, _logger));
                if (registration is null)
                {
                    return false;
                }

                if (registration != PackageRegistrationState.Outdated)
                {
                    return true;
                }

                // A kept package that fails the publisher check is never registered. It is
                // deleted, and the session counts as done.
                if (!_publisherVerifier.Verify(keptPackage).IsValid)
                {
                    _logger.LogError("The kept app package {Path} failed the publisher check; it is deleted", keptPackage);
                    AppPackageStore.KeepOnly(null, _logger);
                    return true;
                }

                _logger.LogWarning("The app registration in session {SessionId} is not version {Version} or is broken; registering it again", sessionId, package!.Value.Version);
                var registerResult = await RegisterAgainAsync(keptPackage, appDir, userToken);
                if (!registerResult)
                {
                    return false;
                }

                await LaunchAppAsync(userToken);
                return true;
            }
            finally
            {
                ActiveUserSession.ReleaseToken(userToken);
            }
        }

        /// <summary>
        /// Registers from the kept package. A protected app folder is unprotected first, which
        /// needs the service to be trusted. The finally block restores protection only when the
        /// folder was protected before. False means the caller should retry.
        /// </summary>
        private async Task<bool> RegisterAgainAsync(string keptPackage, string appDir, nint userToken)
        {
            await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
            // A failure to read the state counts as unprotected, so a read error skips the trust
            // check and the unprotect step.
            var isProtected = IsFolderProtected(appDir);
            if (isProtected)
            {
                // An untrusted service is not asked to unprotect. The false result leaves the
                // retry to later tries or the next start.
                if (!new SdkTrustOperations(_sdkClient).IsTrusted(Environment.ProcessId))
                {
                    _logger.LogInformation("The service is not trusted yet; the app registration is repaired on its trusted start");
                    return false;
                }

                if (!await UnprotectPath(appDir))
                {
                    return false;
                }
            }

            try
            {
                var result = await Task.Run(() => PackageInstaller.AddPackage(keptPackage, appDir, userToken, _logger));
                if (result == PackageRegistrationResult.Registered)
                {
                    _logger.LogWarning("Registered the app again from {Path}", keptPackage);
                    return true;
                }

                _logger.LogError("Failed to register the app again from {Path} ({Result})", keptPackage, result);
                return false;
            }
            finally
            {
                // Also runs when AddPackage throws, so a protected folder does not stay open after
                // a failed registration.
                if (isProtected)
                {
                    await ProtectPath(appDir);
                }
            }
        }

        /// <summary>
        /// For each leftover progress window, starts the app in that window's session unless the
        /// app already runs there or no user token can be had. One failure stops the loop, and it
        /// is only logged.
        /// </summary>
        private async Task RelaunchAppForOpenProgressWindowsAsync()
        {
            try
            {
                foreach (var (processId, sessionId) in _updateProgressUi.FindOpenWindows())
                {
                    // The window's process id is used to find the user token for that session.
                    if (IsAppRunningInSession(sessionId) || !TryGetUserToken(processId, out var userToken))
                    {
                        continue;
                    }

                    try
                    {
                        _logger.LogWarning("An app update was cut short before the app came back; launching the app");
                        await LaunchAppAsync(userToken);
                    }
                    finally
                    {
                        ActiveUserSession.ReleaseToken(userToken);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to bring the app back for an open update progress window");
            }
        }

        /// <summary>
        /// GetProcessesByName hands back Process objects that hold handles, so every one is
        /// disposed even when the check throws.
        /// </summary>
        private static bool IsAppRunningInSession(int sessionId)
        {
            var processes = Process.GetProcessesByName(AppProcessName);
            try
            {
                return processes.Any(app => app.SessionId == sessionId);
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks run in order: uninstall, then path and publisher rules (which may rename the
        /// file), then the user token. The first failure is returned.
        /// </summary>
        private UpdateRejectReason CheckSparsePackageUpdate(string packagePath, string installDir, int clientPid, out string msixPath, out nint userToken)
        {
            msixPath = packagePath;
            userToken = nint.Zero;
            if (IsStoppedForUninstall("begin"))
                return UpdateRejectReason.Uninstalling;

            // May rename the file on disk, once the path rules passed. msixPath carries the new
            // name so cleanup deletes the renamed file.
            if (!ValidateArgs(packagePath, installDir, out msixPath))
                return UpdateRejectReason.InvalidPackage;
            // The token is only taken after the package passed, so a rejected package never holds
            // one.
            if (!TryGetUserToken(clientPid, out userToken))
                return UpdateRejectReason.NoUserSession;
            return UpdateRejectReason.None;
        }

        /// <summary>
        /// Owns the gate, token, package file and temp folder that the caller passed on, and
        /// releases them in its finally. Stops without changing the install on uninstall, a missing
        /// trust helper or a failed replace. In every such case the current app is started again.
        /// </summary>
        private async Task ApplySparsePackageUpdateAsync(
            string packagePath,
            string installDir,
            int clientPid,
            string installer1BundlePath,
            nint userToken,
            TaskCompletionSource progressWindowStarted)
        {
            var mainAppLaunched = false;
            // Format N gives 32 hex digits without hyphens, so the folder name is safe as a path
            // segment.
            var tempFolderName = $"{UpdateTempFolderPrefix}{Guid.NewGuid():N}";
            var tempDir = Path.Combine(Path.GetTempPath(), tempFolderName);
            try
            {
                try
                {
                    // The window is shown and set to Updating before the caller is signalled, so
                    // the caller returns with the window visible.
                    await _updateProgressUi.ShowAsync(packagePath, installDir, userToken);
                    _updateProgressUi.SetStage(UpdateProgressStage.Updating);
                    progressWindowStarted.TrySetResult();
                    // The app must be gone before files are extracted and copied, or locked files
                    // would fail the copy.
                    await WaitForAppExit(clientPid);
                    if (IsStoppedForUninstall("extracting the package"))
                    {
                        return;
                    }

                    _logger.LogInformation("Extracting update package to " + tempDir);
                    // An msix is a zip archive, so it can be unpacked with ZipFile.
                    System.IO.Compression.ZipFile.ExtractToDirectory(packagePath, tempDir);

                    if (IsStoppedForUninstall("replacing the installed app"))
                    {
                        return;
                    }

                    var bundleExePath = string.Empty;
                    // The Installer1 bundle is optional. A bundle that fails its check only drops
                    // that step, and the sparse package update still goes ahead.
                    var updatesInstaller1 = !string.IsNullOrEmpty(installer1BundlePath) &&
                        CheckInstaller1Bundle(installer1BundlePath, out bundleExePath) == UpdateRejectReason.None;

                    // The helper is prepared before the swap, so a helper failure leaves the
                    // installed version untouched.
                    if (updatesInstaller1 && !_trustKeeper.PrepareHelper())
                    {
                        _logger.LogWarning("Trust helper is not ready — the update is skipped, the current version stays");
                        _trustKeeper.CleanUpHelper();
                        return;
                    }

                    // False covers both "not replaced" and "outcome unknown". In either case the
                    // Installer1 step is skipped and the helper is cleaned up.
                    var replaced = await ReplaceInstalledPackageAsync(packagePath, tempDir, installDir, userToken);
                    if (!replaced)
                    {
                        _trustKeeper.CleanUpHelper();
                        return;
                    }

                    // The app starts on the new version before the bundle runs. Starting the
                    // bundle does not depend on the app launch, since LaunchAppAsync catches its
                    // own errors.
                    await LaunchAppAsync(userToken);
                    mainAppLaunched = true;

                    if (updatesInstaller1)
                    {
                        await RunInstaller1BundleAsync(bundleExePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to apply sparse package update");
                }
            }
            finally
            {
                // Signals the caller again in case the code failed before showing the window.
                // TrySetResult ignores a second call.
                progressWindowStarted.TrySetResult();
                _updateProgressUi.ScheduleCleanup();
                DeleteTemporaryFile(packagePath);
                DeleteDirectory(tempDir);
                // The gate is released before the relaunch, so a new request is not held up by
                // starting the app.
                _updateGate.Release();
                // Starts whichever version is installed when the update stopped early or failed.
                // LaunchAppAsync itself skips this during uninstall.
                if (!mainAppLaunched)
                {
                    await LaunchAppAsync(userToken);
                }
                // Released last, because the relaunch above still uses the token.
                ActiveUserSession.ReleaseToken(userToken);
            }
        }

        /// <summary>
        /// Returns true once uninstall has begun. It also closes the progress window, so the caller
        /// only needs to return.
        /// </summary>
        private bool IsStoppedForUninstall(string nextStep)
        {
            if (!_uninstallStarting)
            {
                return false;
            }

            _logger.LogWarning("App update stopped before {Step}", nextStep);
            _updateProgressUi.Close();
            return true;
        }

        /// <summary>
        /// Wraps the session lookup so every failure is logged with the process id and the error
        /// code.
        /// </summary>
        private bool TryGetUserToken(int clientPid, out nint userToken)
        {
            if (ActiveUserSession.TryGetUserToken(clientPid, out userToken, out var error))
            {
                return true;
            }

            _logger.LogWarning("No signed-in user in the session of process {ClientPid} to update for (error {Error})", clientPid, error);
            return false;
        }

        /// <summary>
        /// Launch errors are logged and not thrown, so callers in finally blocks and recovery loops
        /// go on.
        /// </summary>
        private async Task LaunchAppAsync(nint userToken)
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
        /// Unprotects the install folder, settles any earlier unfinished swap, stages and swaps in
        /// the new files, and registers the package. Unless the registration outcome is unknown,
        /// the swap is completed (kept when registered, rolled back otherwise) and the folder
        /// protected again. With an unknown outcome, the swap and the unprotected folder are left
        /// for the next service start. Returns true only when registered.
        /// </summary>
        private async Task<bool> ReplaceInstalledPackageAsync(
            string packagePath,
            string tempDir,
            string installDir,
            nint userToken)
        {
            await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
            // A failed unprotect happens before any swap, so the installed version stays.
            var unprotected = await UnprotectPath(installDir);
            if (!unprotected)
            {
                _logger.LogError("Failed to unprotect {InstallDir} — the update is skipped, the current version stays", installDir);
                return false;
            }

            var swap = new AppFolderSwap(installDir, _logger);
            // swappedIn means a swap was started and must be completed. It turns true before
            // staging, so a copy failure still calls Complete(false).
            var swappedIn = false;
            var registered = false;
            var unknown = false;

            try
            {
                try
                {
                    // A swap still open from before a restart is settled first. If that cannot be
                    // done, this update gives up before staging and the folder is still protected
                    // again.
                    var interrupted = AppFolderSwap.FindInterrupted(_logger);
                    if (interrupted is not null)
                    {
                        // An update cut short before the restart: keep the version it can be finished in, so
                        // this update builds on it instead of leaving its remains piled up.
                        var keep = await ShouldKeepSwappedInVersionAsync(interrupted);
                        if (!interrupted.Complete(keep))
                        {
                            return false;
                        }
                    }

                    swappedIn = true;
                    // Clears any staging leftovers so the copy starts from an empty folder.
                    DeleteDirectory(swap.StagingDir);
                    _logger.LogInformation("Copying update files from " + tempDir + " to " + swap.StagingDir);
                    CopyDirectory(tempDir, swap.StagingDir);

                    // The downloaded package stays beside the new version, so a crash before registration can
                    // be finished from it after the next start.
                    var newIdentity = AppFolderSwap.ReadPackageIdentity(swap.StagingDir, _logger);
                    // The package is only kept when the staged files yield a version to file it
                    // under.
                    if (newIdentity is not null)
                    {
                        AppPackageStore.Keep(packagePath, newIdentity.Value.Version, _logger);
                    }

                    swap.SwapIn();

                    _updateProgressUi.SetStage(UpdateProgressStage.Registering);
                    // Runs synchronously here. The following switch awaits the extra wait only
                    // when the result is neither Registered nor Failed.
                    var registerResult = PackageInstaller.AddPackage(packagePath, installDir, userToken, _logger);
                    var outcome = registerResult switch
                    {
                        PackageRegistrationResult.Registered => true,
                        PackageRegistrationResult.Failed => false,
                        _ => await WaitForRegistrationWithoutUpdaterAsync(swap, userToken),
                    };
                    if (outcome is null)
                    {
                        unknown = true;
                        _logger.LogWarning("The app registration outcome is unknown; the next service start finishes the update");
                    }
                    else if (outcome.Value)
                    {
                        registered = true;
                        swap.MarkRegistered();
                    }
                    else
                    {
                        _logger.LogError("Sparse package registration failed — restoring previous version");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Update failed while replacing files — restoring previous version");
                }
            }
            finally
            {
                // With an unknown outcome, nothing is completed or protected. Recovery settles the
                // swap from its registered mark or the kept package, and
                // RestoreAppFolderProtection closes the folder.
                if (!unknown)
                {
                    if (swappedIn && swap.Complete(registered))
                    {
                        KeepOnlyAppFolderPackage();
                    }

                    // Protection is applied only after any SDK update finishes. ProtectPath also
                    // reads the state back to confirm it.
                    await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
                    await ProtectPath(installDir);
                }
            }

            return registered;
        }

        /// <summary>
        /// Checks the bundle against the artifact policy, renames it to .exe and checks its
        /// publisher. exePath names the file on disk after any rename. Unexpected errors give
        /// Failed instead of InvalidPackage.
        /// </summary>
        private UpdateRejectReason CheckInstaller1Bundle(string bundlePath, out string exePath)
        {
            exePath = bundlePath;
            try
            {
                var bundleResult = _artifactPolicy.ValidateArtifact(bundlePath);
                if (!bundleResult.IsValid)
                {
                    _logger.LogError("Rejected Installer1 bundle: {Reason}", bundleResult.Reason);
                    return UpdateRejectReason.InvalidPackage;
                }

                // The rename only happens after the policy check passes.
                exePath = EnsureExtension(bundlePath, ".exe");
                var verifyResult = _publisherVerifier.Verify(exePath);
                if (!verifyResult.IsValid)
                {
                    _logger.LogError("Rejected Installer1 bundle: publisher check failed - {Reason}", verifyResult.Reason);
                    return UpdateRejectReason.InvalidPackage;
                }

                return UpdateRejectReason.None;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check the Installer1 bundle");
                return UpdateRejectReason.Failed;
            }
        }

        /// <summary>
        /// Unprotects the service's own folder, starts the bundle quietly with /quiet /update and
        /// hands its process id to the trust helper. True means the bundle started. Once it has
        /// started, the folder is left unprotected.
        /// </summary>
        private async Task<bool> RunInstaller1BundleAsync(string exePath)
        {
            // A null process path gives an empty string, which UnprotectPath refuses, so the
            // bundle is not started.
            var serviceDir = Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty;
            var isUnprotected = false;
            var isBundleStarted = false;
            var isHelperStarted = false;
            try
            {
                if (IsStoppedForUninstall("starting the Installer1 bundle"))
                {
                    return false;
                }

                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
                isUnprotected = await UnprotectPath(serviceDir);
                if (!isUnprotected)
                {
                    _logger.LogError("Failed to unprotect {ServiceDir} — the Installer1 update is skipped", serviceDir);
                    return false;
                }

                // UseShellExecute false is needed here because the service starts the exe directly
                // with arguments and no window.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "/quiet /update",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var installer1Process = Process.Start(psi);
                isBundleStarted = installer1Process is not null;
                _logger.LogInformation("Installer1 bundle launched: {Path}", exePath);

                if (installer1Process is not null)
                {
                    // The helper is bound to the bundle's process id. It only starts when the
                    // bundle process exists.
                    isHelperStarted = _trustKeeper.StartHelper(installer1Process.Id);
                }

                return isBundleStarted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch Installer1 bundle");
                return false;
            }
            finally
            {
                // Cleans up a helper that was never started, whether the method stopped early,
                // failed or the helper start returned false.
                if (!isHelperStarted)
                {
                    _trustKeeper.CleanUpHelper();
                }
                // Protection goes back only when the bundle did not start. A started bundle keeps
                // the folder unprotected.
                if (isUnprotected && !isBundleStarted)
                {
                    await ProtectPath(serviceDir);
                }
            }
        }

        /// <summary>
        /// Protects the app folder again when the SDK is reachable, the service is trusted and the
        /// folder is not protected. Exceptions from the trust checks reach the caller's catch in
        /// RecoverAfterRestartAsync.
        /// </summary>
        private void RestoreAppFolderProtection()
        {
            var appDir = _artifactPolicy.AppDir;
            if (!Directory.Exists(appDir) || !_sdkClient.CheckConnection())
            {
                return;
            }

            // After a swap fallback or a failed protection step the folder can be left unprotected.
            var trust = new SdkTrustOperations(_sdkClient);
            // An untrusted service does not try to protect, and a folder already protected is left
            // alone.
            if (!trust.IsTrusted(Environment.ProcessId) || trust.IsFolderProtected(appDir))
            {
                return;
            }

            _logger.LogWarning("The app folder {AppDir} was left without SDK protection; protecting it again", appDir);
            if (!trust.ProtectFolder(appDir))
            {
                _logger.LogError("Failed to protect the app folder {AppDir}", appDir);
            }
        }

        /// <summary>
        /// Checks the install folder, then the package path rules, then renames the package to
        /// .msix and checks its publisher. The rename happens only after both path checks pass, and
        /// msixPath reports the renamed file even when the publisher check then fails.
        /// </summary>
        private bool ValidateArgs(string packagePath, string installDir, out string msixPath)
        {
            msixPath = packagePath;
            var installDirResult = _artifactPolicy.ValidateInstallDir(installDir);
            if (!installDirResult.IsValid)
            {
                _logger.LogError("Rejected sparse package update: {Reason}", installDirResult.Reason);
                return false;
            }

            var packageResult = _artifactPolicy.ValidateArtifact(packagePath);
            if (!packageResult.IsValid)
            {
                _logger.LogError("Rejected sparse package update: {Reason}", packageResult.Reason);
                return false;
            }

            // Renamed to .msix after the path checks and before the publisher check.
            msixPath = EnsureExtension(packagePath, ".msix");
            var verifyResult = _publisherVerifier.Verify(msixPath);
            if (!verifyResult.IsValid)
            {
                _logger.LogError("Rejected sparse package update: package publisher check failed - {Reason}", verifyResult.Reason);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive match: "pkg.MSIX" is kept as is. For "update.tmp" with ".msix", the
        /// file is moved to "update.msix", replacing any file of that name.
        /// </summary>
        private string EnsureExtension(string path, string extension)
        {
            if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            var renamed = Path.ChangeExtension(path, extension);
            File.Move(path, renamed, overwrite: true);
            _logger.LogInformation("Renamed {Path} to {RenamedPath} for signature verification", path, renamed);
            return renamed;
        }

        /// <summary>
        /// Waits for the process that triggered the update (and for all TallaVik processes) to exit before copying files.
        /// </summary>
        private async Task WaitForAppExit(int clientPid)
        {
            // A pid of 0 or less skips the single-process wait. GetProcessById throws
            // ArgumentException when no process has that id.
            if (clientPid > 0)
            {
                try
                {
                    using var clientProcess = Process.GetProcessById(clientPid);
                    _logger.LogInformation($"Waiting for client process {clientPid} to exit");
                    // WaitForExit(int) returns after 10 s even if the process still runs. The
                    // sweep below handles that case.
                    await Task.Run(() => clientProcess.WaitForExit(ProcessExitTimeoutMs));
                }
                catch (ArgumentException)
                {
                    // Process already exited
                }
            }

            // Runs whether or not the client exited, because other app processes can also hold
            // locks on the files.
            await EnsureAppProcessesExited();
        }

        /// <summary>
        /// Waits for all running TallaVik processes to exit to release file locks.
        /// </summary>
        private async Task EnsureAppProcessesExited()
        {
            // The array is taken once, so processes started after this point are not waited for.
            var processes = Process.GetProcessesByName(AppProcessName);
            if (processes.Length == 0)
            {
                return;
            }

            _logger.LogWarning(
                "[UpdateDiag] {Count} '{Name}' process(es) still running before update file copy; ensuring exit",
                processes.Length, AppProcessName);

            foreach (var process in processes)
            {
                try
                {
                    // The wait runs on the thread pool so the async caller is not blocked.
                    // HasExited then tells a clean exit from a timeout.
                    await Task.Run(() => process.WaitForExit(ProcessExitTimeoutMs));
                    if (!process.HasExited)
                    {
                        _logger.LogWarning("[UpdateDiag] Forcing termination of '{Name}' (pid={Pid}) to release locked update files",
                            AppProcessName, process.Id);
                        // Kills the whole tree so child processes holding the same files go too. A
                        // second 10 s wait lets the handles close.
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(ProcessExitTimeoutMs);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[UpdateDiag] Failed to wait for/terminate '{Name}' process", AppProcessName);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Tries up to five times. A blank path fails at once. After each failed try, including the
        /// last, it waits for any SDK update to finish.
        /// </summary>
        private async Task<bool> UnprotectPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                _logger.LogWarning("Path is empty. Failed to prepare directory security for App update");
                return false;
            }

            for (var attempt = 1; attempt <= FolderProtectionAttempts; attempt++)
            {
                if (_sdkManagementService.UnprotectPathFromModification(path))
                {
                    return true;
                }

                _logger.LogWarning("UnprotectPath attempt {Attempt}/{Max} failed — waiting for SDK",
                    attempt, FolderProtectionAttempts);

                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
            }

            _logger.LogWarning("Failed to prepare directory security for App update after {Max} attempts",
                FolderProtectionAttempts);
            return false;
        }

        /// <summary>
        /// Success needs both the protect call and the read-back through IsFolderProtected. A call
        /// that reports success while the folder reads as unprotected counts as a failed try.
        /// </summary>
        private async Task<bool> ProtectPath(string path)
        {
            for (var attempt = 1; attempt <= FolderProtectionAttempts; attempt++)
            {
                if (_sdkManagementService.ProtectPathFromModification(path) && IsFolderProtected(path))
                {
                    return true;
                }

                _logger.LogWarning("ProtectPath attempt {Attempt}/{Max} failed — waiting for SDK",
                    attempt, FolderProtectionAttempts);

                await _sdkManagementService.WaitForSdkUpdateCompletionAsync();
            }

            _logger.LogError("{Path} is left without SDK protection after {Max} attempts", path, FolderProtectionAttempts);
            return false;
        }

        /// <summary>
        /// Reads the folder protection state. A SDK error reading it counts as not protected, so the protection gets
        /// set and checked again.
        /// </summary>
        private bool IsFolderProtected(string path)
        {
            // A new SdkTrustOperations is made over the shared SDK client on each read.
            try
            {
                return new SdkTrustOperations(_sdkClient).IsFolderProtected(path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read the SDK protected folders");
                return false;
            }
        }

        /// <summary>
        /// Copies files first, then recurses into each subfolder. An error still left after the
        /// retries propagates, and ReplaceInstalledPackageAsync turns it into a rollback.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                CopyFileWithRetry(file, Path.Combine(destDir, Path.GetFileName(file)));
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Copies a file, retrying if it's still locked despite the process and driver waits (e.g. a file that was
        /// never running — like the main executable during a driver update — fails copy even though it didn't exit).
        /// </summary>
        private void CopyFileWithRetry(string sourceFile, string destFile)
        {
            // Only IOException and UnauthorizedAccessException are retried. Any other error leaves
            // at once.
            for (var attempt = 1; attempt <= CopyFileMaxAttempts; attempt++)
            {
                try
                {
                    File.Copy(sourceFile, destFile, overwrite: true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The last locked attempt rethrows the original exception with its stack.
                    if (attempt == CopyFileMaxAttempts)
                    {
                        throw;
                    }
                    _logger.LogWarning(
                        "[UpdateDiag] Update file '{File}' locked (attempt {Attempt}/{Max}): {Message}. Retrying in {Delay}ms",
                        Path.GetFileName(destFile), attempt, CopyFileMaxAttempts, ex.Message, CopyFileRetryDelayMs);
                    // Thread.Sleep blocks the calling thread, which here is the background update
                    // task.
                    Thread.Sleep(CopyFileRetryDelayMs);
                }
            }
        }

        /// <summary>
        /// Deletes the package file at the path given, which for a sparse update is the renamed
        /// .msix. Errors are only logged, so cleanup never hides the update's own result.
        /// </summary>
        private void DeleteTemporaryFile(string tempFilePath)
        {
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

        /// <summary>
        /// Recursive delete with errors only logged. Used both to clear staging before a copy and
        /// to remove the temp extract folder.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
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
