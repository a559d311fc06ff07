/*
 * Reports whether a file's database folder exists by walking up its ancestors until it reaches
 * jetBasePath. At each level, a name containing rep_ is checked first and mapped to its repository
 * metadata folder; a name containing repositories is checked as is.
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
            // Starts at the parent, so the file name itself is never matched.
            path = Path.GetDirectoryName(path);

            while (!path.IsEmpty
                   && !path.SequenceEqual(jetBasePath))
            {
                ReadOnlySpan<char> folderName = Path.GetFileName(path);

                if (folderName.Contains("rep_".AsSpan(), StringComparison.Ordinal))
                {
                    return Directory.Exists(
                        GetRepositoryMetadataFolder(path, jetBasePath));
                }

                if (folderName.Contains("repositories".AsSpan(), StringComparison.Ordinal))
                {
                    // This is not the repository database yet
                    return Directory.Exists(path.ToString());
                }

                path = Path.GetDirectoryName(path);
            }

            // Non-empty means jetBasePath was reached; running out of ancestors gives false.
            return !path.IsEmpty;
        }

        /// <summary>
        /// Examples with base as jetBasePath: base/x/rep_5 maps to base/rep_5, base/x/org_12/rep_5
        /// maps to base/org_12/rep_5, and base/org_12/rep_5 stays unchanged.
        /// </summary>
        static string GetRepositoryMetadataFolder(
            ReadOnlySpan<char> repositoryFolder,
            ReadOnlySpan<char> jetBasePath)
        {
            // Every comparison with jetBasePath is an exact ordinal match.
            ReadOnlySpan<char> baseFolder = Path.GetDirectoryName(repositoryFolder);
            if (baseFolder.SequenceEqual(jetBasePath))
            {
                // Single server database
                return repositoryFolder.ToString();
            }

            ReadOnlySpan<char> repName = Path.GetFileName(repositoryFolder);
            ReadOnlySpan<char> possiblyOrgFolder = Path.GetFileName(baseFolder);
            if (!IsOrganizationFolder(possiblyOrgFolder))
                return Path.Join(jetBasePath, repName);

            if (Path.GetDirectoryName(baseFolder).SequenceEqual(jetBasePath))
            {
                // An organization database, unexpected but ok.
                return repositoryFolder.ToString();
            }

            return Path.Join(jetBasePath, possiblyOrgFolder, repName);
        }

        static bool IsOrganizationFolder(ReadOnlySpan<char> folderName)
        {
            // NumberStyles.None rejects signs and spaces, so org_ alone or org_-1 is not an
            // organization folder.
            return folderName.StartsWith(ORGANIZATION_FOLDER_PREFIX.AsSpan(), StringComparison.Ordinal)
                && uint.TryParse(folderName.Slice(ORGANIZATION_FOLDER_PREFIX.Length),
                                 NumberStyles.None,
                                 CultureInfo.InvariantCulture,
                                 out uint _);
        }

        const string ORGANIZATION_FOLDER_PREFIX = "org_";
    }
}
