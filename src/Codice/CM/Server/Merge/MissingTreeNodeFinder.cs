/*
 * Finds which nodes of a reference tree must be copied into another tree so that a given item can
 * exist there. It walks from the item up through its parents in the reference tree, collecting
 * nodes until it reaches an item that the target tree already contains. The parent and node caches
 * for the reference tree are built on the first call and reused by every later call.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class MissingTreeNodeFinder
    {
        public MissingTreeNodeFinder(TreeNode fromTree)
        {
            mFromTree = fromTree;
        }

        public List<TreeNode> GetMissingNodes(
            TreeNode toTree, long itemId, out long commonNodeItemId)
        {
            // A new finder over toTree is built on every call to this overload.
            TreeNodeFinder toNodeFinder = new TreeNodeFinder(toTree);
            return GetMissingNodes(toNodeFinder, itemId, out commonNodeItemId);
        }

        /// <summary>
        /// When the target already has the item, this returns null and sets commonNodeItemId to the
        /// item. When the reference tree lacks the item, it returns an empty list with
        /// NULL_ITEM_ID. Example: item 7 has parent 5, whose parent is 3, and the target holds 3;
        /// the list grows to 7, 5, is reversed to 5, 7, and commonNodeItemId becomes 3. If the walk
        /// reaches the root without a match, the list is returned in child-to-root order with
        /// NULL_ITEM_ID.
        /// </summary>
        internal List<TreeNode> GetMissingNodes(
            TreeNodeFinder toNodeFinder, long itemId, out long commonNodeItemId)
        {
            if (toNodeFinder.ContainsItem(itemId))
            {
                commonNodeItemId = itemId;
                return null;
            }

            Initialized();

            List<TreeNode> missingNodes = new List<TreeNode>();

            commonNodeItemId = NULL_ITEM_ID;

            if (!mFromNodesCache.ContainsKey(itemId))
                return missingNodes;

            object currentNodeItemId = itemId;

            while (currentNodeItemId != null)
            {
                missingNodes.Add(GetFromNodeByItemId(currentNodeItemId));

                currentNodeItemId = mFromParentItemCache.GetParentItemId(currentNodeItemId);

                if (currentNodeItemId == null)
                    return missingNodes;

                if (toNodeFinder.ContainsItem(currentNodeItemId))
                {
                    commonNodeItemId = (long)currentNodeItemId;
                    missingNodes.Reverse();
                    return missingNodes;
                }
            }

            return missingNodes;
        }

        private TreeNode GetFromNodeByItemId(object itemId)
        {
            TreeNode result;

            if (mFromNodesCache.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        private void Initialized()
        {
            if (mFromParentItemCache != null)
                return;

            mFromParentItemCache = ParentItemCache.BuildFilledParentItemCache(
                mFromTree, out mFromNodesCache);
        }

        const long NULL_ITEM_ID = -1;

        Dictionary<object, TreeNode> mFromNodesCache;
        ParentItemCache mFromParentItemCache;
        TreeNode mFromTree;
    }
}
