using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    /// <summary>
    /// Removes differences on paths that a non-admin user cannot read on the branch.
    /// </summary>
    public static class SecuredPathDifferencesPruner
    {
        public static List<Difference> PruneDifferences(
            uint orgId,
            RepId repId,
            string rootPath,
            List<Difference> diffs,
            long brId,
            SEID currentUser,
            SEID dstOwner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator,
            bool bDontAllowPrune)
        {
            // Administrators get the caller's list back as the same instance, unfiltered.
            if (seidRetriever.IsAdministrator(orgId, currentUser))
            {
                return diffs;
            }

            PathVisibilityChecker visibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                orgId, repId, brId, currentUser, dstOwner,
                seidRetriever, aclRetriever, secPathRetriever, permissionCalculator);

            if (visibilityChecker.AreAllPathsVisible(orgId))
            {
                return diffs;
            }

            // This is reached only when some path is hidden, so a caller that forbids pruning
            // fails instead of getting a partial list.
            if (bDontAllowPrune)
            {
                throw new CmException("PRUNED_DIFF_NOT_ALLOWED");
            }

            return PruneDifferences(orgId, rootPath, diffs, visibilityChecker);
        }

        /// <summary>
        /// Builds a new list in the original order. The input list and its differences are left
        /// unchanged.
        /// </summary>
        public static List<Difference> PruneDifferences(
            uint orgId,
            string rootPath,
            List<Difference> diffs,
            IPathVisibilityChecker visibilityChecker)
        {
            List<Difference> result = new List<Difference>();
            foreach (Difference diff in diffs)
            {
                if (!IsDifferenceVisible(orgId, rootPath, diff, visibilityChecker))
                {
                    continue;
                }

                result.Add(diff);
            }

            return result;
        }

        private static bool IsDifferenceVisible(
            uint orgId, string rootPath, Difference diff, IPathVisibilityChecker visibilityChecker)
        {
            // Difference paths are relative to rootPath. Under "/" they are used as they stand, so
            // "/" + "/a.cs" never becomes "//a.cs". Under "/src" the same difference is checked as
            // "/src/a.cs".
            if (rootPath == "/")
            {
                return visibilityChecker.IsPathVisible(orgId, diff.Path);
            }

            return visibilityChecker.IsPathVisible(orgId, rootPath + diff.Path);
        }
    }
}
