using System;
using Codice.CM.Common;

namespace DatalayerFs.Cloud.Google
{
    internal static class GoogleBlobKey
    {
        /// <summary>
        /// Every segment of a revision shares this start, for example "…/blobs/7_" for revId 7.
        /// </summary>
        internal static string GetRevisionSegmentsPrefix(
            string repBlobsPrefix,
            long revId)
        {
            return repBlobsPrefix + revId.ToString() + "_";
        }

        internal static string GetRepBlobsFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + "/blobs/";
        }

        internal static string GetRepositoriesBackupsFolderPrefix(string serverId, uint orgId)
        {
            return GetOrganizationPrefix(serverId, orgId) + "repositories/backup/";
        }

        internal static string GetRepBackupsFolderPrefix(string serverId, uint orgId, RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + BACKUP;
        }

        /// <summary>
        /// Example: server "S", orgId 0, revId 7 and segment 3 give
        /// "S/rep_&lt;repId&gt;/blobs/7_3". With orgId 12 the first folder is "org_12" instead.
        /// </summary>
        internal static string GetFullKey(
            string serverId,
            uint orgId,
            RepId repId,
            long revId,
            ulong segment)
        {
            return GetRepBlobsFolderPrefix(serverId, orgId, repId)
                + GetBlobName(revId, segment);
        }

        internal static string GetBlobName(long revId, ulong segment)
        {
            return revId.ToString() + "_" + segment.ToString();
        }

        internal static string GetMetadataBundleKey(
            string serverId,
            uint orgId,
            string bundleFileName)
        {
            return GetOrganizationPrefix(serverId, orgId)
                   + ORGANIZATION_MOVING
                   + bundleFileName;
        }

        private static string GetRepFolderPrefix(string serverId, uint orgId, RepId repId)
        {
            return GetOrganizationPrefix(serverId, orgId)
                   + REP_ID_PREFIX
                   + repId;
        }

        internal static string GetOrganizationPrefix(string serverId, uint orgId)
        {
            return (orgId == NO_ORGANIZATION_ID ? serverId : ORG_ID_PREFIX + orgId.ToString()) + "/";
        }

        /// <summary>
        /// The match is ordinal and case-sensitive. "org_12/" slices to "12/", trims to "12" and
        /// yields 12. A server-id folder returns false with orgId 0, and non-numeric text makes
        /// uint.TryParse fail.
        /// </summary>
        internal static bool TryParseOrganizationFolder(ReadOnlySpan<char> organizationPrefix, out uint orgId)
        {
            if (!organizationPrefix.StartsWith(ORG_ID_PREFIX.AsSpan()))
            {
                orgId = NO_ORGANIZATION_ID;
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
            // Takes the first "rep_" anywhere in the span, so a longer prefix also works:
            // "org_12/rep_X/" hands the text "X" to RepIdParser.
            int repPos = repositoryPrefix.IndexOf(REP_ID_PREFIX.AsSpan());

            if (repPos == -1)
            {
                repId = RepId.Invalid;
                return false;
            }

            ReadOnlySpan<char> repIdString = repositoryPrefix
                .Slice(repPos + REP_ID_PREFIX.Length)
                .TrimEnd('/');

            return RepIdParser.TryParse(repIdString, out repId);
        }

        private const string BACKUP = "/backup/";
        private const string ORGANIZATION_MOVING = "organization_moving/";
        private const string REPOSITORIES = "repositories";
        private const string REP_ID_PREFIX = "rep_";
        private const string ORG_ID_PREFIX = "org_";
        private const int NO_ORGANIZATION_ID = 0;
    }
}
