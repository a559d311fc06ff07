/*
 * Counts tracked file sizes as small or big revisions and sums their bytes. Sizes below 51200 are
 * small, so 51199 counts as small and 51200 as big. A size of zero is skipped entirely.
 */
namespace Codice.Utils
{
    public class RevisionsBySize
    {
        const int SMALL_SIZE_LIMIT = 51200;

        public int SmallRevsCount { get { return mSmallRevsCount; } }
        public int BigRevsCount { get { return mBigRevsCount; } }
        public int TotalRevsCount { get { return mSmallRevsCount + mBigRevsCount; } }
        public long TotalSize { get { return mTotalSize; } }

        public void TrackFile(long size)
        {
            if (size == 0)
                return;

            mTotalSize += size;

            if (size < SMALL_SIZE_LIMIT)
            {
                mSmallRevsCount++;
                return;
            }

            mBigRevsCount++;
        }

        int mSmallRevsCount;
        int mBigRevsCount;
        long mTotalSize;
    }
}
