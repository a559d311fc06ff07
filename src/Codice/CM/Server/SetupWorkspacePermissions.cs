/*
 * Writes the initial ACL of a repository under transaction trId. The given owner SEID is granted a
 * broad set of permissions. The generic OWNER_SEID is granted the remove, rename, apply and
 * comment-change permissions. Inheritance is then removed. For a non-zero organization, an
 * administrators entry is looked up in a parent ACL, and part of its granted permissions is copied
 * onto the repository. That entry comes from the repository server ACL for cloud organizations, or
 * from the root project repository's ACL otherwise.
 */
using System;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using WebAdmin.GalviLio.Controllers;

namespace Codice.CM.Server
{
    internal static class SetupWorkspacePermissions
    {
        internal static void Setup(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID owner)
        {
            SOTRepository repository = new SOTRepository(repId);

            // The owner gets the granted set shown here. The three following arguments are all
            // passed as NO_PERMISSIONS.
            SecurityManager.SecurityFactory.GetPermissionChanger(orgId)
                .SetPermissions(orgId, repository, owner,
                    Permissions.chgperm | Permissions.view | Permissions.rm |
                    Permissions.read | Permissions.chgowner | Permissions.rename |
                    Permissions.mkrepository | Permissions.change |
                    Permissions.add | Permissions.mktoplevelbranch |
                    Permissions.mktrigger | Permissions.rmchangeset | Permissions.mkattr |
                    Permissions.mklabel | Permissions.replicateread | Permissions.rmrepository |
                    Permissions.replicatewrite | Permissions.move | Permissions.rmtrigger |
                    Permissions.rmattr | Permissions.rmlabel | Permissions.ci | Permissions.applylabel |
                    Permissions.mergefrom | Permissions.mkchildbranch | Permissions.applyattr |
                    Permissions.changecomment | Permissions.configlocks | Permissions.purge,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    trId);

            SecurityManager.SecurityFactory.GetPermissionChanger(orgId)
                .SetPermissions(orgId, repository, SEIDConsts.OWNER_SEID,
                    Permissions.rm |
                    Permissions.rename |
                    Permissions.rmchangeset | Permissions.rmrepository |
                    Permissions.rmtrigger | Permissions.rmattr | Permissions.rmlabel |
                    Permissions.applylabel | Permissions.applyattr | Permissions.changecomment,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    trId);

            // Inheritance is removed only after both explicit entries above have been written, all
            // within the same transaction.
            SecurityManager.SecurityFactory.GetInheritance(orgId)
                .RemoveInheritance(orgId, repository, false, trId);

            // For organization 0, the setup ends here and no administrators entry is copied.
            if (orgId == 0)
                return;

            AclEntry parentEntry = GetParentAclEntryForAdmins(orgId, repId);

            if (parentEntry == null)
                return;

            // Only the intersection of the parent entry's granted permissions with this list is
            // applied. For example, a parent granting view, read and purge yields only view and
            // purge here.
            SecurityManager.SecurityFactory.GetPermissionChanger(orgId)
                .SetPermissions(orgId, repository, parentEntry.Seid,
                    parentEntry.Perm.Granted & (Permissions.chgperm | Permissions.view |
                        Permissions.chgowner | Permissions.rename |
                        Permissions.mktrigger | Permissions.rmrepository | Permissions.rmtrigger |
                        Permissions.purge),
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS,
                    Permissions.NO_PERMISSIONS, trId);
        }

        static AclEntry GetParentAclEntryForAdmins(uint orgId, RepId repId)
        {
            // For cloud organizations, the result is the first server ACL entry whose SEID equals
            // the cloud Administrators group, or null.
            if (Organizations.IsCloud(orgId))
            {
                Acl acl = DataQueryFactory.GetAclQuery().
                    GetRepositoryServerAcl(orgId);

                if (acl == null || acl.Entries == null || acl.Entries.Length == 0)
                    return null;

                return acl.Entries.Where(e =>
                    e.Seid.Equals(DefaultGroups.Cloud.Seids.Administrators)).
                    FirstOrDefault();
            }

            RepositoryInfo projectInfo =
                RepositoryQueryFactory.Get().GetRootRepositoryInfoForRepId(
                    orgId, repId);

            // Outside the cloud, a parent entry is only looked for when the root repository is of
            // type Project.
            if (projectInfo == null ||
                projectInfo.Type != RepositoryType.Project)
                return null;

            Acl aclFromProject = DataQueryFactory.GetAclQuery().
                GetRepositoryAcl(orgId, projectInfo.Id);

            if (aclFromProject == null || aclFromProject.Entries == null ||
                aclFromProject.Entries.Length == 0)
                return null;

            // The entry whose SEID data is the project GUID followed by "-admin" is preferred.
            AclEntry parentAclForAdminsFromProject = aclFromProject.Entries.Where(e =>
                e.Seid.Data.Equals($"{projectInfo.GUID}-admin")).
                FirstOrDefault();

            if (parentAclForAdminsFromProject != null)
                return parentAclForAdminsFromProject;

            // As a fallback, the first entry is taken whose granted and denied permissions exactly
            // equal the Admin group's. Its override-granted value must also be 0 and its
            // override-denied value NO_PERMISSIONS. If none matches, the result is null.
            return aclFromProject.Entries.Where(e =>
                e.Perm.Granted == GroupPermissions.Admin.Granted &&
                e.Perm.Denied == GroupPermissions.Admin.Denied &&
                e.Perm.OverrideGranted == 0 &&
                e.Perm.OverrideDenied == Permissions.NO_PERMISSIONS).
                FirstOrDefault();
        }
    }
}
