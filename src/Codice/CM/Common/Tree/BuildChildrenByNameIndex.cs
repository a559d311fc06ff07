/*
 * Builds a dictionary from child name to child node for one node, using the caller's name
 * comparer, so repeated name lookups avoid scanning the child list. Every child is indexed,
 * whatever its status.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    internal static class BuildChildrenByNameIndex
    {
        internal static Dictionary<string, TreeNode> ForWkNode(TreeNode wkNode, StringComparer nameComparer)
        {
            // A null node or a node without children yields an empty dictionary that uses the
            // default comparer rather than nameComparer.
            if (wkNode == null || !wkNode.HasChildren)
                return new Dictionary<string, TreeNode>(0);

            var index = new Dictionary<string, TreeNode>(wkNode.ChildrenCount, nameComparer);
            foreach (TreeNode child in wkNode.Children)
                index[child.Name] = child; // last wins on duplicate names
            return index;
        }
    }
}
