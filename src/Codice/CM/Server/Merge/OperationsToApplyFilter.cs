/*
 * Prunes a merge result so that only operations and conflicts that should still be acted on
 * remain. Each Calculate method appends the source tree's adds, moves or deletes to the matching
 * to-apply list of the shared MergeTreeResult. It then gathers the item ids already covered by
 * conflicts or discarded lists into a dictionary used as a set, and removes the matching entries.
 * The Filter methods drop modified-file, protection and copy-merge writable-xlink entries whose
 * source diff is the source of a change/delete conflict.
 * FilterConflictsAndOperationsUnderAddInConflict collects every item below directories added in
 * conflict and strips operations and conflicts on those items.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    class OperationsToApplyFilter
    {
        /// <summary>
        /// Keeps references to the result and both discarded lists rather than copies, so every
        /// method edits the caller's MergeTreeResult in place. bMultipleDiffsPerItem decides
        /// whether a removal loop stops at the first match or keeps scanning for more diffs of the
        /// same item.
        /// </summary>
        internal OperationsToApplyFilter(
            MergeTreeResult result,
            List<Difference> discardedAdds,
            List<Difference> discardedMoved,
            bool bMultipleDiffsPerItem)
        {
            mbMultipleDiffsPerItem = bMultipleDiffsPerItem;
            mDiscardedAdds = discardedAdds;
            mDiscardedMoves = discardedMoved;
            mResult = result;
        }

        internal void CalculateAddsToApply(DiffTree srcDiffs)
        {
            // AddRange appends, so the list holds any earlier entries plus every add from the
            // source tree until the trimming below.
            mResult.AddsToApply.AddRange(srcDiffs.GetAdded());

            // Used as a set: only the keys matter and every value stored is null.
            Dictionary<object, object> cache = new Dictionary<object, object>();

            // An add is dropped when its item id is the source side of an evil twin, add/move,
            // change/delete or loaded-twice conflict, or appears in the discarded adds. For
            // example, if item 42 is the source of an evil twin, the add of item 42 leaves
            // AddsToApply.
            FillSourceItemIdsFromConflictList(mResult.EvilTwins, cache);
            FillSourceItemIdsFromConflictList(mResult.AddMoveConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.ChangeDeleteConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.LoadedTwiceConflicts, cache);
            FillItemIdsFromDifferenceList(mDiscardedAdds, cache);

            CleanDifferenceListBasedOnItemIds(mResult.AddsToApply, cache);

            // If a writable xlink is copied, its grandson (node) on the
            // destiny branch should be deleted. Flagging for later migration
            // to check children recursivelly.
            foreach (DiffChanged added in mResult.AddsToApply)
            {
                // Only adds that survived the trimming are checked, so a copied writable xlink
                // that is already in conflict gets no extra xlink conflict here.
                if (!XlinkChecker.IsWritableXlinkCopied(added))
                    continue;

                // The conflict is built with only the source side; FilterWritableXlinksConflicts
                // can later remove it if it matches the source of a change/delete conflict.
                ConflictListOperations.AddConflict(
                    mResult.WritableXlinkConflicts, new WritableXlinkConflict((DiffXlinkChanged)added, null));
            }
        }

        internal void CalculateMovesToApply(DiffTree srcDiffs)
        {
            mResult.MovesToApply.AddRange(srcDiffs.GetMoved());

            Dictionary<object, object> itemsToExclude = new Dictionary<object, object>();

            // Most lists contribute their source item id, but AddMoveConflicts contributes its
            // destination item id, the side that the filtered moves are compared against.
            FillSourceItemIdsFromConflictList(mResult.DivergentMoveConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.CyleMoveConflicts, itemsToExclude);
            FillDestinationItemIdsFromConflictList(mResult.AddMoveConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.MoveAddConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.MovedEvilTwins, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.MoveDeleteConflicts, itemsToExclude);
            // Both warning and discarded lists hold plain differences, so their own ItemId is used
            // directly.
            FillItemIdsFromDifferenceList(mResult.DiscardedMovesWarnings, itemsToExclude);
            FillItemIdsFromDifferenceList(mDiscardedMoves, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.MoveSourceDeleteConflicts, itemsToExclude);

            CleanDiffMovedListBasedOnItemIds(mResult.MovesToApply, itemsToExclude);
        }

        internal void CalculateDeletesToApply(DiffTree srcDiffs)
        {
            mResult.DeletesToApply.AddRange(srcDiffs.GetDeleted());

            Dictionary<object, object> itemsToExclude = new Dictionary<object, object>();

            // Delete/delete warnings are handled by object rather than by item id: both the source
            // and the destination delete are taken out of DeletesToApply. Whether one or several
            // matches go is passed on through mbMultipleDiffsPerItem.
            foreach (DeleteDeleteWarning deleteWarn in mResult.DeleteDeleteWarnings)
            {
                RemoveSolvedConflictFromPending(mResult.DeletesToApply, (DiffChanged)deleteWarn.SrcDelete);
                RemoveSolvedConflictFromPending(mResult.DeletesToApply, (DiffChanged)deleteWarn.DstDelete);
            }

            FillItemIdsFromDifferenceList(mResult.DiscardedDeletesWarnings, itemsToExclude);
            // Change/delete conflicts contribute the destination item id, while the delete/change
            // and delete/move lists below contribute the source item id.
            FillDestinationItemIdsFromConflictList(mResult.ChangeDeleteConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.DeleteChangeConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.DeleteMoveConflicts, itemsToExclude);
            FillSourceItemIdsFromConflictList(mResult.DeleteMoveSourceConflicts, itemsToExclude);

            CleanDifferenceListBasedOnItemIds(mResult.DeletesToApply, itemsToExclude);
        }

        /// <summary>
        /// Removes entries of FilesModifiedOnSource whose Src is the same diff as the
        /// content-changed source of a change/delete conflict. Both early returns skip the nested
        /// loops when either list is empty.
        /// </summary>
        internal void FilterModifiedOnSource()
        {
            // no conflicts no files to exclude
            if (mResult.ChangeDeleteConflicts.Count == 0)
                return;

            // no files modified on source - no conflicts to check
            if (mResult.FilesModifiedOnSource.Count == 0)
                return;

            foreach (ChangeDeleteConflict change in mResult.ChangeDeleteConflicts)
            {
                // Only source diffs with Changed status and changed content can match a
                // modified-on-source entry; added or protection-only changes are skipped.
                if (change.Src.Status != Difference.DiffNodeStatus.Changed ||
                    !change.Src.IsContentChanged)
                    continue;

                // Iterating from the end lets RemoveAt run without shifting the indices still to
                // be visited.
                for (int i = mResult.FilesModifiedOnSource.Count - 1; i >= 0; i--)
                {
                    FileConflict conflict = (FileConflict)mResult.FilesModifiedOnSource[i];

                    if (conflict.Src != change.Src)
                        continue;

                    mResult.FilesModifiedOnSource.RemoveAt(i);

                    // With a single diff per item, at most one entry is removed per change/delete
                    // conflict.
                    if (!mbMultipleDiffsPerItem)
                        break;
                }
            }
        }

        /// <summary>
        /// Same pattern as FilterModifiedOnSource, but it matches changes that only touched
        /// file-system protections against FSProtectionsToApply.
        /// </summary>
        internal void FilterFSProtectionsToApply()
        {
            // no conflicts no files to exclude
            if (mResult.ChangeDeleteConflicts.Count == 0)
                return;

            // no protections to apply - no conflicts to check
            if (mResult.FSProtectionsToApply.Count == 0)
                return;

            foreach (ChangeDeleteConflict change in mResult.ChangeDeleteConflicts)
            {
                if (change.Src.Status != Difference.DiffNodeStatus.Changed ||
                    !change.Src.OnlyChangedItemFsProtection)
                    continue;

                for (int i = mResult.FSProtectionsToApply.Count - 1; i >= 0; i--)
                {
                    DiffChanged conflict = mResult.FSProtectionsToApply[i];

                    if (conflict != change.Src)
                        continue;

                    mResult.FSProtectionsToApply.RemoveAt(i);

                    if (!mbMultipleDiffsPerItem)
                        break;
                }
            }
        }

        /// <summary>
        /// No Status check is made here; any change/delete source can match a copy-merge writable
        /// xlink conflict. With no change/delete conflicts, the outer loop does nothing.
        /// </summary>
        internal void FilterWritableXlinksConflicts()
        {
            if (mResult.WritableXlinkConflicts.Count == 0)
                return;

            WritableXlinkConflict xlinkConflict;

            foreach (ChangeDeleteConflict change in mResult.ChangeDeleteConflicts)
            {
                for (int i = mResult.WritableXlinkConflicts.Count - 1; i >= 0; i--)
                {
                    xlinkConflict = (WritableXlinkConflict)mResult.WritableXlinkConflicts[i];

                    // Only copy-merge xlink conflicts are candidates; the others are always kept.
                    if (!xlinkConflict.IsCopyMerge)
                        continue;

                    if (xlinkConflict.Src != change.Src)
                        continue;

                    mResult.WritableXlinkConflicts.RemoveAt(i);

                    if (!mbMultipleDiffsPerItem)
                        break;
                }
            }
        }

        internal void FilterConflictsAndOperationsUnderAddInConflict(
            TreeNode src,
            TreeNode dst)
        {
            // The sum sizes the lookup strategy. Above 10000, each retriever builds a directory
            // cache by item id once. For example, 12000 conflicts build two caches, while 50
            // conflicts resolve every node by walking its path.
            int totalConflicts = mResult.EvilTwins.Count +
                    mResult.AddMoveConflicts.Count +
                    mResult.MoveAddConflicts.Count +
                    mResult.ChangeDeleteConflicts.Count +
                    mResult.DeleteChangeConflicts.Count +
                    mResult.LoadedTwiceConflicts.Count;

            DirectoryTreeNodeRetriever srcDirRetriever =
                DirectoryTreeNodeRetriever.Initialize(src, totalConflicts);
            DirectoryTreeNodeRetriever dstDirRetriever =
                DirectoryTreeNodeRetriever.Initialize(dst, totalConflicts);

            // Sets of item ids found strictly below conflicting added directories, one per side.
            // The directory node itself is not added.
            HashSet<object> srcItemsUnderAddsInConflict = new HashSet<object>();
            HashSet<object> dstItemsUnderAddsInConflict = new HashSet<object>();

            FillItemsUnderEvilTiwnsConflicts(
                srcDirRetriever,
                dstDirRetriever,
                srcItemsUnderAddsInConflict, 
                dstItemsUnderAddsInConflict);

            FillItemsUnderAddMoveConflicts(
                srcDirRetriever,
                dstDirRetriever,
                srcItemsUnderAddsInConflict,
                dstItemsUnderAddsInConflict);

            FillItemsUnderAddDeleteConflicts(
                srcDirRetriever,
                dstDirRetriever,
                srcItemsUnderAddsInConflict,
                dstItemsUnderAddsInConflict);

            FillItemsUnderLoadedTwiceConflicts(
                srcDirRetriever,
                dstDirRetriever,
                srcItemsUnderAddsInConflict,
                dstItemsUnderAddsInConflict);

            // Runs after all four collectors so that a single pass removes entries under any of
            // the collected directories.
            FilterOperationsAndConflictUnderAddInConflict(
                srcItemsUnderAddsInConflict, 
                dstItemsUnderAddsInConflict);
        }

        /// <summary>
        /// Forwards mbMultipleDiffsPerItem so delete/delete removals follow the same
        /// single/multiple match rule as the other filters.
        /// </summary>
        void RemoveSolvedConflictFromPending<T>(
            List<T> pendingConflicts, T diffToRemove)
            where T : Codice.CM.Common.Merge.Difference
        {
            ConflictListOperations.RemoveSolvedConflictFromPending(
                pendingConflicts, diffToRemove, mbMultipleDiffsPerItem);
        }

        /// <summary>
        /// Xlinks can report IsDirectory, but they are excluded so their contents are not walked as
        /// children.
        /// </summary>
        bool IsDirectoryDiff(Difference diff)
        {
            if (!diff.IsDirectory)
                return false;

            return !XlinkChecker.IsXlinkDiff(diff);
        }

        /// <summary>
        /// For each evil twin whose source is a real directory, gathers the descendants of both
        /// twins, the source node from the source tree and the destination node from the
        /// destination tree.
        /// </summary>
        void FillItemsUnderEvilTiwnsConflicts(
            DirectoryTreeNodeRetriever srcDirRetriever,
            DirectoryTreeNodeRetriever dstDirRetriever,
            HashSet<object> srcItemsUnderAddsInConflict,
            HashSet<object> dstItemsUnderAddsInConflict)
        {
            for (int i = mResult.EvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = (EvilTwinConflict)mResult.EvilTwins[i];

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                AddChildrenItemsToCache(
                    srcDirRetriever.GetNode(conflict.Src), srcItemsUnderAddsInConflict);
                AddChildrenItemsToCache(
                    dstDirRetriever.GetNode(conflict.Dst), dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// Add/move conflicts gather descendants from the source tree using Src. Move/add conflicts
        /// gather from the destination tree using Dst, while the directory test uses Src in both
        /// loops.
        /// </summary>
        void FillItemsUnderAddMoveConflicts(
            DirectoryTreeNodeRetriever srcDirRetriever,
            DirectoryTreeNodeRetriever dstDirRetriever,
            HashSet<object> srcItemsUnderAddsInConflict,
            HashSet<object> dstItemsUnderAddsInConflict)
        {
            for (int i = mResult.AddMoveConflicts.Count - 1; i >= 0; i--)
            {
                AddMoveConflict conflict = (AddMoveConflict)mResult.AddMoveConflicts[i];

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                AddChildrenItemsToCache(
                    srcDirRetriever.GetNode(conflict.Src), srcItemsUnderAddsInConflict);
            }

            for (int i = mResult.MoveAddConflicts.Count - 1; i >= 0; i--)
            {
                AddMoveConflict conflict = (AddMoveConflict)mResult.MoveAddConflicts[i];

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                AddChildrenItemsToCache(
                    dstDirRetriever.GetNode(conflict.Dst), dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// Only change/delete pairs whose changed side is an Added directory count. For
        /// ChangeDeleteConflicts that is the source side, and for DeleteChangeConflicts the
        /// destination side, each looked up in its own tree.
        /// </summary>
        internal void FillItemsUnderAddDeleteConflicts(
            DirectoryTreeNodeRetriever srcDirRetriever,
            DirectoryTreeNodeRetriever dstDirRetriever,
            HashSet<object> srcItemsUnderAddsInConflict,
            HashSet<object> dstItemsUnderAddsInConflict)
        {
            for (int i = mResult.ChangeDeleteConflicts.Count - 1; i >= 0; i--)
            {
                ChangeDeleteConflict changeDelete =
                    (ChangeDeleteConflict)mResult.ChangeDeleteConflicts[i];

                if (changeDelete.Src.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!IsDirectoryDiff(changeDelete.Src))
                    continue;

                AddChildrenItemsToCache(
                    srcDirRetriever.GetNode(changeDelete.Src),
                    srcItemsUnderAddsInConflict);
            }

            for (int i = mResult.DeleteChangeConflicts.Count - 1; i >= 0; i--)
            {
                ChangeDeleteConflict changeDelete =
                    (ChangeDeleteConflict)mResult.DeleteChangeConflicts[i];

                if (changeDelete.Dst.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!IsDirectoryDiff(changeDelete.Dst))
                    continue;

                AddChildrenItemsToCache(
                    dstDirRetriever.GetNode(changeDelete.Dst),
                    dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// Loaded-twice conflicts gather descendants on both sides, like evil twins.
        /// </summary>
        void FillItemsUnderLoadedTwiceConflicts(
            DirectoryTreeNodeRetriever srcDirRetriever,
            DirectoryTreeNodeRetriever dstDirRetriever,
            HashSet<object> srcItemsUnderAddsInConflict,
            HashSet<object> dstItemsUnderAddsInConflict)
        {
            if (mResult.LoadedTwiceConflicts.Count == 0)
                return;

            for (int i = mResult.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict conflict = (LoadedTwiceConflict)mResult.LoadedTwiceConflicts[i];

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                AddChildrenItemsToCache(
                    srcDirRetriever.GetNode(conflict.Src), srcItemsUnderAddsInConflict);
                AddChildrenItemsToCache(
                    dstDirRetriever.GetNode(conflict.Dst), dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// Operations to apply come from the source, so only the source set filters them. Conflicts
        /// are filtered against both sets, and the conflicts list is filtered among them.
        /// </summary>
        private void FilterOperationsAndConflictUnderAddInConflict(
            HashSet<object> srcItemsUnderAdd,
            HashSet<object> dstItemsUnderAdd)
        {
            // Skips all the list scans when no conflicting added directory had children.
            if (!HasAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd))
                return;

            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mResult.AddsToApply);
            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mResult.MovesToApply);
            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mResult.FSProtectionsToApply);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.FilesModifiedOnSource);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.FileConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.DivergentMoveConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.CyleMoveConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.MovedEvilTwins);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.AddMoveConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveAddConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveDeleteConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteMoveConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.LoadedTwiceConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveSourceDeleteConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteMoveSourceConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.ChangeDeleteConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteChangeConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.EvilTwins);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.ReadonlyXlinkConflicts);
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd, mResult.WritableXlinkConflicts);
        }

        bool HasAddInConflict(
            HashSet<object> srcItemsUnderAdd,
            HashSet<object> dstItemsUnderAdd)
        {
            if (srcItemsUnderAdd != null && srcItemsUnderAdd.Count > 0)
                return true;

            return dstItemsUnderAdd != null && dstItemsUnderAdd.Count > 0;
        }

        /// <summary>
        /// Removes by item id every operation whose item lies under a conflicting added directory,
        /// scanning backwards so RemoveAt is index-safe.
        /// </summary>
        private void FilterOperationsToApplyUnderAddInConflict<T>(
            HashSet<object> srcItemsUnderAdds, List<T> operationsToApply)
            where T : Difference
        {
            if (srcItemsUnderAdds == null || srcItemsUnderAdds.Count == 0)
                return;

            for (int i = operationsToApply.Count - 1; i >= 0; i--)
            {
                T ope = operationsToApply[i];

                if (!srcItemsUnderAdds.Contains(ope.ItemId))
                    continue;

                operationsToApply.RemoveAt(i);
            }
        }

        /// <summary>
        /// A conflict goes if its source item is in the source set or its destination item is in
        /// the destination set. A null DstDiff is checked only on the source side. A conflict on
        /// the added directory itself stays, because only its descendants were collected.
        /// </summary>
        void FilterConflictsUnderAddInConflict(
            HashSet<object> srcItemsUnderAdds, 
            HashSet<object> dstItemsUnderAdds,
            MergeConflictArray conflicts)
        {
            for (int i = conflicts.Count - 1; i >= 0; i--)
            {
                MergeConflict conflict = (MergeConflict)conflicts[i];

                if (srcItemsUnderAdds != null &&
                    srcItemsUnderAdds.Contains(conflict.SrcDiff.ItemId))
                {
                    conflicts.RemoveAt(i);
                    // Already removed; continuing avoids a second RemoveAt on the same index.
                    continue;
                }

                if (conflict.DstDiff == null)
                    continue;

                if (dstItemsUnderAdds != null &&
                    dstItemsUnderAdds.Contains(conflict.DstDiff.ItemId))
                {
                    conflicts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// foreach casts each entry to DirectoryConflict; the indexer assignment lets duplicate ids
        /// overwrite instead of throwing as Dictionary.Add would.
        /// </summary>
        void FillSourceItemIdsFromConflictList(
            MergeConflictArray conflicts, 
            Dictionary<object, object> cache)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                cache[conflict.SrcDiff.ItemId] = null;
            }
        }

        void FillDestinationItemIdsFromConflictList(
            MergeConflictArray conflicts,
            Dictionary<object, object> cache)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                cache[conflict.DstDiff.ItemId] = null;
            }
        }

        void FillItemIdsFromDifferenceList<T>(
            List<T> diffs, 
            Dictionary<object, object> cache)
            where T : Difference
        {
            foreach (T difference in diffs)
            {
                cache[difference.ItemId] = null;
            }
        }

        /// <summary>
        /// Removes every diff whose item id is a key of the cache, walking backwards;
        /// CleanDiffMovedListBasedOnItemIds does the same for moved diffs.
        /// </summary>
        void CleanDifferenceListBasedOnItemIds(
            List<DiffChanged> diffs, Dictionary<object, object> cache)
        {
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                object itemId = diffs[i].ItemId;

                if (!cache.ContainsKey(itemId))
                    continue;

                diffs.RemoveAt(i);
            }
        }

        void CleanDiffMovedListBasedOnItemIds(
            List<DiffMoved> diffs, Dictionary<object, object> cache)
        {
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                object itemId = diffs[i].ItemId;

                if (!cache.ContainsKey(itemId))
                    continue;

                diffs.RemoveAt(i);
            }
        }

        /// <summary>
        /// A null node means the path was not found in the tree. If the node's own id is already in
        /// the set, it was gathered as a descendant of another conflicting directory, so its
        /// subtree is already there.
        /// </summary>
        static void AddChildrenItemsToCache(
            TreeNode node, HashSet<object> cache)
        {
            if (node == null)
                return;

            if (!node.HasChildren)
                return;

            if (cache.Contains(node.ItemId))
                return;

            FillWithChildren (node.Children, cache);
        }

        static void FillWithChildren(System.Collections.IEnumerable children, HashSet<object> cache)
        {
            foreach (TreeNode child in children)
            {
                if (child == null)
                    continue;

                // HashSet.Add returns false for a known id, which also skips recursing into a
                // subtree that was already gathered.
                if (!cache.Add(child.ItemId))
                    continue;

                if (!child.HasChildren)
                    continue;

                FillWithChildren(child.Children, cache);
            }
        }

        /// <summary>
        /// Resolves the tree node for a diff, either through an item-id cache of directories or by
        /// walking the diff's path from the root.
        /// </summary>
        internal class DirectoryTreeNodeRetriever
        {
            internal static DirectoryTreeNodeRetriever Initialize(
                TreeNode tree, int conflictsCount)
            {
                Dictionary<object, TreeNode> cache = null;

                // Below the threshold the cache stays null and every lookup walks the path.
                if (conflictsCount > 10000)
                    cache = BuildDirectoriesCache(tree);

                return new DirectoryTreeNodeRetriever(tree, cache);
            }

            DirectoryTreeNodeRetriever(
                TreeNode tree, 
                Dictionary<object, TreeNode> cache)
            {
                mTree = tree;
                mDirectoriesCache = cache;
            }

            /// <summary>
            /// The cache holds the root and directories only, so a cache miss for a file or for an
            /// unknown id falls back to the path walk.
            /// </summary>
            internal TreeNode GetNode(Difference diff)
            {
                TreeNode parentDir;
                if (mDirectoriesCache != null &&
                    mDirectoriesCache.TryGetValue(diff.ItemId, out parentDir))
                {
                    return parentDir;
                }

                return TreeWalker.GetNodeForPath(diff.Path, mTree);
            }

            /// <summary>
            /// Breadth-first walk that records the root whatever its kind, then enqueues only
            /// non-null directory children. The indexer lets a later node with the same item id
            /// replace an earlier one.
            /// </summary>
            static Dictionary<object, TreeNode> BuildDirectoriesCache(TreeNode tree)
            {
                Dictionary<object, TreeNode> result =
                    new Dictionary<object, TreeNode>();

                Queue<TreeNode> toProcess = new Queue<TreeNode>();
                toProcess.Enqueue(tree);

                while (toProcess.Count > 0)
                {
                    TreeNode currentNode = toProcess.Dequeue();
                    result[currentNode.ItemId] = currentNode;

                    if (!currentNode.HasChildren)
                        continue;

                    foreach (TreeNode childNode in currentNode.Children)
                    {
                        if (childNode == null)
                            continue;

                        if (!childNode.IsDirectory())
                            continue;

                        toProcess.Enqueue(childNode);
                    }
                }
                return result;
            }

            readonly TreeNode mTree;
            readonly Dictionary<object, TreeNode> mDirectoriesCache;
        }

        readonly MergeTreeResult mResult;
        readonly List<Difference> mDiscardedAdds;
        readonly List<Difference> mDiscardedMoves;
        readonly bool mbMultipleDiffsPerItem;
    }
}
