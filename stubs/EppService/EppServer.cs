// Stands in for the endpoint-protection service: the server side of MessageRpc.Net's protocol on the SDK's
// pipe, answering each component call from the state it keeps in memory.
using MessageRpc.Net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EppService
{
    public sealed class EppServer : IDisposable
    {
        // The pipe the SDK's client (EppClient in stubs/EndpointProtectionSdk) connects to.
        public const string DefaultPipeName = "endpoint-protection";
        private const string ProtocolVersion = "1.0";

        // Codes of error replies.
        public const int UnknownMethod = 1;
        public const int CallFailed = 2;
        public const int LicenseFileMissing = 3;
        public const int LicenseRefused = 4;

        private readonly string pipeName;
        private readonly TextWriter log;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly List<IDisposable> openPipes = new List<IDisposable>();

        // Component state, guarded by the lock on itself.
        private readonly object state = new object();
        private bool firewallEnabled;
        private bool realTimeProtectionActive;
        private bool netProtectionActive;
        private readonly List<string> protectedPaths = new List<string>();
        private readonly List<string> trustedProcesses = new List<string>();
        private readonly Dictionary<string, string> blockingPages = new Dictionary<string, string>();
        private readonly Dictionary<ulong, string> inspectAnswers = new Dictionary<ulong, string>();

        public EppServer(string pipeName, TextWriter log)
        {
            this.pipeName = pipeName;
            this.log = log;
        }

        public void Start()
        {
            Task.Run(AcceptClientsAsync);
        }

        // Closes the server pipe and every connection, as when the service goes away.
        public void Dispose()
        {
            stop.Cancel();
            lock (openPipes)
            {
                openPipes.ForEach(p => p.Dispose());
            }
        }

        private async Task AcceptClientsAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                var fromClient = Open(new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
                try
                {
                    await fromClient.WaitForConnectionAsync(stop.Token);
                }
                catch (OperationCanceledException)
                {
                    fromClient.Dispose();
                    return;
                }
                _ = Task.Run(() => ServeAsync(fromClient));
            }
        }

        // The handshake in the order the client keeps (pid, in-pipe name, hello and its echo, accept), then
        // one call after another until the client goes.
        private async Task ServeAsync(NamedPipeServerStream fromClient)
        {
            try
            {
                var pidBytes = new byte[4];
                await fromClient.ReadExactlyAsync(pidBytes, stop.Token);
                var clientPid = BitConverter.ToInt32(pidBytes);
                var handle = await Message.ReadAsync(fromClient, stop.Token);
                var toClient = Open(new NamedPipeClientStream(".", handle.Payload.Value<string>("pipe"), PipeDirection.Out, PipeOptions.Asynchronous));
                await toClient.ConnectAsync(5000, stop.Token);

                new Message { Type = Message.Hello, Payload = { ["service_pid"] = Environment.ProcessId } }.WriteTo(toClient);
                var echo = await Message.ReadAsync(fromClient, stop.Token);
                if (!Message.IsHello(echo) || echo.Payload.Value<string>("protocol_version") != ProtocolVersion)
                {
                    log.WriteLine($"Client {clientPid} refused: no hello of protocol {ProtocolVersion}");
                    return;
                }
                new Message { Type = Message.Accept }.WriteTo(toClient);
                log.WriteLine($"Client {clientPid} connected (SDK {echo.Payload.Value<string>("client_sdk_version")})");

                Message call;
                while ((call = await Message.ReadAsync(fromClient, stop.Token)) != null)
                {
                    Answer(call).WriteTo(toClient);
                }
                log.WriteLine($"Client {clientPid} disconnected");
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client or the server went away.
            }
            finally
            {
                fromClient.Dispose();
            }
        }

        private T Open<T>(T pipe) where T : IDisposable
        {
            lock (openPipes)
            {
                openPipes.Add(pipe);
            }
            return pipe;
        }

        private Message Answer(Message call)
        {
            var method = call.Payload.Value<string>("method");
            log.WriteLine($"Call {call.Id}: {method}");
            try
            {
                var result = Run(method, call.Payload["params"]);
                return new Message { Type = Message.Reply, Id = call.Id, Payload = { ["result"] = result } };
            }
            catch (Exception e)
            {
                var code = e is RemoteException remote ? remote.Code : CallFailed;
                log.WriteLine($"Call {call.Id} refused with code {code}: {e.Message}");
                return new Message { Type = Message.Error, Id = call.Id, Payload = { ["code"] = code, ["message"] = e.Message } };
            }
        }

        private JToken Run(string method, JToken args)
        {
            lock (state)
            {
                switch (method)
                {
                    case "updater.is_update_running":
                        // The stand-in carries out no updates of its own.
                        return false;

                    case "configuration.update_oem_license":
                        // A stand-in of a licence service always refuses: it accepts no licence file.
                        var licenseFile = (string)args;
                        if (!File.Exists(licenseFile))
                            throw new RemoteException(LicenseFileMissing, $"Licence file not found: {licenseFile}");
                        throw new RemoteException(LicenseRefused, $"Licence refused: {licenseFile}");

                    case "realtime.is_active":
                        return realTimeProtectionActive;
                    case "realtime.start":
                        realTimeProtectionActive = true;
                        return null;
                    case "realtime.stop":
                        realTimeProtectionActive = false;
                        return null;

                    case "net.is_active":
                        return netProtectionActive;
                    case "net.start":
                        netProtectionActive = true;
                        return null;
                    case "net.stop":
                        netProtectionActive = false;
                        return null;

                    case "realtime_config.protect_path":
                        return AddOnce(protectedPaths, (string)args);
                    case "realtime_config.unprotect_path":
                        return protectedPaths.RemoveAll(p => string.Equals(p, (string)args, StringComparison.OrdinalIgnoreCase)) > 0;
                    case "realtime_config.get_protected_paths":
                        return new JArray(protectedPaths);
                    case "realtime_config.add_trusted_process":
                        return AddOnce(trustedProcesses, (string)args);
                    case "realtime_config.remove_trusted_process":
                        return trustedProcesses.RemoveAll(p => string.Equals(p, (string)args, StringComparison.OrdinalIgnoreCase)) > 0;
                    case "realtime_config.get_trusted_processes":
                        return new JArray(trustedProcesses);

                    case "net_config.set_blocking_page":
                        blockingPages[(string)args["reason"]] = (string)args["path"];
                        return null;

                    case "firewall_config.get_enabled":
                        return firewallEnabled;
                    case "firewall_config.set_enabled":
                        firewallEnabled = (bool)args;
                        return null;
                    case "firewall_config.apply_inspect_answer":
                        inspectAnswers[(ulong)args["inspect_id"]] = (string)args["action"];
                        return null;

                    case "uninstaller.invoke_uninstall":
                        return InvokeUninstall();

                    case "trusted_launcher.is_trusted_process":
                        using (var process = Process.GetProcessById((int)args))
                        {
                            return trustedProcesses.Contains(process.MainModule?.FileName, StringComparer.OrdinalIgnoreCase);
                        }

                    case "recorder.send_without_uac":
                        // No UAC prompt here, so the recorded calls are carried out for any client, in order.
                        foreach (var recorded in args)
                            Run((string)recorded["method"], recorded["params"]);
                        return true;

                    default:
                        throw new RemoteException(UnknownMethod, $"Unknown method: {method}");
                }
            }
        }

        private static bool AddOnce(List<string> list, string item)
        {
            if (list.Contains(item, StringComparer.OrdinalIgnoreCase))
                return false;
            list.Add(item);
            return true;
        }

        // The uninstaller is this program run with "uninstall": a short-lived process whose pid the caller
        // waits on.
        private static int InvokeUninstall()
        {
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            startInfo.ArgumentList.Add(typeof(EppServer).Assembly.Location);
            startInfo.ArgumentList.Add("uninstall");
            using var uninstaller = Process.Start(startInfo);
            return uninstaller.Id;
        }
    }
}
