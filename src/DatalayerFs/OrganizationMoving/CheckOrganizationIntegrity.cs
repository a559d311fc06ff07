using System;
using System.Collections.Generic;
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

namespace DatalayerFs.OrganizationMoving
{
    /// <summary>
    /// Checks every repository of an organization across all past migration runs, retries errored
    /// segments, and then waits until the write cache has uploaded everything.
    /// </summary>
    public sealed class CheckOrganizationIntegrity : IDisposable
    {
        internal CheckOrganizationIntegrity(
            uint organizationId,
            IMigrateFromForeignCloud migrateFromSource,
            UploadWriteCacheToCloud uploadToDestination,
            string writeCachePath,
            StorageFiles storageFiles)
        {
            mOrganizationId = organizationId;
            mMigrateFromSource = migrateFromSource;
            mUploadToDestination = uploadToDestination;
            mWriteCachePath = writeCachePath;
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Only the source migrator is disposed here. The uploader and storage files are left to
        /// their creator.
        /// </summary>
        void IDisposable.Dispose()
        {
            mMigrateFromSource.Dispose();
        }

        public async Task CheckIntegrityAsync(CancellationToken cancellationToken)
        {
            try
            {
                IMemoryMappedStorageFile reposFile = mStorageFiles.GetRepositoriesFile(mOrganizationId);

                List<RepId> repIds = RepositoryReader
                    .Read(
                        new FindByRepositoryStates([
                            RepositoryState.Available,
                            RepositoryState.Deleted
                        ]),
                        reposFile)
                    .Select(row => new RepId(row.Id, row.DeprecatedModuleId))
                    .ToList();

                // This stays null until the first repository fails, and failures are gathered so
                // every repository still gets checked.
                List<RepositoryNotCorrectlySyncedException> repositorySyncExceptions = null;

                // We do this one by one to avoid affecting the operation of other repositories.
                foreach (RepId repId in repIds)
                {
                    try
                    {
                        await CheckRepositoryIntegrityAsync(
                            mOrganizationId,
                            repId,
                            mMigrateFromSource,
                            mUploadToDestination,
                            mWriteCachePath,
                            mStorageFiles,
                            cancellationToken);
                    }
                    catch (RepositoryNotCorrectlySyncedException repositoryNotCorrectlyException)
                    {
                        repositorySyncExceptions ??= [];
                        repositorySyncExceptions.Add(repositoryNotCorrectlyException);
                    }
                }

                if (repositorySyncExceptions != null)
                    throw new OrganizationNotCorrectlySyncedException(
                        $"The organization org_{mOrganizationId} did not pass the integrity check",
                        repositorySyncExceptions);
            }
            finally
            {
                mStorageFiles.CloseAllOrganizationFiles(mOrganizationId);
            }
        }

        private static async Task CheckRepositoryIntegrityAsync(
            uint orgId,
            RepId repId,
            IMigrateFromForeignCloud migrateFromSource,
            UploadWriteCacheToCloud uploadToDestination,
            string writeCachePath,
            StorageFiles storageFiles,
            CancellationToken cancellationToken)
        {
            List<DataObjIdPlusSegment> failedBlobsForRepository = [];

            string writeCacheRepoPath = CacheRepositoryPath.Get(
                OrganizationFolder.Get(orgId),
                repId,
                writeCachePath);

            // Each pending blobs file being empty doesn't imply that all blobs have been correctly synced,
            // since we don't wait for all blobs to be synced before triggering the migration again.
            // This means that a pending blobs list file might seem empty if all blobs are in the write cache, but not yet synced.
            // That's why we check on each past migration process, even if already finished.
            IEnumerable<IMemoryMappedStorageFile> pastPendingBlobListFiles = storageFiles.EnumerateAllRepositoryPendingBlobListFiles(orgId, repId);

            // Failures are summed across all past pending files before deciding, so one repository
            // throws at most once.
            foreach (IMemoryMappedStorageFile pastPendingBlobListFile in pastPendingBlobListFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                MigrateFromForeignCloudResult pastMigrateResult = await RetryFailedBlobsForPastSyncAsync(
                    orgId,
                    repId,
                    pastPendingBlobListFile,
                    migrateFromSource,
                    writeCacheRepoPath,
                    storageFiles,
                    cancellationToken);


                failedBlobsForRepository.AddRange(pastMigrateResult.RequestsThatReturnedNoData);
            }

            // If failedBlobsForRepository is not empty, that means at least one blob failed to be synced.
            if (failedBlobsForRepository.Any())
                throw new RepositoryNotCorrectlySyncedException(
                    $"Repository org_{orgId}/rep_{repId} did not pass the integrity check. {failedBlobsForRepository.Count} blobs failed to sync.",
                    orgId,
                    repId,
                    failedBlobsForRepository);

            // If failedBlobsForRepository is empty, that means all blobs have been correctly synced.
            // But that doesn't necessarily mean they have been uploaded to the destination cloud,
            // since we could be in the process of uploading them while we notice them as correctly synced from the source.
            // That's why we check for pending requests in the write cache.

            TimeSpan waitTime = TimeSpan.FromSeconds(30);

            // This waits on the whole organization, not just this repository. There is no time
            // limit, only cancellation, which makes Task.Delay throw.
            while (uploadToDestination.HasPendingRequestsForOrganization(orgId))
            {
                mLog.WarnFormat(
                    "Write cache still has pending content for organization {0} after the integrity check. Waiting {1} for the content to be fully uploaded",
                    orgId,
                    waitTime);

                await Task.Delay(waitTime, cancellationToken);
            }
        }

        /// <summary>
        /// Errored rows are changed in place by their row offset: a row becomes Processed when its
        /// revision is gone or when the retry returned data, and otherwise stays Errored.
        /// </summary>
        private static async Task<MigrateFromForeignCloudResult> RetryFailedBlobsForPastSyncAsync(
            uint orgId,
            RepId repId,
            IMemoryMappedStorageFile pastPendingBlobListFile,
            IMigrateFromForeignCloud migrateFromSource,
            string writeCacheRepoPath,
            StorageFiles storageFiles,
            CancellationToken cancellationToken)
        {
            // If there are errored blobs, we had failed when syncing those blobs.
            // For those whose revision no longer exists, the blob content doesn't exist either,
            // and we can safely mark them as processed. The rest are retried.

            // 1) Filter pending blobs by status = Errored.
            // 2) Mark as processed the errored blobs whose revision is missing.
            //    Retry the migration for the others, and mark as processed those that returned data.

            IFindCondition<BlobInLocalStorageRow> findCondition = new FindErroredBlobCondition();

            // The offsets line up with erroredBlobs and are only used when no errored revision
            // exists any more.
            List<BlobInLocalStorage> erroredBlobs = [.. BlobInLocalStorageReader.Read(
                findCondition,
                pastPendingBlobListFile,
                out List<long> erroredBlobsRowOffsets)];

            if (!erroredBlobs.Any())
                return MigrateFromForeignCloudResult.Empty();

            HashSet<int> erroredObjIds = erroredBlobs
                .Select(b => b.ObjectId)
                .ToHashSet();

            IMemoryMappedStorageFile revisionsDataFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);

            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionIds(erroredObjIds),
                revisionsDataFile);

            // When none of the errored revisions exists, every errored row is marked Processed and
            // nothing is retried.
            if (!revisions.Any())
            {
                // If no revision exists for the errored blobs, they are not related to the foreign cloud.
                BlobInLocalStorageWriter.UpdateStatus(
                    erroredBlobsRowOffsets,
                    BlobInLocalStorage.LocalBlobStatus.Processed,
                    pastPendingBlobListFile);
                return MigrateFromForeignCloudResult.Empty();
            }

            HashSet<int> existingObjIdsThatFailed = revisions
                    .Select(r => r.Id)
                    .ToHashSet();

            // If we have errored objIds which no longer exist, we can mark them as processed,
            // since the revisions have already been deleted.
            HashSet<int> objIdsMissingInRevisionsDataFile = new(erroredObjIds);
            // For example, errored ids {5, 7, 9} with revisions found for {5, 9} leave {7} to mark
            // as Processed.
            objIdsMissingInRevisionsDataFile.ExceptWith(existingObjIdsThatFailed);

            if (objIdsMissingInRevisionsDataFile.Any())
            {
                List<long> offsets = BlobInLocalStorageReader.ReadRowOffsets(
                    new FindBlobByObjectIdCondition(objIdsMissingInRevisionsDataFile),
                    pastPendingBlobListFile);

                BlobInLocalStorageWriter.UpdateStatus(
                    offsets,
                    BlobInLocalStorage.LocalBlobStatus.Processed,
                    pastPendingBlobListFile);
            }


            // Retry the migration for the remaining errored blobs.
            // Ensure we are only processing existing objIds that failed.
            List<DataObjIdPlusSegment> dataObjIdPlusSegments = [.. erroredBlobs
                .Where(b => existingObjIdsThatFailed.Contains(b.ObjectId))
                .Select(b => new DataObjIdPlusSegment(b.ObjectId, b.Segment))];

            // Segments that return no data come back in RequestsThatReturnedNoData, which the
            // caller counts as failures.
            MigrateFromForeignCloudResult migrateResult = await migrateFromSource.MigrateAsync(
                orgId,
                repId,
                dataObjIdPlusSegments,
                writeCacheRepoPath,
                cancellationToken);

            // We only mark as processed the blobs that returned data, since the ones that didn't will remain as errored.
            if (migrateResult.RequestsThatReturnedData.Any())
            {
                List<long> offsets = BlobInLocalStorageReader.ReadRowOffsets(
                    new FindBlobByObjectIdAndSegmentCondition(migrateResult.RequestsThatReturnedData),
                    pastPendingBlobListFile);

                BlobInLocalStorageWriter.UpdateStatus(
                    offsets,
                    BlobInLocalStorage.LocalBlobStatus.Processed,
                    pastPendingBlobListFile);
            }

            return migrateResult;
        }

        readonly uint mOrganizationId;
        readonly IMigrateFromForeignCloud mMigrateFromSource;
        readonly UploadWriteCacheToCloud mUploadToDestination;
        readonly string mWriteCachePath;
        readonly StorageFiles mStorageFiles;

        static readonly ILog mLog = LogManager.GetLogger("CheckOrganizationIntegrity");
    }
}
