// Stands in for the Windows Installer engine's side of a custom action (WixToolset.Dtf.WindowsInstaller):
// the session a custom action gets, its records and messages. The host that runs the action gives
// the session its custom action data and says where log lines go and how messages are answered.
using System;
using System.Collections.Generic;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class Session
    {
        private readonly Action<string> log;
        private readonly Func<InstallMessage, Record, MessageResult> answer;

        public Session(
            IDictionary<string, string> customActionData,
            Action<string> log,
            Func<InstallMessage, Record, MessageResult>? answer = null)
        {
            CustomActionData = customActionData;
            this.log = log;
            // Without an answer from the host, no message is answered with a cancel.
            this.answer = answer ?? ((_, _) => MessageResult.None);
        }

        public IDictionary<string, string> CustomActionData { get; }

        public void Log(string msg) => log(msg);

        public MessageResult Message(InstallMessage messageType, Record record) => answer(messageType, record);
    }

    /// <summary>
    /// A message record: field 0 is the format template, fields 1..count hold the data.
    /// </summary>
    public class Record : IDisposable
    {
        private readonly object?[] fields;

        public Record(int fieldCount)
        {
            fields = new object?[fieldCount + 1];
        }

        public object? this[int field]
        {
            get => fields[field];
            set => fields[field] = value;
        }

        // Nothing to free: the record holds no engine handle here.
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Message types; the low bits may carry message box flags, combined with an int cast.
    /// </summary>
    public enum InstallMessage
    {
        Warning = 0x02000000,
        ActionData = 0x09000000,
    }

    public enum MessageResult
    {
        None = 0,
        Cancel = 2,
    }

    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// Thrown by the engine when the user has cancelled the installation.
    /// </summary>
    public class InstallCanceledException : Exception
    {
    }
}
