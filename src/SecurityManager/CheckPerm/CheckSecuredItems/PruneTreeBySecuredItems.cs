/*
 * Hides the tree nodes a user cannot read when secured items apply to a branch. Prune returns the
 * tree with unreadable nodes removed, while IsPruneNeeded and IsTreePruneNeeded only report
 * whether some node fails the check. Prune and IsPruneNeeded share the same shortcuts: an
 * administrator user, no secured items, or one answer for every secured item. Only after those do
 * they run a breadth-first walk that fills parentItemIdByItemId, the child-to-parent item map
 * passed to every CheckItemPermissions call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    internal static class PruneTreeBySecuredItems
    {
        /// <summary>
        /// rootPath is where tree sits in the changeset. For any path other than "/", the items
        /// above it are loaded so checks can follow the parent chain past the subtree's top.
        /// </summary>
        internal static TreeNode Prune(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            string rootPath,
            bool bIgnoreCase,
            TreeNode tree,
            SEID treeOwner,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId,
            IGetParenItemIdsFromPath getParentItemIdsFromPath)
        {
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return tree;

            bool isRootPath = rootPath == "/";

            // An empty tree at "/" has nothing to hide. A childless node elsewhere still goes on,
            // since that node itself may be unreadable.
            if (!tree.HasChildren && isRootPath)
                return tree;

            Dictionary<long, long> securedItemAclIdByItemId = getSecuredItemAclIdByItemId.Get(orgId, repId, brId);

            if (securedItemAclIdByItemId.Count == 0)
                return tree;

            CheckSecuredItemPermissions checkSecuredItemPermissions = CheckSecuredItemPermissions.Build(
                orgId, repId, brId, currentUser, treeOwner, securedItemAclIdByItemId,
                seidRetriever, aclRetriever, permissionCalculator);

            CheckSecuredItemPermissions.AccessResult accessForAllItems =
                checkSecuredItemPermissions.GetSameAccessAllItems(Permissions.read);

            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Granted)
                return tree;

            // When every secured item denies read, the top node is kept but loses all its
            // children.
            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Denied)
                return CloneNodeWithoutChildren(tree);

            long parentsRootItemId = -1;
            Dictionary<long, long> parentItemIdByItemId = new Dictionary<long, long>();

            if (!isRootPath)
            {
                // The list runs top-down, and each entry's parent is the one before it. For [10,
                // 20, 30], the map gets 20→10 and 30→20, the tree's own item maps to 30, and 30
                // becomes the tree's parent id.
                List<long> parentsForRoot = getParentItemIdsFromPath.Get(orgId, repId, csetId, rootPath, bIgnoreCase);

                // A null list means the path isn't in that changeset; this is raised as an
                // exception instead of returning a tree.
                if (parentsForRoot == null)
                    throw new Exception($"Path {rootPath} cannot be found on tree (cs:{csetId})");

                for (int i = 1; i < parentsForRoot.Count; i++)
                {
                    parentItemIdByItemId.Add(parentsForRoot[i], parentsForRoot[i - 1]);
                }

                parentsRootItemId = parentsForRoot[parentsForRoot.Count - 1];

                parentItemIdByItemId.Add(tree.RevInfo.ItemId, parentsRootItemId);
            }

            // Records each child's parent node as it was before pruning, keyed by the child's item
            // id, for PruneNodes.Prune.
            Dictionary<object, TreeNode> originalParentsByItemId = new Dictionary<object, TreeNode>();

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(tree, parentsRootItemId,
                parentItemIdByItemId, originalParentsByItemId, checkSecuredItemPermissions);

            return PruneNodes.Prune(tree,
                nodesToPrune,
                originalParentsByItemId,
                isRootPath);
        }

        /// <summary>
        /// Uses the same shortcuts and parent map as Prune, but the caller supplies
        /// relativeParentsItemId top-down instead of a path. A null or empty list treats the tree
        /// as the root, with -1 as its parent.
        /// </summary>
        internal static bool IsPruneNeeded(
            uint orgId,
            RepId repId,
            long brId,
            TreeNode tree,
            List<long> relativeParentsItemId,
            SEID treeOwner,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId)
        {
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return false;

            // A childless tree with no parents needs no pruning. With parents given, it still goes
            // on, since the node itself may be hidden by a secured ancestor.
            if (!tree.HasChildren)
            {
                if (relativeParentsItemId == null ||
                    relativeParentsItemId.Count == 0)
                    return false;
            }

            Dictionary<long, long> securedItemAclIdByItemId = getSecuredItemAclIdByItemId.Get(orgId, repId, brId);

            if (securedItemAclIdByItemId.Count == 0)
                return false;

            CheckSecuredItemPermissions checkSecuredItemPermissions = CheckSecuredItemPermissions.Build(
                orgId, repId, brId, currentUser, treeOwner, securedItemAclIdByItemId,
                seidRetriever, aclRetriever, permissionCalculator);

            CheckSecuredItemPermissions.AccessResult accessForAllItems =
                checkSecuredItemPermissions.GetSameAccessAllItems(Permissions.read);

            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Granted)
                return false;

            // Denied for every secured item counts as needing a prune without walking the tree.
            if (accessForAllItems == CheckSecuredItemPermissions.AccessResult.Denied)
                return true;

            long parentsRootItemId = -1;
            Dictionary<long, long> parentItemIdByItemId = new Dictionary<long, long>();

            if (relativeParentsItemId != null && relativeParentsItemId.Count > 0)
            {
                for (int i = 1; i < relativeParentsItemId.Count; i++)
                {
                    parentItemIdByItemId.Add(relativeParentsItemId[i], relativeParentsItemId[i - 1]);
                }

                parentsRootItemId = relativeParentsItemId[relativeParentsItemId.Count - 1];

                parentItemIdByItemId.Add(tree.RevInfo.ItemId, parentsRootItemId);
            }

            return IsTreePruneNeeded(tree, parentsRootItemId, parentItemIdByItemId, checkSecuredItemPermissions);
        }

        /// <summary>
        /// Returns true at the first childless node that fails the read check, whether it is the
        /// top node or one reached breadth-first; only childless nodes can make it return true.
        /// Parent links are set with the indexer, so a map shared across calls, as in
        /// FilterUvcsConnections, can see the same items again without a duplicate-key exception.
        /// </summary>
        internal static bool IsTreePruneNeeded(
            TreeNode tree,
            long parentItemId,
            Dictionary<long, long> parentItemIdByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            if (!tree.HasChildren)
            {
                if (!IsNodeVisible(tree, parentItemId, parentItemIdByItemId, checkPermissions))
                    return true;
            }

            Queue<TreeNode> nodesToExplore = new Queue<TreeNode>();

            nodesToExplore.Enqueue(tree);

            while (nodesToExplore.Count > 0)
            {
                TreeNode node = nodesToExplore.Dequeue();

                foreach (TreeNode child in node.Children)
                {
                    bool isVisible = IsNodeVisible(child, node.RevInfo.ItemId, parentItemIdByItemId, checkPermissions);

                    if (!child.HasChildren)
                    {
                        if (isVisible)
                            continue;

                        return true;
                    }

                    parentItemIdByItemId[child.RevInfo.ItemId] = node.RevInfo.ItemId;

                    nodesToExplore.Enqueue(child);
                }
            }

            return false;
        }

        /// <summary>
        /// Collects every node, the top one included, that fails the read check, with or without
        /// children. Nodes are pushed in breadth-first order, so popping the stack returns the
        /// deepest nodes first. Parent links use Add here, so a repeated item id throws.
        /// </summary>
        private static Stack<TreeNode> GetNodesToPrune(
            TreeNode tree,
            long parentItemId,
            Dictionary<long, long> parentItemIdByItemId,
            Dictionary<object, TreeNode> originalParentsByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            Stack<TreeNode> toPrune = new Stack<TreeNode>();

            if (!IsNodeVisible(tree, parentItemId,
                    parentItemIdByItemId, checkPermissions))
                toPrune.Push(tree);

            if (!tree.HasChildren)
                return toPrune;

            Queue<TreeNode> nodesToExplore = new Queue<TreeNode>();

            nodesToExplore.Enqueue(tree);

            while (nodesToExplore.Count > 0)
            {
                TreeNode node = nodesToExplore.Dequeue();

                foreach (TreeNode child in node.Children)
                {
                    originalParentsByItemId.Add(child.ItemId, node);

                    if (!IsNodeVisible(child, node.RevInfo.ItemId,
                            parentItemIdByItemId, checkPermissions))
                        toPrune.Push(child);

                    if (!child.HasChildren)
                        continue;

                    parentItemIdByItemId.Add(child.RevInfo.ItemId, node.RevInfo.ItemId);

                    nodesToExplore.Enqueue(child);
                }
            }

            return toPrune;
        }

        /// <summary>
        /// Checks read permission on one node. A node without revision info is checked as item -1,
        /// and IsDirectory tells CheckItemPermissions whether the node is a directory.
        /// </summary>
        private static bool IsNodeVisible(
            TreeNode node,
            long parentItemId,
            Dictionary<long, long> parentItemIdByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            return checkPermissions.CheckItemPermissions(
                node.RevInfo == null ? -1 : node.RevInfo.ItemId,
                node.IsDirectory(), parentItemId,
                parentItemIdByItemId,
                Permissions.read);
        }

        /// <summary>
        /// Copies name, revision and file-system protection but no children. An xlink node is
        /// wrapped again so its xlink data is kept.
        /// </summary>
        private static TreeNode CloneNodeWithoutChildren(TreeNode node)
        {
            TreeNode result = new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);

            if (XlinkTreeNode.IsXlinkNode(node))
                return new XlinkTreeNode(result, XlinkTreeNode.GetXlink(node));

            return result;
        }
    }
}
