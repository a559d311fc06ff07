/*
 * Resets the repository server's security by granting every permission to the everybody SEID, with
 * nothing denied or overridden. It then makes everybody the server owner, passing the requesting
 * user and client machine to the owner change.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public static class RepositoryServerOwnerChanger
    {
        public static void Reset(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            SecurityFactory.GetPermissionChanger(orgId).SetPermissions(
                orgId,
                new SOTRepositoryServer(),
                SEIDConsts.EVERYBODY_SEID,
                Permissions.ALL_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                trId);

            SecurityFactory.SetRepositoryServerOwner(
                orgId,
                SEIDConsts.EVERYBODY_SEID,
                user,
                clientMachine);
        }
    }
}
