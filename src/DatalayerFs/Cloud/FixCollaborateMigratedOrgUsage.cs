/*
 * Recomputes the stored data-size usage of each repository in an organization that holds a
 * Collaborate changeset mapping file. The last mapped changeset splits the file revisions into
 * those created up to the migration and those created after it. Earlier revisions count at a fixed
 * ratio of their recorded size, and later revisions are sized through GetSizeOnGoogle. Unless
 * dry-running, each repository is put in backup mode and any partial usage is flushed before its
 * usage entry is rewritten. Results, including failures, are gathered per repository instead of
 * aborting the organization.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.Usage;
using DatalayerFs.Caches;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Serializers;
using Codice.CM.Server.Cloud;

namespace DatalayerFs.Cloud
{
    // Fixes usage of all repositories that were migrated from Collaborate to Plastic.
    // For the file revisions created after the migration, the size is obtained
    // from Google Cloud Storage.
    // If all the revisions of the repository were migrated from Collaborate,
    // the usage is calculated only from the migrated revisions.
    internal class FixCollaborateMigratedOrgUsage
    {
        /// <summary>
        /// Keeps the collaborators shared by every repository fix; the active-call and
        /// running-instance helpers exist only to be handed to BackupMode.Enter.
        /// </summary>
        internal FixCollaborateMigratedOrgUsage(
            StorageFiles storageFiles,
            GetSizeOnGoogle getSizeOnGoogle,
            CollabBlobIndexCache collabBlobIndexCache)
        {
            mStorageFiles = storageFiles;
            mGetSizeOnGoogle = getSizeOnGoogle;
            mCollabBlobIndexCache = collabBlobIndexCache;
            mGetActiveCalls = new GetActiveCalls();
            mGetRunningInstances = new GetRunningInstances();
        }

        /// <summary>
        /// Walks every repository of the organization in turn and always returns one
        /// RepositoryResult per repository, whether it was fixed, skipped or failed.
        /// </summary>
        internal OrganizationResult FixForOrganization(
            uint orgId,
            bool dryRun,
            OrganizationUsageMonitor usageMonitor)
        {
            List<RepId> repIdList = RepositoryQuery.GetRepIdList(orgId, null, mStorageFiles);
            OrganizationResult organizationResult = new OrganizationResult(orgId);
            foreach (RepId repId in repIdList)
            {
                try
                {
                    // A dry run skips backup mode and flushing entirely, so it only reads data and
                    // reports the difference it would apply.
                    if (!dryRun)
                    {
                        BackupMode.Enter(orgId, repId, mGetActiveCalls, mGetRunningInstances);
                        try
                        {
                            // Pending partial usage is flushed before the recalculation so the
                            // usage file holds every recorded change when it is overwritten.
                            if (ServerPartialUsage.HasPartialUsage(orgId, repId))
                                usageMonitor.FlushUsage();
                        }
                        catch
                        {
                            // Backup mode was already entered here, so it is left before
                            // rethrowing; the outer catch then records the "Could not put
                            // repository in Backup mode" result.
                            BackupMode.Leave(orgId, repId);
                            throw;
                        }
                    }

                    try
                    {
                        organizationResult.Repositories.Add(
                            FixForRepository(orgId, repId, dryRun, mStorageFiles, mCollabBlobIndexCache, mGetSizeOnGoogle));
                    }
                    catch (System.Exception ex)
                    {
                        // A failing repository is reported with a zero difference and the loop
                        // goes on to the next one.
                        organizationResult.Repositories.Add(
                            new RepositoryResult
                            {
                                RepositoryId = repId,
                                DifferenceInBytes = 0,
                                UsageModified = false,
                                ResultDescription = "There was an error: " + ex.Message
                            });
                    }
                    finally
                    {
                        // Runs on success and on failure, so backup mode entered above is left
                        // once the fix ends.
                        if (!dryRun)
                            BackupMode.Leave(orgId, repId);
                    }
                }
                catch (System.Exception ex)
                {
                    // Reached when BackupMode.Enter or the flush throws; nothing was changed for
                    // this repository.
                    organizationResult.Repositories.Add(
                        new RepositoryResult
                        {
                            RepositoryId = repId,
                            DifferenceInBytes = 0,
                            UsageModified = false,
                            ResultDescription = "Could not put repository in Backup mode: " + ex.Message
                        });
                }
            }

            return organizationResult;
        }

        /// <summary>
        /// Chooses one of four outcomes: no mapping file (untouched), no migrated revisions
        /// (untouched), no revisions after the migration (sized from old revisions only), or new
        /// revisions as well (old plus sizes from Google).
        /// </summary>
        private static RepositoryResult FixForRepository(
            uint orgId,
            RepId repId,
            bool dryRun,
            StorageFiles storageFiles,
            CollabBlobIndexCache collabBlobIndexCache,
            GetSizeOnGoogle getSizeOnGoogle)
        {
            int migratedChangesetId = GetLastChangesetIdMigratedFromCollab(orgId, repId, storageFiles);
            // -1 covers a missing, empty or unparsable mapping file, so such repositories count as
            // not migrated.
            if (migratedChangesetId < 0)
            {
                return new RepositoryResult
                {
                    RepositoryId = repId,
                    UsageModified = false,
                    ResultDescription = "The repository was not migrated from Collaborate"
                };
            }

            List<RevisionRow> revisionsCreatedBeforeMigration = GetFileRevisionsCreatedInChangesetOrBefore(
                orgId, repId, migratedChangesetId, storageFiles);

            List<RevisionRow> revisionsMigratedFromCollaborateToPlastic = GetRevisionsMigratedFromCollaborateToPlastic(
                orgId, repId, revisionsCreatedBeforeMigration, collabBlobIndexCache);

            // An empty list means every earlier revision is still pending in the Collaborate blob
            // index, so no content has been brought over yet.
            if (revisionsMigratedFromCollaborateToPlastic.Count == 0)
            {
                return new RepositoryResult
                {
                    RepositoryId = repId,
                    UsageModified = false,
                    DifferenceInBytes = 0,
                    ResultDescription = "The repository has never been accessed"
                };
            }

            List<RevisionRow> revisionsCreatedAfterMigration = GetFileRevisionsCreatedAfterChangeset(
                orgId, repId, migratedChangesetId, storageFiles);

            if (revisionsCreatedAfterMigration.Count == 0)
            {
                return FixRepositoryWithNoNewContent(
                    orgId, repId, revisionsCreatedBeforeMigration, dryRun);
            }

            return FixRepositoryWithNewContent(
                orgId, repId, revisionsCreatedBeforeMigration, revisionsCreatedAfterMigration,
                dryRun, getSizeOnGoogle);
        }

        /// <summary>
        /// Example: two revisions of 1000 and 2000 bytes give 630 + 1260 = 1890 bytes, and a stored
        /// 2500 gives a difference of -610.
        /// </summary>
        private static RepositoryResult FixRepositoryWithNoNewContent(
            uint orgId,
            RepId repId,
            List<RevisionRow> revisionsCreatedBeforeMigration,
            bool dryRun)
        {
            ulong newDataSize = 0;
            foreach (RevisionRow revision in revisionsCreatedBeforeMigration)
                newDataSize += (ulong)(revision.Size * PLASTIC_COMPRESSION_RATIO);

            long differenceInBytes = 0;
            UsagePerRepositoryFile.SafeUpdateOrganizationUsage(
                orgId, usages => {
                    for (int i = 0; i < usages.RepositoryUsages.Count; ++i)
                    {
                        RepositoryUsage usage = usages.RepositoryUsages[i];
                        if (usage.RepId.Equals(repId))
                        {
                            // Unsigned subtraction wraps when the new size is smaller, and the
                            // cast back to long turns it into the signed difference, such as 100 -
                            // 150 giving -50.
                            differenceInBytes = (long)(newDataSize - usage.DataSize);
                            // Returns null instead of the modified usages, so on a dry run or an
                            // unchanged size nothing new is given back and only the difference is
                            // reported.
                            if (dryRun || differenceInBytes == 0)
                                return null;

                            usage.DataSize = newDataSize;
                            usages.RepositoryUsages[i] = usage;
                        }
                    }

                    // Also reached when no entry matches repId, in which case the usages go back
                    // unmodified.
                    return usages;
                });

            return new RepositoryResult
            {
                RepositoryId = repId,
                UsageModified = !dryRun,
                DifferenceInBytes = differenceInBytes,
                ResultDescription = "The repository has been accessed but does not have new content"
            };
        }

        /// <summary>
        /// Same as the no-new-content case, except that revisions past the migrated changeset add
        /// their size reported by GetSizeOnGoogle, uncompressed, to the total.
        /// </summary>
        private static RepositoryResult FixRepositoryWithNewContent(
            uint orgId,
            RepId repId,
            List<RevisionRow> revisionsCreatedBeforeMigration,
            List<RevisionRow> revisionsCreatedAfterMigration,
            bool dryRun,
            GetSizeOnGoogle getSizeOnGoogle)
        {
            ulong newDataSize = 0;
            foreach (RevisionRow revision in revisionsCreatedBeforeMigration)
                newDataSize += (ulong)(revision.Size * PLASTIC_COMPRESSION_RATIO);

            // The revision ids are widened to long because that is what GetTotalSizeForRevisions
            // takes.
            List<long> revIdsCreatedAfterMigration = revisionsCreatedAfterMigration
                .Select(revision => (long)revision.Id).ToList();

            ulong newDataSizeCreatedAfterMigration = getSizeOnGoogle.GetTotalSizeForRevisions(
                orgId, repId, revIdsCreatedAfterMigration);

            ulong totalNewDataSize = newDataSize + newDataSizeCreatedAfterMigration;

            long differenceInBytes = 0;
            UsagePerRepositoryFile.SafeUpdateOrganizationUsage(
                orgId, usages => {
                    for (int i = 0; i < usages.RepositoryUsages.Count; ++i)
                    {
                        RepositoryUsage usage = usages.RepositoryUsages[i];
                        if (usage.RepId.Equals(repId))
                        {
                            differenceInBytes = (long)(totalNewDataSize - usage.DataSize);
                            if (dryRun || differenceInBytes == 0)
                                return null;

                            usage.DataSize = totalNewDataSize;
                            usages.RepositoryUsages[i] = usage;
                            // Returns as soon as the matching entry is updated; if no entry
                            // matches, null is returned below.
                            return usages;
                        }
                    }

                    return null;
                });

            return new RepositoryResult
            {
                RepositoryId = repId,
                UsageModified = !dryRun,
                DifferenceInBytes = differenceInBytes,
                ResultDescription = "The repository has been accessed and has new content"
            };
        }

        /// <summary>
        /// The mapping file sits in the repository's own directory, and its last line gives the
        /// last changeset brought over from Collaborate.
        /// </summary>
        private static int GetLastChangesetIdMigratedFromCollab(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            string csetMappingFilePath = Path.Combine(storageFiles.Paths.GetRepositoryDirectory(orgId, repId),
                "cset.mapping.conf");
            return GetLastChangesetIdInMappingFile(csetMappingFilePath);
        }

        /// <summary>
        /// Reads lines until the end of the file or the first empty line and keeps the last one
        /// read. Example: lines "12:x" and "42:y" give 42. A missing file, no lines, no ':' or a
        /// non-numeric prefix all give -1.
        /// </summary>
        private static int GetLastChangesetIdInMappingFile(string csetMappingFilePath)
        {
            if (!System.IO.File.Exists(csetMappingFilePath))
                return -1;

            string lastMappingLine = string.Empty;
            using (FileStream fileStream = new FileStream(
                       csetMappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                string line = string.Empty;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    lastMappingLine = line;
            }

            if (string.IsNullOrEmpty(lastMappingLine))
                return -1;

            int separatorIndex = lastMappingLine.IndexOf(':');
            if (separatorIndex < 0)
                return -1;

            if (!int.TryParse(lastMappingLine.Substring(0, separatorIndex), out int lastChangesetId))
                return -1;

            return lastChangesetId;
        }

        /// <summary>
        /// Scans the repository's revisions data file for file revisions whose changeset is in
        /// 1..changesetId; changeset ids of 0 or less are excluded.
        /// </summary>
        private static List<RevisionRow> GetFileRevisionsCreatedInChangesetOrBefore(
            uint orgId, RepId repId, int changesetId, StorageFiles storageFiles)
        {
            FindFileRevisionByChangesetIdEqualOrLower findMatch =
                new FindFileRevisionByChangesetIdEqualOrLower(changesetId);

            return RevisionReader.Read(
                findMatch,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
        }

        /// <summary>
        /// The complement of the scan above for the same changeset, except that it has no lower
        /// bound of 1.
        /// </summary>
        private static List<RevisionRow> GetFileRevisionsCreatedAfterChangeset(
            uint orgId, RepId repId, int changesetId, StorageFiles storageFiles)
        {
            FindFileRevisionByChangesetIdGreater findMatch =
                new FindFileRevisionByChangesetIdGreater(changesetId);

            return RevisionReader.Read(
                findMatch,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
        }

        /// <summary>
        /// Keeps only the revisions whose blobs are no longer pending in the Collaborate blob
        /// index. An empty index means nothing is pending, so the list is returned as it is.
        /// </summary>
        private static List<RevisionRow> GetRevisionsMigratedFromCollaborateToPlastic(
            uint orgId,
            RepId repId,
            List<RevisionRow> revisions,
            CollabBlobIndexCache collabBlobIndexCache)
        {
            CollabBlobIndexCache.RepositoryIndex repCollabBlobIndex = collabBlobIndexCache.GetRepositoryCache(
                orgId, repId);

            if (repCollabBlobIndex.IsEmpty())
                return revisions;

            // A HashSet keeps each lookup in the Where filter constant-time for large revision
            // lists.
            HashSet<int> pendingRevisionIds = new HashSet<int>(repCollabBlobIndex.GetAllRevisionIds());

            return revisions.Where(r => !pendingRevisionIds.Contains(r.Id)).ToList();
        }

        /// <summary>
        /// DifferenceInBytes is the new size minus the stored size, so a positive value means the
        /// usage grew.
        /// </summary>
        internal class RepositoryResult
        {
            public RepId RepositoryId { get; init; }
            public string ResultDescription { get; init; }
            public bool UsageModified { get; init; }
            public long DifferenceInBytes { get; init; }
        }

        internal class OrganizationResult
        {
            public OrganizationResult(uint orgId)
            {
                OrganizationId = orgId;
                Repositories = new List<RepositoryResult>();
            }

            public uint OrganizationId { get; init; }
            public List<RepositoryResult> Repositories { get; init; }
        }

        private class FindFileRevisionByChangesetIdEqualOrLower : IFindCondition<RevisionRow>
        {
            internal FindFileRevisionByChangesetIdEqualOrLower(int csetId)
            {
                mCsetId = csetId;
            }

            /// <summary>
            /// Matches only revisions typed as text or binary with a changeset in 1..mCsetId.
            /// </summary>
            public bool Matches(ref RevisionRow current)
            {
                return current.ChangesetId > 0 &&
                       current.ChangesetId <= mCsetId &&
                       (current.Type == TYPE_BINARY || current.Type == TYPE_TEXT);
            }

            readonly int mCsetId;

            const byte TYPE_BINARY = 2;
            const byte TYPE_TEXT = 1;
        }

        private class FindFileRevisionByChangesetIdGreater : IFindCondition<RevisionRow>
        {
            internal FindFileRevisionByChangesetIdGreater(int csetId)
            {
                mCsetId = csetId;
            }

            /// <summary>
            /// Matches text or binary revisions with a changeset strictly greater than mCsetId.
            /// </summary>
            public bool Matches(ref RevisionRow current)
            {
                return current.ChangesetId > mCsetId &&
                       (current.Type == TYPE_BINARY || current.Type == TYPE_TXT);
            }

            readonly int mCsetId;

            const byte TYPE_BINARY = 2;
            const byte TYPE_TXT = 1;
        }

        /// <summary>
        /// Applied only to revision sizes up to the migrated changeset: 1,000,000 bytes count as
        /// 630,000.
        /// </summary>
        const double PLASTIC_COMPRESSION_RATIO = 0.63;

        private readonly StorageFiles mStorageFiles;
        private readonly GetSizeOnGoogle mGetSizeOnGoogle;
        private readonly CollabBlobIndexCache mCollabBlobIndexCache;
        private readonly Codice.CM.Server.ReadOnly.BackupMode.IGetActiveCalls mGetActiveCalls;
        private readonly Codice.CM.Server.WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances;
    }
}
