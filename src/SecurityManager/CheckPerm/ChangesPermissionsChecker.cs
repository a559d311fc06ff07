/*
 * Decides whether the current user may check in a tree of changes on a branch, either throwing on
 * the first denied path or collecting one exception per denied item. Both public entry points
 * share the same setup: administrators skip all checks, and the branch owner and the branch's
 * related secured paths are handed to a BranchSecuredPathsPermissionsProvider. When that provider
 * allows every change-related permission on all paths, the tree is never walked. Otherwise the
 * changed tree is walked breadth-first, each node's path is built from its parent's, and only the
 * permissions that node's kind of change needs are checked.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using SecurityManager.CheckPerm.SecuredPathPrunedTrees;

namespace SecurityManager.CheckPerm
{
    public class ChangesPermissionsChecker
    {
        /// <summary>
        /// Throwing variant: passes a null exception list down, so the first node whose path lacks
        /// its needed permissions raises CmPathSecurityException and the walk stops there.
        /// </summary>
        public static void CheckChanges(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID currentUser,
            ChangedNode changedTree,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            // Administrators return before any secured path or owner lookup is done.
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return;

            RelatedSecuredPathsFinder relatedSecuredPathsFinder =
                RelatedSecuredPathsFinder.Build(
                    securedPathRetriever.GetRelatedSecuredPaths(
                        orgId, repId, brId));

            SEID owner = seidRetriever.GetOwner(
                orgId,
                new SOTRepObject(repId, brId),
                ObjectType.Branch,
                trId);

            var permissionsProvider = BranchSecuredPathsPermissionsProvider.Build(
                orgId,
                repId,
                brId,
                currentUser,
                owner,
                seidRetriever,
                aclRetriever,
                securedPathRetriever,
                permissionCalculator,
                relatedSecuredPathsFinder);

            // If every permission in CHANGES_PERMISSIONS is allowed on all paths, no per-node
            // check can fail, so the tree walk is skipped.
            if (permissionsProvider.ArePermissionsAllowedOnAllPaths(
                orgId, CHANGES_PERMISSIONS))
                return;

            CheckChangesPermissions(orgId, repId, changedTree, permissionsProvider, null);
        }

        /// <summary>
        /// Collecting variant of CheckChanges with identical setup, but a non-null list is passed
        /// down so denials become CheckinException entries instead of throwing. The list comes back
        /// empty for administrators, when all paths allow CHANGES_PERMISSIONS, or when every node
        /// passed.
        /// </summary>
        public static List<CheckinException> GetCheckinSecurityExceptions(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID currentUser,
            ChangedNode changedTree,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            List<CheckinException> exceptions = new List<CheckinException>();
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return exceptions;

            RelatedSecuredPathsFinder relatedSecuredPathsFinder =
                RelatedSecuredPathsFinder.Build(
                    securedPathRetriever.GetRelatedSecuredPaths(
                        orgId, repId, brId));

            SEID owner = seidRetriever.GetOwner(
                orgId,
                new SOTRepObject(repId, brId),
                ObjectType.Branch,
                trId);

            var permissionsProvider = BranchSecuredPathsPermissionsProvider.Build(
                orgId,
                repId,
                brId,
                currentUser,
                owner,
                seidRetriever,
                aclRetriever,
                securedPathRetriever,
                permissionCalculator,
                relatedSecuredPathsFinder);

            if (permissionsProvider.ArePermissionsAllowedOnAllPaths(
                orgId, CHANGES_PERMISSIONS))
                return exceptions;

            CheckChangesPermissions(orgId, repId, changedTree, permissionsProvider, exceptions);

            return exceptions;
        }

        /// <summary>
        /// Union of every flag GetNeededPermissionsFromChangedNode can ask for; used only for the
        /// all-paths fast path.
        /// </summary>
        const Permissions CHANGES_PERMISSIONS =
            Permissions.rm |
            Permissions.change |
            Permissions.add |
            Permissions.move |
            Permissions.ci;

        /// <summary>
        /// With exceptions null the first denial throws from CheckPermissions; otherwise denials
        /// are recorded and the walk goes on with the rest of the tree. A null tree means nothing
        /// to check.
        /// </summary>
        static void CheckChangesPermissions(
            uint orgId,
            RepId repId,
            ChangedNode changedTree,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            List<CheckinException> exceptions)
        {
            if (changedTree == null)
                return;

            // A checked-out root needs ci on "/"; if that is denied in collecting mode the whole
            // walk is abandoned, so only the root's exception is reported.
            if (changedTree.CheckedOut)
            {
                if (!CheckPermissions(
                    orgId,
                    repId,
                    changedTree.ItemId,
                    "/",
                    Permissions.ci,
                    permissionsProvider,
                    exceptions))
                    return;
            }

            // Each queued entry pairs a node with its already-built path, so a child's path is
            // derived by appending one name.
            Queue<ChangedNodeWithPath> queue = new Queue<ChangedNodeWithPath>();
            queue.Enqueue(new ChangedNodeWithPath("/", changedTree));

            while (queue.Count > 0)
            {
                ChangedNodeWithPath chgNodeWithPath = queue.Dequeue();

                foreach (ChangedNode chgNode in chgNodeWithPath.Node.Children)
                {
                    Permissions neededPermissions =
                        GetNeededPermissionsFromChangedNode.Get(chgNode);

                    string sPath = null;
                    // Nodes needing no permission are not checked, but their children are still
                    // visited.
                    if (neededPermissions != Permissions.NO_PERMISSIONS)
                    {
                        sPath = ConcatPath(
                            chgNodeWithPath.Path, chgNode.Name);

                        // A denied node is not descended into, so its subtree adds no further
                        // exceptions.
                        if (!CheckPermissions(
                            orgId,
                            repId,
                            chgNode.ItemId,
                            sPath,
                            neededPermissions,
                            permissionsProvider,
                            exceptions))
                            continue;
                    }

                    // Children of a move source are not visited; a node with children but no
                    // needed permission gets its path computed here so its descendants still have
                    // the right prefix.
                    if (chgNode.HasChildren && !chgNode.MovedSrc)
                    {
                        queue.Enqueue(
                            new ChangedNodeWithPath(
                                sPath != null ?
                                    sPath : ConcatPath(chgNodeWithPath.Path, chgNode.Name),
                                chgNode));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when all requested permissions are granted. Otherwise builds a
        /// CmPathSecurityException naming the missing permissions and the path, then throws it when
        /// exceptions is null, or records it with the item id and returns false.
        /// </summary>
        static bool CheckPermissions(
            uint orgId,
            RepId repId,
            object itemId,
            string path,
            Permissions permissionsToCheck,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            List<CheckinException> exceptions)
        {
            Permission permissions = permissionsProvider.GetPathPermissions(
                orgId, path);

            if (permissions.Check(permissionsToCheck))
                return true;

            Permissions missingPermissions;
            // The overload with an out argument supplies the permissions named in the exception
            // message.
            permissions.Check(permissionsToCheck, out missingPermissions);

            CmPathSecurityException ex = new CmPathSecurityException(
                missingPermissions.ToString(), path, repId);

            if (exceptions == null)
                throw ex;

            exceptions.Add(new CheckinException(itemId, ex));
            return false;
        }

        /// <summary>
        /// The root is special-cased to avoid a double slash: ("/", "src") gives "/src", while
        /// ("/src", "a.cs") gives "/src/a.cs".
        /// </summary>
        static string ConcatPath(string parentPath, string name)
        {
            if (parentPath == "/")
                return "/" + name;

            return parentPath + "/" + name;
        }

        /// <summary>
        /// Queue entry pairing a changed node with its repository path, built as the walk descends.
        /// </summary>
        class ChangedNodeWithPath
        {
            internal readonly ChangedNode Node;
            internal readonly string Path;

            public ChangedNodeWithPath(string path, ChangedNode chgNode)
            {
                Path = path;
                Node = chgNode;
            }
        }
    }
}
