/*
 * Checks whether the database folder behind a path exists by walking up from the path's parent
 * toward jetBasePath. The first folder whose name contains "rep_" is mapped to its metadata folder
 * and that folder is checked. The metadata folder sits directly under jetBasePath or under an
 * org_<number> folder there. A folder whose name contains "repositories" is checked as is.
 */
using System;
using System.Globalization;
using System.IO;

namespace DatalayerFs
{
    internal static class DatabaseFolderExists
    {
        internal static bool ForPath(
            ReadOnlySpan<char> path,
            ReadOnlySpan<char> jetBasePath)
        {
            // The path's own last segment is never tested; the walk starts from its parent.
            path = Path.GetDirectoryName(path);

            while (!path.IsEmpty && !path.SequenceEqual(jetBasePath))
            {
                ReadOnlySpan<char> folderName = Path.GetFileName(path);

                if (folderName.Contains("rep_", StringComparison.Ordinal))
                    return Directory.Exists(
                        GetRepositoryMetadataFolder(path, jetBasePath));

                if (folderName.Contains("repositories", StringComparison.Ordinal))
                    return Directory.Exists(path.ToString());

                path = Path.GetDirectoryName(path);
            }

            // Reaching jetBasePath gives true; running out of parents without meeting it gives
            // false.
            return !path.IsEmpty;
        }

        static string GetRepositoryMetadataFolder(
            ReadOnlySpan<char> repositoryFolder,
            ReadOnlySpan<char> jetBasePath)
        {
            ReadOnlySpan<char> repositoryParentFolder =
                Path.GetDirectoryName(repositoryFolder);

            if (repositoryParentFolder.SequenceEqual(jetBasePath))
            {
                return repositoryFolder.ToString();
            }

            ReadOnlySpan<char> repositoryFolderName = Path.GetFileName(repositoryFolder);
            ReadOnlySpan<char> repositoryParentFolderName =
                Path.GetFileName(repositoryParentFolder);

            if (!IsOrganizationFolder(repositoryParentFolderName))
            {
                // Example: base /jet, repo /jet/x/rep_5 with x not an organization gives
                // /jet/rep_5.
                return Path.Join(jetBasePath, repositoryFolderName);
            }

            if (Path.GetDirectoryName(repositoryParentFolder).SequenceEqual(jetBasePath))
            {
                return repositoryFolder.ToString();
            }

            // Example: /jet/a/org_12/rep_5 maps to /jet/org_12/rep_5.
            return Path.Join(jetBasePath, repositoryParentFolderName, repositoryFolderName);
        }

        static bool IsOrganizationFolder(ReadOnlySpan<char> folderName)
        {
            // Needs org_ followed only by digits fitting a uint: org_42 passes; org_, org_-1 and
            // org_4294967296 fail.
            return folderName.StartsWith(
                ORGANIZATION_FOLDER_PREFIX,
                StringComparison.Ordinal) &&
                uint.TryParse(
                    folderName.Slice(ORGANIZATION_FOLDER_PREFIX.Length),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _);
        }

        const string ORGANIZATION_FOLDER_PREFIX = "org_";
    }
}
