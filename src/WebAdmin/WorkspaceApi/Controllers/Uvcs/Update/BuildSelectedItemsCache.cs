/*
 * Builds a SelectedItemsCache whose only mount entry, the workspace root, holds the item ids of
 * the selected paths. Each path is looked up in both the workspace tree and the head tree. Ids
 * that exist only in head go into a separate set, which is merged into the root set after every
 * item has been handled. File conflict paths then add their workspace tree ids. Items are handled
 * in list order, so a head-only item whose parent is selected later in the list is not added.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update;
using Codice.CM.Common.Update.Partial;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public static class BuildSelectedItemsCache
    {
        public static SelectedItemsCache Build(
            List<string> items,
            IEnumerable<string> fileConflicts,
            bool bRecursive,
            string uvcsRootPath,
            TreeNode uvcsWkTree,
            TreeNode uvcsHeadTree,
            StringComparison pathComparison)
        {
            // The dictionary gets exactly one key, so every id ends up in this single set.
            Dictionary<MountPointId, HashSet<object>> itemsCacheMap = new();
            HashSet<object> workspaceRootItemsCache = new();
            itemsCacheMap.Add(MountPointId.WORKSPACE_ROOT, workspaceRootItemsCache);

            // Keeping head ids apart while items are processed means a head subtree is still
            // walked even when the same ids were already added from the workspace side. The Add
            // checks that gate recursion only look at the set they belong to.
            HashSet<object> headMountCache = new();

            foreach (string item in items)
            {
                AddItem(item, bRecursive, uvcsRootPath,
                    uvcsWkTree, uvcsHeadTree,
                    pathComparison, workspaceRootItemsCache,
                    headMountCache);
            }

            // From here on the returned cache sees workspace and head ids as one set.
            workspaceRootItemsCache.UnionWith(headMountCache);

            // A null conflict list is treated as no conflicts.
            if (fileConflicts == null)
                return new SelectedItemsCache(itemsCacheMap);

            // Conflicts are added after the merge, straight into the root set, and never
            // recursively.
            foreach (string fileConflict in fileConflicts)
            {
                AddFileContlict(fileConflict, uvcsRootPath, uvcsWkTree,
                    pathComparison, workspaceRootItemsCache);
            }

            return new SelectedItemsCache(itemsCacheMap);
        }

        /// <summary>
        /// Adds only the workspace tree id of the conflicting path; a path missing from the
        /// workspace tree is silently ignored.
        /// </summary>
        static void AddFileContlict(
            string path,
            string uvcsRootPath,
            TreeNode uvcsWkTree,
            StringComparison pathComparison,
            HashSet<object> mountItemsCache)
        {
            ReadOnlySpan<char> uvcsPathForItem = GetUvcsPathFromFullPath.AsSpan(
                path, uvcsRootPath);

            TreeNode wkNode = FindNode.FindNodeForPath(uvcsPathForItem, uvcsWkTree, pathComparison);

            if (wkNode == null)
                return;

            mountItemsCache.Add(wkNode.ItemId);
        }

        /// <summary>
        /// Resolves one selected path to its node in each tree through its parent. For example,
        /// "/src/a.c" looks up "/src" in both trees and then the child "a.c" in each parent found.
        /// A missing parent gives a null node for that tree.
        /// </summary>
        static void AddItem(
            string path,
            bool bRecursive,
            string uvcsRootPath,
            TreeNode uvcsWkTree,
            TreeNode uvcsHeadTree,
            StringComparison pathComparison,
            HashSet<object> mountCache,
            HashSet<object> headMountCache)
        {
            ReadOnlySpan<char> uvcsPathForItem = GetUvcsPathFromFullPath.AsSpan(path, uvcsRootPath);

            // The root "/" has no parent to search from, so both tree roots are passed directly
            // with null parents.
            if (uvcsPathForItem.Length == 1 && uvcsPathForItem[0] == '/')
            {
                AddItemFromNodes(
                    uvcsWkTree, null,
                    uvcsHeadTree, null,
                    bRecursive,
                    mountCache, headMountCache);
                return;
            }

            ReadOnlySpan<char> parentUvcsPath = CmPath.GetParent(uvcsPathForItem);
            TreeNode parentWkNode = FindNode.FindNodeForPath(parentUvcsPath, uvcsWkTree, pathComparison);
            TreeNode parentHeadNode = FindNode.FindNodeForPath(parentUvcsPath, uvcsHeadTree, pathComparison);

            ReadOnlySpan<char> childName = CmPath.GetName(uvcsPathForItem);

            TreeNode wkNode = parentWkNode == null ? null : parentWkNode.GetChildByName(
                childName, pathComparison);
            TreeNode headNode = parentHeadNode == null ? null : parentHeadNode.GetChildByName(
                childName, pathComparison);

            AddItemFromNodes(wkNode, parentWkNode,
                headNode, parentHeadNode,
                bRecursive, mountCache, headMountCache);
        }

        /// <summary>
        /// Decides which set receives the item and whether its descendants follow. There are three
        /// cases: present only in head, present in both with different ids (two distinct items at
        /// one path), or the same item, whose head children matter only if the directory revision
        /// changed.
        /// </summary>
        static void AddItemFromNodes(
            TreeNode wkNode,
            TreeNode parentWkNode,
            TreeNode headNode,
            TreeNode parentHeadNode,
            bool bRecursive,
            HashSet<object> mountCache,
            HashSet<object> headMountCache)
        {
            // The path exists in neither tree, so there is nothing to select.
            if (wkNode == null && headNode == null)
                return;

            // Incoming new item: it is added only when its parent is already selected, so a lone
            // new child does not pull in an unselected location.
            if (wkNode == null)
            {
                if (!IsParentAvailable(parentWkNode, parentHeadNode,
                        mountCache, headMountCache))
                    return;

                // A false result means this head id was handled already, which also stops
                // re-walking its subtree.
                if (!headMountCache.Add(headNode.ItemId))
                    return;

                if (!bRecursive || !headNode.HasChildren)
                    return;

                AddChildrenRecursively(headNode, headMountCache);
                return;
            }

            // Descendants are walked only on the first addition of this id, which avoids walking a
            // subtree twice when paths overlap.
            bool bAdded = mountCache.Add(wkNode.ItemId);
            if (bAdded && bRecursive && wkNode.HasChildren)
                AddChildrenRecursively(wkNode, mountCache);

            if (headNode == null)
                return;

            // With equal ids the head node is the same item; otherwise it is a different item
            // occupying the same path and is handled like a head-only one.
            if (!headNode.ItemId.Equals(wkNode.ItemId))
            {
                // the wk node exists, but with a different item id. So, the
                // one in the head mount is another item

                if (!headMountCache.Add(headNode.ItemId))
                    return;

                if (!bRecursive || !headNode.HasChildren)
                    return;

                AddChildrenRecursively(headNode, headMountCache);
                return;
            }

            // check for updates in the directory content
            if (!bRecursive || !headNode.HasChildren)
                return;

            // When the head directory revision differs from the workspace one, all of its head
            // children are added to the head set.
            if ((headNode.RevInfo == null)
                || (headNode.RevInfo.Id == wkNode.RevInfo.Id))
                // auto-loaded or already updated
                return;

            AddChildrenRecursively(headNode, headMountCache);
        }

        /// <summary>
        /// Tells whether a head-only item's parent counts as selected. If only the head parent
        /// exists, it must be in either set. If both parents share an id, that is enough. Otherwise
        /// both parent ids must be in one of the sets.
        /// </summary>
        static bool IsParentAvailable(
            TreeNode parentWkNode,
            TreeNode parentHeadNode,
            HashSet<object> mountItemsCache,
            HashSet<object> headMountCache)
        {
            if (parentWkNode == null)
            {
                if (parentHeadNode == null)
                    return false;

                return mountItemsCache.Contains(parentHeadNode.ItemId)
                    || headMountCache.Contains(parentHeadNode.ItemId);
            }

            // check for same item ids
            if (parentWkNode.ItemId.Equals(parentHeadNode.ItemId))
                return true;

            // check for individual item ids
            if (!mountItemsCache.Contains(parentWkNode.ItemId)
                && !headMountCache.Contains(parentWkNode.ItemId))
                return false;

            // Example: workspace parent id 5 and head parent id 9 differ; the result is true only
            // when 5 and 9 are each found in one of the two sets.
            return mountItemsCache.Contains(parentHeadNode.ItemId)
                || headMountCache.Contains(parentHeadNode.ItemId);
        }

        /// <summary>
        /// Breadth-first walk that adds every descendant id but not the starting node's. A child
        /// whose id is already present is neither re-added nor descended into, so subtrees already
        /// covered are skipped.
        /// </summary>
        static void AddChildrenRecursively(
            TreeNode node,
            HashSet<object> mountItemsCache)
        {
            Queue<TreeNode> pendingNodes = new();
            pendingNodes.Enqueue(node);

            while (pendingNodes.Count > 0)
            {
                TreeNode current = pendingNodes.Dequeue();

                foreach (TreeNode child in current.Children)
                {
                    bool bAdded = mountItemsCache.Add(child.ItemId);

                    if (!bAdded)
                        continue;

                    if (!child.HasChildren)
                        continue;

                    pendingNodes.Enqueue(child);
                }
            }
        }
    }
}
