/*
 * Answers whether a user identity holds given permissions on securable objects, repository objects
 * and paths, and derives the permissions a changed node needs at checkin. Object checks follow one
 * order: a repository object with the context id -1 passes at once, the user's login right is
 * verified, administrators pass, then the per-organization PermissionCache is consulted. On a
 * cache miss, permissions are computed from the object's ACL and owner and stored back in the
 * cache. Denials go to the "Security" log and to an access-denied audit event, while path checks
 * throw CmPathSecurityException instead of returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Server;
using Codice.Audit;
using Codice.CM.Common.Tree;

namespace SecurityManager.CheckPerm
{
    public class CheckPermission
    {
        public interface IAclRetriever
        {
            Acl GetAcl(uint orgId, SOT sot);

            Acl GetAcl(uint orgId, SOT sot, long aclId);

            Acl GetRepAcl(uint orgId, RepId repId, long aclId);
        }

        public interface IPermissionSeidRetriever
        {
            SEID GetOwner(uint orgId, SOT obj, ObjectType type, Guid trId);

            void CheckUserCanLogin(
                SEID seid, PlasticMethodCall methodCall);

            bool IsAdministrator(uint orgId, SEID seid);

            bool IsOwner(SEID objectOwner, SEID ownerToCheck);

            IList<SEID> GetSEIDGroups(SEID seid);
        }

        public interface ISecuredPathRetriever
        {
            IList<SecuredPathInfo> GetRelatedSecuredPaths(
                uint orgId, RepId repId, long brId, bool bIgnoreCase, string path);

            IList<SecuredPathInfo> GetRelatedSecuredPaths(
                uint orgId, RepId repId, long brId);
        }

        public CheckPermission(
            IAclRetriever aclRetriever,
            IPermissionSeidRetriever seidRetriever,
            ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permCalculator)
        {
            mAclRetriever = aclRetriever;
            mSeidRetriever = seidRetriever;
            mCalculator = permCalculator;
            mSecuredPathRetriever = securedPathRetriever;

            // Full grant of ALL_PERMISSIONS plus advancedquery, given to administrators in
            // CheckPath, which unlike the object checks still runs administrators through Check.
            mAllPermissions = new Permission();
            mAllPermissions.AddGranted(Permissions.ALL_PERMISSIONS);
            mAllPermissions.AddGranted(Permissions.advancedquery);
        }

        public bool CheckSOT(
            uint orgId,
            SOT sot,
            Guid trId,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            PlasticMethodCall methodCall)
        {
            return CheckSOT(
                orgId,
                sot,
                null,
                trId,
                seid,
                clientMachine,
                permissions,
                methodCall);
        }

        /// <summary>
        /// sotOwner may be null, in which case the owner is retrieved only on a cache miss; the
        /// shorter overload always passes null.
        /// </summary>
        public bool CheckSOT(
            uint orgId,
            SOT sot,
            SEID sotOwner,
            Guid trId,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            PlasticMethodCall methodCall)
        {
            if (CheckPermissionContext(sot))
                return true;

            // The login check precedes the administrator test, so it applies to administrators
            // too; only the context object skips it.
            CheckUserCanLogin(seid, methodCall);

            if (mSeidRetriever.IsAdministrator(orgId, seid))
                return true;

            // Cached permissions are keyed by object and user identity, so ACL and owner are
            // looked up only when this returns null.
            Permission perm = PermissionCache.Get(orgId).GetSotPermission(sot, seid);
            if (perm == null)
            {
                Acl sotAcl = mAclRetriever.GetAcl(orgId, sot);
                perm = GetPermission(
                    orgId,
                    sot,
                    seid,
                    sotOwner ?? mSeidRetriever.GetOwner(orgId, sot, ObjectType.Unknown, trId),
                    sotAcl);
            }

            return Check(orgId, sot, seid, perm, permissions, clientMachine);
        }

        /// <summary>
        /// On a cache miss this variant looks up the owner, using the given object type, and the
        /// ACL itself.
        /// </summary>
        public bool CheckRepObject(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            PlasticMethodCall methodCall,
            ObjectType type)
        {
            SOTRepObject sotRepObj = new SOTRepObject(repId, objId);

            if (CheckPermissionContext(sotRepObj))
                return true;

            CheckUserCanLogin(seid, methodCall);

            if (mSeidRetriever.IsAdministrator(orgId, seid))
                return true;

            Permission perm = PermissionCache.Get(orgId).GetSotPermission(sotRepObj, seid);
            if (perm == null)
            {
                SEID objOwner = mSeidRetriever.GetOwner(orgId, sotRepObj, type, trId);
                Acl objAcl = mAclRetriever.GetAcl(orgId, sotRepObj);
                perm = GetPermission(orgId, sotRepObj, seid, objOwner, objAcl);
            }

            return Check(orgId, sotRepObj, seid, perm, permissions, clientMachine);
        }

        /// <summary>
        /// For callers that already know the owner and ACL id; the ACL is fetched by that id on a
        /// cache miss.
        /// </summary>
        public bool CheckRepObject(
            uint orgId,
            RepId repId,
            long objId,
            SEID objOwner,
            long aclId,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            PlasticMethodCall methodCall)
        {
            SOTRepObject sotRepObj = new SOTRepObject(repId, objId);

            if (CheckPermissionContext(sotRepObj))
                return true;

            CheckUserCanLogin(seid, methodCall);

            if (mSeidRetriever.IsAdministrator(orgId, seid))
                return true;

            Permission permission = PermissionCache.Get(orgId).GetSotPermission(sotRepObj, seid);
            if (permission == null)
            {
                Acl objAcl = mAclRetriever.GetAcl(orgId, sotRepObj, aclId);
                permission = GetPermission(orgId, sotRepObj, seid, objOwner, objAcl);
            }

            return Check(orgId, sotRepObj, seid, permission, permissions, clientMachine);
        }

        /// <summary>
        /// Batch form of CheckRepObject returning one flag per id in order; objOwners and aclIds
        /// are read at the same index as objIds, so they must be at least as long.
        /// </summary>
        public List<bool> CheckRepObjects(
            uint orgId,
            RepId repId,
            List<long> objIds,
            List<SEID> objOwners,
            List<long> aclIds,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            PlasticMethodCall methodCall)
        {
            // If every id is the context id, all pass without a login check; an empty objIds also
            // satisfies All and returns an empty list here.
            if (objIds.All(id => id == CM1_CONTEXT_ID))
                return BuildListOfTrueValues(objIds.Count);

            CheckUserCanLogin(seid, methodCall);

            if (mSeidRetriever.IsAdministrator(orgId, seid))
                return BuildListOfTrueValues(objIds.Count);

            List<bool> result = new List<bool>(objIds.Count);

            for (int i = 0; i < objIds.Count; i++)
            {
                // Context ids inside a mixed batch pass one by one, keeping result aligned with
                // objIds.
                if (objIds[i] == CM1_CONTEXT_ID)
                {
                    result.Add(true);
                    continue;
                }

                result.Add(CheckPermissionForRepObject(
                    orgId,
                    new SOTRepObject(repId, objIds[i]),
                    objOwners[i],
                    aclIds[i],
                    seid,
                    clientMachine,
                    permissions));
            }
            return result;
        }

        /// <summary>
        /// Per-item step of CheckRepObjects: cache lookup, else the ACL by id and the caller's
        /// owner, then Check, which logs any denial.
        /// </summary>
        bool CheckPermissionForRepObject(
            uint orgId,
            SOTRepObject sot,
            SEID objOwner,
            long objAcl,
            SEID seid,
            string clientMachine,
            Permissions permissions)
        {
            Permission perm = PermissionCache.Get(orgId).GetSotPermission(sot, seid);

            if (perm == null)
            {
                Acl acl = mAclRetriever.GetAcl(orgId, sot, objAcl);
                perm = GetPermission(orgId, sot, seid, objOwner, acl);
            }

            return Check(orgId, sot, seid, perm, permissions, clientMachine);
        }

        /// <summary>
        /// Throws CmPathSecurityException listing the missing permissions when the user lacks them
        /// on the path. Unlike the object checks it performs no login check and never reads
        /// PermissionCache before computing.
        /// </summary>
        public void CheckPath(
            uint orgId,
            SOTPath sot,
            SEID seid,
            string clientMachine,
            Permissions permissions,
            Acl brAcl,
            SEID brOwner,
            bool bIgnoreCase)
        {
            if (CheckPermissionContext(sot))
                return;

            // The ACL comes from the secured paths related to this path; null means none applies
            // and the repository ACL is used instead.
            Acl acl = GetAclForPath(orgId, sot, bIgnoreCase);

            if (acl == null)
            {
                acl = mAclRetriever.GetAcl(
                    orgId, new SOTRepository(sot.RepId));

                // The branch ACL merge below is then applied to the clone rather than to the
                // object returned by the retriever.
                acl = acl.Clone() as Acl;
            }

            // When the ACL came from secured paths, the branch ACL is merged into that result
            // directly.
            if (brAcl != null)
                acl.Merge(brAcl);

            Permission permission;

            // Administrators still go through Check below, so a request beyond the full grant is
            // logged and thrown like any other.
            if (mSeidRetriever.IsAdministrator(orgId, seid))
            {
                permission = mAllPermissions;
            }
            else
            {
                permission = GetPermission(
                    orgId, sot, seid, brOwner, acl);
            }

            if (Check(orgId, sot, seid, permission, permissions, clientMachine))
                return;

            Permissions missingPermissions;
            permission.Check(permissions, out missingPermissions);

            throw new CmPathSecurityException(
                missingPermissions.ToString(), sot.Path, sot.RepId);
        }

        public Acl GetBranchAcl(uint orgId, RepId repId, long brId)
        {
            SOTRepObject sot = new SOTRepObject(repId, brId);
            return mAclRetriever.GetAcl(orgId, sot);
        }

        public SEID GetBranchOwner(
            uint orgId, RepId repId, long brId, Guid trId)
        {
            SOTRepObject sot = new SOTRepObject(repId, brId);
            return mSeidRetriever.GetOwner(
                orgId, sot, ObjectType.Branch, trId);
        }

        /// <summary>
        /// Combines the ACLs of the secured paths related to sot.Path on its branch, passing
        /// bIgnoreCase on for the path matching.
        /// </summary>
        Acl GetAclForPath(uint orgId, SOTPath sot, bool bIgnoreCase)
        {
            IList<SecuredPathInfo> securedPaths =
                mSecuredPathRetriever.GetRelatedSecuredPaths(
                    orgId, sot.RepId, sot.BrId, bIgnoreCase, sot.Path);

            return SecuredPathAclCalculator.GetAclForSecuredPaths(
                orgId, securedPaths, mAclRetriever);
        }

        void CheckUserCanLogin(SEID seid, PlasticMethodCall methodCall)
        {
            mSeidRetriever.CheckUserCanLogin(seid, methodCall);
        }

        /// <summary>
        /// The one place where computed permissions enter the cache: objAcl is evaluated for the
        /// set of identities derived from the user and the owner, and the result is stored under
        /// (obj, seid) so later checks skip retrieval.
        /// </summary>
        Permission GetPermission(
            uint orgId, SOT obj, SEID seid, SEID objectOwner, Acl objAcl)
        {
            HashSet<SEID> seids = SeidsToCheckPermissions.Get(
                seid, objectOwner, mSeidRetriever);

            Permission permission = mCalculator.GetPermission(orgId, objAcl, seids);
            PermissionCache.Get(orgId).AddSotPermission(obj, seid, permission);
            return permission;
        }

        /// <summary>
        /// A null permission counts as denied without logging; a present but insufficient one is
        /// logged before returning false.
        /// </summary>
        bool Check(uint orgId, SOT obj, SEID seid, Permission perm, Permissions permissions, string clientMachine)
        {
            if (perm == null)
                return false;

            if (perm.Check(permissions))
                return true;

            LogAccessDenied(orgId, obj, seid, permissions, clientMachine);
            return false;
        }

        bool CheckPermissionContext(SOT obj)
        {
            // If the sot is not a rep object, false should be returned
            // because the check should continue
            if (obj is SOTRepObject &&
                ((SOTRepObject)obj).ObjId == CM1_CONTEXT_ID)
                return true;
            return false;
        }

        /// <summary>
        /// Writes a warning to the Security log and an AccessDenied audit event carrying the
        /// repository id obtained with the object's description.
        /// </summary>
        void LogAccessDenied(uint orgId, SOT obj, SEID seid, Permissions permissions, string clientMachine)
        {
            RepId repId;
            string desc = DescFromSOT.GetDesc(
                obj, out repId);

            mLog.WarnFormat("Access denied. Object {0}. SEID {1}. Permissions {2}",
                desc,
                seid.Data,
                permissions.ToString());

            Log.Write(
                EventType.AccessDenied,
                orgId,
                repId,
                seid,
                clientMachine,
                "Access denied to object '{0}', operation '{1}'", desc, permissions);
        }

        /// <summary>
        /// Used by the short-circuit cases of CheckRepObjects so the result still has one entry per
        /// id.
        /// </summary>
        static List<bool> BuildListOfTrueValues(int count)
        {
            List<bool> result = new List<bool>(count);
            for (int i = 0; i < count; i++)
            {
                result.Add(true);
            }
            return result;
        }

        IAclRetriever mAclRetriever;
        IPermissionSeidRetriever mSeidRetriever;
        PermissionCalculator mCalculator;
        ISecuredPathRetriever mSecuredPathRetriever;

        Permission mAllPermissions;

        /// <summary>
        /// Object id marking a context object; such repository objects pass every check.
        /// </summary>
        const long CM1_CONTEXT_ID = -1;

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }

    /// <summary>
    /// Maps a changed node to the permissions its checkin requires; every result other than
    /// NO_PERMISSIONS includes ci.
    /// </summary>
    static class GetNeededPermissionsFromChangedNode
    {
        static internal Permissions Get(ChangedNode chg)
        {
            Permissions neededPermissions = Permissions.ci;

            // An unchanged node needs ci|change only as a checked-out leaf or an xlink; otherwise
            // nothing, so a checked-out directory with children needs no check of its own.
            if (chg.Normal)
            {
                if ((chg.CheckedOut && !chg.HasChildren) || chg.Xlinked)
                {
                    return neededPermissions |= Permissions.change;
                }
                return Permissions.NO_PERMISSIONS;
            }

            // Added and Deleted are tested in order and return at once, so an added node needs
            // only ci|add even if it is also moved or checked out.
            if (chg.Added)
            {
                return neededPermissions |= Permissions.add;
            }

            if (chg.Deleted)
            {
                return neededPermissions |= Permissions.rm;
            }

            // Remaining nodes gather flags: a checked-out moved node needs ci|change|move, a
            // moved-only node ci|move.
            if (chg.CheckedOut)
            {
                neededPermissions |= Permissions.change;
            }

            if (chg.Moved)
            {
                neededPermissions |= Permissions.move;
            }

            return neededPermissions;
        }
    }
}
