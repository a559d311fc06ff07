/*
 * Finds a node in a plain tree by a '/'-separated path, stepping one segment at a time through
 * each node's own name lookup. Returns null for an empty path, a null tree or any missing segment,
 * and returns the tree itself for "/".
 */
using System;

namespace Codice.CM.Common.Tree
{
    public static class FindNode
    {
        public static TreeNode FindNodeForPath(
            ReadOnlySpan<char> cmPath,
            TreeNode tree,
            StringComparison nameComparison)
        {
            if (cmPath.IsEmpty)
                return null;

            if (tree == null)
                return null;

            if (cmPath.Length == 1 && cmPath[0] == '/')
                return tree;

            TreeNode currentNode = tree;

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(cmPath, '/'))
            {
                if (range.End.Value == 0)
                    continue;

                currentNode = currentNode.GetChildByName(
                    cmPath[range],
                    nameComparison);

                if (currentNode == null)
                    return null;
            }

            return currentNode;
        }
    }
}
