/*
 * Adds a bracketed source prefix to each debug message and passes it to the static event's
 * subscribers. With no subscribers the message is dropped.
 */
using System;

namespace MessageRpc.Net
{
    public static class DebugLogger
    {
        public static event EventHandler<string> OnDebugLog;

        public static void Log(string source, string msg)
        {
            OnDebugLog?.Invoke(null, $"[{source}] {msg}");
        }
    }
}
