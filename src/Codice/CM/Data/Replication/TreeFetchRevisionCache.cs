/*
 * Tracks which revision ids have been seen, using a dictionary as a set whose values are always
 * null. Initialize walks a tree breadth-first and records each reachable node's revision. Callers
 * then use IsCached, by revision or by raw id, and Cache to add more.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Data.Replication
{
    public class TreeFetchRevisionCache
    {
        public void Initialize(TreeNode baseTree)
        {
            // A null tree leaves the cache as it was, empty or not.
            if (baseTree == null)
                return;

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(baseTree);

            while (pendingNodes.Count > 0)
            {
                TreeNode node = pendingNodes.Dequeue();

                // A node without RevInfo is skipped together with its whole subtree, because its
                // children are never enqueued.
                if (node.RevInfo == null)
                    continue;

                if (!IsCached(node.RevInfo))
                    Cache(node.RevInfo);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pendingNodes.Enqueue(child);
            }
        }

        public bool IsCached(RevisionInfo revInfo)
        {
            return mRevsCache.ContainsKey(revInfo.Id);
        }

        public bool IsCached(long revId)
        {
            return mRevsCache.ContainsKey(revId);
        }

        public void Cache(RevisionInfo revInfo)
        {
            // Indexer assignment makes caching the same id twice harmless, where Add would throw.
            mRevsCache[revInfo.Id] = null;
        }

        Dictionary<long, object> mRevsCache = new Dictionary<long, object>();
    }
}
