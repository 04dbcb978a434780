/*
 * Runs the client against an in-process test backend over real HTTP on a loopback port, then
 * checks what the backend recorded. Each test starts its own server and resolves its own client
 * from the service collection, so the base address and registration are exercised too. The backend
 * writes one line per received body into a shared writer, and the tests read these lines back. The
 * download tests serve a one-megabyte temp file, and one of them cancels from the progress
 * handler.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TallaVik.Antivirus.ApiClient;

namespace TallaVik.Tests.ApiClient;

public class AntivirusApiClientTests
{
    private readonly StringWriter received = new();

    // Starts the backend stand-in on a free localhost port and builds the client the way 002 does.
    private async Task<(WebApplication Server, IAntivirusApiClient Client)> StartAsync(string? artifactPath = null)
    {
        // Port 0 makes the OS choose a free port. The port is read, and then the listener is
        // released so that the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Synchronized because the server writes from its request threads while the test reads.
        var server = ApiServer.BackendStandIn.Create(port, artifactPath, TextWriter.Synchronized(received));
        await server.StartAsync();
        var client = new ServiceCollection()
            .AddAntivirusApiClient(_ => $"http://localhost:{port}/")
            .BuildServiceProvider()
            .GetRequiredService<IAntivirusApiClient>();
        return (server, client);
    }

    [Fact]
    public async Task EachCallReachesTheBackendWithItsValues()
    {
        var (server, client) = await StartAsync();
        // await using shuts the server down when the test ends, even when an assertion fails.
        await using var _ = server;

        await client.SendRegisterDeviceAsync("customer-1", "123", true);
        await client.SendTermsAcceptedEventAsync("customer-1");
        await client.SendUninstalledEventAsync("customer-2");

        // One line per deserialised body in record form. Their order matches the calls because
        // each call is awaited before the next.
        Assert.Equal(
            new[]
            {
                "DeviceRegistration { CustomerId = customer-1, PartnerId = 123, SilentMode = True }",
                "InstallerEvent { Type = TermsAccepted, CustomerId = customer-1 }",
                "InstallerEvent { Type = Uninstalled, CustomerId = customer-2 }",
            },
            received.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task DownloadWritesTheServedBytesToAnMsixFileWithProgressUpTo100()
    {
        var artifact = Path.GetTempFileName();
        // One megabyte of random bytes is larger than the client's 81,920-byte buffer, so progress
        // spans several chunks. The byte-for-byte comparison also catches truncation or
        // reordering.
        var bytes = new byte[1_000_000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(artifact, bytes);
        var (server, client) = await StartAsync(artifact);
        await using var _ = server;
        var progress = new List<int>();
        client.InstallerDownloadProgress += (_, e) => progress.Add(e.ProgressPercentage);

        // ValueOr("") turns None into an empty path, which the EndsWith assertion then rejects.
        var path = (await client.DownloadInstaller("customer-1", true, "app", CancellationToken.None)).ValueOr("");

        Assert.EndsWith(".msix", path);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
        // The list equals its sorted distinct values only when it is strictly increasing with no
        // repeats, which is the client's once-per-percent rule.
        Assert.Equal(progress.Distinct().Order(), progress);
        Assert.Equal(100, progress[^1]);
        // Shows that the query parameters arrived: isStableChannel = true reached the backend as
        // the stable channel.
        Assert.Contains("Channel = stable, CustomerId = customer-1", received.ToString());
        File.Delete(path);
        File.Delete(artifact);
    }

    [Fact]
    public async Task MissingArtifactGivesNone()
    {
        var (server, client) = await StartAsync();
        await using var _ = server;

        Assert.False((await client.DownloadInstaller("customer-1", false, "app", CancellationToken.None)).HasValue);
    }

    [Fact]
    public async Task CancellingFromTheProgressHandlerThrowsOperationCanceled()
    {
        var artifact = Path.GetTempFileName();
        await File.WriteAllBytesAsync(artifact, new byte[1_000_000]);
        var (server, client) = await StartAsync(artifact);
        await using var _ = server;
        using var cancellation = new CancellationTokenSource();
        // The first progress event cancels the token, so the copy loop throws on its next await.
        // The client rethrows because it is the caller's token that was cancelled.
        client.InstallerDownloadProgress += (_, _) => cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.DownloadInstaller("customer-1", true, "app", cancellation.Token));
        File.Delete(artifact);
    }
}
