/*
 * Decides whether a loaded or copied revision of an item is behind the head revision in a target
 * tree. The head is first looked up at the item's path. When that node is missing or belongs to
 * another item, the lookup uses an item-id cache of the whole tree, which is built on first need
 * and reused afterwards.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Lock
{
    public class OutOfDateSearcher
    {
        public OutOfDateSearcher(TreeNode targetTree)
        {
            mTree = targetTree;
        }

        /// <summary>
        /// -1 means no revision. Returns false when both ids are -1 or no head is found, and
        /// otherwise true only if the head differs from both. Example: loaded 10, copied -1 and
        /// head 12 give true and headRevId 12.
        /// </summary>
        public bool IsOutOfDate(
            long itemId,
            long loadedRevId,
            long copiedRevId,
            string cmpath,
            out long headRevId)
        {
            headRevId = -1;

            if (loadedRevId == -1 && copiedRevId == -1)
                return false;

            RevisionInfo headRevInfo = SearchHeadRevision(itemId, cmpath);

            if (headRevInfo == null)
                return false;

            headRevId = headRevInfo.Id;

            if (headRevInfo.Id == loadedRevId)
                return false;

            if (headRevInfo.Id == copiedRevId)
                return false;

            return true;
        }

        RevisionInfo SearchHeadRevision(long itemId, string cmpath)
        {
            var node = TreeWalker.GetNodeForPath(cmpath, mTree);

            if (IsSameNodeForItem(node, itemId))
                return node.RevInfo;

            if (!IsCacheInitialized())
                BuildCache(mTree);

            RevisionInfo headRevInfo;
            if (mCache.TryGetValue(itemId, out headRevInfo))
                return headRevInfo;

            return null;
        }

        /// <summary>
        /// Iterative depth-first walk from mTree. A node without RevInfo is skipped together with
        /// its subtree, and a repeated item id keeps the last node visited.
        /// </summary>
        void BuildCache(TreeNode tree)
        {
            mCache = new Dictionary<long, RevisionInfo>();

            Stack<TreeNode> stack = new Stack<TreeNode>();
            stack.Push(mTree);

            while (stack.Count > 0)
            {
                TreeNode currentNode = stack.Pop();

                if (currentNode.RevInfo == null)
                    continue;

                mCache[currentNode.RevInfo.ItemId] = currentNode.RevInfo;

                if (!currentNode.HasChildren)
                    continue;

                foreach (TreeNode child in currentNode.Children)
                {
                    stack.Push(child);
                }
            }
        }

        bool IsSameNodeForItem(TreeNode node, long itemId)
        {
            if (node == null || node.RevInfo == null)
                return false;

            return node.RevInfo.ItemId == itemId;
        }

        bool IsCacheInitialized()
        {
            return mCache != null;
        }

        TreeNode mTree;
        Dictionary<long, RevisionInfo> mCache;
    }
}
