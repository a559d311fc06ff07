/*
 * Implements IHasBlobsInCollaborate explicitly by asking the file-system datalayer about the given
 * organization.
 */
using Codice.CM.Data;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class HasBlobsInCollaborate : OutgoingOrganization.IHasBlobsInCollaborate
    {
        bool OutgoingOrganization.IHasBlobsInCollaborate.HasBlobsInCollaborate (uint orgId)
        {
            return Datalayer.Fs().HasBlobsInCollaborate(orgId);
        }
    }
}
