/*
 * Rejects a move when the moved items, or anything under them, would get different secured-path
 * permissions at the destination than at the source. CheckMovedCollissions returns early for
 * administrators, for branches with no related secured paths, and when all paths share the same
 * permissions. Otherwise it builds finders over the server tree and the changed tree and checks
 * each moved item in turn. For each item, its source and destination paths are compared first.
 * Then its descendants in the server tree are walked breadth-first, and each child's path under
 * the source is compared with its path under the destination. The first mismatch is logged and
 * raised as a CmException.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using static SecurityManager.CheckPerm.CheckPermission;

using Codice.LogWrapper;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathMovedCollissionsChecker
    {
        public static void CheckMovedCollissions(
            uint orgId,
            RepId repId,
            long brId,
            IList<long> movedItemsIds,
            ChangedNode chgTree,
            TreeNode serverTree,
            SEID treeOwner,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return;

            var relatedSecPaths = RelatedSecuredPathsFinder.Build(
                securedPathRetriever.GetRelatedSecuredPaths(orgId, repId, brId));

            if (!relatedSecPaths.AreSecuredPathsDefined)
                return;

            BranchSecuredPathsPermissionsProvider permissionsProvider =
                BranchSecuredPathsPermissionsProvider.Build(
                    orgId,
                    repId,
                    brId,
                    currentUser,
                    treeOwner,
                    seidRetriever,
                    aclRetriever,
                    securedPathRetriever,
                    permissionCalculator,
                    relatedSecPaths);

            if (permissionsProvider.AllPathsHaveTheSamePermissions(orgId))
                return;

            ItemNodeFinder serverNodeFinder = ItemNodeFinder.Build(serverTree);
            MovedPathFinder pathFinder = MovedPathFinder.Build(chgTree);

            // Lookup of the moved ids, used during the walk to skip children that are themselves
            // moved.
            Dictionary<long, object> movedItemsCache = BuildMovedItemsIdsCache(movedItemsIds);

            foreach (long movedItemId in movedItemsIds)
            {
                CheckMovedCollission(
                    orgId,
                    movedItemId,
                    serverNodeFinder,
                    pathFinder,
                    permissionsProvider,
                    movedItemsCache);
            }
        }

        /// <summary>
        /// Uses a dictionary as a set with null values. Add throws ArgumentException if
        /// movedItemsIds holds the same id twice.
        /// </summary>
        static Dictionary<long, object> BuildMovedItemsIdsCache(IList<long> movedItemsIds)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            foreach (long movedItemId in movedItemsIds)
                result.Add(movedItemId, null);

            return result;
        }

        static void CheckMovedCollission(
            uint orgId,
            long movedItemId,
            ItemNodeFinder serverNodeFinder,
            MovedPathFinder pathFinder,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            Dictionary<long, object> movedItemsCache)
        {
            // Both paths come from the changed tree, for this moved item.
            string srcPath = pathFinder.GetSourcePath(movedItemId);
            string dstPath = pathFinder.GetDestinationPath(movedItemId);

            if (!HaveSamePermissions(orgId, srcPath, dstPath, permissionsProvider))
            {
                mLog.InfoFormat(
                    "The source '{0}' path and the destination '{1}' path haven't got the same permissions, so the moved from '{0}' to '{1}' is not allowed.",
                    srcPath, dstPath);

                throw new CmException(
                    "SECURED_PATH_MOVED_COLLISSION", srcPath, dstPath);
            }

            // Children are taken from the server tree, and their names are appended to both the
            // source and the destination path. A node that is not found there, or that has no
            // children, needs no deeper check.
            TreeNode serverMovedNode = serverNodeFinder.FindItemNode(movedItemId);

            if (serverMovedNode == null || !serverMovedNode.HasChildren)
                return;

            Queue<PendingDir> pendingDirs = new Queue<PendingDir>();

            pendingDirs.Enqueue(new PendingDir(srcPath, dstPath, serverMovedNode));

            while (pendingDirs.Count > 0)
            {
                PendingDir pendingDir = pendingDirs.Dequeue();

                //the wekend point here is that children could also have been moved and if they are already checked we should not check them again
                foreach (TreeNode serverChild in pendingDir.ServerNode.Children)
                {
                    //if it's moved, it has changeinfo
                    if (serverChild.RevInfo != null && movedItemsCache.ContainsKey(serverChild.RevInfo.ItemId))
                        continue;

                    // A moved child was skipped above together with its whole subtree. The outer
                    // loop checks it from its own source and destination paths.
                    string orgChildPath = pendingDir.SrcPath + "/" + serverChild.Name;
                    string movedChildPath = pendingDir.DstPath + "/" + serverChild.Name;

                    if (!HaveSamePermissions(orgId, orgChildPath, movedChildPath, permissionsProvider))
                    {
                        mLog.InfoFormat(
                            "The source '{0}' path and the destination '{1}' path haven't got the same permissions, so the moved from '{2}' to '{3}' is not allowed.",
                            orgChildPath, movedChildPath, srcPath, dstPath);

                        // The exception names the top-level move, while the log line above names
                        // the child paths that differed.
                        throw new CmException(
                            "SECURED_PATH_MOVED_COLLISSION", srcPath, dstPath);
                    }

                    // Only directories with children are queued, carrying both built paths down
                    // one level.
                    if (serverChild.HasChildren)
                        pendingDirs.Enqueue(
                            new PendingDir(orgChildPath, movedChildPath, serverChild));
                }
            }
        }

        static bool HaveSamePermissions(
            uint orgId,
            string srcPath,
            string dstPath,
            BranchSecuredPathsPermissionsProvider permissionsProvider)
        {
            Permission srcPathPermissions = permissionsProvider.GetPathPermissions(orgId, srcPath);
            Permission dstPathPermissions = permissionsProvider.GetPathPermissions(orgId, dstPath);

            return HaveSamePermissions(srcPathPermissions, dstPathPermissions);
        }

        /// <summary>
        /// Nulls from the provider are compared as values: two nulls match, a single null does not,
        /// and otherwise the Get() results must be equal.
        /// </summary>
        static bool HaveSamePermissions(
            Permission srcPathPermissions,
            Permission dstPathPermissions)
        {
            if (srcPathPermissions == null)
                return dstPathPermissions == null;

            if (dstPathPermissions == null)
                return false;

            return srcPathPermissions.Get() == dstPathPermissions.Get();
        }

        /// <summary>
        /// Pairs a server-tree directory with its path at the source and at the destination, so
        /// both child paths are built from the same child name.
        /// </summary>
        class PendingDir
        {
            internal PendingDir(
                string srcPath,
                string dstPath,
                TreeNode serverNode)
            {
                SrcPath = srcPath;
                DstPath = dstPath;
                ServerNode = serverNode;
            }

            internal readonly string SrcPath;
            internal readonly string DstPath;
            internal readonly TreeNode ServerNode;
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}
