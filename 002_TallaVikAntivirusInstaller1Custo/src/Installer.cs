/*
 * Downloads an app package through the API client, unpacks it into an install folder, registers it
 * as a sparse package that points at that folder, launches it, and then waits for the app to
 * signal success or failure through named global events. InstallAsync chains these steps on an
 * Option whose error side carries the ActionResult to return. A missing download becomes Failure,
 * InstallInstaller2Package can stop the chain with UserExit or Failure, and the launch result
 * reaches the event wait only when it is Success. Cancellation in the MSI session is checked at
 * each stage, and during the download the progress handler cancels the shared token source. The
 * silent flag that InstallAsync stores is later read by both launch paths, so InstallAsync must
 * run before them.
 */
using Microsoft.Extensions.Logging;
using System;
using TallaVik.Antivirus.ApiClient.EventArgs;
using TallaVik.Antivirus.ApiClient;
using TallaVik.Antivirus.Installer1.CustomActions;
using Optional.Async.Extensions;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using WixToolset.Dtf.WindowsInstaller;
using TallaVik.Antivirus.Installer1.CustomActions.Enums;
using TallaVik.Antivirus.Installer1.CustomActions.Extensions;
using TallaVik.Antivirus.Installer1.CustomActions.Helpers;
using Optional.Async;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    internal class Installer
    {
        /// <summary>
        /// The Global prefix places the event in the machine-wide namespace, so a process in
        /// another session can open the same event. This event is put first in the wait array,
        /// which makes index 0 mean success.
        /// </summary>
        private const string InstallSuccessEventName =
            "Global\\TallaVikSdkInstallSuccess";

        /// <summary>
        /// Second slot in the wait array. Signalling it gives the same Failure result as a timeout.
        /// </summary>
        private const string InstallErrorEventName =
            "Global\\TallaVikSdkInstallError";

        /// <summary>
        /// Artifact kind passed to DownloadInstaller, which selects what is downloaded.
        /// </summary>
        private const string InstallArtifactType = "app";

        /// <summary>
        /// Minutes to wait for the launched app to signal either event before giving up with
        /// Failure.
        /// </summary>
        private const int WaitTimeoutMin = 10;

        /// <summary>
        /// Shared by LaunchInstaller2; the registration methods create their own PackageManager
        /// instances instead.
        /// </summary>
        private static readonly PackageManager PackageManager = new();

        private readonly Session session;
        private readonly IAntivirusApiClient client;
        private readonly ILogger<Installer> logger;
        private readonly CustomerIdGenerator generator;
        private readonly RegistryService registryService;
        /// <summary>
        /// Set by InstallAsync and read by both launch paths to decide whether to pass --silent.
        /// </summary>
        private bool _isSilent;
        /// <summary>
        /// Created once per instance and cancelled only from the progress handler. Its token is
        /// what lets a user cancel stop an in-flight download.
        /// </summary>
        private readonly CancellationTokenSource downloadCancellationTokenSource;

        public Installer(
            Session session,
            IAntivirusApiClient client,
            ILogger<Installer> logger,
            CustomerIdGenerator generator,
            RegistryService registryService
            )
        {
            this.session = session;
            this.client = client;
            this.logger = logger;
            this.generator = generator;
            this.registryService = registryService;
            downloadCancellationTokenSource = new CancellationTokenSource();
            // The handler stays attached for the life of the instance and forwards every progress
            // report to the MSI session.
            client.InstallerDownloadProgress += OnInstallerDownloadProgress;
        }

        private void OnInstallerDownloadProgress(object? sender, DownloadProgressEventArgs e)
        {
            // Cancellation is checked after each progress report, so a user cancel takes effect at
            // the next report, not immediately.
            session.SendActionData(InstallerActionType.Downloading, e.ProgressPercentage);
            if (session.IsInstallationCancelled())
            {
                session.Log("CUSTOM ACTION Downloading is cancelled by user");
                downloadCancellationTokenSource.Cancel();
            }
        }

        public async Task<ActionResult> InstallAsync(string partnerId, bool isSilent, bool isStableChannel)
        {
            _isSilent = isSilent;

            logger.LogInformation("Starting TallaVik download");

            // The value is deleted before the conditional write so a SilentMode left by an earlier
            // silent run does not carry over into a non-silent one.
            registryService.DeleteValue("SilentMode");

            if (isSilent)
                registryService.WriteValue("SilentMode", "1");

            var customerId = generator.GetOrCreateCustomerId();
            // Reports 0% and checks for cancel before any network work starts, so a cancel at this
            // point costs nothing.
            session.SendActionData(InstallerActionType.Downloading, 0);
            if (session.IsInstallationCancelled())
            {
                session.Log("CUSTOM ACTION Downloading start is cancelled by user");
                return ActionResult.UserExit;
            }
            Optional.Option<string> localAppLocation;
            try
            {
                // The result is None when the download yields no file, and Some with the local
                // path otherwise.
                localAppLocation = await client.DownloadInstaller(customerId, isStableChannel, InstallArtifactType, downloadCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is mapped to UserExit here; any other exception from the
                // download propagates out of InstallAsync.
                logger.LogInformation("Download operation canceled");
                return ActionResult.UserExit;
            }

            var loadMessage = localAppLocation.HasValue ? "Package is loaded" : "Failed to load Package";
            logger.LogInformation(loadMessage);

            // Trace: None becomes Failure and skips install and launch. A None(UserExit) from
            // InstallInstaller2Package skips the launch and is returned by the second lambda. A
            // Success from LaunchInstaller2 leads to the event wait.
            return await localAppLocation
                    .WithException(ActionResult.Failure)
                    .FlatMapAsync(InstallInstaller2Package)
                    .MapAsync(LaunchInstaller2)
                    .MatchAsync(
                        async successCode =>
                        {
                            // A launch the user cancelled ends the install with its result;
                            // otherwise success depends only on which event the app signals.
                            if (successCode != ActionResult.Success)
                            {
                                return successCode;
                            }

                            return await WaitForSdkInstalled().ConfigureAwait(false);
                        },
                        errorActionResult => Task.FromResult(errorActionResult)
                        );
        }

        /// <summary>
        /// Blocks the calling thread for up to WaitTimeoutMin minutes, then returns an already
        /// completed task.
        /// </summary>
        private Task<ActionResult> WaitForSdkInstalled()
        {
            logger.LogInformation("Wait for Installer2 response");

            using var successEvent = ProtectedEventHelper.Create(InstallSuccessEventName, logger);
            using var errorEvent = ProtectedEventHelper.Create(InstallErrorEventName, logger);

            // Both events are reset so a signal left over from an earlier run is not read as this
            // run's result. Only a signal set after this point counts.
            successEvent.Reset();
            errorEvent.Reset();

            var eventsToWaitFor = new WaitHandle[]
            {
                successEvent,
                errorEvent,
            };

            var timeout = TimeSpan.FromMinutes(WaitTimeoutMin);
            // WaitAny returns the index of the signalled handle, the lowest index if both are set,
            // or WaitHandle.WaitTimeout after ten minutes.
            var waitResult = WaitHandle.WaitAny(eventsToWaitFor, timeout);
            // Only index 0 counts as success; index 1 and a timeout both map to Failure.
            var success = waitResult == 0;

            var eventName = success ? "installed" : "error";
            logger.LogInformation($"Wait for SDK status: {eventName}");

            return Task.FromResult(success ? ActionResult.Success : ActionResult.Failure);
        }

        private Task<ActionResult> LaunchInstaller2(DeploymentResult deploymentResult)
        {
            // Reports the Starting phase. A cancel seen here returns UserExit, which InstallAsync
            // returns without waiting for the events.
            session.SendActionData(InstallerActionType.Starting);

            if (session.IsInstallationCancelled())
            {
                logger.LogInformation("Launch is cancelled by user");
                return Task.FromResult(ActionResult.UserExit);
            }

            // An empty user SID queries the packages of the current user; the first package named
            // TallaVik is launched.
            var info = PackageManager.FindPackagesForUser(string.Empty)
                .FirstOrDefault(static e => e.Id.Name == "TallaVik");

            if (info != null)
            {
                try
                {
                    logger.LogInformation("Package is found in system and ready to launch");
                    // Builds the app user model ID from the package family name plus the
                    // application id App, the same ID the explorer fallback uses.
                    var packageAppUserModelId = $"{info.Id.FamilyName}!App";
                    var activationManager = new ApplicationActivationManagerClass();
                    // A negative HRESULT means activation failed, in which case the shell fallback
                    // is tried.
                    var hr = activationManager.ActivateApplication(
                        packageAppUserModelId,
                        _isSilent ? "--silent" : string.Empty,
                        ActivateOptions.None,
                        out _);

                    if (hr < 0)
                    {
                        logger.LogWarning(
                            "ActivateApplication returned HRESULT {Hr}. Falling back to explorer launch.",
                            hr);
                        LaunchUsingExplorerShell(info);
                    }
                    else
                    {
                        logger.LogInformation("Package Application is activated");
                    }
                }
                catch(Exception ex)
                {
                    // Exceptions from activation, such as COM errors, also fall back to the
                    // explorer shell launch.
                    logger.LogError(ex, "Failed to activate packaged app with arguments, falling back to explorer launch." + info.Id.FamilyName);
                    LaunchUsingExplorerShell(info);
                }
            }
            else
            {
                var message = "No Package was found for TallaVik";
                logger.LogError(message);
                // The exception is not turned into an ActionResult; it propagates through MapAsync
                // and out of InstallAsync.
                throw new InvalidOperationException(message);
            }
            // Returns Success after either activation or the explorer fallback; whether the app
            // actually started is decided later by the event wait.
            return Task.FromResult(ActionResult.Success);
        }

        private void LaunchUsingExplorerShell(Package info)
        {
            // The leading space separates the argument from the shell path inside the single
            // argument string passed to explorer.exe.
            var shellParameters = _isSilent ? " --silent" : string.Empty;
            var appUserModelId = $"shell:AppsFolder\\{info.Id.FamilyName}!App{shellParameters}";
            // Process.Start can return null, in which case there is nothing to wait for.
            using var process = Process.Start("explorer.exe", appUserModelId);
            process?.WaitForExit();
        }

        /// <summary>
        /// Some with a null value means registration succeeded, while None carries the ActionResult
        /// that InstallAsync returns.
        /// </summary>
        private async Task<Optional.Option<DeploymentResult, ActionResult>> InstallInstaller2Package(string localAppLocation)
        {
            session.SendActionData(InstallerActionType.Installing);

            if (session.IsInstallationCancelled())
            {
                // The downloaded file is deleted on cancel so no temporary package is left behind.
                CleanDownloadedPackage(localAppLocation);
                logger.LogInformation("Package2 installation is cancelled by user");
                return Optional.Option.None<DeploymentResult, ActionResult>(ActionResult.UserExit);
            }

            // Removes earlier registrations of the same name before the folder they may point at
            // is deleted and recreated.
            await RemoveExistingRegistrationsAsync();

            var installDir = PathHelper.GetInstaller2InstallFolder();
            // On failure, ExtractInstaller2 has already logged the error and deleted the download.
            var extractSucceeded = ExtractInstaller2(localAppLocation, installDir);
            if (!extractSucceeded)
            {
                return Optional.Option.None<DeploymentResult, ActionResult>(ActionResult.Failure);
            }

            // RegisterSparsePackageAsync deletes the downloaded package in every case, so only the
            // install folder is left to clean up.
            var deploymentSucceeded = await RegisterSparsePackageAsync(localAppLocation, installDir);
            if (deploymentSucceeded)
            {
                return Optional.Option.Some<DeploymentResult, ActionResult>(null);
            }

            // Registration failed; remove the extracted content so the directory isn't left empty/orphaned.
            try
            {
                if (Directory.Exists(installDir))
                {
                    Directory.Delete(installDir, true);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to clean up install directory after registration failure: " + installDir);
            }
            return Optional.Option.None<DeploymentResult, ActionResult>(ActionResult.Failure);
        }

        private bool ExtractInstaller2(string localAppLocation, string installDir)
        {
            try
            {
                // Existing content is deleted first because ExtractToDirectory without overwrite
                // throws when a target file already exists.
                if (Directory.Exists(installDir))
                {
                    logger.LogInformation("Deleting existing Security Center folder");
                    Directory.Delete(installDir, true);
                }

                Directory.CreateDirectory(installDir);
                // An MSIX is a zip archive, so its full content is unpacked into the folder the
                // sparse registration will point at.
                System.IO.Compression.ZipFile.ExtractToDirectory(localAppLocation, installDir);
                logger.LogInformation("MSIX extracted to " + installDir);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to extract MSIX to " + installDir);
                CleanDownloadedPackage(localAppLocation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Failures are logged and swallowed, so this cleanup never changes the outcome of the
        /// calling step.
        /// </summary>
        private void CleanDownloadedPackage(string localAppLocation)
        {
            try
            {
                if (File.Exists(localAppLocation))
                {
                    File.Delete(localAppLocation);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error deleting temporary file " + localAppLocation);
            }
        }

        /// <summary>
        /// Returns true only when the deployment operation completes without Error status and
        /// throws no exception.
        /// </summary>
        private async Task<bool> RegisterSparsePackageAsync(string packagePath, string installDir)
        {
            // Point the sparse package registration to the already extracted MSIX content directory on disk.
            var externalLocationPath = installDir.TrimEnd('\\') + '\\';
            // Example: C:\\Dir and C:\\Dir\\ both become C:\\Dir\\, giving a file URI that ends in
            // a slash and marks a directory.
            var externalLocationUri = new Uri(externalLocationPath);

            // The path must be absolute; a relative path makes this constructor throw before the
            // try block, and the exception leaves the method.
            var packageUri = new Uri(packagePath);

            var packageManager = new PackageManager();
            var options = new AddPackageOptions();
            options.ExternalLocationUri = externalLocationUri;

            LogExistingRegistrations(packageManager);
            logger.LogInformation(
                "[SparseDiag] Registering sparse package. PackageUri={PackageUri}, ExternalLocationUri={ExternalUri}, ExternalContentExists={ExternalExists}",
                packageUri,
                externalLocationUri,
                Directory.Exists(installDir));

            try
            {
                var deploymentOperation = packageManager.AddPackageByUriAsync(packageUri, options);
                // Bridges the WinRT operation to a Task. The handler completes it for any final
                // status, so the status is checked after the await.
                var completion = new TaskCompletionSource<bool>();
                deploymentOperation.Completed = (op, status) => completion.TrySetResult(true);
                await completion.Task.ConfigureAwait(false);
                var result = deploymentOperation.GetResults();
                if (deploymentOperation.Status == AsyncStatus.Error)
                {
                    // Cast to uint so the HRESULT logs as eight hex digits instead of a negative
                    // number.
                    var hr = (uint)deploymentOperation.ErrorCode.HResult;
                    logger.LogError(
                        "[SparseDiag] Failed to register Sparse Package. HRESULT=0x{Hr:X8}, ExtendedErrorCode=0x{Extended:X8}, ErrorText={ErrorText}, ActivityId={ActivityId}, PackageUri={PackageUri}, ExternalLocationUri={ExternalUri}",
                        hr,
                        (uint)result.ExtendedErrorCode.HResult,
                        result.ErrorText,
                        result.ActivityId,
                        packageUri,
                        externalLocationUri);
                    return false;
                }

                logger.LogInformation("[SparseDiag] Sparse package registered. ActivityId={ActivityId}", result.ActivityId);
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    "[SparseDiag] Failed to register Sparse Package (exception). HRESULT=0x{Hr:X8}, PackageUri={PackageUri}, ExternalLocationUri={ExternalUri}",
                    (uint)ex.HResult,
                    packageUri,
                    externalLocationUri);
                return false;
            }
            finally
            {
                // AddPackage* uses the ExternalLocation path and does not copy the MSIX payload.
                // It is safe to remove the temporary package copy here and keep the extracted content.
                CleanDownloadedPackage(packagePath);
            }

            return true;
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed cleanup does not stop the install.
        /// </summary>
        private async Task RemoveExistingRegistrationsAsync()
        {
            try
            {
                var packageManager = new PackageManager();
                // The list is materialized before any removal so the loop does not enumerate
                // packages while they are being removed.
                var existing = packageManager
                    .FindPackagesForUser(string.Empty)
                    .Where(p => p.Id.Name == "TallaVik")
                    .ToList();

                foreach (var package in existing)
                {
                    logger.LogWarning(
                        "[SparseDiag] Removing stale registration before install: {FullName}",
                        package.Id.FullName);
                    try
                    {
                        // Removals are awaited one at a time, and a failure on one package does
                        // not stop the rest.
                        await packageManager.RemovePackageAsync(package.Id.FullName);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(
                            ex,
                            "[SparseDiag] Failed to remove stale registration {FullName}",
                            package.Id.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[SparseDiag] Failed to enumerate registrations for pre-install cleanup");
            }
        }

        /// <summary>
        /// Diagnostic only: it logs the registrations present before AddPackageByUriAsync and never
        /// throws.
        /// </summary>
        private void LogExistingRegistrations(PackageManager packageManager)
        {
            try
            {
                var existing = packageManager.FindPackagesForUser(string.Empty)
                    .Where(p => p.Id.Name == "TallaVik")
                    .ToList();

                if (existing.Count == 0)
                {
                    logger.LogInformation("[SparseDiag] No existing registration found for {PackageName}", "TallaVik");
                    return;
                }

                foreach (var package in existing)
                {
                    logger.LogWarning(
                        "[SparseDiag] Existing registration: FullName={FullName}, Publisher={Publisher}, Version={Version}",
                        package.Id.FullName,
                        package.Id.Publisher,
                        package.Id.Version);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[SparseDiag] Failed to enumerate existing registrations");
            }
        }
    }
}
