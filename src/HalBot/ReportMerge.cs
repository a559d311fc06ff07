/*
 * Submits a merge report for a bot through IReportMerge. A null report does nothing, and any
 * failure is logged rather than rethrown, so callers such as a finally block can report without
 * raising a new exception.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.Server.Devops;

namespace HalBot
{
    static class ReportMerge
    {
        internal static void Report(
            IReportMerge reportMerge,
            string botName,
            string repository,
            string branchName,
            MergeReport mergeReport)
        {
            if (mergeReport == null)
                return;

            try
            {
                reportMerge.Report(botName, mergeReport);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to report merge for branch {0} on repository {1}: {2}",
                    branchName, repository, e.Message);

                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-ReportMerge");
    }
}
