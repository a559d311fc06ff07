/*
 * Turns a repository's server into its display form. When the parser finds an organization in it,
 * the result is "organization.serverWithoutOrganization"; otherwise the display string is returned
 * unchanged.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class GetServer
    {
        public static string FromRepositorySpec(RepositorySpec repSpec)
        {
            string serverStr = ResolveServer.ToDisplayString(repSpec.Server);
            string organization = ServerOrganizationParser.GetOrganizationFromServer(serverStr);
            if (string.IsNullOrEmpty(organization))
            {
                return serverStr;
            }

            string serverStrWithoutOrg = ServerOrganizationParser.GetServerWithoutOrganization(serverStr);
            return string.Format("{0}.{1}", organization, serverStrWithoutOrg);
        }
    }
}
