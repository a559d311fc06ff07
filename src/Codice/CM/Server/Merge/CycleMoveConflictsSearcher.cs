/*
 * Detects pairs of directory moves that, taken together, would put each directory inside the
 * other. For a pair to qualify, the destination move must place its directory under the
 * source-moved directory, and the source move must place its directory under the destination-moved
 * one. IsCycleBroken then examines the folders lying between the two items and discards the pair
 * when one of them is moved elsewhere on the other side. Remaining pairs are added as
 * CycleMoveConflicts. MovedDirectoriesCache indexes each side's directory moves lazily for those
 * checks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal static class CycleMoveConflictsSearcher
    {
        internal static void FindCycleMoveConflicts(
            List<DiffMoved> srcMoves,
            List<DiffMoved> dstMoves,
            ParentItemCache srcParentsCache,
            ParentItemCache dstParentsCache,
            MergeConflictArray cycleMoveConflicts)
        {
            // A cycle needs a move on each side, so an empty list on either side ends the search
            // before any cache is built.
            if (srcMoves.Count == 0 || dstMoves.Count == 0)
                return;

            MovedDirectoriesCache srcMovedDirs = new MovedDirectoriesCache(srcMoves);
            MovedDirectoriesCache dstMovedDirs = new MovedDirectoriesCache(dstMoves);

            foreach (DiffMoved srcMove in srcMoves)
            {
                if (!srcMove.IsDirectory)
                    continue;

                if (srcMove.RevInfo == null)
                    continue; // filters new directories

                // Every source directory move is compared with every destination directory move.
                foreach (DiffMoved dstMove in dstMoves)
                {
                    if (!dstMove.IsDirectory)
                        continue;

                    if (dstMove.RevInfo == null)
                        continue; // filters new directories

                    // Moving the same directory on both sides cannot form a cycle between two
                    // directories.
                    if (srcMove.ItemId.Equals(dstMove.ItemId))
                        continue;

                    // Both containment checks must hold. In the destination tree, dstMove's item
                    // must sit under srcMove's item, and in the source tree, srcMove's item must
                    // sit under dstMove's item. Example: the source moves /a into /b while the
                    // destination moves /b into /a.
                    if (!dstParentsCache.IsItemUnderFolder(
                        dstMove.Path, dstMove.ItemId, srcMove.ItemId))
                        continue;

                    if (!srcParentsCache.IsItemUnderFolder(
                        srcMove.Path, srcMove.ItemId, dstMove.ItemId))
                        continue;

                    if (IsCycleBroken(
                        srcMove, dstMove,
                        srcParentsCache, dstParentsCache,
                        srcMovedDirs, dstMovedDirs))
                        continue;

                    ConflictListOperations.AddConflict(
                        cycleMoveConflicts,
                        new CycleMoveConflict(srcMove, dstMove));
                }
            }
        }

        /// <summary>
        /// The source side is checked first, and destination relative parents are only computed
        /// when that test does not already break the cycle.
        /// </summary>
        static bool IsCycleBroken(
            DiffMoved srcMove,
            DiffMoved dstMove,
            ParentItemCache srcParentsCache,
            ParentItemCache dstParentsCache,
            MovedDirectoriesCache srcMovedDirs,
            MovedDirectoriesCache dstMovedDirs)
        {
            // - The srcMove item is being moved outside the dstMove hierarchy
            // - The dstMove item is being moved to a folder inside the srcMove hierarchy
            // In these cases, even if it could look like a cycle at first, it is actually a move+delete or a add+move
            // Since we don't produce cycle move conflicts in these cases

            IList<long> srcRelativeParents = srcParentsCache.GetItemRelativeParents(
                srcMove.Path, srcMove.ItemId, dstMove.RevInfo.ItemId);

            // The folders between srcMove's item and the destination-moved directory are checked
            // against the destination's directory moves, with containment tested in the
            // destination tree.
            if (IsRelativeParentMoveOutside(
                srcRelativeParents,
                dstMovedDirs,
                srcMove.ItemId,
                dstParentsCache))
                return true;

            IList<long> dstRelativeParents = dstParentsCache.GetItemRelativeParents(
                dstMove.Path, dstMove.ItemId, srcMove.RevInfo.ItemId);

            return IsRelativeParentMoveOutside(
                dstRelativeParents,
                srcMovedDirs,
                dstMove.ItemId,
                srcParentsCache);
        }

        /// <summary>
        /// Returns true as soon as one relative parent has at least one move on the other side and
        /// every such move has a destination parent outside parentId's folder. A parent with no
        /// moves, or with any move that stays under parentId, does not break the cycle. Null or
        /// empty input returns false.
        /// </summary>
        static bool IsRelativeParentMoveOutside(
            IList<long> relativeParents,
            MovedDirectoriesCache movedDirs,
            object parentId,
            ParentItemCache parentsCache)
        {
            if (relativeParents == null || relativeParents.Count == 0)
                return false;

            foreach (long relativeParentItemId in relativeParents)
            {
                List<DiffMoved> moves = movedDirs.GetDirectoryMoves(relativeParentItemId);

                if (moves == null || moves.Count == 0)
                    continue;

                bool bAllOutside = true;

                foreach (DiffMoved move in moves)
                {
                    if (parentsCache.IsItemUnderFolder(move.DstParentItemId, parentId))
                    {
                        bAllOutside = false;
                        break;
                    }
                }

                if (bAllOutside)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Indexes directory moves of existing items (RevInfo set) by RevInfo.ItemId. The index is
        /// built on the first lookup, and an unknown id gives null rather than an empty list.
        /// </summary>
        class MovedDirectoriesCache
        {
            internal MovedDirectoriesCache(List<DiffMoved> moves)
            {
                mMoves = moves;
            }

            internal List<DiffMoved> GetDirectoryMoves(long itemId)
            {
                Initialize();

                List<DiffMoved> result;
                if (mDirMovedByItem.TryGetValue(itemId, out result))
                    return result;

                return null;
            }

            void Initialize()
            {
                if (mDirMovedByItem != null)
                    return;

                mDirMovedByItem = new Dictionary<long, List<DiffMoved>>();

                foreach (DiffMoved move in mMoves)
                {
                    if (!move.IsDirectory)
                        continue;

                    if (move.RevInfo == null)
                        continue;

                    List<DiffMoved> moves;
                    // Several moves of the same directory are kept together in one list.
                    if (!mDirMovedByItem.TryGetValue(move.RevInfo.ItemId, out moves))
                    {
                        moves = new List<DiffMoved>();
                        mDirMovedByItem.Add(move.RevInfo.ItemId, moves);
                    }

                    moves.Add(move);
                }
            }

            List<DiffMoved> mMoves;

            Dictionary<long, List<DiffMoved>> mDirMovedByItem;
        }
    }
}
