/*
 * Deletes blobs from a Google Cloud Storage bucket by revision, repository, repository backups or
 * whole organization, and removes blobs whose revision no longer exists. Each operation turns its
 * ids into a key prefix through GoogleBlobKey, lists the matching objects page by page and deletes
 * each one through DeleteObjectAsync. DeleteObjectAsync waits on the shared Throttle, so
 * concurrent deletes stay bounded. The synchronous interface members block on the async paths
 * without cancellation. Returned sizes add each object's bytes to a metadata overhead derived from
 * its name.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Google;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Object = Google.Apis.Storage.v1.Data.Object;

namespace DatalayerFs.Cloud.Google
{
    internal sealed class DeleteFromGoogle :
        DeleteBlobsFromCloud.IDeleteFromCloud,
        ICleanupOrphanBlobsFromCloud
    {
        public DeleteFromGoogle(
            string serverId, string bucketName, Throttle throttle, StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mThrottle = throttle;
            mClient = client;
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.Revisions(
            uint orgId, RepId repId, List<long> revIds)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this)
                .RevisionsAsync(orgId, repId, revIds, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Starts one prefix deletion per revision at once and waits for all of them; the throttle,
        /// not this loop, limits how many delete requests run together. An empty list gives zero.
        /// If any deletion fails, awaiting WhenAll rethrows and no total is returned.
        /// </summary>
        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RevisionsAsync(
            uint orgId, RepId repId, List<long> revIds, CancellationToken cancellationToken)
        {
            string repositoryPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<ulong>[] taskDeletes = new Task<ulong>[revIds.Count];
            int i = 0;
            foreach (long revId in revIds)
            {
                taskDeletes[i++] = DeleteBlobsWithPrefixAsync(
                    GoogleBlobKey.GetRevisionSegmentsPrefix(repositoryPrefix, revId),
                    mBucketName, mThrottle, mClient,
                    cancellationToken);
            }

            ulong[] deletedSizeResult = await Task.WhenAll(taskDeletes);
            ulong totalDeletedSize = 0uL;
            foreach (ulong deletedSize in deletedSizeResult)
            {
                totalDeletedSize += deletedSize;
            }
            return totalDeletedSize;
        }

        /// <summary>
        /// The freed size is discarded; callers see only completion or an exception.
        /// </summary>
        void DeleteBlobsFromCloud.IDeleteFromCloud.Organization(uint orgId)
        {
            DeleteBlobsWithPrefixAsync(
                GoogleBlobKey.GetOrganizationPrefix(mServerId, orgId),
                mBucketName, mThrottle, mClient,
                CancellationToken.None).GetAwaiter().GetResult();
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionData(
            uint orgId, RepId repId)
        {
            return ((DeleteBlobsFromCloud.IDeleteFromCloud)this)
                .RepositoryRevisionDataAsync(orgId, repId, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses the repository blobs prefix itself, so every revision's segments under the
        /// repository are removed, unlike RevisionsAsync, which narrows the prefix per revision.
        /// </summary>
        async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionDataAsync(
            uint orgId, RepId repId, CancellationToken cancellationToken)
        {
            string repositoryPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            ulong deletedSize = await DeleteBlobsWithPrefixAsync(
                repositoryPrefix, mBucketName, mThrottle, mClient,
                cancellationToken);

            return deletedSize;
        }

        ulong ICleanupOrphanBlobsFromCloud.ForRepository(
            uint orgId, RepId repId, HashSet<int> existingRevisions,
            bool dryRun, ICleanupOrphanProgress cleanupProgress)
        {
            string repositoryPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            return CleanupOrphanBlobsAsync(
                repositoryPrefix, mBucketName, existingRevisions, dryRun,
                mThrottle, mClient, cleanupProgress,
                CancellationToken.None).GetAwaiter().GetResult();
        }

        ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryBackups(
            uint orgId, RepId repId)
        {
            string repoBackupFolder = GoogleBlobKey.GetRepBackupsFolderPrefix(
                mServerId, orgId, repId);

            Task<ulong> deleteBlobsTask = DeleteBlobsWithPrefixAsync(
                repoBackupFolder,
                mBucketName, mThrottle, mClient, CancellationToken.None);

            return deleteBlobsTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Requests only name, size and the page token, which is all that deletion and size
        /// accounting need. Each page's objects are deleted concurrently, and that page is awaited
        /// before the next is fetched. Cancellation seen between pages ends the loop and returns
        /// the partial total without throwing; a page with no items also ends it. Errors are logged
        /// and rethrown, and the enumerator is disposed in every case.
        /// </summary>
        static async Task<ulong> DeleteBlobsWithPrefixAsync(
            string prefix, string bucketName, Throttle throttle,
            StorageClient client,
            CancellationToken cancellationToken)
        {
            var lstOptions = new ListObjectsOptions
            {
                Fields = "items(name,size),nextPageToken"
            };

            // AsRawResponses yields whole pages rather than single objects, so deletes can be
            // batched per page.
            IAsyncEnumerable<Objects> objects = client.ListObjectsAsync(
                bucketName, prefix, lstOptions).AsRawResponses();

            ulong totalSize = 0;

            IAsyncEnumerator<Objects> allObjects = objects.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (!cancellationToken.IsCancellationRequested && await allObjects.MoveNextAsync())
                {
                    if (allObjects.Current == null ||
                        allObjects.Current.Items == null)
                        break;

                    ulong[] deletedSizeResults = await Task.WhenAll(
                        allObjects.Current.Items.Select(
                            googleObject =>
                            DeleteObjectAsync(googleObject, bucketName, throttle, client, cancellationToken)));

                    foreach (ulong deletedSize in deletedSizeResults)
                    {
                        totalSize += deletedSize;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to delete some objects from bucket {0}: {1}",
                    bucketName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
            finally
            {
                if (allObjects != null)
                {
                    await allObjects.DisposeAsync();
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Parses the revision id from each listed object name. Names that don't parse are skipped
        /// without being counted. Objects whose revision is in existingRevIds count as confirmed
        /// and add to the returned size. The rest count as orphans and are deleted unless dryRun is
        /// set. The result is the size of the kept data, not of the deleted data.
        /// </summary>
        static async Task<ulong> CleanupOrphanBlobsAsync(
            string prefix, string bucketName, HashSet<int> existingRevIds,
            bool dryRun, Throttle throttle, StorageClient client,
            ICleanupOrphanProgress cleanupProgress,
            CancellationToken cancellationToken)
        {
            const string ITEMS_FIELD = "items(name,size),nextPageToken";

            var lstOptions = new ListObjectsOptions
            {
                Fields = ITEMS_FIELD
            };

            var objects = client.ListObjectsAsync(
                bucketName, prefix, lstOptions).AsRawResponses();

            ulong confirmedDataSize = 0;

            IAsyncEnumerator<Objects> allObjects = objects.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (!cancellationToken.IsCancellationRequested && await allObjects.MoveNextAsync())
                {
                    if (allObjects.Current == null ||
                        allObjects.Current.Items == null)
                    {
                        break;
                    }

                    var objectsToDelete = new List<Task<ulong>>();

                    foreach (Object googleObject in allObjects.Current.Items)
                    {
                        int revIdFromBlobName;
                        ulong segmentOrderInBlobName;

                        if (!BlobKey.TryParseRevIdFromFullName(
                                googleObject.Name.AsSpan(),
                                out revIdFromBlobName, out segmentOrderInBlobName))
                        {
                            continue;
                        }

                        if (existingRevIds.Contains(revIdFromBlobName))
                        {
                            confirmedDataSize += GetBlobSize(googleObject);
                            cleanupProgress.IncrementConfirmedBlobs();
                            continue;
                        }

                        cleanupProgress.IncrementOrphanBlobs();

                        if (dryRun)
                            continue;

                        objectsToDelete.Add(
                            DeleteObjectAsync(
                                googleObject, bucketName, throttle, client, cancellationToken));
                    }

                    // Awaiting here keeps outstanding deletes to one page at a time; with dryRun
                    // the list is empty and this completes at once.
                    await Task.WhenAll(objectsToDelete);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to delete some objects from bucket {0}: {1}",
                    bucketName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
            finally
            {
                if (allObjects != null)
                {
                    await allObjects.DisposeAsync();
                }
            }

            return confirmedDataSize;
        }

        /// <summary>
        /// An object that is already gone (HTTP 404) counts as zero freed bytes rather than an
        /// error, so repeated or overlapping deletions don't fail. Any other failure is logged and
        /// rethrown. The throttle slot is released in finally on every path, including after a 404.
        /// </summary>
        static async Task<ulong> DeleteObjectAsync(
            Object googleObject,
            string bucketName,
            Throttle throttle,
            StorageClient client,
            CancellationToken cancellationToken)
        {
            // Acquired before the try, so Release runs only once a slot was actually taken; a
            // cancelled wait throws without releasing.
            await throttle.WaitAsync(cancellationToken);

            try
            {
                await client.DeleteObjectAsync(
                    bucketName, googleObject.Name, cancellationToken:cancellationToken);

                return GetBlobSize(googleObject);
            }
            catch (Exception ex)
            {
                GoogleApiException gae = ex as GoogleApiException;
                if (gae != null && gae.Error.Code == 404)
                    return 0;

                mLog.ErrorFormat("Unable to delete object {0} from bucket {1}: {2}",
                    googleObject.Name, bucketName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// A missing size counts as zero; the metadata overhead depends only on the name length.
        /// </summary>
        static ulong GetBlobSize(Object googleObject)
        {
            return googleObject.Size.GetValueOrDefault(0)
                    + BlobMetadata.GetBlobMetadataSize((ushort)googleObject.Name.Length);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly Throttle mThrottle;
        readonly StorageClient mClient;
    }
}
