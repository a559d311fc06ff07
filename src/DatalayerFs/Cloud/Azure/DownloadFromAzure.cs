/*
 * Downloads a batch of segments of one repository from Azure into the read cache and reports what
 * arrived. Every request gets its own download task through DownloadAzureBlob, limited only by the
 * shared throttle. The method then blocks until all tasks finish. Missing blobs go into
 * RequestsThatReturnedNoData, and the sizes of the rest are summed into Size.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Data;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.PlasticCacheServer;
using Azure.Storage.Blobs;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Azure;

/// <summary>
/// Download implementation for Azure.
/// </summary>
internal sealed class DownloadFromAzure : IDownloadFromCloud
{
    internal DownloadFromAzure(
        string serverId,
        Throttle throttle,
        BlobServiceClient client)
    {
        mServerId = serverId;
        mThrottle = throttle;
        mClient = client;
    }

    DownloadResult IDownloadFromCloud.Download(
        uint orgId,
        RepId repId,
        List<DataObjIdPlusSegment> requests,
        string readCacheRepoPath,
        ProxyLeastRecentlyUsed readCachelru,
        CancellationToken cancellationToken)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);
        string orgFolder = OrganizationFolder.Get(orgId);

        Task<int>[] downloadTasks = new Task<int>[requests.Count];

        for (int i = 0; i < requests.Count; i++)
        {
            string blobKey = DownloadAzureBlob.GetBlobKey(orgId, requests[i], repBlobsPrefix);
            downloadTasks[i] = DownloadAzureBlob.DownloadAsync(
                orgFolder, repId, requests[i], readCacheRepoPath, blobKey,
                readCachelru, mThrottle,
                containerClient, cancellationToken);
        }
        // The wait itself cannot be cancelled, but cancellationToken reaches each download. Any
        // faulted download makes WaitAll throw, and no result is built.
        Task.WaitAll(downloadTasks, CancellationToken.None);

        // Build the result
        DownloadResult result = new();

        for (int i = 0; i < requests.Count; i++)
        {
            int size = downloadTasks[i].Result;
            // -1 is the failure size that DownloadAzureBlob returns for a missing blob.
            if (size == -1)
            {
                result.RequestsThatReturnedNoData.Add(requests[i]);
                continue;
            }

            // For example, sizes 100, -1 and 0 give Size 100 and one request without data.
            result.Size += size;
        }

        return result;
    }

    readonly BlobServiceClient mClient;
    readonly Throttle mThrottle;
    readonly string mServerId;
}
