/*
 * Answers existence questions against the bucket: which revisions or segments have a blob, and
 * which organization and repository folders exist. Per-item checks run concurrently as metadata
 * requests bounded by the Throttle. The caller blocks until all of them finish, then keeps the
 * items whose check returned true, matched by index. Folder queries list with '/' as the delimiter
 * and parse the returned common prefixes back into ids through S3BlobKey.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using System;

namespace DatalayerFs.Cloud.S3
{
    internal class ExistsOnS3 : IExistOnCloud
    {
        internal ExistsOnS3(
            string serverId,
            string bucketName,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            mServerId = serverId;
            mClient = s3Client;
            mThrottle = throttle;
            mBucketName = bucketName;
        }

        HashSet<long> IExistOnCloud.GetExistingRevisions(
            uint orgId,
            RepId repId,
            IList<long> revIds)
        {
            string blobsPrefix = S3BlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);

            Task<bool>[] tasks = new Task<bool>[revIds.Count];
            // A revision counts as existing when its segment 0 blob exists; for revision 12 that
            // is the key '<blobs prefix>12_0'.
            for (int i = 0; i < revIds.Count; ++i)
                tasks[i] = ExistsAsync(revIds[i], 0, blobsPrefix, mBucketName, mThrottle, mClient);

            // Blocks without a timeout. An S3 error other than not-found makes WaitAll throw an
            // AggregateException.
            Task.WaitAll(tasks);

            HashSet<long> result = new HashSet<long>();
            for (int i = 0; i < tasks.Length; ++i)
            {
                // tasks[i] belongs to revIds[i], so results are matched by position.
                if (!tasks[i].Result)
                    continue;

                result.Add(revIds[i]);
            }

            return result;
        }

        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            string blobsPrefix = S3BlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);

            Task<bool>[] tasks = new Task<bool>[fileDatas.Count];
            for (int i = 0; i < fileDatas.Count; ++i)
            {
                DataObjIdPlusSegment file = fileDatas[i];
                tasks[i] = ExistsAsync(file.ObjId, file.Segment, blobsPrefix, mBucketName, mThrottle, mClient);
            }

            Task.WaitAll(tasks);

            HashSet<DataObjIdPlusSegment> result = new HashSet<DataObjIdPlusSegment>();
            for (int i = 0; i < tasks.Length; ++i)
            {
                if (!tasks[i].Result)
                    continue;

                result.Add(fileDatas[i]);
            }

            return result;
        }

        List<uint> IExistOnCloud.GetExistingOrganizationIds()
        {
            // A null prefix lists the bucket root, which gives top-level folders such as
            // 'org_42/'.
            List<string> organizationFolders = GetFolders(null, mBucketName, mThrottle, mClient).GetAwaiter().GetResult();
            List<uint> result = new List<uint>(organizationFolders.Count);
            foreach (string organizationFolder in organizationFolders)
            {
                if (!S3BlobKey.TryParseOrganizationPrefix(organizationFolder.AsSpan(), out uint orgId))
                    continue; // root folder (a.k.a. bucket folder) or unknown folder

                result.Add(orgId);
            }

            return result;
        }

        HashSet<RepId> IExistOnCloud.GetExistingRepositoriesIds(
            uint orgId)
        {
            // The organization prefix is built with a null server id. For orgId 0 it is therefore
            // just '/', because null concatenates as empty. For other ids it is 'org_<id>/', and
            // the listing returns entries like 'org_42/rep_7/'.
            List<string> repositoryFolders = GetFolders(S3BlobKey.GetOrganizationPrefix(null, orgId), mBucketName, mThrottle, mClient).GetAwaiter().GetResult();
            HashSet<RepId> result = new HashSet<RepId>(repositoryFolders.Count);
            foreach (string repositoryFolder in repositoryFolders)
            {
                if (!S3BlobKey.TryParseRepositoryPrefix(repositoryFolder.AsSpan(), out RepId repId))
                    continue; // unknown folder

                result.Add(repId);
            }

            return result;
        }

        /// <summary>
        /// Collects CommonPrefixes, the distinct key parts up to the next '/' after the prefix, and
        /// follows NextMarker across pages until S3 returns none. The throttle slot covers one list
        /// call at a time, and the listing cannot be cancelled.
        /// </summary>
        private static async Task<List<string>> GetFolders(
            string prefix,
            string bucketName,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            List<string> result = new List<string>();

            string marker = null;
            do
            {
                ListObjectsRequest request = new ListObjectsRequest
                {
                    BucketName = bucketName,
                    Prefix = prefix,
                    Delimiter = "/",
                    Marker = marker
                };

                ListObjectsResponse response = null;
                await throttle.WaitAsync(CancellationToken.None);

                try
                {
                    response = await s3Client.ListObjectsAsync(request);
                }
                finally
                {
                    throttle.Release();
                }

                // Guarded because a page may come back without CommonPrefixes.
                if (response.CommonPrefixes != null)
                    result.AddRange(response.CommonPrefixes);

                marker = response.NextMarker;

            } while (marker != null);

            return result;
        }

        /// <summary>
        /// Sends a metadata-only request. Success means the key exists, a not-found error (see
        /// IsS3NotFoundError) means it does not, and any other S3 error propagates. The slot is
        /// released in finally on every path.
        /// </summary>
        private static async Task<bool> ExistsAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            string bucket,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync(CancellationToken.None);

            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest
                {
                    BucketName = bucket,
                    Key = blobsPrefix + S3BlobKey.GetBlobName(revId, segment)
                };

                await s3Client.GetObjectMetadataAsync(request);
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (IsS3NotFoundError.Check(ex))
                    return false;

                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly AmazonS3Client mClient;
        readonly Throttle mThrottle;
        readonly string mBucketName;
    }
}
