/*
 * Removes childless nodes from a tree, applying every removal to copies handed out by a
 * TreeNodeCloner. Prune pops candidates from the stack, IsNodeNeeded decides whether each one
 * stays, and PruneNode detaches it from its parent's copy. The cloner is shared across the whole
 * loop, so later checks see earlier removals.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm
{
    internal static class PruneNodes
    {
        internal static TreeNode Prune(
            TreeNode tree,
            Stack<TreeNode> nodesToPrune, 
            Dictionary<object, TreeNode> originalParentsByItemId,
            bool bKeepRoot)
        {
            // With nothing to remove, the original tree comes back unchanged and no cloner is
            // created.
            if (nodesToPrune.Count == 0)
                return tree;

            TreeNodeCloner cloner = new TreeNodeCloner(originalParentsByItemId);

            while(nodesToPrune.Count > 0)
            {
                TreeNode nodeToPrune = nodesToPrune.Pop();

                // A node stays while it has children; if the cloner already holds a copy of it,
                // the copy's children decide, so a parent whose children were all removed earlier
                // is pruned too.
                if (IsNodeNeeded(nodeToPrune, cloner))
                    continue;

                // An empty root yields null unless the caller asks to keep it.
                if (nodeToPrune == tree)
                {
                    if (bKeepRoot)
                        continue;

                    return null;
                }

                PruneNode(nodeToPrune, originalParentsByItemId, cloner);
            }

            // The original root is returned if no change reached it; otherwise the cloner's copy
            // is returned.
            if (!cloner.IsClonedNode(tree))
                return tree;

            return cloner.GetClonedNode(tree);
        }

        static bool IsNodeNeeded(TreeNode nodeToPrune, TreeNodeCloner cloner)
        {
            if (!nodeToPrune.HasChildren)
                return false;

            if (!cloner.IsClonedNode(nodeToPrune))
                return true;

            return cloner.GetClonedNode(nodeToPrune).HasChildren;
        }

        static void PruneNode(
            TreeNode nodeToPrune,
            Dictionary<object, TreeNode> originalParentsByItemId,
            TreeNodeCloner cloner)
        {
            // Every pruned node needs an entry in the parents map; a missing entry throws
            // NotSupportedException.
            if (!originalParentsByItemId.TryGetValue(nodeToPrune.ItemId, out TreeNode parent))
                throw new System.NotSupportedException(string.Format("Parent not found for {0}", nodeToPrune.ItemId));

            TreeNode clonedParent = cloner.GetClonedNode(parent);

            clonedParent.RemoveChild(nodeToPrune);
        }
    }
}
