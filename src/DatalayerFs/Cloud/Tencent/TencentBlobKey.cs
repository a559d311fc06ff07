/*
 * Builds the object key strings that lay out data in the bucket: an organization folder, then a
 * repository folder, then blobs or backup subfolders. Every key starts from GetOrganizationPrefix,
 * so org 0 lives under the server id and other orgs live under 'org_' plus the id. Blob names join
 * the revision and segment with '_'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentBlobKey
    {
        // Ej: behappy/repositories/backup/
        internal static string GetRepositoriesBackupsFolderPrefix(
            string serverId, uint orgId)
        {
            return GetOrganizationPrefix(serverId, orgId) + REPOSITORIES + BACKUP;
        }

        // Ej: org_101/rep_9/backup/
        internal static string GetRepBackupsFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + BACKUP;
        }

        // Ej: org_101/rep_9/blobs/
        internal static string GetRepBlobsFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) +
                   "/blobs/";
        }

        /// <summary>
        /// Each prefix ends with the separator, so listing 'org_101/rep_9/blobs/175_' matches every
        /// segment of revision 175 but none of revision 1750.
        /// </summary>
        internal static List<string> GetSegmentsPrefixes(
            string serverId,
            uint orgId,
            RepId repId,
            ICollection<long> revIds)
        {
            string blobsPrefix =
                GetRepBlobsFolderPrefix(serverId, orgId, repId);

            List<string> prefixes = new List<string>(revIds.Count);
            foreach (long revId in revIds)
            {
                prefixes.Add(blobsPrefix + revId.ToString() + REV_SEGMENT_SEPARATOR);
            }

            return prefixes;
        }

        // Ej: 175_0
        //     revision id ---> 175
        //     segment id  ---> 0
        internal static string GetBlobName(long revId, ulong segment)
        {
            return revId.ToString() + REV_SEGMENT_SEPARATOR + segment.ToString();
        }

        /// <summary>
        /// Example: org 101, rep 9, revision 175 and segment 2 give 'org_101/rep_9/blobs/175_2';
        /// serverId plays no part for a nonzero org.
        /// </summary>
        internal static string GetFullKey(
            string serverId,
            uint orgId,
            RepId repId,
            long revId,
            ulong segment)
        {
            return GetRepBlobsFolderPrefix(serverId, orgId, repId) +
                    GetBlobName(revId, segment);
        }

        // Ej: (0)   --> behappy/
        //     (101) --> org_101/
        internal static string GetOrganizationPrefix(string serverId, uint orgId)
        {
            // Only org 0 uses serverId. This trailing slash lets REPOSITORIES be appended
            // directly, while the rep folder has none, which is why BACKUP and the blobs suffix
            // each begin with one.
            return (orgId == 0 ? serverId : ORG_ID_PREFIX + orgId) + "/";
        }

        // Ej: org_101/rep_5
        static string GetRepFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetOrganizationPrefix(serverId, orgId) +
                REP_ID_PREFIX + repId;
        }

        const char REV_SEGMENT_SEPARATOR = '_';
        const string BACKUP = "/backup/";
        const string REPOSITORIES = "repositories";
        const string ORG_ID_PREFIX = "org_";
        const string REP_ID_PREFIX = "rep_";
    }
}
