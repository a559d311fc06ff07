/*
 * Builds the blob names used inside an Azure container. Repository folders are "rep" followed by
 * the RepId. Blobs live under "<rep>/blobs/" as "<revId>_<segment>", backups under "/backup/", and
 * organization-moving bundles under "organization_moving/". TryParseRepIdFromPrefix reads a RepId
 * back out of a listed repository folder name.
 */
using System;
using Codice.CM.Common;

namespace DatalayerFs.Cloud.Azure
{
    internal static class AzureBlobKey
    {
        internal static string GetRepositoriesBackupPrefix()
        {
            return REPOSITORIES + BACKUP;
        }

        internal static string GetRepositoryBackupPrefix(RepId repId)
        {
            return GetRepositoryPrefix(repId) + BACKUP;
        }

        internal static string GetRepositoryBlobsPrefix(RepId repId)
        {
            return GetRepositoryPrefix(repId) + "/blobs/";
        }

        /// <summary>
        /// Example: prefix "P/blobs/", revId 7 and segment 3 give "P/blobs/7_3".
        /// GetRevisionSegmentsPrefix gives "P/blobs/7_", which is the common start of every segment
        /// of that revision.
        /// </summary>
        internal static string GetFullName(string repBlobsPrefix, long revId, ulong segment)
        {
            return repBlobsPrefix + revId.ToString() + "_" + segment.ToString();
        }

        internal static string GetMetadataBundleKey(string bundleFileName)
        {
            return ORGANIZATION_MOVING + bundleFileName;
        }

        internal static string GetRevisionSegmentsPrefix(
            string repBlobsPrefix,
            long revId)
        {
            return repBlobsPrefix + revId.ToString() + "_";
        }

        /// <summary>
        /// The prefix match ignores case, and the folder must end in exactly one '/'. For "rep42/"
        /// the slice starts at 3 and takes 6 - (3 + 1) = 2 characters, which is "42", and that text
        /// goes to RepIdParser.
        /// </summary>
        internal static bool TryParseRepIdFromPrefix(string repPrefix, out RepId repId)
        {
            if (!repPrefix.StartsWith(REP_ID_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                repId = RepId.Invalid;
                return false;
            }

            ReadOnlySpan<char> repIdSpan = repPrefix.AsSpan().Slice(
                REP_ID_PREFIX.Length,
                repPrefix.Length - (REP_ID_PREFIX.Length + "/".Length));

            return RepIdParser.TryParse(repIdSpan, out repId);
        }

        static string GetRepositoryPrefix(RepId repId)
        {
            return REP_ID_PREFIX + repId;
        }

        const string REPOSITORIES = "repositories";
        const string BACKUP = "/backup/";
        const string ORGANIZATION_MOVING = "organization_moving/";

        internal const string REP_ID_PREFIX = "rep";
    }
}
