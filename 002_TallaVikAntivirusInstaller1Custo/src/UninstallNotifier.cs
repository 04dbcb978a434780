/*
 * Runs three steps in order. It sends custom control code 128 to the TallaVikService service,
 * activates the TallaVik package with the /uninstalling argument, then polls every 250 ms for up
 * to 15 seconds until no TallaVik process remains. NotifyService and NotifyApp catch and log their
 * exceptions, and WaitForAppExit gives up at its deadline, so none of the steps stops the
 * uninstall.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Windows.Management.Deployment;
using Microsoft.Extensions.Logging;
using ActivateOptions = TallaVik.Antivirus.Installer1.CustomActions.Helpers.ActivateOptions;
using ApplicationActivationManagerClass = TallaVik.Antivirus.Installer1.CustomActions.Helpers.ApplicationActivationManagerClass;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    /// <summary>
    /// Notifies the running service and the app that the uninstall is starting,
    /// so they can shut themselves down, and waits for the app to exit
    /// before the uninstall continues.
    /// </summary>
    internal class UninstallNotifier
    {
        /// <summary>
        /// Custom service control codes lie in the range 128 to 255. This value reaches the
        /// service's custom-command handler.
        /// </summary>
        private const int UninstallStartingCommand = 128;
        private const string ServiceName = "TallaVikService";
        private const string UninstallingArgument = "/uninstalling";

        private static readonly TimeSpan AppExitTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan AppExitPollInterval = TimeSpan.FromMilliseconds(250);

        private readonly ILogger<UninstallNotifier> logger;

        public UninstallNotifier(ILogger<UninstallNotifier> logger)
        {
            this.logger = logger;
        }

        public void Notify()
        {
            NotifyService();
            NotifyApp();
            WaitForAppExit();
        }

        private void NotifyService()
        {
            try
            {
                using var service = new ServiceController(ServiceName);
                // Sending a control to a service that is not running fails, so that case is logged
                // and skipped.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    logger.LogInformation("Service is not running; nothing to notify about the uninstall");
                    return;
                }

                service.ExecuteCommand(UninstallStartingCommand);
                logger.LogInformation("Service is notified about the uninstall");
            }
            catch (Exception ex)
            {
                // The service may be not installed or not responding; the uninstall must continue.
                logger.LogWarning(ex, "Failed to notify the service about the uninstall");
            }
        }

        private void NotifyApp()
        {
            try
            {
                // An empty user SID queries packages for the current user, so the app is found
                // only if it is registered for the user running this action.
                var package = new PackageManager().FindPackagesForUser(string.Empty)
                    .FirstOrDefault(p => p.Id.Name == "TallaVik");
                if (package is null)
                {
                    logger.LogInformation("App package is not registered; nothing to notify about the uninstall");
                    return;
                }

                // The AUMID is the package family name plus "!App". The returned process ID is
                // discarded.
                var hr = new ApplicationActivationManagerClass().ActivateApplication(
                    package.Id.FamilyName + "!App", UninstallingArgument, ActivateOptions.None, out _);

                // Activation failure arrives as a negative HRESULT, not as an exception.
                if (hr < 0)
                {
                    logger.LogWarning("Failed to notify the app about the uninstall. HRESULT {Hr}", hr);
                    return;
                }

                logger.LogInformation("App is notified about the uninstall");
            }
            catch (Exception ex)
            {
                // The app may be closed already; the uninstall proceeds even if the notification fails.
                logger.LogWarning(ex, "Failed to notify the app about the uninstall");
            }
        }

        private void WaitForAppExit()
        {
            // Example: with a 15 s timeout and 250 ms polls, a lingering app is counted about 61
            // times before the wait gives up.
            var deadline = DateTime.UtcNow + AppExitTimeout;
            while (true)
            {
                var processes = Process.GetProcessesByName("TallaVik");
                var runningCount = processes.Length;
                // The Process objects are needed only for the count, so each is disposed at once
                // to release its handle.
                foreach (var process in processes)
                {
                    process.Dispose();
                }

                if (runningCount == 0)
                {
                    logger.LogInformation("App has exited before the service stops");
                    return;
                }

                // The deadline is checked after counting, so at least one count happens even with
                // a zero timeout.
                if (DateTime.UtcNow >= deadline)
                {
                    logger.LogWarning("{Count} app process(es) still running after {Timeout}s; the uninstall continues",
                        runningCount, AppExitTimeout.TotalSeconds);
                    return;
                }

                Thread.Sleep(AppExitPollInterval);
            }
        }
    }
}
