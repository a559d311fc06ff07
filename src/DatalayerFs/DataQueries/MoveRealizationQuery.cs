/*
 * Answers find queries for moves and removes over a repository's move-realization rows. Each
 * public method turns the generic condition into a row condition and adds its own move or remove
 * condition. Read then loads the matching rows and pages them in memory. GetRevisions resolves the
 * revisions those rows point to in one batch, and GetRevision and FillCommon fill the info
 * objects. A revision that cannot be found is left null. Moves resolve source and destination
 * directory revisions; removes resolve only the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Moves and removes of a repository: both are move realization rows; a remove is a row with
    /// no destination revision.
    /// </summary>
    internal static class MoveRealizationQuery
    {
        internal static IList FindMoveRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            // The lambda captures orgId, repId and storageFiles, so each predicate of the generic
            // condition is translated against this repository's files before
            // AddMoveRealizationCondition is applied.
            IFindCondition<MoveRealizationRow> condition =
                MovedFindConditionBuilder.AddMoveRealizationCondition(
                    GenericConditionBuilder<MoveRealizationRow>.BuildFindCondition(
                        genericCondition,
                        predicate => MovedFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, storageFiles)));

            List<MoveRealizationRow> rows = Read(
                orgId, repId, condition, paginationLimit, paginationOffset, storageFiles);

            // Source and destination ids of the whole page go into one lookup, so revisions are
            // fetched once per call rather than once per row.
            Dictionary<long, RevisionInfo> revisions = GetRevisions(
                orgId, repId,
                rows.Select(r => r.SrcRevId).Concat(rows.Select(r => r.DstRevId)),
                storageFiles, seidCache, revisionIndexCache);

            // ArrayList keeps the paged row order; each element is a MoveRealizationInfo.
            ArrayList result = new ArrayList(rows.Count);
            foreach (MoveRealizationRow row in rows)
            {
                MoveRealizationInfo info = new MoveRealizationInfo();
                FillCommon(orgId, repId, row, info, seidCache);
                info.ItemId = row.ItemId;
                info.SrcDirRev = GetRevision(revisions, row.SrcRevId);
                info.SrcCmPath = row.SrcPath;
                info.DstDirRev = GetRevision(revisions, row.DstRevId);
                info.DstCmPath = row.DstPath;
                result.Add(info);
            }

            return result;
        }

        internal static IList FindRemoveRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            IFindCondition<MoveRealizationRow> condition =
                RemovedFindConditionBuilder.AddRemoveRealizationCondition(
                    GenericConditionBuilder<MoveRealizationRow>.BuildFindCondition(
                        genericCondition,
                        predicate => RemovedFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, storageFiles)));

            List<MoveRealizationRow> rows = Read(
                orgId, repId, condition, paginationLimit, paginationOffset, storageFiles);

            // Only source revisions are looked up, since a remove fills nothing from the
            // destination.
            Dictionary<long, RevisionInfo> revisions = GetRevisions(
                orgId, repId, rows.Select(r => r.SrcRevId),
                storageFiles, seidCache, revisionIndexCache);

            ArrayList result = new ArrayList(rows.Count);
            foreach (MoveRealizationRow row in rows)
            {
                RemovedRealizationInfo info = new RemovedRealizationInfo();
                FillCommon(orgId, repId, row, info, seidCache);
                info.ItemId = row.ItemId;
                info.DirRev = GetRevision(revisions, row.SrcRevId);
                info.CmPath = row.SrcPath;
                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Zero for both limit and offset means no pagination; a limit of 0 means no cap.
        /// </summary>
        static List<MoveRealizationRow> Read(
            uint orgId,
            RepId repId,
            IFindCondition<MoveRealizationRow> condition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles)
        {
            // A null file gives an empty list, so callers need not handle a missing
            // move-realizations file.
            LockedStorageFile file =
                storageFiles.TryGetRepositoryMoveRealizationsFile(orgId, repId);

            if (file == null)
                return new List<MoveRealizationRow>();

            List<MoveRealizationRow> rows = MoveRealizationReader.Read(condition, file);

            if (paginationLimit == 0 && paginationOffset == 0)
                return rows;

            // Paging runs after the whole file is read and filtered, so the offset counts matching
            // rows. Example: with 30 matches, offset 10 and limit 5 give rows 10 to 14. Offset 10
            // with limit 0 gives rows 10 to 29, and offset 40 gives an empty list.
            IEnumerable<MoveRealizationRow> paginated = rows.Skip((int)paginationOffset);

            if (paginationLimit > 0)
                paginated = paginated.Take((int)paginationLimit);

            return paginated.ToList();
        }

        static Dictionary<long, RevisionInfo> GetRevisions(
            uint orgId,
            RepId repId,
            IEnumerable<int> revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            // Negative ids are skipped and duplicates removed, so an id shared by several rows is
            // fetched once. When nothing is left, RevisionQuery is not called.
            List<int> ids = revIds.Where(id => id >= 0).Distinct().ToList();
            if (ids.Count == 0)
                return result;

            foreach (RevisionInfo revision in RevisionQuery.GetRevisionInfos(
                orgId, repId, ids, storageFiles, seidCache, revisionIndexCache))
            {
                // Null entries from RevisionQuery are left out, so GetRevision returns null for
                // them.
                if (revision != null)
                    result[revision.Id] = revision;
            }

            return result;
        }

        static RevisionInfo GetRevision(Dictionary<long, RevisionInfo> revisions, int revId)
        {
            RevisionInfo result;
            // TryGetValue leaves result null on a miss, so an unknown or negative id yields a null
            // revision instead of an exception.
            revisions.TryGetValue(revId, out result);
            return result;
        }

        static void FillCommon(
            uint orgId, RepId repId, MoveRealizationRow row, RepObjectInfo info, SeidCache seidCache)
        {
            info.Id = row.Id;
            info.RepId = repId;
            // A null stored GUID becomes Guid.Empty, since the Guid byte-array constructor throws
            // on null.
            info.GUID = row.Guid == null ? Guid.Empty : new Guid(row.Guid);
            // The stored timestamp is taken as raw DateTime ticks.
            info.UtcTimeStamp = new DateTime(row.Timestamp);
            info.FIdOwner = row.OwnerId;
            // The raw owner id goes into FIdOwner and is also resolved through the seid cache into
            // Owner.
            info.Owner = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
        }
    }
}
