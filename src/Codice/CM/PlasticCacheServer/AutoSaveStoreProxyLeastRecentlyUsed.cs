/*
 * Periodically writes the in-memory LRU to lruPath, but only when it has been used since the last
 * save. Each save runs under the optional ILock, after merging the saved LRU when the control file
 * asks for a reset, and is followed by NotifyReset. The loop waits first and saves second. A
 * cancelled wait falls through to one final save attempt before the loop ends, so StopAsync
 * flushes pending changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoSaveStoreProxyLeastRecentlyUsed
    {
        private AutoSaveStoreProxyLeastRecentlyUsed(
            Task autoSaveTask, CancellationTokenSource cancellationTokenSource)
        {
            mAutoSaveTask = autoSaveTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// A second call returns at once without waiting; disposal happens after the save task has
        /// ended.
        /// </summary>
        internal async Task StopAsync()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();

            await mAutoSaveTask.ConfigureAwait(false);

            mCancellationTokenSource.Dispose();
        }

        internal static AutoSaveStoreProxyLeastRecentlyUsed StartNew(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan period,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            Task autoSaveTask = Task.Run(() =>
                AutoSaveAsync(
                    lruPath,
                    lru,
                    period,
                    multiInstanceSyncLock,
                    multiInstanceControlFile,
                    cancellationTokenSource.Token));

            return new AutoSaveStoreProxyLeastRecentlyUsed(autoSaveTask, cancellationTokenSource);
        }

        static async Task AutoSaveAsync(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan autoSavePeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            // Starting at the current time means no save happens until lru.LastUtcUse moves past
            // the moment the loop began.
            DateTime lastSaveUtcTime = DateTime.UtcNow;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation is swallowed here on purpose: control falls through to one
                        // last save, and then the while condition ends the loop.
                        await Task.Delay(autoSavePeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                    }

                    lastSaveUtcTime = SaveLruToDiskIfChanged(
                        lruPath,
                        lru,
                        lastSaveUtcTime,
                        multiInstanceSyncLock,
                        multiInstanceControlFile);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Autosave for LRU cache stopped due to an error. Error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the time to compare against on the next pass. The old value comes back when
        /// nothing was saved, including on error, so the next pass checks again.
        /// </summary>
        static DateTime SaveLruToDiskIfChanged(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            DateTime lastSaveUtcTime,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            try
            {
                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    if (multiInstanceControlFile != null
                        && multiInstanceControlFile.IsResetNeeded())
                    {
                        ProxyLeastRecentlyUsed fromDisk = new ProxyLeastRecentlyUsed();
                        StoreProxyLeastRecentlyUsed.FromDisk(lruPath, fromDisk);

                        // Unlike UpdateLruCache in the cleanup code, the return value is ignored
                        // here. The merge alone triggers no save; the merged content is written
                        // only if the LastUtcUse check below passes.
                        lru.CombineContent(fromDisk, multiInstanceControlFile.GetLocalResetTime());
                    }

                    // Example: last save at 10:00 and last use at 09:58 returns 10:00 unchanged; a
                    // use at 10:03 leads to a save.
                    if (lastSaveUtcTime >= lru.LastUtcUse)
                        return lastSaveUtcTime;

                    // Store the current timestamp before saving
                    DateTime newSaveUtcTime = DateTime.UtcNow;

                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile != null)
                        multiInstanceControlFile.NotifyReset();

                    // If lru.LastUtcUse is stamped while ToDisk runs, it is later than this value,
                    // so the next pass saves again.
                    return newSaveUtcTime;
                }
                finally
                {
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error storing Lru to disk: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                // Keeping the old timestamp makes the next pass retry the save.
                return lastSaveUtcTime;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly CancellationTokenSource mCancellationTokenSource;
        readonly Task mAutoSaveTask;
    }
}
