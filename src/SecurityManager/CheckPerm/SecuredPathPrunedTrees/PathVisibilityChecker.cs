using Codice.CM.Common;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    /// <summary>
    /// Decides whether the user can read a path on one branch. When there is no provider, every
    /// path is visible.
    /// </summary>
    public class PathVisibilityChecker : IPathVisibilityChecker
    {
        public bool AreAllPathsVisible(uint orgId)
        {
            if (mPermissionsProvider == null)
            {
                return true;
            }

            return mPermissionsProvider.ArePermissionsAllowedOnAllPaths(orgId, PERMISSIONS_TO_CHECK);
        }

        public bool IsPathVisible(uint orgId, string path)
        {
            if (mPermissionsProvider == null)
            {
                return true;
            }

            Permission permission = mPermissionsProvider.GetPathPermissions(orgId, path);
            // A path with no permission entry counts as visible.
            if (permission == null)
            {
                return true;
            }

            return permission.Check(PERMISSIONS_TO_CHECK);
        }

        public static PathVisibilityChecker BuildVisibilityChecker(
            uint orgId,
            RepId repId,
            long brId,
            SEID currentUser,
            SEID owner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            RelatedSecuredPathsFinder relatedSecurePaths =
                RelatedSecuredPathsFinder.Build(secPathRetriever.GetRelatedSecuredPaths(orgId, repId, brId));

            // When the branch has no secured paths, the provider is never built and every query
            // answers visible.
            if (!relatedSecurePaths.AreSecuredPathsDefined)
            {
                return new PathVisibilityChecker(null);
            }

            BranchSecuredPathsPermissionsProvider provider = BranchSecuredPathsPermissionsProvider.Build(
                orgId, repId, brId, currentUser, owner, seidRetriever, aclRetriever, secPathRetriever,
                permissionCalculator, relatedSecurePaths);

            return new PathVisibilityChecker(provider);
        }

        private PathVisibilityChecker(BranchSecuredPathsPermissionsProvider permissionsProvider)
        {
            mPermissionsProvider = permissionsProvider;
        }

        readonly BranchSecuredPathsPermissionsProvider mPermissionsProvider;

        /// <summary>
        /// Visibility depends only on the read permission.
        /// </summary>
        const Permissions PERMISSIONS_TO_CHECK = Permissions.read;
    }
}
