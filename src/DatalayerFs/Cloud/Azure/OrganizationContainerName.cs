/*
 * Maps an organization id to its Azure container name and back. Organization 0 uses the server id
 * itself, and any other id becomes "org-" followed by the decimal id unless a test translation
 * supplies a different name.
 */
using System;

namespace DatalayerFs.Cloud.Azure
{
    internal static class OrganizationContainerName
    {
        internal const string ORG_PREFIX = "org-";

        internal static string Get(string serverId, uint orgId)
        {
            if (orgId == 0)
                return serverId;

            if (FakeBlobsFor50KUsersTest.UseTranslatedOrganizationContainerName(
                    orgId, out string containerName))
            {
                return containerName;
            }

            return ORG_PREFIX + orgId.ToString();
        }

        /// <summary>
        /// Example: "org-42" gives 42 and true; a name without the prefix, or with an empty,
        /// non-numeric or out-of-range tail, returns false.
        /// </summary>
        internal static bool TryParseOrganizationId(ReadOnlySpan<char> name, out uint orgId)
        {
            if (!name.StartsWith(ORG_PREFIX.AsSpan(), StringComparison.Ordinal))
            {
                orgId = 0;
                return false;
            }

            return uint.TryParse(name.Slice(ORG_PREFIX.Length), out orgId);
        }
    }
}
