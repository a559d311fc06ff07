/*
 * Runs the incremental sync of a moved organization from a foreign cloud source into destination
 * storage. SyncAsync reads the available repositories and first removes, on the destination, any
 * repository the pre-import backup listed but the current list lacks. It then works through each
 * repository's pending blob list in size-limited chunks. Each chunk is marked Processing, its
 * download rows are fetched into the write cache path, its delete rows are removed on the
 * destination, and the rows end Processed or Errored. Work pauses while uploads are pending or
 * disk space is low.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;

using DatalayerFs.Cloud;
using DatalayerFs.FindConditions;
using DatalayerFs.OrganizationMoving.Serializers;
using DatalayerFs.OrganizationMoving.Serializers.Conditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving;

/// <summary>
/// Init-only carrier of what a sync needs: source node, bucket, server id, cloud provider, base64
/// credentials and operation id.
/// </summary>
public sealed class SyncRequest
{
    public string SourceNodeName { get; init; }
    public string BucketName { get; init; }
    public string ServerId { get; init; }
    public StorageProvider Provider { get; init; }
    public string Base64Credentials { get; init; }
    public string OperationId { get; init; }

    public enum StorageProvider
    {
        Google, Azure, Amazon, Tencent
    }
}

/// <summary>
/// Reports one repository left with blobs missing after a sync, with its organization, repository
/// and the missing (object id, segment) pairs.
/// </summary>
public sealed class RepositoryNotCorrectlySyncedException : Exception
{
    public uint OrganizationId { get; }
    public RepId RepositoryId { get; }

    private readonly List<DataObjIdPlusSegment> mMissingBlobs;
    /// <summary>
    /// Returns a read-only view over the list passed to the constructor, not a copy, so later
    /// changes to that list show through.
    /// </summary>
    public IReadOnlyList<DataObjIdPlusSegment> MissingBlobs => mMissingBlobs.AsReadOnly();

    public RepositoryNotCorrectlySyncedException(
        string message, uint orgId, RepId repId, List<DataObjIdPlusSegment> missingBlobs) : base(message)
    {
        OrganizationId = orgId;
        RepositoryId = repId;
        mMissingBlobs = missingBlobs;
    }
}

/// <summary>
/// Groups the per-repository sync failures of one organization under a single exception;
/// InnerExceptions is a read-only view of the given list.
/// </summary>
public sealed class OrganizationNotCorrectlySyncedException : Exception
{
    private readonly List<RepositoryNotCorrectlySyncedException> mInnerExceptions;
    public IReadOnlyList<RepositoryNotCorrectlySyncedException> InnerExceptions => mInnerExceptions.AsReadOnly();

    public OrganizationNotCorrectlySyncedException(
        string message, List<RepositoryNotCorrectlySyncedException> innerExceptions) : base(message)
    {
        mInnerExceptions = innerExceptions;
    }
}

public sealed class SyncOrganizationData : IDisposable
{
    /// <summary>
    /// Static because every worker method below is static and logs through it.
    /// </summary>
    private static readonly ILog mLog = LogManager.GetLogger("SyncOrganizationData");

    private readonly uint mOrganizationId;
    private readonly string mOperationId;
    private readonly IMigrateFromForeignCloud mMigrateFromSource;
    private readonly string mWriteCachePath;
    /// <summary>
    /// Free-space threshold, in percent, for the write cache disk; a value of 0 or less turns the
    /// pause off.
    /// </summary>
    private readonly int mWriteCacheMinFreeSpacePercentageBeforePausing;
    /// <summary>
    /// Upper bound on the summed size of the pending blobs read in one pass of the main loop.
    /// </summary>
    private readonly long mMaxSizeInBytesToDownloadAtOnce;
    private readonly StorageFiles mStorageFiles;
    private readonly UploadWriteCacheToCloud mUploadToDestination;
    private readonly IDeleteRevisionBlobs mDeleteRevisionBlobsFromDestination;
    private readonly IDeleteRepositoryBlobs mDeleteRepositoryBlobsFromDestination;

    internal SyncOrganizationData(
        uint organizationId,
        string operationId,
        IMigrateFromForeignCloud migrateFromSource,
        UploadWriteCacheToCloud uploadToDestination,
        IDeleteRevisionBlobs deleteRevisionBlobsFromDestination,
        IDeleteRepositoryBlobs deleteRepositoryBlobsFromDestination,
        string writeCachePath,
        int writeCacheMinFreeSpacePercentageBeforePausing,
        long maxSizeInBytesToDownloadAtOnce,
        StorageFiles storageFiles)
    {
        mOrganizationId = organizationId;
        mOperationId = operationId;
        mMigrateFromSource = migrateFromSource;
        mWriteCachePath = writeCachePath;
        mWriteCacheMinFreeSpacePercentageBeforePausing = writeCacheMinFreeSpacePercentageBeforePausing;
        mMaxSizeInBytesToDownloadAtOnce = maxSizeInBytesToDownloadAtOnce;
        mStorageFiles = storageFiles;
        mUploadToDestination = uploadToDestination;
        mDeleteRevisionBlobsFromDestination = deleteRevisionBlobsFromDestination;
        mDeleteRepositoryBlobsFromDestination = deleteRepositoryBlobsFromDestination;
    }

    /// <summary>
    /// Explicit implementation, so it runs only through an IDisposable reference or a using block.
    /// Only the source migrator is disposed here; the other dependencies are not.
    /// </summary>
    void IDisposable.Dispose()
    {
        mMigrateFromSource.Dispose();
    }

    public async Task SyncAsync(CancellationToken cancellationToken)
    {
        try
        {
            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(mOrganizationId);

            // Only rows in Available state count as current, and each RepId pairs the row Id with
            // DeprecatedModuleId.
            List<RepId> currentRepositories = RepositoryReader.Read(
                new FindByRepositoryState(RepositoryState.Available), repositoriesFile)
                .Select(row => new RepId(row.Id, row.DeprecatedModuleId)).ToList();

            // Deleted repositories are removed on the destination before any blob is synced.
            await ProcessDeletedRepositories(
                mOrganizationId,
                mOperationId,
                currentRepositories,
                mUploadToDestination,
                mDeleteRepositoryBlobsFromDestination,
                mStorageFiles,
                cancellationToken);

            // Repositories are synced one after another in list order. An exception in one stops
            // the rest, and the finally block still runs.
            foreach (RepId repId in currentRepositories)
            {
                await SyncBlobsForRepositoryAsync(
                    mOrganizationId,
                    repId,
                    mOperationId,
                    mMigrateFromSource,
                    mDeleteRevisionBlobsFromDestination,
                    mUploadToDestination,
                    mWriteCachePath,
                    mWriteCacheMinFreeSpacePercentageBeforePausing,
                    mMaxSizeInBytesToDownloadAtOnce,
                    mStorageFiles,
                    cancellationToken);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation, releasing the organization files opened
            // above.
            mStorageFiles.CloseAllOrganizationFiles(mOrganizationId);
        }
    }

    private static async Task ProcessDeletedRepositories(
        uint organizationId,
        string operationId,
        List<RepId> currentRepositories,
        UploadWriteCacheToCloud uploadToDestination,
        IDeleteRepositoryBlobs deleteRepositoryBlobsFromDestination,
        StorageFiles storageFiles,
        CancellationToken cancellationToken)
    {
        // The backup exists only when an import replaced an existing organization under this
        // operation id. A first import has no old list, so no repository can have been deleted.
        string repositoriesBackupFilePath =
            storageFiles.Paths.GetRepositoriesBackupFile(organizationId, operationId);

        if (!File.Exists(repositoriesBackupFilePath))
        {
            return;
        }

        IMemoryMappedStorageFile repositoriesBackupFile =
            storageFiles.GetRepositoriesBackupFile(organizationId, operationId);

        List<RepId> repositoriesPriorToReplace = RepositoryReader.Read(
                new FindByRepositoryState(RepositoryState.Available), repositoriesBackupFile)
            .Select(row => new RepId(row.Id, row.DeprecatedModuleId)).ToList();

        // Example: a backup list {1,2,3} and a current list {1,3} give {2}.
        List<RepId> deletedRepositories = repositoriesPriorToReplace.Where(r => !currentRepositories.Contains(r)).ToList();

        if (!deletedRepositories.Any())
        {
            return;
        }

        TimeSpan waitTime = TimeSpan.FromSeconds(30);

        // Deletion waits until the write cache has no pending uploads for the organization,
        // rechecking every 30 seconds. The loop never checks the token itself; cancellation
        // surfaces as an exception from Task.Delay.
        while (uploadToDestination.HasPendingRequestsForOrganization(organizationId))
        {
            // normally this happens because the previous sync was uploading a blob, and the thread ended
            // before. If paused during a sync, the destinationn organization cleanup should leave it
            // in that state
            mLog.WarnFormat(
                "Write cache still has pending content for the organization, most likely because the previous sync was interrupted. Waiting {0} before retrying",
                waitTime);

            await Task.Delay(waitTime, cancellationToken);
        }

        foreach (RepId deletedRepository in deletedRepositories)
        {
            // Repositories are deleted one at a time on the destination, without consulting the
            // token.
            deleteRepositoryBlobsFromDestination.DeleteRepository(organizationId, deletedRepository);
        }
    }

    private static async Task SyncBlobsForRepositoryAsync(
        uint orgId,
        RepId repId,
        string operationId,
        IMigrateFromForeignCloud migrateFromSource,
        IDeleteRevisionBlobs deleteRevisionBlobsFromDestination,
        UploadWriteCacheToCloud uploadToDestination,
        string writeCachePath,
        int writeCacheDiskMinFreeSpacePercentageBeforePausing,
        long maxSizeInBytesToDownloadAtOnce,
        StorageFiles storageFiles,
        CancellationToken cancellationToken)
    {
        // When the migration tool starts, this uses DataRepository to obtain the path
        // The path considers repository staging
        // It's important that when obtaining the list of blobs to download the procedure
        // sees the path used by the source node to download blobs
        // As the destination node will download blobs directly and uploaded via the write cache path
        // In this step we can't use the write cache node to obtain it, as this requires opening the
        // repositories file for write, and it's still in use by the previous nodes (at least the source
        // one). So we use the write cache path directly, and construct the path to match that of the nodes

        string writeCacheRepoPath = CacheRepositoryPath.Get(
            OrganizationFolder.Get(orgId), repId, writeCachePath);

        // Per-operation list of the blobs this repository still has to handle; its rows carry the
        // action and the status updated below.
        IMemoryMappedStorageFile pendingBlobsListFile =
            storageFiles.GetRepositoryPendingBlobsListFile(orgId, repId, operationId);

        TimeSpan waitTime = TimeSpan.FromSeconds(30);

        // First waits for uploads left by an earlier interrupted sync to drain. A token already
        // cancelled at the check ends the loop quietly, while one cancelled during the delay
        // throws.
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!uploadToDestination.HasPendingRequestsForOrganization(orgId))
            {
                break;
            }

            // normally this happens because the previous sync was uploading a blob, and the thread ended
            // before. If paused during a sync, the destinationn organization cleanup should leave it
            // in that state

            mLog.WarnFormat(
                "Write cache still has pending content for the organization, most likely because the previous sync was interrupted. Waiting {0} before retrying",
                waitTime);

            await Task.Delay(waitTime, cancellationToken);
        }

        // Each pass handles one chunk. The loop ends when a read returns no rows or the token is
        // cancelled.
        while (!cancellationToken.IsCancellationRequested)
        {
            float freeSpacePercentage = uploadToDestination.GetWriteCacheDiskFreeSpacePercentage();

            // Example: with a threshold of 10, 8% free pauses for 30 seconds and rechecks, while
            // 12% free goes ahead. A reading of 0 never pauses, and neither does a threshold of 0.
            if (writeCacheDiskMinFreeSpacePercentageBeforePausing > 0 &&
                freeSpacePercentage > 0 &&
                freeSpacePercentage <= writeCacheDiskMinFreeSpacePercentageBeforePausing)
            {
                mLog.WarnFormat(
                    "Write cache disk free space percentage is {0}%, smaller than configured {1}%. Waiting {2} before retrying.",
                    freeSpacePercentage, writeCacheDiskMinFreeSpacePercentageBeforePausing, waitTime);

                await Task.Delay(waitTime, cancellationToken);
                continue;
            }

            IFindCondition<BlobInLocalStorageRow> toDownloadCondition =
                new FindPendingBlobToProcessUpToDownloadSizeCondition(maxSizeInBytesToDownloadAtOnce);

            // The rowOffsets returned here locate the returned rows in the file, so their status
            // can be changed in place.
            List<BlobInLocalStorage> blobsToProcess = BlobInLocalStorageReader.Read(
                toDownloadCondition, pendingBlobsListFile, out List<long> rowOffsets);

            if (blobsToProcess.Count == 0)
            {
                mLog.DebugFormat("No more blobs to process for org_{0}/rep_{1}", orgId, repId);
                break;
            }

            // Rows are marked Processing before any work is done. The loop only stops on an empty
            // read, so progress depends on this status change taking the rows out of the
            // condition's matches.
            BlobInLocalStorageWriter.UpdateStatus(
                rowOffsets,
                BlobInLocalStorage.LocalBlobStatus.Processing,
                pendingBlobsListFile);

            // A chunk can hold both actions, and its downloads are handled before its deletes.
            List<BlobInLocalStorage> blobsToDownload = blobsToProcess
                .Where(b => b.Action == BlobInLocalStorage.LocalBlobAction.Download).ToList();

            List<BlobInLocalStorage> blobsToDelete = blobsToProcess
                .Where(b => b.Action == BlobInLocalStorage.LocalBlobAction.Delete).ToList();

            if (blobsToDownload.Any())
            {
                await ProcessBlobsToMigrate(
                    orgId,
                    repId,
                    migrateFromSource,
                    blobsToDownload,
                    writeCacheRepoPath,
                    pendingBlobsListFile,
                    cancellationToken);
            }

            if (blobsToDelete.Any())
            {
                ProcessBlobsToDelete(
                    orgId,
                    repId,
                    deleteRevisionBlobsFromDestination,
                    blobsToDelete,
                    pendingBlobsListFile);
            }
        }

        // Final wait so that everything written to the write cache is uploaded before the method
        // returns. It does not check the token, so on cancellation only Task.Delay ends it.
        while (uploadToDestination.HasPendingRequestsForOrganization(orgId))
        {
            mLog.WarnFormat(
                "Write cache still has pending content for organization {0}" +
                "after the incremental sync. Waiting {1} for the content to be fully uploaded",
                orgId, waitTime);
            await Task.Delay(waitTime, cancellationToken);
        }
    }

    private static async Task ProcessBlobsToMigrate(
        uint orgId,
        RepId repId,
        IMigrateFromForeignCloud migrateFromSource,
        List<BlobInLocalStorage> blobsToDownload,
        string writeCacheRepoPath,
        IMemoryMappedStorageFile pendingBlobsListFile,
        CancellationToken cancellationToken)
    {
        long sizeToDownload = blobsToDownload.Sum(b => b.Size);
        mLog.DebugFormat("Downloading chunk of {0} bytes for org_{1}/rep_{2}",
            sizeToDownload, orgId, repId);

        List<DataObjIdPlusSegment> requestsForDownload =
            blobsToDownload.Select(b => new DataObjIdPlusSegment(b.ObjectId, b.Segment)).ToList();

        // The source writes the fetched blobs under the write cache repository path. The result
        // splits the requests into those that returned data and those that returned none.
        var migrateResult = await migrateFromSource.MigrateAsync(
            orgId,
            repId,
            requestsForDownload,
            writeCacheRepoPath,
            cancellationToken);

        if (migrateResult.RequestsThatReturnedData.Any())
        {
            // Rows are found again by (object id, segment) because the result reports requests,
            // not row offsets. Requests that returned data are marked Processed.
            BlobInLocalStorageWriter.UpdateStatus(
                BlobInLocalStorageReader.ReadRowOffsets(
                    new FindBlobByObjectIdAndSegmentCondition(migrateResult.RequestsThatReturnedData), pendingBlobsListFile),
                BlobInLocalStorage.LocalBlobStatus.Processed,
                pendingBlobsListFile);
        }

        if (migrateResult.RequestsThatReturnedNoData.Any())
        {
            // Requests that returned no data are marked Errored; requests in neither list keep
            // their Processing status.
            BlobInLocalStorageWriter.UpdateStatus(
                BlobInLocalStorageReader.ReadRowOffsets(
                    new FindBlobByObjectIdAndSegmentCondition(migrateResult.RequestsThatReturnedNoData), pendingBlobsListFile),
                BlobInLocalStorage.LocalBlobStatus.Errored,
                pendingBlobsListFile);
        }
    }

    private static void ProcessBlobsToDelete(
        uint orgId,
        RepId repId,
        IDeleteRevisionBlobs deleteRevisionBlobs,
        List<BlobInLocalStorage> blobsToDelete,
        IMemoryMappedStorageFile pendingBlobsListFile)
    {
        long sizeToDelete = blobsToDelete.Sum(b => b.Size);
        mLog.DebugFormat("Removing chunk of {0} bytes from org_{1}/rep_{2}",
            sizeToDelete, orgId, repId);

        // Deletion works on object ids alone, so segments are not passed on.
        List<long> objectsToDelete = blobsToDelete.Select<BlobInLocalStorage, long>(b => b.ObjectId).ToList();

        deleteRevisionBlobs.DeleteRevisions(orgId, repId, objectsToDelete);

        // Rows are looked up again by object id alone, the same key used for the deletion, and
        // marked Processed.
        BlobInLocalStorageWriter.UpdateStatus(
            BlobInLocalStorageReader.ReadRowOffsets(
                new FindBlobByObjectIdCondition(
                    blobsToDelete.Select(b => b.ObjectId).ToHashSet()), pendingBlobsListFile),
            BlobInLocalStorage.LocalBlobStatus.Processed,
            pendingBlobsListFile);
    }
}
