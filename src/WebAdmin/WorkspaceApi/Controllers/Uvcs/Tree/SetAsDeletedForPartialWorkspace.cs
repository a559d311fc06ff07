/*
 * Marks a changed-tree node and its subtree as deleted for a partial workspace. SetAsDeleted first
 * fills the changed subtree with Normal nodes for workspace children it lacks, so the deletion
 * also reaches items that had no change entry. It then walks the changed subtree breadth first,
 * reverting each node to its replaced revision and protection, clearing checkout and setting it
 * Deleted. Nodes added, or copied without a replaced revision, are removed instead. Move
 * destinations take back their source's name and parent, and the source entry is dropped.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    static class SetAsDeletedForPartialWorkspace
    {
        internal static void SetAsDeleted(TreeNode wkNode, WorkspaceTreeChangedNode chgNode, WorkspaceTreeChangedNode parentChgNode, WorkspaceTreeChangedNode chgTree)
        {
            // Complete changed tree sub-tree (this is required because FindDirtyNodes does not
            // return all unchanged nodes for partial workspaces)
            if (wkNode != null && wkNode.HasChildren)
                CompleteChangedSubTree(wkNode, chgNode);

            SetChangedTreeAsDeleted(chgNode, parentChgNode, chgTree);
        }

        /// <summary>
        /// Queues each workspace directory paired with its changed-tree counterpart, so nodes
        /// created here are also descended into when their workspace node has children.
        /// </summary>
        static void CompleteChangedSubTree(TreeNode wkNode, WorkspaceTreeChangedNode chgNode)
        {
            Queue<PendingDirToConvert> pendingToTraverse = new Queue<PendingDirToConvert>();
            pendingToTraverse.Enqueue(new PendingDirToConvert(wkNode, chgNode));

            while (pendingToTraverse.Count > 0)
            {
                PendingDirToConvert currentLevel =
                    pendingToTraverse.Dequeue();

                foreach (TreeNode child in currentLevel.WkNode.Children)
                {
                    // Children are matched by name; an existing changed node is kept as it is, and
                    // only missing ones are created.
                    WorkspaceTreeChangedNode chgChild = (WorkspaceTreeChangedNode)currentLevel.ChgNode.GetChildByName(child.Name);

                    if (chgChild == null)
                    {
                        chgChild = ConvertToWorkspaceTreeChangedNode.FromTreeNode(child);
                        currentLevel.ChgNode.AddChild(chgChild);
                    }

                    if (child.HasChildren)
                        pendingToTraverse.Enqueue(new PendingDirToConvert(
                            child, chgChild));
                }
            }
        }

        static void SetChangedTreeAsDeleted(
            WorkspaceTreeChangedNode chgNode,
            WorkspaceTreeChangedNode parentChgNode,
            WorkspaceTreeChangedNode chgTree)
        {
            // If the root node is skipped or removed, its subtree is not walked.
            if (!SetNodeAsDeleted(chgNode, parentChgNode, chgTree))
                return;

            if (!chgNode.HasChildren)
                return;

            Queue<WorkspaceTreeChangedNode> pendingToTraverse = new Queue<WorkspaceTreeChangedNode>();
            pendingToTraverse.Enqueue(chgNode);

            while (pendingToTraverse.Count > 0)
            {
                WorkspaceTreeChangedNode currentLevel =
                    pendingToTraverse.Dequeue();

                // We iterate in this order to be able to remove moved nodes that are not part
                // of the deleted subtree
                for (int i = currentLevel.ChildrenCount - 1; i >= 0; i--)
                {
                    WorkspaceTreeChangedNode child = (WorkspaceTreeChangedNode) currentLevel.GetChild(i);

                    // A false result means the child was skipped or removed from currentLevel, so
                    // it is not descended into.
                    if (!SetNodeAsDeleted(child, currentLevel, chgTree)) continue;

                    if (child.HasChildren)
                        pendingToTraverse.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Returns true when the node stays in the tree with status Deleted and its children still
        /// need processing; returns false when it was skipped or removed from its parent.
        /// </summary>
        static bool SetNodeAsDeleted(
            WorkspaceTreeChangedNode chgNode,
            WorkspaceTreeChangedNode parentChgNode,
            WorkspaceTreeChangedNode chgTree)
        {
            // Any move destination was deleted later and not detectable for the partial workspace
            // Nothing to do now
            if (chgNode.Deleted || chgNode.MovedSrc)
                return false;

            // if I add/copy in the cset and delete it in the work area
            // it's as if the item would never have been added nor copied
            // just delete it from the changed tree
            if (chgNode.Added || (chgNode.Copied &&
                                  chgNode.ReplacedRevInfo == null))
            {
                parentChgNode.RemoveChildByReference(chgNode);
                return false;
            }

            if (chgNode.ReplacedRevInfo != null)
            {
                chgNode.UpdateRevisionInfo(chgNode.ReplacedRevInfo);
                chgNode.SetAsReplaced(null);
            }

            // Only when ReplacedFsProtection differs from -2 is the saved protection restored and
            // then cleared.
            if (chgNode.ReplacedFsProtection != -2)
            {
                chgNode.ItemFSProtection = chgNode.ReplacedFsProtection;
                chgNode.CleanReplacedFsProtection();
            }

            chgNode.CheckedOut = false;

            if (!chgNode.MovedDst)
            {
                chgNode.Status = TreeNodeStatus.Deleted;
                return true;
            }

            (WorkspaceTreeChangedNode movedSrcNode,
                    WorkspaceTreeChangedNode movedSrcParent) =
                GetMovedSource(chgNode.RevInfo.ItemId, chgTree);

            // The source is looked up across the whole tree by the destination's item id; a
            // missing source fails the assertion.
            CmAssert.AssertIsNotNull(movedSrcNode, "Moved source cannot be found");

            // The destination takes the source's name and, if needed, its parent, so the deleted
            // entry sits where the item was before the move.
            chgNode.Name = movedSrcNode.Name;
            movedSrcParent.RemoveChildByReference(movedSrcNode);

            if (movedSrcParent != parentChgNode)
            {
                parentChgNode.RemoveChildByReference(chgNode);
                movedSrcParent.AddChild(chgNode);
            }

            chgNode.Status = TreeNodeStatus.Deleted;

            return true;
        }

        /// <summary>
        /// Breadth-first search below chgTree for a MovedSrc node with the given item id, returning
        /// it with its parent, or (null, null) when none matches; the root itself is never tested.
        /// </summary>
        static (WorkspaceTreeChangedNode, WorkspaceTreeChangedNode) GetMovedSource(
            long itemId,
            WorkspaceTreeChangedNode chgTree)
        {
            Queue<WorkspaceTreeChangedNode> nodesToProcess =
                new Queue<WorkspaceTreeChangedNode>();

            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                WorkspaceTreeChangedNode parent = nodesToProcess.Dequeue();

                foreach (WorkspaceTreeChangedNode child in
                         parent.Children)
                {
                    if (child.MovedSrc && child.RevInfo.ItemId == itemId)
                        return (child, parent);

                    if (child.HasChildren)
                        nodesToProcess.Enqueue(child);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Queue entry pairing a workspace directory with the changed node that mirrors it.
        /// </summary>
        readonly struct PendingDirToConvert
        {
            internal readonly TreeNode WkNode;
            internal readonly WorkspaceTreeChangedNode ChgNode;

            internal PendingDirToConvert(TreeNode wkNode, WorkspaceTreeChangedNode chgNode)
            {
                WkNode = wkNode;
                ChgNode = chgNode;
            }
        }
    }
}
