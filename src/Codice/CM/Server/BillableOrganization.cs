/*
 * Immutable value that holds a numeric organization id, a string organization id and an
 * organization type, all fixed when it is constructed.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace Codice.CM.Server
{
    /// <summary>
    /// Represents an organization that is charged for benefits.
    /// </summary>
    public readonly struct BillableOrganization
    {
        public readonly uint OrgId;
        /// <summary>
        /// Stored as given, with no check, so it may be null.
        /// </summary>
        public readonly string UnityOrgId;
        public readonly Organizations.Type Type;
        public BillableOrganization(uint orgId, string unityOrgId, Organizations.Type type)
        {
            OrgId = orgId;
            UnityOrgId = unityOrgId;
            Type = type;
        }
    }
}
