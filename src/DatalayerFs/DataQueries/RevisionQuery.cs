/*
 * Runs static queries over a repository's revisions data file and turns the stored RevisionRow
 * records into RevisionInfo objects. Rows are found in one of two ways. Lookups by id go through
 * RevisionIndexCache, which maps a revision id to a row index that is then read directly. Other
 * lookups scan the file with find conditions. Rows are converted in BuildRevisionInfoList, and
 * RevisionChangesetReader then fills in changeset data, with or without comments. Empty rows
 * become null entries, so the results stay position-aligned with the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Utils;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class RevisionQuery
    {
        /// <summary>
        /// Scans for the first row with this GUID; returns -1 when no revision has it.
        /// </summary>
        internal static long GetRevisionIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            FindByRevisionGuid found_by_revision_guid = new FindByRevisionGuid(guid);

            RevisionRow row = RevisionReader.ReadFirst(
                found_by_revision_guid,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            if (RevisionRow.IsEmpty(ref row))
                return -1;

            return row.Id;
        }

        /// <summary>
        /// The result lines up with revIds. Ids missing from the index cache are read at index -1,
        /// and any empty row that comes back becomes a null entry. The flag passed to
        /// BuildRevisionInfos is true.
        /// </summary>
        internal static List<RevisionInfo> GetRevisionInfos(
            uint orgId,
            RepId repId,
            List<int> revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revisions = GetRevisions(
                orgId, repId, revIds, storageFiles, revisionIndexCache);

            return BuildRevisionInfos(
                orgId, repId, revisions, storageFiles, seidCache, true);
        }

        /// <summary>
        /// Finds every revision of one item by scanning, and fills in changeset info through the
        /// variant that also reads comments.
        /// </summary>
        internal static List<RevisionInfo> GetItemRevisionInfos(
            uint orgId,
            RepId repId,
            int itemId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionItemId(itemId, false),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            return BuildRevisionInfosWithComments(
                orgId, repId, revisions, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// The generic condition is built predicate by predicate, then optionally wrapped. The
        /// return-parent wrap is applied first, so the not-in-shelve condition wraps it. Unlike
        /// GetRevisionInfos, the flag passed to BuildRevisionInfos is false.
        /// </summary>
        internal static List<RevisionInfo> FindRevisions(
            uint orgId,
            RepId repId,
            Codice.CM.Common.GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            IFindCondition<RevisionRow> condition = GenericConditionBuilder<RevisionRow>.BuildFindCondition(
                genericCondition,
                predicate => RevisionFindConditionBuilder.BuildFromPredicate(
                    orgId, repId, predicate, storageFiles, blobIndexCache));

            if (RevisionFindConditionBuilder.ContainsReturnParentCondition(genericCondition))
                condition = FindReturnRevisionParent.Build(
                    orgId, repId, condition, storageFiles);

            if (RevisionFindConditionBuilder.NeedNotInShelveCondition(
                genericCondition))
                condition = RevisionFindConditionBuilder.AddRevisionNotInShelveCondition(
                    condition);

            List<RevisionRow> revisions = RevisionReader.Read(
                condition,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            // Pagination is applied in memory after all matching rows are read. Offset 10 with
            // limit 5 keeps matches 11 to 15. Offset 10 with limit 0 keeps everything after the
            // first 10. When both are 0 the list is left untouched.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<RevisionRow> paginatedRevisions = revisions.Skip(
                    (int)paginationOffset);

                if (paginationLimit > 0)
                    paginatedRevisions = paginatedRevisions.Take(
                        (int)paginationLimit);

                revisions = paginatedRevisions.ToList();
            }

            return BuildRevisionInfos(
                orgId, repId, revisions, storageFiles, seidCache, false);
        }

        /// <summary>
        /// Only the index cache is consulted: an id that is not cached returns Guid.Empty, with no
        /// scan of the file.
        /// </summary>
        internal static Guid GetRevisionGuidFromId(
            uint orgId,
            RepId repId,
            int revId,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            ThreadSafeCache<int, long> repRevIndexCache = revisionIndexCache
                .GetRepositoryCache(orgId, repId);

            long revIndex;
            if (!repRevIndexCache.TryGet(revId, out revIndex))
                return Guid.Empty;

            RevisionRow revRow = RevisionReader
                .ReadFromIndex(
                    revIndex,
                    storageFiles.GetRepositoryRevisionsDataFile(
                        orgId, repId));

            return RevisionRow.GetGuid(ref revRow);
        }

        /// <summary>
        /// Returns null when no row matches the item and changeset. Otherwise a single row is
        /// wrapped in a list so the shared builder can be reused, and its first entry is returned.
        /// </summary>
        internal static RevisionInfo GetRevisionInfoForItemAndChangeset(
            uint orgId,
            RepId repId,
            int itemId,
            int csetId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            RevisionRow revisionRow = RevisionReader.ReadFirst(
                new FindByRevisionItemAndChangesetId(itemId, csetId),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            if (RevisionRow.IsEmpty(ref revisionRow))
                return null;

            List<RevisionRow> revisionRows = new List<RevisionRow>();
            revisionRows.Add(revisionRow);

            return BuildRevisionInfos(
                orgId, repId, revisionRows, storageFiles, seidCache, true)[0];
        }

        /// <summary>
        /// The branch condition is built from a predicate on branch ids; the scan itself is shared
        /// with FindRevisionIdsForCondition.
        /// </summary>
        internal static HashSet<int> FindRevisionIdsForBranch(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<RevisionRow> condition = FindByRevisionBranch.Build(
                orgId, repId, brIdCondition, storageFiles);

            return FindRevisionIdsForCondition(
                orgId, repId, condition, storageFiles);
        }

        internal static HashSet<int> FindRevisionIdsForChangeset(
            uint orgId,
            RepId repId,
            Func<int, bool> csetIdCondition,
            StorageFiles storageFiles)
        {
            FindByRevisionChangesetIdCondition condition =
                new FindByRevisionChangesetIdCondition(csetIdCondition);

            return FindRevisionIdsForCondition(
                orgId, repId, condition, storageFiles);
        }

        /// <summary>
        /// Maps each found revision id to its item id; ids whose rows come back empty are left out
        /// of the dictionary.
        /// </summary>
        internal static Dictionary<int, int> GetItemIdByRevId(
            uint orgId,
            RepId repId,
            HashSet<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revs = GetRevisions(
                orgId, repId, revIds, storageFiles, revisionIndexCache);

            Dictionary<int, int> result = new Dictionary<int, int>();

            for (int i = 0; i < revs.Length; i++)
            {
                RevisionRow rev = revs[i];
                if (RevisionRow.IsEmpty(ref rev))
                    continue;

                result[rev.Id] = rev.ItemId;
            }

            return result;
        }

        /// <summary>
        /// Returns the subset of revIds whose rows are not empty; the ids are widened to long in
        /// the result.
        /// </summary>
        internal static HashSet<long> GetExistingRevisions(
            uint orgId,
            RepId repId,
            List<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revs = GetRevisions(
                orgId, repId, revIds, storageFiles, revisionIndexCache);

            HashSet<long> result = new HashSet<long>();

            for (int i = 0; i < revs.Length; i++)
            {
                RevisionRow rev = revs[i];
                if (RevisionRow.IsEmpty(ref rev))
                    continue;

                result.Add(rev.Id);
            }

            return result;
        }

        /// <summary>
        /// Converts ids to row indexes in the enumeration order of revIds; an id missing from the
        /// cache becomes index -1. All indexes are then read in one batch, so the returned array is
        /// parallel to that order.
        /// </summary>
        internal static RevisionRow[] GetRevisions(
            uint orgId,
            RepId repId,
            ICollection<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            ThreadSafeCache<int, long> revisionIndexRepCache = revisionIndexCache
                .GetRepositoryCache(orgId, repId);

            List<long> revisionIndexesToLoad = new List<long>(revIds.Count);

            foreach (int revId in revIds)
            {
                long revisionIndex;
                if (!revisionIndexRepCache.TryGet(revId, out revisionIndex))
                    revisionIndex = -1;

                revisionIndexesToLoad.Add(revisionIndex);
            }

            RevisionRow[] rows = RevisionReader.ReadFromIndexes(
                revisionIndexesToLoad,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            return rows;
        }

        /// <summary>
        /// Scans the whole revisions file with the condition and collects the ids of the matching
        /// rows into a set, so duplicate ids collapse.
        /// </summary>
        internal static HashSet<int> FindRevisionIdsForCondition(
            uint orgId,
            RepId repId,
            IFindCondition<RevisionRow> condition,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                condition,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> revIds = new HashSet<int>();

            foreach (RevisionRow revision in revisions)
                revIds.Add(revision.Id);

            return revIds;
        }

        /// <summary>
        /// Builds the position-aligned list first, then passes the same list to
        /// RevisionChangesetReader along with the changesets file. bLeaveIncompleteAsNull is passed
        /// through unchanged.
        /// </summary>
        static List<RevisionInfo> BuildRevisionInfos(
            uint orgId,
            RepId repId,
            IList<RevisionRow> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            bool bLeaveIncompleteAsNull)
        {
            List<RevisionInfo> result = BuildRevisionInfoList(repId, revisions);

            RevisionChangesetReader.ReadRevisionChangesetInfo(
                orgId,
                repId,
                result,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId),
                seidCache,
                bLeaveIncompleteAsNull);

            return result;
        }

        static List<RevisionInfo> BuildRevisionInfosWithComments(
            uint orgId,
            RepId repId,
            IList<RevisionRow> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionInfo> result = BuildRevisionInfoList(repId, revisions);

            RevisionChangesetReader.ReadRevisionChangesetInfoWithComments(
                orgId,
                repId,
                result,
                storageFiles,
                seidCache,
                blobIndexCache);

            return result;
        }

        /// <summary>
        /// A null is added for each empty row so that entry i always matches input row i.
        /// </summary>
        static List<RevisionInfo> BuildRevisionInfoList(
            RepId repId,
            IList<RevisionRow> revisions)
        {
            List<RevisionInfo> result = new List<RevisionInfo>();

            for (int i = 0; i < revisions.Count; i++)
            {
                RevisionRow revision = revisions[i];

                if (RevisionRow.IsEmpty(ref revision))
                {
                    result.Add(null);
                    continue;
                }

                // The stored algorithm code sets how many hash bytes are read from the row.
                HashAlgorithmType hashAlgoType = (HashAlgorithmType)revision.HashAlgorithm;
                byte[] hash = RevisionRow.GetHash(ref revision,
                    CryptoServices.GetHashLengthInBytes(hashAlgoType));

                // ParentId values below -1 are clamped to -1: -5 becomes -1, while -1 and 7 stay
                // as they are.
                result.Add(new RevisionInfo()
                {
                    Id = revision.Id,
                    ParentId = revision.ParentId < -1 ? -1 : revision.ParentId,
                    RepId = repId,
                    Changeset = revision.ChangesetId,
                    ItemId = revision.ItemId,
                    Size = revision.Size,
                    Hash = new HashInfo(hashAlgoType, hash),
                    Type = (EnumRevisionType)revision.Type,
                    GUID = RevisionRow.GetGuid(ref revision)
                });
            }

            return result;
        }
    }
}
