/*
 * Keeps an in-memory LRU in step with the cache on disk by calling
 * BuildLeastRecentlyUsedFromDisk.Build on a background task, once at start and then once every
 * period. StopAsync cancels the token and waits for the task. A failed build is logged and the
 * loop keeps going; only an unexpected exception outside the build ends it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoRefreshProxyLeastRecentlyUsedFromDisk
    {
        private AutoRefreshProxyLeastRecentlyUsedFromDisk(
            Task autoSaveTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mAutoRefreshTask = autoSaveTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// A second call returns at once because the token is already cancelled. Disposal waits for
        /// the task to finish.
        /// </summary>
        internal async Task StopAsync()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();

            await mAutoRefreshTask.ConfigureAwait(false);

            mCancellationTokenSource.Dispose();
        }

        internal static AutoRefreshProxyLeastRecentlyUsedFromDisk StartNew(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan period)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            Task autoRefreshTask = Task.Run(() =>
                AutoRefreshAsync(cachePath, lru, period, cancellationTokenSource.Token));

            return new AutoRefreshProxyLeastRecentlyUsedFromDisk(
                autoRefreshTask, cancellationTokenSource);
        }

        /// <summary>
        /// Unlike the cleanup loops, there is no initial pause: the first build runs as soon as the
        /// task starts.
        /// </summary>
        static async Task AutoRefreshAsync(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan autoRefreshPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // We need only to ensure we don't exceed the refresh period so we remove
                // 10% of the refreshPeriod so there's room for the load to take place.
                System.TimeSpan minElapsedTimeSincePreviousRebuild =
                    System.TimeSpan.FromMilliseconds(autoRefreshPeriod.TotalMilliseconds * 0.9);

                while (!cancellationToken.IsCancellationRequested)
                {
                    BuildFromDisk(
                        cachePath,
                        lru,
                        minElapsedTimeSincePreviousRebuild,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(autoRefreshPeriod, cancellationToken);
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
                    "Auto-refresh for LRU cache stopped due to an error. Error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Receives the cache directory passed to StartNew. Exceptions are logged with their
        /// message only, so one failed build does not end the loop.
        /// </summary>
        static void BuildFromDisk(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            System.TimeSpan minElapsedTimeSincePreviousRebuild,
            CancellationToken cancellationToken)
        {
            try
            {
                BuildLeastRecentlyUsedFromDisk.Build(
                    lru,
                    lruPath,
                    minElapsedTimeSincePreviousRebuild,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error building LRU from disk: {0}", ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly CancellationTokenSource mCancellationTokenSource;
        readonly Task mAutoRefreshTask;
    }
}
