/*
 * Builds a merge tree from the source side by applying the operation each directory conflict
 * discarded. For most conflicts it undoes one discarded operation and applies another.
 * Move-versus-delete conflicts get their own path: nothing happens unless the conflict has a
 * destination resolution. After that the code either deletes at the move destination, re-adds a
 * previously deleted item, or undoes and replays the move.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MergeSrcTreeBuilder : MergeTreeBuilder
    {
        internal MergeSrcTreeBuilder(IMergeTreeRevisionProvider treeProvider)
            : base(treeProvider)
        {
        }

        protected override void ApplyConflict(
            uint orgId,
            TreeNode tree,
            DirectoryConflict conflict,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The early return keeps move/delete conflicts out of the generic undo-then-apply
            // steps below.
            if (conflict is MoveSourceDeleteConflict)
            {
                DiscardMoveSourceDeleteConflict(orgId, tree, (MoveSourceDeleteConflict)conflict,
                    trId, user, clientMachine);
                return;
            }

            UndoOperation(orgId, tree, conflict.GetDiscardedOperationToUndo(), trId, user, clientMachine);
            ApplyOperation(tree, conflict.GetDiscardedOperationToApply());
        }

        void DiscardMoveSourceDeleteConflict(
            uint orgId, TreeNode tree, MoveSourceDeleteConflict conflict,
            Guid trId, SEID user, string clientMachine)
        {
            // Without a destination resolution the tree is left untouched for this conflict.
            if (!conflict.HasDestinationResolution())
            {
                return;
            }

            // The source diff is a move and the destination side deletes. The item is first
            // removed at the move's destination path, and then the destination's own diff is
            // applied.
            if (conflict.IsMoveDelete)
            {
                ApplyOperation(tree, BuildDeleteForMvDst((DiffMoved)conflict.SrcDiff));
                ApplyOperation(tree, conflict.DstDiff);

                return;
            }

            // src delete, dst move

            DiffMoved moveDify = (DiffMoved)conflict.DstDiff;

            // mDeletedRestorer comes from the base builder and may be null. If it knows the moved
            // item as previously deleted, the item is added at the move destination instead of
            // undoing anything.
            if (mDeletedRestorer != null && mDeletedRestorer.IsPreviouslyDeletedItem(moveDify.ItemId))
            {
                ApplyOperation(tree, BuildAddedForMvDst(moveDify));
                return;
            }

            UndoOperation(orgId, tree, conflict.GetDiscardedOperationToUndo(), trId, user, clientMachine);
            ApplyOperation(tree, moveDify);
        }

        /// <summary>
        /// Reuses the move's revision, protection, destination path and destination parent, so the
        /// delete targets where the move put the item.
        /// </summary>
        Difference BuildDeleteForMvDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo,
                mv.ItemFSProtection, mv.DstPath,
                mv.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }
    }
}
