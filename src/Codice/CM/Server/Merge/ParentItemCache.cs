/*
 * Maps item ids of a tree to the item id of their parent (null for the root), filled lazily. A
 * lookup miss triggers CacheAllTree, which rebuilds the map from the whole tree once and sets a
 * flag so later misses do not walk again. Clear resets both. CachePath adds only the nodes along
 * one slash-separated path. Deleted and moved-source changed nodes are left out, and an item met
 * under two different parents keeps its first parent and logs an error.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal class ParentItemCache
    {
        internal ParentItemCache(TreeNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// One recursive walk fills both the parent map and a node-by-item-id map; the first node
        /// seen for an id is kept. The result is marked fully cached, so its misses never trigger a
        /// rebuild.
        /// </summary>
        internal static ParentItemCache BuildFilledParentItemCache(
           TreeNode tree, out Dictionary<object, TreeNode> nodesByItemIdCache)
        {
            ParentItemCache result = new ParentItemCache(tree);

            nodesByItemIdCache = new Dictionary<object, TreeNode>();

            FillParentPludNodeItemCaches(tree, null, result.mCache, nodesByItemIdCache);

            result.mbIsAllTreeCached = true;

            return result;
        }

        internal bool IsFilled
        {
            get { return mbIsAllTreeCached; }
        }

        /// <summary>
        /// A null result means either a root item or an unknown id; the second lookup runs after a
        /// full rebuild, which happens at most once while the flag stays set.
        /// </summary>
        internal long? GetParentItemId(object itemId)
        {
            long? result;

            if (mCache.TryGetValue(itemId, out result))
                return result;

            CacheAllTree();

            if (mCache.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        internal bool IsItemUnderFolder(string itemPath, object itemId, object folderItemId)
        {
            // use for items that only contain item ids but not parents ids (e.g. xlinks or ignores)
            if (!mCache.ContainsKey(itemId))
                CachePath(itemPath);
            
            return IsItemUnderFolder(itemId, folderItemId);
        }

        /// <summary>
        /// Climbs parent by parent until folderItemId is met or a null parent ends the chain.
        /// </summary>
        internal bool IsItemUnderFolder(object itemId, object folderItemId)
        {
            long? itemParent = GetParentItemId(itemId);

            while (itemParent != null)
            {
                if (itemParent.Equals(folderItemId))
                    return true;

                itemParent = GetParentItemId(itemParent);
            }

            return false;
        }

        // relative path must be resolved from parent
        internal List<long> GetItemRelativeParents(string itemPath, object itemId, long parentId)
        {
            // use for items that only contain item ids but not parents ids (e.g. xlinks or ignores)
            if (!mCache.ContainsKey(itemId))
                CachePath(itemPath);

            return GetItemRelativeParents(itemId, parentId);
        }

        // relative path must be resolved from parent
        internal List<long> GetItemRelativeParents(object itemId, long parentId)
        {
            List<long> relativeParentIds = new List<long>();

            long? itemParentId = GetParentItemId(itemId);

            while (itemParentId != null)
            {
                if (itemParentId.Equals(parentId))
                {
                    relativeParentIds.Reverse();
                    return relativeParentIds;
                }

                relativeParentIds.Add((long)itemParentId);

                itemParentId = GetParentItemId(itemParentId);
            }

            return null;
        }

        internal void Clear()
        {
            mbIsAllTreeCached = false;
            mCache.Clear();
        }

        internal void SetItemParent(object itemId, long? parentId)
        {
            // An item set as its own parent would make the parent walks above loop forever, so it
            // is logged and not stored.
            if (itemId.Equals(parentId))
            {
                mLog.ErrorFormat("The item {0} is its own parent", itemId);
                return;
            }

            mCache[itemId] = parentId;
        }

        internal void Remove(object itemId)
        {
            mCache.Remove(itemId);
        }

        internal bool Contains(object itemId)
        {
            if (mCache.ContainsKey(itemId))
                return true;

            // if the item is not in the cache maybe we are not ready yet, let's try a full sync
            if (mbIsAllTreeCached)
                return false;

            // A miss before the first full fill triggers one; after that, misses answer false
            // without walking the tree.
            CacheAllTree();

            return mCache.ContainsKey(itemId);
        }

        internal void CacheAllTree()
        {
            if (mbIsAllTreeCached)
                return;

            // Clearing first discards entries added through SetItemParent or CachePath, so the
            // rebuilt map reflects only the tree.
            mCache.Clear();

            FillParentItemCache(mTree, null);

            mbIsAllTreeCached = true;
        }

        void CachePath(string path)
        {
            if (path == null || path == string.Empty)
                return;

            string[] pathSplit = path.Split('/');

            TreeNode node = mTree;
            long? parentId = null;
            // Index 0 is skipped because a path starting with '/' splits into an empty first
            // element. For "/a/b" the root is added with a null parent, then a with the root's id,
            // then b after the loop with a's id.
            for (int i = 1; i < pathSplit.Length; i++)
            {
                AddNodeParent(node, parentId, mCache);

                parentId = node.RevInfo?.ItemId;
                node = node.GetChildByName(pathSplit[i]);

                //Exclude, for example, ignored files.
                if (node == null)
                    return;
            }

            AddNodeParent(node, parentId, mCache);
        }

        void FillParentItemCache(TreeNode node, long? parentId)
        {
            if (node == null)
                return;

            AddNodeParent(node, parentId, mCache);

            if (!node.HasChildren)
                return;

            foreach (TreeNode childNode in node.Children)
                FillParentItemCache(childNode, node.RevInfo?.ItemId);
        }

        static void FillParentPludNodeItemCaches(
            TreeNode node, long? parentId, 
            Dictionary<object, long?> parentCache, Dictionary<object, TreeNode> nodeCache)
        {
            AddNodeParent(node, parentId, parentCache);

            if (!nodeCache.ContainsKey(node.ItemId))
                nodeCache[node.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode childNode in node.Children)
                FillParentPludNodeItemCaches(childNode, node.RevInfo.ItemId, parentCache, nodeCache);
        }

        static void AddNodeParent(
            TreeNode node, long? parentId, Dictionary<object, long?> parentCache)
        {
            if (!IsNodeNeeded(node))
                return;

            // Equals compares against the boxed long? parent, so a node claiming its own id as
            // parent is rejected and logged.
            if (node.ItemId.Equals(parentId))
            {
                mLog.ErrorFormat("The item {0} is its own parent", node.ItemId);
                return;
            }

            long? cachedParent;
            if (parentCache.TryGetValue(node.ItemId, out cachedParent))
            {
                // directory changed and unchanged could be cauused by sparse mount points
                // we can safely ignore this error.
                if (IsSameParent(parentId, cachedParent))
                    return;

                mLog.ErrorFormat("The item {0} is loaded twice on parent {1} and parent {2}",
                    node.ItemId, cachedParent, parentId);
                return;
            }

            // Only reached for an id not yet cached, so the first parent seen wins.
            parentCache[node.ItemId] = parentId;
        }

        static bool IsNodeNeeded(TreeNode node)
        {
            if (!(node is ChangedNode))
                return true;

            ChangedNode changedNode = (ChangedNode)node;

            // Deleted nodes and move sources are not given parents, so only live positions are
            // recorded.
            return (!changedNode.Deleted && !changedNode.MovedSrc);
        }

        /// <summary>
        /// Treats two null parents as equal, like two equal ids, so repeated roots do not log a
        /// loaded-twice error.
        /// </summary>
        static bool IsSameParent(long? parent1, long? parent2)
        {
            if (parent1 == null)
                return parent2 == null;

            return parent1 == parent2;
        }

        TreeNode mTree;

        bool mbIsAllTreeCached;
        Dictionary<object, long?> mCache = new Dictionary<object, long?>();

        protected static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
