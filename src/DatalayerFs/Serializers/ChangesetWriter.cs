/*
 * Builds and edits ChangesetRow records in a changesets data file. Write turns ChangesetInfo
 * objects into rows and appends them all in one call. Every other method goes through
 * RowFile.Update with three things: a predicate or caller-supplied condition that picks the rows,
 * the IsLive test, and an updater delegate that gets each matching row by reference and sets some
 * of its fields. No state is kept between calls; each method works only on the file it is passed.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits ChangesetRow rows in a changesets data file. ChangesetReader reads them.
    /// </summary>
    internal static class ChangesetWriter
    {
        /// <summary>
        /// ownerIds runs in parallel with changesets, so ownerIds[i] is the owner of changesets[i].
        /// It needs at least as many entries as changesets, or the List indexer throws before
        /// anything is appended.
        /// </summary>
        internal static void Write(
            List<ChangesetInfo> changesets, List<int> ownerIds, IMemoryMappedStorageFile file)
        {
            ChangesetRow[] rows = new ChangesetRow[changesets.Count];

            for (int i = 0; i < changesets.Count; i++)
            {
                ChangesetInfo cset = changesets[i];

                // The state byte comes only from bIsComplete, as Complete or Incomplete.
                // SoftDeleted is set only by SetChangesetAsSoftDeleted, and the timestamp is
                // stored as the ticks of the UTC time.
                rows[i] = new ChangesetRow(
                    (int)cset.Id,
                    (int)cset.ChangesetId,
                    (int)cset.BranchId,
                    (int)cset.RootRevId,
                    (int)cset.ParentId,
                    (byte)(cset.bIsComplete ?
                        ChangesetRow.ChangesetState.Complete : ChangesetRow.ChangesetState.Incomplete),
                    cset.UtcTimeStamp.Ticks,
                    ownerIds[i],
                    cset.GUID);
            }

            // All rows go in one Append call, in the same order as the changesets list.
            RowFile<ChangesetRow>.Append(rows, file);
        }

        /// <summary>
        /// A parent changeset that was not available yet is stored as the negated object id of its
        /// reference; once known, rows get its changeset number (the value for that object id).
        /// </summary>
        internal static void FixParentReferences(
            Dictionary<int, int> changesetIdsByObjectId, IMemoryMappedStorageFile file)
        {
            // A ParentId of -1 never matches, because the test is < -1. A placeholder whose object
            // id has no entry yet is also left alone, so a later call can fix it. For example,
            // ParentId -57 with the entry {57: 12} becomes 12. The updater can index the
            // dictionary directly because the condition has already checked ContainsKey.
            RowFile<ChangesetRow>.Update(
                new PredicateCondition<ChangesetRow>(
                    (ref ChangesetRow r) => r.ParentId < -1 && changesetIdsByObjectId.ContainsKey(-r.ParentId)),
                file,
                IsLive,
                (ref ChangesetRow r) => r.ParentId = changesetIdsByObjectId[-r.ParentId]);
        }

        /// <summary>
        /// The match is on the object id (Id), not on the changeset number.
        /// </summary>
        internal static void SetChangesetAsIncomplete(int csetObjId, IMemoryMappedStorageFile file)
        {
            UpdateByObjectId(csetObjId, file,
                (ref ChangesetRow r) => r.State = (byte)ChangesetRow.ChangesetState.Incomplete);
        }

        /// <summary>
        /// The root revision and the Complete state are set in the same updater call on the row
        /// with this object id.
        /// </summary>
        internal static void UpdateChangesetAsComplete(int csetObjId, int rootRevId, IMemoryMappedStorageFile file)
        {
            UpdateByObjectId(csetObjId, file, (ref ChangesetRow r) =>
            {
                r.RootRevId = rootRevId;
                r.State = (byte)ChangesetRow.ChangesetState.Complete;
            });
        }

        /// <summary>
        /// Marks changeset number csetId as soft-deleted and returns its row as it is now, or
        /// ChangesetRow.Empty if there is no such changeset.
        /// </summary>
        internal static ChangesetRow SetChangesetAsSoftDeleted(int csetId, IMemoryMappedStorageFile file)
        {
            // result starts as Empty, so no match returns Empty. If several live rows have this
            // changeset number, it ends up holding the last row the updater was given. The state
            // is set before the copy, so the returned row already shows SoftDeleted.
            ChangesetRow result = ChangesetRow.Empty;

            RowFile<ChangesetRow>.Update(
                new PredicateCondition<ChangesetRow>((ref ChangesetRow r) => r.ChangesetId == csetId),
                file,
                IsLive,
                (ref ChangesetRow r) =>
                {
                    r.State = (byte)ChangesetRow.ChangesetState.SoftDeleted;
                    result = r;
                });

            return result;
        }

        /// <summary>
        /// Every live row the condition matches gets the same guid. The fixed statement gives a
        /// pointer to the row's Guid field, so WriteGuid can write the bytes straight into the row.
        /// </summary>
        internal static void UpdateChangesetGuids(
            IFindCondition<ChangesetRow> condition, Guid guid, IMemoryMappedStorageFile file)
        {
            RowFile<ChangesetRow>.Update(condition, file, IsLive, (ref ChangesetRow r) =>
            {
                unsafe
                {
                    fixed (byte* guidPointer = r.Guid)
                        WriteGuid.ToRowField(guid, guidPointer);
                }
            });
        }

        /// <summary>
        /// All matching live rows get the same changeset number.
        /// </summary>
        internal static void UpdateChangesetIds(
            IFindCondition<ChangesetRow> condition, int newChangesetId, IMemoryMappedStorageFile file)
        {
            RowFile<ChangesetRow>.Update(condition, file, IsLive,
                (ref ChangesetRow r) => r.ChangesetId = newChangesetId);
        }

        /// <summary>
        /// All matching live rows get the same object id.
        /// </summary>
        internal static void UpdateChangesetObjectIds(
            IFindCondition<ChangesetRow> condition, int newObjectId, IMemoryMappedStorageFile file)
        {
            RowFile<ChangesetRow>.Update(condition, file, IsLive,
                (ref ChangesetRow r) => r.Id = newObjectId);
        }

        /// <summary>
        /// Every live row whose ParentId equals oldParentId is repointed. The compare uses the raw
        /// stored value, so a negative oldParentId matches the placeholders that
        /// FixParentReferences handles.
        /// </summary>
        internal static void UpdateChangesetParents(int oldParentId, int newParentId, IMemoryMappedStorageFile file)
        {
            RowFile<ChangesetRow>.Update(
                new PredicateCondition<ChangesetRow>((ref ChangesetRow r) => r.ParentId == oldParentId),
                file,
                IsLive,
                (ref ChangesetRow r) => r.ParentId = newParentId);
        }

        /// <summary>
        /// csetIds holds changeset numbers (ChangesetId), not object ids.
        /// </summary>
        internal static void UpdateChangesetsBranch(
            HashSet<int> csetIds, int dstBranchId, IMemoryMappedStorageFile file)
        {
            RowFile<ChangesetRow>.Update(
                new PredicateCondition<ChangesetRow>((ref ChangesetRow r) => csetIds.Contains(r.ChangesetId)),
                file,
                IsLive,
                (ref ChangesetRow r) => r.BranchId = dstBranchId);
        }

        static void UpdateByObjectId(int objId, IMemoryMappedStorageFile file, RowUpdater<ChangesetRow> update)
        {
            RowFile<ChangesetRow>.Update(
                new PredicateCondition<ChangesetRow>((ref ChangesetRow r) => r.Id == objId),
                file,
                IsLive,
                update);
        }

        /// <summary>
        /// This is the liveness test passed to every Update in this class: the negation of
        /// ChangesetRow.IsEmpty.
        /// </summary>
        static bool IsLive(ref ChangesetRow row)
        {
            return !ChangesetRow.IsEmpty(ref row);
        }
    }
}
