/*
 * Replays a changed tree onto a result tree, walking both level by level and editing the result in
 * place. ApplyChanges returns the result nodes it added or replaced, and it records whether any
 * delete, move, add or copy happened. At each level, deletes and move sources are handled before
 * adds, copies, move destinations and normal nodes. The movedResultNodes map, keyed by revision
 * ItemId, is shared across the whole walk, so both halves of a move end up on one result node
 * whichever half is met first. Node building, lookup, adding and removal go through the
 * TreeOperations instance.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
#pragma warning disable 219
    internal class ChangedTreeApplier
    {
        /// <summary>
        /// bApplyCoOnRevision decides whether checked-out entries get their revision info swapped
        /// for a locally-changed copy.
        /// </summary>
        internal ChangedTreeApplier(
            TreeOperations treeOperations,
            bool bApplyCoOnRevision)
        {
            mTreeOperations = treeOperations;
            mbApplyCoOnRevision = bApplyCoOnRevision;
        }

        internal List<TreeNode> ApplyChanges(
            TreeNode result, ChangedNode changed)
        {
            // TickCount is in milliseconds, and only runs slower than 100 ms are logged.
            int elapsed = System.Environment.TickCount;

            // The flag and the list are reset on each call, so a reused applier reports only on
            // its latest ApplyChanges.
            ResetStructureChanges();
            mChangedNodes = new List<TreeNode>();

            // A fresh map per call keeps move pairing from leaking between calls.
            Dictionary<long, TreeNode> movedResultNodes =
                new Dictionary<long, TreeNode>();

            DoApplyChanges(result, changed, movedResultNodes);

            elapsed = System.Environment.TickCount - elapsed;

            if (elapsed > 100)
                mLog.DebugFormat("Apply changes took {0}ms", elapsed);

            return mChangedNodes;
        }

        internal bool HasAppliedStructureChanges()
        {
            return mbHasStructureChanges;
        }

        void DoApplyChanges(
            TreeNode result,
            ChangedNode changed,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            // Protection and checkout apply to the node itself, even when it has no children to
            // recurse into.
            AssignFsProt(result, changed);

            if (changed.CheckedOut)
                MarkRevisionAsLocallyChangedIfNeeded(result);

            if (!changed.HasChildren)
                return;

            // The order matters: the second pass builds its name index from result's children
            // after deletes and move sources have already been removed.
            ProcessMoveSrcAndDeletes(result, changed, movedResultNodes);
            ProcessAddedCopiedMovedDstNormalAndXlink(result, changed, movedResultNodes);
        }

        void MarkRevisionAsLocallyChangedIfNeeded(TreeNode result)
        {
            if (!mbApplyCoOnRevision)
                return;

            // Nodes without revision info are skipped, and so are those already marked checked
            // out, so the copy is made at most once.
            if (result.RevInfo == null || result.RevInfo.CheckedOut)
                return;

            RevisionInfo locallyChangedRevInfo = CloneRevisionInfoAsLocallyChanged(result.RevInfo);
            result.UpdateRevisionInfo(locallyChangedRevInfo);
        }

        static RevisionInfo CloneRevisionInfoAsLocallyChanged(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            // Only the fields assigned below are carried into the locally-changed subtype.
            LocallyChangedRevisionInfo locallyChangedRevInfo = new LocallyChangedRevisionInfo();

            locallyChangedRevInfo.BranchId = revInfo.BranchId;
            locallyChangedRevInfo.Changeset = revInfo.Changeset;
            locallyChangedRevInfo.Comment = revInfo.Comment;
            locallyChangedRevInfo.GUID = revInfo.GUID;
            locallyChangedRevInfo.Hash = revInfo.Hash;
            locallyChangedRevInfo.Id = revInfo.Id;
            locallyChangedRevInfo.ItemId = revInfo.ItemId;
            locallyChangedRevInfo.Owner = revInfo.Owner;
            locallyChangedRevInfo.ParentId = revInfo.ParentId;
            locallyChangedRevInfo.RepId = revInfo.RepId;
            locallyChangedRevInfo.Size = revInfo.Size;
            locallyChangedRevInfo.Type = revInfo.Type;
            locallyChangedRevInfo.UtcTimeStamp = revInfo.UtcTimeStamp;

            return locallyChangedRevInfo;
        }

        void ProcessMoveSrcAndDeletes(
            TreeNode result,
            ChangedNode changed,
            Dictionary<long,
            TreeNode> movedResultNodes)
        {
            foreach (ChangedNode changedChild in changed.Children)
            {
                if (changedChild.Deleted)
                {
                    MarkStructureChanges();
                    ProcessDelete(result, changedChild, movedResultNodes);
                    continue;
                }

                if (changedChild.MovedSrc)
                {
                    MarkStructureChanges();
                    ProcessMoveSrc(result, changedChild, movedResultNodes);
                }
            }
        }

        void ProcessAddedCopiedMovedDstNormalAndXlink(
            TreeNode result,
            ChangedNode changed,
            Dictionary<long,
            TreeNode> movedResultNodes)
        {
            // The index is built once per level from result's current children and is passed to
            // AddNewNode for each added or copied child. Add throws on duplicate names.
            Dictionary<string, TreeNode> hashedChildrenToAdd =
                HashChildren(result);

            foreach (ChangedNode changedChild in changed.Children)
            {
                if (changedChild.Added || changedChild.Copied)
                {
                    MarkStructureChanges();
                    ProcessAddedCopied(result, changedChild, hashedChildrenToAdd, movedResultNodes);
                    continue;
                }

                if (changedChild.MovedDst)
                {
                    MarkStructureChanges();
                    ProcessMovedDst(result, changedChild, movedResultNodes);
                    continue;
                }

                if (changedChild.Normal)
                {
                    // Normal children are not structure changes, so the flag is left alone here.
                    ProcessNormal(result, changedChild, movedResultNodes, false);
                }
            }
        }

        static Dictionary<string, TreeNode> HashChildren(TreeNode node)
        {
            if (!node.HasChildren)
                return new Dictionary<string, TreeNode>(0);

            Dictionary<string, TreeNode> hashed =
                new Dictionary<string, TreeNode>(node.ChildrenCount);

            foreach (TreeNode child in node.Children)
            {
                ChangedNode chgChild = child as ChangedNode;
                if (chgChild != null)
                {
                    // Entries that are themselves move sources or deletions are left out of the
                    // name index.
                    if (chgChild.MovedSrc || chgChild.Deleted)
                        continue;
                }

                hashed.Add(child.Name, child);
            }

            return hashed;
        }

        //
        // This method is designed to avoid infinity recursions
        //
        void ProcessMoveSrcAndNormalOnDelete(
            TreeNode result, ChangedNode changed,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            // Unlike the regular passes, this one handles no adds and sets no structure flag. It
            // only follows move sources, normal entries and nested deletes below a deleted
            // directory.
            foreach (ChangedNode changedChild in changed.Children)
            {
                if (changedChild.MovedSrc)
                {
                    ProcessMoveSrc(result, changedChild, movedResultNodes);
                    continue;
                }

                if (changedChild.Normal)
                {
                    ProcessNormal(result, changedChild, movedResultNodes, true);
                    continue;
                }

                if (changedChild.Deleted)
                {
                    ProcessDelete(result, changedChild, movedResultNodes);
                    continue;
                }
            }
        }

        void ProcessMoveSrc(
            TreeNode result,
            ChangedNode mvSrcChild,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            CheckMoveReference(mvSrcChild);

            bool bRemoveSrc = true;

            ChangedNode mvDst = mvSrcChild.GetMoveReference();

            TreeNode resultSrcMoved;

            // The key is the revision ItemId, the same key that ProcessMovedDst uses for the
            // destination half.
            if (!movedResultNodes.TryGetValue(mvSrcChild.RevInfo.ItemId, out resultSrcMoved))
            {
                //first time existing: new move
                resultSrcMoved = mTreeOperations.BuildResultNode(result, mvSrcChild);
                // Example: moving "a.txt" to "b.txt" builds a node from the source, then renames
                // it "b.txt" and gives it the destination's revision info.
                resultSrcMoved.Name = mvDst.Name;
                resultSrcMoved.UpdateRevisionInfo(mvDst.RevInfo);
                movedResultNodes.Add(mvSrcChild.RevInfo.ItemId, resultSrcMoved);
            }
            else
            {
                //existing move: the result has already a clone of the src node
                //in such case, we must not remove the src node from the parent but we still need to
                //move to the destination all the changed children of the src

                TreeNode srcNodeFound = mTreeOperations.FindNode(result, mvSrcChild.RevInfo.ItemId, false);
                if (srcNodeFound == null)
                {
                    //should not fall here
                    bRemoveSrc = false;
                    srcNodeFound = mvDst;
                }

                // The destination half was met first and registered its own node. The children of
                // the source found in result are set onto that node, so they follow the move.
                TreeNodeServer.SetChildren(resultSrcMoved, srcNodeFound, true);
            }

            if (bRemoveSrc)
            {
                //should not be added, because the src must be removed from the parent
                mTreeOperations.RemoveChild(result, mvSrcChild.RevInfo.ItemId);
            }

            // Changes recorded below the destination are then applied to the moved node, wherever
            // it is attached.
            DoApplyChanges(resultSrcMoved, mvDst, movedResultNodes);
        }

        void ProcessDelete(
            TreeNode result,
            ChangedNode changedChild,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            // The removed node is kept because, if the deletion has changed descendants, they are
            // replayed on it.
            TreeNode deleted = mTreeOperations.RemoveChild(result, changedChild.ItemId);

            if (!changedChild.HasChildren)
                return;

            // restore this node and all modified children to detect src changes
            deleted = mTreeOperations.BuildChangedNode(deleted);
            ProcessMoveSrcAndNormalOnDelete(deleted, changedChild, movedResultNodes);
        }

        void ProcessAddedCopied(
            TreeNode result,
            ChangedNode changedChild,
            Dictionary<string, TreeNode> parentHashedChildrenToCheckAdd,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            TreeNode childToAdd = mTreeOperations.AddNewNode(
                result, changedChild, parentHashedChildrenToCheckAdd);

            // Added and copied nodes are reported first, and then their own children are applied
            // recursively.
            mChangedNodes.Add(childToAdd);

            DoApplyChanges(childToAdd, changedChild, movedResultNodes);
        }

        void ProcessMovedDst(
            TreeNode result,
            ChangedNode changedChild,
            Dictionary<long, TreeNode> movedResultNodes)
        {
            CheckMoveReference(changedChild);

            TreeNode mvDst;
            if (!movedResultNodes.TryGetValue(
                    changedChild.RevInfo.ItemId,
                    out mvDst))
            {
                // When the destination half is met first, its node is registered here so that the
                // later source step reuses it.
                mvDst = mTreeOperations.BuildChangedNode(changedChild);
                movedResultNodes.Add(changedChild.RevInfo.ItemId, mvDst);
            }

            if (changedChild.CheckedOut)
                mTreeOperations.CheckoutNode(mvDst);

            // The node is reported and attached here even when the source step built it.
            mChangedNodes.Add(mvDst);
            mTreeOperations.AddChild(result, mvDst);
        }

        void ProcessNormal(
            TreeNode result,
            ChangedNode changedChild,
            Dictionary<long, TreeNode> movedResultNodes,
            bool bProcessOnDelete)
        {
            // This check is necessary to prevent unchanged directories from being added
            // to the .plastic/localChanges.conf file, but not for files as we need the
            // file information of every item
            if (!changedChild.CheckedOut && !changedChild.HasChildren && !changedChild.Xlinked
                && changedChild.IsDirectory())
                return;

            TreeNode resultNormalChild = BuildResultNodeForNormal(result, changedChild, mTreeOperations);

            // Below a deleted directory, the rebuilt node is neither put back into the result nor
            // reported. It only serves to reach moved items further down.
            if (!bProcessOnDelete)
            {
                mChangedNodes.Add(resultNormalChild);
                TreeNodeServer.ReplaceChildByItemId(result, resultNormalChild, changedChild.ItemId);
            }
            DoApplyChanges(resultNormalChild, changedChild, movedResultNodes);
        }

        static TreeNode BuildResultNodeForNormal(
            TreeNode parent, ChangedNode changedChild, TreeOperations treeOperations)
        {
            if (!changedChild.Xlinked)
                return treeOperations.BuildResultNode(parent, changedChild);

            // Xlinks on normal items are not supported on the client, so in this case we replace the result
            // child by the changed child with the revision info from parent (i.e. the xlink workspace/repository)
            // and the file changes
            TreeNode parentChild = parent.GetChildByItemId(changedChild.Xlink.GUID);
            // The replacement keeps the protection of the parent's child found under the xlink
            // GUID.
            TreeNode resultBuiltNode = treeOperations.BuildChangedNode(changedChild);
            resultBuiltNode.ItemFSProtection = parentChild.ItemFSProtection;
            return resultBuiltNode;
        }

        //
        // Internal private
        //

        private void AssignFsProt(TreeNode result, ChangedNode changed)
        {
            if (changed.CheckinData == null)
                return;

            // A value of -1 means there is no protection to assign, so the result keeps its
            // current value.
            if (changed.CheckinData.ItemFSProtection == -1)
                return;

            result.ItemFSProtection = changed.CheckinData.ItemFSProtection;
        }

        private void CheckMoveReference(ChangedNode moved)
        {
            // Both move handlers rely on GetMoveReference to pair a source with its destination.
            CmAssert.CheckNull(moved.GetMoveReference(),
                "The changes applier cannot work without the moved references");
        }

        void MarkStructureChanges()
        {
            mbHasStructureChanges = true;
        }

        void ResetStructureChanges()
        {
            mbHasStructureChanges = false;
        }

        List<TreeNode> mChangedNodes;
        TreeOperations mTreeOperations;
        bool mbApplyCoOnRevision;
        bool mbHasStructureChanges;

        static readonly ILog mLog = LogManager.GetLogger("ChangedTreeApplier");
    }
#pragma warning restore 219
}
