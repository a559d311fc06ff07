/*
 * Removes one repository's cache folder, whose path is built from the organization folder,
 * repository id and base cache path, and logs a warning instead of throwing when deletion fails.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;

using DatalayerFs.Cloud;

namespace DatalayerFs
{
    internal static class DeleteRepositoryCacheFolder
    {
        internal static void Delete(
            uint orgId,
            RepId repId,
            string baseCachePath)
        {
            // A null or empty base path means there is no cache location, so nothing is deleted.
            if (string.IsNullOrEmpty(baseCachePath))
                return;

            string organizationFolder = OrganizationFolder.Get(orgId);

            string repPath = CacheRepositoryPath
                .Get(organizationFolder, repId, baseCachePath);

            try
            {
                if (!Directory.Exists(repPath))
                    return;

                // The recursive delete also removes nested files and subfolders.
                Directory.Delete(repPath, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to delete cache directory '{0}': {1}.",
                    repPath, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
