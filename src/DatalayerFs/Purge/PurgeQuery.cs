/*
 * Answers purge queries for an organization by reading the purges, purge file types, purge
 * revisions and purge paths files that StorageFiles locates for each organization id. Each query
 * starts from the purge row. It then resolves owners through the seid cache, repository names
 * through RepositoryQuery and extension offsets through the purge extension cache. History and
 * report queries group per-revision rows by purge, extension offset and path, summing revision
 * counts and storage sizes at each level. Report queries pick either a stats-only path or a
 * per-revision path that joins changeset details, depending on the option flags.
 */
using Codice.CM.Common;
using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using Codice.CM.Common.Purge;
using Codice.CM.Server.Purge;
using Codice.LogWrapper;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Frozen;

namespace DatalayerFs.Purge
{
    /// <summary>
    /// Implements the purge query interface explicitly, so its query methods are reachable only
    /// through that interface; GetPurgedRevisions is the one internal static entry point and needs
    /// no instance.
    /// </summary>
    internal class PurgeQuery : Codice.CM.Data.IPurgeQuery
    {
        internal PurgeQuery(
            StorageFiles storageFiles,
            PurgeExtensionCache purgeExtensionCache,
            BlobIndexCache blobIndexCache,
            SeidCache seidCache)
        {
            mStorageFiles = storageFiles;

            mPurgeExtensionCache = purgeExtensionCache;
            mBlobIndexCache = blobIndexCache;
            mSeidCache = seidCache;

            // Built once from the same storage files, then handed to the changeset lookup whenever
            // a report includes revisions.
            mBranchNameProvider = new BranchNameProvider(storageFiles);
        }

        /// <summary>
        /// Returns null when the purge id is not in the organization's purges file; otherwise only
        /// id, repository, status and owner are filled.
        /// </summary>
        PurgeBasicInfo Codice.CM.Data.IPurgeQuery.GetPurgeBasicInfo(uint orgId, Guid purgeId)
        {
            PurgeRow lPurgeRow = PurgeReader.Read(
                purgeId,
                mStorageFiles.GetPurgesFile(orgId));

            // An empty row is how the reader signals that no purge with this id was found.
            if (PurgeRow.IsEmpty(ref lPurgeRow))
                return null;

            var result = new PurgeBasicInfo();
            result.Id = purgeId;
            result.RepId = new Codice.CM.Common.RepId(lPurgeRow.RepId, lPurgeRow.RepModuleId);
            // Status is stored as a byte in the row and cast straight to the enum; every builder
            // below does the same.
            result.Status = (PurgeStatus)lPurgeRow.Status;
            result.Owner = mSeidCache.GetRepositoriesSeid(orgId, lPurgeRow.OwnerId);
            return result;
        }

        /// <summary>
        /// Counts purges in the organization's purges file; no other file is read.
        /// </summary>
        int Codice.CM.Data.IPurgeQuery.GetPurgeCount(uint orgId)
        {
            return PurgeReader.CountPurges(
                mStorageFiles.GetPurgesFile(orgId));
        }

        /// <summary>
        /// Returns one page of purge history, where startIndex, limit and sort select and order the
        /// rows. The file type and revision files are then read only for the purges in that page.
        /// </summary>
        List<PurgeHistoryEntry> Codice.CM.Data.IPurgeQuery.GetPurgeHistory(
            uint orgId,
            int startIndex,
            int limit,
            OrderType sort,
            PurgeHistoryOptions options)
        {
            List<PurgeRow> lPurgeRows = PurgeReader.ReadPurges(
                startIndex,
                limit,
                sort,
                mStorageFiles.GetPurgesFile(orgId));

            // An empty page returns at once and skips the file type and revision reads.
            if (lPurgeRows.Count == 0)
                return new List<PurgeHistoryEntry>(0);

            // The id-and-status option leaves owner, timestamps and file types unset and gives an
            // empty repository name, so nothing beyond the purges file is read.
            if (options.HasFlag(PurgeHistoryOptions.ReturnOnlyIdAndStatusFields))
                return BuildPurgesHistoryOnlyWithIdAndStatusFields(lPurgeRows);

            // File types for every purge on the page are gathered in one pass over the file type
            // and revision files, keyed by purge id, before the entries are built.
            return BuildPurgesHistory(
                orgId,
                lPurgeRows,
                GetHistoryFileTypesForPurgeIds(
                    orgId,
                    GetIsCompletedByPurgeId(lPurgeRows),
                    mPurgeExtensionCache.GetOrganizationCache(orgId),
                    mStorageFiles),
                mSeidCache.GetRepositoriesCache(orgId),
                mStorageFiles);
        }

        /// <summary>
        /// Returns null when the purge is unknown, or when revisions are requested for a repository
        /// whose name can no longer be resolved.
        /// </summary>
        PurgeReport Codice.CM.Data.IPurgeQuery.GetPurgeReport(
            uint orgId,
            Guid purgeId,
            PurgeReportOptions options)
        {
            PurgeRow lPurgeRow = PurgeReader.Read(
                purgeId,
                mStorageFiles.GetPurgesFile(orgId));

            if (PurgeRow.IsEmpty(ref lPurgeRow))
                return null;

            Codice.CM.Common.RepId lRepId = new(lPurgeRow.RepId, lPurgeRow.RepModuleId);

            string lRepositoryName = RepositoryQuery.GetRepositoryNameByRepId(
                orgId,
                lRepId,
                mStorageFiles);

            PurgeReport result = new();
            result.Id = purgeId;
            result.Owner = mSeidCache.GetRepositoriesSeid(orgId, lPurgeRow.OwnerId);
            result.Status = (PurgeStatus)lPurgeRow.Status;
            // Only a completed purge gets a finish time; any other status gets DateTime.MinValue
            // even if an end tick count is stored.
            result.FinishedUtcTimeStamp =
                result.Status == PurgeStatus.PurgeCompleted ? new DateTime(lPurgeRow.EndTimeStamp, DateTimeKind.Utc) : DateTime.MinValue;
            // When the name lookup returns null, the report still gets a name built from the
            // repository id with a deleted_rep_ prefix.
            result.RepositoryName = lRepositoryName ?? $"deleted_rep_{lRepId}";

            // Without IncludeItems, per-extension totals come from aggregated revision stats, and
            // no paths or changesets are read.
            if (!options.HasFlag(PurgeReportOptions.IncludeItems))
            {
                result.FileTypes = GetReportFileTypesWithoutItems(
                    orgId,
                    purgeId,
                    lPurgeRow.Status == (byte)PurgeStatus.PurgeCompleted,
                    mPurgeExtensionCache.GetOrganizationCache(orgId),
                    mStorageFiles);

                return result;
            }

            // Revisions need changeset details from the repository, so a request for them on a
            // repository with no resolvable name yields null rather than a partial report.
            if (lRepositoryName == null && options.HasFlag(PurgeReportOptions.IncludeRevisions))
                return null;

            // The completed flag becomes lookOnlyForPurgedRevisions. For a completed purge only
            // revisions flagged purged count. For any other status every revision recorded for the
            // purge counts.
            Dictionary<uint, List<PurgeReport.Item>> lItemsByExtensionOffset = options.HasFlag(PurgeReportOptions.IncludeRevisions)
                ? GetReportItemsByExtensionOffset(
                    orgId,
                    lRepId,
                    purgeId,
                    lPurgeRow.Status == (byte)PurgeStatus.PurgeCompleted,
                    mStorageFiles,
                    mSeidCache,
                    mBlobIndexCache,
                    mBranchNameProvider)
                : GetReportItemsWithoutRevisionsByExtensionOffset(
                    orgId,
                    purgeId,
                    lPurgeRow.Status == (byte)PurgeStatus.PurgeCompleted,
                    mStorageFiles);

            // Entries come from the purge's file type rows, so items grouped under an extension
            // offset with no file type row do not appear in the report.
            result.FileTypes = GetReportFileTypes(
                orgId,
                purgeId,
                lItemsByExtensionOffset,
                mPurgeExtensionCache.GetOrganizationCache(orgId),
                mStorageFiles);

            return result;
        }

        /// <summary>
        /// Collects the ids of revisions purged from one repository in two steps. First it reads
        /// the completed purges of that repository, then the revisions of those purges that are
        /// flagged purged.
        /// </summary>
        internal static HashSet<int> GetPurgedRevisions(
            uint orgId,
            Codice.CM.Common.RepId repId,
            StorageFiles storageFiles)
        {
            List<PurgeRow> lPurgeRows = PurgeReader.ReadAll(
                new FindPurgeCompletedByRepId(repId),
                storageFiles.GetPurgesFile(orgId));

            return PurgeRevisionReader.ReadAllRevisionIds(
                new FindPurgeRevisionByPurgeIdsAndPurged(GetPurgeIds(lPurgeRows)),
                storageFiles.GetPurgeRevisionsFile(orgId));
        }

        /// <summary>
        /// Builds one light entry per row, keeping the page's order.
        /// </summary>
        static List<PurgeHistoryEntry> BuildPurgesHistoryOnlyWithIdAndStatusFields(
            List<PurgeRow> purges)
        {
            List<PurgeHistoryEntry> lResult = new(purges.Count);

            for (int i = 0; i < purges.Count; i++)
            {
                PurgeRow lPurgeRow = purges[i];

                var lElement = new PurgeHistoryEntry();
                lElement.Id = PurgeRow.GetId(ref lPurgeRow);
                lElement.Status = (PurgeStatus)lPurgeRow.Status;
                lElement.RepositoryName = string.Empty;
                lResult.Add(lElement);
            }

            return lResult;
        }

        /// <summary>
        /// Builds full entries in the page's order and attaches the precomputed file types by purge
        /// id. The owner comes straight from the organization's seid cache. The lookup's return
        /// value is ignored, so a missing owner leaves whatever the cache assigns on a miss and
        /// does not stop the entry.
        /// </summary>
        static List<PurgeHistoryEntry> BuildPurgesHistory(
            uint orgId,
            List<PurgeRow> purges,
            Dictionary<Guid, List<PurgeHistoryEntry.FileType>> histFileTypesByPurgeId,
            ThreadSafeBidirectionalCache<int, SEID> orgSeidCache,
            StorageFiles storageFiles)
        {
            List<PurgeHistoryEntry> lResult = new(purges.Count);

            for (int i = 0; i < purges.Count; i++)
            {
                PurgeRow lPurgeRow = purges[i];

                var lElement = new PurgeHistoryEntry();
                lElement.Id = PurgeRow.GetId(ref lPurgeRow);
                lElement.Status = (PurgeStatus)lPurgeRow.Status;
                orgSeidCache.TryGetDirect(lPurgeRow.OwnerId, out lElement.Owner);



                Codice.CM.Common.RepId lRepId = new(
                    lPurgeRow.RepId,
                    lPurgeRow.RepModuleId);

                // The repository name is resolved for each entry, so a page of n purges makes n
                // name lookups. An unresolved name falls back to deleted_rep_ plus the id.
                lElement.RepositoryName = RepositoryQuery.GetRepositoryNameByRepId(
                    orgId,
                    lRepId,
                    storageFiles) ?? $"deleted_rep_{lRepId}";

                // Each stored tick count becomes a UTC DateTime, and zero maps to
                // DateTime.MinValue. The same rule applies to calculation, start and end, so
                // callers test one sentinel for all three.
                lElement.CalculationUtcTimeStamp = lPurgeRow.CalculationTimeStamp == 0
                    ? DateTime.MinValue : new DateTime(lPurgeRow.CalculationTimeStamp, DateTimeKind.Utc);

                lElement.StartUtcTimeStamp = lPurgeRow.StartTimeStamp == 0
                    ? DateTime.MinValue : new DateTime(lPurgeRow.StartTimeStamp, DateTimeKind.Utc);

                lElement.EndUtcTimeStamp = lPurgeRow.EndTimeStamp == 0
                    ? DateTime.MinValue : new DateTime(lPurgeRow.EndTimeStamp, DateTimeKind.Utc);

                // A purge with no file type rows gets null FileTypes, because TryGetValue assigns
                // the default on a miss.
                histFileTypesByPurgeId.TryGetValue(lElement.Id, out lElement.FileTypes);

                lResult.Add(lElement);
            }

            return lResult;
        }

        /// <summary>
        /// Reads file type rows and revision stats for a whole set of purges in two passes and
        /// joins them in memory. The map's keys select the file type rows. The map itself, with
        /// each purge's completion flag, goes to the revision filter, so completed and incomplete
        /// purges can be counted under different rules.
        /// </summary>
        static Dictionary<Guid, List<PurgeHistoryEntry.FileType>> GetHistoryFileTypesForPurgeIds(
            uint orgId,
            Dictionary<Guid, bool> isCompletedByPurgeId,
            ThreadSafeBidirectionalCache<string, uint> orgExtensionsCache,
            StorageFiles storageFiles)
        {
            List<PurgeFileTypeRow> lPurgeFileTypeRows = PurgeFileTypeReader.ReadAll(
                new FindPurgeFileTypeByPurgeIds(
                    new HashSet<Guid>(isCompletedByPurgeId.Keys)),
                storageFiles.GetPurgeFileTypesFile(orgId));

            // Stats are keyed by purge id and extension offset, the same key built for each file
            // type row in the join below.
            Dictionary<PurgeRevisionReader.FileTypeKey, PurgeRevisionReader.Stats> lPurgeRevisionStatsByFileTypeWide =
                PurgeRevisionReader.ReadFileTypeStats(
                    new FindPurgeRevisionByCompleteAndIncompletePurgeIds(
                        isCompletedByPurgeId),
                    storageFiles.GetPurgeRevisionsFile(orgId));


            // convert to a form that's easier to manipulate
            Dictionary<Guid, List<PurgeHistoryEntry.FileType>> lFileTypesByPurgeId = [];
            for (int i = 0; i < lPurgeFileTypeRows.Count; i++)
            {
                PurgeFileTypeRow lPurgeFileTypeRow = lPurgeFileTypeRows[i];
                Guid lPurgeId = PurgeFileTypeRow.GetPurgeId(ref lPurgeFileTypeRow);

                PurgeHistoryEntry.FileType lItem = new();

                // Each purge's list is created the first time one of its file type rows appears,
                // and rows keep the order they were read in.
                if (!lFileTypesByPurgeId.TryGetValue(lPurgeId, out List<PurgeHistoryEntry.FileType> list))
                {
                    list = [];
                    lFileTypesByPurgeId[lPurgeId] = list; // Update the dictionary
                }

                list.Add(lItem);

                // An offset missing from the extension cache is logged and reported with an empty
                // extension, so one unknown offset does not fail the whole page.
                if (!orgExtensionsCache.TryGetReverse(
                        lPurgeFileTypeRow.ExtensionOffset,
                        out lItem.Extension))
                {
                    mLog.ErrorFormat(
                        "Missing extension with offset {0} for organization {1}.",
                        lPurgeFileTypeRow.ExtensionOffset,
                        orgId);

                    lItem.Extension = string.Empty;
                }

                // A file type row with no matching stats reports zero revisions and zero bytes.
                // Example: purge P has file type rows for offsets 3 and 7 but stats only for (P,
                // 3); offset 3 gets its counts and offset 7 gets 0 and 0.
                if (lPurgeRevisionStatsByFileTypeWide.TryGetValue(
                        new PurgeRevisionReader.FileTypeKey(
                            lPurgeId, lPurgeFileTypeRow.ExtensionOffset),
                        out PurgeRevisionReader.Stats lPurgeRevisionStat))
                {
                    lItem.NumRevisions = lPurgeRevisionStat.NumRevisions;
                    lItem.StorageSizeInBytes = lPurgeRevisionStat.StorageSizeInBytes;
                }
                else
                {
                    lItem.NumRevisions = 0;
                    lItem.StorageSizeInBytes = 0;
                }
            }

            return lFileTypesByPurgeId;
        }

        /// <summary>
        /// Builds report file types for one purge from aggregated stats alone. When
        /// lookOnlyForPurgedRevisions is true, the stats cover only revisions flagged purged. Only
        /// file type rows produce entries, and Items stays unset.
        /// </summary>
        static List<PurgeReport.FileType> GetReportFileTypesWithoutItems(
            uint orgId,
            Guid purgeId,
            bool lookOnlyForPurgedRevisions,
            ThreadSafeBidirectionalCache<string, uint> orgExtensionsCache,
            StorageFiles storageFiles)
        {
            List<PurgeFileTypeRow> lPurgeFileTypeRows = PurgeFileTypeReader.ReadAll(
                new FindPurgeFileTypeByPurgeId(purgeId),
                storageFiles.GetPurgeFileTypesFile(orgId));

            IFindCondition<PurgeRevisionRow> lFindPurgeRevision;

            if (!lookOnlyForPurgedRevisions)
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeId(purgeId);
            }
            else
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeIdAndIsPurged(purgeId, true);
            }

            Dictionary<PurgeRevisionReader.FileTypeKey, PurgeRevisionReader.Stats> lPurgeRevisionStatsByFileType =
                PurgeRevisionReader.ReadFileTypeStats(
                    lFindPurgeRevision,
                    storageFiles.GetPurgeRevisionsFile(orgId));

            List<PurgeReport.FileType> result = new();

            for (int i = 0; i < lPurgeFileTypeRows.Count; i++)
            {
                PurgeFileTypeRow lPurgeFileTypeRow = lPurgeFileTypeRows[i];

                PurgeReport.FileType fileType = new();
                result.Add(fileType);

                // An unknown offset is logged and given an empty extension instead of failing the
                // report.
                if (!orgExtensionsCache.TryGetReverse(
                        lPurgeFileTypeRow.ExtensionOffset,
                        out fileType.Extension))
                {
                    mLog.ErrorFormat(
                        "Missing extension with offset {0} for organization {1}.",
                        lPurgeFileTypeRow.ExtensionOffset,
                        orgId);

                    fileType.Extension = string.Empty;
                }

                if (lPurgeRevisionStatsByFileType.TryGetValue(
                        new PurgeRevisionReader.FileTypeKey(
                            purgeId, lPurgeFileTypeRow.ExtensionOffset),
                        out PurgeRevisionReader.Stats lPurgeRevisionStat))
                {
                    fileType.NumRevisions = lPurgeRevisionStat.NumRevisions;
                    fileType.StorageSizeInBytes = lPurgeRevisionStat.StorageSizeInBytes;
                }
                else
                {
                    fileType.NumRevisions = 0;
                    fileType.StorageSizeInBytes = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs each file type row with the items grouped under its extension offset and derives
        /// the totals by summing those items. Example: items of 2 revisions/150 bytes and 1
        /// revision/7 bytes under offset 3 give a file type with 3 revisions and 157 bytes.
        /// </summary>
        static List<PurgeReport.FileType> GetReportFileTypes(
            uint orgId,
            Guid purgeId,
            Dictionary<uint, List<PurgeReport.Item>> itemsByExtensionOffset,
            ThreadSafeBidirectionalCache<string, uint> orgExtensionsCache,
            StorageFiles storageFiles)
        {
            List<PurgeFileTypeRow> lPurgeFileTypeRows = PurgeFileTypeReader.ReadAll(
                new FindPurgeFileTypeByPurgeId(purgeId),
                storageFiles.GetPurgeFileTypesFile(orgId));

            List<PurgeReport.FileType> lFileTypes = new(lPurgeFileTypeRows.Count);

            foreach (PurgeFileTypeRow lPurgeFileTypeRow in lPurgeFileTypeRows)
            {
                var fileType = new PurgeReport.FileType();
                lFileTypes.Add(fileType);

                if (!orgExtensionsCache.TryGetReverse(
                        lPurgeFileTypeRow.ExtensionOffset,
                        out fileType.Extension))
                {
                    mLog.ErrorFormat(
                        "Missing extension with offset {0} for organization {1}.",
                        lPurgeFileTypeRow.ExtensionOffset,
                        orgId);

                    fileType.Extension = string.Empty;
                }

                // With no items for the offset, Items is replaced by an empty list in place of the
                // null left by the failed lookup, so callers can always iterate it.
                if (!itemsByExtensionOffset.TryGetValue(lPurgeFileTypeRow.ExtensionOffset, out fileType.Items))
                {
                    fileType.NumRevisions = 0;
                    fileType.StorageSizeInBytes = 0;
                    fileType.Items = new List<PurgeReport.Item>(0);
                }
                else
                {
                    fileType.NumRevisions = fileType.Items.Sum(i => i.NumRevisions);
                    fileType.StorageSizeInBytes = fileType.Items.Sum(i => i.StorageSizeInBytes);
                }
            }

            return lFileTypes;
        }

        /// <summary>
        /// Builds items with per-revision detail. It reads the matching revision rows and resolves
        /// their path offsets and changeset numbers in one batch each. It then groups revisions by
        /// path offset and groups the resulting items by extension offset.
        /// </summary>
        static Dictionary<uint, List<PurgeReport.Item>> GetReportItemsByExtensionOffset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Guid purgeId,
            bool lookOnlyForPurgedRevisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            BranchNameProvider branchNameProvider)
        {
            IFindCondition<PurgeRevisionRow> lFindPurgeRevision;

            if (!lookOnlyForPurgedRevisions)
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeId(purgeId);
            }
            else
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeIdAndIsPurged(purgeId, true);
            }

            List<PurgeRevisionRow> lPurgeRevisionRows = PurgeRevisionReader.ReadAll(
                lFindPurgeRevision,
                storageFiles.GetPurgeRevisionsFile(orgId));

            // Paths and changesets are fetched once for the distinct values across all rows, not
            // once per row.
            Dictionary<long, string> lPathsByOffset = NameReader.ReadNamesDictionary(
                lPurgeRevisionRows.Select(r => r.PathOffset).ToHashSet(),
                storageFiles.GetPurgePathsFile(orgId));

            Dictionary<int, Codice.CM.Common.ChangesetExtendedInfo> lChangesetsByNumber =
                ChangesetQuery.FindExtendedChangesetsByNumber(
                    orgId,
                    repId,
                    lPurgeRevisionRows.Select(r => r.ChangesetId).ToHashSet(),
                    storageFiles,
                    seidCache,
                    blobIndexCache,
                    branchNameProvider);

            Dictionary<long, PurgeReport.Item> lItemsByPathOffset = new();
            Dictionary<uint, List<PurgeReport.Item>> lItemsByExtensionOffset = new();

            foreach (PurgeRevisionRow lPurgeRevisionRow in lPurgeRevisionRows)
            {
                PurgeReport.Revision lRevision = new();

                lRevision.Id = lPurgeRevisionRow.RevisionId;
                lRevision.ChangesetId = lPurgeRevisionRow.ChangesetId;
                lRevision.StorageSizeInBytes = lPurgeRevisionRow.StorageSize;

                // A row whose changeset number is not found is dropped entirely and adds no
                // revision, item, size or count to the report.
                if (lChangesetsByNumber.TryGetValue(
                    lPurgeRevisionRow.ChangesetId, out Codice.CM.Common.ChangesetExtendedInfo lChangeset))
                {
                    lRevision.Comment = lChangeset.Comment;
                    lRevision.CreationUtcTimeStamp = lChangeset.UtcTimeStamp;
                    lRevision.BranchName = lChangeset.BranchName;
                    lRevision.Owner = lChangeset.Owner;

                    // Rows sharing a path offset accumulate into one item. Example: rows (path 10,
                    // 100 bytes), (path 10, 50 bytes) and (path 20, 7 bytes) give item 10 with 2
                    // revisions/150 bytes and item 20 with 1 revision/7 bytes.
                    if (lItemsByPathOffset.TryGetValue(
                            lPurgeRevisionRow.PathOffset, out PurgeReport.Item lItem))
                    {
                        lItem.StorageSizeInBytes += lPurgeRevisionRow.StorageSize;
                        lItem.NumRevisions++;

                        lItem.Revisions.Add(lRevision);
                    }
                    else
                    {
                        // The item's extension group comes from the first row seen for its path.
                        // Later rows with the same path join this item whatever their extension
                        // offset.
                        lItem = new PurgeReport.Item();
                        lItemsByPathOffset[lPurgeRevisionRow.PathOffset] = lItem;

                        lItem.NumRevisions = 1;
                        lItem.StorageSizeInBytes = lPurgeRevisionRow.StorageSize;
                        lItem.Revisions = new List<PurgeReport.Revision>();

                        lItem.Revisions.Add(lRevision);

                        // A path offset missing from the paths file is logged and left as an empty
                        // path, so the item is still reported.
                        if (!lPathsByOffset.TryGetValue(
                                lPurgeRevisionRow.PathOffset, out lItem.Path))
                        {
                            mLog.ErrorFormat(
                                "Missing path with offset {0} from purge {1} for organization {2}.",
                                lPurgeRevisionRow.PathOffset, purgeId, orgId);

                            lItem.Path = string.Empty;
                        }

                        if (!lItemsByExtensionOffset.TryGetValue(
                                lPurgeRevisionRow.ExtensionOffset,
                                out List<PurgeReport.Item> itemsForExtension))
                        {
                            itemsForExtension = new List<PurgeReport.Item>();

                            lItemsByExtensionOffset[lPurgeRevisionRow.ExtensionOffset] =
                                itemsForExtension;
                        }

                        itemsForExtension.Add(lItem);
                    }
                }
            }

            return lItemsByExtensionOffset;
        }

        /// <summary>
        /// Groups items the same way, but from per-extension, per-path stats computed by the
        /// reader. No revision rows or changesets are loaded, so items carry only counts, sizes and
        /// paths, and Revisions stays unset.
        /// </summary>
        static Dictionary<uint, List<PurgeReport.Item>> GetReportItemsWithoutRevisionsByExtensionOffset(
            uint orgId, Guid purgeId, bool lookOnlyForPurgedRevisions, StorageFiles storageFiles)
        {
            IFindCondition<PurgeRevisionRow> lFindPurgeRevision;

            if (!lookOnlyForPurgedRevisions)
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeId(purgeId);
            }
            else
            {
                lFindPurgeRevision = new FindPurgeRevisionByPurgeIdAndIsPurged(purgeId, true);
            }

            Dictionary<PurgeRevisionReader.ItemKey, PurgeRevisionReader.Stats> lItemStats =
                PurgeRevisionReader.ReadItemStats(
                    lFindPurgeRevision,
                    storageFiles.GetPurgeRevisionsFile(orgId));

            Dictionary<long, string> lPathsByOffset = NameReader.ReadNamesDictionary(
                lItemStats.Keys.Select(k => k.PathOffset).ToHashSet(),
                storageFiles.GetPurgePathsFile(orgId));

            Dictionary<uint, List<PurgeReport.Item>> lItemsByExtensionOffset = new();

            // Each stats key becomes exactly one item under its extension offset; item order
            // follows the dictionary's enumeration.
            foreach (var (lItemKey, lItemStat) in lItemStats)
            {
                if (!lItemsByExtensionOffset.TryGetValue(
                        lItemKey.ExtensionOffset, out List<PurgeReport.Item> items))
                {
                    items = new List<PurgeReport.Item>();
                    lItemsByExtensionOffset[lItemKey.ExtensionOffset] = items;
                }

                var lItem = new PurgeReport.Item();

                lItem.NumRevisions = lItemStat.NumRevisions;
                lItem.StorageSizeInBytes = lItemStat.StorageSizeInBytes;

                if (!lPathsByOffset.TryGetValue(lItemKey.PathOffset, out lItem.Path))
                {
                    mLog.ErrorFormat(
                        "Missing path with offset {0} from purge {1} for organization {2}.",
                        lItemKey.PathOffset, purgeId, orgId);

                    lItem.Path = string.Empty;
                }

                items.Add(lItem);
            }

            return lItemsByExtensionOffset;
        }

        /// <summary>
        /// Converts each row's raw purge id field into a Guid. Duplicate ids collapse into one set
        /// entry.
        /// </summary>
        static unsafe HashSet<Guid> GetPurgeIds(List<PurgeRow> purges)
        {
            HashSet<Guid> result = new(purges.Count);
            for (int i = 0; i < purges.Count; i++)
            {
                PurgeRow lPurgeRow = purges[i];
                result.Add(ReadGuid.FromRowField(lPurgeRow.PurgeId));
            }

            return result;
        }

        /// <summary>
        /// Maps each purge id to whether its status is completed. If an id repeats, the later row
        /// wins because the indexer overwrites.
        /// </summary>
        static unsafe Dictionary<Guid, bool> GetIsCompletedByPurgeId(List<PurgeRow> purges)
        {
            Dictionary<Guid, bool> result = new(purges.Count);
            for (int i = 0; i < purges.Count; i++)
            {
                PurgeRow lPurgeRow = purges[i];
                result[
                    ReadGuid.FromRowField(lPurgeRow.PurgeId)] =
                        lPurgeRow.Status == (byte)PurgeStatus.PurgeCompleted;
            }

            return result;
        }

        /// <summary>
        /// Locates each organization's purges, file types, revisions and paths files; every query
        /// resolves its files through this.
        /// </summary>
        readonly StorageFiles mStorageFiles;

        /// <summary>
        /// Translates extension offsets back to extension strings, shared across all queries on
        /// this instance.
        /// </summary>
        readonly PurgeExtensionCache mPurgeExtensionCache;
        readonly BlobIndexCache mBlobIndexCache;
        readonly SeidCache mSeidCache;
        readonly BranchNameProvider mBranchNameProvider;

        /// <summary>
        /// One static logger for every instance, used only to record offsets that fail to resolve
        /// while results are still returned.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
