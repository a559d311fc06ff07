/*
 * Admin command that finds the repositories whose blobs still need migrating from Collab and saves
 * them as one ordered list through the StoreReposToMigrateBlobsFromCollab service. It requires
 * configured organizations and an initialized store. It then collects requests for one named org
 * or for all orgs and records each org's total bytes. Finally it sorts so that smaller orgs come
 * first and, within an org, smaller repositories come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;

using DatalayerFs.Cloud;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// This admin command will generate a file with all the repositories in an
    /// organization that do not have 100% of their blobs migrated.
    /// This file is the input of the Collab migration hybrid blobs.
    /// </summary>
    internal static class SearchPendingCollabBlobsCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                // Empty ExtraInfo selects every organization; otherwise the trimmed text is taken
                // as an org name.
                string organization = string.IsNullOrEmpty(line.ExtraInfo)
                    ? string.Empty
                    : line.ExtraInfo.Trim();

                if (Organizations.GetIfConfigured() == null)
                {
                    channelPrinter.Print(
                        "Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                StoreReposToMigrateBlobsFromCollab storeOrgsToMigrate =
                    StoreReposToMigrateBlobsFromCollabService.Get();

                if (storeOrgsToMigrate == null)
                {
                    channelPrinter.Print(
                        "The StoreReposToMigrateBlobsFromCollab service is still not initialized");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                int processedOrgs = 0;

                Dictionary<uint, long> orgTotalBytesMap = new Dictionary<uint, long>();
                List<StoreReposToMigrateBlobsFromCollab.MigrationRequest> repositories =
                    new List<StoreReposToMigrateBlobsFromCollab.MigrationRequest>();
                List<uint> orgIds = CalculateOrganizationIdsToProcess(organization);
                foreach (uint orgId in orgIds)
                {
                    List<StoreReposToMigrateBlobsFromCollab.MigrationRequest> orgRepos = 
                        Datalayer.Fs().SearchRepositoriesWithCollabBlobs(orgId);

                    // Orgs without pending repositories are skipped, so they never enter
                    // orgTotalBytesMap, and the comparer only meets org ids that are present in
                    // it.
                    if (orgRepos.Count == 0)
                        continue;

                    processedOrgs++;
                    orgTotalBytesMap.Add(orgId,
                        orgRepos.Sum(r => r.TotalBytes));
                    repositories.AddRange(orgRepos);
                }

                repositories.Sort(new MigrationRequestComparer(orgTotalBytesMap));
                // Save is called even when no repositories were found.
                storeOrgsToMigrate.Save(repositories);

                channelPrinter.Print($"Found a total of {repositories.Count} repositories " +
                    $"across {processedOrgs} organizations with pending Collab blobs");
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        static List<uint> CalculateOrganizationIdsToProcess(
            string organization)
        {
            if (string.IsNullOrEmpty(organization))
                return Organizations.Get().GetAllOrganizationIds();

            return new List<uint>()
            {
                Organizations.GetOrganizationIdFromName(
                    Organizations.Get(),
                    organization)
            };
        }

        /// <summary>
        /// For example, org 1 with repos of 100 and 200 bytes (total 300) and org 2 with one repo
        /// of 50 bytes sort as org 2's repo, then org 1's 100 and 200.
        /// </summary>
        class MigrationRequestComparer : IComparer<StoreReposToMigrateBlobsFromCollab.MigrationRequest>
        {
            readonly Dictionary<uint, long> mOrgSize;

            internal MigrationRequestComparer(
                Dictionary<uint, long> orgSize)
            {
                mOrgSize = orgSize;
            }

            public int Compare(
                StoreReposToMigrateBlobsFromCollab.MigrationRequest x,
                StoreReposToMigrateBlobsFromCollab.MigrationRequest y)
            {
                // Get repos for EACH org first
                if (x.OrgId == y.OrgId)
                    return x.TotalBytes.CompareTo(y.TotalBytes);

                // Repositories of different orgs are ordered by their orgs' total bytes.
                return mOrgSize[x.OrgId].CompareTo(mOrgSize[y.OrgId]);
            }
        }
    }
}
