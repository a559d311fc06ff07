/*
 * Prints export progress while something else does the export. UpdateProgress has the object-state
 * shape of a thread or timer callback. It polls the status container and writes the first phase as
 * a carriage-return-prefixed line every half second, until Finish sets the shared volatile flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using LibGit2Sharp;

using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.GitRepo
{
    internal class ExportProgressUpdater
    {
        internal ExportProgressUpdater(
            StatusContainer status,
            PackBuilderProgress progress)
        {
            mStatus = status;
            mProgress = progress;
        }

        internal void UpdateProgress(object state)
        {
            try
            {
                // mFinished is volatile, so a Finish call from another thread is seen here; the
                // loop stops at its next check.
                while (!mFinished)
                {
                    List<SyncPhase> statuses = mStatus.GetUpdates();

                    if (statuses == null || statuses.Count == 0)
                        continue;

                    SyncPhase status = statuses[0];

                    mProgress(
                        string.Format("\rExporting changeset cs:{0} ... ({1}/{2})",
                            status.CurrentItemName,
                            status.Current,
                            status.Total));

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failure only ends the progress
                // output.
                mLog.WarnFormat(
                    "The export progress failed due to an unexpected exception. Error: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        internal void Finish()
        {
            mFinished = true;
        }

        StatusContainer mStatus;
        PackBuilderProgress mProgress;
        static ILog mLog = LogManager.GetLogger("Git");
        volatile bool mFinished = false;
    }
}
