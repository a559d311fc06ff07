/*
 * Deletes blobs from Tencent cloud storage by key prefix, for a set of revisions, a repository's
 * revision data, a repository's backups or a whole organization. Each operation builds one signing
 * key with its own validity window and passes it to DeleteAllObjectsByPrefixAsync. That method
 * pages through the object listing under the prefix and starts one delete task per non-empty page,
 * then waits for all of them. The shared Throttle limits how many list and delete calls are in
 * flight at once. The synchronous interface members block on the async versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace DatalayerFs.Cloud.Tencent
{
    /// <summary>
    /// Orphan cleanup is not implemented here; only the prefix-based deletions of
    /// DeleteBlobsFromCloud.IDeleteFromCloud do any work.
    /// </summary>
    internal sealed class DeleteFromTencent : DeleteBlobsFromCloud.IDeleteFromCloud, ICleanupOrphanBlobsFromCloud
    {
        internal DeleteFromTencent(
            string serverId,
            Throttle throttle,
            TencentClient tencentClient,
            FlexibleBufferPool bufferPool)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = tencentClient;
            mBufferPool = bufferPool;
        }

        /// <summary>
        /// Blocks the calling thread until the async deletion ends; GetAwaiter().GetResult()
        /// rethrows the task's own exception rather than an AggregateException.
        /// </summary>
        ulong DeleteBlobsFromCloud.IDeleteFromCloud.Revisions(uint orgId, RepId repId, List<long> revIds)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this).RevisionsAsync(
                orgId, repId, revIds, CancellationToken.None).GetAwaiter().GetResult();
        }

        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RevisionsAsync(
            uint orgId,
            RepId repId,
            List<long> revIds,
            CancellationToken cancellationToken)
        {
            // The key is built once and reused for every list and delete request of this call. The
            // window grows with the scope of the prefix: half an hour here, four hours for
            // backups, one day for repository data, two days for a whole organization.
            string signKeyTime = TencentSignature.BuildSignKeyTime(HALF_HOUR_SIGN_EXPIRY_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            // One prefix is produced per revision segment, and each prefix is listed and deleted
            // independently.
            IEnumerable<string> blobKeys = TencentBlobKey.GetSegmentsPrefixes(mServerId, orgId, repId, revIds);
            IEnumerable<Task<ulong>> deleteTasks = blobKeys.Select(prefix =>
                DeleteAllObjectsByPrefixAsync(
                    prefix,
                    signKey,
                    signKeyTime,
                    mClient,
                    mBufferPool,
                    mThrottle,
                    cancellationToken));
            // All prefix deletions run at the same time and compete for the same throttle; if any
            // of them fails, this await throws and no total is returned.
            ulong[] deletedSizes = await Task.WhenAll(deleteTasks);
            ulong totalDeletedSize = 0;
            // The total is the sum of the listed sizes, e.g. prefixes reporting 100 and 250 give
            // 350.
            foreach (ulong deletedSize in deletedSizes)
                totalDeletedSize += deletedSize;
            return totalDeletedSize;
        }

        /// <summary>
        /// The deleted size is computed but discarded, since this member returns nothing.
        /// </summary>
        void DeleteBlobsFromCloud.IDeleteFromCloud.Organization(uint orgId)
        {
            string signKeyTime = TencentSignature.BuildSignKeyTime(TWO_DAYS_SIGN_EXPIRY_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            Task<ulong> deleteTask = DeleteAllObjectsByPrefixAsync(
                TencentBlobKey.GetOrganizationPrefix(mServerId, orgId),
                signKey,
                signKeyTime,
                mClient,
                mBufferPool,
                mThrottle,
                CancellationToken.None);

            deleteTask.GetAwaiter().GetResult();
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionData(uint orgId, RepId repId)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this).RepositoryRevisionDataAsync(
                orgId, repId, CancellationToken.None).GetAwaiter().GetResult();
        }

        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionDataAsync(
            uint orgId, RepId repId, CancellationToken cancellationToken)
        {
            string signKeyTime = TencentSignature.BuildSignKeyTime(ONE_DAY_SIGN_EXPIRY_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            ulong deletedSize = await DeleteAllObjectsByPrefixAsync(
                TencentBlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId),
                signKey,
                signKeyTime,
                mClient,
                mBufferPool,
                mThrottle,
                CancellationToken.None);
            return deletedSize;
        }

        /// <summary>
        /// Always throws, so callers of the orphan-cleanup interface get NotSupportedException for
        /// this backend.
        /// </summary>
        ulong ICleanupOrphanBlobsFromCloud.ForRepository(
            uint orgId,
            RepId repId,
            HashSet<int> existingRevisions,
            bool dryRun,
            ICleanupOrphanProgress cleanupProgress)
        {
            throw new NotSupportedException();
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryBackups(uint orgId, RepId repId)
        {
            string signKeyTime = TencentSignature.BuildSignKeyTime(FOUR_HOURS_SIGN_EXPIRY_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            Task<ulong> deleteTask = DeleteAllObjectsByPrefixAsync(
                TencentBlobKey.GetRepBackupsFolderPrefix(mServerId, orgId, repId),
                signKey,
                signKeyTime,
                mClient,
                mBufferPool,
                mThrottle,
                CancellationToken.None);

            return deleteTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Lists the objects under the prefix page by page, starting with a null marker and
        /// following NextMarker until it is null. Each page is deleted by a task that runs while
        /// the next page is being listed. Returns the summed size of every listed object plus its
        /// metadata overhead; the size is added at listing time, not when a delete completes.
        /// </summary>
        internal static async Task<ulong> DeleteAllObjectsByPrefixAsync(
            string prefix,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            FlexibleBufferPool bufferPool,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            List<Task> deleteTasks = new List<Task>();
            string marker = null;
            ulong deletedSize = 0;
            do
            {
                // Listing takes a throttle slot and releases it in the finally, so a failing list
                // call still frees the slot before the exception leaves.
                await throttle.WaitAsync(cancellationToken);
                TencentListObjects.Result result;
                try
                {
                    result = await TencentListObjects.ListAsync(
                        prefix,
                        marker,
                        signKey,
                        signKeyTime,
                        tencentClient,
                        cancellationToken);
                }
                finally
                {
                    throttle.Release();
                }

                marker = result.NextMarker;

                // In a do-while, continue jumps to the loop condition, so an empty page with a
                // non-null marker still moves on to the next page.
                if (result.Contents.Count == 0)
                    continue;

                // For each object, its data size is added plus the metadata size for its key
                // length; e.g. an object of 1000 bytes with a 40-character key adds 1000 plus
                // GetBlobMetadataSize(40).
                deletedSize += (ulong)result.Contents.Sum(o => o.Size + BlobMetadata.GetBlobMetadataSize((ushort)o.Key.Length));
                // A page with one key uses the single-object delete; larger pages use the
                // multi-object delete, which needs the buffer pool for its request body.
                if (result.Contents.Count == 1)
                {
                    deleteTasks.Add(DeleteObjectAsync(
                        result.Contents[0].Key,
                        signKey,
                        signKeyTime,
                        tencentClient,
                        throttle,
                        cancellationToken));
                }
                else
                {
                    deleteTasks.Add(DeleteObjectsAsync(
                        result.Contents.Select(o => o.Key),
                        signKey,
                        signKeyTime,
                        tencentClient,
                        bufferPool,
                        throttle,
                        cancellationToken));
                }
            }
            while (!cancellationToken.IsCancellationRequested && marker != null);
            // After the loop ends, a cancelled token turns into OperationCanceledException here,
            // so no size is returned for a partial listing.
            cancellationToken.ThrowIfCancellationRequested();

            // Waits for every per-page delete task; any single-object delete failure surfaces here
            // as an exception.
            await Task.WhenAll(deleteTasks);
            return deletedSize;
        }

        /// <summary>
        /// Each delete holds its own throttle slot, separate from the slot taken by the listing.
        /// </summary>
        private static async Task DeleteObjectAsync(
            string keyToDelete,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            await throttle.WaitAsync(cancellationToken);
            try
            {
                await TencentDeleteObject.DeleteAsync(
                    keyToDelete, signKey, signKeyTime, tencentClient, cancellationToken);
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Per-key failures reported by the multi-object delete are only logged, so one undeletable
        /// blob does not fail the whole operation.
        /// </summary>
        private static async Task DeleteObjectsAsync(
            IEnumerable<string> keysToDelete,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            FlexibleBufferPool bufferPool,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            await throttle.WaitAsync(cancellationToken);
            try
            {
                List<TencentDeleteMultipleObjects.ErrorInfo> deleteErrors =
                    await TencentDeleteMultipleObjects.DeleteAsync(
                        keysToDelete, signKey, signKeyTime, tencentClient, bufferPool, cancellationToken);
                foreach (TencentDeleteMultipleObjects.ErrorInfo error in deleteErrors)
                {
                    mLog.ErrorFormat(
                        "Blob '{0}' cannot be deleted. Error code: {1}. Error message: {2}",
                        error.Key, error.Code, error.Message);
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly TencentClient mClient;
        readonly Throttle mThrottle;
        readonly FlexibleBufferPool mBufferPool;

        const int HALF_HOUR_SIGN_EXPIRY_SECONDS = 1800;
        const int FOUR_HOURS_SIGN_EXPIRY_SECONDS = 14400;
        const int ONE_DAY_SIGN_EXPIRY_SECONDS = 86400;
        const int TWO_DAYS_SIGN_EXPIRY_SECONDS = 172800;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
