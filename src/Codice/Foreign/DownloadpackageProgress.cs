/*
 * Reports fetch progress to a sync phase by reading the remote's total and received object counts
 * on each call, so the values follow the transfer as it runs.
 */
using LibGit2Sharp;

namespace Codice.Foreign
{
    class DownloadPackageProgress : SyncPhase.IStatusProvider
    {
        internal DownloadPackageProgress(Remote remote)
        {
            mRemote = remote;
        }

        public long GetTotal()
        {
            return mRemote.Stats.TotalObjectCount;
        }

        public long GetCurrent()
        {
            return mRemote.Stats.ReceivedObjectCount;
        }

        Remote mRemote;
    }
}
