using System;
using Avira.EndpointProtection;

namespace TallaVik.Antivirus.EndpointProtectionClient
{
    /// <summary>
    /// Disposing releases the native SDK client. After disposal, no Create method may be used.
    /// </summary>
    public interface IEndpointProtectionClient : IDisposable
    {
        /// <summary>
        /// Reading this can trigger a blocking connect attempt of up to 10 s when the state is not
        /// yet known.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Raised after a broken SDK command pipe has been successfully rebuilt by reconnecting.
        /// Components obtained from an earlier instance must be re-created after this.
        /// </summary>
        event EventHandler Reconnected;

        /// <summary>
        /// Raised after the SDK client itself has been torn down and initialized again.
        /// Unlike <see cref="Reconnected"/> the SDK object is a new one, so components
        /// obtained from an earlier instance are no longer valid and must be re-created.
        /// </summary>
        event EventHandler Reinitialized;

        IUpdater CreateUpdater();
        IScanner CreateScanner();
        IConfiguration CreateConfiguration();
        IConfiguration CreateConfiguration(MessageRecorder recorder);
        IScannerConfigurator CreateScannerConfigurator();
        IScannerConfigurator CreateScannerConfigurator(MessageRecorder recorder);
        MessageRecorder CreateMessageRecorder();
        IQuarantine CreateQuarantine();
        IQuarantine CreateQuarantine(MessageRecorder recorder);
        IRealTimeProtection CreateRealtimeProtection();
        IRealTimeProtection CreateRealtimeProtection(MessageRecorder recorder);
        IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator();
        IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator(MessageRecorder recorder);
        /// <summary>
        /// The net, firewall and system-events factories return null when their component cannot be
        /// created.
        /// </summary>
        INetProtection CreateNetProtection();
        INetProtection CreateNetProtection(MessageRecorder recorder);
        INetProtectionConfigurator CreateNetProtectionConfigurator();
        INetProtectionConfigurator CreateNetProtectionConfigurator(MessageRecorder recorder);
        IFirewall CreateFirewall();
        IFirewallConfigurator CreateFirewallConfigurator();
        IFirewallConfigurator CreateFirewallConfigurator(MessageRecorder recorder);
        ISystemEvents CreateSystemEvents();
        IUninstaller CreateUninstaller();
        ITrustedProcessLauncher CreateTrustedProcessLauncher();
        /// <summary>
        /// Reinitializes the client when the SDK path is missing, then connects. Returns false when
        /// the SDK is not installed.
        /// </summary>
        bool CheckConnection();

        /// <summary>
        /// Last-resort recovery for an unusable SDK command pipe: tears the client down and
        /// initializes a fresh one when the SDK is still installed, then tries to connect.
        /// Used once a plain reconnect failed and consumers can no longer get a valid component.
        /// </summary>
        /// <returns><c>true</c> when the client was (re)initialized and connected.</returns>
        bool ReinitializeAndConnect();
        /// <summary>
        /// Returns an empty string when the SDK is not installed.
        /// </summary>
        string GetSdkDirectory();
    }
}
