/*
 * Reports pack creation progress to a sync phase. The total is the builder's object count,
 * captured once at construction, while the current value is read live from the builder's written
 * count on each call.
 */
using LibGit2Sharp;

namespace Codice.Foreign
{
    class CreatePackageProgress : SyncPhase.IStatusProvider
    {
        internal CreatePackageProgress(PackBuilder packBuilder)
        {
            mPackBuilder = packBuilder;
            mTotal = mPackBuilder.ObjectCount;
        }

        public long GetTotal()
        {
            return mTotal;
        }

        public long GetCurrent()
        {
            return mPackBuilder.Written;
        }

        PackBuilder mPackBuilder;
        long mTotal;
    }
}
