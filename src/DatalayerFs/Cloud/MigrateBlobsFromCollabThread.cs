/*
 * Runs one background thread that migrates the blobs of pending repositories from Collab. The
 * thread first calls WaitForSingleRunningInstance.TryWait with a two-minute timeout. It then
 * repeatedly reads the pending list from the store, migrates each entry through
 * MigrateAllPendingBlobsFromCollab using per-repository write and read cache paths, and marks each
 * success complete. The loop ends when the pending list is empty, when Stop requests cancellation,
 * or on the eleventh pass that migrated nothing. Between such passes it sleeps two seconds.
 */
using System;
using System.Threading;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class MigrateBlobsFromCollabThread
    {
        /// <summary>
        /// Constructs and immediately starts the thread. The returned object's Stop is the only way
        /// to cancel it.
        /// </summary>
        internal static MigrateBlobsFromCollabThread Start(
            StoreReposToMigrateBlobsFromCollab storeReposToMigrateBlobsFromCollab,
            MigrateAllPendingBlobsFromCollab migrateAllPendingBlobsFromCollab,
            string writeCachePath,
            string readCachePath)
        {
            MigrateBlobsFromCollabThread result =
                new MigrateBlobsFromCollabThread(storeReposToMigrateBlobsFromCollab, migrateAllPendingBlobsFromCollab, writeCachePath, readCachePath);

            result.Start();

            return result;
        }

        void Start()
        {
            // The store and the token reach the thread inside a ThreadState, which MigrateData
            // casts back from its object argument.
            mThread.Start(new ThreadState(mStoreReposToMigrateBlobsFromCollab, mCancellationTokenSource.Token));
        }

        void MigrateData(object state)
        {
            ThreadState threadState = state as ThreadState;
            CancellationToken cancellationToken = threadState.CancellationToken;
            StoreReposToMigrateBlobsFromCollab storeRepos = threadState.StoreReposToMigrateBlobsFromCollab;

            WaitForSingleRunningInstance.TryWait(
                TimeSpan.FromMinutes(2), new GetRunningInstances(), cancellationToken);

            mLog.InfoFormat("Collab blobs migrator thread started (throttle:{0})", mMigrateAllPendingBlobsFromCollab.GetThrottleLimit());

            int retries = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                var reposToMigrate = storeRepos.Read();

                if (reposToMigrate.Count == 0)
                {
                    mLog.InfoFormat("No more repositories to migrate from Collaborate. Finishing thread '{0}'", Thread.CurrentThread.Name);
                    return;
                }

                int migratedReposCount = 0;

                // Cancellation is also checked before each repository, so Stop takes effect
                // between repositories, not only between passes.
                foreach (var repToMigrate in reposToMigrate)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // A failed repository stays in the pending file, and the next pass rereads
                    // that file, so it is tried again.
                    if (MigrateRepo(repToMigrate, cancellationToken))
                    {
                        migratedReposCount++;
                        storeRepos.Complete(repToMigrate);
                    }
                }

                // The retries counter is never reset by a later successful pass. The first ten
                // passes that migrate nothing each sleep two seconds, and the eleventh returns at
                // once.
                if (migratedReposCount <= 0)
                {
                    if (++retries > 10)
                        return;

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    Thread.Sleep(2000);
                }
            }
        }

        bool MigrateRepo(StoreReposToMigrateBlobsFromCollab.MigrationRequest request, CancellationToken ct)
        {
            try
            {
                // The difference between two Environment.TickCount readings gives the elapsed
                // milliseconds for the log.
                int start = Environment.TickCount;

                string orgFolder = OrganizationFolder.Get(request.OrgId);

                string writeCacheFilePath = Codice.CM.PlasticCacheServer.CacheRepositoryPath.Get(orgFolder, request.RepId, mWriteCachePath);
                string readCacheFilePath = Codice.CM.PlasticCacheServer.CacheRepositoryPath.Get(orgFolder, request.RepId, mReadCachePath);

                mMigrateAllPendingBlobsFromCollab.MigrateAll(request.OrgId, request.RepId, writeCacheFilePath, readCacheFilePath, ct);

                mLog.InfoFormat("repo migrated - orgId:{0}, repId:{1} in {2} ms",
                    request.OrgId, request.RepId, Environment.TickCount - start);
                return true;
            }
            catch (Exception ex)
            {
                // Unwraps an AggregateException once so the log shows its first inner error rather
                // than the wrapper's message.
                if (ex is AggregateException && ex.InnerException != null)
                    ex = ex.InnerException;

                // Returning false here is what keeps the request in the pending file for the next
                // pass.
                mLog.InfoFormat("repo cannot be migrated - orgId:{0}, repId:{1}. requeuing it. Error:{2}",
                    request.OrgId, request.RepId, ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Cancels and then waits up to the timeout. terminated is false if the thread is still
        /// running when the wait ends.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            if (mThread == null)
                return;

            mCancellationTokenSource.Cancel();

            bool terminated = mThread.Join(timeout);
            mLog.InfoFormat("Collab blobs migrator thread stopped (terminated:{0})", terminated);
        }

        MigrateBlobsFromCollabThread(StoreReposToMigrateBlobsFromCollab storeReposToMigrateBlobsFromCollab,
            MigrateAllPendingBlobsFromCollab migrateAllPendingBlobsFromCollab,
            string writeCachePath,
            string readCachePath)
        {
            mCancellationTokenSource = new CancellationTokenSource();
            mStoreReposToMigrateBlobsFromCollab = storeReposToMigrateBlobsFromCollab;
            mMigrateAllPendingBlobsFromCollab = migrateAllPendingBlobsFromCollab;
            mWriteCachePath = writeCachePath;
            mReadCachePath = readCachePath;
            mThread = new Thread(MigrateData);
            mThread.Name = "MigrateCollabData";
            // As a background thread, it does not keep the process alive at exit.
            mThread.IsBackground = true;
        }

        readonly string mWriteCachePath;
        readonly string mReadCachePath;
        readonly StoreReposToMigrateBlobsFromCollab mStoreReposToMigrateBlobsFromCollab;
        readonly MigrateAllPendingBlobsFromCollab mMigrateAllPendingBlobsFromCollab;
        readonly Thread mThread;
        readonly CancellationTokenSource mCancellationTokenSource;

        static readonly ILog mLog = LogManager.GetLogger("CollabMigrator");

        class ThreadState
        {
            internal readonly StoreReposToMigrateBlobsFromCollab StoreReposToMigrateBlobsFromCollab;
            internal readonly CancellationToken CancellationToken;

            internal ThreadState(StoreReposToMigrateBlobsFromCollab storeRepos, CancellationToken ct)
            {
                StoreReposToMigrateBlobsFromCollab = storeRepos;
                CancellationToken = ct;
            }
        }
    }
}
