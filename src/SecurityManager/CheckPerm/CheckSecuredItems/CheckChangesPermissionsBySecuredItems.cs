/*
 * Checks whether the current user may commit a tree of changed items on a branch, either throwing
 * on the first denied item or collecting every denial. Both entry points share one path: a null or
 * empty change tree and administrators skip all checks. Otherwise the branch owner and the
 * per-item applying ACL ids feed a CheckSecuredItemPermissions, which first tries a single answer
 * for all items. Only when that isn't a grant is the tree walked breadth-first, registering each
 * node's parent so paths and permissions can be resolved. Nodes below a denied node are not
 * visited.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    internal static class CheckChangesPermissionsBySecuredItems
    {
        /// <summary>
        /// Throw mode: passing a null error list makes the first item that lacks permissions raise
        /// its CmPathSecurityException.
        /// </summary>
        internal static void CheckPermissions(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId)
        {
            CheckChangesPermissions(orgId, repId, brId, changedTree, null, currentUser,
                seidRetriever, aclRetriever, permissionCalculator, getSecuredItemAclIdByItemId);
        }

        /// <summary>
        /// Collect mode: returns one CheckinException per denied node, and an empty list when
        /// everything is allowed or checks were skipped.
        /// </summary>
        internal static List<CheckinException> GetMissingPermissionsErrors(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId)
        {
            List<CheckinException> errors = new List<CheckinException>();

            CheckChangesPermissions(orgId, repId, brId, changedTree, errors, currentUser,
                seidRetriever, aclRetriever, permissionCalculator, getSecuredItemAclIdByItemId);

            return errors;
        }

        static void CheckChangesPermissions(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            List<CheckinException> errors,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId)
        {
            if (changedTree == null)
                return;

            // A childless root that isn't checked out carries no change to verify.
            if (!changedTree.HasChildren && !changedTree.CheckedOut)
                return;

            // Administrators bypass the check before any ACL or owner lookup is made.
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return;

            Dictionary<long, long> applyingSecuredItemAclIdByItemId =
                getSecuredItemAclIdByItemId.Get(orgId, repId, brId);

            SEID branchOwner = seidRetriever.GetOwner(
                orgId,
                new SOTRepObject(repId, brId),
                ObjectType.Branch,
                Constants.IMPLICIT_TRANSACTION);

            CheckSecuredItemPermissions checkPermissions = CheckSecuredItemPermissions.Build(
                orgId,
                repId,
                brId,
                currentUser,
                branchOwner,
                applyingSecuredItemAclIdByItemId,
                seidRetriever,
                aclRetriever,
                permissionCalculator);

            // Fast path: if remove, change, add, move and checkin are granted alike for every
            // item, no per-node check is needed.
            CheckSecuredItemPermissions.AccessResult result = checkPermissions.GetSameAccessAllItems(
                Permissions.rm |
                Permissions.change |
                Permissions.add |
                Permissions.move |
                Permissions.ci);

            if (result == CheckSecuredItemPermissions.AccessResult.Granted)
                return;

            CheckChangedTree(repId, changedTree, errors, checkPermissions);
        }

        static void CheckChangedTree(
            RepId repId,
            ChangedNode changedTree,
            List<CheckinException> errors,
            CheckSecuredItemPermissions checkPermissions)
        {
            // The cache starts from the root and learns parents as the walk reaches each child.
            ParentNodeCache<ChangedNode> parentNodeCache =
                new ParentNodeCacheWithLazyFill<ChangedNode>(changedTree);

            // The root is checked on its own; if it is denied in collect mode, none of its
            // descendants are examined.
            if (!CheckChangedNode(repId, changedTree, errors, checkPermissions, parentNodeCache))
                return;

            if (!changedTree.HasChildren)
                return;

            Queue<ChangedNode> nodesToVisit = new Queue<ChangedNode>();

            nodesToVisit.Enqueue(changedTree);

            while (nodesToVisit.Count > 0)
            {
                ChangedNode node = nodesToVisit.Dequeue();

                foreach (ChangedNode child in node.Children)
                {
                    // The parent must be registered before the child is checked, because both the
                    // permission lookup and the error path read the cache.
                    parentNodeCache.SetNodeParent(child, node);

                    if (!CheckChangedNode(repId, child, errors, checkPermissions, parentNodeCache))
                        continue;

                    // Leaves are not queued since they have no children to visit.
                    if (!child.HasChildren)
                        continue;

                    parentNodeCache.SetNodeParent(child, node);
                    nodesToVisit.Enqueue(child);
                }
            }
        }

        static bool CheckChangedNode(
            RepId repId,
            ChangedNode node,
            List<CheckinException> errors,
            CheckSecuredItemPermissions checkPermissions,
            ParentNodeCache<ChangedNode> parentNodeCache)
        {
            Permissions neededPerms = GetNeededPermissionsFromChangedNode.Get(node);
            // A node needing no permissions passes without an ACL lookup, and its children are
            // still visited.
            if (neededPerms == 0)
                return true;

            Permission permission = checkPermissions.GetNodePermission(node, parentNodeCache);
            Permissions missingPermissions;
            // Check reports the lacking flags through missingPermissions, and their text becomes
            // the exception message.
            if (permission.Check(neededPerms, out missingPermissions))
                return true;

            CmPathSecurityException exception = new CmPathSecurityException(
                missingPermissions.ToString(),
                GetNodePath.GetFullCmPath(node, parentNodeCache),
                repId);

            // A null list marks throw mode, so the error stops the whole check here.
            if (errors == null)
                throw exception;

            errors.Add(new CheckinException(node.ItemId, exception));
            // Returning false keeps the caller from descending into this node's children.
            return false;
        }

        /// <summary>
        /// The same flag set that the all-items fast path asks for.
        /// </summary>
        const Permissions ALL_CHANGES_PERMISSIONS =
            Permissions.rm |
            Permissions.change |
            Permissions.add |
            Permissions.move |
            Permissions.ci;
    }
}
