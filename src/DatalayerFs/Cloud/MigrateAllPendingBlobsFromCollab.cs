/*
 * Moves the file revision blobs of a repository that are still listed in the Collaborate blob
 * index into the write cache, in bounded batches. Revisions missing from the revision data are
 * dropped from the index first. Each batch waits for free disk space, then downloads its revisions
 * concurrently, and the revisions that succeed are removed from the index. The index therefore
 * keeps only work still to do, and a later run picks up from there after a failure. Progress goes
 * through INotifyProgress, and a failed run raises a warning alert and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;

using Codice.CM.Common;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.DiskFreeSpace;
using DatalayerFs.Serializers;
using Codice.CM.Server.Cloud;
using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// MigrateAll is the entry point, and it calls GetRevisionToDownloadFromCollab,
    /// WaitForEnoughFreeSpaceInWriteCache and MigrateRevisions in that order.
    /// </summary>
    internal class MigrateAllPendingBlobsFromCollab
    {
        /// <summary>
        /// Reports one batch: the count and byte total of revisions that finished, plus the
        /// exception caught while waiting, or null.
        /// </summary>
        internal class Result
        {
            internal readonly int MigratedRevs;
            internal readonly long MigratedSize;
            internal readonly Exception Exception;

            internal Result(int revsCount, long size, Exception e)
            {
                MigratedRevs = revsCount;
                MigratedSize = size;
                Exception = e;
            }
        }

        /// <summary>
        /// Receives per-repository events; UpdateProgress gets the byte count of each finished
        /// batch, not a running total.
        /// </summary>
        internal interface INotifyProgress
        {
            void StartMigration(uint orgId, uint repId, long totalBytes);
            void UpdateProgress(uint orgId, uint repId, long migratedBytes);
            void EndMigration(uint orgId, uint repId, bool bSucceed);
        }

        /// <summary>
        /// Implementation that only writes each event to the CollabMigrator log.
        /// </summary>
        internal class NotifyProgress : INotifyProgress
        {
            void INotifyProgress.StartMigration(uint orgId, uint repId, long totalBytes)
            {
                mLog.InfoFormat(
                    "Collab blobs migration started (orgId:{0}, repId:{1}, totalBytes:{2})",
                    orgId, repId, totalBytes);
            }

            void INotifyProgress.UpdateProgress(uint orgId, uint repId, long migratedBytes)
            {
                mLog.InfoFormat(
                    "Collab blobs migration update (orgId:{0}, repId:{1}, migratedBytes:{2})",
                    orgId, repId, migratedBytes);
            }

            void INotifyProgress.EndMigration(uint orgId, uint repId, bool bSucceed)
            {
                mLog.InfoFormat(
                    "Collab blobs migration ended (orgId:{0}, repId:{1}, succeed:{2})",
                    orgId, repId, bSucceed);
            }
        }

        internal MigrateAllPendingBlobsFromCollab(
            HttpClient collabHttpClient,
            string[] collabBucketBaseUrls,
            Throttle throttle,
            GoogleCredential credentials,
            CollabBlobIndexCache collabBlobIndexCache,
            RevisionIndexCache revisionIndexCache,
            StorageFiles storageFiles,
            UploadWriteCacheToCloud uploadToCloud,
            FlexibleBufferPool bufferPool,
            INotifyProgress notifyProgress,
            IActiveAlertTopic activeAlertTopic)
        {
            mCollabHttpClient = collabHttpClient;
            mCollabBucketBaseUrls = collabBucketBaseUrls;
            mThrottle = throttle;
            mCredentials = credentials;
            mCollabBlobIndexCache = collabBlobIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mStorageFiles = storageFiles;
            mUploadToCloud = uploadToCloud;
            mBufferPool = bufferPool;
            mNotifyProgress = notifyProgress;
            mActiveAlertTopic = activeAlertTopic;
        }

        internal int GetThrottleLimit()
        {
            return mThrottle.Limit;
        }

        internal void MigrateAll(
            uint orgId,
            RepId repId,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            CancellationToken ct)
        {
            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndexCache = mCollabBlobIndexCache.GetRepositoryCache(
                orgId, repId);

            // An empty index means every blob of the repository is already migrated.
            if (repCollabBlobIndexCache.IsEmpty())
            {
                mLog.InfoFormat("repo discarded - orgId:{0}, repId:{1}. nothing to migrate.",
                    orgId, repId);

                return;
            }

            // Resolved once per repository and blocked on synchronously, since MigrateAll itself
            // is not async.
            string repositoryBaseUrl = DownloadFromCollab.GetRepositoryBlobsBaseUrl(
                orgId, repId, mCollabBucketBaseUrls,
                mStorageFiles, mCollabHttpClient, mThrottle, mCredentials)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            List<RevisionRow> revsToDownloadFromCollab = GetRevisionToDownloadFromCollab(
                orgId, repId, repCollabBlobIndexCache, out HashSet<int> deletedRevIds);

            // Revisions no longer present are taken out of the index so they are not looked up
            // again in later runs.
            if (deletedRevIds.Count > 0)
            {
                DownloadFromCollab.RemoveRevisionFromCollabBlobs(
                    orgId, repId, deletedRevIds, repCollabBlobIndexCache, mStorageFiles);
                mLog.InfoFormat("Skipping {0} deleted revs for repo {1}@{2}.",
                    deletedRevIds.Count, repId, orgId);
            }

            long totalRepositoryBytes = revsToDownloadFromCollab.Sum(r => r.Size);

            int migratedRevsCount = 0;
            long migratedTotal = 0;
            mNotifyProgress.StartMigration(orgId, repId.Id, totalRepositoryBytes);
            try
            {
                long totalRevsSizeInBatch = 0;
                List<RevisionRow> revs = new List<RevisionRow>();
                for (int i = 0; i < revsToDownloadFromCollab.Count; ++i)
                {
                    revs.Add(revsToDownloadFromCollab[i]);
                    totalRevsSizeInBatch += revsToDownloadFromCollab[i].Size;
                    // A batch is processed at the last revision, at 1000 revisions, or once its
                    // size passes 500 MB. The size is checked after adding, so one batch can pass
                    // that limit: two revisions of 300 MB each form a batch of 600 MB.
                    if (i == revsToDownloadFromCollab.Count - 1 ||
                        revs.Count == MAX_REV_BATCHES_PROCESSING ||
                        totalRevsSizeInBatch > MAX_REV_SIZE_BATCH_PROCESING)
                    {
                        ct.ThrowIfCancellationRequested();
                        WaitForEnoughFreeSpaceInWriteCache(writeCacheRepoPath, ct);
                        // Checked again because the wait returns without throwing when
                        // cancellation is requested.
                        ct.ThrowIfCancellationRequested();

                        Result result = MigrateRevisions(
                            orgId, repId, writeCacheRepoPath, readCacheRepoPath, revs,
                            repositoryBaseUrl, repCollabBlobIndexCache, mNotifyProgress, ct);

                        // Counts are added before the exception is rethrown, so the warning below
                        // reports the partial progress.
                        migratedRevsCount += result.MigratedRevs;
                        migratedTotal += result.MigratedSize;

                        if (result.Exception != null)
                            throw result.Exception;

                        revs.Clear();
                        totalRevsSizeInBatch = 0;
                    }
                }
            }
            catch (Exception)
            {
                mNotifyProgress.EndMigration(orgId, repId.Id, false);
                mActiveAlertTopic.Warning(
                    "The migration of {0}@{1} couldn't be completed. "
                    + "It will be retried later. Migrated {2} of {3} revs "
                    + "({4:f2} MB of {5:f2} MB)",
                    repId, orgId,
                    migratedRevsCount, revsToDownloadFromCollab.Count,
                    migratedTotal / MB_AS_DECIMAL,
                    totalRepositoryBytes / MB_AS_DECIMAL);
                // The exception is rethrown after the warning, so the caller still sees the
                // failure.
                throw;
            }

            mNotifyProgress.EndMigration(orgId, repId.Id, true);
            mLog.InfoFormat("The migration of {0}@{1} was completed. "
                + "Migrated {2} revs ({3:f2} MB)",
                repId, orgId, migratedRevsCount,
                totalRepositoryBytes / MB_AS_DECIMAL);
        }

        /// <summary>
        /// Starts one background migration task per revision, waits for all of them, then removes
        /// only the finished revisions from the index, even when some of them failed.
        /// </summary>
        private unsafe Result MigrateRevisions(
            uint orgId,
            RepId repId,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            List<RevisionRow> revsToDownloadFromCollab,
            string repoBaseUrl,
            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndexCache,
            INotifyProgress notifyProgress, 
            CancellationToken ct)
        {
            Exception exception = null;

            Task[] downloadTasks = new Task[revsToDownloadFromCollab.Count];
            for (int i = 0; i < revsToDownloadFromCollab.Count; ++i)
            {
                RevisionRow revToDownload = revsToDownloadFromCollab[i];

                downloadTasks[i] = DownloadFromCollab.MigrateRevisionBlobInBackground(
                    orgId, repId, revToDownload.Id, revToDownload.Size,
                    GetHashByteArray(revToDownload.Hash),
                    DownloadFromCollab.GetHexHash(revToDownload.Hash),
                    repoBaseUrl,
                    writeCacheRepoPath, readCacheRepoPath,
                    mUploadToCloud,
                    mCollabHttpClient, mThrottle, mCredentials, mBufferPool, ct);
            }

            try
            {
                Task.WaitAll(downloadTasks);
            }
            catch (Exception ex)
            {
                // Faults and cancellations from the tasks are kept in the Result so successful
                // revisions are still recorded below; any other exception propagates at once.
                if (!(ex is AggregateException || ex is OperationCanceledException))
                    throw;

                exception = ex;
            }

            long totalMigratedSize = 0;
            HashSet<int> migratedRevIds = new HashSet<int>(revsToDownloadFromCollab.Count);
            for (int i = 0; i < revsToDownloadFromCollab.Count; ++i)
            {
                // Faulted or cancelled revisions stay in the index and are retried by a later run.
                if (downloadTasks[i].IsFaulted || downloadTasks[i].IsCanceled)
                    continue;

                migratedRevIds.Add(revsToDownloadFromCollab[i].Id);
                totalMigratedSize += revsToDownloadFromCollab[i].Size;
            }

            DownloadFromCollab.RemoveRevisionFromCollabBlobs(
                orgId, repId, migratedRevIds, repCollabBlobIndexCache, mStorageFiles);

            notifyProgress.UpdateProgress(orgId, repId.Id, totalMigratedSize);

            return new Result(migratedRevIds.Count, totalMigratedSize, exception);
        }

        /// <summary>
        /// Relies on GetRevisions returning one row per requested id in the same order, since an
        /// empty row at position i marks pendingRevIds[i] as deleted.
        /// </summary>
        private List<RevisionRow> GetRevisionToDownloadFromCollab(
            uint orgId,
            RepId repId,
            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndexCache,
            out HashSet<int> deletedRevIds)
        {
            List<int> pendingRevIds = repCollabBlobIndexCache.GetAllRevisionIds();
            RevisionRow[] rows = RevisionQuery.GetRevisions(
                orgId, repId, pendingRevIds, mStorageFiles, mRevisionIndexCache);

            deletedRevIds = new HashSet<int>();
            List<RevisionRow> rowList = new List<RevisionRow>(rows.Length);
            for (int i = 0; i < rows.Length; ++i)
            {
                if (RevisionRow.IsEmpty(ref rows[i]))
                {
                    deletedRevIds.Add(pendingRevIds[i]);
                    continue;
                }

                rowList.Add(rows[i]);
            }

            return rowList;
        }

        /// <summary>
        /// The write cache path may not exist yet, so the check walks up to the nearest existing
        /// ancestor to find the disk to measure. It then polls every 5 seconds until more than 5 GB
        /// are free or cancellation is requested.
        /// </summary>
        private static void WaitForEnoughFreeSpaceInWriteCache(string writeCachePath, CancellationToken ct)
        {
            while (!Directory.Exists(writeCachePath))
                writeCachePath = Path.GetDirectoryName(writeCachePath);

            for (; ; )
            {
                if (ct.IsCancellationRequested)
                    return;

                ulong freeBytes = DiskFreeSpaceChecker.GetDiskFreeSpace(writeCachePath);
                if (freeBytes > MIN_WRITE_FREE_SPACE)
                    return;

                Thread.Sleep(WRITE_CACHE_DISK_FREE_SPACE_SLEEP_MS);
            }
        }

        /// <summary>
        /// Copies the 16 bytes behind the row's hash field into a managed array for the background
        /// task.
        /// </summary>
        private unsafe static byte[] GetHashByteArray(byte* rowHashField)
        {
            byte[] hash = new byte[HASH_BYTE_SIZE];

            for (int i = 0; i < hash.Length; i++)
                hash[i] = rowHashField[i];

            return hash;
        }

        const int HASH_BYTE_SIZE = 16;
        const int MAX_REV_BATCHES_PROCESSING = 1000;
        const long MIN_WRITE_FREE_SPACE = 5L * 1024 * 1024 * 1024; // 5 GB
        const long MAX_REV_SIZE_BATCH_PROCESING = 500L * 1024 * 1024; // 500 MB
        const int WRITE_CACHE_DISK_FREE_SPACE_SLEEP_MS = 5000;

        /// <summary>
        /// Divides byte counts for the alert and log messages: 5,242,880 bytes show as 5.00 MB.
        /// </summary>
        const float MB_AS_DECIMAL = 1024f * 1024f;

        readonly HttpClient mCollabHttpClient;
        readonly string[] mCollabBucketBaseUrls;
        readonly Throttle mThrottle;
        readonly GoogleCredential mCredentials;
        readonly CollabBlobIndexCache mCollabBlobIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly StorageFiles mStorageFiles;
        readonly UploadWriteCacheToCloud mUploadToCloud;
        readonly FlexibleBufferPool mBufferPool;

        static readonly ILog mLog = LogManager.GetLogger("CollabMigrator");

        readonly INotifyProgress mNotifyProgress;
        readonly IActiveAlertTopic mActiveAlertTopic;
    }
}
