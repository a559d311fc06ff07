/*
 * Decides which incoming moves can be applied against the local tree and trims the deletes those
 * moves depend on. FilterMoves splits moves by whether their destination parent exists locally or
 * arrives as an add. The moves it sets aside feed FilterDeletesForFilteredMoves, which keeps
 * deletes of directories on those moves' source ancestry out of its result.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Update.Partial
{
    internal static class OutOfDateItemsFilter
    {
        /// <summary>
        /// Returns the moves to validate and puts the rest in filteredMoves; with no moves the
        /// input list itself is returned and filteredMoves stays empty.
        /// </summary>
        internal static List<DiffMoved> FilterMoves(
            MountPointId mountId,
            LazyTreeNodeCache localTreeCache,
            List<DiffMoved> moves,
            List<DiffChanged> adds,
            out List<DiffMoved> filteredMoves)
        {
            filteredMoves = new List<DiffMoved>();

            if (moves.Count == 0)
                return moves;

            List<DiffMoved> movesToValidate = new List<DiffMoved>();

            HashSet<object> addsCache = null;

            foreach (DiffMoved move in moves)
            {
                // A destination parent already in the local tree for this mount keeps the move.
                if (localTreeCache.Cache.TryGetNode(mountId, move.DstParentItemId, out TreeNode localParent))
                {
                    movesToValidate.Add(move);
                    continue;
                }

                if (adds.Count == 0)
                {
                    filteredMoves.Add(move);
                    continue;
                }

                // The set of added item ids is built once, and only when some move's destination
                // parent is not local.
                if (addsCache == null)
                    addsCache = BuildDiffsCache(adds);

                if (!addsCache.Contains(move.DstParentItemId))
                {
                    filteredMoves.Add(move);
                    continue;
                }

                movesToValidate.Add(move);
            }

            return movesToValidate;
        }

        /// <summary>
        /// Returns the deletes list itself when nothing matches, otherwise a filtered copy, so the
        /// caller's list is not modified.
        /// </summary>
        internal static List<DiffChanged> FilterDeletesForFilteredMoves(
            MountPointId mountId,
            LazyTreeNodeCache localTreeCache,
            List<DiffMoved> filteredMoves,
            List<DiffChanged> deletes)
        {
            if (deletes.Count == 0 || filteredMoves.Count == 0)
                return deletes;

            HashSet<object> deletesCache = BuildDiffsCache(deletes);
            HashSet<object> itemIdsToFilterOut = new HashSet<object>();

            foreach (DiffMoved move in filteredMoves)
            {
                // Stops early once as many ids are marked as there are deletes.
                if (itemIdsToFilterOut.Count == deletes.Count)
                    break;

                if (!localTreeCache.Cache.TryGetNode(mountId, move.SrcParentItemId, out TreeNode currentParent))
                    continue;

                // Walks from the move's source parent up through its ancestors, stopping at a
                // missing node, a node without RevInfo, an xlink node, or when no parent is found.
                while (IsValidParent(currentParent))
                {
                    if (deletesCache.Contains(currentParent.RevInfo.ItemId))
                        itemIdsToFilterOut.Add(currentParent.ItemId);

                    if (!localTreeCache.Cache.TryGetParent(currentParent, out currentParent))
                        break;
                }
            }

            if (itemIdsToFilterOut.Count == 0)
                return deletes;

            List<DiffChanged> result = new List<DiffChanged>(deletes);

            for (int i = result.Count - 1; i >= 0; i--)
            {
                if (!itemIdsToFilterOut.Contains(result[i].ItemId))
                    continue;

                result.RemoveAt(i);
            }

            return result;
        }

        static bool IsValidParent(TreeNode localParent)
        {
            return localParent != null &&
                   localParent.RevInfo != null &&
                   !XlinkTreeNode.IsXlinkNode(localParent);
        }

        static HashSet<object> BuildDiffsCache(
            List<DiffChanged> diffs)
        {
            HashSet<object> result = new HashSet<object>();
            foreach (DiffChanged diff in diffs)
            {
                result.Add(diff.ItemId);
            }

            return result;
        }
    }
}
