/*
 * Indexes the direct children of a changed-tree node by name once, when the finder is built, so
 * later lookups are dictionary hits instead of scans. Children marked deleted or as move sources
 * are left out. When two children share a name, the later child replaces the earlier one.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class CachedTreeChangedNodeFinder : ICachedTreeNodeFinder
    {
        public CachedTreeChangedNodeFinder(TreeChangedNode rootNode)
        {
            mChildCache = new Dictionary<string, TreeChangedNode>();
            CacheTree(rootNode);
        }

        public void ClearCache()
        {
            mChildCache.Clear();
        }

        public TreeChangedNode FindChildByName(TreeNode childToFind)
        {
            // Only the node's Name is used. An excluded child, an unknown name or a cleared cache
            // yields null.
            if (!mChildCache.TryGetValue(childToFind.Name, out TreeChangedNode foundNode))
                return null;

            return foundNode;
        }

        void CacheTree(TreeNode rootNode)
        {
            if (rootNode.Children == null || rootNode.ChildrenCount == 0)
                return;

            foreach (TreeChangedNode child in rootNode.Children)
            {
                if (child.Deleted || child.MovedSrc)
                    continue;

                CacheNode(child);
            }
        }

        void CacheNode(TreeChangedNode node)
        {
            mChildCache[node.Name] = node;
        }

        Dictionary<string, TreeChangedNode> mChildCache;
    }
}
