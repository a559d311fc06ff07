/*
 * Pairs a TreeNode with the path where it sits and the item id of its parent directory, as built
 * by PotentialListOperations.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    internal class TreeNodeWithPath
    {
        public string Path;
        public TreeNode Node;

        public long ParentItemId;

        internal TreeNodeWithPath(string path, long parentItemId, TreeNode node)
        {
            Path = path;
            ParentItemId = parentItemId;
            Node = node;
        }
    }
}
