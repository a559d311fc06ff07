/*
 * Rewrites and orders the path operations of a merge: adds, deletes and moves. The static entry
 * point builds a one-shot checker over the caller's added, deleted and moved lists. It then runs
 * three passes in order: move cycles, moves whose source name is taken by an added folder that
 * contains their destination, and directory deletes that still contain move sources. Finally it
 * drains the lists into a DependenciesOperations. The passes edit the lists in place and keep an
 * OperationsCache, built from the adds and moves, in step, so later lookups see the temporary
 * moves created earlier.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge.Dependencies;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// The private constructor and the single static entry point make each instance single-use: it
    /// is built, processed once and read once.
    /// </summary>
    public class ComplexDependenciesChecker
    {
        /// <summary>
        /// Consulted by ContainMovesInsideDelete only when a move's source path lies inside a
        /// deleted directory's path but its source parent is not that directory; returning true
        /// makes the directory delete wait.
        /// </summary>
        public interface IDeletedSourceChecker
        {
            bool IsSourceUnderDeleted(
                DiffMoved move, Difference deleted);
        }

        /// <summary>
        /// The lists are held by reference, not copied, so every pass below changes the caller's
        /// lists.
        /// </summary>
        private ComplexDependenciesChecker(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            IDeletedSourceChecker deletedSourceChecker)
        {
            // The cache indexes only adds and moves; deletes are never looked up through it. Each
            // change to mMoved is paired with AddMove or UpdateMoveWithTmps so the cache and the
            // list stay consistent.
            mOpsCache = new Merge.Dependencies.OperationsCache(added, moved);

            mAdded = added;
            mDeleted = deleted;
            mMoved = moved;

            mDelayedDeleted = new List<DiffChanged>();

            mDeletedSourceChecker = deletedSourceChecker;
        }

        public static DependenciesOperations ProcessComplexDependencies(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            IDeletedSourceChecker deletedSourceChecker)
        {
            ComplexDependenciesChecker checker = new ComplexDependenciesChecker(
                added, deleted, moved, deletedSourceChecker);
            checker.ProcessComplexDependencies();
            return checker.GetDependenciesOperations();
        }

        /// <summary>
        /// Queue order is file deletes, then every move including the temporary ones, then
        /// directory deletes, then adds. Delayed deletes go to the separate DelayedOperations list.
        /// A directory delete that still held a move source was already removed from mDeleted, so
        /// it never enters the queue.
        /// </summary>
        DependenciesOperations GetDependenciesOperations()
        {
            DependenciesOperations result = new DependenciesOperations();

            foreach (DiffChanged delayedDeleted in mDelayedDeleted)
                result.DelayedOperations.Add(delayedDeleted);

            foreach (DiffChanged itemDeleted in mDeleted)
            {
                if (itemDeleted.IsDirectory)
                    continue;

                result.Operations.Enqueue(itemDeleted);
            }

            foreach (DiffMoved move in mMoved)
            {
                result.Operations.Enqueue(move);
            }

            foreach (DiffChanged itemDeleted in mDeleted)
            {
                if (!itemDeleted.IsDirectory)
                    continue;

                result.Operations.Enqueue(itemDeleted);
            }

            foreach (DiffChanged itemAdded in mAdded)
            {
                result.Operations.Enqueue(itemAdded);
            }

            return result;
        }

        void ProcessComplexDependencies()
        {
            // The delete pass runs last, so ContainMovesInsideDelete sees moves already split by
            // the first two passes, and the rename moves it appends are never checked for cycles.
            ProcessCycleDependencies();
            ProcessMoveIntoFolderWithSameNameDependencies();
            ProcessMoveSourceDeletedDependencies();
        }

        void ProcessCycleDependencies()
        {
            List<DiffMoved> detectedCycleMoves = new List<DiffMoved>();

            // Walks backwards because ReplaceMoveWithTmpMoves inserts at i, leaving the new pair
            // at i and i+1; the loop then continues at i-1 and never revisits them.
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                DiffMoved move = mMoved[i];
                if (CheckMoveCycle(move, detectedCycleMoves))
                    ReplaceMoveWithTmpMoves(move, i);
            }
        }

        /// <summary>
        /// Follows the chain of moves whose source is the previous move's destination. Example:
        /// with A-&gt;B and B-&gt;A, checking B-&gt;A finds A-&gt;B, then B-&gt;A again, so both
        /// are recorded and true is returned. When A-&gt;B is checked later it is already recorded
        /// and is skipped, so only one move per cycle is split. A chain that runs out of moves
        /// returns false.
        /// </summary>
        bool CheckMoveCycle(
            DiffMoved srcMove,
            List<DiffMoved> detectedCycleMoves)
        {
            if (detectedCycleMoves.Contains(srcMove))
                return false;

            List<DiffMoved> moves = new List<DiffMoved>();
            DiffMoved move = mOpsCache.GetMoveBySource(
                srcMove.DstParentItemId, srcMove.DstPath);

            // A move whose destination equals its own source does not count as a cycle.
            if (move == srcMove)
                return false;

            moves.Add(move);

            while(move != null && srcMove != move)
            {
                move = mOpsCache.GetMoveBySource(move.DstParentItemId, move.DstPath);
                moves.Add(move);
            }

            if (move == null)
                return false;

            detectedCycleMoves.AddRange(moves);
            return true;
        }

        void ProcessMoveIntoFolderWithSameNameDependencies()
        {
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                DiffMoved move = mMoved[i];

                if (IsMoveIntoAddedFolderWithSameName(move))
                    ReplaceMoveWithTmpMoves(move, i);
            }
        }

        /// <summary>
        /// Matches when an added directory sits at the move's source parent and path, and the
        /// move's destination lies inside that added directory.
        /// </summary>
        bool IsMoveIntoAddedFolderWithSameName(DiffMoved move)
        {
            Difference add = mOpsCache.GetAdded(move.SrcParentItemId, move.SrcPath);

            if (add == null)
                return false;

            if (!add.IsDirectory)
                return false;

            return IsMoveDstInsideAdd(move, add);
        }

        /// <summary>
        /// Tests the destination parent directly, then climbs ParentItemId links while each parent
        /// is itself an added item, stopping at the first parent GetAdded does not find.
        /// </summary>
        bool IsMoveDstInsideAdd(
            DiffMoved move, Difference add)
        {
            if (move.DstParentItemId.Equals(add.ItemId))
                return true;

            Difference operation = move;

            while (operation != null)
            {
                if (operation.ParentItemId.Equals(add.ItemId))
                    return true;

                operation = mOpsCache.GetAdded(operation.ParentItemId);
            }

            return false;
        }

        void ProcessMoveSourceDeletedDependencies()
        {
            // With no moves, no directory can contain a move source, so the pass is skipped.
            if (mMoved.Count == 0)
                return;

            // Backwards so RemoveAt(i) does not shift entries still to visit. Each directory taken
            // out adds exactly one entry to mDelayedDeleted, so the Reverse at the end restores
            // their original relative order.
            for (int i = mDeleted.Count - 1; i >= 0; i--)
            {
                DiffChanged del = mDeleted[i];

                if (!del.IsDirectory)
                    continue;

                if (!ContainMovesInsideDelete(del))
                    continue;

                mDeleted.RemoveAt(i);

                // If nothing else lands on the directory's path, the delete is just postponed;
                // otherwise the directory is first renamed to a temporary name and the delete of
                // that temporary path is postponed instead.
                if (!HasOverwritenWithSameName(del))
                {
                    mDelayedDeleted.Add(del);
                    continue;
                }

                ReplaceDeleteWithDelayedRenamedDelete(del);
            }

            mDelayedDeleted.Reverse();
        }

        /// <summary>
        /// The delayed delete keeps the original revision, parent, status and base data but points
        /// at the temporary path. The rename move is appended to mMoved and to the cache, so later
        /// HasOverwritenWithSameName and ContainMovesInsideDelete calls see it.
        /// </summary>
        void ReplaceDeleteWithDelayedRenamedDelete(Difference del)
        {
            string tmpDirMark = GetTmpMark();

            // del has already been removed from the list mDeleted in 
            // ProcessMoveSourceDeletedDependencies
            string tmpPath = GetPathMarkedAsTmp(del.Path, tmpDirMark);

            DiffChanged delayedChanged = new DiffChanged(del.RevInfo,
                del.ItemFSProtection,
                tmpPath,
                del.ParentItemId,
                del.Status,
                del.Base,
                del.BaseItemFSProtection);

            DiffMoved move = MergePathOperations.CreateMoveOperation(
                del.Path, del.ParentItemId,
                delayedChanged.Path, delayedChanged.ParentItemId,
                del.RevInfo, del.ItemFSProtection);

            mMoved.Add(move);
            mDelayedDeleted.Add(delayedChanged);
            mOpsCache.AddMove(move);
        }

        bool ContainMovesInsideDelete(Difference del)
        {
            // The source-parent test catches direct children without any path comparison; deeper
            // entries need both the path test against the slash-terminated path and the checker's
            // confirmation.
            string delPath = MergePathOperations.GetPathWithSlash(del.Path);

            foreach(DiffMoved move in mMoved)
            {
                if (move.SrcParentItemId.Equals(del.ItemId))
                    return true;

                if (!MergePathOperations.IsInsidePath(move.SrcPath, delPath))
                    continue;

                if (mDeletedSourceChecker.IsSourceUnderDeleted(move, del))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when a move lands on, or an add is created at, the same parent and path as the
        /// deleted directory.
        /// </summary>
        bool HasOverwritenWithSameName(Difference del)
        {
            if (mOpsCache.GetMoveByDestination(del.ParentItemId, del.Path) != null)
                return true;

            if (mOpsCache.GetAdded(del.ParentItemId, del.Path) != null)
                return true;

            return false;
        }

        /// <summary>
        /// The move is split into source to source+mark, then mark to final destination, both under
        /// the original source parent. Afterwards index moveIndex holds the rename to the temporary
        /// name and moveIndex+1 holds the move to the destination.
        /// </summary>
        void ReplaceMoveWithTmpMoves(DiffMoved move, int moveIndex)
        {
            string tmpDirMark = GetTmpMark();

            DiffMoved determinateMove = MergePathOperations.CreateMoveOperation(
                    move.SrcPath, move.SrcParentItemId,
                    GetPathMarkedAsTmp(move.SrcPath, tmpDirMark), move.SrcParentItemId,
                    move.RevInfo, move.ItemFSProtection);

            DiffMoved finalDstMove = MergePathOperations.CreateMoveOperation(
                GetPathMarkedAsTmp(move.SrcPath, tmpDirMark), move.SrcParentItemId,
                move.DstPath, move.DstParentItemId,
                move.RevInfo, move.ItemFSProtection);

            mMoved[moveIndex] = finalDstMove;
            mMoved.Insert(moveIndex, determinateMove);

            // Keeps the cache in step with mMoved, which now holds the two new moves in place of
            // the original one.
            mOpsCache.UpdateMoveWithTmps(move, determinateMove, finalDstMove);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, of which the first eight are kept;
        /// "/a/dir" becomes "/a/dir.tmp-" followed by eight hex digits. Each call yields a new
        /// mark, so a split must fetch it once and reuse it for both of its paths.
        /// </summary>
        string GetTmpMark()
        {
            return ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, GUID_DIGITS_FOR_TMP_MARK);
        }

        string GetPathMarkedAsTmp(string path, string tmpMark)
        {
            return path + tmpMark;
        }

        Merge.Dependencies.OperationsCache mOpsCache;
        List<DiffChanged> mAdded;
        List<DiffMoved> mMoved;
        List<DiffChanged> mDeleted;

        /// <summary>
        /// Directory deletes kept out of the main queue; filled only by
        /// ProcessMoveSourceDeletedDependencies and returned as DelayedOperations.
        /// </summary>
        List<DiffChanged> mDelayedDeleted;

        IDeletedSourceChecker mDeletedSourceChecker;

        const int GUID_DIGITS_FOR_TMP_MARK = 8;
    }
}
