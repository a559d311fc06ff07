using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Tree
{
    /// <summary>
    /// Finds items of a tree that is being changed by merge operations. Parent ids and names are
    /// read from the tree in one walk on first use; the operations applied to the tree are then
    /// followed through AddItem, RemoveItem and MoveItem, and Invalidate makes the next query
    /// read the tree again. Deleted and moved-source nodes of a changed tree are not items of it.
    /// </summary>
    public class TreeNodeFinder :
        MergePathResolver.IPathFinder,
        IItemLoadedChecker,
        IItemUnderFolderChecker
    {
        public TreeNodeFinder(TreeNode tree)
        {
            mTree = tree;
        }

        public void Invalidate()
        {
            mParents.Clear();
            mNames.Clear();
            mbIsBuilt = false;
        }

        public bool ContainsItem(object itemId)
        {
            EnsureBuilt();
            return mParents.ContainsKey(itemId);
        }

        /// <summary>
        /// The current path of the item, or null when the item is not in the tree.
        /// </summary>
        public string GetItemPath(object itemId)
        {
            EnsureBuilt();

            if (!mParents.ContainsKey(itemId))
                return null;

            List<string> names = new List<string>();
            object current = itemId;

            while (true)
            {
                long? parent;
                if (!mParents.TryGetValue(current, out parent))
                    return null;

                if (parent == null)
                    break;

                names.Add(mNames[current]);

                // A parent chain longer than the number of items can only be a cycle.
                if (names.Count > mParents.Count)
                    return null;

                current = parent.Value;
            }

            if (names.Count == 0)
                return ROOT;

            names.Reverse();
            return ROOT + string.Join(ROOT, names);
        }

        public TreeNode GetNodeForPath(string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath))
                return null;

            return FindNode.FindNodeForPath(
                cmPath.AsSpan(), mTree, StringComparison.Ordinal);
        }

        /// <summary>
        /// Ids of the directories between the root and the item, outermost first; the root and
        /// the item are not included. Null when the item is not in the tree.
        /// </summary>
        public List<long> GetRelativeParents(string itemPath, object itemId)
        {
            EnsureBuilt();

            if (!mParents.ContainsKey(itemId))
                return null;

            List<long> result = new List<long>();
            long? parent = mParents[itemId];

            while (parent != null)
            {
                long? grandParent;
                if (!mParents.TryGetValue(parent.Value, out grandParent))
                    return null;

                if (grandParent == null)
                    break;

                result.Add(parent.Value);

                if (result.Count > mParents.Count)
                    return null;

                parent = grandParent;
            }

            result.Reverse();
            return result;
        }

        /// <summary>
        /// True when the item is in the tree, wherever it is loaded.
        /// </summary>
        public bool IsItemLoaded(string path, object itemId)
        {
            return ContainsItem(itemId);
        }

        public bool IsItemUnderFolder(object itemId, object folderItemId)
        {
            EnsureBuilt();

            long? parent;
            if (!mParents.TryGetValue(itemId, out parent))
                return false;

            int steps = 0;
            while (parent != null)
            {
                if (parent.Value.Equals(folderItemId))
                    return true;

                if (++steps > mParents.Count)
                    return false;

                if (!mParents.TryGetValue(parent.Value, out parent))
                    return false;
            }

            return false;
        }

        public bool IsItemUnderFolder(string itemPath, object itemId, object folderItemId)
        {
            return IsItemUnderFolder(itemId, folderItemId);
        }

        /// <summary>
        /// Registers an item (and the subtree under it) just added under parentItemId.
        /// </summary>
        public void AddItem(object itemId, long parentItemId)
        {
            if (!mbIsBuilt)
                return;

            TreeNode node = FindChildNode(parentItemId, itemId);

            if (node == null)
            {
                Invalidate();
                return;
            }

            AddNode(node, parentItemId);
        }

        public void RemoveItem(object itemId, bool bIsDirectory)
        {
            if (!mbIsBuilt)
                return;

            // The items under a removed directory go with it; the next query reads them again.
            if (bIsDirectory)
            {
                Invalidate();
                return;
            }

            mParents.Remove(itemId);
            mNames.Remove(itemId);
        }

        /// <summary>
        /// The item keeps its children, so only its parent and name change.
        /// </summary>
        public void MoveItem(object itemId, long dstParentItemId, long srcParentItemId)
        {
            if (!mbIsBuilt)
                return;

            TreeNode node = FindChildNode(dstParentItemId, itemId);

            if (node == null || itemId.Equals(dstParentItemId))
            {
                Invalidate();
                return;
            }

            mParents[itemId] = dstParentItemId;
            mNames[itemId] = node.Name;
        }

        string MergePathResolver.IPathFinder.GetItemPath(object itemId)
        {
            return GetItemPath(itemId);
        }

        bool MergePathResolver.IPathFinder.IsValidPathForItem(string cmPath, object itemId)
        {
            TreeNode node = GetNodeForPath(cmPath);
            return node != null && node.ItemId.Equals(itemId) && IsNodeNeeded(node);
        }

        List<string> MergePathResolver.IPathFinder.GetValidPathsForItems(
            List<string> itemCmPaths, List<object> itemIds)
        {
            MergePathResolver.IPathFinder finder = this;
            List<string> result = new List<string>(itemCmPaths.Count);

            for (int i = 0; i < itemCmPaths.Count; i++)
            {
                if (finder.IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                {
                    result.Add(itemCmPaths[i]);
                    continue;
                }

                result.Add(GetItemPath(itemIds[i]));
            }

            return result;
        }

        TreeNode FindChildNode(long parentItemId, object itemId)
        {
            string parentPath = GetItemPath(parentItemId);

            TreeNode parent = GetNodeForPath(parentPath);

            if (parent == null || !parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                if (child.ItemId.Equals(itemId) && IsNodeNeeded(child))
                    return child;
            }

            return null;
        }

        void EnsureBuilt()
        {
            if (mbIsBuilt)
                return;

            mParents.Clear();
            mNames.Clear();

            if (mTree != null)
                AddNode(mTree, null);

            mbIsBuilt = true;
        }

        void AddNode(TreeNode node, long? parentItemId)
        {
            if (!IsNodeNeeded(node))
                return;

            // The first place an item is met is kept, so an item loaded twice does not make the
            // parent chain change under the callers.
            if (mParents.ContainsKey(node.ItemId) || node.ItemId.Equals(parentItemId))
                return;

            mParents[node.ItemId] = parentItemId;
            mNames[node.ItemId] = node.Name;

            if (!node.HasChildren || node.RevInfo == null)
                return;

            foreach (TreeNode child in node.Children)
                AddNode(child, node.RevInfo.ItemId);
        }

        static bool IsNodeNeeded(TreeNode node)
        {
            ChangedNode changedNode = node as ChangedNode;

            if (changedNode == null)
                return true;

            return !changedNode.Deleted && !changedNode.MovedSrc;
        }

        const string ROOT = "/";

        readonly TreeNode mTree;
        readonly Dictionary<object, long?> mParents = new Dictionary<object, long?>();
        readonly Dictionary<object, string> mNames = new Dictionary<object, string>();
        bool mbIsBuilt;
    }
}
