/*
 * Answers permission questions for paths inside one branch of a repository. Build fetches the
 * repository ACL, the branch ACL unless the branch id is -1, and the SEIDs to check. A path's ACL
 * is the merge of its related secured paths' ACLs, or the repository ACL when there are none, with
 * the branch ACL merged last. Secured-path ACLs and computed permissions are memoized in plain
 * per-instance dictionaries with no locking.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class BranchSecuredPathsPermissionsProvider
    {
        readonly Acl mRepAcl;
        readonly Acl mBrAcl;
        readonly RelatedSecuredPathsFinder mSecuredPathFinder;
        readonly HashSet<SEID> mSeidsToCheck;
        readonly CheckPermission.IAclRetriever mAclRetriever;
        readonly PermissionCalculator mPermissionCalculator;

        /// <summary>
        /// Memo of each secured path's ACL, so each one is fetched from the retriever at most once
        /// per instance.
        /// </summary>
        readonly Dictionary<SecuredPathInfo, Acl> mAclBySecuredPathInfo =
            new Dictionary<SecuredPathInfo, Acl>();

        /// <summary>
        /// Memo of computed permissions, keyed by the list of related secured paths that produced
        /// them.
        /// </summary>
        readonly SecuredPathListPermissionCache mPermissionCache =
            new SecuredPathListPermissionCache();

        private BranchSecuredPathsPermissionsProvider(
            Acl repAcl,
            Acl brAcl,
            HashSet<SEID> seidsToCheck,
            RelatedSecuredPathsFinder finder,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator)
        {
            mRepAcl = repAcl;
            mBrAcl = brAcl;
            mSeidsToCheck = seidsToCheck;
            mSecuredPathFinder = finder;
            mAclRetriever = aclRetriever;
            mPermissionCalculator = permissionCalculator;
        }

        internal static BranchSecuredPathsPermissionsProvider Build(
            uint orgId,
            RepId repId,
            long brId,
            SEID currentUser,
            SEID owner,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator,
            RelatedSecuredPathsFinder finder)
        {
            Acl repAcl = aclRetriever.GetAcl(orgId, new SOTRepository(repId));
            // A branch id of -1 means no branch ACL; all later combinations then use only path or
            // repository ACLs.
            Acl brAcl = brId == -1 ? null: aclRetriever.GetAcl(orgId, new SOTRepObject(repId, brId));

            HashSet<SEID> seidsToCheck = SeidsToCheckPermissions.Get(
                currentUser, owner, seidRetriever);

            return new BranchSecuredPathsPermissionsProvider(
                repAcl, brAcl, seidsToCheck, finder,
                aclRetriever, permissionCalculator);
        }

        /// <summary>
        /// Checks the root first, then each secured path's own rule, and stops at the first one
        /// that fails.
        /// </summary>
        internal bool ArePermissionsAllowedOnAllPaths(uint orgId, Permissions permToCheck)
        {
            Permission perm = GetPathPermissions(orgId, "/");

            if (!perm.Check(permToCheck))
                return false;

            IList<SecuredPathInfo> securedPaths = mSecuredPathFinder.GetSecuredPaths();

            foreach (SecuredPathInfo securedPath in securedPaths)
            {
                Permission pathPerm = GetRulePermissions(orgId, securedPath);

                if (!pathPerm.Check(permToCheck))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the raw Get() value of each secured path's rule with the root's permission.
        /// With no secured paths the answer is true.
        /// </summary>
        internal bool AllPathsHaveTheSamePermissions(uint orgId)
        {
            Permission perm = GetPathPermissions(orgId, "/");

            var securedPaths = mSecuredPathFinder.GetSecuredPaths();

            foreach (SecuredPathInfo securedPath in securedPaths)
            {
                var pathPerm = GetRulePermissions(orgId, securedPath);

                if (pathPerm.Get() != perm.Get())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A rule's permission uses only that secured path's ACL (no related paths, no repository
        /// fallback), merged with the branch ACL when there is one.
        /// </summary>
        Permission GetRulePermissions(
            uint orgId,
            SecuredPathInfo securedPath)
        {
            Acl acl = GetSecuredPathAcl(orgId, securedPath);

            if (mBrAcl == null)
                return mPermissionCalculator.GetPermission(orgId, acl, mSeidsToCheck);

            // The path ACL goes first so it becomes the cloned base; the branch ACL is merged onto
            // it.
            IList<Acl> acls = new List<Acl>(2);
            acls.Add(acl);
            acls.Add(mBrAcl);

            Acl combinedAcl = SecuredPathAclCalculator.CombineSecuredPathAcls(acls);

            return mPermissionCalculator.GetPermission(orgId, combinedAcl, mSeidsToCheck);
        }

        /// <summary>
        /// Paths with the same related secured paths share one memo entry. A null result is stored
        /// as well.
        /// </summary>
        internal Permission GetPathPermissions(uint orgId, string path)
        {
            var securedPaths = mSecuredPathFinder.GetRelatedSecuredPaths(path);

            Permission pathPerm = mPermissionCache.Get(securedPaths);

            if (pathPerm != null)
                return pathPerm;

            Acl acl = CalculatePathAcl(orgId, securedPaths);

            if (acl == null)
            {
                mPermissionCache.Set(securedPaths, null);
                return null;
            }

            pathPerm = mPermissionCalculator.GetPermission(orgId, acl, mSeidsToCheck);

            mPermissionCache.Set(securedPaths, pathPerm);

            return pathPerm;
        }

        /// <summary>
        /// The repository ACL stands in only when no secured path applies, and the branch ACL
        /// always comes last. Example: two related paths give [p1, p2, branch], merged in that
        /// order.
        /// </summary>
        Acl CalculatePathAcl(uint orgId, IList<SecuredPathInfo> relatedSecuredPaths)
        {
            IList<Acl> acls = GetSecuredPathsAcls(orgId, relatedSecuredPaths);

            // acls is a fresh list built by GetSecuredPathsAcls, so adding to it leaves the memo
            // untouched.
            if (acls.Count == 0)
                acls.Add(mRepAcl);

            if (mBrAcl == null)
                return SecuredPathAclCalculator.CombineSecuredPathAcls(acls);

            acls.Add(mBrAcl);

            return SecuredPathAclCalculator.CombineSecuredPathAcls(acls);
        }

        IList<Acl> GetSecuredPathsAcls(uint orgId, IList<SecuredPathInfo> relatedSecuredPaths)
        {
            List<Acl> acls = new List<Acl>();

            if (relatedSecuredPaths == null)
                return acls;

            foreach (SecuredPathInfo info in relatedSecuredPaths)
            {
                acls.Add(GetSecuredPathAcl(orgId, info));
            }

            return acls;
        }

        /// <summary>
        /// Looks in the memo first; on a miss it fetches through SecuredPathAclCalculator and
        /// stores the result, even a null one.
        /// </summary>
        Acl GetSecuredPathAcl(uint orgId, SecuredPathInfo info)
        {
            Acl acl;
            if (mAclBySecuredPathInfo.TryGetValue(info, out acl))
                return acl;

            acl = SecuredPathAclCalculator.GetSecuredPathAcl(orgId, info, mAclRetriever);
            mAclBySecuredPathInfo[info] = acl;
            return acl;
        }
    }
}
