/*
 * Resolves the numeric organization id for a server entry only when that entry refers to this
 * server: cloud entries match when the local configuration is cloud, others match by address.
 * Without an organization name, the result is true with id 0.
 */
using PlasticPipe;

using Codice.CM.Common;
using Codice.CM.Server.Locator;

namespace Codice.CM.Server.Locator
{
    internal static class GetLocalOrganizationId
    {
        internal static bool TryGet(PlasticServer plasticServer, out uint orgId)
        {
            orgId = 0;

            if (!IsCurrentServer(plasticServer))
                return false;

            if (string.IsNullOrEmpty(plasticServer.Organization))
                return true;

            return TryGetForOrganization(plasticServer.Organization, out orgId);
        }

        internal static bool TryGetForOrganization(string organizationName, out uint orgId)
        {
            orgId = 0;

            // When no organization lookup is configured, the result is false and the id stays 0.
            IGetOrganizationId getOrgId = Organizations.GetIfConfigured();

            if (getOrgId == null)
                return false;

            return getOrgId.TryGetOrganizationId(organizationName, out orgId);
        }

        static bool IsCurrentServer(PlasticServer plasticServer)
        {
            return plasticServer.IsCloud ?
                ServerConf.Get().IsCloud2() : GarageServerComparer.IsCurrentServerAddress(plasticServer);
        }
    }
}
