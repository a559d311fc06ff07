/*
 * Runs three background loops that keep a disk read-cache within bounds: one deletes stale
 * temporary files, one evicts least-recently-used entries when the tracked cache size passes the
 * maximum, and one evicts when usable free space on the cache drive runs low. StartNewNotifyEvents
 * starts all three loops with one shared CancellationTokenSource and also builds a RunCacheCleanup
 * for on-demand runs. StopAsync cancels the loops and waits for them. The size and disk cleanups
 * follow the same flow: take the optional ILock, merge the LRU saved at lruPath when the control
 * file reports a reset is needed, pick entries with ProxyLeastRecentlyUsed.Free, delete their
 * revision files, save the LRU back and call NotifyReset. Errors are logged rather than thrown, so
 * a failed pass does not stop its loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoCleanCacheContent
    {
        /// <summary>
        /// Optional listener; every call site checks for null first, and StartNew passes null, so
        /// no events are raised in that case.
        /// </summary>
        public interface INotifyCacheEvents
        {
            /// <summary>
            /// Raised before any file is deleted, with the configured limit and the amount the size
            /// cleanup is about to evict, both in bytes.
            /// </summary>
            void CacheTooBigCleanupTriggered(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted);
            /// <summary>
            /// Raised before any file is deleted, with the drive's AvailableFreeSpace and one third
            /// of the tracked cache size, both in bytes.
            /// </summary>
            void DiskSpaceTooLowCleanupTriggered(
                ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted);
        }

        /// <summary>
        /// Private; instances come only from StartNew or StartNewNotifyEvents, by which time all
        /// three loop tasks are already running.
        /// </summary>
        private AutoCleanCacheContent(
            RunCacheCleanup runCacheCleanup,
            Task autoCleanTmpFilesTask,
            Task autoCleanCacheTask,
            Task autoFreeSpaceOnDiskTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mRunCacheCleanup = runCacheCleanup;
            mAutoCleanTmpFilesTask = autoCleanTmpFilesTask;
            mAutoCleanCacheTask = autoCleanCacheTask;
            mAutoFreeSpaceOnDiskTask = autoFreeSpaceOnDiskTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// A second call returns at once without waiting, because the token is already cancelled.
        /// </summary>
        internal async Task StopAsync()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();

            // Each loop catches its own exceptions, so this wait normally completes without
            // throwing; the source is disposed only afterwards, because the loops read its token
            // until they exit.
            await Task.WhenAll(
                mAutoCleanTmpFilesTask,
                mAutoCleanCacheTask,
                mAutoFreeSpaceOnDiskTask).ConfigureAwait(false);

            mCancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Same as StartNewNotifyEvents with no event listener.
        /// </summary>
        internal static AutoCleanCacheContent StartNew(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            int cacheFreePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan cacheLimitCleanPeriod,
            System.TimeSpan outOfDiskCleanPeriod,
            System.TimeSpan tmpFilesCleanPeriod,
            System.TimeSpan tmpFilesGracePeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            return StartNewNotifyEvents(
                cachePath,
                maxCacheSizeInBytes,
                minFreeDiskPercentage,
                cacheFreePercentageIfTooBig,
                lruPath,
                lru,
                cacheLimitCleanPeriod,
                outOfDiskCleanPeriod,
                tmpFilesCleanPeriod,
                tmpFilesGracePeriod,
                null,
                multiInstanceSyncLock,
                multiInstanceControlFile);
        }

        /// <summary>
        /// The three tasks start running before this method returns. The RunCacheCleanup built here
        /// shares the loops' settings but not their cancellation token.
        /// </summary>
        internal static AutoCleanCacheContent StartNewNotifyEvents(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            int cacheFreePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan cacheLimitCleanPeriod,
            System.TimeSpan outOfDiskCleanPeriod,
            System.TimeSpan tmpFilesCleanPeriod,
            System.TimeSpan tmpFilesGracePeriod,
            INotifyCacheEvents cleanCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            // Target size after a too-big cleanup. Example: max 100 GB and
            // cacheFreePercentageIfTooBig 20 give (1 - 0.2) * 100 = 80 GB kept, so a 101 GB cache
            // loses 21 GB. A percentage of 0 keeps the full maximum.
            long bytesToKeepIfTooBigCache =
                (long)((1 - cacheFreePercentageIfTooBig / 100f) * maxCacheSizeInBytes);

            // One source stops all three loops. On-demand runs use CancellationToken.None instead
            // and are not stopped by StopAsync.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // Each loop first waits a fixed pause: 1 minute here, 30 seconds for the size loop and
            // 12 seconds for the disk loop. Only after that does it run its first pass.
            Task autoCleanTmpFilesTask = Task.Run(
                () => AutoCleanTmpFilesAsync(
                    cachePath,
                    tmpFilesGracePeriod,
                    tmpFilesCleanPeriod,
                    cancellationTokenSource.Token));

            Task autoCleanCacheTask = Task.Run(
                () => AutoCleanCacheAsync(
                    cachePath,
                    maxCacheSizeInBytes,
                    bytesToKeepIfTooBigCache,
                    lruPath,
                    lru,
                    cleanCacheEvents,
                    multiInstanceSyncLock,
                    multiInstanceControlFile,
                    cacheLimitCleanPeriod,
                    cancellationTokenSource.Token));

            Task autoFreeSpaceOnDiskTask = Task.Run(
                () => AutoFreeSpaceOnDiskAsync(
                    cachePath,
                    maxCacheSizeInBytes,
                    minFreeDiskPercentage,
                    lruPath,
                    lru,
                    cleanCacheEvents,
                    multiInstanceSyncLock,
                    multiInstanceControlFile,
                    outOfDiskCleanPeriod,
                    cancellationTokenSource.Token));

            // Built with the same limits and bytesToKeepIfTooBigCache, so an on-demand run applies
            // the same rules as the periodic loops.
            RunCacheCleanup runCacheCleanup = new RunCacheCleanup(
                cachePath,
                maxCacheSizeInBytes,
                minFreeDiskPercentage,
                bytesToKeepIfTooBigCache,
                lruPath,
                lru,
                cleanCacheEvents,
                multiInstanceSyncLock,
                multiInstanceControlFile);

            return new AutoCleanCacheContent(
                runCacheCleanup,
                autoCleanTmpFilesTask,
                autoCleanCacheTask,
                autoFreeSpaceOnDiskTask,
                cancellationTokenSource);
        }

        /// <summary>
        /// Returns immediately. The work runs on a thread pool thread, and the call does nothing if
        /// an earlier on-demand run is still in progress.
        /// </summary>
        internal void RunCacheCleanupOnBackground()
        {
            mRunCacheCleanup.Run();
        }

        /// <summary>
        /// Runs one size cleanup followed by one disk cleanup on a pool thread. It allows at most
        /// one such run at a time.
        /// </summary>
        class RunCacheCleanup
        {
            internal RunCacheCleanup(
                string cachePath,
                long maxCacheSizeInBytes,
                int minFreeDiskPercentage,
                long bytesToKeepIfTooBigCache,
                string lruPath,
                ProxyLeastRecentlyUsed lru,
                INotifyCacheEvents notifyCacheEvents,
                ILock multiInstanceSyncLock,
                MultiInstanceResetControlFile multiInstanceControlFile)
            {
                mCachePath = cachePath;
                mMaxCacheSizeInBytes = maxCacheSizeInBytes;
                mMinFreeDiskPercentage = minFreeDiskPercentage;
                mBytesToKeepIfTooBigCache = bytesToKeepIfTooBigCache;
                mLruPath = lruPath;
                mLru = lru;
                mNotifyCacheEvents = notifyCacheEvents;
                mMultiInstanceSyncLock = multiInstanceSyncLock;
                mMultiInstanceControlFile = multiInstanceControlFile;
            }

            internal void Run()
            {
                // The check and the set happen under one lock, so two concurrent callers cannot
                // both queue a run. The flag is cleared only when the queued work finishes.
                lock (mCleanupRunningSyncLock)
                {
                    if (mIsCacheCleanupRunning)
                        return;

                    mIsCacheCleanupRunning = true;
                }

                ThreadPool.QueueUserWorkItem(CacheCleanup);
            }

            void CacheCleanup(object state)
            {
                // Size cleanup runs first, so the disk check that follows reads the cache size
                // after any eviction. Both calls catch their own exceptions.
                try
                {
                    CleanCache(
                        mCachePath,
                        mMaxCacheSizeInBytes,
                        mBytesToKeepIfTooBigCache,
                        mLruPath,
                        mLru,
                        mNotifyCacheEvents,
                        mMultiInstanceSyncLock,
                        mMultiInstanceControlFile,
                        CancellationToken.None);

                    FreeSpaceOnDisk(
                        mCachePath,
                        mMaxCacheSizeInBytes,
                        mMinFreeDiskPercentage,
                        mLruPath,
                        mLru,
                        mNotifyCacheEvents,
                        mMultiInstanceSyncLock,
                        mMultiInstanceControlFile,
                        CancellationToken.None);
                }
                finally
                {
                    // Cleared in finally so that an unexpected exception cannot leave the flag set
                    // and block every later Run call.
                    lock (mCleanupRunningSyncLock)
                    {
                        mIsCacheCleanupRunning = false;
                    }
                }
            }

            readonly string mCachePath;

            readonly long mMaxCacheSizeInBytes;
            readonly int mMinFreeDiskPercentage;
            readonly long mBytesToKeepIfTooBigCache;
            readonly string mLruPath;
            readonly ProxyLeastRecentlyUsed mLru;

            readonly INotifyCacheEvents mNotifyCacheEvents;
            readonly ILock mMultiInstanceSyncLock;
            readonly MultiInstanceResetControlFile mMultiInstanceControlFile;

            readonly object mCleanupRunningSyncLock = new object();
            /// <summary>
            /// Written only under mCleanupRunningSyncLock; true from Run until CacheCleanup
            /// finishes.
            /// </summary>
            volatile bool mIsCacheCleanupRunning;
        }

        /// <summary>
        /// Loop for temporary-file cleanup. A cancelled delay ends the loop quietly, and any other
        /// exception ends it with an error log. Failures inside one pass are caught by
        /// CleanTmpFilesFromCache, so the loop continues after them.
        /// </summary>
        static async Task AutoCleanTmpFilesAsync(
            string cachePath,
            System.TimeSpan tmpFileGracePeriod,
            System.TimeSpan tmpFilesCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // Do an initial pause to avoid initial work peaks.
                try
                {
                    await Task.Delay(System.TimeSpan.FromMinutes(1), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                // Cancellation is seen here between passes, or as TaskCanceledException from
                // Task.Delay while waiting.
                while (!cancellationToken.IsCancellationRequested)
                {
                    CleanTmpFilesFromCache(
                        cachePath, tmpFileGracePeriod, cancellationToken);

                    try
                    {
                        await Task.Delay(
                            tmpFilesCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Auto cleanup tmp files from cache stopped due to error: {0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same shape as the temp-file loop: a 30-second first pause, then CleanCache every
        /// cacheLimitCleanPeriod until cancelled.
        /// </summary>
        static async Task AutoCleanCacheAsync(
            string cachePath,
            long maxCacheSizeInBytes,
            long bytesToKeepIfTooBigCache,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            System.TimeSpan cacheLimitCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // Do an initial pause to avoid initial work peaks.
                try
                {
                    await Task.Delay(
                        System.TimeSpan.FromMinutes(0.5), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    CleanCache(
                        cachePath,
                        maxCacheSizeInBytes,
                        bytesToKeepIfTooBigCache,
                        lruPath,
                        lru,
                        notifyCacheEvents,
                        multiInstanceSyncLock,
                        multiInstanceControlFile,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(
                            cacheLimitCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Auto clean cache stopped due to error: {0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same shape as the other loops: a 12-second first pause (0.2 minutes), then
        /// FreeSpaceOnDisk every outOfDiskCleanPeriod.
        /// </summary>
        static async Task AutoFreeSpaceOnDiskAsync(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            System.TimeSpan outOfDiskCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // Do an initial pause to avoid initial work peaks.
                try
                {
                    await Task.Delay(System.TimeSpan.FromMinutes(0.2), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    FreeSpaceOnDisk(
                        cachePath,
                        maxCacheSizeInBytes,
                        minFreeDiskPercentage,
                        lruPath,
                        lru,
                        notifyCacheEvents,
                        multiInstanceSyncLock,
                        multiInstanceControlFile,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(
                            outOfDiskCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Auto free space on disk stopped due to error: {0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Exceptions are logged as warnings and not rethrown, so one bad pass does not end the
        /// temp-file loop.
        /// </summary>
        static void CleanTmpFilesFromCache(
            string cachePath,
            System.TimeSpan tmpFileGracePeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                int triggerTimeStart = System.Environment.TickCount;

                int tmpFilesCleanCount = DeleteCacheTmpFiles.Delete(
                    cachePath,
                    tmpFileGracePeriod,
                    cancellationToken);

                mLog.InfoFormat(
                    "Deleted {0} tmp files from read-cache in {1}ms.",
                    tmpFilesCleanCount,
                    System.Environment.TickCount - triggerTimeStart);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error deleting tmp files from cache: {0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// A maxCacheSizeInBytes of zero or less makes this a no-op. Acquire sits outside the inner
        /// try, so Release runs only after a successful Acquire. An Acquire failure reaches the
        /// outer catch and is logged with its message only.
        /// </summary>
        static void CleanCache(
            string cachePath,
            long maxCacheSizeInBytes,
            long bytesToKeepIfTooBigCache,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            try
            {
                if (maxCacheSizeInBytes <= 0)
                    return;

                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    // Merging before measuring makes the size decision use the combined content
                    // when the control file reports that a reset is needed.
                    if (multiInstanceControlFile != null
                        && multiInstanceControlFile.IsResetNeeded())
                        UpdateLruCache(lruPath, lru, multiInstanceControlFile);

                    long cacheSize = lru.GetTotalSizeInBytes();

                    // Nothing happens until the tracked size exceeds the maximum. Example: with
                    // max 100 GB, 100 GB is left alone, while 101 GB goes on to eviction.
                    if (cacheSize <= maxCacheSizeInBytes)
                        return;

                    // Checked after the merge and measurement but before any deletion, so a
                    // cancelled pass deletes nothing.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    CleanTooBigCache(
                        notifyCacheEvents,
                        cachePath,
                        maxCacheSizeInBytes,
                        bytesToKeepIfTooBigCache,
                        lru,
                        cancellationToken);

                    // Saved after eviction so the LRU at lruPath matches the evicted state;
                    // NotifyReset follows only when a control file exists.
                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile == null)
                        return;

                    multiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning cache to enforce size limit: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Measures usable space above the reserve computed by GetAvailableFreeDiskSpace. If that
        /// space alone could hold a full-size cache, the method returns without taking the lock.
        /// Example: 150 GB usable with a 100 GB maximum returns at once.
        /// </summary>
        static void FreeSpaceOnDisk(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            try
            {
                System.IO.DriveInfo drive = new System.IO.DriveInfo(cachePath);
                long availableFreeDiskSpace = GetAvailableFreeDiskSpace(
                    drive, minFreeDiskPercentage);

                if (availableFreeDiskSpace >= maxCacheSizeInBytes)
                    return;

                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    if (multiInstanceControlFile != null
                        && multiInstanceControlFile.IsResetNeeded())
                        UpdateLruCache(lruPath, lru, multiInstanceControlFile);

                    // Uses the tracked size after the merge, so entries merged from disk count
                    // toward the decision.
                    if (!IsFreeSpaceOnDiskNeeded(
                            availableFreeDiskSpace,
                            maxCacheSizeInBytes,
                            lru.GetTotalSizeInBytes()))
                        return;

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Passes the drive's raw AvailableFreeSpace, which is used only for the log
                    // and the listener. How much gets evicted depends on the cache size alone.
                    CleanCacheOnFullDisk(
                        notifyCacheEvents,
                        cachePath,
                        drive.AvailableFreeSpace,
                        maxCacheSizeInBytes,
                        lru,
                        cancellationToken);

                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile == null)
                        return;

                    multiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning cache to avoid running out of disk: {0}", ex.Message);
            }
        }

        /// <summary>
        /// committedSize is the room the cache may still grow into. The result is true when there
        /// is no usable space, false when that room fits, and otherwise true only when usable space
        /// is under 10% of it. Example: max 100 GB and cache 40 GB give 60 GB committed; 50 GB
        /// usable gives false (6 &gt; 50 fails), while 5 GB usable gives true. A cache at or over
        /// the maximum gives 0 committed, and so false whenever usable space is positive.
        /// </summary>
        static bool IsFreeSpaceOnDiskNeeded(
            long availableFreeDiskSpace,
            long maxCacheSizeInBytes,
            long cacheTotalSizeInBytes)
        {
            if (availableFreeDiskSpace <= 0)
                return true;

            long comittedSize = cacheTotalSizeInBytes < maxCacheSizeInBytes ?
                maxCacheSizeInBytes - cacheTotalSizeInBytes : 0;

            if (comittedSize <= availableFreeDiskSpace)
                return false;

            return (comittedSize * 0.1) > availableFreeDiskSpace;
        }

        /// <summary>
        /// Loads the saved LRU into a fresh instance and merges it, using the control file's local
        /// reset time. It saves and notifies only when CombineContent returns true.
        /// </summary>
        static void UpdateLruCache(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            ProxyLeastRecentlyUsed fromDisk = new ProxyLeastRecentlyUsed();
            StoreProxyLeastRecentlyUsed.FromDisk(lruPath, fromDisk);

            if (!lru.CombineContent(fromDisk, multiInstanceControlFile.GetLocalResetTime()))
                return;

            StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);
            multiInstanceControlFile.NotifyReset();
        }

        /// <summary>
        /// Re-reads the size and evicts down to bytesToKeep, not just down to maxBytes. A cache
        /// already at or under bytesToKeep is left alone.
        /// </summary>
        static void CleanTooBigCache(
            INotifyCacheEvents notifyCacheEvents,
            string cachePath,
            long maxBytes,
            long bytesToKeep,
            ProxyLeastRecentlyUsed lru,
            CancellationToken cancellationToken)
        {
            long currentSize = lru.GetTotalSizeInBytes();

            if (currentSize <= bytesToKeep)
                return;

            long bytesToBeEvicted = currentSize - bytesToKeep;

            mLog.InfoFormat(
                "Cleaning up {0:f2} Gb of cached data to enforce the {1:f2} Gb limit",
                bytesToBeEvicted / 1024f / 1024f / 1024f,
                maxBytes / 1024f / 1024f / 1024f);

            // The listener is told before any file is deleted.
            if (notifyCacheEvents != null)
                notifyCacheEvents.CacheTooBigCleanupTriggered(
                    (ulong)maxBytes, (ulong)bytesToBeEvicted);

            DeleteFromCache(
                bytesToBeEvicted, cachePath, lru, cancellationToken);
        }

        /// <summary>
        /// Always targets one third of the tracked cache size, using integer division, whatever the
        /// actual shortfall. Example: a 90 GB cache loses 30 GB.
        /// </summary>
        static void CleanCacheOnFullDisk(
            INotifyCacheEvents notifyCacheEvents,
            string cachePath,
            long diskFreeSpace,
            long maxCacheSizeInBytes,
            ProxyLeastRecentlyUsed lru,
            CancellationToken cancellationToken)
        {
            long currentSize = lru.GetTotalSizeInBytes();
            long bytesToDelete = currentSize / 3;

            mLog.InfoFormat(
                "Disk is running out of space. {0:f2} Gb " +
                "available. Cache size: {1:f2} / {2:f2} Gb. " +
                "Will delete {3:f2} Gb from cache",
                diskFreeSpace / 1024f / 1024f / 1024f,
                currentSize / 1024f / 1024f / 1024f,
                maxCacheSizeInBytes / 1024f / 1024f / 1024f,
                bytesToDelete / 1024f / 1024f / 1024f);

            if (notifyCacheEvents != null)
                notifyCacheEvents.DiskSpaceTooLowCleanupTriggered(
                    (ulong)diskFreeSpace, (ulong)bytesToDelete);

            DeleteFromCache(bytesToDelete, cachePath, lru, cancellationToken);
        }

        /// <summary>
        /// The reserve is the larger of 20 GiB and minFreeDiskPercentage of the drive's total size,
        /// and the result is free space above that reserve, never negative. Example: on a 1024 GiB
        /// drive, 5% gives a 51.2 GiB reserve, so 60 GiB free leaves 8.8 GiB usable. On a 200 GiB
        /// drive, 5% is 10 GiB, so the 20 GiB floor applies.
        /// </summary>
        static long GetAvailableFreeDiskSpace(
            System.IO.DriveInfo cacheDrive, int minFreeDiskPercentage)
        {
            // never allow less than 20Gb free
            long MIN_FREE_DISK = 20L * 1024L * 1024L * 1024L;

            // The multiplication is done in long before dividing by 100, so the percentage is not
            // truncated to zero first.
            long minAvailableDiskSpace = Math.Max(MIN_FREE_DISK,
                cacheDrive.TotalSize * minFreeDiskPercentage / 100);

            // TotalFreeSpace is the drive-wide figure, not the per-user AvailableFreeSpace.
            long currentFreeDiskSpace = cacheDrive.TotalFreeSpace;

            if (currentFreeDiskSpace <= minAvailableDiskSpace)
                return 0;

            return currentFreeDiskSpace - minAvailableDiskSpace;
        }

        /// <summary>
        /// Free returns the entries chosen to cover bytesToDelete, and their revision files are
        /// then deleted one by one. Cancellation stops the file loop, so files of returned entries
        /// not yet reached stay on disk. The closing log reports the requested bytes and the
        /// returned entry count.
        /// </summary>
        static void DeleteFromCache(
            long bytesToDelete,
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            CancellationToken cancellationToken)
        {
            int startTime = System.Environment.TickCount;
            List<ProxyLeastRecentlyUsed.Entry> deletedEntries = lru.Free(bytesToDelete);

            mLog.InfoFormat(
                "Cleaning up {0:f2} Gb ({1} entries)",
                bytesToDelete / 1024f / 1024f / 1024f,
                deletedEntries.Count);

            foreach (ProxyLeastRecentlyUsed.Entry entry in deletedEntries)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // The file location is rebuilt from the entry's server, repository id and revision
                // id plus segment, under the cache root.
                string repPath = CacheRepositoryPath.Get(
                    entry.Server, entry.RepId, cachePath);

                string revPath = CacheRevisionPath.GetFullPathToRead(
                    repPath, entry.RevId, entry.Segment);

                try
                {
                    // A failure on one file is logged as a warning and the loop moves on to the
                    // next entry.
                    System.IO.File.Delete(revPath);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Can't delete {0}. {1}", revPath, ex.Message);
                    mLog.Debug(ex.Message);
                }
            }

            mLog.InfoFormat(
                "Cleaned up {0:f2} Gb ({1} entries) in {2} ms",
                bytesToDelete / 1024f / 1024f / 1024f,
                deletedEntries.Count,
                System.Environment.TickCount - startTime);
        }

        /// <summary>
        /// Shared by every static loop and helper in this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly RunCacheCleanup mRunCacheCleanup;
        readonly Task mAutoCleanTmpFilesTask;
        readonly Task mAutoCleanCacheTask;
        readonly Task mAutoFreeSpaceOnDiskTask;
        /// <summary>
        /// Cancelled and then disposed by StopAsync once all three tasks have finished.
        /// </summary>
        readonly CancellationTokenSource mCancellationTokenSource;
    }
}
