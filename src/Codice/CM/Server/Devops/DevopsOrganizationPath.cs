/*
 * Maps an organization id to its devops folder and back again.
 */
using System;
using System.IO;

using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Devops
{
    public static class DevopsOrganizationPath
    {
        internal static string Get(uint orgId, string devopsBasePath)
        {
            // Id 0 uses the base path itself. Any other id gets a subfolder named by
            // OrganizationFolder.Get.
            if (orgId == 0)
                return devopsBasePath;

            return Path.Combine(
                devopsBasePath,
                DatalayerFs.Cloud.OrganizationFolder.Get(orgId));
        }

        internal static uint ParseOrgIdFromPath(string orgDirectoryPath)
        {
            // Only the last path segment is parsed, so a full folder path can be passed.
            return DatalayerFs.Cloud.OrganizationFolder.Parse(
                Path.GetFileName(orgDirectoryPath).AsSpan());
        }
    }
}
