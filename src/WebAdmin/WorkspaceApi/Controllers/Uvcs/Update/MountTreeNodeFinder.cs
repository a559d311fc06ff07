/*
 * Answers merge path questions for one mount tree: whether a path still points at a given item,
 * and what an item's current path is from its id. The item-id and parent caches are filled lazily
 * by the first GetItemPath call, walking breadth-first without entering xlink subtrees. Until then
 * UpdateParent, AddNode and RemoveNode do nothing. After that, callers must report every tree edit
 * through them so the caches stay in step with the tree.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public class MountTreeNodeFinder : MergePathResolver.IPathFinder
    {
        readonly TreeNode mMountRootNode;
        readonly StringComparison mPathComparison;
        readonly ParentNodeCache<TreeNode> mParentNodeCache =
            new ParentNodeCache<TreeNode>();
        /// <summary>
        /// Its emptiness is the initialization flag; the root is always added first, so an
        /// initialized cache is never empty.
        /// </summary>
        readonly Dictionary<object, TreeNode> mNodeByItemIdCache = new Dictionary<object, TreeNode>();

        public MountTreeNodeFinder(
            TreeNode mountRootNode,
            StringComparison pathComparison)
        {
            mMountRootNode = mountRootNode;
            mPathComparison = pathComparison;
        }

        /// <summary>
        /// Does nothing before initialization, since the later full build reads the tree as it is
        /// then.
        /// </summary>
        internal void UpdateParent(TreeNode node, TreeNode parent)
        {
            if (!AreCachesInitialized(mNodeByItemIdCache))
                return;

            mParentNodeCache.SetNodeParent(node, parent);
        }

        internal void AddNode(TreeNode node, TreeNode parent)
        {
            if (!AreCachesInitialized(mNodeByItemIdCache))
                return;

            // Dictionary.Add throws if the id is already cached. Only this node is registered, not
            // its descendants.
            mNodeByItemIdCache.Add(node.ItemId, node);
            mParentNodeCache.SetNodeParent(node, parent);
        }

        /// <summary>
        /// Removes the node and all of its cached descendants. An xlink child itself is removed,
        /// but nothing below it, which matches what initialization cached.
        /// </summary>
        internal void RemoveNode(TreeNode node)
        {
            if (!AreCachesInitialized(mNodeByItemIdCache))
                return;

            mParentNodeCache.RemoveNode(node);
            mNodeByItemIdCache.Remove(node.ItemId);

            if (!node.HasChildren)
                return;

            Queue<TreeNode> pendingNodes = new();
            pendingNodes.Enqueue(node);

            while (pendingNodes.Count > 0)
            {
                TreeNode current = pendingNodes.Dequeue();

                foreach (TreeNode child in current.Children)
                {
                    mParentNodeCache.RemoveNode(child);
                    mNodeByItemIdCache.Remove(child.ItemId);

                    if (!child.HasChildren)
                        continue;

                    if (XlinkTreeNode.IsXlinkNode(child))
                        continue;

                    pendingNodes.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Returns the given path while it still resolves to the item; otherwise it returns the
        /// path found by id, or null when the id is unknown.
        /// </summary>
        internal string GetValidPathForItem(string cmPath, long itemId)
        {
            var finder = (MergePathResolver.IPathFinder)this;
            if (finder.IsValidPathForItem(cmPath, itemId))
                return cmPath;

            return finder.GetItemPath(itemId);
        }

        /// <summary>
        /// Building the caches here is what makes the edit notifications above start taking effect.
        /// </summary>
        string MergePathResolver.IPathFinder.GetItemPath(object itemId)
        {
            if (!AreCachesInitialized(mNodeByItemIdCache))
                InitializeCaches(mMountRootNode, mNodeByItemIdCache, mParentNodeCache);

            if (!mNodeByItemIdCache.TryGetValue(itemId, out TreeNode itemNode))
                return null;

            return GetNodePath.GetFullCmPath(itemNode, mParentNodeCache);
        }

        bool MergePathResolver.IPathFinder.IsValidPathForItem(
            string cmPath, object itemId)
        {
            // Once the caches exist, an unknown id fails without walking the tree; before that,
            // only the path lookup decides.
            if (mNodeByItemIdCache.Count > 0 &&
                !mNodeByItemIdCache.ContainsKey(itemId))
                return false;

            TreeNode node = FindNode.FindNodeForPath(
                cmPath.AsSpan(), mMountRootNode, mPathComparison);

            return node != null && node.ItemId.Equals(itemId);
        }

        /// <summary>
        /// The two lists are read by index in parallel, so they must have equal length; each entry
        /// keeps its path or falls back to the id lookup.
        /// </summary>
        List<string> MergePathResolver.IPathFinder.GetValidPathsForItems(
            List<string> itemCmPaths, List<object> itemIds)
        {
            List<string> result = new List<string>(itemCmPaths.Count);

            MergePathResolver.IPathFinder finder = this;

            for (int i = 0; i < itemCmPaths.Count; i++)
            {
                if (finder.IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                {
                    result.Add(itemCmPaths[i]);
                    continue;
                }

                result.Add(finder.GetItemPath(itemIds[i]));
            }

            return result;
        }

        static bool AreCachesInitialized(
            Dictionary<object, TreeNode> nodeByItemIdCache)
        {
            return nodeByItemIdCache.Count > 0;
        }

        /// <summary>
        /// The root is cached without a parent entry. Xlink nodes are cached, but their children
        /// are not.
        /// </summary>
        static void InitializeCaches(
            TreeNode rootNode,
            Dictionary<object, TreeNode> nodeByItemIdCache,
            ParentNodeCache<TreeNode> parentNodeCache)
        {
            nodeByItemIdCache.Add(rootNode.ItemId, rootNode);

            if (!rootNode.HasChildren)
                return;

            Queue<TreeNode> pendingNodes = new();
            pendingNodes.Enqueue(rootNode);

            while (pendingNodes.Count > 0)
            {
                TreeNode current = pendingNodes.Dequeue();

                foreach (TreeNode child in current.Children)
                {
                    parentNodeCache.SetNodeParent(child, current);
                    nodeByItemIdCache.Add(child.ItemId, child);

                    if (!child.HasChildren)
                        continue;

                    if (XlinkTreeNode.IsXlinkNode(child))
                        continue;

                    pendingNodes.Enqueue(child);
                }
            }
        }
    }
}
