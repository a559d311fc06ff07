/*
 * Uploads write-cache files to an S3 bucket as blobs. TryUpload starts one UploadAsync per
 * request, waits for all of them, and sorts the requests into succeeded and failed lists by each
 * task's result. UploadAsync reads the compression and last-segment flag from the cached file's
 * header and stores them as object metadata. It uploads the rest of the file under a key built
 * from server, organization, repository, revision and segment. The shared Throttle bounds
 * concurrent uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.S3
{
    internal class UploadToS3 : UploadWriteCacheToCloud.IUploadToCloud
    {
        internal UploadToS3(
            string serverId, string bucketName, Throttle throttle, AmazonS3Client s3Client)
        {
            mServerId = serverId;
            mClient = s3Client;
            mThrottle = throttle;
            mBucketName = bucketName;
        }

        UploadWriteCacheToCloud.UploadResult UploadWriteCacheToCloud.IUploadToCloud.TryUpload(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            Task<bool>[] taskUploads = new Task<bool>[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                taskUploads[i] = UploadAsync(requests[i], mServerId, mBucketName, mThrottle, mClient);
            }
            // UploadAsync catches its own exceptions and reports failure as false, so this wait
            // does not surface upload errors and every request lands in one of the two lists.
            Task.WaitAll(taskUploads);

            List<UploadWriteCacheToCloud.UploadRequest> failedBlobUploads =
                new List<UploadWriteCacheToCloud.UploadRequest>();
            List<UploadWriteCacheToCloud.UploadRequest> successfulBlobUploads =
                new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);
            for (int i = 0; i < requests.Count; i++)
            {
                if (taskUploads[i].Result)
                {
                    successfulBlobUploads.Add(requests[i]);
                    continue;
                }

                failedBlobUploads.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(
                successfulBlobUploads, failedBlobUploads);
        }

        static async Task<bool> UploadAsync(
            UploadWriteCacheToCloud.UploadRequest uploadRequest,
            string serverId,
            string bucket,
            Throttle throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);

            try
            {
                var putRequest = new PutObjectRequest();

                putRequest.BucketName = bucket;
                putRequest.ContentType = "application/octet-stream";
                putRequest.Key = S3BlobKey.GetFullKey(
                    serverId, uploadRequest.OrgId, uploadRequest.RepId,
                    uploadRequest.RevId, uploadRequest.Segment);

                // BinaryReader reads the header fields little-endian. After the 10 skipped bytes,
                // the 2-byte compression, the 8-byte revision id, the 1-byte flag and the 4-byte
                // segment, the stream sits at byte 25 (10+2+8+1+4), where the upload body starts.
                using (FileStream fileStream = System.IO.File.Open(
                    uploadRequest.CachedFilePath,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new BinaryReader(fileStream))
                {
                    //Skip the first 10 bytes of the file header.
                    fileStream.Position = 10;

                    short compression = reader.ReadInt16();

                    //Skip the revId (8 bytes).
                    fileStream.Seek(8, SeekOrigin.Current);

                    bool isLast = reader.ReadBoolean();

                    //Skip the segment (4 bytes).
                    fileStream.Seek(4, SeekOrigin.Current);

                    putRequest.Metadata.Add("compression",
                        BlobMetadata.GetMetadataValueFromCompression(compression));
                    putRequest.Metadata.Add("islast",
                        BlobMetadata.GetMetadataValueFromIsLast(isLast));

                    // With automatic reset off, the SDK uploads from the current position, so the
                    // header bytes are not sent as part of the object.
                    putRequest.AutoResetStreamPosition = false;
                    putRequest.InputStream = fileStream;

                    await s3Client.PutObjectAsync(putRequest).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                // A file that vanished before or during the upload is reported as success, so it
                // isn't put in the failed list.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                mLog.ErrorFormat("Unable to upload '{0}' to '{1}': {2}",
                    uploadRequest.CachedFilePath,
                    s3Client.Config.RegionEndpointServiceName,
                    ex.Message);
                // false puts the request in the failed list; the exception is not rethrown.
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly Throttle mThrottle;
        readonly AmazonS3Client mClient;
    }
}
