/*
 * Removes from a tree the nodes whose paths the current user may not see under secured paths, or
 * reports whether any node would be removed. The public entry points return early for
 * administrators and when all paths are visible. Otherwise GetNodesToPrune walks the tree
 * breadth-first, builds each child's path from its parent's, records each child's original parent
 * and pushes invisible nodes on a stack. Children are pushed after their parent, so popping yields
 * deeper nodes first. FilterPrunedDirsWithNotPrunedChildren relies on that order to keep an
 * invisible directory only when it is a leaf or all its children were kept.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathTreePruner
    {
        /// <summary>
        /// Administrators get the tree back unchanged. A null seidRetriever skips that check and is
        /// passed on to the visibility checker.
        /// </summary>
        public static TreeNode PruneTree(
            uint orgId,
            RepId repId,
            string rootPath,
            TreeNode tree,
            long brId,
            SEID currentUser,
            SEID treeOwner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever != null && seidRetriever.IsAdministrator(orgId, currentUser))
                return tree;

            PathVisibilityChecker visibilityChecker =
                PathVisibilityChecker.BuildVisibilityChecker(
                    orgId,
                    repId,
                    brId,
                    currentUser,
                    treeOwner,
                    seidRetriever,
                    aclRetriever,
                    secPathRetriever,
                    permissionCalculator);

            // When nothing is hidden, the same tree instance is returned.
            if (visibilityChecker.AreAllPathsVisible(orgId))
                return tree;

            return PruneTree(
                orgId,
                rootPath,
                tree,
                visibilityChecker);
        }

        /// <summary>
        /// Returns the item ids of each node that would be removed, plus all its descendants, with
        /// paths checked from the root separator. An empty map means nothing is hidden, and so does
        /// a null tree.
        /// </summary>
        public static Dictionary<object, object> GetPrunedItemsIdsCache(
            uint orgId,
            TreeNode tree,
            IPathVisibilityChecker visibilityChecker)
        {
            if (tree == null || visibilityChecker.AreAllPathsVisible(orgId))
                return new Dictionary<object, object>(0);

            // A childless tree is hidden or kept whole, depending on the root path's visibility.
            if (!tree.HasChildren)
            {
                if (!visibilityChecker.IsPathVisible(orgId, DIR_SEPARATOR))
                    return GetPrunedItemsIdsCache(
                        new TreeNode[] { tree });

                return new Dictionary<object, object>(0);
            }

            // The parent map is thrown away here; only the node stack is used.
            Stack<TreeNode> lNodesToPrune = GetNodesToPrune(
                orgId, DIR_SEPARATOR, tree, new Dictionary<object, TreeNode>(), visibilityChecker);

            return GetPrunedItemsIdsCache(
                FilterPrunedDirsWithNotPrunedChildren(lNodesToPrune));
        }

        /// <summary>
        /// Unlike GetPrunedItemsIdsCache, the unfiltered stack goes to PruneNodes.Prune along with
        /// each child's original parent. A childless tree whose root is invisible yields null.
        /// </summary>
        public static TreeNode PruneTree(
            uint orgId,
            string rootPath,
            TreeNode tree,
            IPathVisibilityChecker visibilityChecker)
        {
            if (!tree.HasChildren)
            {
                if (!visibilityChecker.IsPathVisible(orgId, rootPath))
                    return null;

                return tree;
            }

            Dictionary<object, TreeNode> lOriginalParentsDict
                = new Dictionary<object, TreeNode>();

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(
                orgId, rootPath, tree, lOriginalParentsDict, visibilityChecker);

            return PruneNodes.Prune(
                tree, nodesToPrune, lOriginalParentsDict, false);
        }

        /// <summary>
        /// Administrators, and users who can see all paths, never need pruning, so false is
        /// returned without walking the tree.
        /// </summary>
        public static bool CheckNeedsTreePruning(
            uint orgId,
            RepId repId,
            string rootPath,
            TreeNode tree,
            long brId,
            SEID currentUser,
            SEID treeOwner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return false;

            PathVisibilityChecker visibilityChecker =
                PathVisibilityChecker.BuildVisibilityChecker(
                    orgId,
                    repId,
                    brId,
                    currentUser,
                    treeOwner,
                    seidRetriever,
                    aclRetriever,
                    secPathRetriever,
                    permissionCalculator);

            if (visibilityChecker.AreAllPathsVisible(orgId))
                return false;

            return CheckNeedsTreePruning(
                orgId, rootPath, tree, visibilityChecker);
        }

        public static bool CheckNeedsTreePruning(
            uint orgId,
            string rootPath,
            TreeNode tree,
            IPathVisibilityChecker visibilityChecker)
        {
            if (!tree.HasChildren)
                return !visibilityChecker.IsPathVisible(orgId, rootPath);

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(
                orgId,
                rootPath,
                tree,
                new Dictionary<object, TreeNode>(),
                visibilityChecker);

            // True when at least one node survives the filter: an invisible leaf, or an invisible
            // directory whose children were all kept.
            return FilterPrunedDirsWithNotPrunedChildren(
                nodesToPrune).Count > 0;
        }

        static Stack<TreeNode> GetNodesToPrune(
            uint orgId,
            string rootPath,
            TreeNode tree,
            Dictionary<object, TreeNode> originalParentsByItemId,
            IPathVisibilityChecker visibilityChecker)
        {
            // A root of "/" starts with an empty prefix, so its children get "/name" rather than
            // "//name". Any other root keeps its own path as the prefix.
            Queue<PendingDir> pendingDirs = new Queue<PendingDir>();

            //because of root path (starting point) is not processed in the loop
            pendingDirs.Enqueue(
                new PendingDir(
                    tree,
                    rootPath == DIR_SEPARATOR ? string.Empty : rootPath));

            Stack<TreeNode> nodesToPrune = new Stack<TreeNode>();

            // The loop checks only children, so the root is checked here with rootPath itself. It
            // is pushed first and therefore popped last.
            if (!visibilityChecker.IsPathVisible(orgId, rootPath))
                nodesToPrune.Push(tree);

            while (pendingDirs.Count > 0)
            {
                PendingDir currDir = pendingDirs.Dequeue();

                foreach (TreeNode child in currDir.Node.Children)
                {
                    string childPath = currDir.Path + "/" + child.Name;

                    // Add throws if the same ItemId appears twice in the tree, or if the
                    // dictionary passed in already holds it.
                    originalParentsByItemId.Add(child.ItemId, currDir.Node);

                    if (!visibilityChecker.IsPathVisible(orgId, childPath))
                        nodesToPrune.Push(child);

                    if (child.HasChildren)
                        pendingDirs.Enqueue(new PendingDir(child, childPath));
                }
            }

            return nodesToPrune;
        }

        /// <summary>
        /// Walks breadth-first from each given node and records it and every descendant. Indexer
        /// assignment makes repeated ids harmless. For example, a kept directory D with children f
        /// and g yields the ids of D, f and g.
        /// </summary>
        static Dictionary<object, object> GetPrunedItemsIdsCache(
            IList<TreeNode> prunedNodes)
        {
            Dictionary<object, object> prunedItemsIds =
                new Dictionary<object, object>();

            if (prunedNodes.Count == 0)
                return prunedItemsIds;

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>(prunedNodes);

            while (pendingNodes.Count > 0)
            {
                TreeNode currNode = pendingNodes.Dequeue();

                prunedItemsIds[currNode.ItemId] = null;

                if (currNode.HasChildren)
                {
                    foreach (TreeNode child in currNode.Children)
                        pendingNodes.Enqueue(child);
                }
            }

            return prunedItemsIds;
        }

        /// <summary>
        /// Example: invisible /a with children /a/x (invisible) and /a/y (visible) pushes /a, then
        /// /a/x. Popping /a/x keeps it as a leaf. Popping /a finds /a/y not kept, so /a is dropped
        /// and only /a/x is returned.
        /// </summary>
        static List<TreeNode> FilterPrunedDirsWithNotPrunedChildren(
            Stack<TreeNode> nodesToPrune)
        {
            HashSet<object> prunedItemsIds = new HashSet<object>();
            List<TreeNode> prunedNodes = new List<TreeNode>(nodesToPrune.Count);

            while (nodesToPrune.Count > 0)
            {
                TreeNode currNode = nodesToPrune.Pop();

                if (!currNode.HasChildren || AreAllChildrenPruned(currNode, prunedItemsIds))
                {
                    prunedNodes.Add(currNode);
                    // The set holds the kept nodes themselves, which AreAllChildrenPruned looks up
                    // when their parent is popped later.
                    prunedItemsIds.Add(currNode);
                }
            }

            return prunedNodes;
        }

        static bool AreAllChildrenPruned(
            TreeNode nodeToPrune,
            HashSet<object> prunedItems)
        {
            foreach (TreeNode child in nodeToPrune.Children)
            {
                if (!prunedItems.Contains(child))
                    return false;
            }

            return true;
        }

        class PendingDir
        {
            internal PendingDir(TreeNode node, string path)
            {
                Node = node;
                Path = path;
            }

            internal readonly TreeNode Node;
            internal readonly string Path;
        }

        /// <summary>
        /// Serves as the root path and is compared against rootPath. Child paths are joined with a
        /// literal "/".
        /// </summary>
        const string DIR_SEPARATOR = "/";
    }
}
