/*
 * Holds a directory object as Graph returns it, and converts lists of users or groups into
 * SecurityMember arrays keyed by display name. The converter passes true for groups and false for
 * users. Entries with no display name are dropped, and the order of the input is kept.
 */
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json;

using Codice.CM.Common;

namespace Codice.CM.Server.Saml
{
    /// <summary>
    /// The property names match the id, displayName and mail fields that the connector requests
    /// with $select.
    /// </summary>
    public class GraphApiEntry
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
    }

    static class GraphApiEntryAdapter
    {
        internal static SecurityMember[] ConvertGraphApiUsersToSecurityMember(
            List<GraphApiUser> entries)
        {
            List<SecurityMember> securityMembers = new();

            foreach (GraphApiUser user in entries)
            {
                // A member is built from its display name, so a user without one is skipped.
                if (!string.IsNullOrEmpty(user.DisplayName))
                {
                    securityMembers.Add(new SecurityMember(user.DisplayName,
                        false));
                }
            }

            return securityMembers.ToArray();
        }

        internal static SecurityMember[] ConvertGraphApiGroupsToSecurityMember(
            List<GraphApiEntry> entries)
        {
            List<SecurityMember> securityMembers = new();

            foreach (GraphApiEntry group in entries)
            {
                // Groups without a display name are skipped for the same reason.
                if (!string.IsNullOrEmpty(group.DisplayName))
                {
                    securityMembers.Add(new SecurityMember(group.DisplayName,
                        true));
                }
            }

            return securityMembers.ToArray();
        }
    }
}
