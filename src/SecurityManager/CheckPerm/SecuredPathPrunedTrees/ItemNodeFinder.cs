/*
 * Indexes every node of an item tree by its item id for constant-time lookup. Build walks the tree
 * breadth first once, and FindItemNode returns null for unknown ids.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class ItemNodeFinder
    {
        Dictionary<object, TreeNode> mNodeByItemId =
            new Dictionary<object, TreeNode>();

        /// <summary>
        /// Private: Build is the only way to get an instance, and it initializes the index before
        /// returning it.
        /// </summary>
        ItemNodeFinder()
        {
        }

        internal static ItemNodeFinder Build(TreeNode tree)
        {
            ItemNodeFinder result = new ItemNodeFinder();
            result.Initialize(tree);
            return result;
        }

        internal TreeNode FindItemNode(object itemId)
        {
            TreeNode result;
            if (mNodeByItemId.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        void Initialize(TreeNode tree)
        {
            // A null tree leaves the index empty, so every lookup returns null.
            if (tree == null)
                return;

            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();

                // Dictionary.Add throws on a duplicate key, so each ItemId must appear only once
                // in the tree.
                mNodeByItemId.Add(node.ItemId, node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    queue.Enqueue(child);
            }
        }
    }
}
