/*
 * Writes each message to System.Diagnostics.Trace as "category: message", with Information, High
 * and Error going to the trace levels information, warning and error.
 */
using System;
using System.Diagnostics;

namespace PrintingActivities
{
    /// <summary>
    /// Logging of the printing actions, written through System.Diagnostics.Trace with its level
    /// and category.
    /// </summary>
    public static class ULS
    {
        public enum LogCategory
        {
            Monitoring,
            ProcessWorking
        }

        public static void Information(LogCategory category, string message)
        {
            Trace.TraceInformation("{0}: {1}", category, message);
        }

        public static void High(LogCategory category, string message)
        {
            Trace.TraceWarning("{0}: {1}", category, message);
        }

        public static void Error(LogCategory category, Exception exception)
        {
            // The exception is formatted by its ToString, so the entry holds the type, message and
            // stack trace.
            Trace.TraceError("{0}: {1}", category, exception);
        }
    }
}
