/*
 * Tests SdkManagementService over the fake client. Cases cover how a license hand-over maps to
 * Applied, Rejected or NotAttempted, and that nothing is created while disconnected. They also
 * cover how firewall inspect answers map to SDK rule actions, how unprotecting matches stored
 * entries, and that GrpcApiService passes these outcomes on. Create pairs a fake client with a
 * policy that accepts or refuses every path.
 */
using MessageRpc.Net;
using Microsoft.Extensions.Logging.Abstractions;
using TallaVik.Antivirus.WindowsService.Services;
using TallaVik.WindowsServiceApi;
using Sdk = Avira.EndpointProtection;

namespace TallaVik.Tests.Service;

public class SdkManagementServiceTests
{
    /// <summary>
    /// The path only reaches the fakes, which never touch the disk, so the file need not exist.
    /// </summary>
    private const string LicenseFile = @"C:\ProgramData\TallaVik\license.key";

    private static SdkManagementService Create(FakeEndpointProtectionClient client, bool fileAccepted = true)
        => new(client, new FakeArtifactPolicy(fileAccepted), NullLogger<SdkManagementService>.Instance);

    [Fact]
    public void LicenseTheSdkTakesIsApplied()
    {
        var client = new FakeEndpointProtectionClient();

        var outcome = Create(client).UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile });

        Assert.Equal(LicenseUpdateResult.Applied, outcome);
        // Exactly one hand-over, carrying the given path.
        Assert.Equal([LicenseFile], client.Configuration.LicenseFiles);
    }

    [Fact]
    public void LicenseTheSdkRefusesWithARemoteExceptionIsRejected()
    {
        var client = new FakeEndpointProtectionClient();
        // A RemoteException thrown by the SDK counts as a refusal of the license itself.
        client.Configuration.Refusal = new RemoteException(403, "licence refused");

        Assert.Equal(LicenseUpdateResult.Rejected, Create(client).UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile }));
    }

    [Fact]
    public void LicenseIsNotAttemptedWhenTheFileIsRefusedOrTheHandOverFails()
    {
        var refusedFile = new FakeEndpointProtectionClient();
        // A refused file never reaches the SDK, so no path is recorded.
        Assert.Equal(LicenseUpdateResult.NotAttempted, Create(refusedFile, fileAccepted: false).UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile }));
        Assert.Empty(refusedFile.Configuration.LicenseFiles);

        var failing = new FakeEndpointProtectionClient();
        // Unlike the RemoteException case, an IOException yields NotAttempted rather than
        // Rejected.
        failing.Configuration.Refusal = new IOException("pipe broken");
        Assert.Equal(LicenseUpdateResult.NotAttempted, Create(failing).UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile }));
    }

    [Fact]
    public void NothingIsDoneWhileTheSdkIsNotConnected()
    {
        var client = new FakeEndpointProtectionClient { IsConnected = false };
        var service = Create(client);

        Assert.Equal(LicenseUpdateResult.NotAttempted, service.UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile }));
        Assert.False(service.ActivateFirewall());
        Assert.False(service.ApplyFirewallInspectAnswer(new InspectAnswer { InspectId = 1, AnswerAction = AnswerAction.Block }));
        // Zero components shows the service checks the connection before creating anything.
        Assert.Equal(0, client.ComponentsCreated);
    }

    [Fact]
    public void InspectAnswerIsMappedToTheSdkRuleAction()
    {
        var client = new FakeEndpointProtectionClient();
        var service = Create(client);
        // An action the mapping does not list falls through to BlockOnce.
        (AnswerAction Answer, Sdk.RuleAction Expected)[] cases =
        [
            (AnswerAction.Permit, Sdk.RuleAction.Allow),
            (AnswerAction.Block, Sdk.RuleAction.Block),
            (AnswerAction.PermitOnce, Sdk.RuleAction.AllowOnce),
            (AnswerAction.BlockOnce, Sdk.RuleAction.BlockOnce),
            ((AnswerAction)9, Sdk.RuleAction.BlockOnce),
        ];

        foreach (var (answer, _) in cases)
        {
            // Every case uses an id near the top of the ulong range, showing the id passes through
            // unchanged, without narrowing.
            Assert.True(service.ApplyFirewallInspectAnswer(new InspectAnswer { InspectId = ulong.MaxValue - 1, AnswerAction = answer }));
        }

        // The comparison is by position, so the answers must be applied in the order of the cases.
        Assert.Equal(cases.Select(c => c.Expected), client.Firewall.Answers.Select(a => a.Action));
        Assert.All(client.Firewall.Answers, a => Assert.Equal(ulong.MaxValue - 1, a.InspectId));
    }

    [Fact]
    public void UnprotectLiftsTheProtectedEntryThePathEndsIn()
    {
        var client = new FakeEndpointProtectionClient();
        // The entry is stored with the \\?\ long-path prefix, while callers pass the plain path.
        client.RealTime.Protected.Add(@"\\?\C:\Program Files\TallaVik");

        // Both calls return true, but only the entry ending in the given path is lifted; C:\Other
        // matches nothing and still reports success.
        Assert.True(Create(client).UnprotectPathFromModification(@"C:\Program Files\TallaVik"));
        Assert.True(Create(client).UnprotectPathFromModification(@"C:\Other"));

        Assert.Equal([@"\\?\C:\Program Files\TallaVik"], client.RealTime.Unprotected);
    }

    [Fact]
    public async Task GrpcApiPassesTheOutcomesOn()
    {
        var client = new FakeEndpointProtectionClient();
        // The second dependency and the call contexts are passed as null, and both calls still
        // complete.
        var api = new GrpcApiService(Create(client), null!, NullLogger<GrpcApiService>.Instance);

        var license = await api.UpdateSdkLicense(new LicenseFileInfo { FileFullPath = LicenseFile }, null!);
        var inspect = await api.ApplyFirewallInspectAnswer(new InspectAnswer { InspectId = 5, AnswerAction = AnswerAction.PermitOnce }, null!);

        Assert.Equal(LicenseUpdateResult.Applied, license.Outcome);
        Assert.True(inspect.Success);
        Assert.Equal(Sdk.RuleAction.AllowOnce, Assert.Single(client.Firewall.Answers).Action);
    }
}
