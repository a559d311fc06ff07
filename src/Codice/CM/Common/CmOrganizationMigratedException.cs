/*
 * Exception telling that an organization moved to another server. It passes the name to
 * CmException under "ORGANIZATION_MIGRATED" and keeps it for Organization.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when an organization was moved to another server.
    /// </summary>
    [Serializable]
    public class CmOrganizationMigratedException : CmException
    {
        public CmOrganizationMigratedException(string organization)
            : base("ORGANIZATION_MIGRATED", organization)
        {
            mOrganization = organization;
        }

        public CmOrganizationMigratedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string Organization { get { return mOrganization; } }

        readonly string mOrganization;
    }
}
