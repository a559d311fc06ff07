using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using static SecurityManager.CheckPerm.CheckPermission;
using System.Collections.Generic;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    /// <summary>
    /// Removes differences whose item the user cannot read, or throws PRUNED_DIFF_NOT_ALLOWED when
    /// removal is forbidden. The input list is never modified, and a copy is returned only if
    /// something was removed.
    /// </summary>
    internal static class FilterDifferencesBySecuredItems
    {
        internal static List<Difference> Filter(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            string rootPath,
            bool bIgnoreCase,
            List<Difference> diffs,
            bool bDontAllowPrune,
            TreeNode tree,
            SEID dstOwner,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId,
            IGetParenItemIdsFromPath getParentItemIdsFromPath)
        {
            if (diffs.Count == 0)
                return diffs;

            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return diffs;

            Dictionary<long, long> securedItemAclIdByItemId = getSecuredItemAclIdByItemId.Get(orgId, repId, brId);

            if (securedItemAclIdByItemId.Count == 0)
                return diffs;

            CheckSecuredItemPermissions checkPermissions = CheckSecuredItemPermissions.Build(
                orgId,
                repId,
                brId,
                currentUser,
                dstOwner,
                securedItemAclIdByItemId,
                seidRetriever,
                aclRetriever,
                permissionCalculator);

            CheckSecuredItemPermissions.AccessResult treeAccess = checkPermissions.GetSameAccessAllItems(Permissions.read);

            // Granted everywhere keeps all differences. Denied everywhere removes them all, unless
            // pruning is forbidden, in which case it throws.
            if (treeAccess == CheckSecuredItemPermissions.AccessResult.Granted)
                return diffs;

            if (treeAccess == CheckSecuredItemPermissions.AccessResult.Denied)
            {
                if (bDontAllowPrune)
                    throw new CmException("PRUNED_DIFF_NOT_ALLOWED");

                return new List<Difference>(0);
            }

            Dictionary<long, long> parentItemIdByItemId = BuildParentsCacheFromTree.Build(tree);

            // For a subtree, the tree's map stops at its own root. The ancestor chain up to the
            // repository root is added so that secured folders above the subtree still apply.
            if (rootPath != "/")
            {
                AddParentItemsToRoot(
                    orgId,
                    repId,
                    csetId,
                    rootPath,
                    bIgnoreCase,
                    tree.RevInfo.ItemId,
                    parentItemIdByItemId,
                    getParentItemIdsFromPath);
            }

            return FilterDifferences(diffs, bDontAllowPrune, parentItemIdByItemId, checkPermissions);
        }

        static List<Difference> FilterDifferences(
            List<Difference> diffs,
            bool bDontAllowPrune,
            Dictionary<long, long> parentItemIdByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            List<Difference> filteredDiffs = null;

            // Iterating backwards keeps the indexes of the diffs not yet visited valid after
            // RemoveAt on the copy. The copy is taken before the first removal, so its indexes
            // still match diffs.
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                if (IsDifferenceVisible(diffs[i], parentItemIdByItemId, checkPermissions))
                    continue;

                if (bDontAllowPrune)
                    throw new CmException("PRUNED_DIFF_NOT_ALLOWED");

                if (filteredDiffs == null)
                    filteredDiffs = new List<Difference>(diffs);

                filteredDiffs.RemoveAt(i);
            }

            return filteredDiffs != null ? filteredDiffs : diffs;
        }

        static bool IsDifferenceVisible(
            Difference diff,
            Dictionary<long, long> parentItemIdByItemId,
            CheckSecuredItemPermissions checkPermissions)
        {
            if (diff.RevInfo == null)
            {
                return checkPermissions.CheckItemPermissions(
                    -1,
                    false,
                    diff.ParentItemId,
                    parentItemIdByItemId,
                    Permissions.read);
            }

            return checkPermissions.CheckItemPermissions(
                diff.RevInfo.ItemId,
                diff.IsDirectory,
                diff.ParentItemId,
                parentItemIdByItemId,
                Permissions.read);
        }

        static void AddParentItemsToRoot(
            uint orgId,
            RepId repId,
            long csetId,
            string rootPath,
            bool bIgnoreCase,
            long rootItemId,
            Dictionary<long, long> parentItemIdByItemId,
            IGetParenItemIdsFromPath getParentItemIdsFromPath)
        {
            List<long> parentItemIds = getParentItemIdsFromPath.Get(orgId, repId, csetId, rootPath, bIgnoreCase);

            if (parentItemIds == null)
                throw new System.Exception($"Path {rootPath} cannot be found on tree (cs:{csetId})");

            // parentItemIds is ordered from the root down, so each id's parent is the one before
            // it. The subtree root is then attached to the last id. Add throws if an id in the
            // path is already in the tree's map.
            for (int i = 1; i < parentItemIds.Count; i++)
            {
                parentItemIdByItemId.Add(parentItemIds[i], parentItemIds[i - 1]);
            }

            parentItemIdByItemId[rootItemId] =
                parentItemIds[parentItemIds.Count - 1];
        }
    }
}
