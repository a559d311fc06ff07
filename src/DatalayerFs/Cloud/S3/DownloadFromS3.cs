/*
 * Fetches blob segments from S3 into a local read cache. Download starts one DownloadAsync per
 * requested segment, waits for all of them, then adds up the sizes and lists the segments S3 did
 * not have. Each DownloadAsync holds a Throttle slot for the whole transfer. It writes a cache
 * header and then the object body into a temporary file, moves that file onto the cache path and
 * records the entry in the least-recently-used tracker. A missing object yields -1 instead of an
 * exception; other failures remove the temporary file and propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Server;

using Codice.LogWrapper;


namespace DatalayerFs.Cloud.S3
{
    internal class DownloadFromS3 : IDownloadFromCloud
    {
        internal DownloadFromS3(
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

        DownloadResult IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            CancellationToken cancellationToken)
        {
            // Computed once and shared by every request's key; GetBlobKey may replace it with a
            // translated key.
            string blobsPrefix = S3BlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);

            string orgFolder = OrganizationFolder.Get(orgId);

            Task<int>[] tasks = new Task<int>[requests.Count];
            for (int i = 0; i < requests.Count; ++i)
            {
                string blobKey = GetBlobKey(
                    orgId, requests[i], blobsPrefix);

                tasks[i] = DownloadAsync(
                    orgFolder,
                    repId,
                    requests[i],
                    readCacheRepoPath,
                    blobKey,
                    mBucketName,
                    readCachelru,
                    mThrottle,
                    mClient,
                    cancellationToken);
            }

            // Waits without a token. If any download throws, WaitAll raises an AggregateException
            // and no result is returned, not even for segments that were already cached.
            Task.WaitAll(tasks, CancellationToken.None);

            DownloadResult result = new DownloadResult();
            for (int i = 0; i < requests.Count; ++i)
            {
                int downloadSize = tasks[i].Result;
                // -1 is DownloadAsync's marker for an object S3 reports as not found. For example,
                // sizes 100, -1 and 50 give a Size of 150 and one entry in
                // RequestsThatReturnedNoData.
                if (downloadSize == -1)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                result.Size += downloadSize;
            }

            return result;
        }

        private static async Task<int> DownloadAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment dataRequest,
            string readCacheRepoPath,
            string blobKey,
            string bucket,
            ProxyLeastRecentlyUsed readCachelru,
            Throttle throttle,
            AmazonS3Client s3Client,
            CancellationToken cancellationToken)
        {
            string tmpReadCacheFilePath = null;

            // The slot wait ignores cancellation; the token applies only to the GET and to copying
            // the body.
            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);

            try
            {
                GetObjectRequest request = new GetObjectRequest
                {
                    BucketName = bucket,
                    Key = blobKey
                };

                // Both paths are computed before the GET so the catch block knows which temporary
                // file to clean. tmpReadCacheFilePath stays null only if computing a path throws,
                // and then no file exists.
                string readCacheFilePath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath,
                    dataRequest.ObjId,
                    (long)dataRequest.Segment);
                tmpReadCacheFilePath = CacheTmpFilePath.GetForRevision(readCacheFilePath);

                using (GetObjectResponse response = await s3Client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // Compression and the is-last flag are read from the object's user metadata
                    // (see GetMetadataValue) and written into the cache header.
                    string compressionMetadataValue = GetMetadataValue("compression", response);
                    short fixedCompression = BlobMetadata.GetCompressionFromMetadataValue(compressionMetadataValue);

                    string isLastMetadataValue = GetMetadataValue("islast", response);
                    bool isLast = BlobMetadata.GetIsLastFromMetadataValue(isLastMetadataValue);

                    // Body length as reported by S3; it goes into the header and is returned as
                    // the download size.
                    int dataSize = (int)response.ContentLength;

                    // FileMode.Create truncates any leftover temporary file, so the header starts
                    // at offset 0.
                    using (var file = new FileStream(tmpReadCacheFilePath, FileMode.Create, FileAccess.Write))
                    {
                        SegmentInCacheMetadataHeader.Write(
                            dataRequest.ObjId,
                            fixedCompression,
                            dataRequest.Segment,
                            isLast,
                            dataSize,
                            file);
                    }

                    // The true argument appends, so the body lands after the header instead of
                    // overwriting it.
                    await response
                        .WriteResponseStreamToFileAsync(
                            tmpReadCacheFilePath,
                            true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // The finished file, with header and body both written, is moved onto the
                    // cache path, with up to 5 attempts.
                    await MoveFile.WithRetriesAsync(tmpReadCacheFilePath, readCacheFilePath, 5, cancellationToken)
                        .ConfigureAwait(false);

                    // The LRU entry is recorded after the move, with the current UTC time and a
                    // size of dataSize + 25.
                    readCachelru.Use(
                        orgFolder,
                        repId,
                        dataRequest.ObjId,
                        (long)dataRequest.Segment,
                        DateTime.UtcNow,
                        dataSize + 25);

                    return dataSize;
                }
            }
            catch (AmazonS3Exception ex) when (IsS3NotFoundError.Check(ex))
            {
                mLog.DebugFormat(
                    "The segment {0} of revision {1} at repository {2} doesn't exist.",
                    dataRequest.Segment,
                    dataRequest.ObjId,
                    repId);

                return -1;
            }
            catch (Exception ex)
            {
                // The failure happened before the temporary path existed, so the exception is
                // rethrown without cleanup.
                if (tmpReadCacheFilePath == null)
                    throw;

                // Otherwise the partial temporary file is removed with up to 5 attempts, and the
                // log level shows whether a corrupt file may remain. Either way the original
                // exception is rethrown.
                bool isDeleted = await TryDeleteFile.WithRetriesAsync(tmpReadCacheFilePath, 5).ConfigureAwait(false);

                if (isDeleted)
                {
                    mLog.WarnFormat(
                        "The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                        "The read-cache file {3} was deleted. Download error: {4}",
                        dataRequest.Segment,
                        dataRequest.ObjId,
                        repId,
                        tmpReadCacheFilePath,
                        ex.Message);
                    throw;
                }

                mLog.ErrorFormat(
                    "The segment {0} of revision {1} at repository {2} cannot be downloaded." +
                    "The read-cache file {3} cannot be deleted (corrupted file left on it)." +
                    "Download error: {4}",
                    dataRequest.Segment,
                    dataRequest.ObjId,
                    repId,
                    tmpReadCacheFilePath,
                    ex.Message);
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        private static string GetMetadataValue(
            string metadataKey,
            GetObjectResponse response)
        {
            // The SDK exposes user metadata under keys with the 'x-amz-meta-' prefix.
            return response.Metadata["x-amz-meta-" + metadataKey];
        }

        private static string GetBlobKey(
            uint orgId,
            DataObjIdPlusSegment dataRequest,
            string repBlobsPrefix)
        {
            // When FakeBlobsFor50KUsersTest.UseTranslatedBlobKey reports a translation for this
            // organization and revision, the key is a fixed path plus the translated number and
            // the repository prefix is ignored. Otherwise the key is the blobs prefix plus
            // 'revId_segment'.
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(orgId, dataRequest.ObjId, out long translatedIntBlobKey))
                return string.Concat("50kuserstest/blobs/", translatedIntBlobKey.ToString());

            return repBlobsPrefix + S3BlobKey.GetBlobName(
                dataRequest.ObjId, dataRequest.Segment);
        }

        readonly string mServerId;
        readonly string mBucketName;
        readonly Throttle mThrottle;
        readonly AmazonS3Client mClient;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
