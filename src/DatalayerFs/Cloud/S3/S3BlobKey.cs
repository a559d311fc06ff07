/*
 * Builds and parses the S3 key layout. An organization folder comes first, then 'rep_<id>' for a
 * repository; under it 'blobs/' holds segments named 'revId_segment' and 'backup/' holds backups.
 * Every builder starts from GetOrganizationPrefix, so all keys share the same root. The parsers
 * turn folder names from listings back into ids.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;


namespace DatalayerFs.Cloud.S3
{
    internal static class S3BlobKey
    {
        internal static string GetRepositoriesBackupFolderPrefix(
            string serverId,
            uint orgId)
        {
            // For example, orgId 5 gives 'org_5/repositories/backup/'.
            return GetOrganizationPrefix(serverId, orgId) + REPOSITORIES + BACKUP;
        }

        internal static string GetRepBackupFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + BACKUP;
        }

        internal static string GetRepBlobsFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            // For example, orgId 5 gives 'org_5/rep_<repId>/blobs/'.
            return GetRepFolderPrefix(serverId, orgId, repId) + "/" + "blobs" + "/";
        }

        internal static List<string> GetSegmentsPrefixes(
            string serverId,
            uint orgId,
            RepId repId,
            ICollection<long> revIds)
        {
            string repBlobsPrefix = GetRepBlobsFolderPrefix(serverId, orgId, repId);
            List<string> result = new List<string>(revIds.Count);
            foreach (long revId in revIds)
                result.Add(repBlobsPrefix + revId + "_");

            return result;
        }

        internal static string GetBlobName(
            long revId,
            ulong segment)
        {
            return revId + "_" + segment;
        }

        internal static string GetFullKey(
            string serverId,
            uint orgId,
            RepId repId,
            long revId,
            ulong segment)
        {
            string blobsPrefix = GetRepBlobsFolderPrefix(serverId, orgId, repId);
            return blobsPrefix + GetBlobName(revId, segment);
        }

        internal static string GetOrganizationPrefix(
            string serverId,
            uint orgId)
        {
            // orgId 0 uses the server id as its folder, for example 's1/'; other ids give
            // 'org_<id>/'.
            return (orgId == 0)
                ? serverId + "/"
                : ORG_ID_PREFIX + orgId + "/";
        }

        internal static bool TryParseOrganizationPrefix(
            ReadOnlySpan<char> organizationPrefix,
            out uint orgId)
        {
            // Requires an exact 'org_' start. For example, 'org_42/' trims to '42' and yields 42,
            // while 'org_x/' or 's1/' return false.
            if (!organizationPrefix.StartsWith(ORG_ID_PREFIX.AsSpan(), StringComparison.Ordinal))
            {
                orgId = 0;
                return false;
            }

            return uint.TryParse(
                organizationPrefix
                    .Slice(ORG_ID_PREFIX.Length)
                    .TrimEnd('/'),
                out orgId);
        }

        internal static bool TryParseRepositoryPrefix(
            ReadOnlySpan<char> repositoryPrefix,
            out RepId repId)
        {
            // Searches for 'rep_' anywhere, so a full path like 'org_42/rep_7/' also works.
            // Everything after the first 'rep_', minus trailing slashes, goes to RepIdParser.
            int idx = repositoryPrefix.IndexOf(REP_ID_PREFIX.AsSpan());
            if (idx == -1)
            {
                repId = RepId.Invalid;
                return false;
            }

            ReadOnlySpan<char> repIdStr = repositoryPrefix
                .Slice(idx + REP_ID_PREFIX.Length)
                .TrimEnd('/');

            return RepIdParser.TryParse(repIdStr, out repId);
        }

        private static string GetRepFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetOrganizationPrefix(serverId, orgId) + REP_ID_PREFIX + repId;
        }

        const string BACKUP = "/backup/";
        const string REPOSITORIES = "repositories";
        const string REP_ID_PREFIX = "rep_";
        const string ORG_ID_PREFIX = "org_";
    }
}
