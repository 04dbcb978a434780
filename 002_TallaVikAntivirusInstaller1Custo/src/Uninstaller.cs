/*
 * Runs the product's uninstall sequence as a Windows Installer custom action and reports Success,
 * Failure or UserExit. UninstallAsync drives fixed steps in order. It runs the SDK's own
 * uninstaller, found through a registry install location, and sends an uninstalled event through
 * the API client. It then deletes the driver file inside the packaged app, removes that package
 * with a bounded wait, and kills leftover processes. Last, it clears a registry value and the
 * customer id and deletes files with retries, then the folders. Only a failed SDK uninstall or an
 * unexpected exception turns the result into Failure; most other steps log their errors and let
 * the sequence go on.
 */
using TallaVik.Antivirus.ApiClient;
using TallaVik.Antivirus.Installer1.CustomActions.Enums;
using TallaVik.Antivirus.Installer1.CustomActions.Extensions;
using TallaVik.Antivirus.Installer1.CustomActions.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Optional;
using Optional.Async.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using static Optional.Option;
using WindowsInstaller = WixToolset.Dtf.WindowsInstaller;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.Xml.Linq;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    /// <summary>
    /// Holds the injected session, API client, logger, id generator and registry service, and uses
    /// them within one UninstallAsync call; the public UninstallEppSdk and GetSdkDirectory can also
    /// be called on their own.
    /// </summary>
    internal class Uninstaller
    {
        /// <summary>
        /// Executable inside the SDK folder, started with the argument "uninstallSdk".
        /// </summary>
        private const string EppUninstallerExeName = "endpointprotection.exe";
        /// <summary>
        /// Prefix used to build the driver's service name: for a manifest executable "Foo.Bar.exe"
        /// the name searched for is "R0Foo_Bar".
        /// </summary>
        private const string DriverFilePrefix = "R0";
        private const string DriverFileExtension = ".sys";
        /// <summary>
        /// The manifest's Application element and its Executable attribute give the app's
        /// executable name, which also names the driver file and service.
        /// </summary>
        private const string ManifestFileName = "AppxManifest.xml";
        private const string ManifestDescendantApplication = "Application";
        private const string ManifestDescendantExecutable = "Executable";

        // Upper bound for PackageManager.RemovePackageAsync. If exceeded, uninstall continues — package residue is tolerable.
        private const int RemovePackageTimeoutSec = 30;
        // Retries for deleting a file locked by another process. Only used on uninstall.
        private const int MaxRemoveAttempts = 5;
        /// <summary>
        /// Pause between file-deletion rounds, and also the longest wait for each killed process to
        /// exit; with 5 rounds there are at most 4 pauses, about 20 s in total.
        /// </summary>
        private const int RemoveCooldownMs = 5000;
        // Upper bound for waiting until the SDK folder is released; if exceeded, uninstall continues.
        private const int SdkReleaseTimeoutSec = 60;
        /// <summary>
        /// With a 60 s limit this gives at most about 120 checks of the SDK folder.
        /// </summary>
        private const int SdkReleasePollMs = 500;

        /// <summary>
        /// Used to send progress action data and to check whether the user cancelled.
        /// </summary>
        private readonly WindowsInstaller.Session session;
        private readonly IAntivirusApiClient antivirusApiClient;
        private readonly ILogger<Uninstaller> logger;
        /// <summary>
        /// Supplies the id sent with the uninstalled event; the same id is deleted later in the
        /// sequence.
        /// </summary>
        private readonly CustomerIdGenerator generator;
        private readonly RegistryService registryService;

        /// <summary>
        /// One instance serves both the package lookup and the package removal.
        /// </summary>
        private readonly PackageManager packageManager = new PackageManager();
        /// <summary>
        /// If the driver isn't stopped within this time, WaitForStatus throws, and the catch in
        /// RemoveSysLibreDriver skips deleting the file.
        /// </summary>
        private readonly TimeSpan libreDriverStopTimeout = TimeSpan.FromSeconds(5);

        public Uninstaller(
            WindowsInstaller.Session session,
            IAntivirusApiClient antivirusApiClient,
            ILogger<Uninstaller> logger,
            CustomerIdGenerator generator,
            RegistryService registryService)
        {
            this.session = session;
            this.antivirusApiClient = antivirusApiClient;
            this.logger = logger;
            this.generator = generator;
            this.registryService = registryService;
        }

        /// <summary>
        /// Returns UserExit only on a cancelled normal uninstall, Failure if the SDK step fails or
        /// anything throws, and Success otherwise, even when the driver, package or folder steps
        /// only logged errors.
        /// </summary>
        public async Task<WindowsInstaller.ActionResult> UninstallAsync(bool isReinstall)
        {
            // Stays true unless the SDK step or the outer catch clears it; the final ActionResult
            // is chosen from it.
            var result = true;

            try
            {
                session.SendActionData(InstallerActionType.Uninstalling);

                // Cancellation is checked only on a normal uninstall. A reinstall's cleanup always goes on
                // with the removal.
                if (!isReinstall && session.IsInstallationCancelled())
                {
                    logger?.LogInformation("Uninstalling is cancelled by user");

                    return WindowsInstaller.ActionResult.UserExit;
                }

                logger?.LogInformation("Uninstallation is started");

                // Read once, before the SDK uninstaller runs, and reused later to wait for the SDK
                // folder to empty; it is an empty string when the registry key or value is
                // missing, and UninstallEppSdk then treats the SDK as already gone.
                var sdkDirectory = GetSdkDirectory();

                // 1. Uninstall SDK
                UninstallEppSdk(sdkDirectory)
                    .MatchNone(e =>
                    {
                        result = false;
                        logger?.LogError(e, "Error during SDK uninstallation");
                    });

                // An SDK failure ends the uninstall here, before the event, the package removal or
                // any deletion takes place.
                if (!result)
                {
                    return WindowsInstaller.ActionResult.Failure;
                }

                // The id is fetched before the event is sent and deleted only afterwards, so this
                // order must hold for the event to carry it.
                var customerId = generator.GetOrCreateCustomerId();

                // 2. Send Uninstalled Event
                await SendUninstalledEventAsync(customerId);

                // An empty user id asks for the current user's packages; only the first package
                // whose name is exactly "TallaVik" is used.
                var package = packageManager
                        .FindPackagesForUser(string.Empty)
                        .FirstOrDefault(e => e.Id.Name == "TallaVik");

                // Driver removal reads the package's installed location, so it has to run while
                // the package is still installed.
                if (package != null)
                {
                    // 3. Remove Libre driver (.sys) before uninstalling package
                    RemoveSysLibreDriver(package);

                    // 4. Uninstall Package
                    // The wait for PackageManager.RemovePackageAsync is bounded: if it doesn't return within 30 s
                    // we log and continue with directory cleanup.
                    (await UninstallInstaller2Package(package.Id.FullName)).MatchNone(e => logger?.LogError(e));
                }
                else
                {
                    // With no package, the driver and package steps are skipped and the sequence
                    // goes on to process and folder cleanup.
                    logger?.LogError("No Package was found for TallaVik");
                }

                // 5. Terminate any leftover app processes so their file locks
                // don't block directory removal.
                TerminateAppProcesses();

                registryService.DeleteValue("SilentMode");

                generator.DeleteCustomerId();

                // 6. Remove the install directory, wait for the SDK folder to be released,
                // then remove the parent directory
                var installer2ExternalPath = PathHelper.GetInstaller2InstallFolder();
                // If any file stays locked, this returns without deleting the install folder; the
                // parent deletion below is still tried and logs its own failure.
                await DeleteInstallDirectoryAsync(installer2ExternalPath);

                await WaitForSdkDirectoryReleaseAsync(sdkDirectory);

                // The parent of the install folder, e.g. "...\Parent\Install" gives "...\Parent";
                // a null result makes DeleteDirectory do nothing, because Directory.Exists(null)
                // is false.
                var installDirectory = Path.GetDirectoryName(installer2ExternalPath);
                DeleteDirectory(installDirectory);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, such as one thrown by the generator or the
                // registry service, ends the sequence with Failure.
                result = false;
                logger?.LogError(ex, "Error during uninstallation");
            }

            return result
                ? WindowsInstaller.ActionResult.Success
                : WindowsInstaller.ActionResult.Failure;
        }

        /// <summary>
        /// Any failure to send the event is logged and swallowed, so it never affects the uninstall
        /// result.
        /// </summary>
        private async Task SendUninstalledEventAsync(string deviceId)
        {
            try
            {
                await antivirusApiClient
                    .SendUninstalledEventAsync(deviceId)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Failed to send Uninstalled event during uninstallation");
            }
        }

        /// <summary>
        /// Stops the driver service named after the package's executable, then deletes its .sys
        /// file from the package folder; every error, including a stop timeout, is logged and
        /// swallowed.
        /// </summary>
        private void RemoveSysLibreDriver(Package package)
        {
            try
            {
                var installedLocation = package.InstalledLocation.Path;

                // The manifest's executable name without its extension, e.g. "Foo.Bar"; the driver
                // file is then "Foo.Bar.sys" in the package folder.
                var driverExeName = GetPackageExeName(package.InstalledLocation.Path);
                var driverSysName = $"{driverExeName}{DriverFileExtension}";
                var driverSysLocation = Path.Combine(installedLocation, driverSysName);

                // A missing driver file ends the step before any service is looked up or stopped.
                if (!File.Exists(driverSysLocation))
                {
                    logger?.LogInformation($"Libre driver file not found. Path: {driverSysLocation}");

                    return;
                }

                var targetDriverName = $"{DriverFilePrefix}{driverExeName.Replace(".", "_")}";
                // Matches on a substring of the service name among device driver services, taking
                // the first match.
                var driver = ServiceController
                    .GetDevices()
                    .FirstOrDefault(s => s.ServiceName.Contains(targetDriverName));

                // A missing or already stopped service skips the stop and goes straight to
                // deleting the file.
                if (driver != null && driver.Status != ServiceControllerStatus.Stopped)
                {
                    logger?.LogInformation("Attempt to stop Libre driver");

                    driver.Stop();
                    driver.WaitForStatus(ServiceControllerStatus.Stopped, libreDriverStopTimeout);

                    logger?.LogInformation("Libre driver is stopped");
                }

                // Checked again because the file can change state while the service is stopping.
                if (File.Exists(driverSysLocation))
                {
                    File.Delete(driverSysLocation);

                    logger?.LogInformation("Libre driver file is removed");
                }
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Failed to remove Libre driver .sys file");
            }
        }

        /// <summary>
        /// Returns Some with the result on success, Some(null) on timeout, and None with "code
        /// text" when the removal reports an error.
        /// </summary>
        private async Task<Option<DeploymentResult, string>> UninstallInstaller2Package(string packageName)
        {
            // Wrapped in a Task so it can race a delay in Task.WhenAny; the removal isn't
            // cancelled when the delay wins.
            var deploymentTask = Task.Run(async () => await packageManager.RemovePackageAsync(packageName));
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(RemovePackageTimeoutSec));

            if (await Task.WhenAny(deploymentTask, timeoutTask) == timeoutTask)
            {
                logger?.LogWarning(
                    $"Package removal timed out after {RemovePackageTimeoutSec} seconds. " +
                    "Proceeding as if successful.");

                // A null Some counts as success, so the caller's MatchNone logs nothing on
                // timeout.
                return Some<DeploymentResult, string>(null);
            }

            var result = await deploymentTask;

            logger?.LogInformation($"Package {packageName} removal completed.");

            // Success depends only on ErrorText being empty; e.g. a non-empty ErrorText "X" with
            // code 5 gives None("5 X").
            return string.IsNullOrEmpty(result.ErrorText)
                ? Some<DeploymentResult, string>(result)
                : None<DeploymentResult, string>($"{result.ExtendedErrorCode} {result.ErrorText}");
        }

        /// <summary>
        /// Public entry that reads the SDK location from the registry on each call.
        /// </summary>
        public Option<bool, Exception> UninstallEppSdk()
        {
            return UninstallEppSdk(GetSdkDirectory());
        }

        private Option<bool, Exception> UninstallEppSdk(string eppFolder)
        {
            // Also covers an empty path from GetSdkDirectory, since Directory.Exists("") is false.
            if (!Directory.Exists(eppFolder))
            {
                logger?.LogInformation("SDK already uninstalled");

                return Some<bool, Exception>(true);
            }

            var fullPath = Path.Combine(eppFolder, EppUninstallerExeName);

            if (!File.Exists(fullPath))
            {
                logger?.LogWarning(
                    $"SDK uninstaller not found at {fullPath}. Treating SDK as already uninstalled");

                return Some<bool, Exception>(true);
            }

            logger?.LogInformation("Uninstalling SDK");

            // Output is redirected so the tool's stdout can be logged and used to judge success.
            var processStartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = fullPath,
                Arguments = "uninstallSdk",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                Verb = "runas"
            };

            try
            {
                using var process = Process.Start(processStartInfo);

                // Blocks until the child closes its stdout, which normally means it has finished
                // writing.
                var output = process.StandardOutput.ReadToEnd();

                // Drain stdout before WaitForExit to avoid deadlock on a full pipe buffer,
                // then wait for the child to finish.
                process.WaitForExit();

                logger?.LogInformation($"SDK uninstall output: {output}");

                // An empty output is treated as a failed SDK uninstallation.
                if (string.IsNullOrEmpty(output))
                {
                    var invalidOp = new InvalidOperationException(
                        "SDK uninstall returned no output — SDK was not deleted");

                    logger?.LogError(invalidOp.Message);

                    return None<bool, Exception>(invalidOp);
                }

                return Some<bool, Exception>(true);
            }
            catch (Exception e)
            {
                // A failure to start the process or to read its output lands here and fails the
                // SDK step.
                logger?.LogError($"Error while uninstalling SDK. Message: {e.Message}");

                return None<bool, Exception>(e);
            }
        }

        /// <summary>
        /// Reads InstallLocation from the SDK's uninstall registry key in the 64-bit view, so the
        /// same key is read whether this process is 32- or 64-bit.
        /// </summary>
        public string GetSdkDirectory()
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var subKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{68E1CCB4-4965-4713-BDEB-77F6D6C9BF9D}_is1");

            if (subKey == null)
            {
                logger.LogInformation("SDK registry key not found");

                return string.Empty;
            }

            // A missing value becomes an empty string rather than null.
            var sdkLocation = subKey.GetValue("InstallLocation")?.ToString() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(sdkLocation))
            {
                logger.LogError("InstallLocation value is empty or missing");

                // An empty or whitespace value is returned as is; callers treat it as "no SDK
                // folder".
                return sdkLocation;
            }

            logger.LogInformation("Found previous SDK installation path: " + sdkLocation);

            return sdkLocation;
        }

        /// <summary>
        /// Returns the Executable attribute of the manifest's first Application element with its
        /// folder and extension removed, or null when the manifest, element or attribute is
        /// missing.
        /// </summary>
        private string GetPackageExeName(string packageLocation)
        {
            var manifestLocation = Path.Combine(packageLocation, ManifestFileName);

            if (!File.Exists(manifestLocation))
            {
                return null;
            }

            using var fs = File.OpenRead(manifestLocation);

            var document = XDocument.Load(fs);
            // Matching by LocalName ignores the manifest's XML namespace.
            var appDescendant = document.Descendants().FirstOrDefault(x => x.Name.LocalName == ManifestDescendantApplication);

            if (appDescendant == null)
            {
                logger.LogError("Application info not found to get Executable file name");

                return null;
            }

            var exeName = appDescendant.Attribute(ManifestDescendantExecutable)?.Value;

            if (string.IsNullOrEmpty(exeName))
            {
                logger.LogError("Executable file name not found");

                return null;
            }

            logger.LogTrace($"Executable file name is {exeName}");

            // For example "Foo.Bar.exe" gives "Foo.Bar", and a value with a folder such as
            // "bin\Foo.exe" gives "Foo".
            return Path.GetFileNameWithoutExtension(exeName);
        }

        /// <summary>
        /// Deletes every file under the folder with retries, then the folder itself, but only when
        /// no file is left over; otherwise it logs diagnostics and leaves the folder in place.
        /// </summary>
        private async Task DeleteInstallDirectoryAsync(string installPath)
        {
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
            {
                return;
            }

            List<string> filesToDelete;
            try
            {
                // The file list is taken once; files that appear later aren't retried, though the
                // recursive folder delete below would take them.
                filesToDelete = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Failed to read files from directory: {installPath}");
                return;
            }

            var failedFiles = await DeleteFilesWithRetryAsync(filesToDelete, installPath);

            if (failedFiles.Count > 0)
            {
                // Aborting here keeps a recursive delete from failing partway on locked files.
                logger?.LogError(
                    $"Failed to delete {failedFiles.Count} files in '{installPath}'. Directory removal aborted.");

                // Diagnostics: list each locked filename and a snapshot of TallaVik* processes
                // still running at this moment.
                logger?.LogError(
                    "[UninstallDiag] Locked files (up to 20): {Files}",
                    string.Join("; ", failedFiles.Select(Path.GetFileName).Take(20)));
                // Lists the processes that might hold the locks.
                LogRunningTallaVikProcesses();

                return;
            }

            DeleteDirectory(installPath);
        }

        /// <summary>
        /// Each round tries every file left from the previous round, and any exception counts as
        /// locked; it stops after 5 rounds or when none remain. E.g. 3 files with one locked until
        /// round 2 gives round 1 leaving 1, a 5 s pause, then round 2 returning an empty list.
        /// </summary>
        private async Task<List<string>> DeleteFilesWithRetryAsync(List<string> files, string installPath)
        {
            var currentFiles = files;

            for (int attempt = 1; attempt <= MaxRemoveAttempts; attempt++)
            {
                var locked = new List<string>();

                foreach (var filePath in currentFiles)
                {
                    try
                    {
                        // Clears read-only and similar attributes, which would otherwise make
                        // File.Delete throw.
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                    catch
                    {
                        locked.Add(filePath);
                    }
                }

                currentFiles = locked;

                if (currentFiles.Count == 0)
                {
                    break;
                }

                // No pause after the last round, since no further attempt follows.
                if (attempt < MaxRemoveAttempts)
                {
                    logger?.LogWarning(
                        $"Attempt {attempt}: {currentFiles.Count} " +
                        $"files locked in '{installPath}'. " +
                        $"Retrying in {MaxRemoveAttempts} seconds...");

                    await Task.Delay(RemoveCooldownMs);
                }
            }

            return currentFiles;
        }

        /// <summary>
        /// Kills each process by name, waits up to 5 s for it to exit and disposes it; a failure on
        /// one process is logged and the loop goes on to the rest.
        /// </summary>
        private void TerminateAppProcesses()
        {
            try
            {
                // Matches only processes named exactly "TallaVik", unlike the diagnostic listing,
                // which matches any name containing it without regard to case.
                foreach (var p in Process.GetProcessesByName("TallaVik"))
                {
                    try
                    {
                        logger?.LogInformation(
                            "[UninstallDiag] Terminating '{Name}' (pid={Pid}) to release locked files before directory removal",
                            p.ProcessName, p.Id);

                        p.Kill();
                        p.WaitForExit(RemoveCooldownMs);
                    }
                    catch (Exception e)
                    {
                        logger?.LogWarning(e, "[UninstallDiag] Failed to terminate process pid={Pid}", p.Id);
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                logger?.LogError(e, "[UninstallDiag] Failed to enumerate/terminate app processes");
            }
        }

        /// <summary>
        /// Case-insensitive substring match, so names like "tallavikhelper" are listed too.
        /// </summary>
        private void LogRunningTallaVikProcesses()
        {
            try
            {
                var running = Process.GetProcesses()
                    .Where(p => p.ProcessName.IndexOf("TallaVik", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => $"{p.ProcessName}(pid={p.Id})")
                    .ToList();

                logger?.LogWarning(
                    "[UninstallDiag] Running TallaVik processes while files were locked: {Procs}",
                    running.Count == 0 ? "<none>" : string.Join(", ", running));
            }
            catch (Exception e)
            {
                logger?.LogError(e, "[UninstallDiag] Failed to enumerate running processes");
            }
        }

        /// <summary>
        /// Polls the SDK folder every 500 ms until it is empty or gone, giving up after 60 s; it
        /// only waits and never deletes the folder itself.
        /// </summary>
        private async Task WaitForSdkDirectoryReleaseAsync(string sdkDirectory)
        {
            if (string.IsNullOrEmpty(sdkDirectory))
            {
                return;
            }

            var timeout = TimeSpan.FromSeconds(SdkReleaseTimeoutSec);
            var stopwatch = Stopwatch.StartNew();

            // Checked before the first delay, so a folder that is already empty or missing costs
            // no wait.
            while (!IsDirectoryEmptyOrMissing(sdkDirectory))
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    logger?.LogWarning(
                        "[UninstallDiag] SDK folder is not released after {Sec} s, removing it anyway: {Path}",
                        SdkReleaseTimeoutSec, sdkDirectory);

                    return;
                }

                await Task.Delay(SdkReleasePollMs);
            }

            logger?.LogInformation(
                "[UninstallDiag] SDK folder is released after {Ms} ms: {Path}",
                stopwatch.ElapsedMilliseconds, sdkDirectory);
        }

        /// <summary>
        /// Any error while checking counts as "not empty", so the caller keeps polling until its
        /// timeout.
        /// </summary>
        private static bool IsDirectoryEmptyOrMissing(string path)
        {
            try
            {
                return !Directory.Exists(path)
                       || !Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recursive delete used for both the install folder and its parent; errors are logged, not
        /// thrown, so the uninstall result is unaffected.
        /// </summary>
        private void DeleteDirectory(string installPath)
        {
            if (!Directory.Exists(installPath))
            {
                return;
            }

            try
            {
                Directory.Delete(installPath, true);

                logger?.LogInformation("Install directory completely removed: " + installPath);
            }
            catch (Exception e)
            {
                logger?.LogError(e, "Failed to remove the directory: " + installPath);
            }
        }
    }
}
