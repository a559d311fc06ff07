/*
 * Recomputes the stored data size of a cloud organization's repositories from the blobs that are
 * actually present, and corrects the recorded usage when the two differ. GetRepositoryCandidates
 * lists the repositories worth checking, and FixForRepository processes one of them. That method
 * puts the repository into backup mode, waits for its pending write-cache uploads, and flushes any
 * partial usage. DoFixForRepository then counts the confirmed bytes through the orphan-blob
 * cleanup and adds or removes the difference from the stored size. A dry run reports both sizes
 * without changing usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Usage;

using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Cloud
{
    internal class FixOrganizationUsage
    {
        internal FixOrganizationUsage(
            StorageFiles storageFiles,
            RepositoryTypeCache repositoryTypeCache,
            UploadWriteCacheToCloud uploadWriteCache,
            ICleanupOrphanBlobsFromCloud cleanupOrphanBlobs)
        {
            mStorageFiles = storageFiles;
            mRepositoryTypeCache = repositoryTypeCache;
            mUploadWriteCacheToCloud = uploadWriteCache;
            mCleanupOrphanBlobs = cleanupOrphanBlobs;

            mGetActiveCalls = new GetActiveCalls();
            mGetRunningInstances = new GetRunningInstances();
        }

        /// <summary>
        /// Lists every repository of the organization except those whose cached type is Project.
        /// </summary>
        internal List<RepId> GetRepositoryCandidates(uint orgId)
        {
            RepositoryTypeCache.Cache orgCache =
                mRepositoryTypeCache.Get(orgId);

            return RepositoryQuery.GetRepIdList(
                    orgId, null, mStorageFiles).Where(
                    repId => orgCache.Get(repId) != RepositoryType.Project).ToList();
        }

        internal RepositoryResult FixForRepository(
            uint orgId,
            RepId repId,
            bool dryRun,
            OrganizationUsageMonitor usageMonitor,
            ICleanupOrphanProgress cleanupProgress)
        {
            // Backup mode is left in the finally block, so it is released even when the wait below
            // times out and throws.
            BackupMode.Enter(orgId, repId, mGetActiveCalls, mGetRunningInstances);

            try
            {
                // If uploads are still pending after one minute, the exception aborts the fix for
                // this repository before any usage is read or changed.
                if (!TryWaitUntilWriteCacheUploaded(
                        orgId,
                        repId,
                        mUploadWriteCacheToCloud,
                        TimeSpan.FromMinutes(1)))
                    throw new Exception(
                        string.Format("Timeout waiting for write cache upload to finish for {0} {1}",
                            orgId, repId));

                // Flushing happens before DoFixForRepository reads the per-repository usage, so
                // the read comes after the flush.
                if (ServerPartialUsage.HasPartialUsage(orgId, repId))
                    usageMonitor.FlushUsage();

                return DoFixForRepository(
                    orgId, repId, dryRun, mStorageFiles,
                    mCleanupOrphanBlobs, usageMonitor, cleanupProgress);
            }
            finally
            {
                BackupMode.Leave(orgId, repId);
            }
        }

        static RepositoryResult DoFixForRepository(
            uint orgId,
            RepId repId,
            bool dryRun,
            StorageFiles storageFiles,
            ICleanupOrphanBlobsFromCloud cleanupOrphanBlobsFromCloud,
            OrganizationUsageMonitor usageMonitor,
            ICleanupOrphanProgress cleanupProgress)
        {
            // Only an entry with Active status for this repId is accepted. If none is found, the
            // method returns null and does nothing else.
            OrganizationUsagePerRepository organizationUsagePerRepository =
                UsagePerRepositoryFile.GetOrganizationUsage(orgId);

            RepositoryUsage repositoryUsageForRepId = organizationUsagePerRepository.RepositoryUsages.Find(
                usage => usage.RepId.Equals(repId) && usage.Status == (byte)RepositoryUsageStatus.Active);

            if (!repositoryUsageForRepId.RepId.Equals(repId))
                return null;

            // Collects the ids of revisions whose type is non-zero. The cleanup receives them
            // together with the dry-run flag, and it returns the byte count it confirms.
            IFindCondition<RevisionRow> condition = new FindByRevisionTypeCondition(
                type => type != 0);

            HashSet<int> revIds = RevisionQuery.FindRevisionIdsForCondition(
                orgId, repId, condition, storageFiles);

            ulong confirmedBytes = cleanupOrphanBlobsFromCloud.ForRepository(
                orgId, repId, revIds, dryRun, cleanupProgress);

            // A dry run or matching sizes return without touching usage. UsageModified is false in
            // both cases.
            if (dryRun || confirmedBytes == repositoryUsageForRepId.DataSize)
            {
                return new RepositoryResult
                {
                    ConfirmedDataSize = confirmedBytes,
                    StoredDataSize = repositoryUsageForRepId.DataSize,
                    UsageModified = false
                };
            }

            // Only the difference is applied, so the unsigned subtraction never underflows. For
            // example, stored 500 and confirmed 300 removes 200, while stored 300 and confirmed
            // 500 adds 200.
            if (repositoryUsageForRepId.DataSize > confirmedBytes)
            {
                ulong bytesToRemove = repositoryUsageForRepId.DataSize - confirmedBytes;
                ServerPartialUsage.RemoveDataBytes(orgId, repId, bytesToRemove);
            }
            else
            {
                ulong bytesToAdd = confirmedBytes - repositoryUsageForRepId.DataSize;
                ServerPartialUsage.AddDataBytes(orgId, repId, bytesToAdd);
            }

            // The correction is flushed right away. StoredDataSize in the result still reports the
            // size from before the correction.
            usageMonitor.FlushUsage();

            return new RepositoryResult
            {
                ConfirmedDataSize = confirmedBytes,
                StoredDataSize = repositoryUsageForRepId.DataSize,
                UsageModified = true
            };
        }

        /// <summary>
        /// Polls once per second until the repository has no pending upload requests, which gives
        /// roughly 60 checks for a one-minute timeout. It returns true as soon as none are pending
        /// and false once the timeout elapses.
        /// </summary>
        static bool TryWaitUntilWriteCacheUploaded(
            uint orgId,
            RepId repId,
            UploadWriteCacheToCloud uploadToCloud,
            TimeSpan timeout)
        {
            DateTime initialTime = DateTime.UtcNow;

            while (DateTime.UtcNow - initialTime < timeout)
            {
                if (!uploadToCloud.HasPendingRequestsForOrganizationAndRepository(orgId, repId))
                    return true;

                Thread.Sleep(timeout: TimeSpan.FromSeconds(1));
            }

            return false;
        }

        /// <summary>
        /// Holds the outcome for one repository: the bytes confirmed by the cleanup, the size
        /// recorded before any change, and whether usage was corrected.
        /// </summary>
        internal class RepositoryResult
        {
            internal ulong ConfirmedDataSize { get; init; }
            internal ulong StoredDataSize { get; init; }
            internal bool UsageModified { get; set; }
        }

        readonly StorageFiles mStorageFiles;
        readonly RepositoryTypeCache mRepositoryTypeCache;
        readonly UploadWriteCacheToCloud mUploadWriteCacheToCloud;
        readonly ICleanupOrphanBlobsFromCloud mCleanupOrphanBlobs;
        readonly BackupMode.IGetActiveCalls mGetActiveCalls;
        readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances;
    }
}
