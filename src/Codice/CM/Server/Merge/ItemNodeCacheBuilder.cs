using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Indexes every node of a tree, the root included, by its item id. An item loaded twice
    /// keeps the first node found walking the tree depth first.
    /// </summary>
    internal static class ItemNodeCacheBuilder
    {
        internal static Dictionary<object, TreeNode> BuildItemsCache(TreeNode tree)
        {
            Dictionary<object, TreeNode> result = new Dictionary<object, TreeNode>();

            if (tree == null)
                return result;

            Stack<TreeNode> pending = new Stack<TreeNode>();
            pending.Push(tree);

            while (pending.Count > 0)
            {
                TreeNode node = pending.Pop();

                if (!result.ContainsKey(node.ItemId))
                    result.Add(node.ItemId, node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pending.Push(child);
            }

            return result;
        }
    }
}
