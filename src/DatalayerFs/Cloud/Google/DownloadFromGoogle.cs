/*
 * Downloads revision segments from a Google Cloud Storage bucket into a local read cache. Download
 * starts one DownloadBlobAsync per request, waits for all of them, and reports the total bytes
 * along with the requests whose blob did not exist. Each blob is written with a cache header into
 * a temporary file. That file is then moved to its final cache path and recorded in the
 * least-recently-used tracker. The shared Throttle bounds how many downloads run at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Google;
using Google.Cloud.Storage.V1;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Server;
using Codice.LogWrapper;

using FileStream = System.IO.FileStream;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using DateTime = System.DateTime;

namespace DatalayerFs.Cloud.Google
{
    internal class DownloadFromGoogle : IDownloadFromCloud
    {
        public DownloadFromGoogle(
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

        DownloadResult IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            CancellationToken cancellationToken)
        {
            string repositoryPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            string orgFolder = OrganizationFolder.Get(orgId);

            Task<int>[] taskDownloads = new Task<int>[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                string blobKey = GetBlobKey(
                    orgId, requests[i], repositoryPrefix);

                taskDownloads[i] = DownloadBlobAsync(
                    orgFolder, repId, requests[i],
                    readCacheRepoPath, blobKey,
                    mBucketName, readCachelru, mThrottle, mClient, cancellationToken);
            }

            // Waits without cancellation. If any task faults, WaitAll throws an AggregateException
            // and no result is returned, even for the requests that succeeded.
            Task.WaitAll(taskDownloads, CancellationToken.None);

            DownloadResult downloadResult = new DownloadResult();
            
            for (int i = 0; i < requests.Count; i++)
            {
                int revisionSize = taskDownloads[i].Result;

                // -1 is the marker DownloadBlobAsync returns for a missing blob; such a request
                // adds nothing to Size.
                if (revisionSize == -1)
                {
                    downloadResult.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                downloadResult.Size += revisionSize;
            }

            return downloadResult;
        }

        /// <summary>
        /// Returns the segment's data size, or -1 when the object doesn't exist. The throttle wait
        /// ignores the cancellation token, so a queued download still starts; the token only
        /// cancels the Google calls and the move.
        /// </summary>
        static async Task<int> DownloadBlobAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment request,
            string readCacheRepoPath,
            string blobKey,
            string bucketName,
            ProxyLeastRecentlyUsed readCacheLru,
            Throttle throttle,
            StorageClient client,
            CancellationToken cancellationToken)
        {
            string tmpReadCacheFilePath = null;
            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                string readCacheFilePath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath, request.ObjId, (long)request.Segment);

                // Writing to a temporary path first keeps a half-written file off the path that
                // readers use; the move happens only after the header and body are complete.
                tmpReadCacheFilePath = CacheTmpFilePath.GetForRevision(readCacheFilePath);

                int dataSize = 0;
                short compression = 0;
                bool isLast = false;
                global::Google.Apis.Storage.v1.Data.Object googleObject = null;
                // Metadata is read first because the compression and last-segment flag go into the
                // cache header ahead of the data. Any failure here, including a missing metadata
                // entry, is logged and rethrown; a 404 is then handled by the outer catch.
                try
                {
                    googleObject = await client.GetObjectAsync(
                        bucketName, blobKey, cancellationToken:cancellationToken)
                            .ConfigureAwait(false);

                    compression = BlobMetadata.GetCompressionFromMetadataValue(googleObject.Metadata["compression"]);
                    isLast = BlobMetadata.GetIsLastFromMetadataValue(googleObject.Metadata["islast"]);
                }
                catch (System.Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error getting metadata of {0}:{1} - {2}",
                        bucketName, blobKey, ex.Message);
                    mLog.DebugFormat(
                        "StackTrace: {0}", ex.StackTrace);
                    throw;
                }

                using (FileStream fs = new FileStream(
                    tmpReadCacheFilePath,
                    FileMode.Create, FileAccess.Write))
                {
                    dataSize = (int)googleObject.Size.Value;
                    // The header comes first and the body is appended after it in the same stream.
                    // A zero-size blob gives a header-only file and skips the download call.
                    SegmentInCacheMetadataHeader.Write(
                        request.ObjId, compression, request.Segment, isLast, dataSize, fs);

                    if (dataSize > 0)
                    {
                        await client.DownloadObjectAsync(
                            bucketName, blobKey, fs, cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                }

                await MoveFile.WithRetriesAsync(
                    tmpReadCacheFilePath, readCacheFilePath, 5, cancellationToken).ConfigureAwait(false);

                // The recorded size includes the header bytes, so the tracker sees the full size
                // of the file on disk.
                readCacheLru.Use(orgFolder, repId, request.ObjId, (long)request.Segment,
                    DateTime.UtcNow, dataSize + CACHE_HEADERS_SIZE);

                return dataSize;
            }
            catch (GoogleApiException ex) when (ex.Error.Code == 404)
            {
                mLog.DebugFormat("The segment {0} of revision {1} at repository {2} doesn't exist.",
                    request.Segment, request.ObjId, repId);
                return -1;
            }
            catch (System.Exception ex)
            {
                // A null path means the failure happened before any temporary file could exist, so
                // there is nothing to clean up.
                if (tmpReadCacheFilePath == null)
                    throw;

                // Removing the partial temporary file keeps corrupt data out of the cache. The
                // outcome only changes the log level, and the exception is rethrown in both cases.
                bool removed = await TryDeleteFile.WithRetriesAsync(
                    tmpReadCacheFilePath, 5).ConfigureAwait(false);
                if (removed)
                {
                    mLog.WarnFormat("The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                        "The read-cache file {3} was deleted. Download error: {4}",
                        request.Segment, request.ObjId,repId, tmpReadCacheFilePath, ex.Message);
                }
                else
                {
                    mLog.ErrorFormat("The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                        "The read-cache file {3} cannot be deleted (corrupted file left on it)." +
                        "Download error: {4}",
                        request.Segment, request.ObjId, repId, tmpReadCacheFilePath, ex.Message);
                }
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// When FakeBlobsFor50KUsersTest.UseTranslatedBlobKey returns true, the key is the fixed
        /// "50kuserstest/blobs/" prefix plus the translated number, and the repository prefix is
        /// ignored. Otherwise the key is the repository prefix plus the name built from the object
        /// id and segment.
        /// </summary>
        static string GetBlobKey(
            uint orgId, DataObjIdPlusSegment request, string blobsPrefix)
        {
            long translatedBlobs;
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(orgId, request.ObjId, out translatedBlobs))
            {
                // calculate the dummy datalayer translated object
                return "50kuserstest/blobs/" + translatedBlobs;
            }

            return blobsPrefix +
                GoogleBlobKey.GetBlobName(request.ObjId, request.Segment);
        }

        /// <summary>
        /// Bytes added to each segment's data size when its cache usage is recorded.
        /// </summary>
        const int CACHE_HEADERS_SIZE = 25;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly StorageClient mClient;
        readonly Throttle mThrottle;
    }
}
