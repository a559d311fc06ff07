/*
 * Reports push progress in bytes to a sync phase by reading the remote's total and transferred
 * byte counts on each call.
 */
using LibGit2Sharp;

namespace Codice.Foreign
{
    class UploadPackageProgress : SyncPhase.IStatusProvider
    {
        internal UploadPackageProgress(Remote remote)
        {
            mRemote = remote;
        }

        public long GetTotal()
        {
            return mRemote.TotalBytes;
        }

        public long GetCurrent()
        {
            return mRemote.Bytes;
        }

        Remote mRemote;
    }
}
