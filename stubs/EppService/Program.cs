// Stands in for the endpoint-protection service: serves the SDK's pipe until Ctrl+C.
// "EppService uninstall" is the uninstaller that the service starts (see EppServer.InvokeUninstall).
using System;
using System.Threading;

namespace EppService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The stand-in installs nothing, so its uninstaller has nothing to remove.
            if (args is ["uninstall"])
                return;

            var pipeName = args.Length > 0 ? args[0] : EppServer.DefaultPipeName;
            using var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using var server = new EppServer(pipeName, Console.Out);
            server.Start();
            Console.WriteLine($"Endpoint-protection service stand-in listening on pipe '{pipeName}'. Ctrl+C stops it.");
            stopped.Wait();
        }
    }
}
