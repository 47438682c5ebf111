/*
 * Defines the log categories and static helpers that write to System.Diagnostics.Trace. Plain
 * messages go through Trace.WriteLine with the category name as the trace category. Errors and
 * exceptions go through Trace.TraceError with the category as a prefix. Method entry and exit are
 * plain messages prefixed "Enter: " or "Exit: ".
 */
using System;
using System.Diagnostics;

namespace Quest.Tuning.Common.Business.DebugLog
{
    public enum LogCategory
    {
        Debug = 0,
        CatException = 1,
        ConnectionManager = 2,
        Framework = 3
    }

    /// <summary>
    /// Sends the library's log messages to System.Diagnostics.Trace, each with its category.
    /// </summary>
    public class TBaseLogMessage
    {
        public static void SendLog(LogCategory aCategory, string aMessage)
        {
            Trace.WriteLine(aMessage, aCategory.ToString());
        }

        public static void SendError(LogCategory aCategory, string aMessage)
        {
            Trace.TraceError("{0}: {1}", aCategory, aMessage);
        }

        public static void SendException(LogCategory aCategory, Exception aException)
        {
            // The exception's ToString text is logged, so the type, message, inner exceptions and
            // stack trace all appear.
            SendError(aCategory, aException.ToString());
        }

        public static void EnterMethod(LogCategory aCategory, string aMessage)
        {
            SendLog(aCategory, "Enter: " + aMessage);
        }

        public static void ExitMethod(LogCategory aCategory, string aMessage)
        {
            SendLog(aCategory, "Exit: " + aMessage);
        }
    }
}
