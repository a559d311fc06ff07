/*
 * Checks managed memory once a second with a timer. When the heap estimate is at or over the
 * configured size, it asks CachesContainer to drop a percentage of entries through CleanByNumber.
 * At most one clean runs per gen-2 collection count. The timer is paused while cleaning and
 * restarted afterwards, and Dispose stops it permanently.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace DatalayerFs.Caches
{
    internal class AutoCleanCachesContainer : IDisposable
    {
        const int PERIOD_IN_MS = 1000;

        object mSyncLock = new object();
        Timer mTimer;
        readonly long mMemorySizeLimitToClean;
        readonly int mPercentToClean;
        readonly CachesContainer mCachesContainer;

        bool mbDisposed;

        /// <summary>
        /// Starts at -1 so the first check that is over the limit always cleans.
        /// </summary>
        int mLastCleanCollectionGen2Count = -1;

        AutoCleanCachesContainer(
            long memorySizeLimitToClean,
            int percentToClean,
            CachesContainer cachesContainer)
        {
            mMemorySizeLimitToClean = memorySizeLimitToClean;
            mPercentToClean = percentToClean;
            mCachesContainer = cachesContainer;

            mTimer = new Timer(Clean, null, PERIOD_IN_MS, PERIOD_IN_MS);
        }

        internal static AutoCleanCachesContainer StartNew(
            int maxSizeInGb,
            int percentToClean,
            CachesContainer cachesContainer)
        {
            // The 1024L factors force long arithmetic: 4 GB gives 4294967296 bytes, which int
            // cannot hold.
            return new AutoCleanCachesContainer(
                maxSizeInGb * 1024L * 1024L * 1024L, percentToClean, cachesContainer);
        }

        public void Dispose()
        {
            // Locked and flagged so repeated Dispose calls stop the timer only once.
            lock (mSyncLock)
            {
                if (mbDisposed)
                    return;

                mTimer.Change(-1, -1);
                mTimer.Dispose();
                mbDisposed = true;
            }
        }

        void Clean(Object state)
        {
            try
            {
                // Passing false reads the current estimate without forcing a collection.
                long totalMemory = GC.GetTotalMemory(false);

                if (totalMemory < mMemorySizeLimitToClean)
                    return;

                int currentGen2 = GC.CollectionCount(2);

                lock (mSyncLock)
                {
                    // Skips when no gen-2 collection has run since the last clean, so at most one
                    // clean happens per gen-2 collection count.
                    if (mLastCleanCollectionGen2Count == currentGen2)
                        return;

                    mLastCleanCollectionGen2Count = currentGen2;
                }

                // Stops ticks during the clean so callbacks don't pile up; the finally block
                // restarts them even if cleaning throws.
                mTimer.Change(-1, -1);

                try
                {
                    mLog.DebugFormat(
                        "The used memory {0:0.00}GB is over the limit {1:0.00}GB.",
                        totalMemory  / 1073741824F,
                        mMemorySizeLimitToClean / 1073741824F);

                    mCachesContainer.CleanByNumber(mPercentToClean);
                }
                finally
                {
                    mTimer.Change(PERIOD_IN_MS, PERIOD_IN_MS);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning caches. Error: {0}", ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
