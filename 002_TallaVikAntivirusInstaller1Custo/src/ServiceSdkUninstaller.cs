using System;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TallaVik.Antivirus.Installer1.CustomActions.Helpers;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    /// <summary>
    /// Orders the TallaVik service to remove the SDK instead of removing it from the installer.
    /// </summary>
    internal class ServiceSdkUninstaller
    {
        /// <summary>
        /// Custom service control codes must lie in 128 to 255; the service's handler has to map
        /// this value to the SDK uninstall.
        /// </summary>
        private const int UninstallSdkCommand = 129;

        // Result events the service signals by the uninstallation outcome,
        // the SDK removal itself is detected by the SDK registry key leaving.
        private const string UninstallSuccessEventName =
            "Global\\TallaVikSdkUninstallSuccess";
        private const string UninstallErrorEventName =
            "Global\\TallaVikSdkUninstallError";

        private const string ServiceName = "TallaVikService";

        /// <summary>
        /// The result wait gets 3 minutes; the follow-up key poll adds at most 1 more, so Uninstall
        /// blocks for about 4 minutes at worst.
        /// </summary>
        private static readonly TimeSpan ResultTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan SdkRemovalTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan SdkRemovalPollInterval = TimeSpan.FromMilliseconds(500);

        private readonly ILogger<ServiceSdkUninstaller> logger;

        public ServiceSdkUninstaller(ILogger<ServiceSdkUninstaller> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Starts the SDK removal through the protection service.
        ///
        /// The result is not fatal for the uninstaller: when the service cannot be reached or
        /// does not remove the SDK in time, only warnings are logged.
        /// </summary>
        public void Uninstall()
        {
            // Neither attempt nor wait for the result when the SDK is already absent.
            if (!IsSdkInstalled())
            {
                logger.LogInformation("SDK is not installed; nothing to ask the service to uninstall");
                return;
            }

            // The events are created before the command is sent so a signal the service sets right
            // away is not missed.
            using var successEvent = ProtectedEventHelper.Create(UninstallSuccessEventName, logger);
            using var errorEvent = ProtectedEventHelper.Create(UninstallErrorEventName, logger);

            if (!RequestUninstall())
            {
                return;
            }

            var eventIndex = WaitHandle.WaitAny(new WaitHandle[] { successEvent, errorEvent }, ResultTimeout);
            // Error and timeout both count as not removed, so the key poll only runs after a
            // success signal.
            var removed = eventIndex == 0;
            if (eventIndex == WaitHandle.WaitTimeout)
            {
                logger.LogWarning(
                    "Service did not report the SDK uninstall within {Timeout} min",
                    ResultTimeout.TotalMinutes);
            }

            // The SDK removal itself is detected by the SDK registry key leaving, the key check bounds the wait.
            if (removed)
            {
                WaitForSdkRemoval();
            }

            // The key state is checked again here, so the log shows whether the SDK is really gone
            // whatever the service reported.
            logger.LogInformation(
                "SDK uninstall through the service finished. Uninstalled={Uninstalled}, SdkStillInstalled={SdkInstalled}",
                removed,
                IsSdkInstalled());
        }

        /// <summary>
        /// Gives the command to the service. False when the service is not running, in which case it cannot remove
        /// the SDK at all, the wait for the result would only end in a timeout.
        /// </summary>
        private bool RequestUninstall()
        {
            try
            {
                using var service = new ServiceController(ServiceName);
                // A stopped or pending service cannot take the command; ExecuteCommand would
                // throw, and waiting would only time out.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    logger.LogInformation("Service is not running; it cannot uninstall the SDK");
                    return false;
                }

                service.ExecuteCommand(UninstallSdkCommand);
                logger.LogInformation("Service is asked to uninstall the SDK");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to ask the service to uninstall the SDK");
                return false;
            }
        }

        private void WaitForSdkRemoval()
        {
            var deadline = DateTime.UtcNow + SdkRemovalTimeout;
            while (IsSdkInstalled())
            {
                // Checked after each key probe, so a key that disappears right at the deadline
                // still counts as removed.
                if (DateTime.UtcNow >= deadline)
                {
                    logger.LogWarning(
                        "SDK is still installed {Timeout} min after the service reported the uninstall",
                        SdkRemovalTimeout.TotalMinutes);
                    return;
                }

                // Polls twice a second, about 120 checks within the 1 minute limit.
                Thread.Sleep(SdkRemovalPollInterval);
            }
        }

        private static bool IsSdkInstalled()
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{68E1CCB4-4965-4713-BDEB-77F6D6C9BF9D}_is1");
            // The SDK counts as installed exactly when its uninstall entry exists.
            return key != null;
        }
    }
}
