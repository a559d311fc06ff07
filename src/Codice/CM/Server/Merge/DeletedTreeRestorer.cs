/*
 * Remembers which items of a tree have been deleted during a merge, together with every node
 * beneath them, so a deleted subtree can be looked up again by item id. The tree's item-to-node
 * cache is built lazily on the first AddAppliedDeletedItem call, and deleted nodes are recorded in
 * a separate dictionary that the queries read directly.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class DeletedTreeRestorer
    {
        public DeletedTreeRestorer(TreeNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// Returns at once if the item is already recorded, whether directly or as a descendant of
        /// an earlier deleted item.
        /// </summary>
        internal void AddAppliedDeletedItem(object itemId)
        {
            if (!IsInitialized())
            {
                Initialize();
            }

            if (IsDeletedItem(itemId))
            {
                return;
            }

            AddDeletedItem(itemId);
        }

        internal bool IsPreviouslyDeletedItem(object itemId)
        {
            return IsDeletedItem(itemId);
        }

        /// <summary>
        /// Throws NotSupportedException for any item not recorded, including items that lie under
        /// no deleted subtree.
        /// </summary>
        internal TreeNode GetPreviouslyDeleteTree(object itemId)
        {
            TreeNode node;

            if (mDeletedNodes.TryGetValue(itemId, out node))
            {
                return node;
            }

            throw new NotSupportedException(
                "A deleted tree can only be asked for a previously deleted item");
        }

        /// <summary>
        /// An item absent from the cache records nothing. Otherwise a breadth-first walk records
        /// the node and all its descendants, each under its own ItemId, overwriting any earlier
        /// entry for the same id.
        /// </summary>
        private void AddDeletedItem(object itemId)
        {
            TreeNode node;

            if (!mNodesCache.TryGetValue(itemId, out node))
            {
                return;
            }

            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(node);

            while (nodesToProcess.Count > 0)
            {
                TreeNode current = nodesToProcess.Dequeue();
                mDeletedNodes[current.ItemId] = current;

                if (current.HasChildren)
                {
                    foreach (TreeNode child in current.Children)
                    {
                        nodesToProcess.Enqueue(child);
                    }
                }
            }
        }

        private bool IsDeletedItem(object itemId)
        {
            return mDeletedNodes.ContainsKey(itemId);
        }


        /// <summary>
        /// A null cache means Initialize has not run; the two query methods work without it because
        /// mDeletedNodes starts empty rather than null.
        /// </summary>
        private bool IsInitialized()
        {
            return mNodesCache != null;
        }

        private void Initialize()
        {
            mNodesCache = ItemNodeCacheBuilder.BuildItemsCache(mTree);
        }

        private TreeNode mTree;
        private Dictionary<object, TreeNode> mNodesCache;
        private Dictionary<object, TreeNode> mDeletedNodes = new Dictionary<object, TreeNode>();
    }
}
