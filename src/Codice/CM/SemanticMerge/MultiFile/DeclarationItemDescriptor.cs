using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Tells which item (file) a declaration of a multi-file tree belongs to: the file nodes
    /// carry the item id as identifier.
    /// </summary>
    public class DeclarationItemDescriptor
    {
        public void AddTree(TreeNode multiFileTree)
        {
            foreach (TreeNode fileNode in multiFileTree.Children)
            {
                long itemId;
                if (!long.TryParse(fileNode.Declaration.Identifier, out itemId))
                    continue;

                AddNode(fileNode, itemId);
            }
        }

        public bool TryGetItemId(TreeNode node, out long itemId)
        {
            itemId = -1;
            return node != null && mItems.TryGetValue(node, out itemId);
        }

        void AddNode(TreeNode node, long itemId)
        {
            mItems[node] = itemId;

            foreach (TreeNode child in node.Children)
                AddNode(child, itemId);
        }

        readonly Dictionary<TreeNode, long> mItems = new Dictionary<TreeNode, long>();
    }
}
