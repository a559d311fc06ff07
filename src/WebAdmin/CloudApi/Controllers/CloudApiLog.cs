/*
 * Writes the cloud API's log lines through one logger named "CloudApi": an info line for each
 * incoming request, and on failure a warning naming the method plus a debug line holding the stack
 * trace.
 */
using System;

using Codice.LogWrapper;

namespace WebAdmin.CloudApi.Controllers
{
    internal static class CloudApiLog
    {
        /// <summary>
        /// The extraInfo items are joined with spaces after a colon; for example, ("acme",
        /// "Create", "id=5") logs "...organization 'acme': id=5". With null or no extras, the
        /// message ends at the quoted organization.
        /// </summary>
        internal static void Request(string organization, string method, params string[] extraInfo)
        {
            mLog.InfoFormat(
                "Received new '{0}' request for organization '{1}'{2}",
                method,
                organization,
                extraInfo == null || extraInfo.Length == 0 ? string.Empty : ": " + string.Join(" ", extraInfo));
        }

        internal static void Exception(Exception ex, string method)
        {
            // The exception's message text is not logged; only the method name goes out at warning
            // level.
            mLog.WarnFormat("There was an error processing Cloud Organziation request '{0}'", method);
            // The stack trace appears only when debug logging is enabled for this logger.
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudApi");
    }
}
