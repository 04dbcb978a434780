/*
 * Serilog sink that writes each rendered event to the Windows Installer log through Session.Log,
 * with a "CUSTOM ACTION" prefix and a local millisecond timestamp. Any exception is appended as
 * text; a null one adds only a trailing space.
 */
using System;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog.Core;
using WixToolset.Dtf.WindowsInstaller;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    public class WixSessionSink : ILogEventSink
    {
        private readonly Session _session;
        private readonly IFormatProvider? _formatProvider;

        public WixSessionSink(Session session, IFormatProvider? formatProvider = null)
        {
            _session = session;
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage(_formatProvider);
            _session.Log("CUSTOM ACTION " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ' ' + message + ' ' + logEvent.Exception);
        }

    }
}
