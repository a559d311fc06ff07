/*
 * Decides whether data replicated to a remote server must be encrypted. Non-cloud servers never
 * need it. For cloud servers, the answer comes from the organization region, which is resolved
 * with the remote user's SEID.
 */
using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;

using PlasticPipe;

namespace Codice.CM.Server.Replication
{
    internal static class CalculateIsEncryptionNeededForCloud
    {
        internal static bool Calculate(string remoteServerUrl, SEID remoteUser)
        {
            PlasticServer plasticServer = ServiceLocator.GetBuildPlasticServer().FromString(remoteServerUrl);

            if (!plasticServer.IsCloud)
                return false;

            CloudOrganizationRegion cloudOrgRegion;
            string errorToCheck;

            if (!ServiceLocator.TryGetOrganizationRegion(
                    plasticServer, remoteUser, out cloudOrgRegion, out errorToCheck))
            {
                // If the region of a cloud server cannot be resolved, the whole calculation fails
                // instead of falling back to unencrypted.
                throw new CmException(
                    "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                    plasticServer.Organization, errorToCheck);
            }

            return cloudOrgRegion.IsEncrypted;
        }
    }
}
