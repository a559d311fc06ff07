/*
 * Decides, for one directory conflict in a merge-to, which operations go into the lists to apply
 * and to undo. A source move of an item the destination had deleted, with no destination
 * resolution, becomes an undo of that delete. Otherwise the single operation from OperationsMerger
 * is used when there is one. Failing that, the conflict's own apply and undo lists are appended.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToDirectoryConflictOperations
    {
        internal static void CalculateDirectoryConflictOperations(
            DirectoryConflict conflict,
            DeletedTreeRestorer deletedRestorer,
            List<Difference> opsToApply,
            List<Difference> opsToUndo)
        {
            // Checked first, so restoring a previously deleted item takes precedence over merging
            // the conflict's operations.
            if (NeedMoveAPreviouslyDeletedItem(conflict, deletedRestorer))
            {
                opsToUndo.Add(GetDeleteToRestore(conflict, deletedRestorer));
                return;
            }

            Difference operationToApply = OperationsMerger.MergeConflictOperations(conflict);
            if (operationToApply != null)
            {
                opsToApply.Add(operationToApply);
                return;
            }

            AddRangeToDifferencesList(opsToApply, conflict.GetOperationsToApply());
            AddRangeToDifferencesList(opsToUndo, conflict.GetOperationsToUndo());
        }

        private static bool NeedMoveAPreviouslyDeletedItem(DirectoryConflict conflict, 
            DeletedTreeRestorer deletedRestorer)
        {
            if (conflict.HasDestinationResolution())
                return false;

            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict msd = (MoveSourceDeleteConflict)conflict;

            // Only the move-delete form qualifies, and only when the restorer knows the moved item
            // id as previously deleted.
            if (!msd.IsMoveDelete)
                return false;

            return deletedRestorer.IsPreviouslyDeletedItem(
                msd.SrcDiff.ItemId);
        }

        private static DiffChanged GetDeleteToRestore(DirectoryConflict conflict, 
            DeletedTreeRestorer deletedRestorer)
        {
            // Reached only after NeedMoveAPreviouslyDeletedItem accepted a move-delete conflict;
            // the source diff is read as the move.
            DiffMoved movedOp = (DiffMoved)conflict.SrcDiff;
            TreeNode deletedNode = deletedRestorer.GetPreviouslyDeleteTree(
                movedOp.ItemId);

            // The delete is undone at the move's destination path and parent, with the moved
            // item's protection, so the item comes back there.
            return new DiffChanged(
                deletedNode.RevInfo,
                movedOp.ItemFSProtection,
                movedOp.DstPath,
                movedOp.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// Copies every element of the untyped list into the typed result list, casting each to
        /// Difference.
        /// </summary>
        private static void AddRangeToDifferencesList(List<Difference> result, IList itemsToAdd)
        {
            foreach (Difference op in itemsToAdd)
                result.Add(op);
        }
    }
}
