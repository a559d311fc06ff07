/*
 * Uploads batches of cached revision segment files to Tencent COS. TryUpload builds one sign key
 * valid for 1800 seconds and starts UploadAsync for every request at once. It then blocks until
 * all uploads finish and splits the requests into uploaded and not uploaded. Each UploadAsync
 * waits on the shared Throttle, reads the compression and last-segment flag from the cached file's
 * header, and sends the rest of the file as the blob.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Tencent
{
    internal class UploadToTencent : UploadWriteCacheToCloud.IUploadToCloud
    {
        internal UploadToTencent(
            string serverId,
            Throttle throttle,
            TencentClient tencentClient)
        {
            mServerId = serverId;
            mClient = tencentClient;
            mThrottle = throttle;
        }

        UploadWriteCacheToCloud.UploadResult
            UploadWriteCacheToCloud.IUploadToCloud.TryUpload(List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            // One key time and sign key serve the whole batch, so every request in it is signed
            // for the same 1800-second window.
            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            byte[] signKey = TencentSignature.BuildSignKey(
                mClient.SecretKey,
                signKeyTime);

            var uploadTasks = new Task<bool>[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                uploadTasks[i] = UploadAsync(
                        requests[i],
                        mServerId,
                        signKey,
                        signKeyTime,
                        mClient,
                        mThrottle);
            }

            // WaitAll blocks the calling thread. UploadAsync catches exceptions raised after its
            // throttle wait and returns false for them, so a failed upload does not make WaitAll
            // throw.
            Task.WaitAll(uploadTasks);

            var requestsNotUploaded = new List<UploadWriteCacheToCloud.UploadRequest>();
            var requestsUploaded = new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);

            // Results map back to requests by index, so uploadTasks must stay in the same order as
            // requests.
            for (int i = 0; i < requests.Count; i++)
            {
                if (uploadTasks[i].Result)
                {
                    requestsUploaded.Add(requests[i]);
                    continue;
                }

                requestsNotUploaded.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(
                requestsUploaded,
                requestsNotUploaded);
        }

        static async Task<bool> UploadAsync(
            UploadWriteCacheToCloud.UploadRequest uploadRequest,
            string serverId,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            Throttle throttle)
        {
            // Starts as an empty string so that the error log below can still print it if building
            // the key throws.
            string blobKey = string.Empty;

            // The wait sits outside the try so that the finally releases the throttle only after a
            // wait that succeeded.
            await throttle.WaitAsync(CancellationToken.None);

            try
            {
                blobKey = TencentBlobKey.GetFullKey(
                    serverId,
                    uploadRequest.OrgId,
                    uploadRequest.RepId,
                    uploadRequest.RevId,
                    uploadRequest.Segment);

                using (FileStream fs = File.Open(
                           uploadRequest.CachedFilePath,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.Read))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // The header is read as follows: compression is a 16-bit value at offset 10.
                    // Eight bytes are skipped to reach the last-segment flag at offset 20, then
                    // four more are skipped, leaving the position at 25, where the payload begins.
                    fs.Position = 10;
                    short compression = reader.ReadInt16();

                    fs.Seek(8, SeekOrigin.Current);
                    bool bIsLast = reader.ReadBoolean();

                    fs.Seek(4, SeekOrigin.Current);

                    // The file stream is wrapped with the payload start, 25, as its initial offset
                    // before it is uploaded.
                    using (InitialOffsetStream offsetStream = InitialOffsetStream.Build(
                               fs, fs.Position, false))
                    {
                        await TencentPutObject.UploadRevisionBlobAsync(
                            blobKey,
                            bIsLast,
                            compression,
                            offsetStream,
                            signKey,
                            signKeyTime,
                            tencentClient);
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // A cached file that was deleted in the meantime counts as uploaded, so TryUpload
                // reports it among the uploaded requests.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath
                        );
                    return true;
                }

                mLog.ErrorFormat(
                    "Unable to upload '{0}' to '{1}': {2}",
                    uploadRequest.CachedFilePath,
                    blobKey,
                    ex.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly Throttle mThrottle;
        readonly TencentClient mClient;
    }
}
