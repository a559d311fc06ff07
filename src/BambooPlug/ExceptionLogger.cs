/*
 * Formats an exception as its message, then its inner exception's message in brackets, then its
 * stack trace, and writes the result to the error log.
 */
using System;
using Codice.LogWrapper;

namespace BambooPlug
{
    internal static class ExceptionLogger
    {
        internal static void Log(Exception ex)
        {
            mLog.Error(GetMessageToLog(ex));
        }

        internal static string GetMessageToLog(Exception ex)
        {
            string exMessage = GetErrorMessage(ex);
            string innerExMessage = GetErrorMessage(ex.InnerException);
            bool hasInnerException = !string.IsNullOrEmpty(innerExMessage);

            // Only one level of inner exception is included. For example, outer "A" with inner "B"
            // gives "A - [B]", then a newline and the stack trace. With no inner exception, or an
            // empty inner message, the brackets are left out and the result is "A" plus the stack
            // trace.
            return $"{exMessage}{(hasInnerException ? " - [" : string.Empty)}" +
                $"{innerExMessage}{(hasInnerException ? "]" : string.Empty)}" +
                Environment.NewLine + ex.StackTrace;
        }

        static string GetErrorMessage(Exception ex)
        {
            if (ex == null)
                return string.Empty;

            if (string.IsNullOrEmpty(ex.Message))
                return string.Empty;

            return ex.Message;
        }

        static readonly ILog mLog = LogManager.GetLogger("bambooplug");
    }
}
