/*
 * Maps each requested item id to the slash-separated path it has in the newest changeset tree that
 * contains it, or to an empty string if no tree contains it. Revision rows for the items give a
 * set of changesets, which are visited from highest id to lowest. Each changeset's tree is walked
 * breadth-first. Every item found is removed from the shared pending set and recorded in a shared
 * dictionary, so later, lower changesets cannot overwrite it. Work stops as soon as the pending
 * set is empty.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Transactions;
using DatalayerFs.FindConditions;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace DatalayerFs
{
    internal static class LastItemNameResolver
    {
        /// <summary>
        /// Returns an array aligned with itemIds, so duplicate ids get the same path at each of
        /// their positions.
        /// </summary>
        internal static string[] GetLastItemNames(
            uint orgId,
            RepId repId,
            long[] itemIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            // Duplicates collapse here, so each item is resolved at most once.
            HashSet<int> itemsToResolve = BuildItemIdsHashSet(itemIds);

            List<int> csets = GetSortedChangesetsToResolvePaths(
                orgId, repId, itemsToResolve, storageFiles);

            Dictionary<int, string> pathsByItem = ResolvePaths(
                orgId, repId, itemsToResolve, csets, storageFiles,
                seidCache, itemNameCache, childItemIndexCache,
                revisionIndexCache, treeCache, transactions, trId);

            return GetLastItemNames(itemIds, pathsByItem);
        }

        static HashSet<int> BuildItemIdsHashSet(long[] itemIds)
        {
            HashSet<int> itemsToResolve = new HashSet<int>();

            foreach (long itemId in itemIds)
                itemsToResolve.Add((int)itemId);

            return itemsToResolve;
        }

        /// <summary>
        /// For each item, takes the changeset of its last row in read order that has a non-negative
        /// changeset id. It then returns the distinct changesets in descending order.
        /// </summary>
        static List<int> GetSortedChangesetsToResolvePaths(
            uint orgId,
            RepId repId,
            HashSet<int> itemsToResolve,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionItemIds(itemsToResolve),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> csetIds = new HashSet<int>();
            HashSet<int> visitedItems = new HashSet<int>();

            // Scanning backwards makes the first row seen per item win. For example, item 7 with
            // rows for changesets 3, 9 and -1 skips -1 and then picks 9.
            for (int i = revisions.Count - 1; i >= 0; i--)
            {
                RevisionRow revision = revisions[i];

                if (revision.ChangesetId < 0)
                    continue;

                if (visitedItems.Contains(revision.ItemId))
                    continue;

                visitedItems.Add(revision.ItemId);
                csetIds.Add(revision.ChangesetId);
            }

            List<int> result = new List<int>(csetIds);

            // An empty or single-element list is already ordered.
            if (result.Count <= 1)
                return result;

            // Ascending then reversed gives descending order, for example {4, 12, 9} becomes 12,
            // 9, 4.
            result.Sort();
            result.Reverse();

            return result;
        }

        /// <summary>
        /// Consumes itemsToResolve as items are found. An item can be resolved from a higher
        /// changeset picked for another item if that tree already contains it.
        /// </summary>
        static Dictionary<int, string> ResolvePaths(
            uint orgId,
            RepId repId,
            HashSet<int> itemsToResolve,
            List<int> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            TreeResolver treeResolver = new TreeResolver(
                orgId, repId, storageFiles, seidCache, childItemIndexCache,
                revisionIndexCache, itemNameCache, treeCache, transactions);

            // The finally block disposes the resolver on the early return and on exceptions as
            // well.
            try
            {
                Dictionary<int, string> pathsByItem = new Dictionary<int, string>(
                    itemsToResolve.Count);

                foreach (int cset in csets)
                {
                    // Every item has been found, so there is no need to read older trees.
                    if (itemsToResolve.Count == 0)
                        return pathsByItem;

                    int rootRevId = TreeReader.GetValidRootRevId(
                        orgId, repId, cset, storageFiles,
                        treeCache, transactions, trId);

                    // A changeset with no valid root revision, or with a tree that cannot be read,
                    // is skipped rather than treated as a failure.
                    if (rootRevId == -1)
                        continue;

                    TreeNode tree = TreeReader.Read(
                        repId, rootRevId, trId, treeResolver);

                    if (tree == null)
                        continue;

                    ResolvePaths(tree, itemsToResolve, pathsByItem);
                }

                return pathsByItem;
            }
            finally
            {
                treeResolver.DisposeTreeResolver();
            }
        }

        /// <summary>
        /// The root item is given "/". Other nodes get their parent's path plus "/" and their name,
        /// so a child of the root becomes "/a" and a grandchild "/a/b".
        /// </summary>
        static void ResolvePaths(
            TreeNode tree,
            HashSet<int> itemsToResolve,
            Dictionary<int, string> pathsByItem)
        {
            if (IsItemPathNeeded(tree, itemsToResolve))
            {
                ResolvePath((int)tree.RevInfo.ItemId, "/",
                    itemsToResolve, pathsByItem);

                if (itemsToResolve.Count == 0)
                    return;
            }

            if (!tree.HasChildren)
                return;

            Queue<PendingDir> dirs = new Queue<PendingDir>();

            // The root is queued with an empty path, which makes its children "/name" instead of
            // "//name".
            dirs.Enqueue(new PendingDir(tree, string.Empty));

            while (dirs.Count > 0)
            {
                PendingDir dir = dirs.Dequeue();

                foreach (TreeNode node in dir.Node.Children)
                {
                    string path = null;

                    if (IsItemPathNeeded(node, itemsToResolve))
                    {
                        path = GetNodePath(dir.Path, node.Name);

                        ResolvePath((int)node.RevInfo.ItemId, path,
                            itemsToResolve, pathsByItem);

                        if (itemsToResolve.Count == 0)
                            return;
                    }

                    if (node.HasChildren)
                    {
                        // The path is built only when a node matches or must be queued, which
                        // avoids string work for the many plain files.
                        if (path == null)
                            path = GetNodePath(dir.Path, node.Name);

                        dirs.Enqueue(new PendingDir(node, path));
                    }
                }
            }
        }

        static string GetNodePath(string parentPath, string name)
        {
            return parentPath + "/" + name;
        }

        static bool IsItemPathNeeded(
            TreeNode node,
            HashSet<int> itemsToResolve)
        {
            return
                node.RevInfo != null &&
                itemsToResolve.Contains((int)node.RevInfo.ItemId);
        }

        /// <summary>
        /// Removing the item from the pending set is what stops later changesets from overwriting
        /// this path.
        /// </summary>
        static void ResolvePath(
            int itemId,
            string path,
            HashSet<int> itemsToResolve,
            Dictionary<int, string> pathsByItem)
        {
            itemsToResolve.Remove(itemId);
            pathsByItem[itemId] = path;
        }

        static string[] GetLastItemNames(
            long[] itemIds,
            Dictionary<int, string> pathsByItem)
        {
            string[] result = new string[itemIds.Length];

            for (int i = 0; i < itemIds.Length; i++)
            {
                string path;

                // Items not found in any visited tree map to an empty string rather than null.
                if (!pathsByItem.TryGetValue((int)itemIds[i], out path))
                    path = string.Empty;

                result[i] = path;
            }

            return result;
        }

        /// <summary>
        /// Pairs a queued directory node with its already-built path, so that children can extend
        /// it without walking back up the tree.
        /// </summary>
        class PendingDir
        {
            internal string Path;
            internal TreeNode Node;

            public PendingDir(TreeNode node, string path)
            {
                Node = node;
                Path = path;
            }
        }
    }
}
