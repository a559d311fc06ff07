/*
 * Builds and parses organization folder names made of "org_" followed by the decimal id, for
 * example 42 and "org_42".
 */
using System;

namespace DatalayerFs.Cloud
{
    public static class OrganizationFolder
    {
        public static string Get(uint orgId)
        {
            return ORG_PREFIX + orgId.ToString();
        }

        internal static uint Parse(ReadOnlySpan<char> name)
        {
            // Failure is ignored here, so a name without the prefix or without a valid unsigned
            // number, such as "org_x", gives 0.
            TryParse(name, out uint orgId);
            return orgId;
        }

        internal static bool TryParse(ReadOnlySpan<char> name, out uint orgId)
        {
            if (!name.StartsWith(ORG_PREFIX.AsSpan(), StringComparison.Ordinal))
            {
                orgId = 0;
                return false;
            }

            if (!uint.TryParse(name.Slice(ORG_PREFIX.Length), out uint resultOrgId))
            {
                orgId = 0;
                return false;
            }

            orgId = resultOrgId;
            return true;
        }

        const string ORG_PREFIX = "org_";
    }
}
