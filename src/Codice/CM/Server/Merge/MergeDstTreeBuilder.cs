/*
 * Builds the destination tree of a merge on top of MergeTreeBuilder, applying changed nodes and
 * solved directory conflicts to a TreeNode. Along the way it records two kinds of dependencies for
 * callers: additions made for missing nodes, and moves undone inside added directories. Each
 * conflict is applied by trying, in order, a re-add of a previously deleted moved item, then a
 * single merged operation, and finally undoing and reapplying the conflict's own operations.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    internal class MergeDstTreeBuilder : MergeTreeBuilder
    {
        internal MergeDstTreeBuilder(IMergeTreeRevisionProvider treeProvider)
            : base(treeProvider)
        {
            mAddDependencies = new List<DiffChanged>();
            mMoveDependencies = new List<DiffMoved>();
        }

        internal List<DiffChanged> GetAddDependencies()
        {
            return mAddDependencies;
        }

        internal List<DiffMoved> GetMoveDependencies()
        {
            return mMoveDependencies;
        }

        /// <summary>
        /// A null change set leaves the tree untouched; a checked-out change first checks out the
        /// node passed in.
        /// </summary>
        internal void ApplyChanges(TreeNode tree, ChangedNode changes)
        {
            if (changes == null)
                return;

            if (changes.CheckedOut)
                mTreeOperations.CheckoutNode(tree);

            DoApplyChanges(tree, changes, mTreeOperations);
        }

        /// <summary>
        /// Every undo operation runs before any apply operation.
        /// </summary>
        protected override void ApplyConflict(
            uint orgId,
            TreeNode tree, DirectoryConflict conflict,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (NeedMoveAPreviouslyDeletedItem(conflict))
            {
                MoveAPreviouslyDeletedItem(tree, conflict);
                return;
            }

            if (TryUnifiedOperation(tree, conflict))
                return;

            System.Collections.IList operationsToUndo = conflict.GetOperationsToUndo();
            foreach (Difference diff in operationsToUndo)
                UndoOperation(orgId, tree, diff, trId, user, clientMachine);

            System.Collections.IList operationsToApply = conflict.GetOperationsToApply();
            foreach (Difference diff in operationsToApply)
                ApplyOperation(tree, diff);
        }

        /// <summary>
        /// Null or empty input is ignored; otherwise the adds are recorded as dependencies before
        /// the base class processes them.
        /// </summary>
        protected override void ProcessMissingNodesAdded(
            IList<DiffChanged> adds)
        {
            if (adds == null || adds.Count == 0)
                return;

            mAddDependencies.AddRange(adds);
            base.ProcessMissingNodesAdded(adds);
        }

        /// <summary>
        /// Moves the node from its current path back to the fixed source path and updates the node
        /// finder's parent. It then records a DiffMoved built with the current path and destination
        /// parent, followed by the restored path and source parent.
        /// </summary>
        protected override void DoUndoMoveInsideAdd(
            TreeNode result, DiffMoved mv, string mvSrcPathFixed)
        {
            string mvDstPath = GetPathToUndo(result, mv);

            mTreeOperations.MoveNode(
                mvDstPath, mvSrcPathFixed, mv.ItemId, result);

            mTreeNodeFinder.MoveItem(mv.ItemId, mv.DstParentItemId, mv.SrcParentItemId);

            DiffMoved mvReaddDep = new DiffMoved(
                mv.RevInfo,
                mv.ItemFSProtection,
                mvDstPath,
                mv.DstParentItemId,
                mvSrcPathFixed,
                mv.SrcParentItemId);

            mMoveDependencies.Add(mvReaddDep);
        }

        static void DoApplyChanges(
            TreeNode result, ChangedNode changed, TreeOperations treeOperations)
        {
            ChangedTreeApplier applier = new ChangedTreeApplier(
                treeOperations, true);

            applier.ApplyChanges(result, changed);
        }

        /// <summary>
        /// True only when all of these hold: the deleted restorer is enabled, the conflict has no
        /// destination resolution, and it is a move-delete MoveSourceDeleteConflict whose moved
        /// item was previously deleted.
        /// </summary>
        bool NeedMoveAPreviouslyDeletedItem(DirectoryConflict conflict)
        {
            if (mDeletedRestorer == null)
                return false;

            if (conflict.HasDestinationResolution())
                return false;

            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict treeConflict = (MoveSourceDeleteConflict)conflict;
            if (!treeConflict.IsMoveDelete)
                return false;

            return mDeletedRestorer.IsPreviouslyDeletedItem(
                treeConflict.SrcDiff.ItemId);
        }

        /// <summary>
        /// Applies an add at the move's destination, built from the moved diff, instead of the move
        /// itself.
        /// </summary>
        void MoveAPreviouslyDeletedItem(TreeNode tree, DirectoryConflict conflict)
        {
            DiffMoved diffMoved = (DiffMoved)conflict.SrcDiff;
            ApplyOperation(tree, BuildAddedForMvDst(diffMoved));
        }

        /// <summary>
        /// Applies the conflict as one operation when OperationsMerger can combine it. A null
        /// result means it cannot, and the undo-and-apply path runs instead.
        /// </summary>
        bool TryUnifiedOperation(
            TreeNode tree, DirectoryConflict conflict)
        {
            Difference opMerged = OperationsMerger.MergeConflictOperations(conflict);
            if (opMerged == null)
                return false;

            ApplyOperation(tree, opMerged);
            return true;
        }

        List<DiffChanged> mAddDependencies;
        List<DiffMoved> mMoveDependencies;
    }
}
