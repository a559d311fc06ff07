/*
 * Deletes blobs from an S3 bucket by key prefix. Each deletion member turns its organization,
 * repository or revision ids into prefixes through S3BlobKey and hands them to
 * DeleteAllObjectsByPrefixAsync, which pages through the listing and sends batched multi-object
 * deletes. Every S3 request, whether a listing or a delete, first takes a slot from the Throttle
 * given to the constructor and returns it in a finally block, which bounds how many requests run
 * at once. The synchronous members block on their async counterparts. The deletion members log
 * failures instead of rethrowing them, so callers get 0 as the deleted size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.CM.Server;

using Codice.LogWrapper;



namespace DatalayerFs.Cloud.S3
{
    internal sealed class DeleteFromS3 :
        DeleteBlobsFromCloud.IDeleteFromCloud,
        ICleanupOrphanBlobsFromCloud
    {
        internal DeleteFromS3(
            string serverId,
            string bucketName,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mThrottle = throttle;
            mClient = s3Client;
        }

        /// <summary>
        /// Blocks on RevisionsAsync with no cancellation; errors are caught and logged inside
        /// RevisionsAsync.
        /// </summary>
        ulong DeleteBlobsFromCloud.IDeleteFromCloud.Revisions(
            uint orgId,
            RepId repId,
            List<long> revIds)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this).RevisionsAsync(
                orgId,
                repId,
                revIds,
                CancellationToken.None).GetAwaiter().GetResult();
        }

        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RevisionsAsync(
            uint orgId,
            RepId repId,
            List<long> revIds,
            CancellationToken cancellationToken)
        {
            ulong deletedSize = 0;
            try
            {
                // Builds one prefix per revision: revision 12 gives '<blobs prefix>12_', which
                // matches 12_0 and 12_1 but not 120_0. Select is lazy, so the deletions start only
                // when Task.WhenAll enumerates it, and then all revisions run concurrently while
                // the Throttle bounds the actual requests.
                IEnumerable<Task<ulong>> revisionTasks = S3BlobKey.GetSegmentsPrefixes(
                    mServerId,
                    orgId,
                    repId,
                    revIds)
                        .Select(prefix => DeleteAllObjectsByPrefixAsync(prefix, mBucketName, mThrottle, mClient, cancellationToken));
                // If any revision fails, await rethrows one of its exceptions and the sum below is
                // skipped, so the method returns 0 even when other revisions were removed.
                ulong[] revisionsDeletedSizes = await Task.WhenAll(revisionTasks);

                foreach (ulong size in revisionsDeletedSizes)
                    deletedSize += size;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return deletedSize;
        }

        /// <summary>
        /// Removes every object under the organization prefix; for orgId 0 that prefix is the
        /// server id folder. The deleted size is discarded.
        /// </summary>
        void DeleteBlobsFromCloud.IDeleteFromCloud.Organization(uint orgId)
        {
            try
            {
                DeleteAllObjectsByPrefixAsync(
                    S3BlobKey.GetOrganizationPrefix(mServerId, orgId),
                    mBucketName,
                    mThrottle,
                    mClient,
                    CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionData(
            uint orgId,
            RepId repId)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this).RepositoryRevisionDataAsync(
                orgId,
                repId,
                CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the repository's whole blobs folder. On failure it logs and returns 0, however
        /// much was already removed.
        /// </summary>
        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionDataAsync(
            uint orgId,
            RepId repId,
            CancellationToken cancellationToken)
        {
            try
            {
                return await DeleteAllObjectsByPrefixAsync(
                    S3BlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId),
                    mBucketName,
                    mThrottle,
                    mClient,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return 0;
        }

        ulong ICleanupOrphanBlobsFromCloud.ForRepository(
            uint orgId,
            RepId repId,
            HashSet<int> existingRevisions,
            bool dryRun,
            ICleanupOrphanProgress cleanupProgress)
        {
            return CleanupOrphanBlobsAsync(
                S3BlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId),
                mBucketName,
                existingRevisions,
                dryRun,
                mThrottle,
                mClient,
                cleanupProgress,
                CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works like RepositoryRevisionData but over the repository's backup folder, and runs
        /// synchronously.
        /// </summary>
        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryBackups(
            uint orgId,
            RepId repId)
        {
            try
            {
                return DeleteAllObjectsByPrefixAsync(
                    S3BlobKey.GetRepBackupFolderPrefix(mServerId, orgId, repId),
                    mBucketName,
                    mThrottle,
                    mClient,
                    CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return 0;
        }

        /// <summary>
        /// Lists the prefix page by page, passing each page's NextMarker as the next Marker. For
        /// each page it starts the batched deletes without awaiting them, so the next listing
        /// overlaps with the previous page's deletes. The returned size is summed from the
        /// listings, so it counts what was listed, not what S3 confirmed as deleted. Cancellation
        /// stops further listing; deletes already started run with no token and are still awaited.
        /// </summary>
        private static async Task<ulong> DeleteAllObjectsByPrefixAsync(
            string prefix,
            string bucket,
            Throttle throttle,
            AmazonS3Client client,
            CancellationToken cancellationToken)
        {
            List<Task> tasks = new List<Task>();
            string marker = null;
            ulong deletedSize = 0;

            do
            {
                ListObjectsRequest listRequest = new ListObjectsRequest
                {
                    BucketName = bucket,
                    Prefix = prefix,
                    Marker = marker,
                };

                ListObjectsResponse listResponse = null;
                // The slot covers only the listing call; each delete batch takes its own slot in
                // DeleteObjects.
                await throttle.WaitAsync(cancellationToken);

                try
                {
                    listResponse = await client.ListObjectsAsync(listRequest, cancellationToken);
                }
                finally
                {
                    throttle.Release();
                }

                // Sizes include the per-key metadata from GetBlobSize. For example, three 100-byte
                // objects add 300 plus three metadata sizes. Values are summed as long and cast
                // back to ulong.
                deletedSize += (ulong)listResponse.S3Objects.Sum(o => (long)GetBlobSize(o));

                IEnumerable<KeyVersion> keysToDelete = listResponse.S3Objects.Select(o => new KeyVersion { Key = o.Key });
                // S3 accepts at most 1000 keys per DeleteObjects request, so the page's keys are
                // split into chunks of S3_DELETE_REQUEST_LIMIT, and each chunk is sent as its own
                // request.
                IEnumerable<IEnumerable<KeyVersion>> keysChunks = SplitKeys.InChunks(keysToDelete, S3_DELETE_REQUEST_LIMIT);

                // The chunks of one page are combined into a single task and stored without
                // awaiting it, so listing continues immediately.
                tasks.Add(Task.WhenAll(keysChunks.Select(o => DeleteObjects(o, bucket, throttle, client))));
                // A null NextMarker ends the loop. The loop also ends once cancellation is
                // requested, and later pages are then left unlisted.
                marker = listResponse.NextMarker;
            } while (!(cancellationToken.IsCancellationRequested || marker == null));

            // Waits for every page's deletes; a failed batch surfaces here as an exception for the
            // caller's catch.
            await Task.WhenAll(tasks);

            return deletedSize;
        }

        private static async Task<ulong> CleanupOrphanBlobsAsync(
            string prefix,
            string bucket,
            HashSet<int> existingRevisions,
            bool dryRun,
            Throttle throttle,
            AmazonS3Client s3Client,
            ICleanupOrphanProgress cleanupProgress,
            CancellationToken cancellationToken)
        {
            throw new NotImplementedException("This method needs to be tested before enabling it.");
        }

        /// <summary>
        /// Sends one multi-object delete for a chunk while holding a throttle slot. Quiet mode
        /// makes S3 report only the keys it failed to delete, and the SDK raises those as
        /// DeleteObjectsException. No cancellation token is passed, so a batch that has started is
        /// not interrupted.
        /// </summary>
        private static async Task DeleteObjects(
            IEnumerable<KeyVersion> keysToDelete,
            string bucket,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync(CancellationToken.None);

            try
            {
                DeleteObjectsRequest multiObjectDeleteRequest = new DeleteObjectsRequest
                {
                    BucketName = bucket,
                    Objects = keysToDelete.ToList(),
                    Quiet = true,
                };
                await s3Client.DeleteObjectsAsync(multiObjectDeleteRequest);
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Logs each exception as an error line and its stack trace at debug level. An
        /// AggregateException is flattened, so nested inner exceptions each get a numbered line. A
        /// DeleteObjectsException at either level also logs every key S3 refused to delete. A
        /// top-level DeleteObjectsException logs only those per-key errors.
        /// </summary>
        private static void LogException(
            Exception ex)
        {
            if (ex is AggregateException aggregateException)
            {
                int i = 0;
                foreach (Exception flattenedEx in aggregateException.Flatten().InnerExceptions)
                {
                    mLog.ErrorFormat("Exception {0} ({1}) - Message: {2}", i++, flattenedEx.GetType(), flattenedEx.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, flattenedEx.StackTrace);
                    if (flattenedEx is DeleteObjectsException deleteObjectsException)
                        LogDeleteErrors(deleteObjectsException.Response.DeleteErrors);
                }
            }
            else
            {
                if (ex is DeleteObjectsException deleteObjectsException)
                {
                    LogDeleteErrors(deleteObjectsException.Response.DeleteErrors);
                }
                else
                {
                    mLog.ErrorFormat("{0}: {1}", ex.GetType(), ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }
        }

        private static void LogDeleteErrors(
            List<DeleteError> deleteErrors)
        {
            foreach (DeleteError deleteError in deleteErrors)
                mLog.ErrorFormat(
                    "Could not delete blob with key '{1}' from S3:{0}  Code: {2}{0}  Message: '{3}'",
                    Environment.NewLine,
                    deleteError.Key,
                    deleteError.Code,
                    deleteError.Message);
        }

        /// <summary>
        /// Stored size of a blob: its S3 content length plus the metadata size for its key, which
        /// depends on the key length cast to ushort.
        /// </summary>
        private static ulong GetBlobSize(S3Object s3Object)
        {
            return (ulong)s3Object.Size + BlobMetadata.GetBlobMetadataSize((ushort)s3Object.Key.Length);
        }

        readonly string mServerId;
        readonly AmazonS3Client mClient;
        readonly Throttle mThrottle;
        readonly string mBucketName;

        const int S3_DELETE_REQUEST_LIMIT = 1000;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
