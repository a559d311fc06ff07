/*
 * Adapts IArchiveOrganization to the server's archive and unarchive routines, using the
 * collaborators received at construction. Archive ignores the organization name and passes the
 * usage monitor, id and callback URI. Unarchive passes the id, name and callback URI together with
 * the collab blob-migration store.
 */
using Codice.CM.Server.Archive;
using Codice.CM.Server.Cloud;
using DatalayerFs.Cloud;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class ArchiveOrganization : IArchiveOrganization
    {
        public ArchiveOrganization(
            OrganizationUsageMonitor orgUsageMonitor,
            StoreReposToMigrateBlobsFromCollab storeReposToMigrateBlobsFromCollab)
        {
            mOrgUsageMonitor = orgUsageMonitor;
            mStoreReposToMigrateBlobsFromCollab = storeReposToMigrateBlobsFromCollab;
        }

        void IArchiveOrganization.Archive(uint id, string organizationName, string callbackUri)
        {
            Codice.CM.Server.Archive.ArchiveOrganization.Archive(
                mOrgUsageMonitor, id, callbackUri);
        }

        void IArchiveOrganization.Unarchive(uint id, string organizationName, string callbackUri)
        {
            UnarchiveOrganization.Unarchive(
                id, organizationName, callbackUri, mStoreReposToMigrateBlobsFromCollab);
        }

        /// <summary>
        /// Used only by Archive.
        /// </summary>
        readonly OrganizationUsageMonitor mOrgUsageMonitor;
        /// <summary>
        /// Used only by Unarchive.
        /// </summary>
        readonly StoreReposToMigrateBlobsFromCollab mStoreReposToMigrateBlobsFromCollab;
    }
}
