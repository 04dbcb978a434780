// Stands in for the Serilog.Sinks.EventLog package (not served): WriteTo.EventLog(...) renders each
// event with the output template and hands it on to the Windows event log through
// System.Diagnostics.EventLog.
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration EventLog(
            this LoggerSinkConfiguration sinkConfiguration,
            string source,
            string? logName = null,
            string machineName = ".",
            bool manageEventSource = false,
            string outputTemplate = "{Message}{NewLine}{Exception}") =>
            sinkConfiguration.Sink(new EventLogSink(source, logName ?? "Application", machineName, manageEventSource, outputTemplate));
    }

    internal class EventLogSink : ILogEventSink
    {
        private readonly string source;
        private readonly string logName;
        private readonly string machineName;
        private readonly MessageTemplateTextFormatter formatter;
        private bool sourceChecked;

        public EventLogSink(string source, string logName, string machineName, bool manageEventSource, string outputTemplate)
        {
            this.source = source;
            this.logName = logName;
            this.machineName = machineName;
            // A managed source is created on the first event when it does not exist yet.
            sourceChecked = !manageEventSource;
            formatter = new MessageTemplateTextFormatter(outputTemplate);
        }

        public void Emit(LogEvent logEvent)
        {
            if (!sourceChecked)
            {
                if (!System.Diagnostics.EventLog.SourceExists(source, machineName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName) { MachineName = machineName });
                }

                sourceChecked = true;
            }

            using var text = new StringWriter();
            formatter.Format(logEvent, text);
            var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;

            using var eventLog = new System.Diagnostics.EventLog(logName, machineName, source);
            // The stub writes the whole text with event ID 0. The package's sink cuts text that is
            // too long for the event log and, by default, gives each entry an ID hashed from its
            // message template.
            eventLog.WriteEntry(text.ToString(), type);
        }
    }
}
