/*
 * Downloads one stored segment from a Google Cloud Storage bucket through its JSON HTTP API and
 * writes it into a local cache directory. DownloadAsync, for the read cache, and MigrateAsync,
 * which hands the file to an upload step, both go through DownloadBlobHttpAsync. That method waits
 * on the shared throttle, fetches the object's JSON metadata and writes a segment header to a
 * temporary file. It then streams the body after the header and moves the temporary file onto its
 * final cache path. A missing object yields the Failed result with size -1 instead of an
 * exception; other failures are logged, the temporary file is removed where possible, and the
 * exception is rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Google
{
    internal static class DownloadGoogleBlobHttp
    {
        internal static string GetBucketBasePath(string bucketName)
        {
            // The path is relative, so the HttpClient must have a BaseAddress to resolve it
            // against; the bucket name is inserted without escaping.
            return string.Format(BUCKET_BASE_URI_TEMPLATE, bucketName);
        }

        internal static string GetBlobKey(
            uint orgId,
            DataObjIdPlusSegment request,
            string blobsPrefix)
        {
            // When FakeBlobsFor50KUsersTest supplies a translated id, the key ignores blobsPrefix
            // and the segment and is the fixed folder plus that id. Otherwise it is the repository
            // prefix followed by GoogleBlobKey's name for the object id and segment.
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(orgId, request.ObjId, out long testRevisionId))
            {
                return string.Format("{0}{1}", "50kuserstest/blobs/", testRevisionId);
            }

            return string.Format("{0}{1}", blobsPrefix,
                GoogleBlobKey.GetBlobName(request.ObjId, request.Segment));
        }

        internal static async Task<int> DownloadAsync(
            HttpClient httpClient,
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment request,
            string readCacheRepoPath,
            string blobKey,
            string bucketBasePath,
            ProxyLeastRecentlyUsed readCacheLru,
            Throttle throttle,
            GoogleCredential credentials,
            CancellationToken cancellationToken)
        {
            DownloadSegmentResult downloadResult = await DownloadBlobHttpAsync(
                httpClient, repId, request, readCacheRepoPath, blobKey,
                bucketBasePath, throttle, credentials, cancellationToken).ConfigureAwait(false);

            // Only successful downloads are recorded in the LRU, with STORAGE_BASIC_SIZE added to
            // the body size: a 1000-byte segment is recorded as 1025 and an empty one as 25. A
            // missing blob still returns -1 to the caller.
            if (downloadResult.DataSize != DownloadSegmentResult.Failed.DataSize)
            {
                readCacheLru.Use(
                    orgFolder,
                    repId,
                    request.ObjId,
                    (long)request.Segment,
                    DateTime.Now,
                    downloadResult.DataSize + STORAGE_BASIC_SIZE);
            }

            return downloadResult.DataSize;
        }

        /// <summary>
        /// Downloads the segment into the write-cache path and passes the resulting file to
        /// uploadToDestination. False means the source blob was missing, while other errors
        /// propagate as exceptions.
        /// </summary>
        internal static async Task<bool> MigrateAsync(
            HttpClient httpClient,
            uint orgId,
            RepId repId,
            DataObjIdPlusSegment request,
            string writeCacheRepoPath,
            string blobKey,
            string bucketBasePath,
            UploadWriteCacheToCloud uploadToDestination,
            Throttle throttle,
            GoogleCredential credentials,
            CancellationToken cancellationToken)
        {
            DownloadSegmentResult downloadResult = await DownloadBlobHttpAsync(
                httpClient, repId, request, writeCacheRepoPath, blobKey, bucketBasePath, throttle,
                credentials, cancellationToken).ConfigureAwait(false);

            if (downloadResult.DataSize == DownloadSegmentResult.Failed.DataSize)
                return false;

            uploadToDestination.UploadWithoutCopyingToReadCache(
                orgId, repId, request.ObjId, request.Segment, downloadResult.SegmentPathInDisk);

            return true;
        }

        static async Task<DownloadSegmentResult> DownloadBlobHttpAsync(
            HttpClient httpClient,
            RepId repId,
            DataObjIdPlusSegment request,
            string cacheRepoPath,
            string blobKey,
            string bucketBasePath,
            Throttle throttle,
            GoogleCredential credentials,
            CancellationToken cancellationToken)
        {
            // Captured before the throttle wait so that the final timing log includes the time
            // spent queued.
            int totalIni = Environment.TickCount;

            // The wait sits outside the try, so Release in finally runs only after WaitAsync has
            // succeeded; a cancelled wait releases nothing.
            await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                int total = Environment.TickCount - totalIni;
                if (total > mInfoThreshold)
                    mLog.InfoFormat("Throttle (download) passed in {0} ms ({1}).", total, blobKey);

                // The whole key, slashes included, is percent-encoded so it stays one path segment
                // of the URI, e.g. "a/b" becomes "a%2Fb".
                string escapedBlobKey = Uri.EscapeDataString(blobKey);
                int dataSize = 0;
                short compression = 0;
                bool isLast = false;

                string baseUri = bucketBasePath + escapedBlobKey;
                // On the same object URI, ?alt=json returns the object's metadata resource and
                // ?alt=media returns its content.
                string metadataUri = baseUri + "?alt=json";
                string dataUri = baseUri + "?alt=media";

                int ini = Environment.TickCount;

                try
                {
                    // DownloadStringAsync turns a 404 into an OK code with no result, so a missing
                    // blob ends up as null here rather than as an error status.
                    string blobMetadata = await RunRequestWithRetries.RunWithResultAsync(
                        async () => await DownloadStringAsync(
                            httpClient,
                            metadataUri,
                            credentials,
                            cancellationToken).ConfigureAwait(false),
                        string.Format("download blob metadata"), cancellationToken).ConfigureAwait(false);

                    // Returning Failed (size -1) instead of throwing lets callers treat an absent
                    // segment as a request that returned no data.
                    if (string.IsNullOrEmpty(blobMetadata))
                    {
                        mLog.DebugFormat("The segment {0} of revision {1} a repository {2} doesn't exist",
                            request.Segment, request.ObjId, repId);

                        return DownloadSegmentResult.Failed;
                    }

                    // The header written below needs compression, size and the last-segment flag
                    // before any body byte is fetched.
                    ParseMetadata(blobMetadata, out compression, out dataSize, out isLast);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error getting metadata of {0} - {1}", blobKey, ex.Message);
                    mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                    throw;
                }

                total = Environment.TickCount - ini;
                if (total > mInfoThreshold)
                    mLog.InfoFormat("Blob metadata downloaded in {0} ms ({1}).", total, blobKey);

                string pathToWrite = CacheRevisionPath.GetFullPathToWrite(
                    cacheRepoPath, request.ObjId, (long)request.Segment);

                // Writing to a temporary path and moving it afterwards keeps this method from ever
                // leaving a half-written segment at the final cache path.
                string tmpPathToWrite = CacheTmpFilePath.GetForRevision(pathToWrite);

                try
                {
                    long dataIndex;
                    // FileMode.Create truncates an existing temporary file, so stale bytes never
                    // trail the new data.
                    await using (FileStream fs = new FileStream(tmpPathToWrite, FileMode.Create, FileAccess.Write))
                    {
                        SegmentInCacheMetadataHeader.Write(
                            request.ObjId, compression, request.Segment, isLast, dataSize, fs);

                        // This is where the body starts. DownloadToStreamAsync seeks back here on
                        // each call, so a repeated download overwrites partial data instead of
                        // appending after it.
                        dataIndex = fs.Position;

                        // Only do the request if the for not-empty files.
                        if (dataSize > 0)
                        {
                            ini = Environment.TickCount;

                            await RunRequestWithRetries.RunAsync(
                                    async () => await DownloadToStreamAsync(
                                        httpClient,
                                        dataUri,
                                        credentials,
                                        fs,
                                        dataIndex,
                                        cancellationToken).ConfigureAwait(false),
                                string.Format("download blob '{0}'", blobKey), cancellationToken).ConfigureAwait(false);

                            total = Environment.TickCount - ini;
                            if (total > mInfoThreshold)
                                mLog.InfoFormat("Blob downloaded in {0} ms ({1}).", total, blobKey);
                        }
                    }

                    // Runs with CancellationToken.None so that cancellation after the data is
                    // complete cannot leave the finished file stuck at the temporary path; up to
                    // five retries are allowed.
                    await MoveFile.WithRetriesAsync(tmpPathToWrite, pathToWrite, 5, CancellationToken.None).ConfigureAwait(false);

                    // DataSize is the body size taken from the metadata and excludes the header
                    // bytes.
                    return new DownloadSegmentResult(pathToWrite, dataSize);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error getting data of {0} - {1}", blobKey, ex.Message);
                    mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);

                    // Cleanup runs for any failure in the file phase, cancellation included. Both
                    // branches rethrow the original exception and differ only in what they log.
                    bool bDeleted = await TryDeleteFile.WithRetriesAsync(tmpPathToWrite, 5).ConfigureAwait(false);
                    if (bDeleted)
                    {
                        mLog.DebugFormat(
                            "Error getting data of {0}. The read-cache file {1} was deleted.",
                            blobKey,
                            tmpPathToWrite);

                        throw;
                    }

                    mLog.ErrorFormat(
                        "Error getting data of {0}. The read-cache file {1} cannot be deleted (corrupted file left on it).",
                        blobKey,
                        tmpPathToWrite);

                    throw;
                }
            }
            finally
            {
                // Runs on every path out of the try, including the early Failed return and
                // rethrown exceptions.
                throttle.Release();

                int totalTime = Environment.TickCount - totalIni;
                if (totalTime > mTotalThreshold)
                    mLog.InfoFormat("Blob downloaded and cached in {0} ms ({1})", totalTime, blobKey);
            }
        }

        private static void ParseMetadata(string metadata, out short compression, out int size, out bool bIsLast)
        {
            // Expects the object resource to have a top-level "size" and a custom "metadata" map
            // holding "compression" and "islast" strings, which BlobMetadata converts.
            JObject metadataJObject = JObject.Parse(metadata);

            JToken metadataJToken = metadataJObject["metadata"];
            JToken compressionJToken = metadataJToken["compression"];
            JToken isLastJToken = metadataJToken["islast"];

            JToken sizeJToken = metadataJObject["size"];

            compression = BlobMetadata.GetCompressionFromMetadataValue(compressionJToken.Value<string>());
            size = sizeJToken.Value<int>();
            bIsLast = BlobMetadata.GetIsLastFromMetadataValue(isLastJToken.Value<string>());
        }

        static async Task<RunRequestWithRetries.RequestWithResult<string>> DownloadStringAsync(
            HttpClient client,
            string uri,
            GoogleCredential credentials,
            CancellationToken cancellationToken)
        {
            RunRequestWithRetries.RequestWithResult<string> result = new();

            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            // Each call builds and authorizes its own request message, because an
            // HttpRequestMessage cannot be sent twice.
            await GoogleAuthorization.SetForHttpRequestAsync(request, credentials).ConfigureAwait(false);

            HttpResponseMessage response = await client.SendAsync(
                request, cancellationToken).ConfigureAwait(false);

            // A 404 becomes OK with Result left null, which the caller reads as a missing segment.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                result.HttpCode = HttpStatusCode.OK;
                return result;
            }

            result.HttpCode = response.StatusCode;

            // Other failure codes come back with no result, so the retry wrapper sees the real
            // status.
            if (!response.IsSuccessStatusCode)
                return result;

            result.Result = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }

        static async Task<HttpStatusCode> DownloadToStreamAsync(
            HttpClient httpClient,
            string uri,
            GoogleCredential credentials,
            Stream destinationStream,
            long dataIndex,
            CancellationToken cancellationToken)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            await GoogleAuthorization.SetForHttpRequestAsync(request, credentials).ConfigureAwait(false);

            destinationStream.Seek(dataIndex, SeekOrigin.Begin);

            using HttpResponseMessage response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return response.StatusCode;
            }

            await using Stream responseContentStream = await response.Content
                .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            // Content-Length must be present. It only sizes the copy buffer; the copy itself runs
            // until the response stream ends.
            await CopyUsingBufferAsync(
                response.Content.Headers.ContentLength.Value,
                responseContentStream,
                destinationStream,
                cancellationToken).ConfigureAwait(false);

            return response.StatusCode;
        }

        private static async Task CopyUsingBufferAsync(
            long length,
            Stream sourceStream,
            Stream destinationStream,
            CancellationToken cancellationToken)
        {
            // The size is capped at COPY_BUFFER_MAX_SIZE: a 1000-byte body asks for a 1000-byte
            // buffer, and a 10,000,000-byte body asks for 4,194,304.
            int bufferSize = (int)(length < COPY_BUFFER_MAX_SIZE ? length : COPY_BUFFER_MAX_SIZE);

            // We use a flexible buffer pool (source of buffers by tiers respect to the length)
            // of buffers of 4MB max, instead of the real length. The reason is that
            // the segments can have unexpected loooooong sizes (up to 1GB+) and
            // creating buffers of this size was causing OutOfMemory exception on
            // CI stress tests.
            var buffer = FlexibleBufferPool.Shared.TakeBuffer(bufferSize, MAX_CONCURRENT_BUFFERS_USERS);
            try
            {
                int count;
                // Reads until the stream returns 0, so bodies longer than the buffer are copied in
                // several chunks.
                while ((count = await sourceStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {
                    await destinationStream.WriteAsync(buffer.AsMemory(0, count), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Returned in finally so that a failed or cancelled copy does not keep the pooled
                // buffer.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        readonly struct DownloadSegmentResult
        {
            internal string SegmentPathInDisk { get; init; }
            internal int DataSize { get; init; }

            internal DownloadSegmentResult(string segmentPathInDisk, int dataSize)
            {
                SegmentPathInDisk = segmentPathInDisk;
                DataSize = dataSize;
            }

            /// <summary>
            /// Callers detect failure by comparing DataSize with -1; the path is empty in this
            /// case.
            /// </summary>
            internal static readonly DownloadSegmentResult Failed = new(string.Empty, -1);
        }

        const string BUCKET_BASE_URI_TEMPLATE = "storage/v1/b/{0}/o/";
        const int STORAGE_BASIC_SIZE = 25;
        /// <summary>
        /// Millisecond thresholds: single steps slower than 100 ms and whole downloads slower than
        /// 500 ms are logged at info level.
        /// </summary>
        const int mInfoThreshold = 100;
        const int mTotalThreshold = 500;
        const long COPY_BUFFER_MAX_SIZE = 4194304;
        const int MAX_CONCURRENT_BUFFERS_USERS = 100;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
