/*
 * Writes every entry through Trace.WriteLine as the level followed by the message, with the
 * category as the trace category. Output therefore goes wherever the Trace listeners point.
 * Overloads without a category use "TrackIt". TraceIn and TraceOut bracket timed work: TraceIn
 * starts the stopwatch that TraceOut stops and reports.
 */
using System;
using System.Diagnostics;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// The program's log: every entry goes to System.Diagnostics.Trace with its level and category.
    /// </summary>
    public static class Log
    {
        private const string DefaultCategory = "TrackIt";

        public static Stopwatch TraceIn(string category)
        {
            Write("TRACE", category, "In");
            return Stopwatch.StartNew();
        }

        public static void TraceOut(string category, Stopwatch stopwatch)
        {
            ValueUtility.AssertNotNullObject("stopwatch", stopwatch);

            // Stopping here ends the measured time at this call, so passing the same stopwatch
            // again reports the same milliseconds.
            stopwatch.Stop();
            Write("TRACE", category, "Out after " + stopwatch.ElapsedMilliseconds + " ms");
        }

        public static void Debug(string message)
        {
            Debug(DefaultCategory, message);
        }

        public static void Debug(string category, string message)
        {
            Write("DEBUG", category, message);
        }

        public static void Warn(Exception exception, string message)
        {
            // exception.ToString() appends the exception's type, message and stack trace after the
            // text.
            Write("WARN", DefaultCategory, message + " " + exception);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", DefaultCategory, string.Format(format, args));
        }

        /// <summary>
        /// A call with exactly two strings binds here rather than to the format overload, so
        /// Warn("Sync", "done") logs "done" in category Sync.
        /// </summary>
        public static void Warn(string category, string message)
        {
            Write("WARN", category, message);
        }

        public static void Error(Exception exception)
        {
            Write("ERROR", DefaultCategory, exception.ToString());
        }

        public static void InfoForce(string category, string message)
        {
            // Nothing here filters by level, so INFO entries are written like every other entry.
            Write("INFO", category, message);
        }

        private static void Write(string level, string category, string message)
        {
            Trace.WriteLine(level + " " + message, category);
        }
    }
}
