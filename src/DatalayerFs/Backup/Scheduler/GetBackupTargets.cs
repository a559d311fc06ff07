/*
 * Gives the schedule builder backup targets read from storage, with each organization's repository
 * IDs coming from RepositoryQuery. ByOrgId and All give every organization whose repository list
 * loads one extra target whose RepId is BackupTargetIds.RepositoriesId. AllActiveSinceDate adds
 * that target only after at least one active repository. The methods differ in which organizations
 * and repositories they take: those from GetOrganizationsToBackup, all of them, or only
 * repositories written since a date. An organization or repository that cannot be read is logged
 * and skipped, and the rest go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Backup.Scheduler.Algorithm;
using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler
{
    internal class GetBackupTargets : BuildDailyBackupSchedule.IGetBackupTargets
    {
        static readonly ILog mLog = LogManager.GetLogger("BuildDailyBackupSchedule");

        readonly StorageFiles mStorageFiles;

        internal GetBackupTargets(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Keys are organization IDs from GetOrganizationsToBackup for the window. Each value holds
        /// that org's repositories with the RepositoriesId target last, even when the org has no
        /// repositories; orgs whose listing fails are left out.
        /// </summary>
        Dictionary<uint, List<BackupTarget>> BuildDailyBackupSchedule.IGetBackupTargets.ByOrgId(
            DateTime utcToday,
            int activityWindowSizeDays)
        {
            Dictionary<uint, List<BackupTarget>> result = new Dictionary<uint, List<BackupTarget>>();

            List<uint> orgsToBackup =
                GetOrganizationsToBackup.Get(utcToday, activityWindowSizeDays);

            foreach (uint orgId in orgsToBackup)
            {
                List<RepId> orgRepIds;

                if (!TryGetRepIdsForOrganization(orgId, mStorageFiles, out orgRepIds))
                {
                    mLog.ErrorFormat(
                        "Could not process schedule for organization with ID '{0}'", orgId);
                    continue;
                }

                orgRepIds.Add(Codice.CM.Server.ReadOnly.BackupTargetIds.RepositoriesId);

                List<BackupTarget> backupTargets = orgRepIds.Select(
                    repId => new BackupTarget() { OrgId = orgId, RepId = repId }).ToList();

                result.Add(orgId, backupTargets);
            }

            return result;
        }

        /// <summary>
        /// Same per-organization targets as ByOrgId but for every organization, flattened into one
        /// list, org by org.
        /// </summary>
        List<BackupTarget> BuildDailyBackupSchedule.IGetBackupTargets.All()
        {
            List<BackupTarget> result = new List<BackupTarget>();

            List<uint> orgIds = Codice.CM.Server.Organizations.Get().GetAllOrganizationIds();

            foreach (uint orgId in orgIds)
            {
                List<RepId> orgRepIds;

                if (!TryGetRepIdsForOrganization(orgId, mStorageFiles, out orgRepIds))
                {
                    mLog.ErrorFormat(
                        "Could not process schedule for organization with ID '{0}'", orgId);
                    continue;
                }

                orgRepIds.Add(Codice.CM.Server.ReadOnly.BackupTargetIds.RepositoriesId);

                result.AddRange(orgRepIds.Select(repId => new BackupTarget()
                {
                    OrgId = orgId,
                    RepId = repId
                }));
            }

            return result;
        }

        /// <summary>
        /// A repository's activity is the later of the write times of its object-ID file and its
        /// blob-index file, and it is kept when that is at or after utcDate. For example, times
        /// 10:00 and 12:00 with utcDate 11:00 give 12:00, so it is included.
        /// File.GetLastWriteTimeUtc returns an early fixed time for a missing file instead of
        /// throwing, so a missing file only lowers that maximum.
        /// </summary>
        List<BackupTarget> BuildDailyBackupSchedule.IGetBackupTargets.AllActiveSinceDate(DateTime utcDate)
        {
            List<BackupTarget> result = new List<BackupTarget>();

            List<uint> orgIds = Codice.CM.Server.Organizations.Get().GetAllOrganizationIds();

            foreach (uint orgId in orgIds)
            {
                List<RepId> orgRepIds;

                if (!TryGetRepIdsForOrganization(orgId, mStorageFiles, out orgRepIds))
                {
                    mLog.ErrorFormat(
                        "Could not process schedule for organization with ID '{0}'", orgId);
                    continue;
                }

                foreach (RepId repId in orgRepIds)
                {
                    string objectIdFile = mStorageFiles.Paths.GetRepositoryObjectIdFile(orgId, repId);
                    string indexFile = mStorageFiles.Paths.GetRepositoryBlobIndexFile(orgId, repId);

                    DateTime lastModifiedObjectIdFile;
                    DateTime lastModifiedIndexFile;

                    // Both timestamps must be read; if either read throws, the repository is
                    // skipped.
                    if (!TryGetLastWriteTimeUtc(objectIdFile, out lastModifiedObjectIdFile)
                        || !TryGetLastWriteTimeUtc(indexFile, out lastModifiedIndexFile))
                    {
                        mLog.ErrorFormat(
                            "Could not process schedule for repository '{0}', organization with ID '{1}'",
                            repId, orgId);
                        continue;
                    }

                    DateTime lastActivity =
                        lastModifiedObjectIdFile >= lastModifiedIndexFile ?
                        lastModifiedObjectIdFile : lastModifiedIndexFile;

                    if (lastActivity < utcDate)
                        continue;

                    mLog.DebugFormat(
                        "OrgId '{0}' RepId '{1}' has had activity since '{2}' (last write time: '{3}')",
                        orgId, repId, utcDate, lastActivity);

                    result.Add(new BackupTarget() { OrgId = orgId, RepId = repId });
                }

                // The last element belongs to this organization only if one of its repositories
                // was just added, so the RepositoriesId target is appended only for orgs with at
                // least one active repository.
                if (result.Count > 0 && result[result.Count - 1].OrgId == orgId)
                    result.Add(new BackupTarget() { OrgId = orgId, RepId = Codice.CM.Server.ReadOnly.BackupTargetIds.RepositoriesId });
            }

            return result;
        }

        /// <summary>
        /// Any exception from RepositoryQuery is logged and turned into false with an empty list,
        /// so callers never receive null.
        /// </summary>
        static bool TryGetRepIdsForOrganization(uint orgId, StorageFiles storageFiles, out List<RepId> result)
        {
            try
            {
                result = RepositoryQuery.GetRepIdList(orgId, null, storageFiles);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error retrieving repositories for org with ID '{0}': {1}",
                    orgId, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }

            result = new List<RepId>(0);

            return false;
        }

        /// <summary>
        /// On an exception this returns false with DateTime.MinValue, and callers skip the
        /// repository instead of comparing that value.
        /// </summary>
        static bool TryGetLastWriteTimeUtc(string filePath, out DateTime utcResult)
        {
            try
            {
                utcResult = File.GetLastWriteTimeUtc(filePath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error retrieving LastWriteTimeUtc from path '{0}': {1}",
                    filePath, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }

            utcResult = DateTime.MinValue;
            return false;
        }
    }
}
