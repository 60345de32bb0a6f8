/*
 * Writes categorized, timestamped trace lines. Fixed static instances stand for the categories,
 * and every public method funnels into the private Write, which builds one line from local time to
 * the millisecond, the category, the kind and the message.
 */
using System;

namespace Lanrora.Logger
{
    /// <summary>
    /// One trace category. Lines are written through System.Diagnostics.Trace, so the caller's
    /// listeners decide where they go. A format is only applied when arguments are given, so
    /// ready-made text may hold braces.
    /// </summary>
    public class Tracer
    {
        public static readonly Tracer Launch = new Tracer("Launch");
        public static readonly Tracer AADSSO = new Tracer("AADSSO");
        public static readonly Tracer ConnectionLeasing = new Tracer("ConnectionLeasing");
        public static readonly Tracer Misc = new Tracer("Misc");
        public static readonly Tracer PersistentICA = new Tracer("PersistentICA");
        public static readonly Tracer Install = new Tracer("Install");

        private readonly string category;

        private Tracer(string category)
        {
            this.category = category;
        }

        public void Trace(string format, params object[] args)
        {
            Write(TraceKind.Info, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            Write(kind, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(TraceKind.Error, format, args);
        }

        /// <summary>
        /// The exception is appended with ToString, so its stack trace and inner exceptions are
        /// written; the overload below only swaps the argument order.
        /// </summary>
        public void Error(Exception ex, string message)
        {
            Write(TraceKind.Error, message + ": " + ex);
        }

        public void Error(string message, Exception ex)
        {
            Error(ex, message);
        }

        /// <summary>
        /// The four user activity methods prefix a severity label; warnings are written with kind
        /// Info and fatal errors with kind Error.
        /// </summary>
        public void AOLogUserActivityInfo(string message)
        {
            Write(TraceKind.Info, "UserActivity Info: " + message);
        }

        public void AOLogUserActivityWarning(string message)
        {
            Write(TraceKind.Info, "UserActivity Warning: " + message);
        }

        public void AOLogUserActivityError(string message)
        {
            Write(TraceKind.Error, "UserActivity Error: " + message);
        }

        public void AOLogUserActivityFatal(string message)
        {
            Write(TraceKind.Error, "UserActivity Fatal: " + message);
        }

        private void Write(TraceKind kind, string format, params object[] args)
        {
            // Example: Trace("a {0}", 5) writes "a 5", while Trace("{x}") with no arguments passes
            // the text through, where string.Format would throw FormatException.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            // Example line: 14:03:07.251 [Launch] Info: text.
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{category}] {kind}: {message}");
        }
    }

    /// <summary>
    /// The values are distinct powers of two, so kinds can be combined; a combination prints as its
    /// member names joined by commas.
    /// </summary>
    [Flags]
    public enum TraceKind
    {
        Info = 1,
        Error = 2,
        Launch = 4,
        Verbose = 8
    }
}
