/*
 * Drives the endpoint protection SDK through its client: it switches firewall, real-time and net
 * protection on and off, applies firewall inspect answers, blocking pages, a license and path
 * protection, uninstalls the SDK, and waits out an SDK update. Every public operation first goes
 * through CheckIsClientConnected, which may reinitialize the client, and most of them log
 * exceptions and return false rather than throwing. SDK objects are created lazily into fields and
 * shared across calls until the client raises Reinitialized, which clears them. State is read from
 * the cached plain objects, while changes go through instances bound to the one shared
 * MessageRecorder, after which the recorder's send call is made. Blocking page and license files
 * are checked by the artifact policy before they reach the SDK.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avira.EndpointProtection;
using TallaVik.Antivirus.EndpointProtectionClient;
using TallaVik.Antivirus.WindowsService.Models;
using TallaVik.WindowsServiceApi;
using MessageRpc.Net;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TallaVik.Antivirus.WindowsService.Services
{
    public class SdkManagementService : ISdkManagementService
    {
        /// <summary>
        /// Minutes allowed for each of the two waits in WaitForSdkUpdateCompletionAsync, the
        /// update-finished wait and the reconnect wait, so together with the fixed delay they can
        /// block for about ten and a half minutes before any reinitialization.
        /// </summary>
        private const int SdkResponseWaitTimeMin = 5;
        /// <summary>
        /// Minutes the uninstall waits for the uninstaller process to exit before it logs a timeout
        /// and reports failure.
        /// </summary>
        private const int SdkUninstallWaitTimeMin = 3;
        /// <summary>
        /// Fixed pause taken before subscribing to updater events, and only when an update is found
        /// running.
        /// </summary>
        private const int SdkUpdateWaitTimeMs = 30_000;
        /// <summary>
        /// Uninstaller exit codes treated as success; 3010 is the success-with-reboot case, and
        /// either one makes UninstallSdkAsync return true.
        /// </summary>
        private const int SdkUninstalled = 0;
        private const int SdkUninstalledRebootNeeded = 3010;

        private readonly IEndpointProtectionClient _client;
        private readonly IUpdateArtifactPolicy _artifactPolicy;
        private readonly ILogger<SdkManagementService> _logger;
        /// <summary>
        /// Recorder shared by every write path; it is created on first need and kept until
        /// reinitialization, so calls from different methods go through the same instance.
        /// </summary>
        private MessageRecorder? _messageRecorder;
        /// <summary>
        /// Lazily created SDK objects used for state reads; each stays null until first use and is
        /// reset to null by OnClientReinitialized.
        /// </summary>
        private IFirewallConfigurator? _firewallConfigurator;
        private IUpdater? _updater;
        private IRealTimeProtectionConfigurator? _realTimeProtectionConfigurator;
        private IRealTimeProtection? _realTimeProtection;
        private INetProtection? _netProtection;
     
        private bool IsClientConnected => _client.Connected;

        public SdkManagementService(IEndpointProtectionClient client, IUpdateArtifactPolicy artifactPolicy, ILogger<SdkManagementService> logger)
        {
            _client = client;
            _artifactPolicy = artifactPolicy;
            _logger = logger;
            // Subscribing here drops cached objects whenever the client rebuilds its connection,
            // whichever caller triggered the rebuild.
            _client.Reinitialized += OnClientReinitialized;
        }

        /// <summary>
        /// A reinitialization creates a fresh connection, so the SDK objects built
        /// against the old one are dropped and re-created against the new connection
        /// on next use.
        /// </summary>
        private void OnClientReinitialized(object? sender, EventArgs e)
        {
            _logger.LogInformation("SDK client was reinitialized — dropping cached SDK objects");

            // Only the references are cleared; each method re-creates what it needs through its
            // ??= on its next call.
            _messageRecorder = null;
            _firewallConfigurator = null;
            _updater = null;
            _realTimeProtectionConfigurator = null;
            _realTimeProtection = null;
            _netProtection = null;
        }

        public bool ActivateFirewall()
        {
            // Fails fast when the client cannot be connected, before any SDK object is created.
            if (!CheckIsClientConnected()) return false;

            // The plain configurator serves only the Enabled read; the recorder is created
            // alongside it because the write below needs it.
            _firewallConfigurator ??= _client.CreateFirewallConfigurator();
            _messageRecorder ??= _client.CreateMessageRecorder();
            if (_firewallConfigurator == null) return false;

            try
            {
                // Returns true only when a change was issued; an already enabled firewall yields
                // false, just as a failure does.
                if (!_firewallConfigurator.Enabled)
                {
                    // The write goes through a fresh configurator bound to the recorder, and the
                    // recorder's send call follows the property set.
                    var recordingFirewallConfigurator = _client.CreateFirewallConfigurator(_messageRecorder);
                    recordingFirewallConfigurator.Enabled = true;
                    _messageRecorder.SendCallsWithoutUacForTrustedClients();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to activate Firewall");
            }

            return false;
        }

        public bool ActivateRealtimeProtection()
        {
            if (!CheckIsClientConnected()) return false;

            _realTimeProtection ??= _client.CreateRealtimeProtection();
            if (_realTimeProtection == null) return false;

            try
            {
                // Unlike the deactivate path, start is called on the cached object directly with
                // no recorder involved; an already active protection returns false.
                if (!_realTimeProtection.IsActive())
                {
                    _realTimeProtection.StartProtection();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to activate Realtime Protection");
            }

            return false;
        }

        public bool ActivateNetProtection()
        {
            if (!CheckIsClientConnected()) return false;

            _netProtection ??= _client.CreateNetProtection();
            if (_netProtection == null) return false;

            try
            {
                // Same pattern as real-time protection: a direct start on the cached object, and
                // false when it is already active.
                if (!_netProtection.IsActive())
                {
                    _netProtection.StartProtection();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to activate Net Protection");
            }

            return false;
        }

        public bool DeactivateFirewall()
        {
            if (!CheckIsClientConnected()) return false;

            _firewallConfigurator ??= _client.CreateFirewallConfigurator();
            _messageRecorder ??= _client.CreateMessageRecorder();
            if (_firewallConfigurator == null) return false;

            try
            {
                // Mirror of ActivateFirewall: false when already disabled, and true only after the
                // recorded disable is sent.
                var isEnabled = _firewallConfigurator.Enabled;
                if (isEnabled)
                {
                    var recordingFirewallConfigurator = _client.CreateFirewallConfigurator(_messageRecorder);
                    recordingFirewallConfigurator.Enabled = false;
                    _messageRecorder.SendCallsWithoutUacForTrustedClients();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to deactivate Firewall");
            }

            return false;
        }

        public bool DeactivateRealtimeProtection()
        {
            if (!CheckIsClientConnected()) return false;

            _realTimeProtection ??= _client.CreateRealtimeProtection();
            _messageRecorder ??= _client.CreateMessageRecorder();

            if (_realTimeProtection == null) return false;

            try
            {
                var isActive = _realTimeProtection.IsActive();
                if (isActive)
                {
                    // Stop goes through a recording instance, so the recorder is created up front
                    // even when protection turns out to be inactive.
                    var recordingRealTimeProtection = _client.CreateRealtimeProtection(_messageRecorder);
                    recordingRealTimeProtection.StopProtection();
                    _messageRecorder.SendCallsWithoutUacForTrustedClients();
                    return true;
                }
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to deactivate Realtime Protection");
            }

            return false;
        }

        public bool DeactivateNetProtection()
        {
            if (!CheckIsClientConnected()) return false;

            _netProtection ??= _client.CreateNetProtection();
            _messageRecorder ??= _client.CreateMessageRecorder();
            if (_netProtection == null) return false;

            try
            {
                var isActive = _netProtection.IsActive();
                if (isActive)
                {
                    // As with real-time protection, the state is read from the cached object and
                    // the stop is recorded and then sent.
                    var recordingNetProtection = _client.CreateNetProtection(_messageRecorder);
                    recordingNetProtection.StopProtection();
                    _messageRecorder.SendCallsWithoutUacForTrustedClients();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to deactivate Net Protection");
            }
            
            return false;
        }

        public bool ApplyFirewallInspectAnswer(TallaVik.WindowsServiceApi.InspectAnswer request)
        {
            if (!CheckIsClientConnected()) return false;

            _messageRecorder ??= _client.CreateMessageRecorder();
            // No cached configurator is used here; a recording instance is created for each answer
            // because nothing needs to be read first.
            var firewallConfigurator = _client.CreateFirewallConfigurator(_messageRecorder);
            if (firewallConfigurator == null) return false;

            try
            {
                // Maps the service API answer to the SDK rule action. Any value other than the
                // three listed falls to BlockOnce, so an unrecognised answer blocks this one time
                // instead of allowing it.
                var action = request.AnswerAction switch
                {
                    AnswerAction.Permit => RuleAction.Allow,
                    AnswerAction.Block => RuleAction.Block,
                    AnswerAction.PermitOnce => RuleAction.AllowOnce,
                    _ => RuleAction.BlockOnce
                };

                // Both types are named InspectAnswer, so the SDK one is fully qualified; only the
                // id and the mapped action are carried over.
                var inspectAnswer = new Avira.EndpointProtection.InspectAnswer
                {
                    InspectId = request.InspectId,
                    Action = action,
                };

                firewallConfigurator.ApplyInspectAnswer(inspectAnswer);
                _messageRecorder.SendCallsWithoutUacForTrustedClients();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply Firewall Inspect Answer");
            }

            return false;
        }

        public bool UpdateNetProtectionBlockingPage(PageInfo pageInfo)
        {
            if (!CheckIsClientConnected()) return false;

            // The file is validated before the recorder or configurator is created, so a rejected
            // page leaves SDK state untouched.
            var validation = _artifactPolicy.ValidateProductFile(pageInfo.FileFullPath);
            if (!validation.IsValid)
            {
                _logger.LogError("Rejected net protection blocking page: {Reason}", validation.Reason);
                return false;
            }

            _messageRecorder ??= _client.CreateMessageRecorder();
            var netProtectionConfigurator = _client.CreateNetProtectionConfigurator(_messageRecorder);
            if (netProtectionConfigurator == null) return false;

            try
            {
                // One page path is applied to all four detection kinds, and all four sets go out
                // together in the single send call that follows.
                netProtectionConfigurator.BlockingPageOnAucCategoryDetection = pageInfo.FileFullPath;
                netProtectionConfigurator.BlockingPageOnFileDetection = pageInfo.FileFullPath;
                netProtectionConfigurator.BlockingPageOnRequest = pageInfo.FileFullPath;
                netProtectionConfigurator.BlockingPageOnBlacklisted = pageInfo.FileFullPath;
                _messageRecorder.SendCallsWithoutUacForTrustedClients();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set Net Protection Blocking Page");
            }

            return false;
        }

        public LicenseUpdateResult UpdateSdkLicense(LicenseFileInfo licenseFile)
        {
            if (!CheckIsClientConnected())
            {
                _logger.LogInformation("EPP not connected — SDK license exchange skipped");
                return LicenseUpdateResult.NotAttempted;
            }

            // Uses ValidateArtifact rather than the ValidateProductFile used for blocking pages.
            var validation = _artifactPolicy.ValidateArtifact(licenseFile.FileFullPath);
            if (!validation.IsValid)
            {
                _logger.LogError("Refused to hand the SDK license file: {Reason}", validation.Reason);
                return LicenseUpdateResult.NotAttempted;
            }

            // Created outside the try, so an exception here propagates to the caller instead of
            // becoming NotAttempted.
            var configuration = _client.CreateConfiguration();

            try
            {
                // The SDK result is only logged; any return from this call counts as Applied.
                var result = configuration.UpdateOemLicense(licenseFile.FileFullPath);
                _logger.LogInformation("SDK license applied. Result={Result}", result);
                return LicenseUpdateResult.Applied;
            }
            catch (RemoteException ex)
            {
                // A RemoteException means the SDK answered and refused the file, which is reported
                // as Rejected; every other exception maps to NotAttempted.
                _logger.LogWarning(ex, "SDK rejected the license file. code={Code}", ex.Code);
                return LicenseUpdateResult.Rejected;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to hand the SDK license over");
                return LicenseUpdateResult.NotAttempted;
            }
        }

        public async Task<bool> UninstallSdkAsync()
        {
            if (!CheckIsClientConnected())
            {
                _logger.LogInformation("EPP not connected — SDK uninstall skipped");
                return false;
            }

            try
            {
                // InvokeUninstall returns the id of the uninstaller process it started, and the
                // exit code is later read from that process.
                var processId = _client.CreateUninstaller().InvokeUninstall();
                _logger.LogInformation("SDK uninstaller started. pid={Pid}", processId);

                // If the process has already exited by the time it is looked up, GetProcessById
                // throws and the generic catch reports false.
                using var uninstaller = Process.GetProcessById(processId);
                // WaitAsync only bounds the wait: on timeout it throws TimeoutException while the
                // uninstaller itself keeps running.
                await uninstaller.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(SdkUninstallWaitTimeMin));

                var exitCode = uninstaller.ExitCode;
                _logger.LogInformation("SDK uninstaller exited with code {ExitCode}", exitCode);
                // Exit code 0 or 3010 returns true; any other code, for example 1, returns false.
                return exitCode is SdkUninstalled or SdkUninstalledRebootNeeded;
            }
            catch (RemoteException ex)
            {
                _logger.LogError(ex, "SDK refused to uninstall. code={Code}", ex.Code);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("SDK uninstaller did not finish within {Minutes} min", SdkUninstallWaitTimeMin);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to uninstall SDK");
            }

            return false;
        }

        public bool ProtectPathFromModification(string path)
        {
            if (!CheckIsClientConnected()) return false;
            _messageRecorder ??= _client.CreateMessageRecorder();
            // Protection is added through a recording configurator without checking the existing
            // entries, and true follows whenever the SDK call does not throw.
            var realTimeProtectionConfigurator = _client.CreateRealTimeProtectionConfigurator(_messageRecorder);
            if (realTimeProtectionConfigurator == null) return false;
            try
            {
                realTimeProtectionConfigurator.ProtectPathFromModification(path);
                _messageRecorder.SendCallsWithoutUacForTrustedClients();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to protect path from modification");
            }

            return false;
        }

        public bool UnprotectPathFromModification(string path)
        {
            if (!CheckIsClientConnected()) return false;
            // The cached plain configurator only lists the protected paths; removal goes through a
            // recording instance below.
            _realTimeProtectionConfigurator ??= _client.CreateRealTimeProtectionConfigurator();
            _messageRecorder ??= _client.CreateMessageRecorder();

            if (_realTimeProtectionConfigurator == null) return false;

            try
            {
                
                var paths = _realTimeProtectionConfigurator.GetPathsProtectedFromModification();
                // Matches the first entry that ends with the given text, so a suffix is enough:
                // for the path Vendor\bin, the entry C:\Program Files\Vendor\bin is found and that
                // full entry is removed.
                var protectedPath = paths?.FirstOrDefault(p => p.EndsWith(path));
                if (!string.IsNullOrWhiteSpace(protectedPath))
                {
                    var recordingRealTimeProtectionConfigurator = _client.CreateRealTimeProtectionConfigurator(_messageRecorder);
                    if (recordingRealTimeProtectionConfigurator == null) return false;

                    // The matched entry is passed on, as the SDK holds it.
                    recordingRealTimeProtectionConfigurator.UnprotectPathFromModification(protectedPath);
                    _messageRecorder.SendCallsWithoutUacForTrustedClients();
                }
                
                // Also returns true when no entry matches; in that case no SDK call is made.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to unprotect path from modification");
            }

            return false;
        }

        /// <summary>
        /// Waits until the SDK has finished its own update and is connected again
        /// before the app update step proceeds.
        /// Bounded: it proceeds anyway once SdkResponseWaitTimeMin elapses.
        /// </summary>
        public async Task WaitForSdkUpdateCompletionAsync()
        {
            // The reconnect wait starts only after the update wait returns, whether that wait
            // ended by completion, timeout or error, since both waits catch their own exceptions.
            await WaitForUpdateFinishedAsync();
            await WaitForReconnectAsync();
        }

        private async Task WaitForUpdateFinishedAsync()
        {
            // Goes through CheckIsClientConnected, which may reinitialize the client; if that
            // fails, the method returns at once without waiting.
            if (!CheckIsClientConnected()) return;

            try
            {
                // Cached like the other SDK objects and dropped on reinitialization.
                _updater ??= _client.CreateUpdater();

                if (!_updater.IsUpdateRunning()) return;
                // Example: an update found running at t=0 first costs a fixed 30 s. If it ends at
                // 2 min, the event handlers complete the wait then; if it never ends, the wait
                // times out at 5 min 30 s.
                await Task.Delay(SdkUpdateWaitTimeMs);

                // RunContinuationsAsynchronously keeps the awaiting continuation off the thread
                // that raises the SDK event, so the handler returns to the SDK without running the
                // rest of this method inline.
                var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnFinished(object? sender, UpdateResult e) => tcs.TrySetResult();
                // A status change alone does not finish the wait; it completes only once
                // IsUpdateRunning reports false, and TrySetResult tolerates both handlers firing.
                void OnStatusChanged(object? sender, UpdateStatus e)
                {
                    if (!_updater.IsUpdateRunning())
                    {
                        tcs.TrySetResult();
                    }
                }

                _updater.UpdateFinished += OnFinished;
                _updater.StatusChanged += OnStatusChanged;

                // Recheck after subscribing to close the window where the update ended between
                // the first check and the subscription — otherwise the task would block below
                // until the timeout for a completion we never saw.
                if (!_updater.IsUpdateRunning())
                {
                    _updater.UpdateFinished -= OnFinished;
                    _updater.StatusChanged -= OnStatusChanged;
                    return;
                }

                _logger.LogInformation("SDK update in progress — waiting before app update step");
                try
                {
                    await tcs.Task.WaitAsync(TimeSpan.FromMinutes(SdkResponseWaitTimeMin));
                }
                finally
                {
                    // The finally unsubscribes on completion and timeout alike, so no handler
                    // still holds the task source after the method returns.
                    _updater.UpdateFinished -= OnFinished;
                    _updater.StatusChanged -= OnStatusChanged;
                }
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("SDK update did not finish within timeout; proceeding anyway");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to wait for SDK update completion");
            }
        }

        private async Task WaitForReconnectAsync()
        {
            // Hot path — SDK already connected, no reconnect to wait for.
            if (_client.Connected) return;

            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnReconnected(object? sender, EventArgs e) => tcs.TrySetResult();

            try
            {
                _client.Reconnected += OnReconnected;

                // Check again after the handler is subscribed, so a connection that was
                // restored in the gap since the first check is caught.
                if (_client.Connected) return;

                _logger.LogInformation("SDK not connected — waiting for reconnect before app update step");
                // Times out with TimeoutException after SdkResponseWaitTimeMin minutes, which
                // falls through to the reinitialization below.
                await tcs.Task.WaitAsync(TimeSpan.FromMinutes(SdkResponseWaitTimeMin));

                _logger.LogInformation("SDK reconnected");
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("SDK did not reconnect within timeout");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to wait for SDK reconnect");
            }
            finally
            {
                // Also runs for the early return inside the try, so the handler never outlives
                // this call.
                _client.Reconnected -= OnReconnected;
            }

            // If the SDK is still not connected, reinitialize the client rather than
            // proceeding with the update while protection is offline.
            if (_client.Connected) return;

            _logger.LogWarning("SDK still not connected after the reconnect wait — reinitializing the client");
            // Reinitialization is attempted only after the wait; a failed attempt is logged and
            // the update step continues regardless.
            if (!_client.ReinitializeAndConnect())
            {
                _logger.LogWarning("SDK is still unreachable after reinitialization; proceeding anyway");
            }
        }

        private bool CheckIsClientConnected()
        {
            // Escalates in steps: a cheap Connected read, then CheckConnection, then a full
            // reinitialization whose result is returned directly.
            if(!IsClientConnected)
            {
                var isConnected = _client.CheckConnection();
                if(!isConnected) return _client.ReinitializeAndConnect();
            }

            // Reached when Connected was already true or CheckConnection returned true; Connected
            // is read again, so a check that did not restore Connected still yields false.
            if (!IsClientConnected) return false;

            return true;
        }
    }
}
