/*
 * Downloads a batch of blob segments from Tencent COS into the on-disk read cache and reports how
 * many bytes arrived. Download builds one blob key per request and one signing key shared by the
 * whole batch. It then starts one DownloadAsync task per request and blocks until all of them
 * finish. Each task waits on the shared Throttle, streams the blob into a temporary file through
 * TencentGetObject, moves the file to its final cache path and records it in the LRU. A blob
 * missing on the cloud comes back as NO_DATA_WAS_AVAILABLE_ON_CLOUD and is listed separately
 * instead of counted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Codice.CM.Server;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Tencent
{
    internal class DownloadFromTencent : IDownloadFromCloud
    {
        internal DownloadFromTencent(
            string serverId,
            Throttle throttle,
            TencentClient tencentClient)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = tencentClient;
        }

        /// <summary>
        /// If any task throws, Task.WaitAll throws an AggregateException, so no partial
        /// DownloadResult is returned. Example: three requests whose tasks return 100, -1 and 50
        /// give Size 150 and one entry in RequestsThatReturnedNoData.
        /// </summary>
        DownloadResult IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            CancellationToken cancellationToken)
        {
            string repBlobsFolder = TencentBlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);
            string orgFolder = OrganizationFolder.Get(orgId);

            // The key time and sign key are built once, from THIRTY_MINUTES_IN_SECONDS, and every
            // request in the batch signs with them.
            string signKeyTime = TencentSignature.BuildSignKeyTime(THIRTY_MINUTES_IN_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            Task<int>[] downloadTasks = new Task<int>[requests.Count];
            for (int i = 0; i < requests.Count; ++i)
            {
                // Each DownloadAsync call starts its task at once and runs it up to its first
                // await, so all requests are queued on the throttle before the wait below.
                string blobKey = GetBlobKey(orgId, requests[i], repBlobsFolder);
                downloadTasks[i] = DownloadAsync(
                     orgFolder, repId, requests[i], readCacheRepoPath, blobKey, signKey, signKeyTime,
                     mClient, readCachelru, mThrottle, cancellationToken);
            }

            Task.WaitAll(downloadTasks, /* We can't cancel a task half way (the file would be corrupt) */
                CancellationToken.None);

            DownloadResult result = new DownloadResult();
            for (int i = 0; i < requests.Count; i++)
            {
                // WaitAll has completed every task, so Result does not block here.
                int bytesDownloaded = downloadTasks[i].Result;

                if (bytesDownloaded == NO_DATA_WAS_AVAILABLE_ON_CLOUD)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                // Size counts only blob data bytes as returned by TencentGetObject; the LRU
                // metadata allowance is not added.
                result.Size += bytesDownloaded;
            }

            return result;
        }

        /// <summary>
        /// 1. Acquire the throttle (limits the number of concurrent tasks to prevent network overload)
        /// 2. Download the blob to the cache revision path
        /// 3. Update LRU
        /// 4. Release the throttle
        /// </summary>
        private static async Task<int> DownloadAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment dataRequest,
            string readCacheRepoPath,
            string blobKey,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            ProxyLeastRecentlyUsed readCachelru,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            // Keep a reference to the tmp file path that we are going to write is some contention
            // happens, so that we can delete it in case it happens
            string tmpReadCacheFilePath = null;

            // No cancellationToken is passed here, because a failed throttle is harmless (no data was actually downloaded)
            await throttle.WaitAsync(CancellationToken.None);
            // The throttle wait sits before the try, so the finally releases only a slot that was
            // actually acquired.
            try
            {
                // Both paths are computed inside the try, so a failure here still releases the
                // throttle; tmpReadCacheFilePath stays null until the temporary path exists.
                string readCacheFilePath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath,
                    dataRequest.ObjId,
                    (long)dataRequest.Segment);

                tmpReadCacheFilePath =
                    CacheTmpFilePath.GetForRevision(readCacheFilePath);

                // Writing to a temporary path and moving it afterwards keeps a half-written blob
                // from appearing at the final cache path.
                int dataSize = await TencentGetObject.DownloadBlobToFileAsync(
                    dataRequest.ObjId,
                    dataRequest.Segment,
                    blobKey, tmpReadCacheFilePath, signKey, signKeyTime, tencentClient, cancellationToken);

                // A 404 returns before TencentGetObject creates any file, so there is nothing to
                // move, record or delete.
                if (dataSize == NO_DATA_WAS_AVAILABLE_ON_CLOUD)
                    return dataSize;

                await MoveFile.WithRetriesAsync(
                    tmpReadCacheFilePath,
                    readCacheFilePath, MAX_NUM_RETRIES, cancellationToken);

                // The LRU entry is charged dataSize plus SERIALIZED_METADATA_IN_BYTES, so a
                // 4096-byte segment is recorded as 4121 bytes.
                readCachelru.Use(
                    orgFolder,
                    repId,
                    dataRequest.ObjId,
                    (long)dataRequest.Segment,
                    DateTime.UtcNow,
                    dataSize + SERIALIZED_METADATA_IN_BYTES);

                return dataSize;
            }
            catch (Exception ex)
            {
                // The first time we write to the read cache file, the file can't be there yet
                if (tmpReadCacheFilePath == null)
                    throw;

                // Once the temporary path is known, a failed download, move or LRU update tries to
                // remove it. Whether the deletion worked only changes the log level, and the
                // original exception is rethrown in both cases.
                bool deleted = await TryDeleteFile.WithRetriesAsync(tmpReadCacheFilePath, MAX_NUM_RETRIES);
                if (deleted)
                {
                    mLog.WarnFormat(
                        "The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                        "The read-cache file {3} was deleted. Download error: {4}",
                        dataRequest.Segment, dataRequest.ObjId, repId, tmpReadCacheFilePath, ex.Message);

                    throw;
                }

                mLog.ErrorFormat(
                    "The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                    "The read-cache file {3} cannot be deleted (corrupted file left on it)." +
                    "Download error: {4}",
                    dataRequest.Segment, dataRequest.ObjId, repId, tmpReadCacheFilePath, ex.Message);

                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Example: with prefix 'org_101/rep_9/blobs/', ObjId 175 and segment 0, the normal path
        /// gives 'org_101/rep_9/blobs/175_0'. When UseTranslatedBlobKey returns true, the key is
        /// FAKE_BLOBS_MAIN_PATH followed by the number it outputs.
        /// </summary>
        static string GetBlobKey(uint orgId, DataObjIdPlusSegment dataRequest, string repBlobsPrefix)
        {
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(orgId, dataRequest.ObjId, out long blobKey))
                return FAKE_BLOBS_MAIN_PATH + blobKey;

            return repBlobsPrefix +
                TencentBlobKey.GetBlobName(dataRequest.ObjId, dataRequest.Segment);
        }

        readonly string mServerId;
        readonly Throttle mThrottle;
        readonly TencentClient mClient;

        const int THIRTY_MINUTES_IN_SECONDS = 1800;
        /// <summary>
        /// This is the same -1 that TencentGetObject returns for a 404 response.
        /// </summary>
        const int NO_DATA_WAS_AVAILABLE_ON_CLOUD = -1;
        const int MAX_NUM_RETRIES = 5;
        const int SERIALIZED_METADATA_IN_BYTES = 25;
        const string FAKE_BLOBS_MAIN_PATH = "50kuserstest/blobs/";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
