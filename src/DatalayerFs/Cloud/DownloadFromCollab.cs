/*
 * Copies revision blobs from cloud storage buckets, reached with Google credentials, into the
 * local write cache and queues each one for upload through UploadWriteCacheToCloud. The on-demand
 * path also copies each file into the read cache and records it in the read-cache LRU. Download
 * finds which requested revisions the Collab index lists and looks up the repository's bucket URL
 * once, caching it per org and repository. It then runs one migration task per revision and blocks
 * until all of them finish. Revisions are cut into 4 MiB segments fetched with HTTP Range
 * requests, compressed with zlib when that helps, and written as cache files. A shared Throttle
 * limits how much of this work runs at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Google.Apis.Auth.OAuth2;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using DatalayerFs.Cloud.Google;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Only Download uses instance state. The other methods are static and take their dependencies
    /// as parameters, so background migration can call them without an instance.
    /// </summary>
    internal class DownloadFromCollab
    {
        internal DownloadFromCollab(
            HttpClient collabHttpClient,
            string[] collabBucketBaseUrls,
            Throttle throttle,
            GoogleCredential credentials,
            CollabBlobIndexCache collabBlobIndexCache,
            RevisionIndexCache revisionIndexCache,
            StorageFiles storageFiles,
            UploadWriteCacheToCloud uploadToCloud,
            FlexibleBufferPool bufferPool)
        {
            mCollabHttpClient = collabHttpClient;
            mCollabBucketBaseUrls = collabBucketBaseUrls;
            mThrottle = throttle;
            mCredentials = credentials;
            mCollabBlobIndexCache = collabBlobIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mStorageFiles = storageFiles;
            mUploadToCloud = uploadToCloud;
            mBufferPool = bufferPool;
        }

        /// <summary>
        /// Runs synchronously. It blocks the calling thread on the bucket-URL lookup and on
        /// Task.WaitAll. Requests the index does not list come back in RequestsThatReturnedNoData.
        /// Size is the sum of the uncompressed sizes of the revisions that were found.
        /// </summary>
        internal unsafe DownloadResult Download(
            string server,
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            DownloadResult result = new DownloadResult();

            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndexCache =
                mCollabBlobIndexCache.GetRepositoryCache(orgId, repId);
            // With an empty index, the caller's own list instance is returned as the no-data list,
            // and no lookup or download happens.
            if (repCollabBlobIndexCache.IsEmpty())
            {
                result.RequestsThatReturnedNoData = requests;
                return result;
            }

            List<int> revIds = new List<int>();
            foreach (DataObjIdPlusSegment request in requests)
            {
                // The request's ObjId is used directly as the revision id.
                int revId = (int)request.ObjId;
                if (!repCollabBlobIndexCache.ContainsRevision(revId))
                {
                    result.RequestsThatReturnedNoData.Add(request);
                    continue;
                }

                revIds.Add(revId);
            }

            // Every request was unindexed: return only the no-data list, with Size left at zero.
            if (revIds.Count == 0)
                return result;

            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);
            string repoBaseUrl;
            // Two calls that miss at the same moment can both compute the URL. The indexer
            // assignment lets the later one overwrite the earlier with a value built from the same
            // inputs.
            if (!mRepositoryBlobsBaseUrlByRep.TryGetValue(key, out repoBaseUrl))
            {
                // A failure here, such as the repository not being in any bucket, propagates out
                // of Download before any migration task starts. The cache is then left unchanged.
                repoBaseUrl = GetRepositoryBlobsBaseUrl(
                    orgId,
                    repId,
                    mCollabBucketBaseUrls,
                    mStorageFiles,
                    mCollabHttpClient,
                    mThrottle,
                    mCredentials).ConfigureAwait(false).GetAwaiter().GetResult();
                mRepositoryBlobsBaseUrlByRep[key] = repoBaseUrl;
            }

            // The loop below walks the rows this query returns, not revIds, so the number and
            // order of tasks follow the query result.
            RevisionRow[] revs = RevisionQuery.GetRevisions(orgId, repId, revIds, mStorageFiles, mRevisionIndexCache);

            Task[] artTasks = new Task[revs.Length];
            for (int i = 0; i < revs.Length; i++)
            {
                RevisionRow rev = revs[i];
                result.Size += rev.Size;

                // rev.Hash is a pointer, which is why Download is unsafe. Each async call runs up
                // to its first await and returns a running task. No cancellation token is passed.
                artTasks[i] = MigrateRevisionBlobFromCollab(
                    server,
                    orgId,
                    repId,
                    rev.Id,
                    rev.Size,
                    GetHexHash(rev.Hash),
                    repoBaseUrl,
                    writeCacheRepoPath,
                    readCacheRepoPath,
                    readCachelru,
                    mUploadToCloud,
                    mCollabHttpClient,
                    mThrottle,
                    mCredentials,
                    mBufferPool,
                    CancellationToken.None);
            }

            try
            {
                // WaitAll waits for every task even when some fail, then throws an
                // AggregateException. The finally therefore always sees completed tasks.
                Task.WaitAll(artTasks);
            }
            finally
            {
                HashSet<int> revisionsMigratedFromCollab = new HashSet<int>(revs.Length);
                for (int i = 0; i < revs.Length; i++)
                {
                    // Tasks that returned early, for example because the read cache or the write
                    // cache already held the data, count as migrated here as well.
                    if (!artTasks[i].IsFaulted)
                        revisionsMigratedFromCollab.Add(revs[i].Id);
                }

                // Runs even when WaitAll throws, so the revisions that succeeded leave the Collab
                // index while the failed ones stay listed for another attempt.
                RemoveRevisionFromCollabBlobs(orgId, repId, revisionsMigratedFromCollab, repCollabBlobIndexCache, mStorageFiles);
            }
            return result;
        }

        /// <summary>
        /// Builds a prefix that GetCollabBlobUri extends with a hex hash. For base "B" and guid "g"
        /// the result is "B/g%2F", where %2F is an encoded slash. The object name "g/&lt;hash&gt;"
        /// is therefore addressed as a single path segment.
        /// </summary>
        internal static async Task<string> GetRepositoryBlobsBaseUrl(
            uint orgId,
            RepId repId,
            string[] collabBucketBaseUrls,
            StorageFiles storageFiles,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials)
        {
            string repoGuid = GetRepositoryGuid(orgId, repId, storageFiles).ToString();

            string collabBucketBaseUrl = await FindCollabBucketBaseUrlForRepository(
                repoGuid, collabBucketBaseUrls, httpClient, throttle, credentials);

            return collabBucketBaseUrl + "/" + repoGuid + "%2F";
        }

        /// <summary>
        /// Holds one throttle slot for the whole search. Buckets are checked in array order and the
        /// first one that has the repository folder wins. If none has it, a generic Exception is
        /// thrown.
        /// </summary>
        private static async Task<string> FindCollabBucketBaseUrlForRepository(
            string repoGuid,
            string[] collabBucketBaseUrls,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials)
        {
            await throttle.WaitAsync(CancellationToken.None);

            try
            {
                foreach (string collabBucketBaseUrl in collabBucketBaseUrls)
                {
                    // The lambda calls ExistRepository on every attempt, so each retry builds a
                    // new HttpRequestMessage, because a request message cannot be sent twice.
                    bool bRepoExist = await RunRequestWithRetries.RunWithResultAsync(
                        async () =>
                    {
                        RunRequestWithRetries.RequestWithResult<bool> result =
                            await ExistRepository(
                                collabBucketBaseUrl,
                                repoGuid,
                                httpClient,
                                credentials);

                        return result;
                    },
                        "ExistRepository " + repoGuid + " at " + collabBucketBaseUrl);

                    if (bRepoExist)
                        return collabBucketBaseUrl;
                }

                throw new Exception(string.Format("Repository {0} not found on Collab", repoGuid));
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Lists the bucket with prefix=guid, delimiter "/" and maxResults=1. The response text is
        /// searched for the quoted folder name "guid/", which appears only when objects exist under
        /// that folder.
        /// </summary>
        private static async Task<RunRequestWithRetries.RequestWithResult<bool>> ExistRepository(
            string bucketUrl,
            string repoGuid,
            HttpClient httpClient,
            GoogleCredential credentials)
        {
            RunRequestWithRetries.RequestWithResult<bool> result =
                new RunRequestWithRetries.RequestWithResult<bool>();

            using (HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get,
                bucketUrl + "?delimiter=/&maxResults=1&prefix=" + repoGuid))
            {
                await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    // A 404 is reported as OK with Result left at false. The retry wrapper then
                    // takes it as a definite "not here" and the search moves on to the next
                    // bucket.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        result.HttpCode = HttpStatusCode.OK;
                        return result;
                    }

                    result.HttpCode = response.StatusCode;
                    // Any other failure code goes back with Result false, and the retry wrapper
                    // decides whether to try again.
                    if (!response.IsSuccessStatusCode)
                        return result;

                    string content = await response.Content.ReadAsStringAsync();
                    result.Result = content.Contains("\"" + repoGuid + "/\"");
                    return result;
                }
            }
        }

        internal static Guid GetRepositoryGuid(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            RepositoryRow row = RepositoryQuery.GetRepositoryByRepId(orgId, repId, storageFiles);
            return RepositoryRow.GetGuid(ref row);
        }

        /// <summary>
        /// The on-demand path. A revision smaller than one segment becomes a single segment 0.
        /// Larger revisions start one concurrent task per segment, and each task takes its own
        /// throttle slot. For 10485760 bytes, lastSegment is 2, the offsets are 0, 4194304 and
        /// 8388608, and the last segment is 2097152 bytes long.
        /// </summary>
        internal static async Task MigrateRevisionBlobFromCollab(
            string server,
            uint orgId,
            RepId repId,
            int revId,
            long revSize,
            string revHashHex,
            string repoBaseUrl,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            UploadWriteCacheToCloud uploadToCloud,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            try
            {
                string blobUri = GetCollabBlobUri(repoBaseUrl, revHashHex);

                // A zero-byte revision also takes this branch, as segment 0 with size 0.
                // MigrateSegmentFromCollab then skips the HTTP request and writes an empty cache
                // file.
                if (revSize < SEGMENT_SIZE)
                {
                    await MigrateSegmentFromCollab(
                        server,
                        orgId,
                        repId,
                        revId,
                        0,
                        true,
                        0,
                        (int)revSize,
                        blobUri,
                        writeCacheRepoPath,
                        readCacheRepoPath,
                        readCachelru,
                        uploadToCloud,
                        httpClient,
                        throttle,
                        credentials,
                        bufferPool,
                        ct);
                    return;
                }

                // When revSize is exactly SEGMENT_SIZE, lastSegment is 0 and the single segment is
                // marked last, which gives the same result as the small branch.
                ulong lastSegment = GetLastSegment(revSize);
                Task[] segmentTasks = new Task[lastSegment + 1];

                for (ulong segment = 0; segment <= lastSegment; segment++)
                {
                    bool bIsLast = segment == lastSegment;
                    long dataOffset = (long)segment * SEGMENT_SIZE;
                    int dataSize = bIsLast ? (int)(revSize - dataOffset) : SEGMENT_SIZE;

                    segmentTasks[segment] = MigrateSegmentFromCollab(
                        server,
                        orgId,
                        repId,
                        revId,
                        segment,
                        bIsLast,
                        dataOffset,
                        dataSize,
                        blobUri,
                        writeCacheRepoPath,
                        readCacheRepoPath,
                        readCachelru,
                        uploadToCloud,
                        httpClient,
                        throttle,
                        credentials,
                        bufferPool,
                        ct);
                }

                // If any segment fails, the error is logged and rethrown below, so the revision's
                // task in Download is faulted and the revision stays in the index.
                await Task.WhenAll(segmentTasks);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Revision {0}@{1} cannot be downloaded from collab. Error:{2}{3}{4}",
                    revId, repId, e.Message, Environment.NewLine, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The background variant. It takes the raw stored hash so it can check the downloaded
        /// content with MD5, and it does not copy files into the read cache or touch the LRU.
        /// </summary>
        internal static async Task MigrateRevisionBlobInBackground(
            uint orgId,
            RepId repId,
            int revId,
            long revSize,
            byte[] hash,
            string hexHash,
            string repoBaseUrl,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            UploadWriteCacheToCloud uploadToCloud,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            try
            {
                string blobUri = GetCollabBlobUri(repoBaseUrl, hexHash);

                if (revSize < SEGMENT_SIZE)
                {
                    await MigrateSmallFileInBackground(
                        orgId,
                        repId,
                        revId,
                        (int)revSize,
                        hash,
                        blobUri,
                        writeCacheRepoPath,
                        readCacheRepoPath,
                        uploadToCloud,
                        httpClient,
                        throttle,
                        credentials,
                        bufferPool,
                        ct);
                    return;
                }

                await MigrateBigFileInBackground(
                    orgId,
                    repId,
                    revId,
                    revSize,
                    hash,
                    blobUri,
                    writeCacheRepoPath,
                    readCacheRepoPath,
                    uploadToCloud,
                    httpClient,
                    throttle,
                    credentials,
                    bufferPool,
                    ct);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Revision {0}@{1} cannot be downloaded from collab. Error:{2}{3}{4}",
                    revId, repId, e.Message, Environment.NewLine, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Always outputs the read-cache path, even when it returns false, because the on-demand
        /// path later copies the write-cache file to exactly this path. A present file means the
        /// segment is already available.
        /// </summary>
        private static bool TryGetFromReadCache(
            string readCacheRepoPath,
            int revId,
            ulong segment,
            out string readCacheFilePath)
        {
            readCacheFilePath = CacheRevisionPath.GetFullPathToWrite(readCacheRepoPath, revId, (long)segment);

            if (!File.Exists(readCacheFilePath))
                return false;

            mLog.InfoFormat("The file '{0}' already exists in the read cache. " +
                "It was downloaded from Collab by another instance.", readCacheFilePath);
            return true;

        }

        /// <summary>
        /// Downloads the whole object with one GET, with no Range header. The read-cache check
        /// happens before a throttle slot is taken, so revisions that are already cached do not
        /// wait for the throttle.
        /// </summary>
        private static async Task MigrateSmallFileInBackground(
            uint orgId,
            RepId repId,
            int revId,
            int dataSize,
            byte[] hash,
            string collabBlobUri,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            UploadWriteCacheToCloud uploadToCloud,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            const ulong FIRST_SEGMENT = 0;

            string readCacheFilePath;
            if (TryGetFromReadCache(readCacheRepoPath, revId, FIRST_SEGMENT, out readCacheFilePath))
                return;

            string writeCacheFilePath = null;

            await throttle.WaitAsync(ct);

            try
            {
                // The buffer comes from the shared pool and has to go back in the finally below.
                // Otherwise the pool would lose capacity on every failed download.
                byte[] dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(dataSize);
                try
                {
                    try
                    {
                        await RunRequestWithRetries.RunAsync(
                            () => DownloadSmallFile(
                                orgId,
                                repId,
                                revId,
                                dataBuffer,
                                dataSize,
                                hash,
                                collabBlobUri,
                                httpClient,
                                credentials,
                                ct),
                            "download collab blob " + collabBlobUri);
                    }
                    catch (Exception ex)
                    {
                        // A 404 is recognized by the end of the exception message. The revision is
                        // skipped with a warning and the task completes normally, leaving the data
                        // to be served from Plastic.
                        if (Is404NotFoundException(ex))
                        {
                            mLog.WarnFormat("Revision {0}@{1}@{2} ({3} bytes) is " +
                                "missing in Collab and will be in Plastic.", revId, repId, orgId, dataSize);
                            return;
                        }

                        throw;
                    }

                    // dataBuffer and dataSize are passed by ref, so compression may replace them
                    // with a compressed pooled buffer and its length. The finally returns
                    // whichever buffer the variable holds afterward.
                    Codice.CM.Common.EnumCompressionType compressionType =
                        Codice.CM.Common.Compression.TryCompressUsingBufferPool(
                            Codice.CM.Common.EnumCompressionType.ZLib,
                            ref dataBuffer,
                            ref dataSize,
                            bufferPool) ?
                        Codice.CM.Common.EnumCompressionType.ZLib :
                        Codice.CM.Common.EnumCompressionType.None;

                    // If the write cache already has this segment, the method returns without
                    // uploading, since whoever wrote the file handles the upload.
                    if (!TryCopyToWriteCache(
                        writeCacheRepoPath,
                        revId,
                        (short)compressionType,
                        FIRST_SEGMENT,
                        true,
                        dataBuffer,
                        dataSize,
                        out writeCacheFilePath))
                    {
                        return;
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(dataBuffer);
                }

                // The upload reads from the write-cache file, so it can run after the pooled
                // buffer has been returned.
                uploadToCloud.UploadWithoutCopyingToReadCache(
                    orgId,
                    repId,
                    revId,
                    FIRST_SEGMENT,
                    writeCacheFilePath);
            }
            catch
            {
                // On failure, any write-cache file produced by this call is removed. Otherwise a
                // later attempt would find it and skip both the write and the upload.
                if (writeCacheFilePath != null)
                    TryDeleteFile(writeCacheFilePath);
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Holds one throttle slot for the whole revision and reuses one 4 MiB buffer, so segments
        /// are processed one after another. That order lets MD5 be accumulated over the
        /// uncompressed bytes from start to end. Segments uploaded before a failure or an early
        /// return stay uploaded.
        /// </summary>
        private static async Task MigrateBigFileInBackground(
            uint orgId,
            RepId repId,
            int revId,
            long revSize,
            byte[] hash,
            string collabBlobUri,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            UploadWriteCacheToCloud uploadToCloud,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            await throttle.WaitAsync(ct);

            try
            {
                byte[] dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(SEGMENT_SIZE);
                try
                {
                    using (MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider())
                    {
                        ulong lastSegment = GetLastSegment(revSize);
                        for (ulong segment = 0; segment <= lastSegment; segment++)
                        {
                            // Cancellation is checked only between segments. A segment already
                            // being downloaded completes or fails through the token passed to the
                            // HTTP call.
                            ct.ThrowIfCancellationRequested();

                            bool bIsLast = segment == lastSegment;
                            long dataOffset = (long)segment * SEGMENT_SIZE;
                            int dataSize = bIsLast ? (int)(revSize - dataOffset) : SEGMENT_SIZE;

                            string readCacheFilePath;
                            // A read-cache hit means the on-demand path already took this
                            // revision, so the background migration is stopped with an exception
                            // instead of a normal return.
                            if (TryGetFromReadCache(readCacheRepoPath, revId, segment, out readCacheFilePath))
                                throw BuildAlreadyDownloadedOnDemandException(repId, revId);

                            try
                            {
                                await RunRequestWithRetries.RunAsync(
                                    () => DownloadSegment(
                                        dataBuffer,
                                        dataOffset,
                                        dataSize,
                                        collabBlobUri,
                                        httpClient,
                                        credentials,
                                        ct),
                                    "download collab blob " + collabBlobUri);
                            }
                            catch (Exception ex)
                            {
                                // A 416 means the computed ranges do not fit the stored object,
                                // which happens when revSize is larger than the object. The
                                // revision is abandoned with a warning and without verifying the
                                // hash.
                                if (Is416RequestedRangeNotSatisfiableException(ex))
                                {
                                    mLog.WarnFormat("Revision {0}@{1}@{2} ({3} bytes) was not " +
                                        "properly migrated from Collab since range sizes " +
                                        "didn't match.", revId, repId, orgId, revSize);
                                    return;
                                }

                                if (Is404NotFoundException(ex))
                                {
                                    mLog.WarnFormat("Revision {0}@{1}@{2} ({3} bytes) is " +
                                        "missing in Collab and will be in Plastic.", revId, repId, orgId, dataSize);
                                    return;
                                }

                                throw;
                            }

                            // A null output buffer makes TransformBlock update only the hash
                            // state. Only dataSize bytes count, even though the buffer is always
                            // SEGMENT_SIZE long.
                            md5Provider.TransformBlock(dataBuffer, 0, dataSize, null, 0);

                            string writeCacheFilePath;
                            // len starts as the size of the compression buffer. On successful
                            // compression it is updated by ref to the compressed length, which is
                            // then used as the byte count.
                            int len = Codice.CM.Common.Compression.GetInitialCompressedLength(dataSize);
                            byte[] compressBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(len);
                            try
                            {
                                Codice.CM.Common.EnumCompressionType compressionType =
                                    Codice.CM.Common.Compression.TryCompressWithZlib(
                                        dataBuffer, dataSize, compressBuffer, ref len) ?
                                    Codice.CM.Common.EnumCompressionType.ZLib :
                                    Codice.CM.Common.EnumCompressionType.None;

                                // Falls back to the raw bytes when zlib could not compress into
                                // the buffer.
                                byte[] data = compressionType ==
                                    Codice.CM.Common.EnumCompressionType.ZLib ? compressBuffer : dataBuffer;
                                int count = compressionType ==
                                    Codice.CM.Common.EnumCompressionType.ZLib ? len : dataSize;

                                if (!TryCopyToWriteCache(
                                    writeCacheRepoPath,
                                    revId,
                                    (short)compressionType,
                                    segment,
                                    bIsLast,
                                    data,
                                    count,
                                    out writeCacheFilePath))
                                {
                                    // The segment is already in the write cache, so another path
                                    // owns this revision and the loop stops, as it does on a
                                    // read-cache hit.
                                    throw BuildAlreadyDownloadedOnDemandException(repId, revId);
                                }
                            }
                            finally
                            {
                                bufferPool.ReturnBuffer(compressBuffer);
                            }

                            uploadToCloud.UploadWithoutCopyingToReadCache(
                                orgId,
                                repId,
                                revId,
                                segment,
                                writeCacheFilePath);

                        }

                        // The zero-length final block only finishes the hash. dataBuffer is passed
                        // because a non-null array is required.
                        md5Provider.TransformFinalBlock(dataBuffer, 0, 0);
                        byte[] md5Hash = md5Provider.Hash;

                        // A mismatch only logs a warning. The segments already written and
                        // uploaded are kept.
                        if (hash.SequenceEqual(md5Hash))
                            return;

                        mLog.WarnFormat("Revision {0}@{1}@{2} ({3} bytes) was migrated from Collab " +
                            "although content didn't match.", revId, repId, orgId, revSize);
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(dataBuffer);
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// The on-demand segment pipeline: read-cache check, throttle, ranged download,
        /// compression, write-cache file, upload, copy to the read cache, and finally an LRU entry.
        /// Each step that finds another instance's file stops early without error.
        /// </summary>
        private static async Task MigrateSegmentFromCollab(
            string server,
            uint orgId,
            RepId repId,
            int revId,
            ulong segment,
            bool bIsLast,
            long dataOffset,
            int dataSize,
            string collabBlobUri,
            string writeCacheRepoPath,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            UploadWriteCacheToCloud uploadToCloud,
            HttpClient httpClient,
            Throttle throttle,
            GoogleCredential credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            string readCacheFilePath;
            if (TryGetFromReadCache(readCacheRepoPath, revId, segment, out readCacheFilePath))
                return;

            string writeCacheFilePath = null;

            await throttle.WaitAsync(ct);

            try
            {
                byte[] dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(dataSize);
                try
                {
                    // For zero bytes the Range header would read "bytes=0--1", so no request is
                    // sent and an empty file is written.
                    if (dataSize > 0)
                    {
                        await RunRequestWithRetries.RunAsync(
                            () => DownloadSegment(dataBuffer, dataOffset, dataSize, collabBlobUri, httpClient, credentials, ct),
                            "download collab blob " + collabBlobUri);
                    }

                    Codice.CM.Common.EnumCompressionType compressionType =
                        Codice.CM.Common.Compression.TryCompressUsingBufferPool(
                            Codice.CM.Common.EnumCompressionType.ZLib,
                            ref dataBuffer,
                            ref dataSize,
                            bufferPool) ?
                        Codice.CM.Common.EnumCompressionType.ZLib :
                        Codice.CM.Common.EnumCompressionType.None;

                    // Another writer already made the write-cache file. Its content is copied into
                    // the read cache instead, and no second upload is queued.
                    if (!TryCopyToWriteCache(
                        writeCacheRepoPath,
                        revId,
                        (short)compressionType,
                        segment,
                        bIsLast,
                        dataBuffer,
                        dataSize,
                        out writeCacheFilePath))
                    {
                        // writeCacheFilePath now names the other writer's file. If the copy itself
                        // throws, the catch below deletes that file.
                        if (!TryCopyToReadCache(
                            writeCacheFilePath,
                            readCacheFilePath))
                        {
                            mLog.InfoFormat("The file '{0}' already exists in the read cache. " +
                                "It was downloaded from Collab by another instance.", readCacheFilePath);
                        }

                        return;
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(dataBuffer);
                }

                // The upload is told not to copy to the read cache because this method does that
                // copy right after.
                uploadToCloud.UploadWithoutCopyingToReadCache(orgId, repId, revId, segment, writeCacheFilePath);

                if (!TryCopyToReadCache(
                    writeCacheFilePath,
                    readCacheFilePath))
                {
                    mLog.InfoFormat("The file '{0}' already exists in the read cache. " +
                        "It was downloaded from Collab by another instance.", readCacheFilePath);
                    return;
                }

                // The LRU is optional. Without it, the file is placed in the read cache but not
                // tracked.
                if (readCachelru == null)
                    return;

                // dataSize may hold the compressed length here, since compression updated it by
                // ref. The LRU entry therefore reflects the stored size, not the revision's size.
                readCachelru.Use(server, repId, revId, (long)segment, DateTime.UtcNow, dataSize + 25);
                return;
            }
            catch
            {
                if (writeCacheFilePath != null)
                    TryDeleteFile(writeCacheFilePath);
                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Returns true only when this call wrote the file. It returns false when the file existed
        /// beforehand or appeared during a failed write. Any other IOException is rethrown. The
        /// path is output in every case.
        /// </summary>
        private static bool TryCopyToWriteCache(
            string writeCacheRepoPath,
            long revId,
            short compressionType,
            ulong segment,
            bool bIsLast,
            byte[] dataBuffer,
            int dataSize,
            out string writeCacheFilePath)
        {
            writeCacheFilePath = CacheRevisionPath.GetFullPathToWrite(
                writeCacheRepoPath, revId, (long)segment);

            if (File.Exists(writeCacheFilePath))
            {
                mLog.InfoFormat("The file '{0}' already exists in the write cache.", writeCacheFilePath);
                return false;
            }

            try
            {
                CacheFile.Write(
                    writeCacheRepoPath,
                    revId,
                    compressionType,
                    segment,
                    bIsLast,
                    dataBuffer,
                    dataSize);
                return true;
            }
            catch (IOException)
            {
                // An IOException while the target now exists is taken to mean a concurrent writer
                // won the race, so it is reported as "already present" rather than as an error.
                if (!File.Exists(writeCacheFilePath))
                    throw;

                mLog.InfoFormat("The file '{0}' already exists in the write cache.", writeCacheFilePath);
                return false;
            }
        }

        /// <summary>
        /// File.Copy does not overwrite an existing file. Its IOException, when the destination
        /// exists, becomes a false return. Other errors, or an IOException with no destination
        /// file, are rethrown.
        /// </summary>
        private static bool TryCopyToReadCache(string writeCacheFilePath, string readCacheFilePath)
        {
            try
            {
                File.Copy(writeCacheFilePath, readCacheFilePath);
                return true;
            }
            catch (Exception ex)
            {
                if ((ex is IOException) || (ex is FileNotFoundException))
                {
                    if (!File.Exists(readCacheFilePath))
                        throw;
                }
                else
                {
                    throw;
                }
            }

            return false;
        }

        /// <summary>
        /// The Range header is inclusive at both ends. With offset 4194304 and size 4194304 it
        /// reads "bytes=4194304-8388607".
        /// </summary>
        private static async Task<HttpStatusCode> DownloadSegment(
            byte[] buffer,
            long dataOffset,
            int dataSize,
            string blobUri,
            HttpClient httpClient,
            GoogleCredential credentials,
            CancellationToken ct)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, blobUri))
            {
                await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
                request.Headers.Add("Range", "bytes=" + dataOffset + "-" + (dataOffset + dataSize - 1));
                return await DoDownload(buffer, dataSize, request, httpClient, ct);
            }
        }

        /// <summary>
        /// A hash mismatch only logs a warning. The success status is still returned, so the retry
        /// wrapper does not download the file again.
        /// </summary>
        private static async Task<HttpStatusCode> DownloadSmallFile(
            uint orgId,
            RepId repId,
            int revId,
            byte[] buffer,
            int dataSize,
            byte[] hash,
            string blobUri,
            HttpClient httpClient,
            GoogleCredential credentials,
            CancellationToken ct)
        {
            HttpStatusCode httpStatusCode;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, blobUri))
            {
                await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
                httpStatusCode = await DoDownload(buffer, dataSize, request, httpClient, ct);
            }

            // Failure codes are returned before hashing so the retry wrapper can act on them. The
            // buffer then holds nothing usable.
            if (!RunRequestWithRetries.IsSuccessStatusCode(httpStatusCode))
                return httpStatusCode;

            byte[] downloadHash = null;
            using (MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider())
            {
                downloadHash = md5Provider.ComputeHash(
                    buffer, 0, dataSize);
            }

            if (!hash.SequenceEqual(downloadHash))
            {
                mLog.WarnFormat("Revision {0}@{1}@{2} ({3} bytes) was migrated from Collab " +
                    "although content didn't match.", revId, repId, orgId, dataSize);
            }

            return httpStatusCode;
        }

        /// <summary>
        /// Streams the body straight into the caller's buffer, which is why it uses
        /// ResponseHeadersRead. A failure status returns without reading the body.
        /// </summary>
        private static async Task<HttpStatusCode> DoDownload(
            byte[] buffer,
            int dataSize,
            HttpRequestMessage request,
            HttpClient httpClient,
            CancellationToken ct)
        {
            using (HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct))
            {
                if (!response.IsSuccessStatusCode)
                    return response.StatusCode;

                long? responseContentLength = response.Content.Headers.ContentLength;
                bool bIsSameContentLength = responseContentLength.HasValue &&
                    responseContentLength == dataSize;

                // A missing or different Content-Length is only logged. The body is still read up
                // to the size of the buffer.
                if (!bIsSameContentLength)
                {
                    string message = string.Format(
                        "The expected content size of the collab blob request was {0}, " +
                        "but it was {1}", dataSize, response.Content.Headers.ContentLength);
                    mLog.Error(message);
                }

                int totalReadSize = 0;
                using (Stream contentStream = await response.Content.ReadAsStreamAsync(ct))
                {
                    int readSize;
                    // The loop ends at end of stream or when the buffer is full, because a zero
                    // count makes ReadAsync return 0. Bytes past the buffer length are never read.
                    while ((readSize = await contentStream.ReadAsync(
                        buffer,
                        totalReadSize,
                        buffer.Length - totalReadSize,
                        ct)) != 0)
                    {
                        totalReadSize += readSize;
                    }
                }

                // A short or long read throws only when the header promised exactly dataSize.
                // Without that promise, a size mismatch passes after the log message.
                if (bIsSameContentLength && totalReadSize != dataSize)
                {
                    string message = string.Format(
                        "The expected read size of the collab blob request was {0}, " +
                        "but it was {1}", dataSize, totalReadSize);
                    mLog.Error(message);
                    throw new Exception(message);
                }

                return response.StatusCode;
            }
        }

        /// <summary>
        /// Detection depends on the wording of the exception message raised by the retry wrapper,
        /// not on a status code.
        /// </summary>
        private static bool Is404NotFoundException(Exception e)
        {
            return e.Message.EndsWith("404 (NotFound).");
        }

        private static bool Is416RequestedRangeNotSatisfiableException(Exception e)
        {
            return e.Message.EndsWith("416 (RequestedRangeNotSatisfiable).");
        }

        /// <summary>
        /// Produces lowercase hex for the configured hash algorithm's length, with the high nibble
        /// first. For the byte 0xAB, 171/16 is 10, giving 'a', and 171%16 is 11, giving 'b'.
        /// </summary>
        internal static unsafe string GetHexHash(byte* pByte)
        {
            int hashSize = RevisionHash.GetByteHashSize(RevisionHash.GetHashAlgorithm());
            char[] hash = new char[hashSize * 2];

            int pos = 0;
            for (int i = 0; i < hashSize; i++)
            {
                hash[pos++] = GetHexChar((byte)(pByte[i] / 16));
                hash[pos++] = GetHexChar((byte)(pByte[i] % 16));
            }

            return new string(hash);
        }

        private static char GetHexChar(byte b)
        {
            // Values 10 to 15 plus 0x57 give 'a' to 'f'. Values 0 to 9 plus 0x30 give '0' to '9'.
            return (char)(b > 9 ? b + 0x57 : b + 0x30);
        }

        /// <summary>
        /// Index of the final 4 MiB segment. For 4194305 bytes, ceil(1.0000002) is 2, so the result
        /// is 1. For exactly 8388608 bytes, ceil(2) is 2, so the result is also 1. Zero bytes give
        /// 0.
        /// </summary>
        private static ulong GetLastSegment(long revSize)
        {
            if (revSize == 0)
                return 0;

            return (ulong)Math.Ceiling(revSize / (double)SEGMENT_SIZE) - 1;
        }

        /// <summary>
        /// Updates the in-memory index first and then the repository's on-disk blobs file. An empty
        /// set changes neither.
        /// </summary>
        internal static void RemoveRevisionFromCollabBlobs(
            uint orgId,
            RepId repId,
            HashSet<int> revIds,
            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndexCache,
            StorageFiles storageFiles)
        {
            if (revIds.Count == 0)
                return;

            repCollabBlobIndexCache.Remove(revIds);
            CollabRevisionBlobsWriter.RemoveRevisionsStoredOnCollab(
                storageFiles.GetRepositoryCollabRevisionBlobsFile(orgId, repId),
                revIds);
        }

        /// <summary>
        /// A failure to delete is logged but never thrown, so the caller's original exception is
        /// the one that propagates.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Cannot delete file '{0}' from write cache. Error: {1}",
                    filePath, ex.Message);
            }
        }

        /// <summary>
        /// Returns the exception without throwing it, so each caller's throw statement shows where
        /// the stop happened.
        /// </summary>
        private static Exception BuildAlreadyDownloadedOnDemandException(RepId repId, int revId)
        {
            return new Exception(string.Format("The big rev {0}@{1} is already downloaded on demand.", revId, repId));
        }

        /// <summary>
        /// For a prefix "B/g%2F" and hash "ab12", the result is "B/g%2Fab12?alt=media". The
        /// alt=media parameter requests the object's content rather than its metadata.
        /// </summary>
        private static string GetCollabBlobUri(string repoBaseUrl, string revHashHex)
        {
            return repoBaseUrl + revHashHex + "?alt=media";
        }

        internal const double ESTIMATED_COMPRESSION_RATE = 0.63;
        private readonly HttpClient mCollabHttpClient;
        private readonly string[] mCollabBucketBaseUrls;
        /// <summary>
        /// Shared by every lookup and migration task. The on-demand path holds one slot per
        /// segment, while the background big-file path holds one slot per revision.
        /// </summary>
        private readonly Throttle mThrottle;
        private readonly GoogleCredential mCredentials;
        private readonly CollabBlobIndexCache mCollabBlobIndexCache;
        private readonly RevisionIndexCache mRevisionIndexCache;
        private readonly StorageFiles mStorageFiles;
        private readonly UploadWriteCacheToCloud mUploadToCloud;
        private readonly string mCloudServerId;
        private readonly Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;
        /// <summary>
        /// Caches bucket URLs per org and repository, for the lifetime of this instance, under a
        /// custom key comparer.
        /// </summary>
        private readonly ConcurrentDictionary<OrgIdAndRepIdCacheKey, string> mRepositoryBlobsBaseUrlByRep =
            new ConcurrentDictionary<OrgIdAndRepIdCacheKey, string>(new OrgIdAndRepIdCacheKeyEqualityComparer());
        private readonly FlexibleBufferPool mBufferPool;

        /// <summary>
        /// 4 MiB, or 4194304 bytes. It is both the Range step and the limit below which a revision
        /// counts as small and is handled as a single segment.
        /// </summary>
        private const int SEGMENT_SIZE = 4 * 1024 * 1024;
        private static readonly ILog mLog = LogManager.GetLogger("CollabMigrator");
    }
}
