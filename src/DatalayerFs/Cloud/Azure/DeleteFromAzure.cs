/*
 * Deletes blobs from an organization's Azure container: the segment blobs of chosen revisions,
 * everything under a repository's blob or backup prefix, or the whole container. It also walks a
 * repository to remove orphan blobs whose revision id is not in a known set. Each entry point
 * resolves the container for this server and organization and builds a prefix with AzureBlobKey.
 * It then lists the blobs under that prefix and deletes each one through DeleteSingleBlobAsync,
 * which holds one throttle slot per request and reports the bytes freed. The synchronous interface
 * methods block on the async paths with no cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using DatalayerFs.Cloud;

namespace DatalayerFs.Cloud.Azure;

/// <summary>
/// Delete operations implementation for Azure.
/// </summary>
internal sealed class DeleteFromAzure
    : DeleteBlobsFromCloud.IDeleteFromCloud, ICleanupOrphanBlobsFromCloud
{
    internal DeleteFromAzure(
        string serverId,
        Throttle throttle,
        BlobServiceClient client)
    {
        mServerId = serverId;
        mThrottle = throttle;
        mClient = client;
    }

    /// <summary>
    /// Blocks the calling thread until every revision is deleted, so cancellation is not possible
    /// from this entry point.
    /// </summary>
    ulong DeleteBlobsFromCloud.IDeleteFromCloud.Revisions(
        uint orgId,
        RepId repId,
        List<long> revIds)
    {
        return ((DeleteBlobsFromCloud.IDeleteFromCloud)this)
            .RevisionsAsync(orgId, repId, revIds, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RevisionsAsync(
        uint orgId,
        RepId repId,
        List<long> revIds,
        CancellationToken cancellationToken)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

        // One task per entry in revIds, all started before any is awaited, so revisions are listed
        // and deleted concurrently. Only the individual deletions wait on the throttle, not the
        // listing.
        Task<ulong>[] deleteTasks = new Task<ulong>[revIds.Count];

        int i = 0;
        foreach (long revId in revIds)
        {
            string revisionPrefix = AzureBlobKey.GetRevisionSegmentsPrefix(
                repBlobsPrefix, revId);

            deleteTasks[i++] = DeleteBlobsWithPrefixAsync(revisionPrefix,
                mThrottle, containerClient, cancellationToken);
        }

        // If any revision's task faults, this await throws and no total is returned, even though
        // other deletions may already have happened.
        ulong[] sizeDeleted = await Task.WhenAll(deleteTasks);

        // Sum of the bytes freed per revision. For example, three revisions freeing 100, 0 and 50
        // give 150.
        ulong totalSizeDeleted = 0;
        foreach (ulong sizeFromRev in sizeDeleted)
        {
            totalSizeDeleted += sizeFromRev;
        }

        return totalSizeDeleted;
    }

    /// <summary>
    /// Removes the entire container and everything in it, synchronously. The name is logged before
    /// the call, so it is recorded even if the delete fails.
    /// </summary>
    void DeleteBlobsFromCloud.IDeleteFromCloud.Organization(uint orgId)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

        mLog.InfoFormat("Delete organization from Azure. Going to delete the container '{0}'.",
            containerClient.Name);

        containerClient.DeleteAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Same blocking wrapper as Revisions, with no cancellation.
    /// </summary>
    ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionData(uint orgId, RepId repId)
    {
        return ((DeleteBlobsFromCloud.IDeleteFromCloud)this)
            .RepositoryRevisionDataAsync(orgId, repId, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    async Task<ulong> DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryRevisionDataAsync(
        uint orgId,
        RepId repId,
        CancellationToken cancellationToken)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);
        // Deletes every blob whose name starts with the repository's blob prefix and returns the
        // summed bytes freed.
        return await DeleteBlobsWithPrefixAsync(repBlobsPrefix, mThrottle, containerClient, cancellationToken);
    }

    /// <summary>
    /// Returns the size of blobs that belong to existing revisions, not the size deleted. With
    /// dryRun set, orphans are only counted through cleanupProgress.
    /// </summary>
    ulong ICleanupOrphanBlobsFromCloud.ForRepository(
        uint orgId,
        RepId repId,
        HashSet<int> existingRevisions,
        bool dryRun,
        ICleanupOrphanProgress cleanupProgress)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        string repoPath = AzureBlobKey.GetRepositoryBlobsPrefix(repId);
        return CleanupOrphanBlobsAsync(
            repoPath, existingRevisions, dryRun, mThrottle, containerClient,
            cleanupProgress, CancellationToken.None).GetAwaiter().GetResult();
    }

    ulong DeleteBlobsFromCloud.IDeleteFromCloud.RepositoryBackups(uint orgId, RepId repId)
    {
        BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
        // Backups use their own prefix, separate from the revision blob prefix.
        string backupPrefix = AzureBlobKey.GetRepositoryBackupPrefix(repId);
        return DeleteBlobsWithPrefixAsync(
            backupPrefix, mThrottle, containerClient,
            CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Starts one delete task per listed blob as the listing advances and keeps them all until the
    /// listing ends. An empty listing returns 0. Blobs that are already gone add 0 to the total.
    /// </summary>
    static async Task<ulong> DeleteBlobsWithPrefixAsync(
        string blobPrefix,
        Throttle throttle,
        BlobContainerClient containerClient,
        CancellationToken cancellationToken)
    {
        ulong result = 0;

        List<Task<ulong>> tasks = new List<Task<ulong>>();

        await foreach (BlobItem blob in containerClient.GetBlobsAsync(
            BlobTraits.None, BlobStates.None, blobPrefix, cancellationToken))
        {
            tasks.Add(DeleteSingleBlobAsync(
                blob, throttle, containerClient, cancellationToken));
        }

        // Waits for every deletion; one failed deletion makes this await throw.
        ulong[] deleted = await Task.WhenAll(tasks);

        foreach (ulong n in deleted)
        {
            result += n;
        }

        return result;
    }

    /// <summary>
    /// Single pass over the repository's blobs that sorts each one into confirmed, orphan or
    /// ignored.
    /// </summary>
    static async Task<ulong> CleanupOrphanBlobsAsync(
        string prefix,
        HashSet<int> existingRevisions,
        bool dryRun,
        Throttle throttle,
        BlobContainerClient containerClient,
        ICleanupOrphanProgress cleanupProgress,
        CancellationToken cancellationToken)
    {
        List<Task<ulong>> deleteTasks = new List<Task<ulong>>();
        ulong confirmedDataSize = 0;

        await foreach (BlobItem blob in containerClient.GetBlobsAsync(
            BlobTraits.None, BlobStates.None, prefix, cancellationToken))
        {
            // Names that do not parse to a revision id are neither counted nor deleted.
            if (!BlobKey.TryParseRevIdFromFullName(blob.Name.AsSpan(), out int revId, out ulong _))
                continue;

            if (existingRevisions.Contains(revId))
            {
                // Confirmed blobs add their size to the returned total and are never deleted.
                confirmedDataSize += GetBlobSize(blob);
                cleanupProgress.IncrementConfirmedBlobs();
                continue;
            }

            cleanupProgress.IncrementOrphanBlobs();

            // In dry-run mode no task is queued, so the batch flush below never triggers.
            if (!dryRun)
                deleteTasks.Add(DeleteSingleBlobAsync(blob, throttle, containerClient, cancellationToken));

            // Flush early so the entire orphan set is never materialized in memory at once.
            if (deleteTasks.Count >= mCleanupBlobsBatchSize)
            {
                // Pauses the listing until up to mCleanupBlobsBatchSize deletions finish. The
                // per-blob sizes from these tasks are ignored, since only the confirmed size is
                // returned.
                await Task.WhenAll(deleteTasks);
                deleteTasks.Clear();
            }
        }

        // Finishes the last partial batch, which may be empty.
        await Task.WhenAll(deleteTasks);

        return confirmedDataSize;
    }
    /// <summary>
    /// The wait happens before the try, so a cancelled wait never calls Release. Once a slot is
    /// taken, the finally releases it on success, failure or cancellation.
    /// </summary>
    static async Task<ulong> DeleteSingleBlobAsync(
        BlobItem blob,
        Throttle throttle,
        BlobContainerClient containerClient,
        CancellationToken cancellationToken)
    {
        await throttle.WaitAsync(cancellationToken);
        try
        {
            var response = await containerClient.DeleteBlobIfExistsAsync(
                blob.Name,
                DeleteSnapshotsOption.IncludeSnapshots,
                cancellationToken: cancellationToken);

            // False means the blob no longer existed, for example removed by another task. It
            // counts as 0 bytes so it is not added twice.
            if (!response.Value)
                return 0;

            return GetBlobSize(blob);
        }
        finally
        {
            throttle.Release();
        }
    }

    static ulong GetBlobSize(BlobItem blob)
    {
        // Bytes attributed to a blob are its content length (0 when unknown) plus a metadata size
        // derived from the name length. A 4096-byte blob with a 40-character name counts as 4096 +
        // GetBlobMetadataSize(40).
        return (ulong)(blob.Properties.ContentLength ?? 0) + BlobMetadata.GetBlobMetadataSize((ushort)blob.Name.Length);
    }

    readonly string mServerId;
    /// <summary>
    /// Shared with the other cloud operations, so it caps requests across callers rather than per
    /// call.
    /// </summary>
    readonly Throttle mThrottle;
    readonly BlobServiceClient mClient;

    /// <summary>
    /// Upper bound on orphan deletions pending at once during cleanup.
    /// </summary>
    const int mCleanupBlobsBatchSize = 1000;

    static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
}
