/*
 * Exercises SyncPipeClient end to end against an EppServer started in this process, on a pipe name
 * unique to each test instance. The constructor gives every test a fresh server and client, and
 * Dispose releases both afterwards. Tests that stop the server put a new one in the field, so
 * Dispose always releases the current server. The cases cover a successful call and an error reply
 * surfacing as RemoteException. They also cover reconnecting after the server goes away, a failed
 * reconnect over a dead link, disposal breaking off connect retries, a peer that never completes
 * the hello exchange, and connecting after disposal.
 */
using System.IO.Pipes;
using EppService;
using MessageRpc.Net;

namespace TallaVik.Tests.Rpc;

// SyncPipeClient against the endpoint-protection service stand-in, run in this process on a pipe of its own.
public class SyncPipeClientTests : IDisposable
{
    /// <summary>
    /// A fresh GUID in N format (32 hex digits, no hyphens) keeps each test's pipe apart from every
    /// other test.
    /// </summary>
    private readonly string pipeName = $"tv-{Guid.NewGuid():N}";
    private readonly TestClient client;
    /// <summary>
    /// Not readonly: tests that dispose the server start a replacement and store it here, so
    /// Dispose reaches the live one.
    /// </summary>
    private EppServer server;

    public SyncPipeClientTests()
    {
        server = StartServer();
        client = new TestClient(pipeName);
    }

    public void Dispose()
    {
        client.Dispose();
        server.Dispose();
    }

    [Fact]
    public void ConnectsAndAnswersACall()
    {
        client.Connect(5000);

        Assert.True(client.IsConnected());
        // Setting the flag and then reading it back shows that one connection carries several
        // calls to the same server state.
        client.Messenger.Call("firewall_config.set_enabled", true);
        Assert.True((bool)client.Messenger.Call("firewall_config.get_enabled"));
    }

    [Fact]
    public void ErrorReplyThrowsRemoteExceptionWithItsCode()
    {
        client.Connect(5000);

        var error = Assert.Throws<RemoteException>(() => client.Messenger.Call("no.such_method"));
        Assert.Equal(EppServer.UnknownMethod, error.Code);
    }

    [Fact]
    public void ServerGoingAwayRaisesUnexpectedDisconnectAndConnectReconnects()
    {
        client.Connect(5000);
        using var disconnected = new ManualResetEventSlim();
        client.OnUnexpectedDisconnect += (s, e) => disconnected.Set();

        server.Dispose();

        Assert.True(disconnected.Wait(5000));
        Assert.False(client.IsConnected());
        // After the disconnect, calls throw InvalidOperationException instead of reaching a
        // server.
        Assert.Throws<InvalidOperationException>(() => client.Messenger.Call("firewall_config.get_enabled"));
        server = StartServer();
        client.Connect(5000);
        // The new server answers with its default of false, which shows the call went over the
        // re-established link.
        Assert.False((bool)client.Messenger.Call("firewall_config.get_enabled"));
    }

    [Fact]
    public void ConnectOverALostLinkThatCannotBeRestoredThrows()
    {
        client.Connect(5000);
        var connectedAgain = false;
        client.OnConnected += (s, e) => connectedAgain = true;
        // The link goes down without an unexpected-disconnect, so the state still says Connected.
        ((SyncPipeMessenger)client.Messenger).Interrupt(forShutdown: true);
        server.Dispose();

        // Connect(100) allows a single attempt, and that attempt fails because the server is gone;
        // the test only requires some exception.
        Assert.ThrowsAny<Exception>(() => client.Connect(100));
        // The failed attempt must not raise OnConnected, and the stale Connected state must be
        // cleared.
        Assert.False(connectedAgain);
        Assert.False(client.IsConnected());
    }

    [Fact]
    public async Task DisposeStopsTheConnectRetries()
    {
        server.Dispose();
        // With no server, a 30-second Connect keeps retrying every 50 ms; the 500 ms delay gives
        // it time to be mid-retry before Dispose runs.
        var connecting = Task.Run(() => client.Connect(30_000));
        await Task.Delay(500);

        var disposing = Task.Run(client.Dispose);

        // Dispose must finish within 10 seconds, far less than the 30-second connect budget, so it
        // has to break off the retries rather than wait them out.
        Assert.Same(disposing, await Task.WhenAny(disposing, Task.Delay(TimeSpan.FromSeconds(10))));
        await Assert.ThrowsAnyAsync<Exception>(() => connecting);
    }

    [Fact]
    public void ServerThatNeverSaysHelloTimesOut()
    {
        server.Dispose();
        // Takes the pid and the in-pipe name and connects back, then says nothing.
        using var silent = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The task returns the outgoing stream so the connection stays open: the client then meets
        // silence rather than a closed pipe.
        var connectedBack = Task.Run(async () =>
        {
            await silent.WaitForConnectionAsync();
            await silent.ReadExactlyAsync(new byte[4]);
            var handle = await Message.ReadAsync(silent, default);
            var toClient = new NamedPipeClientStream(".", handle.Payload.Value<string>("pipe")!, PipeDirection.Out);
            await toClient.ConnectAsync(5000);
            return toClient;
        });

        // The reply pipe is connected but silent, so the attempt fails on the hello rather than on
        // connecting, and the message check tells these apart.
        var error = Assert.ThrowsAny<Exception>(() => client.Connect(100));

        Assert.Equal("Invalid hello exchange", error.Message);
        Assert.False(client.IsConnected());
        // Result waits for the background task to finish connecting back, then that stream is
        // closed.
        connectedBack.Result.Dispose();
    }

    [Fact]
    public void ConnectAfterDisposeThrows()
    {
        client.Dispose();

        // A disposed client refuses to connect again.
        Assert.Throws<InvalidOperationException>(() => client.Connect(5000));
    }

    /// <summary>
    /// Output goes to TextWriter.Null to keep server logging out of test output, and the server is
    /// started before it is handed back.
    /// </summary>
    private EppServer StartServer()
    {
        var started = new EppServer(pipeName, TextWriter.Null);
        started.Start();
        return started;
    }

    // One attempt per Connect(100), so a timeout shows within seconds. The attempt is given room: on a small
    // machine the thread pool may have to grow while the test thread is blocked in Connect.
    private sealed class TestClient : SyncPipeClient
    {
        public TestClient(string pipeName) : base(pipeName, "test")
        {
            // The 2000 ms per try is well above the 100 ms minimum budget, and the 50 ms gap lets
            // a long Connect retry many times, as DisposeStopsTheConnectRetries needs.
            MinConnectTimeoutMs = 100;
            ConnectTimeoutPerTry = 2000;
            WaitTimeBetweenConnectRetry = 50;
        }
    }
}
