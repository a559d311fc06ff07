/*
 * Walks a tree breadth-first and maps each child's item id to its parent's item id, so a caller
 * can find an item's parent by id without walking the tree again.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    internal static class BuildParentsCacheFromTree
    {
        internal static Dictionary<long,long> Build(TreeNode tree)
        {
            Dictionary<long, long> parentNodeByItemId = new Dictionary<long, long>();

            // A leaf root has no parent relations to record, so the map comes back empty.
            if (!tree.HasChildren)
                return parentNodeByItemId;

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();

            nodesToVisit.Enqueue(tree);

            while (nodesToVisit.Count > 0)
            {
                TreeNode node = nodesToVisit.Dequeue();

                foreach (TreeNode child in node.Children)
                {
                    // Children without revision info have no item id to key on; they and their
                    // subtrees are skipped.
                    if (child.RevInfo == null)
                        continue;

                    // The indexer overwrites, so a repeated item id keeps the parent seen last in
                    // breadth-first order.
                    parentNodeByItemId[child.RevInfo.ItemId] = node.RevInfo.ItemId;

                    if (child.HasChildren)
                        nodesToVisit.Enqueue(child);
                }
            }

            return parentNodeByItemId;
        }
    }
}
