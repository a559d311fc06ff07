/*
 * Indexes the direct children of a workspace tree node by name when the finder is built, so
 * FindChild answers with one dictionary lookup and returns null for unknown names. ClearCache
 * drops the dictionary entirely, after which every lookup returns null. Nothing rebuilds it.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class CachedWorkspaceTreeNodeFinder : ICachedTreeNodeFinder
    {
        public CachedWorkspaceTreeNodeFinder(WorkspaceTreeNode rootNodeToCache)
        {
            mChildCache = new Dictionary<string, WorkspaceTreeNode>();
            CacheTree(rootNodeToCache);
        }

        public WorkspaceTreeNode FindChild(string childNameToFind)
        {
            return GetFromCache(childNameToFind);
        }

        public void ClearCache()
        {
            // Because the field becomes null rather than empty, GetFromCache has to check for null
            // before the lookup.
            mChildCache = null;
        }

        WorkspaceTreeNode GetFromCache(string childToFind)
        {
            if (mChildCache == null)
                return null;

            if (mChildCache.TryGetValue(childToFind, out WorkspaceTreeNode node))
                return node;

            return null;
        }

        void CacheTree(WorkspaceTreeNode rootNode)
        {
            if (!rootNode.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in rootNode.Children)
            {
                CacheNode(child);
            }
        }

        void CacheNode(WorkspaceTreeNode node)
        {
            // Indexer assignment lets a later child with the same name overwrite an earlier one
            // instead of throwing.
            mChildCache[node.Name] = node;
        }

        Dictionary<string, WorkspaceTreeNode> mChildCache;
    }
}
