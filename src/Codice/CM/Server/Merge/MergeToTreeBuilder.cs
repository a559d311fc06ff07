/*
 * Builds the server-side merge result: a changed copy of the destination tree onto which the merge
 * operations and the user's solved conflicts are replayed. BuildChangedTree creates helpers over
 * that one tree: an item finder, a path resolver on top of it, two delete restorers, a set of
 * items added during this run, and a path-in-use check. Every apply or undo step edits the tree
 * and then updates these helpers, so each later step resolves its paths against the state left by
 * the steps before it. The steps run in a fixed order: filter writable xlink adds, classify the
 * conflicts, apply directory conflicts, apply ordinary changes, apply file conflicts, apply xlink
 * conflicts, then try to give renamed items back their original names. An item placed on a path
 * that was already taken gets a free path instead, and its id is remembered for that last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Merge.ApplyMergeOperations;
using ICheckPathInUse = Codice.CM.Common.Merge.ConflictPath.ICheckPathInUse;
using MergePathOperations = Codice.CM.Common.Merge.MergePathOperations;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Holds no static state; every working object is created per BuildChangedTree call and passed
    /// down as a parameter.
    /// </summary>
    public static class MergeToTreeBuilder
    {
        /// <summary>
        /// Returns the edited destination tree. solvedConflicts may be null, which counts as no
        /// conflicts. merges.AddsToApply is changed in place, so the caller's MergeTreeResult loses
        /// its writable xlink adds.
        /// </summary>
        public static ChangedNode BuildChangedTree(
            TreeNode ancestorTree,
            TreeNode dstTree,
            MergeTreeResult merges,
            IList solvedConflicts)
        {
            // The single tree every later step edits; the finder and the path-in-use check are
            // built over this same instance, so they see each edit as soon as it is made.
            ChangedNode mergeResultTree = ChangedTreeOperations.BuildChangedNode(dstTree);

            // Maps item ids to their place in mergeResultTree; the path resolver is built on it,
            // so it must be updated after every node add, remove or move.
            TreeNodeFinder finder = new TreeNodeFinder(mergeResultTree);
            MergePathResolver pathResolver = new MergePathResolver(finder);
            // Built from dstTree; deletes applied in this run are recorded here so a later undo of
            // the same item can restore what was removed.
            DeletedTreeRestorer deletedRestorer = new DeletedTreeRestorer(dstTree);
            // Supplies ancestor subtrees when an undone delete cannot be rebuilt from the diff
            // itself or from a delete applied in this run.
            TreeRestorer treeRestorer = new TreeRestorer(ancestorTree);
            // Tracks ids of items added or restored during this run; MoveNode and RemoveNode are
            // told about them.
            SimpleCopiedItems simpleCopied = new SimpleCopiedItems();
            ICheckPathInUse checkPathInUse = new CheckPathInUse(mergeResultTree);
            // Ids of items placed on a substitute path because their own path was taken;
            // CleanUnneededPathInUseProtections revisits them at the end.
            HashSet<object> itemIdsWithPathInUseProtection = new HashSet<object>();

            // Must run before any apply step, so the removed writable xlink adds are never
            // applied.
            FilterWritableXlinksFromAddsToApply(merges.AddsToApply);

            ClassifiedSolvedConflicts classifiedSolvedConflicts =
                ClassifySolvedConflicts(solvedConflicts);

            // Directory conflicts are applied before the ordinary changes; both steps add to the
            // same protection set.
            ApplyDirectoryConflicts(
                mergeResultTree, merges, classifiedSolvedConflicts.DirectoryConflicts,
                itemIdsWithPathInUseProtection, pathResolver, finder, simpleCopied,
                deletedRestorer, treeRestorer, checkPathInUse);

            // The promoted shelve-copied ids let GetOperationsToApply accept the shelve-copied
            // entries the user resolved and reject any others.
            ApplyChanges(
                mergeResultTree, merges,
                itemIdsWithPathInUseProtection,
                GetShelveCopiedPromotedToFileConflictItemIds(classifiedSolvedConflicts.FileConflicts),
                pathResolver, finder, simpleCopied,
                deletedRestorer, checkPathInUse);

            // Runs after ApplyChanges, so conflict paths are resolved against a tree that already
            // holds those changes.
            ApplyFileConflicts(
                mergeResultTree,
                classifiedSolvedConflicts.FileConflicts,
                pathResolver, finder, simpleCopied);

            // Xlink conflicts reuse the directory-conflict path but run last, with their own
            // dependency copies.
            ApplyDirectoryConflicts(
                mergeResultTree, merges, classifiedSolvedConflicts.XlinkConflicts,
                itemIdsWithPathInUseProtection, pathResolver, finder, simpleCopied,
                deletedRestorer, treeRestorer, checkPathInUse);

            // Runs after every edit, so a name is restored only when no later step could still
            // place something on the original path.
            CleanUnneededPathInUseProtections(
                mergeResultTree, itemIdsWithPathInUseProtection, finder, checkPathInUse);

            ChangedTreeOperations.CutNodesFromTree(mergeResultTree);

            return mergeResultTree;
        }

        static void FilterWritableXlinksFromAddsToApply(
            List<DiffChanged> addsToApply)
        {
            // Since GM merges xlink changes as normal directory changes,
            // we need to filter those normal directory changes corresponding to writable xlink
            // modifications.
            // Those filtered writable xlinks will only have the DiffConflict entry, and that's
            // enough to finish up the merge with a writable-xlink-modified conflict, as expected.
            // This happens when the "writable xlink" feature is either enabled or disabled.
            for (int i = addsToApply.Count -1; i >= 0; i--)
            {
                // Walking from the end lets RemoveAt(i) drop an entry without shifting the indexes
                // still to visit; with three entries, removing index 2 leaves 0 and 1 where they
                // were.
                if (XlinkChecker.IsWritableXlinkCopied(addsToApply[i]))
                    addsToApply.RemoveAt(i);
            }
        }

        /// <summary>
        /// Each call works on fresh copies of merges.AddDependencies and merges.MoveDependencies
        /// and a fresh sharedAddDependencies dictionary. The same instances are passed to every
        /// conflict in the batch, while the directory batch and the xlink batch each get their own.
        /// </summary>
        static void ApplyDirectoryConflicts(
            ChangedNode tree,
            MergeTreeResult merges,
            List<DirectoryConflict> solvedConflicts,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            // An empty batch returns before copying the dependency lists.
            if (solvedConflicts.Count == 0)
                return;

            List<DiffChanged> addDependencies = new List<DiffChanged>(merges.AddDependencies);
            List<DiffMoved> moveDependencies = new List<DiffMoved>(merges.MoveDependencies);
            Dictionary<object, Difference> sharedAddDependencies = new Dictionary<object, Difference>();

            foreach (DirectoryConflict conflict in solvedConflicts)
            {
                // Conflicts with a destination resolution are skipped; the tree starts as the
                // destination tree, so nothing is applied for them.
                if (conflict.HasDestinationResolution())
                    continue;

                ApplyDirectoryConflict(
                    tree, conflict,
                    addDependencies, moveDependencies, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer,
                    sharedAddDependencies, checkPathInUse);
            }
        }

        /// <summary>
        /// Runs the conflict's dependency operations first, then its undos, then its applies.
        /// Because the path-in-use check looks at the live tree, a path freed by an undo is already
        /// free when an apply checks it.
        /// </summary>
        static void ApplyDirectoryConflict(
            ChangedNode tree,
            DirectoryConflict conflict,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            Dictionary<object, Difference> sharedAddDependencies,
            ICheckPathInUse checkPathInUse)
        {
            List<Difference> opsToApply = new List<Difference>();
            List<Difference> opsToUndo = new List<Difference>();

            MergeToDirectoryConflictOperations.CalculateDirectoryConflictOperations(
                conflict, deletedRestorer, opsToApply, opsToUndo);

            // No operations for this conflict means no dependency lookup and no filtering.
            if (opsToApply.Count == 0 && opsToUndo.Count == 0)
                return;

            List<Difference> dependenciesOps = GetDirectoryConflictDependencies(
                tree, addDependencies, moveDependencies, finder,
                sharedAddDependencies, opsToApply, opsToUndo);

            // The undo list and the dependency list are each filtered against opsToApply;
            // opsToApply itself is never filtered.
            opsToUndo = DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                opsToApply, opsToUndo, finder, null);
            // An empty dependency list is not passed to the filter.
            if (dependenciesOps.Count > 0)
            {
                dependenciesOps = DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                    opsToApply, dependenciesOps, finder, null);
            }

            foreach (Difference op in dependenciesOps)
            {
                ApplyOperation(
                    tree, op, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }

            foreach (Difference op in opsToUndo)
            {
                UndoOperation(
                    tree, op, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer,
                    checkPathInUse);
            }

            foreach (Difference op in opsToApply)
            {
                ApplyOperation(
                    tree, op, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }
        }

        /// <summary>
        /// Returns an empty list when the finder reports no added or moved dependencies. Otherwise
        /// it sorts them with a TreeDependenciesChecker over the live tree that has path-in-use
        /// protection enabled; the finder fills both of its last two parameters.
        /// </summary>
        static List<Difference> GetDirectoryConflictDependencies(
            ChangedNode tree,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            TreeNodeFinder finder,
            Dictionary<object, Difference> sharedAddDependencies,
            List<Difference> opsToApply,
            List<Difference> opsToUndo)
        {
            DirectoryConflicDependencies conflictDependencies =
                 DirectoryConflictDependenciesFinder.GetConflictDependencies(
                     opsToApply, opsToUndo, addDependencies,
                     moveDependencies, sharedAddDependencies, finder, finder);

            if (conflictDependencies.Added.Count == 0 && conflictDependencies.Moved.Count == 0)
                return new List<Difference>();

            // A checker is built per call, so its ordering reflects the tree as edited up to this
            // conflict.
            TreeDependenciesChecker checker = new TreeDependenciesChecker(tree);
            checker.EnablePathInUseProtection();

            return checker.GetSortedOperations(conflictDependencies.Added,
                new List<DiffChanged>(), conflictDependencies.Moved);
        }

        /// <summary>
        /// Applies the sorted ordinary merge operations; a null or empty result leaves the tree as
        /// it is.
        /// </summary>
        static void ApplyChanges(
            ChangedNode tree,
            MergeTreeResult merges,
            HashSet<object> itemIdsWithPathInUseProtection,
            HashSet<long> promotedShelveCopiedItemIds,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            ICheckPathInUse checkPathInUse)
        {
            // May throw the client-version exception when a shelve-copied entry was not promoted
            // in the file conflicts.
            List<Difference> opsToApply = GetOperationsToApply(tree, merges, promotedShelveCopiedItemIds);
            if (opsToApply == null || opsToApply.Count == 0)
                return;

            foreach (Difference op in opsToApply)
            {
                ApplyOperation(
                    tree, op, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }
        }

        /// <summary>
        /// Handles three cases. A conflict that is not a promoted shelve-copied file has its
        /// destination node set to the result revision. A promoted file that was not an add is
        /// replaced at the source path and marked checked out. A promoted add is created from the
        /// source revision, marked checked out, and registered in the finder and the added-items
        /// set.
        /// </summary>
        static void ApplyFileConflicts(
            ChangedNode tree,
            List<IntermediateFileConflict> solvedConflicts,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            foreach (IntermediateFileConflict conflict in solvedConflicts)
            {
                if (!ShelveCopiedChecker.IsPromotedShelveCopiedFile(conflict))
                {
                    // The dst node is modified with the resulting revision
                    ChangedTreeOperations.ModifyNodeForMergeToFileConflict(
                        pathResolver.GetDifferencePath(conflict.Dst),
                        conflict.Dst.ItemFSProtection,
                        conflict.ResultRevision.Id,
                        conflict.ResultRevision.Size,
                        conflict.ResultRevision.Hash,
                        tree);
                    continue;
                }

                // The replaced node already exists in the tree, so the finder needs no update
                // here.
                if (conflict.Src.Status != Difference.DiffNodeStatus.Added)
                {
                    ChangedNode changedNode = ChangedTreeOperations.ReplaceNode(
                        pathResolver.GetDifferencePath(conflict.Src),
                        conflict.ResultRevision,
                        null,
                        conflict.Src.ItemFSProtection,
                        tree);

                    FillPromotedCheckoutInfo(changedNode, conflict.ResultRevision);

                    continue;
                }

                // The node is created with Src.RevInfo, while FillPromotedCheckoutInfo stores the
                // result revision's id, hash and size in its checkin data.
                ChangedNode addedNode = ChangedTreeOperations.AddNode(
                    pathResolver.GetDifferencePath(conflict.Src),
                    conflict.Src.RevInfo,
                    null,
                    conflict.Src.ItemFSProtection,
                    tree);

                FillPromotedCheckoutInfo(addedNode, conflict.ResultRevision);

                // Registering the new item lets later path lookups and the final protection
                // cleanup find it.
                finder.AddItem(conflict.Src.ItemId, conflict.Src.ParentItemId);
                simpleCopied.AddSimpleCopied(conflict.Src.ItemId);
            }
        }

        /// <summary>
        /// Marks the node checked out and copies the result revision's id, hash and size into its
        /// checkin data; the node's own revision is left as set by the caller.
        /// </summary>
        static void FillPromotedCheckoutInfo(ChangedNode node, RevisionInfo resultRevision)
        {
            node.CheckedOut = true;
            node.CheckinData.NewId = resultRevision.Id;
            node.CheckinData.Hash = resultRevision.Hash;
            node.CheckinData.Size = resultRevision.Size;
        }

        /// <summary>
        /// Builds the list in three parts: the dependency-sorted operations minus shelve-added
        /// files, then every FS protection change, then source-side file modifications minus
        /// shelve-copied ones. The last two parts are appended without sorting.
        /// </summary>
        static List<Difference> GetOperationsToApply(
            TreeNode tree, MergeTreeResult merges, HashSet<long> promotedShelveCopiedItemIds)
        {
            TreeDependenciesChecker checker = new TreeDependenciesChecker(tree);
            List<Difference> result = checker.GetSortedOperations(merges);

            // Walking backwards keeps RemoveAt from shifting the entries still to check.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                Difference current = result[i];

                if (ShelveCopiedChecker.IsShelveAddedFile(current))
                {
                    // A shelve-added file counts only when its item was promoted in a file
                    // conflict; it is still removed here because ApplyFileConflicts adds promoted
                    // files itself.
                    if (!promotedShelveCopiedItemIds.Contains(current.RevInfo.ItemId))
                        throw BuildNotValidClientVersionException();

                    result.RemoveAt(i);
                }
            }

            // FS protection changes are appended after the sorted operations and are not part of
            // the dependency ordering.
            foreach (Difference fsp in merges.FSProtectionsToApply)
            {
                result.Add(fsp);
            }

            foreach (FileConflict fileConflict in merges.FilesModifiedOnSource)
            {
                // Promoted shelve-copied modifications are left to ApplyFileConflicts; unpromoted
                // ones stop the merge.
                if (ShelveCopiedChecker.IsShelveCopiedFile(fileConflict))
                {
                    if (!promotedShelveCopiedItemIds.Contains(fileConflict.SrcDiff.RevInfo.ItemId))
                        throw BuildNotValidClientVersionException();
                    continue;
                }
                result.Add(fileConflict.SrcDiff);
            }

            return result;
        }

        /// <summary>
        /// Returns rather than throws, so each call site reads "throw
        /// BuildNotValidClientVersionException()".
        /// </summary>
        static Exception BuildNotValidClientVersionException()
        {
            return new Exception(
                "Your client version cannot resolve this merge using the server-side merge. " +
                "Please, update your client version or use the client merge.");
        }

        /// <summary>
        /// Dispatches on the operation's status; null is ignored. An unknown status throws, whereas
        /// UndoOperation ignores it.
        /// </summary>
        static void ApplyOperation(
            ChangedNode tree,
            Difference op,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            ICheckPathInUse checkPathInUse)
        {
            if (op == null)
                return;

            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    ApplyAdded(tree, op, itemIdsWithPathInUseProtection, pathResolver, finder,
                        simpleCopied, checkPathInUse);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    ApplyChanged(tree, op, pathResolver);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    ApplyDeleted(tree, op, pathResolver, finder, simpleCopied, deletedRestorer);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    // An operation with Moved status must be a DiffMoved, or this cast throws
                    // InvalidCastException.
                    ApplyMoved(tree,
                        (DiffMoved)op,
                        itemIdsWithPathInUseProtection,
                        pathResolver,
                        finder,
                        simpleCopied,
                        checkPathInUse);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Adds the node at the resolved path. If a non-xlink add lands on an occupied path, say an
        /// existing node already sits there, GetNotUsedPath picks a free path and the item id is
        /// kept so the final cleanup can try the original name again. Xlinks skip this check.
        /// </summary>
        static void ApplyAdded(
            ChangedNode tree,
            Difference add,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string path = pathResolver.GetDifferencePath(add);

            if (!XlinkChecker.IsXlinkDiff(add) && checkPathInUse.IsPathInUse(path))
            {
                path = ConflictPath.GetNotUsedPath(path, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(add.ItemId);
            }

            ChangedTreeOperations.AddNode(
                path,
                add.RevInfo,
                XlinkChecker.GetXlinkFromDiff(add),
                add.ItemFSProtection,
                tree);

            // The new item is registered under its parent and marked as added in this run.
            finder.AddItem(add.ItemId, add.ParentItemId);
            simpleCopied.AddSimpleCopied(add.ItemId);
        }

        /// <summary>
        /// Replaces the node in place; when only the item FS protection changed, a null revision is
        /// passed instead of the diff's revision.
        /// </summary>
        static void ApplyChanged(ChangedNode tree, Difference chg, MergePathResolver pathResolver)
        {
            ChangedTreeOperations.ReplaceNode(
                pathResolver.GetDifferencePath(chg),
                chg.OnlyChangedItemFsProtection ? null : chg.RevInfo,
                XlinkChecker.GetXlinkFromDiff(chg),
                chg.ItemFSProtection,
                tree);
        }

        /// <summary>
        /// Removes the node and then updates the bookkeeping: the finder forgets the item, the
        /// delete is recorded for possible undo, and the item leaves the added-items set.
        /// </summary>
        static void ApplyDeleted(
            ChangedNode tree,
            Difference rm,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer)
        {
            string path = pathResolver.GetDifferencePath(rm);
            // A null path means the resolver could not locate the item; the delete is then skipped
            // and no bookkeeping changes.
            if (path == null)
                return;

            ChangedTreeOperations.RemoveNode(
                pathResolver.GetDifferencePath(rm), tree, simpleCopied);

            finder.RemoveItem(rm.ItemId, rm.IsDirectory);

            // Recorded so a later UndoDeleted for this item takes the deletedRestorer branch in
            // GetTreeToRestore.
            deletedRestorer.AddAppliedDeletedItem(rm.ItemId);
            simpleCopied.RemoveSimpleCopied(rm.ItemId);
        }

        /// <summary>
        /// Moves the node from its resolved source path to its destination path. Unlike adds, moves
        /// of xlinks are also checked for a taken path.
        /// </summary>
        static void ApplyMoved(
            ChangedNode tree,
            DiffMoved mv,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string dstPath = pathResolver.GetMovedDstPath(mv);

            // A taken destination path is replaced by a free one, and the item id is recorded for
            // the final cleanup.
            if (checkPathInUse.IsPathInUse(dstPath))
            {
                dstPath = ConflictPath.GetNotUsedPath(dstPath, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(mv.ItemId);
            }

            ChangedTreeOperations.MoveNode(
                pathResolver.GetMovedSrcPath(mv),
                dstPath,
                tree,
                simpleCopied.IsSimpleCopied(mv.ItemId));

            // The finder moves the item from the source parent to the destination parent, in step
            // with the tree.
            finder.MoveItem(
                mv.ItemId,
                mv.SrcParentItemId,
                mv.DstParentItemId);
        }

        /// <summary>
        /// Reverses one operation; null and any unlisted status are ignored without error.
        /// </summary>
        static void UndoOperation(
            ChangedNode tree,
            Difference op,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            if (op == null)
                return;

            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    UndoAdded(tree, op, pathResolver, finder, simpleCopied);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    UndoChanged(tree, op, pathResolver, finder);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    UndoDeleted(tree, op, itemIdsWithPathInUseProtection,
                        pathResolver, finder, simpleCopied,
                        deletedRestorer, treeRestorer, checkPathInUse);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    UndoMoved(tree,
                        (DiffMoved)op,
                        itemIdsWithPathInUseProtection,
                        pathResolver,
                        finder,
                        simpleCopied,
                        checkPathInUse);
                    break;
            }
        }

        /// <summary>
        /// Removes the node at the undo path and drops the item from the finder and from the
        /// added-items set.
        /// </summary>
        static void UndoAdded(
            ChangedNode tree,
            Difference added,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            ChangedTreeOperations.RemoveNode(
                pathResolver.GetDifferencePathToUndo(added), tree, simpleCopied);

            finder.RemoveItem(added.ItemId, added.IsDirectory);
            simpleCopied.RemoveSimpleCopied(added.ItemId);
        }

        /// <summary>
        /// Only xlink changes are reversed; any other changed operation returns without touching
        /// the tree.
        /// </summary>
        static void UndoChanged(
            ChangedNode tree,
            Difference chg,
            MergePathResolver pathResolver,
            TreeNodeFinder finder)
        {
            if (!(chg is DiffXlinkChanged))
                return;

            // Puts back the base xlink and, if the protection changed, the base protection; the
            // revision argument is null.
            ChangedTreeOperations.ReplaceNode(
                pathResolver.GetDifferencePathToUndo(chg),
                null,
                ((DiffXlinkChanged)chg).BaseXlink,
                chg.IsItemFSProtectionChanged ? chg.BaseItemFSProtection : chg.ItemFSProtection,
                tree);
        }

        /// <summary>
        /// Mirrors ApplyMoved in reverse: the node goes from its destination path back to its
        /// source path, and the finder moves it from the destination parent to the source parent.
        /// </summary>
        static void UndoMoved(
            ChangedNode tree,
            DiffMoved mv,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string srcPath = pathResolver.GetMovedSrcPathToUndo(mv);

            // A taken source path gets a free substitute, and the item id joins the set for the
            // final cleanup.
            if (checkPathInUse.IsPathInUse(srcPath))
            {
                srcPath = ConflictPath.GetNotUsedPath(srcPath, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(mv.ItemId);
            }

            ChangedTreeOperations.MoveNode(
                pathResolver.GetMovedDstPathToUndo(mv),
                srcPath,
                tree,
                simpleCopied.IsSimpleCopied(mv.ItemId));

            finder.MoveItem(
                mv.ItemId,
                mv.DstParentItemId,
                mv.SrcParentItemId);
        }

        /// <summary>
        /// Rebuilds a deleted item. The root goes under rm.ParentItemId, with path-in-use
        /// protection for non-xlinks. Its descendants are then restored breadth first under the
        /// restored parents.
        /// </summary>
        static void UndoDeleted(
            ChangedNode tree,
            Difference rm,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            // Chosen before the path is resolved; GetTreeToRestore can throw when the ancestor
            // lacks the item.
            TreeNode restoreTree = GetTreeToRestore(rm, deletedRestorer, treeRestorer);

            string path = pathResolver.GetDifferencePathToUndo(rm);

            if (!XlinkChecker.IsXlinkDiff(rm) && checkPathInUse.IsPathInUse(path))
            {
                path = ConflictPath.GetNotUsedPath(path, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(rm.ItemId);
            }

            RestoreNode(tree, path, rm.ParentItemId, restoreTree, finder, simpleCopied);

            // A leaf needs no walk over children.
            if (!restoreTree.HasChildren)
                return;

            // The children of the restored item are restored too, unless they
            // already exist in the tree.
            Queue<NodeWithPath> pending = new Queue<NodeWithPath>();
            // The walk starts from the possibly substituted path, so children follow their
            // parent's new name. A directory d holding file f and subdirectory s with file g
            // restores d, then f and s, then g.
            pending.Enqueue(new NodeWithPath(path, restoreTree));

            while (pending.Count > 0)
            {
                NodeWithPath current = pending.Dequeue();

                foreach (TreeNode child in current.Node.Children)
                {
                    // A child already in the finder is skipped along with its whole subtree, since
                    // it is never enqueued.
                    if (finder.ContainsItem(child.ItemId))
                    {
                        // Item already exists
                        continue;
                    }

                    string childPath = MergePathOperations.CombineCmPath(current.Path, child.Name);

                    // Children are registered under the restore tree node's item id, which must
                    // match the id used for the restored parent.
                    RestoreNode(tree, childPath, current.Node.RevInfo.ItemId, child, finder, simpleCopied);

                    if (child.HasChildren)
                        pending.Enqueue(new NodeWithPath(childPath, child));
                }
            }
        }

        /// <summary>
        /// Adds one node and registers it in the finder and the added-items set. A revision with a
        /// negative id is first cloned, given its parent revision id when that is positive, and
        /// given branch id -1.
        /// </summary>
        static void RestoreNode(
            ChangedNode tree,
            string path,
            long parentItemId,
            TreeNode nodeToRestore,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            // Since branch ids are not writable on the client, we have to calculate it
            // when the object is created
            RevisionInfo rev = nodeToRestore.RevInfo;
            // With Id -5 and ParentId 120, the node is added with Id 120 and BranchId -1; with
            // ParentId 0, the Id stays -5 and only BranchId becomes -1.
            if (rev != null && rev.Id < 0)
            {
                rev = RevisionInfoCloner.CloneRevision(rev);
                if (rev.ParentId > 0)
                    rev.Id = rev.ParentId;
                rev.BranchId = -1;
            }

            ChangedTreeOperations.AddNode(
                path,
                rev,
                XlinkTreeNode.GetXlink(nodeToRestore),
                nodeToRestore.ItemFSProtection,
                tree);

            finder.AddItem(nodeToRestore.ItemId, parentItemId);
            simpleCopied.AddSimpleCopied(nodeToRestore.ItemId);
        }

        /// <summary>
        /// Picks the restore source in a fixed order: an xlink change builds a new xlink node with
        /// no revision; a typed revision builds a single node from the diff; an item deleted
        /// earlier in this run uses deletedRestorer; anything else comes from the ancestor tree.
        /// </summary>
        static TreeNode GetTreeToRestore(
            Difference rm, DeletedTreeRestorer deletedRestorer, TreeRestorer treeRestorer)
        {
            string name = MergePathOperations.GetName(rm.Path);
            DiffXlinkChanged xlinkChange = rm as DiffXlinkChanged;

            if (xlinkChange != null)
                return new XlinkTreeNode(new TreeNode(name, null, rm.ItemFSProtection), xlinkChange.Xlink);

            if (rm.RevInfo.Type != EnumRevisionType.enNone)
                return new TreeNode(name, rm.RevInfo, rm.ItemFSProtection);

            if (deletedRestorer.IsPreviouslyDeletedItem(rm.ItemId))
                return deletedRestorer.GetPreviouslyDeleteTree(rm.ItemId);

            // Reached only for untyped revisions not deleted in this run; it throws when the
            // ancestor has no node for the item.
            return treeRestorer.GetItemTree(rm.RevInfo.Id, rm.RevInfo.ItemId);
        }

        /// <summary>
        /// Sorts conflicts into three lists; a null input gives three empty lists. Every element
        /// must be a MergeConflict, or the foreach cast throws.
        /// </summary>
        static ClassifiedSolvedConflicts ClassifySolvedConflicts(IList solvedConflicts)
        {
            ClassifiedSolvedConflicts result = new ClassifiedSolvedConflicts();

            if (solvedConflicts == null)
                return result;

            foreach (MergeConflict conflict in solvedConflicts)
            {
                // File conflicts are tested first, so a file conflict never reaches the xlink or
                // directory checks.
                IntermediateFileConflict fileConflict = conflict as IntermediateFileConflict;

                if (fileConflict != null)
                {
                    result.FileConflicts.Add(fileConflict);
                    continue;
                }

                // Xlink conflicts are tested before plain directory conflicts, so a
                // DirectoryConflict that is also an IXlinkConflict goes to the xlink list; one
                // that is not a DirectoryConflict makes the cast throw.
                IXlinkConflict xlinkConflict = conflict as IXlinkConflict;
                if (xlinkConflict != null)
                {
                    result.XlinkConflicts.Add((DirectoryConflict)xlinkConflict);
                    continue;
                }

                DirectoryConflict directoryConflict = conflict as DirectoryConflict;
                if (directoryConflict != null)
                {
                    result.DirectoryConflicts.Add(directoryConflict);
                    continue;
                }

                // Any other conflict type stops the whole merge.
                throw new NotSupportedException(
                    "Not supported conflict type " + conflict.GetType().Name);
            }

            return result;
        }

        // When we create a node with path in use protection (its path equals the name of another
        // node that is not currently being changed), we can restore its name to the original one
        // in the future, if the pathInUse node try to be restored and we find it in use because
        // we still have the namedInUse protection item.
        static void CleanUnneededPathInUseProtections(
            ChangedNode tree,
            HashSet<object> itemIdsWithPathInUseProtection,
            TreeNodeFinder finder,
            ICheckPathInUse checkPathInUse)
        {
            // For each protected item, this locates its current path and strips the conflict
            // suffix from its name. It renames the node to the clean name when that path is free.
            // When that path is taken, it may switch to a smaller substitute name instead.
            foreach (object itemId in itemIdsWithPathInUseProtection)
            {
                string path = finder.GetItemPath(itemId);
                // The finder has no path for the item, for example after it was removed, so it is
                // skipped.
                if (string.IsNullOrEmpty(path))
                    continue;

                string name = MergePathOperations.GetName(path);
                string cleanName = ConflictPath.GetCleanName(name);

                // Protected trees don't have the ConflictPath.CONFLICT_RESOLVER_SEPARATOR
                if (name == cleanName)
                    continue;

                // The path may not map to a ChangedNode, in which case nothing is renamed.
                ChangedNode node = TreeWalker.GetNodeForPath(path, tree) as ChangedNode;
                if (node == null)
                    continue;

                // The original name is tried in the same parent folder the item ended up in.
                string pathWithOriginalName = MergePathOperations.CombineCmPath(
                    MergePathOperations.GetParent(path), cleanName);

                // If the original path is free, the node simply takes its clean name back.
                if (!checkPathInUse.IsPathInUse(pathWithOriginalName))
                {
                    node.Name = cleanName;
                    continue;
                }

                // Restore the name of the protected node if its closer protection
                // (the path in use) is still not protected
                string newPathInUseProtection = TreeConflictPath.GetNotUsedPath(
                    pathWithOriginalName, tree);

                string newProtectionName = MergePathOperations.GetName(newPathInUseProtection);
                // The node takes the new substitute name only when IsSmallerPathInUse(name,
                // newProtectionName) holds; otherwise it keeps its current name.
                if (ConflictPath.IsSmallerPathInUse(name, newProtectionName))
                    node.Name = newProtectionName;
            }
        }

        /// <summary>
        /// Collects SrcDiff item ids of the file conflicts whose shelve-copied file was promoted;
        /// the result is empty when there are none.
        /// </summary>
        static HashSet<long> GetShelveCopiedPromotedToFileConflictItemIds(List<IntermediateFileConflict> fileConflicts)
        {
            HashSet<long> result = new HashSet<long>();

            // During the merge resolution the user can decide to promote
            // the checked modified shelve copied file.
            foreach (IntermediateFileConflict fileConflict in fileConflicts)
            {
                if (!ShelveCopiedChecker.IsPromotedShelveCopiedFile(fileConflict))
                    continue;

                result.Add(fileConflict.SrcDiff.RevInfo.ItemId);
            }
            return result;
        }

        /// <summary>
        /// A tree node together with its path, used while restoring deleted trees.
        /// </summary>
        struct NodeWithPath
        {
            internal readonly string Path;
            internal readonly TreeNode Node;

            internal NodeWithPath(string path, TreeNode node)
            {
                Path = path;
                Node = node;
            }
        }

        /// <summary>
        /// Restores item trees from the ancestor tree, indexed by item id.
        /// </summary>
        class TreeRestorer
        {
            /// <summary>
            /// The tree whose nodes are handed out; it is only read.
            /// </summary>
            readonly TreeNode mAncestorTree;
            /// <summary>
            /// Null until the first GetItemTree call, so the index is built only when an ancestor
            /// lookup is actually needed.
            /// </summary>
            Dictionary<long, TreeNode> mIndexByItem;

            internal TreeRestorer(TreeNode ancestorTree)
            {
                mAncestorTree = ancestorTree;
            }

            /// <summary>
            /// Looks the item up by item id only; revId affects nothing but which error is thrown
            /// when the item is absent.
            /// </summary>
            internal TreeNode GetItemTree(long revId, long itemId)
            {
                if (mIndexByItem == null)
                    mIndexByItem = BuildAncestorTreeIndex(mAncestorTree);

                TreeNode result;
                if (mIndexByItem.TryGetValue(itemId, out result))
                    return result;

                // A negative revision id gets the virtual-ancestor error code; any other gets the
                // plain not-found code.
                if (revId < 0)
                {
                    // If the revision is negative it means it's a conflicted node.
                    throw new CmException("ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);
                }

                // If the revision is not negative, but no node was found in the ancestor,
                // it means that the ancestor does not have the proper revisions loaded,
                // so something is wrong on the parameters we have been provided.
                throw new CmException("ITEM_NOT_FOUND", itemId);
            }

            /// <summary>
            /// Walks the ancestor tree breadth first and indexes every node that has a RevInfo.
            /// Nodes without one are left out, and for a repeated item id the node visited last
            /// wins, because the indexer overwrites.
            /// </summary>
            static Dictionary<long, TreeNode> BuildAncestorTreeIndex(TreeNode ancestorTree)
            {
                Queue<TreeNode> pending = new Queue<TreeNode>();
                pending.Enqueue(ancestorTree);

                Dictionary<long, TreeNode> result = new Dictionary<long, TreeNode>();

                while (pending.Count > 0)
                {
                    TreeNode ancestorNode = pending.Dequeue();

                    if (ancestorNode.RevInfo != null)
                        result[ancestorNode.RevInfo.ItemId] = ancestorNode;

                    if (!ancestorNode.HasChildren)
                        continue;

                    foreach (TreeNode child in ancestorNode.Children)
                    {
                        pending.Enqueue(child);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The three lists start empty, so callers iterate them without null checks.
        /// </summary>
        class ClassifiedSolvedConflicts
        {
            internal List<IntermediateFileConflict> FileConflicts = new List<IntermediateFileConflict>();
            internal List<DirectoryConflict> DirectoryConflicts = new List<DirectoryConflict>();
            internal List<DirectoryConflict> XlinkConflicts = new List<DirectoryConflict>();
        }

        /// <summary>
        /// A path counts as in use exactly when TreeWalker finds a node at it in the live result
        /// tree, so edits are reflected at once; paths use "/" as separator.
        /// </summary>
        class CheckPathInUse : ICheckPathInUse
        {
            private readonly ChangedNode mTree;

            internal CheckPathInUse(ChangedNode tree)
            {
                mTree = tree;
            }

            bool ICheckPathInUse.IsPathInUse(string path)
            {
                return TreeWalker.GetNodeForPath(path, mTree) != null;
            }

            string ICheckPathInUse.GetPathSeparator()
            {
                return "/";
            }
        }
    }
}
