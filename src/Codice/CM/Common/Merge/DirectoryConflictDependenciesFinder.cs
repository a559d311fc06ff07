/*
 * Collects, for a directory conflict being applied or undone, the parent directory adds and the
 * moves that must go with it. GetConflictDependencies first takes from moveDependencies any move
 * whose source lies inside a directory add being undone. It then queues the applied operations,
 * the undone deletes and moves rewritten in apply form, and those taken moves, and
 * FillDependencies walks the queue looking for each operation's missing parent. The caller's
 * addDependencies and moveDependencies lists are changed in place, and sharedAddDependencies
 * remembers, by parent item id, each add claimed from addDependencies so later searches can reuse
 * it.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Result of the search: once FillDependencies reverses it, Added has the outermost ancestors
    /// first, and Moved holds the moves taken for undone directory adds.
    /// </summary>
    internal class DirectoryConflicDependencies
    {
        internal bool IsEmpty()
        {
            return Added.Count == 0 && Moved.Count == 0;
        }

        internal List<DiffChanged> Added = new List<DiffChanged>();
        internal List<DiffMoved> Moved = new List<DiffMoved>();
    }

    internal static class DirectoryConflictDependenciesFinder
    {
        internal static DirectoryConflicDependencies GetConflictDependencies(
            List<Difference> opsToApply,
            List<Difference> opsToUndo,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            IItemLoadedChecker loadedChecker,
            IItemUnderFolderChecker underFolderChecker)
        {
            DirectoryConflicDependencies dependencies = new DirectoryConflicDependencies();

            // Check undone operations: an applied "move" could've recreated an existing folder.
            //
            // If this is the case and we need to delete it because it's a conflict, we need to
            // add the move that was applied as a dependency because the folder will be hidden
            // under it when the dir conflict will be deleted.
            //
            // Note that in that case there won't be any 'add' dependency because the folder is
            // already existing

            List<DiffMoved> undoOperationsDependencies = GetUndoOperationsDependencies(
                opsToUndo, moveDependencies, underFolderChecker);

            // A null result means there was nothing to undo or no move to check.
            if (undoOperationsDependencies != null && undoOperationsDependencies.Count > 0)
                dependencies.Moved.AddRange(undoOperationsDependencies);

            // The taken moves are queued as well, so their own missing parents get searched.
            Queue<Difference> operationsQueue = GetOperationsToSearchDependencies(
                opsToApply, opsToUndo, undoOperationsDependencies);

            FillDependencies(
                operationsQueue,
                addDependencies,
                sharedAddDependencies,
                dependencies,
                loadedChecker);

            return dependencies;
        }

        /// <summary>
        /// Only undone Added directories are checked. Each move whose source parent is that
        /// directory or lies below it is removed from moveDependencies and collected. The collected
        /// list grows across all undone directories, and FilterMovesUnderMoveOnDependencies then
        /// hands back any collected move nested under another collected directory move.
        /// </summary>
        static List<DiffMoved> GetUndoOperationsDependencies(
            List<Difference> opsToUndo,
            List<DiffMoved> moveDependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            if (opsToUndo == null || opsToUndo.Count == 0)
                return null;

            if (moveDependencies == null || moveDependencies.Count == 0)
                return null;

            List<DiffMoved> undoOperationsDependencies = new List<DiffMoved>();

            foreach (Difference undone in opsToUndo)
            {
                if (undone.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!undone.IsDirectory)
                    continue;

                // Walks backwards so RemoveAt does not shift entries still to be visited.
                int depIdx = moveDependencies.Count - 1;

                while (depIdx >= 0)
                {
                    DiffMoved mvDependency = moveDependencies[depIdx];

                    if (IsMoveSrcUnderFolder(mvDependency, undone.ItemId, underFolderChecker))
                    {
                        undoOperationsDependencies.Add(mvDependency);
                        moveDependencies.RemoveAt(depIdx);
                    }

                    depIdx--;
                }

                FilterMovesUnderMoveOnDependencies(
                    undone, undoOperationsDependencies, moveDependencies, underFolderChecker);
            }

            return undoOperationsDependencies;
        }

        /// <summary>
        /// Queue order is applied ops, then undone ops in apply form, then the taken moves; any of
        /// the lists may be null or empty.
        /// </summary>
        static Queue<Difference> GetOperationsToSearchDependencies(
            List<Difference> opsToApply,
            List<Difference> opsToUndo,
            List<DiffMoved> movesToApply)
        {
            Queue<Difference> candidates = new Queue<Difference>();

            // Filter candidates from opsToApply
            if (opsToApply != null && opsToApply.Count > 0)
                QueueCandidates(opsToApply, candidates);

            // Filter candidates from opsToUndo
            if (opsToUndo != null && opsToUndo.Count > 0)
                QueueCandidatesToUndo(opsToUndo, candidates);

            if (movesToApply != null && movesToApply.Count > 0)
                QueueCandidates(movesToApply, candidates);

            return candidates;
        }

        /// <summary>
        /// Breadth-first search. Each parent found is queued so that its own missing parent is
        /// found in turn. A parent found again is moved to the end instead of duplicated.
        /// </summary>
        static void FillDependencies(
            Queue<Difference> candiates,
            List<DiffChanged> addDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            DirectoryConflicDependencies dependencies,
            IItemLoadedChecker loadedChecker)
        {
            while (candiates.Count > 0)
            {
                Difference currentDifference = candiates.Dequeue();

                // Changed and Deleted operations are not searched for missing parents.
                if (!NeedCheckDependencies(currentDifference))
                    continue;

                DiffChanged parent = (DiffChanged)GetMissingParent(
                    currentDifference,
                    sharedAddDependencies,
                    addDependencies,
                    loadedChecker);

                // Add the parent as dependency
                if (parent == null)
                    continue;

                // Remove then Add moves a parent found again to the end: finding A, then B, then A
                // again leaves [B, A].
                dependencies.Added.Remove(parent);
                dependencies.Added.Add(parent);
                candiates.Enqueue(parent);
            }

            // Reverse puts the last found, outermost ancestor first: for an add under /a/b that
            // finds /a/b and then /a, Added becomes [/a, /a/b].
            dependencies.Added.Reverse();
        }

        static bool NeedCheckDependencies(Difference op)
        {
            return op.Status != Difference.DiffNodeStatus.Changed &&
                op.Status != Difference.DiffNodeStatus.Deleted;
        }

        /// <summary>
        /// First looks in addDependencies for an add whose item is op's parent; a match is removed
        /// from that list, stored in sharedAddDependencies under the parent id and returned.
        /// Otherwise an add stored there earlier is returned, unless loadedChecker reports the
        /// parent at op's parent path as already loaded. Null means neither source has a parent to
        /// add.
        /// </summary>
        static Difference GetMissingParent(
            Difference op,
            Dictionary<object, Difference> sharedAddDependencies,
            List<DiffChanged> addDependencies,
            IItemLoadedChecker loadedChecker)
        {
            // Scans from the end, so the last matching entry in the list is the one claimed.
            for (int i = addDependencies.Count - 1; i >= 0; i--)
            {
                Difference add = addDependencies[i];

                if (!op.ParentItemId.Equals(add.ItemId))
                    continue;

                sharedAddDependencies[op.ParentItemId] = add;
                addDependencies.RemoveAt(i);
                return add;
            }

            Difference parentCandidate;

            if (!sharedAddDependencies.TryGetValue(op.ParentItemId, out parentCandidate))
                return null;

            // If we have a dependency in sharedAddDependencies but
            // its parent is already loaded, just skip it as a candidate:
            // it has already been added and we should not reapply it

            if (loadedChecker.IsItemLoaded(
                MergePathOperations.GetParent(op.Path), 
                op.ParentItemId))
            {
                return null;
            }

            return parentCandidate;
        }


        /// <summary>
        /// Looks only at the move's source side: true when the source parent is folderId itself or
        /// the checker places it below that folder.
        /// </summary>
        static bool IsMoveSrcUnderFolder(
            DiffMoved mv, object folderId, IItemUnderFolderChecker underFolderChecker)
        {
            if (mv.SrcParentItemId.Equals(folderId))
                return true;

            return underFolderChecker.IsItemUnderFolder(
                MergePathOperations.GetParent(mv.SrcPath), mv.SrcParentItemId, folderId);
        }

        /// <summary>
        /// Leaves only the outermost moves as dependencies. Each collected move that sits under
        /// another collected directory move is removed and added back to movesToApply, which is the
        /// caller's moveDependencies. With fewer than two moves nothing can be nested.
        /// </summary>
        static void FilterMovesUnderMoveOnDependencies(
            Difference add,
            List<DiffMoved> dependencies,
            List<DiffMoved> movesToApply,
            IItemUnderFolderChecker underFolderChecker)
        {
            if (dependencies == null || dependencies.Count <= 1)
                return;

            for (int i = dependencies.Count - 1; i >= 0; i--)
            {
                DiffMoved mv = dependencies[i];
                if (!IsMoveUnderMoveDependency(mv, add, dependencies, underFolderChecker))
                    continue;

                dependencies.RemoveAt(i);
                movesToApply.Add(mv);
            }
        }

        static bool IsMoveUnderMoveDependency(
            DiffMoved mv,
            Difference add,
            List<DiffMoved> dependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            // A move whose source parent is the undone directory itself always stays a dependency.
            if (mv.SrcParentItemId.Equals(add.ItemId))
                return false;

            // Rechecked on each call because the caller's loop shrinks the list as it removes
            // moves.
            if (dependencies.Count <= 1)
                return false;

            foreach (DiffMoved otherMover in dependencies)
            {
                if (otherMover == mv)
                    continue;

                if (!otherMover.IsDirectory)
                    continue;

                if (IsMoveSrcUnderFolder(mv, otherMover.ItemId, underFolderChecker))
                    return true;
            }

            return false;
        }

        static void QueueCandidates<T>(List<T> ops, Queue<Difference> candidates)
            where T : Difference
        {
            foreach (T op in ops)
                candidates.Enqueue(op);
        }

        /// <summary>
        /// Only deletes and moves are queued, each turned into the operation that undoing it
        /// performs; other statuses are dropped.
        /// </summary>
        static void QueueCandidatesToUndo(List<Difference> opsToUndo, Queue<Difference> candidates)
        {
            foreach (Difference opToUndo in opsToUndo)
            {
                if (opToUndo.Status == Difference.DiffNodeStatus.Deleted)
                    candidates.Enqueue(ConvertDeleteToUndoIntoApplyForm(opToUndo));
                else if (opToUndo.Status == Difference.DiffNodeStatus.Moved)
                    candidates.Enqueue(ConvertMoveToUndoInToApplyForm(opToUndo as DiffMoved));
            }
        }

        /// <summary>
        /// Undoing a delete brings the item back, so it is queued as an Added DiffChanged with the
        /// same path and parent.
        /// </summary>
        static Difference ConvertDeleteToUndoIntoApplyForm(Difference delete)
        {
            return new DiffChanged(
                delete.RevInfo, 
                delete.ItemFSProtection,
                delete.Path, 
                delete.ParentItemId, 
                Difference.DiffNodeStatus.Added);
        }

        /// <summary>
        /// Revisions, paths and parent ids are swapped pairwise, so the result moves the item from
        /// the old destination back to the old source.
        /// </summary>
        static DiffMoved ConvertMoveToUndoInToApplyForm(DiffMoved moveToUndo)
        {
            // Conservative approach: set source -> destination from a undo operation
            return new DiffMoved(
                moveToUndo.DstRevInfo,
                moveToUndo.SrcRevInfo, 
                moveToUndo.ItemFSProtection,
                moveToUndo.DstPath,
                moveToUndo.DstParentItemId,
                moveToUndo.SrcPath,
                moveToUndo.SrcParentItemId);
        }
    }
}
