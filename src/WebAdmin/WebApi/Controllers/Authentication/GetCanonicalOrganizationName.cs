/*
 * Returns the organization name as stored by looking the given name up to an id and back to a
 * name. Any missing lookup service or failed step falls back to the input, and null or empty input
 * gives an empty string.
 */
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class GetCanonicalOrganizationName
    {
        internal static string For(
            IGetOrganizationId getOrganizationId,
            IGetOrganizationName getOrganizationName,
            string orgName)
        {
            if (string.IsNullOrEmpty(orgName))
                return string.Empty;

            if (getOrganizationId == null || getOrganizationName == null)
                return orgName;

            if (!getOrganizationId.TryGetOrganizationId(orgName, out uint orgId))
                return orgName;

            if (!getOrganizationName.TryGetOrganizationName(orgId, out string realOrganization))
                return orgName;

            return realOrganization;
        }
    }
}
