/*
 * Lets SdkManagementService be tested without a running SDK. Every request for a configuration,
 * firewall or real-time configurator returns the same instance, which the test reads back through
 * Configuration, Firewall and RealTime. Each hand-out raises ComponentsCreated, so a test can
 * prove nothing was created while disconnected. IsConnected alone answers every connection query.
 * FakeArtifactPolicy gives one fixed verdict for every path.
 */
using Avira.EndpointProtection;
using TallaVik.Antivirus.EndpointProtectionClient;
using TallaVik.Antivirus.WindowsService.Models;
using TallaVik.Antivirus.WindowsService.Services;

namespace TallaVik.Tests.Service;

/// <summary>
/// Test double of the endpoint-protection client: hands out the configuration, firewall and
/// real-time protection configurators below and counts every component asked for.
/// </summary>
internal sealed class FakeEndpointProtectionClient : IEndpointProtectionClient
{
    /// <summary>
    /// Init-only, so the test fixes the connection state when it builds the fake; reconnecting
    /// reports the same value and so never changes the outcome.
    /// </summary>
    public bool IsConnected { get; init; } = true;
    public FakeConfiguration Configuration { get; } = new();
    public FakeFirewallConfigurator Firewall { get; } = new();
    public FakeRealTimeProtectionConfigurator RealTime { get; } = new();
    public int ComponentsCreated { get; private set; }

    public bool Connected => IsConnected;
    public bool CheckConnection() => IsConnected;
    public bool ReinitializeAndConnect() => IsConnected;
    public string GetSdkDirectory() => string.Empty;

    /// <summary>
    /// Empty accessors drop every handler, so these events never fire.
    /// </summary>
    public event EventHandler? Reconnected { add { } remove { } }
    public event EventHandler? Reinitialized { add { } remove { } }

    public IConfiguration CreateConfiguration() => Created(Configuration);
    /// <summary>
    /// The recorder argument is ignored, and the shared Firewall fake is returned.
    /// </summary>
    public IFirewallConfigurator CreateFirewallConfigurator(MessageRecorder recorder) => Created(Firewall);
    // The fakes record nothing into the recorder, so sending it never reaches a messenger.
    public MessageRecorder CreateMessageRecorder() => Created(new MessageRecorder(null!));

    /// <summary>
    /// Counts the hand-out and passes the given instance through, so every counted factory returns
    /// the shared fake rather than a new one.
    /// </summary>
    private T Created<T>(T component)
    {
        ComponentsCreated++;
        return component;
    }

    /// <summary>
    /// Throwing here fails a test as soon as the code under test reaches a component these fakes do
    /// not model.
    /// </summary>
    public IUpdater CreateUpdater() => throw new NotSupportedException();
    public IScanner CreateScanner() => throw new NotSupportedException();
    /// <summary>
    /// Unlike the firewall configurator, the configuration is handed out only by the overload
    /// without a recorder.
    /// </summary>
    public IConfiguration CreateConfiguration(MessageRecorder recorder) => throw new NotSupportedException();
    public IScannerConfigurator CreateScannerConfigurator() => throw new NotSupportedException();
    public IScannerConfigurator CreateScannerConfigurator(MessageRecorder recorder) => throw new NotSupportedException();
    public IQuarantine CreateQuarantine() => throw new NotSupportedException();
    public IQuarantine CreateQuarantine(MessageRecorder recorder) => throw new NotSupportedException();
    public IRealTimeProtection CreateRealtimeProtection() => throw new NotSupportedException();
    public IRealTimeProtection CreateRealtimeProtection(MessageRecorder recorder) => throw new NotSupportedException();
    /// <summary>
    /// Both overloads return the same RealTime fake.
    /// </summary>
    public IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator() => Created(RealTime);
    public IRealTimeProtectionConfigurator CreateRealTimeProtectionConfigurator(MessageRecorder recorder) => Created(RealTime);
    public INetProtection CreateNetProtection() => throw new NotSupportedException();
    public INetProtection CreateNetProtection(MessageRecorder recorder) => throw new NotSupportedException();
    public INetProtectionConfigurator CreateNetProtectionConfigurator() => throw new NotSupportedException();
    public INetProtectionConfigurator CreateNetProtectionConfigurator(MessageRecorder recorder) => throw new NotSupportedException();
    public IFirewall CreateFirewall() => throw new NotSupportedException();
    public IFirewallConfigurator CreateFirewallConfigurator() => throw new NotSupportedException();
    public ISystemEvents CreateSystemEvents() => throw new NotSupportedException();
    public IUninstaller CreateUninstaller() => throw new NotSupportedException();
    public ITrustedProcessLauncher CreateTrustedProcessLauncher() => throw new NotSupportedException();
    public void Dispose() { }
}

internal sealed class FakeConfiguration : IConfiguration
{
    /// <summary>
    /// When set, UpdateOemLicense throws this exception, so a test can simulate a refusal or a
    /// broken link.
    /// </summary>
    public Exception? Refusal { get; set; }
    public List<string> LicenseFiles { get; } = new();

    public bool UpdateOemLicense(string licenseFilePath)
    {
        LicenseFiles.Add(licenseFilePath);
        // The path is recorded before the throw, so LicenseFiles lists attempts, not successes.
        return Refusal is null ? true : throw Refusal;
    }
}

internal sealed class FakeFirewallConfigurator : IFirewallConfigurator
{
    public List<InspectAnswer> Answers { get; } = new();
    public bool Enabled { get; set; }
    /// <summary>
    /// Answers keeps the applied answers in order, so tests can compare the mapped actions case by
    /// case.
    /// </summary>
    public void ApplyInspectAnswer(InspectAnswer answer) => Answers.Add(answer);
}

internal sealed class FakeRealTimeProtectionConfigurator : IRealTimeProtectionConfigurator
{
    public List<string> Protected { get; } = new();
    public List<string> Unprotected { get; } = new();
    public void ProtectPathFromModification(string path) => Protected.Add(path);
    public void UnprotectPathFromModification(string path) => Unprotected.Add(path);
    /// <summary>
    /// Returns the live Protected list, so entries a test adds are exactly what the service sees.
    /// </summary>
    public IEnumerable<string> GetPathsProtectedFromModification() => Protected;
    public IEnumerable<string> GetTrustedProcesses() => [];
    public void AddTrustedProcess(string exePath) { }
    public void RemoveTrustedProcess(string exePath) { }
}

/// <summary>
/// Accepts or refuses every path.
/// </summary>
internal sealed class FakeArtifactPolicy(bool valid) : IUpdateArtifactPolicy
{
    /// <summary>
    /// Computed on each read; the single constructor flag decides all three checks alike.
    /// </summary>
    private ValidationResult Result => valid ? ValidationResult.Valid() : ValidationResult.Invalid("refused by the test");
    public string AppDir => string.Empty;
    public ValidationResult ValidateInstallDir(string path) => Result;
    public ValidationResult ValidateArtifact(string path) => Result;
    public ValidationResult ValidateProductFile(string path) => Result;
}
