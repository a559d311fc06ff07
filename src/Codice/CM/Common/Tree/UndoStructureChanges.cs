/*
 * Undoes checkouts on a workspace changed node and prunes the changed tree upward from it. The
 * walk starts at a node found by path or passed in directly. At each step it restores a
 * checked-out node's revision and file-system protection through the injected updater, unless the
 * node must stay checked out. It then moves to the parent, detaching nodes left with no children
 * and no checkout. The walk stops at an added node, at a node still carrying a change, or at the
 * root.
 */
using System;


namespace Codice.CM.Common.Tree
{
    public static class UndoStructureChanges
    {
        public static void FromCmPath<T>(
            string cmPath,
            T chgTree,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode
        {
            if (chgTree == null)
                return;

            // The parent cache is built from the whole tree only after the path resolves, so a
            // missing path costs no fill.
            var node = FindChangedNode.FindNodeForPath(
                cmPath.AsSpan(), chgTree, pathComparison);

            if (node == null)
                return;

            FromChgNode(node,
                ParentNodeCache<T>.BuildFromTree(chgTree),
                getWorkspaceXlink,
                updateWkNodeRevAndFsProt);
        }

        public static void FromChgNode<T>(
            T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt)
            where T : WorkspaceTreeChangedNode
        {
            T currentChgNode = chgNode;

            while (currentChgNode != null)
            {
                // The walk ends here, leaving the added node and all its ancestors untouched.
                if (currentChgNode.Added)
                    break;

                if (currentChgNode.CheckedOut &&
                    !NeedLeftAsCheckout(currentChgNode, parentCache, getWorkspaceXlink))
                {
                    // The full path is taken before CheckedOut is cleared and before any removal,
                    // while the node is still linked in the cache.
                    updateWkNodeRevAndFsProt.Update(
                        GetNodePath.GetFullCmPath(currentChgNode, parentCache),
                        currentChgNode.RevInfo,
                        currentChgNode.ItemFSProtection);

                    currentChgNode.CheckedOut = false;
                }

                // A node that is still not Normal ends the walk before its parent is visited, and
                // it stays attached.
                if (!currentChgNode.Normal)
                    break;

                if (!parentCache.TryGetParent(currentChgNode, out T parentTree))
                    break;

                // Only the child is detached here; the parent is checked on the next step and can
                // be detached in turn once it has no children.
                if (!currentChgNode.HasChildren && !currentChgNode.CheckedOut)
                    parentTree.RemoveChild(currentChgNode);

                currentChgNode = parentTree;
            }
        }

        /// <summary>
        /// Keeps the checkout for edited xlinks, for anything that is not a directory, for a
        /// replaced file-system protection, and for directories with structural changes directly
        /// below them.
        /// </summary>
        static bool NeedLeftAsCheckout<T>(
            T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (IsEditedXlink(chgNode, parentCache, getWorkspaceXlink))
                return true;

            if (!((TreeNode)chgNode).IsDirectory())
                return true;

            if (chgNode.IsReplacedFsProtection)
                return true;

            return IsChangedDirectoryCheckoutNeeded.IsNeeded(chgNode);
        }

        static bool IsEditedXlink<T>(
            T chgNode,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (!chgNode.Xlinked)
                return false;

            // An xlink whose path cannot be built, or that has no workspace xlink at that path,
            // counts as unedited.
            string fullCmPath = GetNodePath.GetFullCmPath(chgNode, parentCache);

            if (string.IsNullOrEmpty(fullCmPath))
                return false;

            var wkXlink = getWorkspaceXlink.ForCmPath(fullCmPath);

            if (wkXlink == null)
                return false;

            return XlinkChangedChecker.IsChanged(chgNode.Xlink, wkXlink);
        }
    }
}
