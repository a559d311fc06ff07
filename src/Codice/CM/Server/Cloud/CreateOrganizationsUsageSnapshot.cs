/*
 * Writes one indented JSON file per date that summarizes each active organization's usage. Create
 * reads the date's active organization ids, then passes each one to TryCreateOrganizationSnapshot.
 * That method copies the per-repository and per-user usage files into the date's activity folder,
 * reads them back and adds an entry to the shared snapshot object. The Build* helpers turn those
 * two usage records into the JSON shape. Errors are logged and swallowed at both levels: a failing
 * organization is left out of the file, and a failure in Create itself writes nothing past the
 * point where it occurred.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server.Usage;
using Codice.LogWrapper;
using Newtonsoft.Json;

namespace Codice.CM.Server.Cloud
{
    public static class CreateOrganizationsUsageSnapshot
    {
        public static void Create(
            DateTime utcDate,
            IGetOrganizationName getOrganizationName)
        {
            try
            {
                string organizationsFile = CloudConfigFolder.GetActiveOrganizationsFilePathForDate(utcDate, false);
                string snapshotFile = CloudConfigFolder.GetActiveOrganizationsUsageFilePathForDate(utcDate, true);

                // An existing snapshot file makes the call a no-op, so running it again for the
                // same date does not overwrite or duplicate it.
                if (File.Exists(snapshotFile))
                {
                    mLog.DebugFormat(
                        "Snaphost for date {0:yyyy-MM-dd} already created",
                        utcDate);
                    return;
                }

                List<uint> organizations = ActiveOrganizationsFile.ReadActiveOrganizations(organizationsFile);

                // No file is written in this case, so a later call for the same date will try
                // again.
                if (organizations == null || organizations.Count == 0)
                {
                    mLog.WarnFormat(
                        "There are no active organizations to create a snapshot from for date {0:yyyy-MM-dd}",
                        utcDate);
                    return;
                }

                string snapshotFolder =
                    CloudConfigFolder.GetActivityFolderForDate(utcDate, true);

                OrganizationsUsageSnapshot humanReadableSnapshot = new OrganizationsUsageSnapshot();
                // Entries are keyed by organization name rather than id, and capacity is sized for
                // the case where every organization succeeds.
                humanReadableSnapshot.OrganizationUsages = new Dictionary<string, OrganizationsUsageSnapshot.OrganizationUsage>(organizations.Count);

                // Each organization is handled in its own try block inside
                // TryCreateOrganizationSnapshot, so one failure does not stop the rest.
                foreach (uint organizationId in organizations)
                {
                    TryCreateOrganizationSnapshot(
                        utcDate,
                        organizationId,
                        humanReadableSnapshot,
                        snapshotFolder,
                        getOrganizationName);
                }
                
                JsonSerializer serializer = new JsonSerializer();

                serializer.Formatting = Formatting.Indented;

                // The file is written only after every organization has been attempted.
                // File.Create replaces any file at that path.
                using (FileStream fs = File.Create(snapshotFile))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        serializer.Serialize(sw, humanReadableSnapshot);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error creating an snapshot of the activity files: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds one organization to humanReadableSnapshot, or leaves it out if any step fails.
        /// Failures are logged, never thrown.
        /// </summary>
        static void TryCreateOrganizationSnapshot(
            DateTime utcDate,
            uint organizationId,
            OrganizationsUsageSnapshot humanReadableSnapshot,
            string snapshotFolder,
            IGetOrganizationName getOrganizationName)
        {
            try
            {
                string organizationName;
                // An id with no resolvable name is skipped without a log entry.
                if (!getOrganizationName.TryGetOrganizationName(
                        organizationId,
                        out organizationName))
                {
                    return;
                }

                // The repository file is copied before the user file. If the user copy then fails,
                // the repository copy stays in the folder but the organization is absent from the
                // JSON.
                if (!UsagePerRepositoryFile.TryCreateSnapshot(
                        snapshotFolder,
                        organizationId))
                {
                    mLog.ErrorFormat(
                        "Could not backup usage per repository file for org {0} and date {1:yyyy-MM-dd}",
                        organizationId,
                        utcDate);
                    return;
                }

                if (!UsagePerUserFile.TryCreateSnapshot(
                        snapshotFolder,
                        organizationId))
                {
                    mLog.ErrorFormat(
                        "Could not backup usage per user file for org {0} and date {1:yyyy-MM-dd}",
                        organizationId,
                        utcDate);
                    return;
                }

                // Both usages are read from the copies just made in snapshotFolder rather than
                // from the live files. The indexer assignment means a second id with the same name
                // replaces the first one instead of throwing.
                humanReadableSnapshot.OrganizationUsages[organizationName] =
                    BuildUsageSnapshot(
                        organizationName,
                        organizationId,
                        UsagePerUserFile.GetOrganizationUsageFromSnapshot(snapshotFolder, organizationId),
                        UsagePerRepositoryFile.GetOrganizationUsageFromSnapshot(snapshotFolder, organizationId));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot create snapshot for organization {0}. Error: {1}",
                    organizationId, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static OrganizationsUsageSnapshot.OrganizationUsage BuildUsageSnapshot(
            string organizationName,
            uint organizationId,
            OrganizationUsagePerUser usagePerUser,
            OrganizationUsagePerRepository usagePerRepository)
        {
            return new OrganizationsUsageSnapshot.OrganizationUsage
            {
                OrganizationId = organizationId,
                OrganizationName = organizationName,
                UsersInfo = BuildUserUsage(usagePerUser),
                OrganizationInfo = BuildOrganizationUsage(usagePerRepository),
            };
        }

        /// <summary>
        /// Totals are seeded with the traffic that is not tied to any repository and with the
        /// shared database size. The loop then adds every tracked repository on top of them. For
        /// example, 100 non-repository received bytes plus tracked repositories receiving 50 and 20
        /// give Inbound = 170.
        /// </summary>
        static OrganizationsUsageSnapshot.OrganizationUsage.OrganizationUsageInfo BuildOrganizationUsage(
            OrganizationUsagePerRepository usage)
        {
            var organizationInfo = new OrganizationsUsageSnapshot.OrganizationUsage.OrganizationUsageInfo
            {
                Network = new OrganizationsUsageSnapshot.OrganizationUsage.NetworkTraffic
                {
                    Inbound = usage.NoRepositoryRelatedReceivedBytes,
                    Outbound = usage.NoRepositoryRelatedSentBytes
                },
                ObjectsCount = new OrganizationsUsageSnapshot.OrganizationUsage.ObjectsCount(),
                OperationsCount = new OrganizationsUsageSnapshot.OrganizationUsage.OperationsCount(),
                Size = new OrganizationsUsageSnapshot.OrganizationUsage.OrganizationSize
                {
                    Metadata = usage.RepositoriesDatabaseSize
                }
            };

            foreach (RepositoryUsage repo in usage.RepositoryUsages)
            {
                // Repositories with HasToTrackUsage false contribute nothing to any total,
                // including sizes.
                if (!repo.HasToTrackUsage)
                    continue;

                organizationInfo.Network.Inbound += repo.ReceivedBytes;
                organizationInfo.Network.Outbound += repo.SentBytes;

                organizationInfo.ObjectsCount.Branches += repo.BranchesCount;
                organizationInfo.ObjectsCount.Changesets += repo.ChangesetsCount;
                organizationInfo.ObjectsCount.FilesOver100Mb += repo.FilesOver100MBCount;
                organizationInfo.ObjectsCount.Revisions += repo.RevisionsCount;

                organizationInfo.OperationsCount.BranchExplorer += repo.BranchExplorersCount;
                organizationInfo.OperationsCount.Checkin += repo.CheckinsCount;
                organizationInfo.OperationsCount.DeleteChangeset += repo.DeletedChangesetsCount;
                organizationInfo.OperationsCount.Diff += repo.DiffsCount;
                organizationInfo.OperationsCount.Merge += repo.MergesCount;
                organizationInfo.OperationsCount.Pull += repo.PullsCount;
                organizationInfo.OperationsCount.Push += repo.PushesCount;

                organizationInfo.Size.Data += repo.DataSize;
                // Metadata therefore ends up as RepositoriesDatabaseSize plus the DatabaseSize of
                // each tracked repository.
                organizationInfo.Size.Metadata += repo.DatabaseSize;
            }

            return organizationInfo;
        }

        /// <summary>
        /// Users and UserUsages are read as parallel lists: the email at index i pairs with the
        /// counters at index i. UserUsages must have at least as many entries as Users. Users are
        /// emitted in the same order and only carry traffic and operation counts.
        /// </summary>
        static List<OrganizationsUsageSnapshot.OrganizationUsage.UserInfo> BuildUserUsage(
            OrganizationUsagePerUser usage)
        {
            var result = new List<OrganizationsUsageSnapshot.OrganizationUsage.UserInfo>(usage.Users.Count);

            for (int i = 0; i < usage.Users.Count; i++)
            {
                result.Add(new OrganizationsUsageSnapshot.OrganizationUsage.UserInfo
                {
                    Email = usage.Users[i],
                    Network = new OrganizationsUsageSnapshot.OrganizationUsage.NetworkTraffic
                    {
                        Inbound = usage.UserUsages[i].ReceivedBytes,
                        Outbound = usage.UserUsages[i].SentBytes
                    },
                    OperationsCount = new OrganizationsUsageSnapshot.OrganizationUsage.OperationsCount
                    {
                        BranchExplorer = usage.UserUsages[i].BranchExplorersCount,
                        Checkin = usage.UserUsages[i].CheckinsCount,
                        DeleteChangeset = usage.UserUsages[i].DeletedChangesetsCount,
                        Diff = usage.UserUsages[i].DiffsCount,
                        Merge = usage.UserUsages[i].MergesCount,
                        Pull = usage.UserUsages[i].PullsCount,
                        Push = usage.UserUsages[i].PushesCount
                    }
                });
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("Usage");
    }
}
