/*
 * Reports the stored sizes of blob segments on S3 from object metadata, without downloading the
 * bodies. GetBlobsSize starts one throttled metadata request per segment and blocks until all of
 * them complete, so both public members read finished results. Those results are either summed or
 * returned as a list in input order. Each size is the content length plus a metadata length
 * derived from the revision, segment and prefix length, and a missing blob counts as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.S3
{
    internal class GetSizeOnS3 : IGetSizeOnCloud
    {
        internal GetSizeOnS3(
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

        public long GetTotalSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            Task<long>[] tasks = GetBlobsSize(
                orgId,
                repId,
                fileDatas,
                mServerId,
                mBucketName,
                mClient,
                mThrottle,
                CancellationToken.None);
            // Missing segments add 0; for example, sizes 100, missing and 40 give 140.
            return tasks.Sum(t => t.Result);
        }

        List<long> IGetSizeOnCloud.GetSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> segments,
            CancellationToken cancellationToken)
        {
            Task<long>[] tasks = GetBlobsSize(orgId, repId, segments, mServerId, mBucketName, mClient, mThrottle, cancellationToken);
            // Index i of the list corresponds to segments[i].
            return tasks.Select(t => t.Result).ToList();
        }

        private static Task<long>[] GetBlobsSize(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas,
            string serverId,
            string bucketName,
            AmazonS3Client s3Client,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            string blobsPrefix = S3BlobKey.GetRepBlobsFolderPrefix(serverId, orgId, repId);

            Task<long>[] tasks = new Task<long>[fileDatas.Count];
            for (int i = 0; i < fileDatas.Count; ++i)
            {
                DataObjIdPlusSegment file = fileDatas[i];
                tasks[i] = GetBlobSizeAsync(file.ObjId, file.Segment, blobsPrefix, bucketName, throttle, s3Client, cancellationToken);
            }

            // If any task faults or is cancelled, WaitAll throws an AggregateException instead of
            // returning.
            Task.WaitAll(tasks);
            return tasks;
        }

        private static async Task<long> GetBlobSizeAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            string bucket,
            Throttle throttle,
            AmazonS3Client s3Client,
            CancellationToken cancellationToken)
        {
            await throttle.WaitAsync(cancellationToken);

            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest
                {
                    BucketName = bucket,
                    Key = blobsPrefix + S3BlobKey.GetBlobName(revId, segment)
                };

                GetObjectMetadataResponse response = await s3Client.GetObjectMetadataAsync(request, cancellationToken);
                // A null response is treated like a missing blob.
                if (response == null)
                    return 0;

                return response.ContentLength + CalculateBlobMetadataLength.Calculate(revId, segment, blobsPrefix.Length);
            }
            catch (AmazonS3Exception ex)
            {
                if (IsS3NotFoundError.Check(ex))
                    return 0;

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
