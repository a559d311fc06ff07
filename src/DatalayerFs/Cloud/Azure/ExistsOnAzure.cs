/*
 * Answers existence questions against Azure: which revisions or segments have a blob, which
 * organization containers exist, and which repositories have a top-level prefix in a container.
 * Per-item checks start one throttled ExistsAsync task per input and block with Task.WaitAll.
 * Results map back to inputs by array index. The listing queries hold one throttle slot for the
 * whole listing and skip any names that do not parse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Azure;

/// <summary>
/// Exists implementation for Azure.
/// </summary>
internal class ExistsOnAzure : IExistOnCloud
{
    internal ExistsOnAzure(
        string serverId,
        Throttle throttle,
        BlobServiceClient client)
    {
        mServerId = serverId;
        mThrottle = throttle;
        mClient = client;
    }

    /// <summary>
    /// A revision counts as existing when its segment-0 blob exists. Duplicate ids collapse in the
    /// returned set.
    /// </summary>
    HashSet<long> IExistOnCloud.GetExistingRevisions(uint orgId, RepId repId, IList<long> revIds)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

        Task<bool>[] existsTasks = new Task<bool>[revIds.Count];

        for (int i = 0; i < revIds.Count; i++)
        {
            existsTasks[i] = ExistsAsync(
                revIds[i], 0, repBlobsPrefix, mThrottle, containerClient);
        }
        // Not cancellable; if any check faults, WaitAll throws and no set is returned.
        Task.WaitAll(existsTasks);

        HashSet<long> result = new();

        for (int i = 0; i < existsTasks.Length; i++)
        {
            // The same index i pairs each task with its input, which relies on the tasks array
            // being filled in input order.
            if (existsTasks[i].Result)
                result.Add(revIds[i]);
        }

        return result;
    }

    HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
        uint orgId,
        RepId repId,
        IList<DataObjIdPlusSegment> fileDatas)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

        Task<bool>[] existsTasks = new Task<bool>[fileDatas.Count];

        for (int i = 0; i < fileDatas.Count; i++)
        {
            DataObjIdPlusSegment fileData = fileDatas[i];
            existsTasks[i] = ExistsAsync(
                fileData.ObjId, fileData.Segment, repBlobsPrefix, mThrottle, containerClient);
        }
        // Same blocking wait and failure behaviour as GetExistingRevisions.
        Task.WaitAll(existsTasks);

        HashSet<DataObjIdPlusSegment> result = new();

        for (int i = 0; i < existsTasks.Length; i++)
        {
            if (existsTasks[i].Result)
                result.Add(fileDatas[i]);
        }

        return result;
    }

    List<uint> IExistOnCloud.GetExistingOrganizationIds()
    {
        return GetOrganizationIds(mThrottle, mClient)
            .GetAwaiter()
            .GetResult();
    }

    HashSet<RepId> IExistOnCloud.GetExistingRepositoriesIds(uint orgId)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        return GetRepositoriesIds(mThrottle, containerClient)
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// The whole listing, including all its pages, runs under a single throttle slot and cannot be
    /// cancelled.
    /// </summary>
    static async Task<HashSet<RepId>> GetRepositoriesIds(
        Throttle throttle,
        BlobContainerClient containerClient)
    {
        await throttle.WaitAsync(CancellationToken.None);
        try
        {
            HashSet<RepId> result = new();

            // A "/" delimiter with no prefix returns only the container's top-level virtual
            // folders and root blobs.
            await foreach (BlobHierarchyItem item in containerClient.GetBlobsByHierarchyAsync(
                BlobTraits.None, BlobStates.None, "/", null, CancellationToken.None))
            {
                // Root blobs are not repository folders and are skipped.
                if (!item.IsPrefix)
                    continue;

                // Folders whose names do not parse as a repository id are ignored.
                if (!AzureBlobKey.TryParseRepIdFromPrefix(item.Prefix, out RepId repId))
                    continue;

                result.Add(repId);
            }

            return result;
        }
        finally
        {
            throttle.Release();
        }
    }


    /// <summary>
    /// Lists every container in the storage account and keeps only the names that parse as an
    /// organization id.
    /// </summary>
    static async Task<List<uint>> GetOrganizationIds(
        Throttle throttle,
        BlobServiceClient client)
    {
        await throttle.WaitAsync(CancellationToken.None);
        try
        {
            List<uint> result = new List<uint>();

            await foreach (BlobContainerItem item in
                client.GetBlobContainersAsync(BlobContainerTraits.None, BlobContainerStates.None))
            {
                if (!OrganizationContainerName.TryParseOrganizationId(
                        item.Name.AsSpan(), out uint orgId))
                    continue;

                result.Add(orgId);
            }

            return result;
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>
    /// Each call makes one throttled HEAD-style existence request for the blob named by prefix,
    /// revision and segment. The request cannot be cancelled.
    /// </summary>
    static async Task<bool> ExistsAsync(
        long revId,
        ulong segment,
        string blobsPrefix,
        Throttle throttle,
        BlobContainerClient containerClient)
    {
        await throttle.WaitAsync(CancellationToken.None);
        try
        {
            BlobClient blobClient =
                containerClient.GetBlobClient(AzureBlobKey.GetFullName(blobsPrefix, revId, segment));
            Response<bool> existResponse = await blobClient.ExistsAsync();
            return existResponse.Value;
        }
        finally
        {
            throttle.Release();
        }
    }

    readonly BlobServiceClient mClient;
    readonly Throttle mThrottle;
    /// <summary>
    /// Together with orgId, selects the container through AzureOrganizationContainerClient.Get.
    /// </summary>
    readonly string mServerId;
}
