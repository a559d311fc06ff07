/*
 * Creates an organization on the server by registering it and creating its repository data. Then,
 * only on a Cloud2 server whose SEID working mode is LDAP or manual, it syncs users and groups and
 * sets up the organization's repository server permissions. WithId runs these steps in order and
 * returns early when repository data creation reports failure or the server check fails.
 * Unity-type organizations get the Unity organization admins group as owner, with every ACL entry
 * read afterwards removed. Other types get the named owner plus fixed grants for administrators,
 * developers and the owner SEID, with the everybody entry removed. Both permission paths use the
 * RepositoryHandler and SecurityHandler services, looked up by name in ServiceGarage, under an
 * internal management token.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public static class CreateOrganization
    {
        public static void WithId(
            uint orgId,
            string organizationName,
            string ownerName,
            string unityOrgId,
            Organizations.Type type,
            CloudProvider.OrganizationInfo organizationInfo)
        {
            // Registration comes first and stays in place on each early return below; permissions
            // are set only when every check passes.
            RegisterOrganization.WithId(orgId, organizationName, unityOrgId, type);

            if (!RepositoryStoreFactory.Get().CreateRepositoriesData(orgId))
                return;

            if (!IsServerUsingCloudSeidProvider(ServerConf.Get()))
                return;

            // A null organizationInfo skips the user and group update but still goes on to set
            // permissions; the update also runs only when the organization's auth provider is a
            // CloudProvider.CloudProvider.
            if (organizationInfo != null)
            {
                var authProvider = SecurityManager.SecurityFactory.GetAuthProvider(organizationName) as CloudProvider.CloudProvider;
                if (authProvider != null)
                    authProvider.UpdateUsersAndGroups(organizationInfo);
            }

            // Unity organizations take only the Unity permission path; any other type falls
            // through to the cloud path.
            if (type == Organizations.Type.unity)
            {
                SetUnityOrganizationPermissions(orgId, organizationName);
                return;
            }

            SetCloudOrganizationPermissions(orgId, ownerName, organizationName);
        }

        /// <summary>
        /// Acts as the system SEID rather than a named user, so it needs no owner name. It sets the
        /// admins group as owner first, then reads the repository server ACL and calls
        /// RemovePermissions for each entry; an empty ACL means no removal calls.
        /// </summary>
        internal static void SetUnityOrganizationPermissions(uint orgId, string organizationName)
        {
            // The token is made for the system SEID, scoped to this organization name with a
            // five-minute TimeSpan, and is reused for every security call below.
            SEID token = SecurityManager.SecurityFactory.CreateTokenForInternalManagementCall(
                SEIDConsts.SYSTEM_SEID.Data,
                organizationName,
                System.TimeSpan.FromMinutes(5));

            RepositoryServerInfo orgServerInfo = GetRepositoryHandler()
                .GetRepositoryServerInfo(orgId, token, string.Empty);

            IServerSecurityHandler securityHandler = GetSecurityHandler();
            securityHandler.SetOwner(
                orgId,
                orgServerInfo,
                DefaultGroups.Unity.Seids.OrganizationAdmins,
                Constants.IMPLICIT_TRANSACTION,
                token,
                string.Empty);

            Acl acl = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl(orgId);
            foreach (AclEntry entry in acl.Entries)
            {
                securityHandler.RemovePermissions(
                    orgId,
                    orgServerInfo,
                    entry.Seid,
                    Constants.IMPLICIT_TRANSACTION,
                    token,
                    string.Empty);
            }
        }

        /// <summary>
        /// The token is created for the owner name, so the same SEID is passed both as the new
        /// owner and as the caller of each security call that follows.
        /// </summary>
        static void SetCloudOrganizationPermissions(
            uint orgId,
            string owner,
            string organizationName)
        {
            SEID seid = SecurityManager.SecurityFactory
                .CreateTokenForInternalManagementCall(
                    owner,
                    organizationName,
                    System.TimeSpan.FromMinutes(5));

            RepositoryServerInfo orgServerInfo = GetRepositoryHandler()
                .GetRepositoryServerInfo(orgId, seid, string.Empty);

            IServerSecurityHandler securityHandler = GetSecurityHandler();

            securityHandler.SetOwner(
                orgId,
                orgServerInfo,
                seid,
                Constants.IMPLICIT_TRANSACTION,
                seid,
                string.Empty);

            // Administrators get every permission developers get plus seven more: chgperm,
            // chgowner, mktrigger, rmtrigger, rmchangeset, rmrepository and purge.
            SetPermissions(
                securityHandler,
                orgId,
                orgServerInfo,
                DefaultGroups.Cloud.Seids.Administrators,
                Permissions.chgperm | Permissions.view | Permissions.rm | Permissions.read
                | Permissions.chgowner | Permissions.rename | Permissions.mkrepository
                | Permissions.change | Permissions.add | Permissions.mktoplevelbranch
                | Permissions.mktrigger | Permissions.rmchangeset | Permissions.mkattr
                | Permissions.mklabel | Permissions.replicateread | Permissions.rmrepository
                | Permissions.replicatewrite | Permissions.move | Permissions.rmtrigger
                | Permissions.rmattr | Permissions.rmlabel | Permissions.ci
                | Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch
                | Permissions.applyattr | Permissions.changecomment | Permissions.configlocks
                | Permissions.purge,
                seid);

            SetPermissions(
                securityHandler,
                orgId,
                orgServerInfo,
                DefaultGroups.Cloud.Seids.Developers,
                Permissions.view | Permissions.rm | Permissions.read | Permissions.rename
                | Permissions.mkrepository | Permissions.change | Permissions.add
                | Permissions.mktoplevelbranch | Permissions.mkattr | Permissions.mklabel
                | Permissions.replicateread | Permissions.replicatewrite | Permissions.move
                | Permissions.rmattr | Permissions.rmlabel | Permissions.ci
                | Permissions.applylabel | Permissions.mergefrom | Permissions.mkchildbranch
                | Permissions.applyattr | Permissions.changecomment | Permissions.configlocks,
                seid);

            // The OWNER_SEID entry is granted rmrepository alone.
            SetPermissions(
                securityHandler,
                orgId,
                orgServerInfo,
                SEIDConsts.OWNER_SEID,
                Permissions.rmrepository,
                seid);

            // Runs after all grants, dropping the permissions of EVERYBODY_SEID on the
            // organization's repository server.
            securityHandler.RemovePermissions(
                orgId,
                orgServerInfo,
                SEIDConsts.EVERYBODY_SEID,
                Constants.IMPLICIT_TRANSACTION,
                seid,
                string.Empty);
        }

        /// <summary>
        /// Grants only the given set; the three other permission arguments are all NO_PERMISSIONS,
        /// and the call runs in the implicit transaction acting as ownerSeid.
        /// </summary>
        static void SetPermissions(
            IServerSecurityHandler secHandler,
            uint orgId,
            RepositoryServerInfo organizationServerInfo,
            SEID seid,
            Permissions granted,
            SEID ownerSeid)
        {
            secHandler.SetPermissions(
                orgId,
                organizationServerInfo,
                seid,
                granted,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Constants.IMPLICIT_TRANSACTION,
                ownerSeid,
                string.Empty);
        }

        /// <summary>
        /// True only when the server is Cloud2 and its SEID working mode is LDAP or manual; any
        /// other mode, or a non-Cloud2 server, gives false and makes WithId stop before the user
        /// sync and permissions.
        /// </summary>
        static bool IsServerUsingCloudSeidProvider(ServerConf serverConf)
        {
            if (!serverConf.IsCloud2())
                return false;

            SEIDWorkingMode workingMode = serverConf.GetSEIDWorkingMode();
            return (workingMode == SEIDWorkingMode.LDAPWorkingMode) ||
                   (workingMode == SEIDWorkingMode.ManualWorkingMode);
        }

        /// <summary>
        /// Looks the service up by name on each call; nothing is cached here.
        /// </summary>
        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return ServiceGarage.Get().FindService<IServerRepositoryHandler>(
                "RepositoryHandler");
        }

        static IServerSecurityHandler GetSecurityHandler()
        {
            return ServiceGarage.Get().FindService<IServerSecurityHandler>(
                "SecurityHandler");
        }
    }
}
