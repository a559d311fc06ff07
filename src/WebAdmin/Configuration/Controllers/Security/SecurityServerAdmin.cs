/*
 * Wraps the security library's calls for getting, naming and resetting an organization's
 * repository server owner, all run with the implicit transaction constant.
 */
using Codice.CM.Common;

using SecurityManager;

namespace WebAdmin.Configuration.Controllers.Security
{
    internal static class SecurityServerAdmin
    {
        internal static SEID GetRepositoryServerOwner(uint orgId)
        {
            return SecurityFactory.GetRepositoryServerOwner(
                orgId, Constants.IMPLICIT_TRANSACTION);
        }

        internal static string GetRepositoryServerOwnerName(uint orgId)
        {
            SEID repositoryServerOwner = SecurityFactory.GetRepositoryServerOwner(
                orgId, Constants.IMPLICIT_TRANSACTION);

            return GetNameFromSeid(orgId, repositoryServerOwner);
        }

        /// <summary>
        /// Sets the owner back to the everybody identity, passing "webadmin" as the last argument.
        /// </summary>
        internal static void ResetRepositoryServerOwner(uint orgId)
        {
            RepositoryServerOwnerChanger.Reset(
                orgId, Constants.IMPLICIT_TRANSACTION,
                SEIDConsts.EVERYBODY_SEID, "webadmin");
        }

        /// <summary>
        /// No owner gives an empty name. The everybody and owner identities use fixed names without
        /// a lookup. Any other identity is resolved through the organization's name service.
        /// </summary>
        static string GetNameFromSeid(uint orgId, SEID seid)
        {
            if (seid == null)
                return string.Empty;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_NAME;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID_NAME;

            return SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(seid);
        }
    }
}
