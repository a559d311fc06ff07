/*
 * Uploads cached blob segment files to a Google bucket through the StorageClient library.
 * TryUpload starts one UploadAsync per request, blocks until all finish, and sorts the requests
 * into succeeded and failed by each task's bool. Each upload waits on the shared throttle, reads
 * the compression and is-last values from the cached file's header, and sends the file as an
 * object named by GoogleBlobKey. Those two values go along as custom metadata.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Newtonsoft.Json;

using Object = Google.Apis.Storage.v1.Data.Object;

namespace DatalayerFs.Cloud.Google
{
    internal class UploadToGoogle : UploadWriteCacheToCloud.IUploadToCloud
    {
        public UploadToGoogle(
            string serverId,
            string bucketName,
            Throttle throttle,
            StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        UploadWriteCacheToCloud.UploadResult UploadWriteCacheToCloud.IUploadToCloud.TryUpload(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            Task<bool>[] tasks = new Task<bool>[requests.Count];
            for (int i = 0; i < requests.Count; ++i)
            {
                tasks[i] = UploadAsync(requests[i], mServerId, mBucketName, mThrottle, mClient);
            }

            // Blocks the calling thread. UploadAsync turns failures inside its try block into
            // false, and reading Result afterwards does not block.
            Task.WaitAll(tasks);

            var failedRequests = new List<UploadWriteCacheToCloud.UploadRequest>();
            var succeedRequests = new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);
            for (int i = 0; i < requests.Count; ++i)
            {
                if (tasks[i].Result)
                {
                    succeedRequests.Add(requests[i]);
                    continue;
                }

                failedRequests.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(succeedRequests, failedRequests);
        }

        static async Task<bool> UploadAsync(
            UploadWriteCacheToCloud.UploadRequest uploadRequest,
            string serverId,
            string bucketName,
            Throttle throttle,
            StorageClient client)
        {
            // Starts empty so the error log still has a value if building the key fails.
            string blobKey = string.Empty;
            // The wait happens before the try, so Release in finally runs only after a throttle
            // slot was actually taken.
            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                blobKey = GoogleBlobKey.GetFullKey(
                    serverId,
                    uploadRequest.OrgId,
                    uploadRequest.RepId,
                    uploadRequest.RevId,
                    uploadRequest.Segment);

                using FileStream fileStream = new(
                    uploadRequest.CachedFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                using BinaryReader reader = new(fileStream);

                // Header reads: compression is the Int16 at bytes 10-11. The position then skips 8
                // bytes to 20, the is-last flag is byte 20, and 4 more bytes are skipped, leaving
                // the position at 25.
                fileStream.Position = 10;
                short compression = reader.ReadInt16();

                fileStream.Seek(8, SeekOrigin.Current);
                bool bIsLast = reader.ReadBoolean();

                fileStream.Seek(4, SeekOrigin.Current);

                // BlobMetadata encodes the two header values as metadata strings; the object is
                // stored as application/octet-stream.
                Object metaDataObject = new()
                {
                    Bucket = bucketName,
                    Name = blobKey,
                    Metadata = new Dictionary<string, string>
                    {
                        {
                            "compression",
                            BlobMetadata.GetMetadataValueFromCompression(compression)
                        },
                        {
                            "islast",
                            BlobMetadata.GetMetadataValueFromIsLast(bIsLast)
                        }
                    },
                    ContentType = "application/octet-stream"
                };

                using InitialOffsetStream offsetStream = InitialOffsetStream.Build(
                    fileStream,
                    fileStream.Position
                    );

                // Sends offsetStream, which was built from the file stream and the post-header
                // position 25.
                await client.UploadObjectAsync(
                    metaDataObject,
                    offsetStream).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                // A cached file that has vanished counts as uploaded, so the request lands in the
                // succeeded list rather than the failed one.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.DebugFormat("Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                mLog.ErrorFormat(
                    "Unable to upload '{0}' to '{1}': {2}"
                    , uploadRequest.CachedFilePath
                    , blobKey
                    , e.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly string mBucketName;
        readonly StorageClient mClient;
        readonly Throttle mThrottle;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
