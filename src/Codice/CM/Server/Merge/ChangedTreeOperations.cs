/*
 * Static helpers that edit a changed tree by path: adding, replacing, removing, moving and
 * conflict-marking items, plus pruning entries that carry no change. Every path edit goes through
 * ProcessNodeToModify, which walks down from the root and swaps each plain TreeNode on the way for
 * a ChangedNode. Edits therefore always land on ChangedNode instances held by the tree. Adds,
 * removals and moves mark the affected parent directories as checked out. FillCheckinData keeps
 * each edited node's checkin data in step with its revision info and requested protection, where
 * -1 stands for no protection change.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal static class ChangedTreeOperations
    {
        /// <summary>
        /// An already-changed node is returned as is. Any other node becomes a Normal ChangedNode
        /// carrying the same name, revision info, protection, xlink and children, plus checkin
        /// data.
        /// </summary>
        internal static ChangedNode BuildChangedNode(TreeNode node)
        {
            ChangedNode chgNode = node as ChangedNode;

            if (chgNode != null)
                return chgNode;

            chgNode = new ChangedNode(node.Name, node.RevInfo, TreeNodeStatus.Normal);

            chgNode.ItemFSProtection = node.ItemFSProtection;

            if (XlinkTreeNode.IsXlinkNode(node))
                chgNode.Xlink = XlinkTreeNode.GetXlink(node);

            FillCheckinData(chgNode, node.ItemFSProtection);

            if (!node.HasChildren)
                return chgNode;

            TreeNodeServer.SetChildren(chgNode, node, true);
            return chgNode;
        }

        internal static void CutNodesFromTree(ChangedNode tree)
        {
            if (!tree.HasChildren)
                return;

            // The loop runs backwards so RemoveChildAt does not shift indices not yet visited.
            // Children are pruned first, so a directory emptied by pruning can itself be dropped.
            for (int i = tree.ChildrenCount - 1; i >= 0; i--)
            {
                ChangedNode child = tree.GetChild(i) as ChangedNode;

                if (child == null)
                {
                    // Plain TreeNode children hold no change, so they are dropped together with
                    // their subtrees.
                    tree.RemoveChildAt(i);
                    continue;
                }

                if (child.HasChildren)
                    CutNodesFromTree(child);

                if (IsChangedNodeNeeded(child))
                    continue;

                tree.RemoveChildAt(i);
            }
        }

        internal static ChangedNode AddNode(
            string path, RevisionInfo revInfo, Xlink xlink, int fsProtections,
            ChangedNode tree)
        {
            string parentPath = MergePathOperations.GetParent(path);

            // Passing true marks the parent as checked out.
            TreeNode parent = ProcessNodeToModify(parentPath, tree, true);

            string name = MergePathOperations.GetName(path);

            // A null xlink yields a Copied node, and a given xlink yields an Added one.
            ChangedNode newNode = new ChangedNode(name, revInfo,
                (xlink == null) ? TreeNodeStatus.Copied : TreeNodeStatus.Added);

            newNode.Xlink = xlink;
            FillCheckinData(newNode, fsProtections);

            parent.AddChild(newNode);

            return newNode;
        }

        internal static ChangedNode ReplaceNode(string path,
            RevisionInfo newRevInfo, Xlink newXlink, int newItemFSProtection,
            ChangedNode tree)
        {
            if (newRevInfo != null && newRevInfo.Type == EnumRevisionType.enDirectory)
            {
                // Shouldn't happen as we can't replace a directory with a directory. The client side would also
                // fail when building the safecut tree so it makes sense to catch it on the server side.
                mLog.WarnFormat("Directory revision can't be replaced (Item:{0}).", path);
                return null;
            }

            ChangedNode node = ProcessNodeToModify(path, tree);

            UpdatedNodeInfo(node, newRevInfo, newXlink);

            FillCheckinData(node, newItemFSProtection);

            // Workaround. The expected behaviour would be just:
            //      if (newXlink != null || node.ItemFSProtection != newItemFSProtection) node.CheckedOut = true;
            // but this triggers an issue on the client side where the repository is marked in the config files as
            // changed, which leads to issues when getting status information from within the directory.
            // This fix for now limits the creation of checkouts on the safecut tree only when this is an xlink
            // or the node wasn't already checked out (Changed in plastic/TreeExtenderContext::ProcessLeaveNode())

            if (newXlink != null)
            {
                node.CheckedOut = true;
                return node;
            }

            // If the protection is unchanged, there is nothing more to record. If it changed, only
            // a Normal node is flagged as checked out, and any other status is left as it is.
            if (node.ItemFSProtection == newItemFSProtection)
                return node;

            if (node.Status == TreeNodeStatus.Normal)
                node.CheckedOut = true;

            return node;
        }

        internal static void RemoveNode(
                string path, ChangedNode tree, SimpleCopiedItems simpleCopied)
        {
            // check the parent is still there in the safe cut tree
            ProcessNodeToModify(MergePathOperations.GetParent(path), tree, true);
            // check the node itself is still there and prevent cycles
            ChangedNode node = ProcessNodeToModify(path, tree);

            ChangedNodeDeleter.Delete(node, tree, simpleCopied);
        }

        internal static void MoveNode(string srcPath, string dstPath,
            ChangedNode tree, bool bIsSimpleCopied)
        {
            // The source is resolved before its parent, and the later parent lookup returns the
            // node that holds it, so RemoveChild removes the instance the tree actually holds.
            ChangedNode srcNode = ProcessNodeToModify(srcPath, tree);
            ChangedNode srcParent = ProcessNodeToModify(MergePathOperations.GetParent(srcPath), tree, true);
            ChangedNode dstParent = ProcessNodeToModify(MergePathOperations.GetParent(dstPath), tree, true);

            srcParent.RemoveChild(srcNode);

            string dstName = MergePathOperations.GetName(dstPath);

            // A node that is already a move destination, or a simple copy, is just renamed and
            // reattached, with no source/destination pair.
            if (srcNode.MovedDst || bIsSimpleCopied)
            {
                srcNode.Name = dstName;
                dstParent.AddChild(srcNode);
                return;
            }

            ChangedNode srcMv;
            ChangedNode dstMv;

            // Otherwise a MovedSrc marker stays under the old parent, and a MovedDst node holding
            // the children goes under the new parent.
            BuildTreeMovedNodes(srcNode, dstName, out srcMv, out dstMv);

            srcParent.AddChild(srcMv);
            dstParent.AddChild(dstMv);
        }

        internal static void ModifyNodeForMergeToFileConflict(
            string path,
            int newItemFsProtection,
            long newRevId,
            long newSize,
            Codice.CM.Common.HashInfo newHash,
            ChangedNode tree)
        {
            ChangedNode node = ProcessNodeToModify(path, tree, true);

            node.Status = TreeNodeStatus.Copied;
            node.CheckedOut = true;

            FillCheckinData(node, newItemFsProtection);

            // The new revision id, hash and size go only into the checkin data, and the node's
            // revision info is left untouched.
            node.CheckinData.NewId = newRevId;
            node.CheckinData.Hash = newHash;
            node.CheckinData.Size = newSize;
        }

        internal static void BuildTreeMovedNodes(
            ChangedNode srcNode,
            string newName,
            out ChangedNode srcMvNode,
            out ChangedNode dstMvNode)
        {
            // Both nodes share srcNode's RevInfo and point at each other. Only the destination
            // carries the children and the protection.
            srcMvNode = new ChangedNode(
                srcNode.Name, srcNode.RevInfo, TreeNodeStatus.MovedSrc);
            dstMvNode = new ChangedNode(
                newName, srcNode.RevInfo, TreeNodeStatus.MovedDst);

            srcMvNode.SetMoveReference(dstMvNode);
            dstMvNode.SetMoveReference(srcMvNode);

            dstMvNode.ItemFSProtection = srcNode.ItemFSProtection;

            TreeNodeServer.SetChildren(dstMvNode, srcNode, true);

            if (srcNode.CheckinData != null)
            {
                // Existing checkin data is assigned as is rather than rebuilt. Otherwise new data
                // is created with -1, meaning no protection change.
                dstMvNode.CheckinData = srcNode.CheckinData;
                return;
            }

            FillCheckinData(dstMvNode, -1);
        }

        static void UpdatedNodeInfo(ChangedNode node, RevisionInfo newRevInfo, Xlink newXlink)
        {
            if (newRevInfo == null && newXlink == null)
                return;

            // ChangedNode not updated if it was an Xlink
            if (newXlink != null)
            {
                node.Xlink = newXlink;
                return;
            }

            // Only a Normal node turns Copied on a new revision; any other status is kept.
            if (node.Status == TreeNodeStatus.Normal)
                node.Status = TreeNodeStatus.Copied;

            node.UpdateRevisionInfo(newRevInfo);
        }

        static ChangedNode ProcessNodeToModify(string path, ChangedNode root, bool bCheckOut)
        {
            ChangedNode resultNode = ProcessNodeToModify(path, root);

            if (bCheckOut)
                resultNode.CheckedOut = true;

            return resultNode;
        }

        static ChangedNode ProcessNodeToModify(string path, ChangedNode root)
        {
            if (path == "/")
                return root;

            // Example: "/src/a.cs" splits into "", "src" and "a.cs". The leading empty element
            // stands for the root, so the loop starts at 1.
            string[] pathElements = path.Split('/');

            ChangedNode parent = root;

            for (int i = 1; i < pathElements.Length; i++)
            {
                TreeNode child = parent.GetChildByName(pathElements[i]);

                if (child == null)
                    TreeOperations.ThrowPathNotFoundError(path);

                ChangedNode chg = BuildChangedNode(child);

                // The child is replaced only when a new ChangedNode was made, so later walks find
                // the converted node in the tree.
                if (!object.ReferenceEquals(chg, child))
                    TreeNodeServer.ReplaceChildByReference(parent, chg, child);

                parent = chg;
            }

            return parent;
        }

        static void FillCheckinData(ChangedNode node, int fsProtections)
        {
            if (node.CheckinData == null)
                node.CheckinData = new CheckinItemData();

            if (node.RevInfo != null)
            {
                node.CheckinData.Hash = node.RevInfo.Hash;
                node.CheckinData.Type = node.RevInfo.Type;
            }

            node.CheckinData.ItemFSProtection = fsProtections;
        }

        static bool IsChangedNodeNeeded(ChangedNode chgNode)
        {
            // A node is kept if it has a non-Normal status, children, a file type or an xlink. A
            // Normal directory with none of these survives only when its checkin protection is set
            // (not -1) and differs from its current protection.
            if (!chgNode.Normal)
                return true;

            if (chgNode.HasChildren)
                return true;

            if (!chgNode.IsDirectory())
                return true;

            if (chgNode.Xlinked)
                return true;

            return (chgNode.CheckinData != null) &&
                (chgNode.CheckinData.ItemFSProtection != -1) &&
                (chgNode.CheckinData.ItemFSProtection != chgNode.ItemFSProtection);
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeTreeOperations");
    }
}
