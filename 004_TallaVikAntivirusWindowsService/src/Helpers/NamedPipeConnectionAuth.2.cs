using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Captures the calling client's process id at connection time on a Kestrel named-pipe listener and
    /// stores it on the connection features as <see cref="IClientProcessFeature"/>.
    /// </summary>
    public static class NamedPipeConnectionAuth
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(
            IntPtr hPipe,
            out uint clientProcessId);

        /// <summary>
        /// Registers the caller-PID capture middleware on a named-pipe listener.
        /// </summary>
        public static void UseClientPidCapture(this ListenOptions listenOptions)
        {
            // The PID is read once per connection, before any later middleware runs.
            listenOptions.Use(next => new ConnectionDelegate(async context =>
            {
                var pipeFeature = context.Features.Get<IConnectionNamedPipeFeature>();
                var pipeStream = pipeFeature?.NamedPipe;
                // If the transport is not a named pipe or the lookup fails, no feature is set and
                // the connection still continues.
                if (pipeStream is not null &&
                    GetNamedPipeClientProcessId(pipeStream.SafePipeHandle.DangerousGetHandle(), out uint pid))
                {
                    context.Features.Set<IClientProcessFeature>(new ClientProcessFeature((int)pid));
                }
                await next(context);
            }));
        }
    }
}
