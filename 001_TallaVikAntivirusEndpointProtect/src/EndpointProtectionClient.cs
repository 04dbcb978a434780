/*
 * Holds one SDK client object, finds the SDK install directory through the Windows registry, and
 * hands out feature components built from whichever client is current. Connection state is cached
 * in _connectedInternal. TryConnect fills that cache under _connectionLockObj. CheckConnection and
 * ReinitializeAndConnect clear it before rebuilding the client. An unexpected-disconnect event
 * from the client starts an asynchronous retry cycle that sets it again. The constructor runs
 * InitializeClient, so every factory method sees a client.
 */
using Avira.EndpointProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TallaVik.Antivirus.EndpointProtectionClient
{
    public class EndpointProtectionClient : IEndpointProtectionClient
    {
        /// <summary>
        /// Every scanner from CreateScanner is created with this same session id.
        /// </summary>
        private const string ScanSessionId = "0";
        /// <summary>
        /// Only returned by GetTimeout for a null argument, which no caller here passes.
        /// </summary>
        private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// 10000 ms lies inside the 5000–300000 ms range that GetTimeout clamps to, so it passes
        /// through unchanged.
        /// </summary>
        private const int SDKConnectionTimeoutMs = 10000;
        private const int MinSDKConnectionTimeoutValue = 5000;
        private const int MaxSDKConnectionTimeoutValue = 300000;
        private const string EppInstallerRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{68E1CCB4-4965-4713-BDEB-77F6D6C9BF9D}_is1";
        /// <summary>
        /// With SDKReconnectionDelayMs, a retry cycle makes at most 10 attempts, each after a 1000
        /// ms pause.
        /// </summary>
        private const int SDKReconnectionAttempts = 10;
        private const int SDKReconnectionDelayMs = 1000;
        /// <summary>
        /// Minimum gap between two rebuilds in ReinitializeAndConnect, compared against
        /// Environment.TickCount64 milliseconds.
        /// </summary>
        private const int SDKReinitializationCooldownMs = 30000;
        /// <summary>
        /// Cached connection result: null means unknown and makes Connected run TryConnect. It is
        /// static, so every instance of this class reads and writes the same value.
        /// </summary>
        private static bool? _connectedInternal = null;
        private readonly ILogger<EndpointProtectionClient> _logger;
        /// <summary>
        /// Guards client swaps and connect attempts. Monitor locks are reentrant, so
        /// ReinitializeAndConnect can call InitializeClient and TryConnect while already holding
        /// it.
        /// </summary>
        private readonly object _connectionLockObj = new object();
        private EppClient _client;
        private string _sdkDirectory;
        private bool _clientInitialized;
        /// <summary>
        /// Set while the asynchronous retry cycle runs, and read by ReinitializeAndConnect on other
        /// threads so the client is not rebuilt mid-cycle.
        /// </summary>
        private volatile bool _isReconnecting;
        /// <summary>
        /// Null until the first rebuild, so the first ReinitializeAndConnect call is never
        /// throttled.
        /// </summary>
        private long? _lastReinitializationTicks;

        public event EventHandler Reconnected;
        public event EventHandler Reinitialized;

        private Lazy<bool> _connected => new Lazy<bool>(TryConnect, LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Returns the cached state when set; otherwise it runs TryConnect, which stores its
        /// outcome, so later reads skip the attempt.
        /// </summary>
        public bool Connected => _connectedInternal ?? _connected.Value;

        public EndpointProtectionClient(ILogger<EndpointProtectionClient> logger)
        {
            _logger = logger;
            // Runs without the lock, and it is the first call, so Reinitialized is not raised.
            InitializeClient();
        }

        /// <summary>
        /// Each call reads the registry again and builds a new client. Callers other than the
        /// constructor hold _connectionLockObj.
        /// </summary>
        private void InitializeClient()
        {
            // Keep a reference to the previous client so it can be disposed after the swap,
            // instead of leaking its internal native worker backend.
            var previousClient = _client;

            // Empty when the registry has no install entry; the client is still built with it, and
            // CheckConnection later notices the missing directory.
            _sdkDirectory = GetSdkDirectory();
            var newClient = new EppClient(_sdkDirectory);
            // Subscribed before the swap so the new client's disconnects start a retry cycle.
            // ReleaseClient removes the handler from the old one.
            newClient.OnUnexpectedDisconnect += ReConnect;

            _client = newClient;
            ReleaseClient(previousClient);

            // From the second initialization onwards the SDK object is replaced, so consumers
            // holding components created from the old instance must re-create them.
            if (_clientInitialized)
                Reinitialized?.Invoke(this, EventArgs.Empty);
            // Set after the check, so only the second and later initializations raise
            // Reinitialized.
            _clientInitialized = true;
        }

        /// <summary>
        /// Factory methods without a recorder pass the client, or its Messenger, that is current at
        /// the time of the call.
        /// </summary>
        public IUpdater CreateUpdater()
        {
            return new Updater(_client);
        }

        public IScanner CreateScanner()
        {
            return new Scanner(_client, ScanSessionId);
        }

        public IConfiguration CreateConfiguration()
        {
            return new Configuration(_client.Messenger);
        }

        /// <summary>
        /// Recorder overloads never touch _client. A recorder itself comes from
        /// CreateMessageRecorder, which builds it from the current client's Messenger.
        /// </summary>
        public IConfiguration CreateConfiguration(MessageRecorder recorder)
        {
            return new Configuration(recorder);
        }

        public IScannerConfigurator CreateScannerConfigurator()
        {
            return new ScannerConfigurator(_client.Messenger);
        }

        public IScannerConfigurator CreateScannerConfigurator(MessageRecorder recorder)
        {
            return new ScannerConfigurator(recorder);
        }

        public MessageRecorder CreateMessageRecorder()
        {
            return new MessageRecorder(_client.Messenger);
        }

        public IQuarantine CreateQuarantine()
        {
            return new Quarantine(_client);
        }

        public IQuarantine CreateQuarantine(MessageRecorder recorder)
        {
            return new Quarantine(recorder);
        }

        public IRealTimeProtection CreateRealtimeProtection()
        {
            return new RealTimeProtection(_client);
        }

        public IRealTimeProtection CreateRealtimeProtection(MessageRecorder recorder)
        {
            return new RealTimeProtection(recorder);
        }

        public IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator()
        {
            return new RealTimeProtectionConfigurator(_client);
        }

        public IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator(MessageRecorder recorder)
        {
            return new RealTimeProtectionConfigurator(recorder);
        }

        public INetProtection CreateNetProtection()
        {
            // Optional components go through CreateOptionalComponent, so any exception from their
            // constructor becomes a logged error and a null result that callers must check.
            return CreateOptionalComponent(() => new NetProtection(_client));
        }

        public INetProtection CreateNetProtection(MessageRecorder recorder)
        {
            return CreateOptionalComponent(() => new NetProtection(recorder));
        }

        public INetProtectionConfigurator CreateNetProtectionConfigurator()
        {
            return CreateOptionalComponent(() => new NetProtectionConfigurator(_client));
        }

        public INetProtectionConfigurator CreateNetProtectionConfigurator(MessageRecorder recorder)
        {
            return CreateOptionalComponent(() => new NetProtectionConfigurator(recorder));
        }

        public IFirewall CreateFirewall()
        {
            return CreateOptionalComponent(() => new Firewall(_client));
        }

        public IFirewallConfigurator CreateFirewallConfigurator()
        {
            return CreateOptionalComponent(() => new FirewallConfigurator(_client));
        }

        public IFirewallConfigurator CreateFirewallConfigurator(MessageRecorder recorder)
        {
            return CreateOptionalComponent(() => new FirewallConfigurator(recorder));
        }

        public ISystemEvents CreateSystemEvents()
        {
            return CreateOptionalComponent(() => new SystemEvents(_client));
        }

        public IUninstaller CreateUninstaller()
        {
            return new Uninstaller(_client);
        }

        public ITrustedProcessLauncher CreateTrustedProcessLauncher()
        {
            return new TrustedProcessLauncher(_client);
        }

        public bool CheckConnection()
        {
            // If the client was not successfully initialized, the SDK path is not loaded,
            // so initialize it again before connecting. The cached state belongs to the old client,
            // so it is cleared, as in ReinitializeAndConnect.
            lock (_connectionLockObj)
            {
                // Example: the registry had no entry at construction, so _sdkDirectory is empty.
                // The client is rebuilt here in case the SDK has been installed since.
                if (string.IsNullOrWhiteSpace(_sdkDirectory) || !Directory.Exists(_sdkDirectory))
                {
                    _connectedInternal = null;
                    InitializeClient();
                }
            }
            // Read outside the lock. Directory.Exists is false for an empty path, so a
            // still-missing install ends here without a connect attempt.
            if (!Directory.Exists(_sdkDirectory))
            {
                _logger.LogInformation("EPP isn't installed");
                return false;
            }

            return TryConnect();
        }

        /// <summary>
        /// Only a cached true short-circuits. A cached false or null leads to a real connect
        /// attempt with the clamped 10000 ms timeout.
        /// </summary>
        private bool TryConnect()
        {
            lock (_connectionLockObj)
            {
                if (_connectedInternal == true)
                    return true;

                if (!Directory.Exists(_sdkDirectory))
                {
                    // Caches false, so Connected keeps reporting false without retrying until
                    // something clears the cache.
                    _connectedInternal = false;
                    return false;
                }

                TimeSpan connectionTimeout;
                try
                {
                    connectionTimeout = GetTimeout(TimeSpan.FromMilliseconds(SDKConnectionTimeoutMs));
                    _client.Connect((int)connectionTimeout.TotalMilliseconds);
                    if (_client.IsConnected())
                    {
                        _logger.LogInformation("Successfully connected to EPP!");
                    }
                }
                catch (Exception ex)
                {
                    // Connect failures are only logged. The result below comes from IsConnected,
                    // so a Connect that throws still ends as whatever the client reports.
                    _logger.LogError(ex, "Error in IsEndpointProtectionInstalled");
                }

                _connectedInternal = _client.IsConnected();
                if (_connectedInternal == false)
                {
                    _logger.LogWarning("Reconnect did not succeed in the given time! Consider a system reboot.");
                }

                return _connectedInternal.Value;
            }
        }

        public bool ReinitializeAndConnect()
        {
            lock (_connectionLockObj)
            {
                // A retry cycle is working on the current client. Rebuilding now would make that
                // cycle abandon itself at its next reference check.
                if (_isReconnecting)
                {
                    _logger.LogInformation("Skipping SDK client reinitialization: a reconnect cycle is still running");
                    return false;
                }

                // Every reinitialization hands out a brand new SDK command pipe. Guard against
                // a flood of them when EPP keeps disconnecting, and against touching a missing SDK.
                if (_lastReinitializationTicks.HasValue &&
                    (Environment.TickCount64 - _lastReinitializationTicks.Value) < SDKReinitializationCooldownMs)
                {
                    // Example: last rebuild at tick 100000 and a call at tick 120000 give 20000 <
                    // 30000, so the call returns here. A call at tick 131000 goes on.
                    _logger.LogInformation("Skipping SDK client reinitialization: the previous one was less than {Seconds}s ago", SDKReinitializationCooldownMs / 1000);
                    return false;
                }

                // Reads the registry afresh rather than trusting _sdkDirectory, so an install,
                // move or removal since the last initialization is seen.
                var sdkDirectory = GetSdkDirectory();
                if (string.IsNullOrWhiteSpace(sdkDirectory) || !Directory.Exists(sdkDirectory))
                {
                    _logger.LogInformation("Skipping SDK client reinitialization: the SDK isn't installed");
                    return false;
                }

                _logger.LogWarning("Reinitializing the SDK client — the current instance is unusable");
                // Stamped only when a rebuild actually happens, so skipped calls don't extend the
                // cooldown.
                _lastReinitializationTicks = Environment.TickCount64;
                // Cleared so TryConnect does not return the old client's cached true.
                _connectedInternal = null;
                InitializeClient();

                return TryConnect();
            }
        }

        /// <summary>
        /// Handler for the client's unexpected-disconnect event. Exceptions from the cycle are
        /// logged here, and the flag is reset even when the cycle fails.
        /// </summary>
        private async void ReConnect(object sender, EventArgs e)
        {
            _isReconnecting = true;
            try
            {
                await RunReconnectCycleAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "EPP reconnect cycle failed");
            }
            finally
            {
                _isReconnecting = false;
            }
        }

        private async Task RunReconnectCycleAsync()
        {
            // Pin the client being reconnected: the field can be swapped while we wait.
            var client = _client;
            // Null after Dispose, so a late disconnect event does nothing.
            if (client == null)
                return;

            // Marks the state disconnected at once, so Connected reports false without a connect
            // attempt while the cycle runs.
            _connectedInternal = false;

            // Worst case is 10 attempts, each a 1000 ms pause plus a connect of up to 10000 ms, so
            // roughly 110 s before giving up.
            for (int i = 0; i < SDKReconnectionAttempts; i++)
            {
                // Free the thread on every ConnectionDelay
                await Task.Delay(SDKReconnectionDelayMs).ConfigureAwait(false);

                // A rebuild by CheckConnection or ReinitializeAndConnect released the pinned
                // client, so retrying it would be pointless.
                if (!ReferenceEquals(client, _client))
                {
                    _logger.LogInformation("EPP reconnect cycle abandoned: the client was rebuilt");
                    return;
                }

                if (client.IsConnected())
                {
                    break;
                }

                try
                {
                    // The blocking Connect runs on the thread pool so the cycle awaits it instead
                    // of holding a thread. It runs outside _connectionLockObj.
                    await Task.Run(() =>
                    {
                        var timeout = GetTimeout(TimeSpan.FromMilliseconds(SDKConnectionTimeoutMs));
                        client.Connect((int)timeout.TotalMilliseconds);
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "EPP reconnect exception occurred! Try again ...");
                }
            }

            // A rebuild during the last attempt makes this result stale, so neither the cache nor
            // Reconnected is updated.
            if (!ReferenceEquals(client, _client))
            {
                return;
            }

            if (client.IsConnected())
            {
                _connectedInternal = true;
                _logger.LogInformation("Successfully reconnected to EPP!");
                Reconnected?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // The cache stays false, so Connected keeps returning false until
                // ReinitializeAndConnect clears it or a later TryConnect succeeds.
                _logger.LogWarning("EPP reconnect did not succeed in the given time! Consider a system reboot.");
            }
        }

        /// <summary>
        /// Example: 3000 ms becomes 5000, 400000 ms becomes 300000, and the 10000 ms used by both
        /// callers comes back unchanged. Null gives one minute.
        /// </summary>
        private static TimeSpan GetTimeout(TimeSpan? connectionTimeout)
        {
            if (!connectionTimeout.HasValue)
            {
                return DefaultConnectionTimeout;
            }
            var connectionTimeoutInMilliseconds = connectionTimeout.Value.TotalMilliseconds;
            if (connectionTimeoutInMilliseconds < MinSDKConnectionTimeoutValue)
            {
                return TimeSpan.FromMilliseconds(MinSDKConnectionTimeoutValue);
            }
            if (connectionTimeoutInMilliseconds > MaxSDKConnectionTimeoutValue)
            {
                return TimeSpan.FromMilliseconds(MaxSDKConnectionTimeoutValue);
            }
            return connectionTimeout.Value;
        }

        public string GetSdkDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(EppInstallerRegistryKey))
                {
                    // A missing key or a missing InstallLocation value gives an empty string
                    // rather than null.
                    return (registryKey?.GetValue("InstallLocation")?.ToString() ?? string.Empty);
                }
            }
            else
            {
                // The constructor reaches this through InitializeClient, so on other platforms the
                // class cannot be built.
                throw new Exception("Unsupported OS platform");
            }
        }

        protected T CreateOptionalComponent<T>(Func<T> factory) where T : class
        {
            try
            {
                return factory.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create Optional Component");
                return null;
            }
        }

        public void Dispose()
        {
            // Release the native SDK client (worker backend and command queues).
            ReleaseClient(_client);
            // A pending retry cycle sees null differ from its pinned client and stops at its next
            // check.
            _client = null;
        }

        /// <summary>
        /// Detaches ReConnect before Dispose so the old client cannot start a retry cycle. Failures
        /// are logged and not rethrown, so they never stop a rebuild or Dispose.
        /// </summary>
        private void ReleaseClient(EppClient abandoned)
        {
            if (abandoned == null)
                return;

            try
            {
                abandoned.OnUnexpectedDisconnect -= ReConnect;
                abandoned.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to release the previous SDK client instance");
            }
        }
    }
}
