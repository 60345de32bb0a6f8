using System.Diagnostics;

namespace Lanrora.Logger
{
    /// <summary>
    /// Event log entries, written through System.Diagnostics.Trace like the trace lines.
    /// </summary>
    public static class Log
    {
        public static void Write(EventLogEntryType type, string format, params object[] args)
        {
            Trace.WriteLine($"[EventLog] {type}: {string.Format(format, args)}");
        }
    }
}
