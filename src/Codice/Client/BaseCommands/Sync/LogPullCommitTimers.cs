using System.Text;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Logs the time each phase of pulling one commit took: the last span that every timer
    /// recorded. Phases the commit didn't go through show the span of the commit that last did.
    /// </summary>
    internal static class LogPullCommitTimers
    {
        internal static void Log(string commitRevision)
        {
            if (!mLog.IsDebugEnabled())
                return;

            SyncTimer timer = SyncTimer.Get();
            StringBuilder result = new StringBuilder();

            foreach (SyncTimer.SyncTimerTypes phase in PULL_COMMIT_PHASES)
            {
                result.AppendFormat(
                    " {0}: {1}ms", phase, timer.GetDeltaTime(phase));
            }

            mLog.DebugFormat("Commit '{0}' pulled.{1}", commitRevision, result);
        }

        static readonly SyncTimer.SyncTimerTypes[] PULL_COMMIT_PHASES =
        {
            SyncTimer.SyncTimerTypes.PullCommits,
            SyncTimer.SyncTimerTypes.GetForeignTrees,
            SyncTimer.SyncTimerTypes.GetTrees,
            SyncTimer.SyncTimerTypes.ApplyChanges,
            SyncTimer.SyncTimerTypes.UploadData,
            SyncTimer.SyncTimerTypes.CheckInChanges,
            SyncTimer.SyncTimerTypes.MapRevisions,
            SyncTimer.SyncTimerTypes.MapChangeset,
            SyncTimer.SyncTimerTypes.UpdateTree
        };

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
