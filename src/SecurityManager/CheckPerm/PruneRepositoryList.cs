/*
 * Filters a repository list down to the repositories the current user may view. Administrators get
 * the input array back unchanged. For everyone else, the cache is brought up to date once, then
 * each repository's view permission is read from it or computed from the repository ACL and
 * stored. A copy of the array is made only when something is removed, so with nothing hidden the
 * same array comes back.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using static SecurityManager.CheckPerm.CheckPermission;
using Codice.CM.Server;
using PlasticPipe.Server;
using Codice.LogWrapper;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Purge;

namespace SecurityManager.CheckPerm
{
    public static class PruneRepositoryList
    {
        public static RepositoryInfo[] Prune(
            uint orgId, RepositoryInfo[] reps, SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            PermissionCache permissionCache,
            PlasticMethodCall methodCall)
        {
            // Runs before the administrator shortcut, so administrators go through the login check
            // too.
            seidRetriever.CheckUserCanLogin(currentUser, methodCall);

            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return reps;

            // One reset check covers the whole loop; the per-repository cache calls below skip it.
            permissionCache.EnsureIsUpToDate();

            List<RepositoryInfo> theImaginaryList = null;

            // Walking backwards keeps RemoveAt(i) on the copy aligned with reps. Example: for
            // [A,B,C] with B and C hidden, index 2 is removed and then index 1, leaving [A].
            for (int i = reps.Length - 1; i >= 0; i--)
            {
                if (!IsRepositoryVisible(
                    orgId, reps[i], currentUser, seidRetriever,
                    aclRetriever, permissionCalculator, permissionCache))
                {
                    if (theImaginaryList == null)
                        theImaginaryList = new List<RepositoryInfo>(reps);

                    theImaginaryList.RemoveAt(i);
                }
            }

            if (theImaginaryList == null)
                return reps;

            return theImaginaryList.ToArray();
        }

        /// <summary>
        /// Deleted repositories are hidden. Otherwise a cached permission decides; if none is
        /// cached, the repository ACL is evaluated for the user plus the SEIDs that
        /// SeidsToCheckPermissions adds for the owner, and the result is cached under the current
        /// user.
        /// </summary>
        static bool IsRepositoryVisible(
            uint orgId, RepositoryInfo repInfo, SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            PermissionCache permissionCache)
        {
            try
            {
                if (RepositoryInfo.IsDeleted(repInfo))
                    return false;

                Permission perm = permissionCache.GetRepositoryPermissionWithouCheckIsUpToDate(
                    repInfo.Id, currentUser);

                if (perm != null)
                    return perm.Check(Permissions.view);

                Acl repAcl = aclRetriever.GetAcl(orgId, new SOTRepository(repInfo.Id));

                HashSet<SEID> seidsToCheck = SeidsToCheckPermissions.Get(
                    currentUser, repInfo.Owner, seidRetriever);

                perm = permissionCalculator.GetPermission(orgId, repAcl, seidsToCheck);

                // A null result hides the repository and is not cached, so the next call computes
                // it again.
                if (perm == null)
                    return false;

                permissionCache.AddRepositoryPermissionWithouCheckIsUpToDate(
                    repInfo.Id, currentUser, perm);

                return perm.Check(Permissions.view);
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "REPOSITORY_WASNT_UPGRADED_CORRECTLY")
                    return true;

                return false;
            }
        }
    }
}
