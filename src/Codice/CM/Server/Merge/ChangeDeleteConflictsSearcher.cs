/*
 * Detects conflicts between source-side changes and destination-side deletions in a merge, and
 * records them in a MergeTreeResult. FindChangesOnDelete indexes the destination deletes and moves
 * once, then hands each group of source diffs (moved, modified, deleted, added) to a matching
 * finder. Each finder first looks for a delete of the same item. Otherwise it walks the source
 * parent chain with IsUnderDelete to find a deleted ancestor and reports against the root deleted
 * diff. bSrcDstWay picks which result lists get entries and the order of each pair, and the
 * finders share the move-source map and the added-conflicts cache.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal static class ChangeDeleteConflictsSearcher
    {
        internal static void FindChangesOnDelete(
            DiffTree srcDiffs,
            DiffTree dstDiffs,
            ParentItemCache srcParentsCache,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            bool bMultipleDiffsPerItem)
        {
            //We avoid checking the tree if it's unnecessary but because if you had added something and the other had deleted you are not aware about it!
            if (dstDiffs.GetDeleted().Count == 0)
                return;

            // A single cache for the whole call, so a (source item, deleted item) pair met again
            // by a later finder is marked as already present.
            AddedConflictsCache addedConflictsCache = new AddedConflictsCache();

            // Indexed by item id for same-item lookups; GetRootDeletedDiff also resolves root
            // deletes through this index.
            Dictionary<object, DiffChanged> deletedDiffByItemId = IndexDeletedByItemId(dstDiffs.GetDeleted());
            // Ids of items moved on the destination; IsUnderDelete uses it to treat an item moved
            // away from a deleted ancestor as outside the delete.
            HashSet<object> movedItemIds = BuildMovedItemIdsHashset(dstDiffs.GetMoved());
            // Only FindConflictsForMoved fills this, keyed by the moved item id; the later finders
            // skip items whose deleted id is already a key here.
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts =
                new Dictionary<object, MoveSourceDeleteConflict>();

            // Runs first so that sourceMoveConflicts is complete before the modified, deleted and
            // added finders consult it.
            FindConflictsForMoved(srcDiffs.GetMoved(),
                dstDiffs,
                srcParentsCache,
                bSrcDstWay,
                mergeResult,
                deletedDiffByItemId,
                movedItemIds,
                sourceMoveConflicts,
                addedConflictsCache);

            FindConflictsForModified(srcDiffs.GetModified(),
                dstDiffs,
                srcParentsCache,
                bSrcDstWay,
                mergeResult,
                bMultipleDiffsPerItem,
                deletedDiffByItemId,
                movedItemIds,
                sourceMoveConflicts,
                addedConflictsCache);

            // Takes no added-conflicts cache because deletes under deletes produce warnings and
            // deletes to apply, not conflicts.
            FindConflictsForDeleted(srcDiffs.GetDeleted(),
                dstDiffs,
                srcParentsCache,
                bSrcDstWay,
                mergeResult,
                deletedDiffByItemId,
                movedItemIds,
                sourceMoveConflicts);

            FindConflictsForAdded(srcDiffs.GetAdded(),
                dstDiffs,
                srcParentsCache,
                bSrcDstWay,
                mergeResult,
                deletedDiffByItemId,
                movedItemIds,
                sourceMoveConflicts,
                addedConflictsCache);
        }

        /// <summary>
        /// Reports modified source items that the destination deleted. A same-item delete is
        /// checked first. Otherwise dstDiffs must report the item deleted, and the conflict is
        /// raised against the root deleted diff. It is skipped when a move-source conflict already
        /// covers that id or when the change carries no content change.
        /// </summary>
        static void FindConflictsForModified(
            List<DiffChanged> modified,
            DiffTree dstDiffs,
            ParentItemCache srcParentItemCache,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            bool bMultipleDiffsPerItem,
            Dictionary<object, DiffChanged> deletedDiffByItemId,
            HashSet<object> movedItemIds,
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts,
            AddedConflictsCache addedConflictsCache)
        {
            foreach (DiffChanged change in modified)
            {
                if (deletedDiffByItemId.TryGetValue(
                        change.ItemId, out DiffChanged deleted))
                {
                    // A change without a content change is dropped instead of conflicting;
                    // DiscardFsProtectionChangeOnDelete decides this and cleans up pending FS
                    // protections.
                    if (DiscardFsProtectionChangeOnDelete(
                            change, bSrcDstWay,
                            mergeResult, bMultipleDiffsPerItem))
                        continue;

                    AddChangeDeleteConflict(
                        change, deleted, bSrcDstWay,
                        mergeResult, addedConflictsCache);

                    continue;
                }

                // Items that dstDiffs does not report as deleted cannot conflict with a delete
                // here.
                if (!dstDiffs.IsDeleted(change.ItemId))
                    continue;

                // Since dstDiffs already reports the item deleted, the first step of IsUnderDelete
                // matches and yields the item itself as deletedItemId.
                if (!IsUnderDelete(
                        change.ItemId, dstDiffs,
                        srcParentItemCache, movedItemIds,
                        out object deletedItemId))
                    continue;

                if (sourceMoveConflicts.ContainsKey(deletedItemId))
                    continue;

                if (DiscardFsProtectionChangeOnDelete(
                        change, bSrcDstWay, mergeResult, bMultipleDiffsPerItem))
                    continue;

                // Maps the deleted id to the diff at the root of its deletion, so nested items are
                // reported against that one delete.
                DiffChanged rootDeletedDiff = GetRootDeletedDiff(
                    deletedItemId, dstDiffs, deletedDiffByItemId);

                AddChangeDeleteConflict(
                    change, rootDeletedDiff, bSrcDstWay,
                    mergeResult, addedConflictsCache);
            }
        }

        /// <summary>
        /// Handles source deletes. A delete of the same item on both sides only produces a
        /// discarded-delete warning, and only in the src-dst direction. A source delete whose item
        /// dstDiffs reports deleted becomes a delete-delete warning against the root delete.
        /// </summary>
        static void FindConflictsForDeleted(
            List<DiffChanged> deletes,
            DiffTree dstDiffs,
            ParentItemCache srcParentItemCache,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            Dictionary<object, DiffChanged> deletedDiffByItemId,
            HashSet<object> movedItemIds,
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts)
        {
            foreach (DiffChanged srcDelete in deletes)
            {
                if (deletedDiffByItemId.ContainsKey(srcDelete.ItemId))
                {
                    if (bSrcDstWay)
                        mergeResult.DiscardedDeletesWarnings.Add(srcDelete);
                    continue;
                }

                if (!dstDiffs.IsDeleted(srcDelete.ItemId))
                    continue;

                if (!IsUnderDelete(
                    srcDelete.ItemId, dstDiffs,
                    srcParentItemCache, movedItemIds,
                    out object deletedItemId))
                    continue;

                if (sourceMoveConflicts.ContainsKey(deletedItemId))
                    continue;

                DiffChanged rootDeletedDiff = GetRootDeletedDiff(
                    deletedItemId, dstDiffs, deletedDiffByItemId);

                HandleDeletedUnderDeleted(
                    srcDelete, rootDeletedDiff, bSrcDstWay, mergeResult);
            }
        }

        /// <summary>
        /// Reports source additions that hit a destination-deleted item or land under a deleted
        /// ancestor. There is no IsDeleted pre-check here, so the parent walk in IsUnderDelete
        /// decides. A deleted ancestor does not count when its child on the path was moved on the
        /// destination.
        /// </summary>
        static void FindConflictsForAdded(
            List<DiffChanged> added,
            DiffTree dstDiffs,
            ParentItemCache srcParentItemCache,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            Dictionary<object, DiffChanged> deletedDiffByItemId,
            HashSet<object> movedItemIds,
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts,
            AddedConflictsCache addedConflictsCache)
        {
            foreach (DiffChanged srcAdd in added)
            {
                if (deletedDiffByItemId.TryGetValue(
                        srcAdd.ItemId, out DiffChanged dstDelete))
                {
                    AddChangeDeleteConflict(
                        srcAdd, dstDelete, bSrcDstWay,
                        mergeResult, addedConflictsCache);
                    continue;
                }

                if (IsUnderDelete(
                        srcAdd.ItemId, dstDiffs,
                        srcParentItemCache, movedItemIds,
                        out object deletedItemId))
                {
                    if (sourceMoveConflicts.ContainsKey(deletedItemId))
                        continue;

                    DiffChanged rootDeletedDiff = GetRootDeletedDiff(
                        deletedItemId, dstDiffs, deletedDiffByItemId);

                    AddChangeDeleteConflict(
                        srcAdd, rootDeletedDiff, bSrcDstWay,
                        mergeResult, addedConflictsCache);
                }
            }
        }

        /// <summary>
        /// Classifies source moves against destination deletes. Example: item F moved from parent A
        /// into parent B. If F itself was deleted on the destination, that is a move-delete
        /// conflict. If both F's chain and B's chain reach a delete, it is a move-delete conflict
        /// against the root delete. Otherwise, if A's chain reaches a delete and F was not moved on
        /// the destination, a move-source-delete conflict is recorded and remembered in
        /// sourceMoveConflicts.
        /// </summary>
        static void FindConflictsForMoved(
            List<DiffMoved> moves,
            DiffTree dstDiffs,
            ParentItemCache srcParentItemCache,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            Dictionary<object, DiffChanged> deletedDiffByItemId,
            HashSet<object> movedItemIds,
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts,
            AddedConflictsCache addedConflictsCache)
        {
            foreach (DiffMoved srcMove in moves)
            {
                if (deletedDiffByItemId.TryGetValue(
                    srcMove.ItemId, out DiffChanged dstDelete))
                {
                    AddMoveDeleteConflict(
                        srcMove, dstDelete, bSrcDstWay, mergeResult, addedConflictsCache);
                    continue;
                }

                // Parents come from srcParentItemCache, so the walk follows the source tree's
                // hierarchy.
                bool bIsItemIdUnderDelete = IsUnderDelete(
                    srcMove.ItemId, dstDiffs,
                    srcParentItemCache, movedItemIds,
                    out object deletedItemId);

                bool bIsDstMoveParentUnderDelete = IsUnderDelete(
                    srcMove.DstParentItemId,
                    dstDiffs, srcParentItemCache, movedItemIds);

                if (bIsItemIdUnderDelete && bIsDstMoveParentUnderDelete)
                {
                    if (!sourceMoveConflicts.ContainsKey(deletedItemId))
                    {
                        DiffChanged rootDeletedDiff = GetRootDeletedDiff(
                            deletedItemId, dstDiffs, deletedDiffByItemId);

                        AddMoveDeleteConflict(
                            srcMove, rootDeletedDiff,
                            bSrcDstWay, mergeResult, addedConflictsCache);
                    }
                }
                else if (IsUnderDelete(
                             srcMove.SrcParentItemId,
                             dstDiffs, srcParentItemCache, movedItemIds, out deletedItemId))
                {
                    // When the destination also moved the item, the source-side move out of the
                    // deleted parent is not reported.
                    if (IsDiscardableBecauseItWasMovedOnDst(srcMove, movedItemIds))
                        continue;

                    DiffChanged rootDeletedDiff = GetRootDeletedDiff(
                        deletedItemId, dstDiffs, deletedDiffByItemId);

                    CreateMoveSourceOnDeleteConflict(
                        srcMove,
                        rootDeletedDiff,
                        bSrcDstWay,
                        mergeResult,
                        sourceMoveConflicts);
                }
            }
        }

        /// <summary>
        /// Overload for callers that only need the yes/no answer and not the deleted id.
        /// </summary>
        static bool IsUnderDelete(
            object itemId,
            DiffTree dstDiffs,
            ParentItemCache srcParentItemCache,
            HashSet<object> movedItemIds)
        {
            return IsUnderDelete(
                itemId,
                dstDiffs,
                srcParentItemCache,
                movedItemIds,
                out _);
        }

        /// <summary>
        /// Walks up from itemId through srcParentItemCache until dstDiffs reports an id as deleted
        /// or the chain ends at a null parent. A deleted starting id returns true at once.
        /// Otherwise the result depends on the last visited id, the child just below the deleted
        /// ancestor: if that child was moved on the destination, it counts as outside the delete.
        /// Example: F under A under D, with D deleted. The walk visits F, then A, stops at D, sets
        /// deletedItem to D, and returns false only if A is in movedItemIds.
        /// </summary>
        static bool IsUnderDelete(
        object itemId,
        DiffTree dstDiffs,
        ParentItemCache srcParentItemCache,
        HashSet<object> movedItemIds,
        out object deletedItem)
        {
            object visitedItemId = null;

            while (itemId != null)
            {
                if (dstDiffs.IsDeleted(itemId))
                {
                    deletedItem = itemId;

                    if (visitedItemId == null)
                        return true;

                    return !IOutsideDelete(visitedItemId, movedItemIds);
                }

                visitedItemId = itemId;

                itemId = srcParentItemCache.GetParentItemId(visitedItemId);
            }

            // The chain ended without reaching a delete, so no deleted id is reported.
            deletedItem = null;
            return false;
        }

        /// <summary>
        /// True when the id was moved on the destination; IsUnderDelete applies it to the child
        /// just below a deleted ancestor.
        /// </summary>
        static bool IOutsideDelete(object itemId, HashSet<object> movedItemIds)
        {
            return movedItemIds.Contains(itemId);
        }

        static bool IsDiscardableBecauseItWasMovedOnDst(
            DiffMoved srcMove, HashSet<object> movedItemIds)
        {
            return movedItemIds.Contains(srcMove.ItemId);
        }

        /// <summary>
        /// Asks dstDiffs for the root of the deletion that contains itemId and looks that root up
        /// in the index. The result is null when the root id is not indexed.
        /// </summary>
        static DiffChanged GetRootDeletedDiff(
            object itemId,
            DiffTree dstDiffs,
            Dictionary<object, DiffChanged> deletedDiffByItemId)
        {
            object rootId = dstDiffs.GetRootOfDeleted(itemId);

            deletedDiffByItemId.TryGetValue(rootId, out DiffChanged result);

            return result;
        }

        /// <summary>
        /// With duplicate item ids the later diff overwrites the earlier one, because the indexer
        /// assigns rather than adds.
        /// </summary>
        static Dictionary<object, DiffChanged> IndexDeletedByItemId(
            List<DiffChanged> deleted)
        {
            Dictionary<object, DiffChanged> result =
                new Dictionary<object, DiffChanged>(deleted.Count);

            foreach (DiffChanged deletedDiff in deleted)
            {
                result[deletedDiff.ItemId] = deletedDiff;
            }

            return result;
        }

        /// <summary>
        /// The HashSet ignores repeated ids, so an item moved more than once appears only once.
        /// </summary>
        static HashSet<object> BuildMovedItemIdsHashset(
            List<DiffMoved> movedDiffs)
        {
            HashSet<object> result = new HashSet<object>();

            foreach (DiffMoved movedDiff in movedDiffs)
            {
                result.Add(movedDiff.ItemId);
            }

            return result;
        }

        /// <summary>
        /// Records the dropped FS protection change as a warning and removes pending protections
        /// for the same item id. The loop runs backwards so RemoveAt does not shift entries it has
        /// not visited yet. With bMultipleDiffsPerItem false it stops after removing the last
        /// matching entry; otherwise it removes every match.
        /// </summary>
        static void DiscardDeletedFsProtectionToApply(
            DiffChanged discardedFSProtection,
            MergeTreeResult mergeResult,
            bool bMultipleDiffsPerItem)
        {
            mergeResult.DiscardedFSProtectionsWarnings.Add(discardedFSProtection);

            for (int i = mergeResult.FSProtectionsToApply.Count - 1; i >= 0; i--)
            {
                Difference fsProtection = mergeResult.FSProtectionsToApply[i];

                if (!discardedFSProtection.ItemId.Equals(fsProtection.ItemId))
                    continue;

                mergeResult.FSProtectionsToApply.RemoveAt(i);

                if (!bMultipleDiffsPerItem)
                    return;
            }
        }

        /// <summary>
        /// Returns false, which keeps the conflict, when SameContentChecker reports a content
        /// change. Otherwise the change is swallowed and true is returned. In the src-dst
        /// direction, an FS protection change also discards its pending protection.
        /// </summary>
        static bool DiscardFsProtectionChangeOnDelete(
            DiffChanged changed,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            bool bMultipleDiffsPerItem)
        {
            if (SameContentChecker.IsContentChanged(changed))
                return false;

            if (bSrcDstWay && changed.IsItemFSProtectionChanged)
                DiscardDeletedFsProtectionToApply(changed, mergeResult, bMultipleDiffsPerItem);

            return true;
        }

        /// <summary>
        /// In the src-dst direction the pair is stored as (changed, deleted) in
        /// ChangeDeleteConflicts; otherwise it is stored as (deleted, changed) in
        /// DeleteChangeConflicts. The cache's Add returns false for a pair already seen, and only
        /// then does AddConflict run its linear Equals scan. Pairs seen for the first time are
        /// appended without scanning.
        /// </summary>
        static void AddChangeDeleteConflict(
            Difference changed,
            Difference deleted,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            AddedConflictsCache addedConflictsCache)
        {
            if (bSrcDstWay)
            {
                ConflictSrcDstItems key =
                    new ConflictSrcDstItems(changed.ItemId, deleted.ItemId);

                bool bConflictExists = !addedConflictsCache.ChangeDelete.Add(key);

                ConflictListOperations.AddConflict(
                    mergeResult.ChangeDeleteConflicts,
                    new ChangeDeleteConflict(changed, deleted),
                    bConflictExists);

                return;
            }

            ConflictSrcDstItems deleteChangeKey =
                new ConflictSrcDstItems(deleted.ItemId, changed.ItemId);

            bool bConflictExistsDeleteChange =
                !addedConflictsCache.DeleteChange.Add(deleteChangeKey);

            ConflictListOperations.AddConflict(
                mergeResult.DeleteChangeConflicts,
                new ChangeDeleteConflict(deleted, changed),
                bConflictExistsDeleteChange);
        }

        /// <summary>
        /// Follows the same pattern as AddChangeDeleteConflict for moves, using the MoveDelete and
        /// DeleteMove caches and result lists.
        /// </summary>
        static void AddMoveDeleteConflict(
            Difference moved,
            DiffChanged deleted,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            AddedConflictsCache addedConflictsCache)
        {
            if (bSrcDstWay)
            {
                ConflictSrcDstItems key =
                    new ConflictSrcDstItems(moved.ItemId, deleted.ItemId);

                bool bConflictExists = !addedConflictsCache.MoveDelete.Add(key);

                ConflictListOperations.AddConflict(
                    mergeResult.MoveDeleteConflicts,
                    new MoveDeleteConflict(moved, deleted),
                    bConflictExists);

                return;
            }

            ConflictSrcDstItems deleteMoveKey =
                new ConflictSrcDstItems(deleted.ItemId, moved.ItemId);

            bool bConflictExistsDeleteMove =
                !addedConflictsCache.DeleteMove.Add(deleteMoveKey);

            ConflictListOperations.AddConflict(
                mergeResult.DeleteMoveConflicts,
                new MoveDeleteConflict(deleted, moved),
                bConflictExistsDeleteMove);
        }

        /// <summary>
        /// In the src-dst direction only a delete-delete warning is added. In the other direction
        /// the destination root delete is also queued in DeletesToApply, and the warning pair is
        /// reversed. AddDifference and AddWarning skip entries already present, so items under the
        /// same root do not queue that root twice.
        /// </summary>
        static void HandleDeletedUnderDeleted(
            DiffChanged change,
            DiffChanged deleted,
            bool bSrcDstWay,
            MergeTreeResult mergeResult)
        {
            if (bSrcDstWay)
            {
                ConflictListOperations.AddWarning(
                    mergeResult.DeleteDeleteWarnings,
                    new DeleteDeleteWarning(change, deleted));
                return;
            }

            ConflictListOperations.AddDifference(
                mergeResult.DeletesToApply, deleted);

            ConflictListOperations.AddWarning(
                mergeResult.DeleteDeleteWarnings,
                new DeleteDeleteWarning(deleted, change));
        }

        /// <summary>
        /// Appends directly to the result list without a duplicate check, unlike the other add
        /// helpers here.
        /// </summary>
        static void CreateMoveSourceOnDeleteConflict(
            DiffMoved moved,
            DiffChanged removed,
            bool bSrcDstWay,
            MergeTreeResult mergeResult,
            Dictionary<object, MoveSourceDeleteConflict> sourceMoveConflicts)
        {
            MoveSourceDeleteConflict conflict;

            if (bSrcDstWay)
            {
                conflict = new MoveSourceDeleteConflict(moved, removed);
                mergeResult.MoveSourceDeleteConflicts.Add(conflict);
            }
            else
            {
                conflict = new MoveSourceDeleteConflict(removed, moved);
                mergeResult.DeleteMoveSourceConflicts.Add(conflict);
            }

            // Useful to avoid the same conflict in case the file inside deleted folder has been deleted too
            sourceMoveConflicts[moved.ItemId] = conflict;
        }

        /// <summary>
        /// Per-call sets of pairs already reported, one set per result list, compared by value
        /// through SrcDstItemsComparer.
        /// </summary>
        class AddedConflictsCache
        {
            internal readonly HashSet<ConflictSrcDstItems> ChangeDelete =
                new HashSet<ConflictSrcDstItems>(
                    new SrcDstItemsComparer());

            internal readonly HashSet<ConflictSrcDstItems> DeleteChange =
                new HashSet<ConflictSrcDstItems>(
                    new SrcDstItemsComparer());

            internal readonly HashSet<ConflictSrcDstItems> MoveDelete =
                new HashSet<ConflictSrcDstItems>(
                    new SrcDstItemsComparer());

            internal readonly HashSet<ConflictSrcDstItems> DeleteMove =
                new HashSet<ConflictSrcDstItems>(
                    new SrcDstItemsComparer());
        }

        /// <summary>
        /// An ordered pair of item ids, so (a, b) and (b, a) are different keys.
        /// </summary>
        struct ConflictSrcDstItems
        {
            internal readonly object SrcItemId;
            internal readonly object DstItemId;

            internal ConflictSrcDstItems(object srcItemId, object dstItemId)
            {
                SrcItemId = srcItemId;
                DstItemId = dstItemId;
            }
        }

        /// <summary>
        /// Compares each id with Equals, in order. The hash multiplies the first id's hash by 397
        /// and XORs in the second, so swapped pairs usually hash differently. unchecked lets the
        /// multiplication wrap instead of throwing in a checked build.
        /// </summary>
        class SrcDstItemsComparer : IEqualityComparer<ConflictSrcDstItems>
        {
            bool IEqualityComparer<ConflictSrcDstItems>.Equals(
                ConflictSrcDstItems x, ConflictSrcDstItems y)
            {
                return x.SrcItemId.Equals(y.SrcItemId)
                    && x.DstItemId.Equals(y.DstItemId);
            }

            int IEqualityComparer<ConflictSrcDstItems>.GetHashCode(
                ConflictSrcDstItems obj)
            {
                unchecked
                {
                    return (obj.SrcItemId.GetHashCode() * 397)
                        ^ obj.DstItemId.GetHashCode();
                }
            }
        }
    }
}
