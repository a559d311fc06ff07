/*
 * Serves revision trees for a checkin against one repository and keeps them in memory. On a cache
 * miss it loads the tree for the revision. It then caches every non-xlink node of that tree by
 * revision id, so later requests for any revision inside an already loaded tree are answered from
 * the cache without another query.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal class CheckinTreeProvider : ITreeProvider
    {
        /// <summary>
        /// The cache has no eviction, so it lives as long as this provider instance.
        /// </summary>
        internal CheckinTreeProvider(RepId repId)
        {
            mRepId = repId;
            mCache = new Dictionary<long, TreeNode>();
        }

        public TreeNode GetTreeForRevision(
            uint orgId, long revId, System.Guid trId)
        {
            TreeNode tree;

            // The cache is keyed only by revision id. orgId is not part of the key, and the
            // repository is fixed at construction.
            if (mCache.TryGetValue(revId, out tree))
            {
                return tree;
            }

            tree = DataQueryFactory.Get().GetChangesetTreeForRevision(
                orgId, mRepId, revId, trId);

            // A null result is returned but not cached, so the next call for that revision queries
            // again.
            CacheTree(tree);

            return tree;
        }

        /// <summary>
        /// Recursively stores the node and all its descendants. Xlink nodes are not stored, but
        /// their children are still walked.
        /// </summary>
        private void CacheTree(TreeNode node)
        {
            if (node == null)
            {
                return;
            }

            if (!XlinkTreeNode.IsXlinkNode(node))
            {
                mCache[node.RevInfo.Id] = node;
            }

            if (!node.HasChildren)
            {
                return;
            }

            foreach (TreeNode child in node.Children)
            {
                CacheTree(child);
            }
        }

        private RepId mRepId;
        private Dictionary<long, TreeNode> mCache;
    }
}
