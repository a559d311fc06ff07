/*
 * Finds head tree nodes of one mount by item id or cm path, building item-to-node and
 * item-to-parent maps only when first needed. Lookups first try a path search and build the caches
 * only when the path does not lead to the item. Once built, the caches are kept current through
 * UpdateItem and RemoveItem. Query methods first pass long item ids through
 * IReusedLocalAddedItemIdTranslator, so a locally added item reused from head resolves to its head
 * node. Removing the root item drops the root and both caches.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class HeadNodeCachedFinder :
        IHeadNodeFinder,
        IHeadNodeFinderUpdater,
        MergePathResolver.IPathFinder
    {
        public interface IReusedLocalAddedItemIdTranslator
        {
            bool TryGetReusedHeadItemId(
                long localAddedId, out long headItemId);
        }

        public HeadNodeCachedFinder(
            TreeNode mountRootHeadNode,
            IReusedLocalAddedItemIdTranslator reusedTranslator,
            StringComparison pathComparison)
        {
            mReusedTranslator = reusedTranslator;
            mMountRootNode = mountRootHeadNode;
            mPathComparison = pathComparison;
        }

        /// <summary>
        /// For performance reasons these data structures aren't built in the constructor.
        /// They're built on demand, the first time they're needed.
        /// </summary>
        protected Dictionary<object, TreeNode> mNodesByItem;
        protected Dictionary<object, object> mParentsByItem;
        protected TreeNode mMountRootNode;
        protected readonly IReusedLocalAddedItemIdTranslator mReusedTranslator;
        readonly StringComparison mPathComparison;

        /// <summary>
        /// BuildCaches creates both maps and RemoveFullTree clears both, so checking one map tells
        /// whether the caches exist.
        /// </summary>
        bool AreCachesEnabled
        {
            get { return mNodesByItem != null; }
        }

        public bool ContainsItem(object itemId, string cmPath)
        {
            itemId = GetItemIdToUse(itemId);

            // With caches built, only the item id is checked and cmPath is ignored.
            if (AreCachesEnabled)
                return mNodesByItem.ContainsKey(itemId);

            // Before caches exist, a path hit on the same item answers without building them. A
            // miss builds the caches and retries by id, because the item may sit at another path.
            TreeNode nodeFromPath = GetNodeFromPath(cmPath.AsSpan());
            if (IsSameItem(itemId, nodeFromPath))
                return true;

            BuildCaches();

            return mNodesByItem.ContainsKey(itemId);
        }

        public bool IsItemUnderFolder(
            object itemId,
            object folderItemId)
        {
            itemId = GetItemIdToUse(itemId);
            folderItemId = GetItemIdToUse(folderItemId);

            if (!AreCachesEnabled)
                BuildCaches();

            // Walks up the parent links from the item itself, so an item counts as under itself.
            // The root's null parent, or an id with no recorded parent, ends the walk with false.
            while (itemId != null)
            {
                if (itemId.Equals(folderItemId))
                    return true;

                itemId = GetParentItemId(itemId);
            }

            return false;
        }

        public TreeNode GetItemNode(object itemId, ReadOnlySpan<char> cmPath)
        {
            itemId = GetItemIdToUse(itemId);

            if (AreCachesEnabled)
                return GetItemNode(itemId);

            TreeNode nodeFromPath = GetNodeFromPath(cmPath);
            if (IsSameItem(itemId, nodeFromPath))
                return nodeFromPath;

            BuildCaches();

            return GetItemNode(itemId);
        }

        public void UpdateItem(object itemId, TreeNode node)
        {
            // Replacing the root node updates mMountRootNode even when caches are off, so later
            // path searches start from the new node.
            if (IsRootItem(itemId))
                mMountRootNode = node;

            if (!AreCachesEnabled)
                return;

            mNodesByItem[itemId] = node;
        }

        public void UpdateItem(object parentItemId, object itemId, TreeNode node)
        {
            UpdateItem(itemId, node);
            if (!AreCachesEnabled)
                return;

            // The parent link is stored only when caches exist. Otherwise a later BuildCaches
            // reads it from the tree.
            mParentsByItem[itemId] = parentItemId;
        }

        public void RemoveItem(object itemId)
        {
            if (IsRootItem(itemId))
            {
                // Removing the root empties the finder; a later BuildCaches then produces empty
                // maps.
                RemoveFullTree();
                return;
            }

            if (!AreCachesEnabled)
                return;

            TreeNode itemNode = GetItemNode(itemId);
            if (itemNode == null)
                return;

            // A directory is removed with its whole subtree, stopping at xlink nodes; a file
            // removes only itself.
            if (itemNode.IsDirectory())
                RemoveNodeTree(itemNode);
            else
                RemoveNode(itemNode);
        }

        public string GetItemPath(object itemId)
        {
            itemId = GetItemIdToUse(itemId);

            if (!AreCachesEnabled)
                BuildCaches();

            // Example: for item b in folder a under the root, the loop builds "b", then "a/b", and
            // returns "/a/b" on reaching the root. The root itself gives "/". An uncached
            // ancestor, or a chain that never reaches the root, gives null.
            string path = string.Empty;

            while (itemId != null)
            {
                TreeNode itemNode = GetItemNode(itemId);
                if (itemNode == null)
                    return null;

                if (itemNode == mMountRootNode)
                    return "/" + path;

                path = path == string.Empty ?
                    itemNode.Name : itemNode.Name + "/" + path;

                itemId = GetParentItemId(itemId);
            }
            return null;
        }

        public bool IsValidPathForItem(string cmPath, object itemId)
        {
            itemId = GetItemIdToUse(itemId);

            // A miss in built caches is final and skips the path search. Otherwise the node at
            // cmPath must carry the same item id.
            if (AreCachesEnabled && !mNodesByItem.ContainsKey(itemId))
                return false;

            TreeNode node = GetNodeFromPath(cmPath.AsSpan());
            return IsSameItem(itemId, node);
        }

        /// <summary>
        /// The two lists are parallel. For each index, the given path is kept if it still points to
        /// the item; otherwise the item's current path, or null, is used.
        /// </summary>
        public List<string> GetValidPathsForItems(List<string> itemCmPaths, List<object> itemIds)
        {
            List<string> result = new List<string>(itemCmPaths.Count);
            for (int i = 0; i < itemCmPaths.Count; ++i)
            {
                if (IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                    result.Add(itemCmPaths[i]);
                else
                    result.Add(GetItemPath(itemIds[i]));
            }

            return result;
        }

        /// <summary>
        /// Overridable path search from the current mount root, using the configured path
        /// comparison.
        /// </summary>
        protected virtual TreeNode GetNodeFromPath(ReadOnlySpan<char> cmPath)
        {
            return FindNode.FindNodeForPath(cmPath, mMountRootNode, mPathComparison);
        }

        protected object GetParentItemId(object itemId)
        {
            object parentId;
            // Requires built caches, because mParentsByItem is null before BuildCaches runs.
            if (mParentsByItem.TryGetValue(itemId, out parentId))
                return parentId;

            return null;
        }

        protected TreeNode GetItemNode(object itemId)
        {
            TreeNode result;
            if (mNodesByItem.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        protected void BuildCaches()
        {
            mParentsByItem = new Dictionary<object, object>();
            mNodesByItem = new Dictionary<object, TreeNode>();

            // A null root or a root without revision info leaves both maps empty but still marks
            // the caches as built.
            if (mMountRootNode == null)
                return;

            if (mMountRootNode.RevInfo == null)
                return;

            mNodesByItem.Add(mMountRootNode.RevInfo.ItemId, mMountRootNode);
            // The root's null parent is what ends the upward walks in IsItemUnderFolder and
            // GetItemPath.
            mParentsByItem.Add(mMountRootNode.RevInfo.ItemId, null);

            if (!mMountRootNode.HasChildren)
                return;

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();

            AddNodeChildren(mMountRootNode, pendingNodes);

            while (pendingNodes.Count > 0)
            {
                TreeNode node = pendingNodes.Dequeue();

                // Dictionary.Add throws if the same item id appears twice among the indexed nodes.
                mNodesByItem.Add(node.ItemId, node);

                if (!node.HasChildren)
                    continue;

                // Xlink nodes are indexed, but their children are not.
                if (XlinkTreeNode.IsXlinkNode(node))
                    continue;

                AddNodeChildren(node, pendingNodes);
            }
        }

        object GetItemIdToUse(object itemId)
        {
            if (mReusedTranslator == null)
                return itemId;

            // Only long ids are translated. Ids of other types, and ids without a reused head
            // counterpart, pass through unchanged.
            if (!(itemId is long))
                return itemId;

            if (!mReusedTranslator.TryGetReusedHeadItemId(
                    (long)itemId, out long headItemId))
            {
                return itemId;
            }

            return headItemId;
        }

        void AddNodeChildren(TreeNode node, Queue<TreeNode> pendings)
        {
            bool bIsChangedNode = node is ChangedNode;

            foreach (TreeNode child in node.Children)
            {
                // Under a changed node, deleted and moved-source children are left out of both
                // maps, so lookups see only items present after the changes.
                if (bIsChangedNode && !IsLoadedChild(child))
                    continue;

                mParentsByItem.Add(child.ItemId, node.RevInfo.ItemId);
                pendings.Enqueue(child);
            }
        }

        bool IsLoadedChild(TreeNode child)
        {
            ChangedNode chgChild = child as ChangedNode;
            if (chgChild == null)
                return true;

            return !chgChild.Deleted && !chgChild.MovedSrc;
        }

        bool IsSameItem(object itemId, TreeNode node)
        {
            return node != null && node.ItemId.Equals(itemId);
        }

        bool IsRootItem(object itemId)
        {
            return IsSameItem(itemId, mMountRootNode);
        }

        void RemoveNode(TreeNode node)
        {
            mParentsByItem.Remove(node.ItemId);
            mNodesByItem.Remove(node.ItemId);
        }

        void RemoveNodeTree(TreeNode node)
        {
            Queue<TreeNode> pendings = new Queue<TreeNode>();
            pendings.Enqueue(node);

            while (pendings.Count > 0)
            {
                node = pendings.Dequeue();
                RemoveNode(node);

                if (!node.HasChildren)
                    continue;

                // As in BuildCaches, the walk stops at xlink nodes, matching what was indexed.
                if (XlinkTreeNode.IsXlinkNode(node))
                    continue;

                foreach (TreeNode child in node.Children)
                    pendings.Enqueue(child);
            }
        }

        void RemoveFullTree()
        {
            mMountRootNode = null;
            mParentsByItem = null;
            mNodesByItem = null;
        }
    }
}
