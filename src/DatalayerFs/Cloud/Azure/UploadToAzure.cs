/*
 * Uploads cached segment files to blobs in each organization's Azure container. TryUpload sorts
 * the requests by organization and repository, so the container client and blob prefix change only
 * at group boundaries, and records both per index. It then uploads the requests in parallel,
 * bounded by the throttle limit and by the throttle itself, and splits them into saved and unsaved
 * by each upload's result. UploadBlobAsync reads the compression and is-last flags from the cached
 * file header, stores them as blob metadata and uploads only the data after the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Azure
{
    internal class UploadToAzure : UploadWriteCacheToCloud.IUploadToCloud
    {
        internal UploadToAzure(
            string serverId,
            Throttle throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        UploadWriteCacheToCloud.UploadResult UploadWriteCacheToCloud.IUploadToCloud.TryUpload(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            // Sorts the caller's list in place; the index-based arrays and results below all refer
            // to this sorted order.
            requests.Sort(mSorter);

            var containerClients = new BlobContainerClient[requests.Count];
            var repBlobPrefixes = new string[requests.Count];

            // Seeds the current organization and repository from the first request, so the first
            // loop iteration needs no switch.
            var req = requests[0];

            var currentOrgId = req.OrgId;
            var containerClient = AzureOrganizationContainerClient.Get(
                mServerId, req.OrgId, mClient);

            var currentRepId = req.RepId;
            var repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(req.RepId);

            // Example: sorted requests (org 1, rep A), (org 1, rep B), (org 2, rep B) fetch
            // container clients for orgs 1 and 2 once each and build prefixes for A and then B.
            // Org 2 reuses B's prefix because the repository id did not change.
            for (int i = 0; i < requests.Count; i++)
            {
                req = requests[i];
                if (currentOrgId != req.OrgId)
                {
                    currentOrgId = req.OrgId;
                    containerClient = AzureOrganizationContainerClient.Get(
                        mServerId, req.OrgId, mClient);
                }

                if (!currentRepId.Equals(req.RepId))
                {
                    currentRepId = req.RepId;
                    repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(currentRepId);
                }

                containerClients[i] = containerClient;
                repBlobPrefixes[i] = repBlobsPrefix;
            }

            bool[] results = new bool[requests.Count];
            // Blocks until every upload finishes; MaxDegreeOfParallelism caps the concurrent
            // bodies at the throttle limit, and each body also waits on the throttle.
            Parallel.ForEachAsync(Enumerable.Range(0, requests.Count), new ParallelOptions
            {
                MaxDegreeOfParallelism = mThrottle.Limit
            }, async (i, ct) =>
            {
                results[i] = await UploadBlobAsync(
                    requests[i].RevId,
                    requests[i].Segment,
                    requests[i].CachedFilePath,
                    repBlobPrefixes[i],
                    mThrottle,
                    containerClients[i]);
            }).GetAwaiter().GetResult();

            var unsavedRequests = new List<UploadWriteCacheToCloud.UploadRequest>();
            var savedRequests = new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);
            // Both output lists keep the sorted order of the requests.
            for (int i = 0; i < requests.Count; i++)
            {
                if (results[i])
                {
                    savedRequests.Add(requests[i]);
                    continue;
                }
                unsavedRequests.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(
                savedRequests, unsavedRequests);
        }

        private static async Task<bool> UploadBlobAsync(
            long revId,
            ulong segment,
            string cachedFilePath,
            string repBlobsPrefix,
            Throttle throttle,
            BlobContainerClient containerClient)
        {
            // Initialised before the try so the error log can still print it if the failure
            // happens before the name is built.
            string blobName = string.Empty;

            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);

            try
            {
                blobName = AzureBlobKey.GetFullName(
                    repBlobsPrefix, revId, segment);

                BlobClient client = containerClient.GetBlobClient(blobName);

                using (FileStream fileStream = new FileStream(
                           cachedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // Move to the position after VERSION, TYPE, and DATASIZE
                    fileStream.Position = 10L;
                    // Header layout as read here: offset 10 holds a 16-bit compression value,
                    // followed by 8 skipped bytes, a one-byte is-last flag and 4 more skipped
                    // bytes, so the data starts at 10+2+8+1+4 = 25.
                    short compression = reader.ReadInt16();

                    // Move the position to after ORIGSIZE
                    fileStream.Seek(8L, SeekOrigin.Current);

                    bool isLast = reader.ReadBoolean();

                    // Move the position to after ISZIPPED and before DATA,
                    // and maintain it in the initialOffsetStream
                    fileStream.Seek(4L, SeekOrigin.Current);

                    Dictionary<string, string> customMetadata = new(2)
                    {
                        ["compression"] = BlobMetadata.GetMetadataValueFromCompression(compression),
                        ["islast"] = BlobMetadata.GetMetadataValueFromIsLast(isLast)
                    };

                    // Wraps the file stream from its current position, so the upload sends only
                    // the bytes after the header.
                    using var initialOffsetStream = InitialOffsetStream.Build(
                        fileStream, fileStream.Position);

                    // HTTP headers are passed as null; only the two metadata entries are set on
                    // the blob.
                    await client.UploadAsync(
                        initialOffsetStream,
                        null,
                        customMetadata).ConfigureAwait(false);
                }
                return true;
            }
            catch (Exception e)
            {
                // A source file that no longer exists at the time of the failure is counted as
                // uploaded, so the request goes to the saved list rather than the unsaved one.
                if (!File.Exists(cachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no " +
                        "longer exists.", cachedFilePath);
                    return true;
                }

                mLog.ErrorFormat("Unable to upload '{0}' to '{1}': {2}",
                    cachedFilePath,
                    blobName,
                    e.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Orders by organization id, then repository Id, then DeprecatedModuleId; TryUpload relies
        /// on this grouping to switch clients and prefixes only at group boundaries.
        /// </summary>
        private class OrganizationPlusRepositoryComparer : IComparer<UploadWriteCacheToCloud.UploadRequest>
        {
            int IComparer<UploadWriteCacheToCloud.UploadRequest>.Compare(
                UploadWriteCacheToCloud.UploadRequest x,
                UploadWriteCacheToCloud.UploadRequest y)
            {
                int result = x.OrgId.CompareTo(y.OrgId);
                if (result != 0)
                    return result;

                result = x.RepId.Id.CompareTo(y.RepId.Id);
                if (result != 0)
                    return result;

                return x.RepId.DeprecatedModuleId.CompareTo(y.RepId.DeprecatedModuleId);
            }
        }

        readonly string mServerId;
        readonly Throttle mThrottle;
        readonly BlobServiceClient mClient;
        readonly OrganizationPlusRepositoryComparer mSorter = new OrganizationPlusRepositoryComparer();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
