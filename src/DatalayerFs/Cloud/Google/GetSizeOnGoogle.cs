/*
 * Reports the stored size of segments and revisions in a Google Cloud Storage bucket. Segment
 * queries fetch each blob's metadata with one throttled call per segment. They add the overhead
 * computed by CalculateBlobMetadataLength and count a missing blob as 0. Revision queries list
 * every blob under the revision's segment prefix and add BlobMetadata's overhead, based on name
 * length, to each size. All methods start their calls concurrently and block until they complete.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Google;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Google
{
    internal class GetSizeOnGoogle : IGetSizeOnCloud
    {
        public GetSizeOnGoogle(string serverId, string bucketName, Throttle throttle, StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        long IGetSizeOnCloud.GetTotalSizeForSegments(
            uint orgId, RepId repId, IList<DataObjIdPlusSegment> segments)
        {
            // GetBlobsSize has already waited for every task, so Result does not block here; e.g.
            // per-segment sizes 40 and 0, one of them missing, sum to 40.
            Task<long>[] getSizeTasks = GetBlobsSize(
                orgId, repId, segments, mBucketName, mThrottle, mClient, CancellationToken.None);

            return getSizeTasks.Sum(t => t.Result);
        }

        List<long> IGetSizeOnCloud.GetSizeForSegments(
            uint orgId, RepId repId, IList<DataObjIdPlusSegment> segments, CancellationToken cancellationToken)
        {
            Task<long>[] getSizeTasks = GetBlobsSize(
                orgId, repId, segments, mBucketName, mThrottle, mClient, cancellationToken);

            // The list keeps the order of segments, so entry i is the size of segments[i].
            return getSizeTasks.Select(t => t.Result).ToList();
        }

        /// <summary>
        /// Each revision is listed by its own task, and the per-revision totals are added once all
        /// tasks finish.
        /// </summary>
        public ulong GetTotalSizeForRevisions(
            uint orgId, RepId repId, List<long> revIds)
        {
            string blobsPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<ulong>[] tasks = new Task<ulong>[revIds.Count];

            for (int i = 0; i < revIds.Count; i++)
            {
                tasks[i] = RetrieveSizeOfBlobsWithPrefix(
                    blobsPrefix,
                    revIds[i],
                    mBucketName,
                    mThrottle,
                    mClient);
            }

            Task.WaitAll(tasks);

            ulong result = 0;
            for (int i = 0; i < tasks.Length; i++)
                result += tasks[i].Result;

            return result;
        }

        private Task<long>[] GetBlobsSize(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> segments,
            string bucketName,
            Throttle throttle,
            StorageClient client,
            CancellationToken cancellationToken)
        {
            string blobsPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);

            Task<long>[] getSizeTasks = new Task<long>[segments.Count];

            for (int i = 0; i < segments.Count; i++)
            {
                DataObjIdPlusSegment data = segments[i];

                getSizeTasks[i] = GetBlobSizeAsync(
                    data.ObjId,
                    data.Segment,
                    blobsPrefix,
                    bucketName,
                    throttle,
                    client,
                    cancellationToken);
            }

            Task.WaitAll(getSizeTasks);

            return getSizeTasks;
        }

        private static async Task<ulong> RetrieveSizeOfBlobsWithPrefix(
            string repBlobsPrefix,
            long revId,
            string bucketName,
            Throttle throttle,
            StorageClient client)
        {
            // Only names and sizes are requested, plus nextPageToken so that paging continues; the
            // name length feeds the metadata overhead.
            ListObjectsOptions listObjectsOptions = new()
            {
                Fields = "items(name,size),nextPageToken"
            };

            string revSegmentsPrefix = GoogleBlobKey.GetRevisionSegmentsPrefix(repBlobsPrefix, revId);

            await throttle.WaitAsync(CancellationToken.None);
            try
            {
                ulong totalBytes = 0;

                var listObjectsResponses = client.ListObjectsAsync(
                    bucketName, revSegmentsPrefix, listObjectsOptions)
                    .AsRawResponses();

                await foreach (Objects objectsResponse in listObjectsResponses)
                {
                    // A page without items ends the walk with the total gathered so far, which is
                    // 0 when the revision has no blobs.
                    if (objectsResponse == null || objectsResponse.Items == null)
                        return totalBytes;

                    foreach (global::Google.Apis.Storage.v1.Data.Object item in objectsResponse.Items)
                    {
                        // When you get the object they can be null.
                        if (item.Size is {} size)
                        {
                            totalBytes += size;
                            // Each counted blob adds its body size plus an overhead that depends
                            // only on the length of its name.
                            totalBytes += BlobMetadata.GetBlobMetadataSize((ushort)item.Name.Length);
                        }
                    }
                }

                return totalBytes;
            }
            finally
            {
                throttle.Release();
            }
        }

        private static async Task<long> GetBlobSizeAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            string bucketName,
            Throttle throttle,
            StorageClient client,
            CancellationToken cancellationToken)
        {
            await throttle.WaitAsync(cancellationToken);
            try
            {
                string blobName = blobsPrefix + GoogleBlobKey.GetBlobName(revId, segment);

                var blob = await client.GetObjectAsync(bucketName, blobName, null, cancellationToken);
                // A null object and a 404 both count as 0 bytes.
                if (blob == null)
                    return 0;

                // The overhead is computed from the revision id, the segment and the prefix
                // length, not read from the stored object.
                return (long)blob.Size.Value + CalculateBlobMetadataLength.Calculate(
                    revId, segment, blobsPrefix.Length);
            }
            catch (GoogleApiException ex)
            {
                if (ex.Error.Code != 404)
                    throw;

                // When belongs to a cloud branch of a RD repository.
                return 0;
            }
            finally
            {
                throttle.Release();
            }
        }

        private readonly string mServerId;
        private readonly string mBucketName;
        private readonly Throttle mThrottle;
        private readonly StorageClient mClient;
    }
}
