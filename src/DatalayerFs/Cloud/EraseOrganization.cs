/*
 * An organization is erased in this order: its storage files are closed, its caches are cleared,
 * cloud blob deletion is requested, and then its folders are deleted from storage, the read cache,
 * the write cache, the config folder and, if set, the share folder. Any failure is reported on the
 * alert topic and rethrown, and steps already done are not undone.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;
using DatalayerFs.Caches;

namespace DatalayerFs.Cloud
{
    internal static class EraseOrganization
    {
        internal static void ById(
            uint orgId,
            string cloudReadCachePath,
            string cloudWriteCachepath,
            string cloudConfigFolder,
            string rootShareFolder,
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            IDeleteOrganizationBlobs deleteOrganizationBlobs,
            IActiveAlertTopic eraseOrganizationAlertTopic)
        {
            try
            {
                CmAssert.AssertIsNotNull(deleteOrganizationBlobs,
                    "Only cloud organizations can be removed");

                // Closing the organization's files first releases open handles that could block
                // the directory deletes below.
                storageFiles.CloseAllOrganizationFiles(orgId);
                cachesContainer.ClearAllOrganizationCaches(orgId);
                deleteOrganizationBlobs.DeleteOrganization(orgId);
                DeleteOrganizationDirectory.Delete(
                    orgId, storageFiles.Paths.GetBaseDirectory());
                DeleteOrganizationDirectory.Delete(
                    orgId, cloudReadCachePath);
                DeleteOrganizationDirectory.Delete(
                    orgId, cloudWriteCachepath);
                DeleteOrganizationDirectory.Delete(
                    orgId, cloudConfigFolder);
                // The share folder is optional, and a null or empty path skips it.
                if (String.IsNullOrEmpty(rootShareFolder))
                    return;

                DeleteOrganizationDirectory.Delete(
                    orgId, rootShareFolder);
            }
            catch (Exception ex)
            {
                eraseOrganizationAlertTopic.Error(
                    "There was an error erasing organization with ID {0}: {1}",
                    orgId,
                    ex.Message);
                throw;
            }
        }
    }
}
