using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Captures the real client process id off each named pipe connection.
    /// </summary>
    public static class NamedPipeConnectionAuth
    {
        /// <summary>Reads the process id of the client at the other end of a named pipe.</summary>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/namedpipeapi/nf-namedpipeapi-getnamedpipeclientprocessid"/>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr hPipe, out uint clientProcessId);

        /// <summary>
        /// Stamps each named pipe connection with the real process id of its client, from the pipe handle.
        /// </summary>
        public static void UseClientPidCapture(this ListenOptions listenOptions)
        {
            // This runs once per connection, before the rest of the pipeline, so later middleware
            // already sees the feature.
            listenOptions.Use(next => async context =>
            {
                // A connection from a non-pipe transport has no pipe feature, so the process
                // feature is never set for it.
                NamedPipeServerStream pipe = context.Features.Get<IConnectionNamedPipeFeature>()?.NamedPipe;
                // If the call fails the feature stays absent, and consumers must treat a missing
                // feature as an unknown client.
                if (pipe != null && GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint clientPid))
                {
                    context.Features.Set<IClientProcessFeature>(new ClientProcessFeature((int)clientPid));
                }
                // The connection proceeds whether or not the process id was captured.
                await next(context);
            });
        }
    }
}
