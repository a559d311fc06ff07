/*
 * Lists repositories per organization and prints one comma-separated line per repository.
 * GetOrganizationIds reads the organizations file, and GetRepositoryRows reads each organization's
 * repositories file. CalculateTypes prints each repository's id, type and state. CalculateUsage
 * adds entry counts, taken from the length of per-repository storage files divided by a fixed
 * record size. A failure to read an organization's repositories prints an error line and skips
 * that organization, while count failures show up as negative numbers in the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.SilentActiveAlertChannel;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class CalculateRepositoriesStats
    {
        internal static void CalculateTypes(
            string jetBasePath,
            string organizationsFilePath)
        {
            List<uint> organizationIds = GetOrganizationIds(organizationsFilePath);

            // Only the base path is filled in, and the same paths object serves every organization
            // in the loop.
            StorageFilePaths storageFilePaths = new (jetBasePath, string.Empty, string.Empty, string.Empty);

            foreach (uint orgId in organizationIds)
            {
                List<RepositoryRow> repositoryRows = GetRepositoryRows(orgId, storageFilePaths);

                foreach (RepositoryRow repositoryRow in repositoryRows)
                {
                    // Only rows in state 0 or 1 are printed; every other state is skipped
                    // silently.
                    if (repositoryRow.State != 0 &&
                        repositoryRow.State != 1)
                        continue;

                    // A non-zero DeprecatedModuleId yields a two-part RepId; zero yields one built
                    // from Id alone.
                    RepId repId = repositoryRow.DeprecatedModuleId != 0 ?
                        new RepId((ulong)repositoryRow.Id, (ulong)repositoryRow.DeprecatedModuleId) :
                        new RepId((ulong)repositoryRow.Id);
                    // Columns are organization, repository id, type and state, with type and state
                    // printed as enum names.
                    Console.WriteLine($"{orgId},{repId},{(RepositoryType)repositoryRow.Type},{(RepositoryState)repositoryRow.State}");
                }
            }
        }

        internal static void CalculateUsage(
            string jetBasePath,
            string organizationsFilePath)
        {
            List<uint> organizationIds = GetOrganizationIds(organizationsFilePath);

            StorageFilePaths storageFilePaths = new StorageFilePaths(jetBasePath, string.Empty, string.Empty, string.Empty);

            foreach (uint orgId in organizationIds)
            {
                List<RepositoryRow> repositoryRows = GetRepositoryRows(orgId, storageFilePaths);

                foreach (RepositoryRow repositoryRow in repositoryRows)
                {
                    if (repositoryRow.State != 0 &&
                       repositoryRow.State != 1)
                        continue;

                    RepId repId =  repositoryRow.DeprecatedModuleId != 0 ?
                        new RepId((ulong)repositoryRow.Id, (ulong)repositoryRow.DeprecatedModuleId) :
                        new RepId((ulong)repositoryRow.Id);

                    RepositoryType repositoryType = (RepositoryType)repositoryRow.Type;

                    // Project repositories read no files and always report the shared
                    // ProjectCounts values.
                    RepositoryCounts repositoryCounts = repositoryType == RepositoryType.Project ?
                        ProjectCounts :
                        CalculateRepositoryCounts(orgId, repId, storageFilePaths);

                    Console.WriteLine($"{orgId},{repId},{repositoryType},{(RepositoryState)repositoryRow.State},{repositoryCounts.Changesets},{repositoryCounts.Branches},{repositoryCounts.Labels},{repositoryCounts.Attributes},{repositoryCounts.Reviews}");
                }
            }
        }

        /// <summary>
        /// Each field is an entry count, or -1 when the file is missing and -2 when reading it
        /// failed.
        /// </summary>
        private record RepositoryCounts(
            long Changesets,
            long Branches,
            long Labels,
            long Attributes,
            long Reviews);

        private static RepositoryCounts CalculateRepositoryCounts(
            uint orgId,
            RepId repId,
            StorageFilePaths storageFilePaths)
        {
            // Each call passes the file's version and record size; reviews use version 3 and
            // 61-byte records, while the other four use version 1.
            long cntChangesets = GetFileEntriesCount(
                storageFilePaths.GetRepositoryChangesetsFile(orgId, repId),
                1,
                53);

            long cntBranches = GetFileEntriesCount(
                storageFilePaths.GetRepositoryBranchesFile(orgId, repId),
                1,
                52);

            long cntLabels = GetFileEntriesCount(
                storageFilePaths.GetRepositoryLabelsFile(orgId, repId),
                1,
                48);

            long cntAttributes = GetFileEntriesCount(
                storageFilePaths.GetRepositoryAttributesFile(orgId, repId),
                1,
                44);

            long cntReviews = GetFileEntriesCount(
                storageFilePaths.GetRepositoryReviewsFile(orgId, repId),
                3,
                61);

            return new RepositoryCounts(cntChangesets, cntBranches, cntLabels, cntAttributes, cntReviews);
        }

        private static List<RepositoryRow> GetRepositoryRows(uint orgId, StorageFilePaths storageFilePaths)
        {
            try
            {
                // The repositories file is opened with version 3 and a 50-byte record size before
                // RepositoryReader reads every row.
                IMemoryMappedStorageFile repositoriesMmsf = StandardPerfMemoryMappedFile.Build(
                    storageFilePaths.GetRepositoriesFile(orgId),
                    3,
                    50,
                    null,
                    SilentActiveAlertTopic.Instance);

                return RepositoryReader.ReadAll(repositoriesMmsf);
            }
            catch (Exception e)
            {
                // This error line uses semicolons, so it can be told apart from the
                // comma-separated data lines. The empty list means the organization prints nothing
                // more.
                Console.WriteLine($"{orgId};error;{e.Message}");
                return new List<RepositoryRow>(0);
            }
        }

        private static long GetFileEntriesCount(
            string filePath,
            short version,
            int structSize)
        {
            try
            {
                if (!File.Exists(filePath))
                    return -1;

                IMemoryMappedStorageFile mmsf = StandardPerfMemoryMappedFile.Build(filePath, version, structSize, null, SilentActiveAlertTopic.Instance);
                // Integer division drops any partial record. For example, a length of 1070 with
                // 53-byte records gives (1070 - 10) / 53 = 20 entries.
                return ((mmsf.GetLengthForTesting() - 10) / structSize);
            }
            catch
            {
                // Any exception while opening the file or reading its length becomes -2, which
                // keeps it distinct from the -1 returned for a missing file.
                return -2;
            }
        }

        private static List<uint> GetOrganizationIds(string organizationsFilePath)
        {
            // A missing organizations file throws and stops the whole run, unlike per-organization
            // errors, which are only printed.
            if (!File.Exists(organizationsFilePath))
                throw new Exception("The file " + organizationsFilePath + " does not exist.");

            Organizations organizations = Organizations.BuildForTesting(organizationsFilePath);
            List<uint> organizationIds = organizations.GetAllOrganizationIds();
            return organizationIds;
        }

        /// <summary>
        /// Project rows report one changeset and one branch, and -1 for labels, attributes and
        /// reviews.
        /// </summary>
        private static RepositoryCounts ProjectCounts = new RepositoryCounts(1, 1, -1, -1, -1);
    }
}
