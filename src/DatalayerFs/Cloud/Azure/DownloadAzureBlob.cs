/*
 * Fetches a single segment blob from an organization's Azure container into a local cache
 * directory. GetBlobKey chooses the blob name. DownloadAsync writes into the read cache and
 * records the segment in the LRU, while MigrateAsync writes into the write cache and hands the
 * file to an uploader. Both go through DownloadBlobAsync, which writes a cache header and the blob
 * data to a temporary file and then moves it to the final path. A missing blob is reported as
 * DownloadSegmentResult.Failed rather than as an exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Azure;

/// <summary>
/// Downloads a blob from Azure and copies the data to the server's cache.
/// </summary>
internal static partial class DownloadAzureBlob
{
    internal static string GetBlobKey(uint orgId, DataObjIdPlusSegment dataRequest, string repBlobsPrefix)
    {
        // When FakeBlobsFor50KUsersTest.UseTranslatedBlobKey yields a key, the name is "blobs/"
        // plus that number, ignoring the repository prefix and segment. Otherwise the name is
        // built from the prefix, object id and segment.
        if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(
            orgId, dataRequest.ObjId, out long translatedBlobKey))
        {
            return "blobs/" + translatedBlobKey;
        }

        return AzureBlobKey.GetFullName(repBlobsPrefix, dataRequest.ObjId, dataRequest.Segment);
    }

    internal static async Task<int> DownloadAsync(
        string orgFolder,
        RepId repId,
        DataObjIdPlusSegment request,
        string readCacheRepoPath,
        string blobKey,
        ProxyLeastRecentlyUsed readCacheLru,
        Throttle throttle,
        BlobContainerClient containerClient,
        CancellationToken cancellationToken)
    {
        DownloadSegmentResult data = await DownloadBlobAsync(
            repId, request, readCacheRepoPath, blobKey,
            throttle, containerClient,
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // Only successful downloads are recorded in the LRU, with the local time and the data size
        // plus 25.
        if (data.DataSize != DownloadSegmentResult.Failed.DataSize)
            readCacheLru.Use(orgFolder, repId, request.ObjId, (long)request.Segment, DateTime.Now, data.DataSize + 25);

        // Returns -1 for a missing blob; DownloadFromAzure relies on that value.
        return data.DataSize;
    }

    internal static async Task<bool> MigrateAsync(
        uint orgId,
        RepId repId,
        DataObjIdPlusSegment request,
        string writeCacheRepoPath,
        string blobKey,
        UploadWriteCacheToCloud uploadToDestination,
        Throttle throttle,
        BlobContainerClient containerClient,
        CancellationToken cancellationToken)
    {
        DownloadSegmentResult data = await DownloadBlobAsync(
            repId, request, writeCacheRepoPath, blobKey,
            throttle, containerClient,
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // A missing blob aborts the migration without uploading anything.
        if (data.DataSize == DownloadSegmentResult.Failed.DataSize)
            return false;

        // Passes the path of the completed cache file, not the temporary one, to the uploader.
        uploadToDestination.Upload(orgId, repId, request.ObjId, request.Segment, data.SegmentPathInDisk);

        return true;
    }

    /// <summary>
    /// Throttled download of one blob into cacheRepoPath: the cache header built from the blob
    /// metadata, then the blob data. A missing blob returns DownloadSegmentResult.Failed.
    /// </summary>
    static async Task<DownloadSegmentResult> DownloadBlobAsync(
        RepId repId,
        DataObjIdPlusSegment request,
        string cacheRepoPath,
        string blobKey,
        Throttle throttle,
        BlobContainerClient containerClient,
        CancellationToken cancellationToken)
    {
        // The slot is held for the whole download, covering the properties request, the transfer
        // and the move.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Stays null until the temporary path is known, so the catch filter only cleans up
        // failures that happen after that point. Earlier failures propagate without the error log.
        string tmpPathToWrite = null;
        try
        {
            BlobClient blobClient = containerClient.GetBlobClient(blobKey);

            BlobProperties properties;
            try
            {
                properties = (await blobClient.GetPropertiesAsync(
                    cancellationToken: cancellationToken).ConfigureAwait(false)).Value;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                mLog.DebugFormat("The segment {0} of revision {1} at repository {2} doesn't exist.",
                    request.Segment, request.ObjId, repId);
                // Only a 404 becomes a soft failure; any other request error propagates.
                return DownloadSegmentResult.Failed;
            }

            // Both metadata keys are read with the dictionary indexer, so a blob missing either
            // key throws before any file is created.
            short compression = BlobMetadata.GetCompressionFromMetadataValue(properties.Metadata["compression"]);
            bool isLast = BlobMetadata.GetIsLastFromMetadataValue(properties.Metadata["islast"]);
            // ContentLength is a long narrowed to int for the header and the returned size.
            int dataSize = (int)properties.ContentLength;

            string pathToWrite = CacheRevisionPath.GetFullPathToWrite(
                cacheRepoPath, request.ObjId, (long)request.Segment);
            tmpPathToWrite = CacheTmpFilePath.GetForRevision(pathToWrite);

            // FileMode.Create truncates a leftover temporary file from an earlier attempt.
            await using (FileStream fs = new FileStream(tmpPathToWrite, FileMode.Create, FileAccess.Write))
            {
                SegmentInCacheMetadataHeader.Write(
                    request.ObjId, compression, request.Segment, isLast, dataSize, fs);

                // A zero-length blob produces a file holding only the header, and its DataSize of
                // 0 stays distinct from the failure value.
                if (dataSize > 0)
                    await blobClient.DownloadToAsync(fs, cancellationToken).ConfigureAwait(false);
            }

            // Passing CancellationToken.None means cancellation cannot interrupt the move once the
            // data is fully written. Up to 5 retries are made.
            await MoveFile.WithRetriesAsync(tmpPathToWrite, pathToWrite, 5, CancellationToken.None).ConfigureAwait(false);

            return new DownloadSegmentResult(pathToWrite, dataSize);
        }
        catch (Exception ex) when (tmpPathToWrite != null)
        {
            // Removes the partial temporary file, logs whether that worked, and rethrows the
            // original exception.
            bool bDeleted = await TryDeleteFile.WithRetriesAsync(tmpPathToWrite, 5).ConfigureAwait(false);
            mLog.ErrorFormat("Error getting data of {0} - {1}. The read-cache file {2} {3}.",
                blobKey, ex.Message, tmpPathToWrite,
                bDeleted ? "was deleted" : "cannot be deleted (corrupted file left on it)");
            throw;
        }
        finally
        {
            // Also runs on the 404 return path, so every acquired slot is released.
            throttle.Release();
        }
    }

    static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

    /// <summary>
    /// Carries the cache file path and data size. Failed uses an empty path and a DataSize of -1,
    /// and callers detect failure by comparing DataSize with Failed.DataSize.
    /// </summary>
    private readonly struct DownloadSegmentResult
    {
        internal string SegmentPathInDisk { get; init; }
        internal int DataSize { get; init; }

        internal DownloadSegmentResult(string segmentPathInDisk, int dataSize)
        {
            SegmentPathInDisk = segmentPathInDisk;
            DataSize = dataSize;
        }

        internal static readonly DownloadSegmentResult Failed = new(segmentPathInDisk: string.Empty, dataSize: -1);
    }
}
