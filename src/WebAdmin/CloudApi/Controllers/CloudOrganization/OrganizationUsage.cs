/*
 * Builds organization usage reports for the cloud API from per-repository and per-user usage files
 * and from daily active-organization files. Most methods turn an organization name into its id
 * through IGetOrganizationId, load an OrganizationUsagePerRepository and walk its repository
 * records. The walks share one rule: records whose HasToTrackUsage is false are skipped. Traffic
 * and operation counts are summed for every remaining repository, but sizes and object counts only
 * for repositories with the active status. The per-project report takes a cloud or a Unity branch
 * depending on the organization. The active-organization queries read date-based files located
 * through CloudConfigFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Server.Cloud;

using WebAdmin.WebApi.Controllers;
using WebAdmin.CloudApi.Models.Responses;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Server.Usage;

using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class OrganizationUsage : IOrganizationUsage
    {
        public OrganizationUsage(
            IRepositoriesQuery repositoriesQuery,
            IGetOrganizationId getOrganizationId)
        {
            mRepositoriesQuery = repositoriesQuery;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// Emits one entry per repository that passes three filters: billed (HasToTrackUsage)
        /// unless bIncludeNonBilled is set, active status unless bIncludeNonActive is set, and
        /// repository type when repoType maps to one.
        /// </summary>
        internal static OrganizationUsagePerRepositoryResponse BuildUsagePerRepositoryResponse(
            uint organizationId,
            OrganizationUsagePerRepository orgUsage,
            RepoType repoType,
            bool bIncludeNonBilled,
            bool bIncludeNonActive)
        {
            // The list is sized to the unfiltered repository count, an upper bound on the entries
            // added.
            OrganizationUsagePerRepositoryResponse ret = new()
            {
                OrganizationId = organizationId,
                RepositoryUsages = new List<OrganizationUsagePerRepositoryResponse.RepositoryUsage>(
                    orgUsage.RepositoryUsages.Count)
            };

            // A RepoType with no arm here yields null, which turns the type filter off so every
            // type passes. For example, RepoType.Workspace keeps only records whose type byte is
            // WorkspaceStorage.
            byte? repoTypeFilter = repoType switch
            {
                RepoType.Vcs => (byte)RepositoryType.VCS,
                RepoType.Workspace => (byte)RepositoryType.WorkspaceStorage,
                RepoType.BuildArtifacts => (byte)RepositoryType.BuildArtifacts,
                RepoType.BuildCache => (byte)RepositoryType.BuildCache,
                RepoType.Assets => (byte)RepositoryType.AssetsStorage,
                RepoType.Project => (byte)RepositoryType.Project,
                RepoType.UnityPipeline => (byte)RepositoryType.UnityPipeline,
                RepoType.Workbench => (byte)RepositoryType.Workbench,
                _ => null
            };

            foreach (RepositoryUsage repoUsage in orgUsage.RepositoryUsages)
            {
                if (!bIncludeNonBilled && !repoUsage.HasToTrackUsage)
                    continue;

                // Any status other than 0 counts as non-active here, including values the Status
                // mapping below reports as Active. With bIncludeNonActive false a record with
                // status 3 is dropped; with it true that record appears as Active.
                if (!bIncludeNonActive && repoUsage.Status != ACTIVE_REPOSITORY_STATUS)
                    continue;

                if (repoTypeFilter != null && repoUsage.RepositoryType != (byte)repoTypeFilter)
                    continue;

                // GetProjectId returning Guid.Empty is emitted as a null ProjectId.
                Guid projectId = repoUsage.GetProjectId();

                // Type bytes with no matching RepoType are reported as Vcs, and statuses other
                // than moved or deleted are reported as Active.
                ret.RepositoryUsages.Add(new OrganizationUsagePerRepositoryResponse.RepositoryUsage
                {
                    RepId = repoUsage.RepId.Id,
                    RepModuleId = repoUsage.RepId.DeprecatedModuleId,

                    RepType = repoUsage.RepositoryType switch
                    {
                        (byte)RepositoryType.VCS => RepoType.Vcs,
                        (byte)RepositoryType.WorkspaceStorage => RepoType.Workspace,
                        (byte)RepositoryType.BuildArtifacts => RepoType.BuildArtifacts,
                        (byte)RepositoryType.BuildCache => RepoType.BuildCache,
                        (byte)RepositoryType.AssetsStorage => RepoType.Assets,
                        (byte)RepositoryType.Project => RepoType.Project,
                        (byte)RepositoryType.UnityPipeline => RepoType.UnityPipeline,
                        (byte)RepositoryType.Workbench => RepoType.Workbench,
                        _ => RepoType.Vcs
                    },

                    Status = repoUsage.Status switch
                    {
                        MOVED_REPOSITORY_STATUS => Models.Responses.RepositoryStatus.Moved,
                        DELETED_REPOSITORY_STATUS => Models.Responses.RepositoryStatus.Deleted,
                        _ => Models.Responses.RepositoryStatus.Active
                    },

                    ProjectId = projectId.Equals(Guid.Empty) ? null : projectId,

                    DatabaseSizeInBytes = repoUsage.DatabaseSize,
                    DataSizeInBytes = repoUsage.DataSize,
                    ObjectsCount = repoUsage.ObjectsCount,
                    ChangesetsCount = repoUsage.ChangesetsCount,
                    BranchesCount = repoUsage.BranchesCount,
                    RevisionsCount = repoUsage.RevisionsCount,
                    FilesOver100MBCount = repoUsage.FilesOver100MBCount,
                    CheckinsCount = repoUsage.CheckinsCount,
                    PushesCount = repoUsage.PushesCount,
                    PullsCount = repoUsage.PullsCount,
                    DiffsCount = repoUsage.DiffsCount,
                    MergesCount = repoUsage.MergesCount,
                    BranchExplorersCount = repoUsage.BranchExplorersCount,
                    DeletedChangesetsCount = repoUsage.DeletedChangesetsCount,
                    SentBytes = repoUsage.SentBytes,
                    ReceivedBytes = repoUsage.ReceivedBytes
                });
            }

            return ret;
        }

        /// <summary>
        /// Each part is computed only when its flag is set in fields and is left null otherwise.
        /// With both flags set, per-user and organization-wide usage are both read for the same id.
        /// </summary>
        Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage IOrganizationUsage.Get(
            string organizationName, UsageFields.Values fields)
        {
            uint organizationId = mGetOrganizationId.GetOrganizationId(organizationName);

            return new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage
            {
                OrganizationName = organizationName,
                UsersInfo = fields.HasFlag(UsageFields.Values.UsersInfo) ? GetUsagePerUser(organizationId) : null,
                OrganizationInfo = fields.HasFlag(UsageFields.Values.OrganizationInfo)
                    ? GetGlobalUsage(organizationId) : null
            };
        }

        /// <summary>
        /// Sums the database and data sizes from each organization's summary into one response. An
        /// organization listed twice is counted twice, and an empty list returns the response as
        /// constructed.
        /// </summary>
        Models.Responses.CalculateOrganizationsUsageSummaryResponse IOrganizationUsage.GetSummary(
            List<string> organizations)
        {
            Models.Responses.CalculateOrganizationsUsageSummaryResponse ret =
                new Models.Responses.CalculateOrganizationsUsageSummaryResponse();

            foreach (string organization in organizations)
            {
                var usage = UsagePerRepositoryFile.GetOrganizationSummary(
                    mGetOrganizationId.GetOrganizationId(organization));

                ret.DatabaseSize += usage.DatabaseSize;
                ret.DataSize += usage.DataSize;
            }

            return ret;
        }

        Models.Responses.OrganizationUsageResponse IOrganizationUsage.GroupedByRepo(
            string organization,
            PlasticMethodCall methodCall)
        {
            Models.Responses.OrganizationUsageResponse ret =
                new Models.Responses.OrganizationUsageResponse { OrganizationName = organization };

            OrganizationUsagePerRepository usage = UsagePerRepositoryFile.GetOrganizationUsage(
                mGetOrganizationId.GetOrganizationId(organization));

            // The repository list is keyed by id so each usage record can be matched to a name;
            // ToDictionary throws if two entries share an id.
            var repos = mRepositoriesQuery.GetAllRepositoryInfo(
                organization,
                RepositoryType.Unknown,
                methodCall).ToDictionary(r => r.Id);

            foreach (RepositoryUsage repositoryUsage in usage.RepositoryUsages)
            {
                if (!repositoryUsage.HasToTrackUsage)
                    continue;

                // Ignore repos in not existing state
                if (repositoryUsage.Status != ACTIVE_REPOSITORY_STATUS)
                    continue;

                // Usage records with no matching repository from the query are left out of both
                // the list and Total.
                if (!repos.TryGetValue(repositoryUsage.RepId, out RepositoryInfo repInfo))
                {
                    continue;
                }

                // Size here is StorageBytes, unlike the database and data sizes used by the other
                // reports. Total is the sum over the listed repositories only.
                ulong repoSize = repositoryUsage.StorageBytes;

                ret.Repositories.Add(new Models.Responses.OrganizationUsageResponse.Repository
                {
                    Name = repInfo.Name,
                    Size = repoSize
                });

                ret.Total += repoSize;
            }

            return ret;
        }

        WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject IOrganizationUsage.GetUsagePerProject(
            string organizationName)
        {
            uint organizationId = mGetOrganizationId.GetOrganizationId(
                organizationName);

            // The organization-level figures start from the repositories' database size and from
            // traffic not tied to any repository. The branch below then adds repository figures
            // either to that total or to per-project entries.
            OrganizationUsagePerRepository usage = UsagePerRepositoryFile.GetOrganizationUsage(
                organizationId);

            WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject organizationUsagePerProject =
                new WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject
                {
                    OrganizationName = organizationName,
                    OrganizationUsage = new WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject.UsageData
                    {
                        DatabaseSizeInBytes = usage.RepositoriesDatabaseSize,
                        SentBytes = usage.NoRepositoryRelatedSentBytes,
                        ReceivedBytes = usage.NoRepositoryRelatedReceivedBytes
                    },
                    ProjectUsages = new Dictionary<Guid, WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject.UsageData>()
                };

            // Non-Unity organizations fold every tracked repository into OrganizationUsage and
            // leave ProjectUsages empty. Unity organizations keep OrganizationUsage at the
            // starting figures and group repositories by project id.
            if (!Organizations.IsUnity(organizationId))
                return GetUsagePerProjectForCloudOrg(organizationUsagePerProject, usage);

            return GetUsagePerProjectForUnityOrg(organizationUsagePerProject, usage);
        }

        OrganizationUsagePerRepositoryResponse IOrganizationUsage.GetUsagePerRepository(
            uint organizationId,
            RepoType repoType,
            bool bIncludeNonBilled,
            bool bIncludeNonActive)
        {
            // Takes the id directly, so no name lookup happens here.
            OrganizationUsagePerRepository orgUsage = UsagePerRepositoryFile.GetOrganizationUsage(organizationId);

            return BuildUsagePerRepositoryResponse(organizationId, orgUsage, repoType, bIncludeNonBilled, bIncludeNonActive);
        }

        Models.Responses.ActiveOrganizationIdsResponse IOrganizationUsage.GetActiveOrganizationIds(DateTime date)
        {
            // date is compared with midnight of the current UTC day, so any later instant returns
            // null. For example, a date of today 10:00 is rejected, while today 00:00 or any
            // earlier date goes on to the file read.
            DateTime todayUtcDate = DateTime.UtcNow.Date;
            if (date > todayUtcDate)
                return null;

            List<uint> activeOrganizationIds = ActiveOrganizationsFile.ReadActiveOrganizations(
                CloudConfigFolder.GetActiveOrganizationsFilePathForDate(date, false));
            // A null list from ReadActiveOrganizations becomes a null response.
            if (activeOrganizationIds == null)
                return null;

            return new Models.Responses.ActiveOrganizationIdsResponse
            {
                OrganizationIds = activeOrganizationIds
            };
        }

        List<uint> IOrganizationUsage.GetActiveOrganizationsTodaySince(TimeSpan time)
        {
            // time is an offset into the current UTC day and must lie in [0, 24h); since is
            // today's UTC midnight plus that offset. For example, at 14:30 UTC an offset of 09:00
            // gives since = today 09:00 and reads today's file. An offset of 16:00 falls after now
            // and returns null.
            if (time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
                return null;

            DateTime utcNow = DateTime.UtcNow;
            DateTime since = utcNow.Date + time;
            if (since > utcNow)
                return null;

            List<uint> activeOrganizationIds = ActiveOrganizationsFile.ReadActiveOrganizations(
                CloudConfigFolder.GetActiveOrganizationsFilePathForDate(since, false));
            if (activeOrganizationIds == null)
                return null;

            // The file containing the relation between the latest date and the organizations
            // only contains the ids of the organizations that have been active during that day.
            // A organization whose id is in the file might not have had any activity after
            // 'time' (in UTC). We need to filter out such organizations from the obtained list.
            var activeOrganizationsTodaySince = activeOrganizationIds.Where(
                orgId => UsagePerRepositoryFile.HasChangedSince(orgId, since)
            ).ToList();

            return activeOrganizationsTodaySince;
        }

        /// <summary>
        /// Checks the file path for the given date. When no file exists there at the time of the
        /// check, filePath is null and the result is false.
        /// </summary>
        bool IOrganizationUsage.TryGetOrganizationsUsageSnapshotFilePath(DateTime date, out string? filePath)
        {
            string filePathToCheck = CloudConfigFolder.GetActiveOrganizationsUsageFilePathForDate(date, false);

            filePath = File.Exists(filePathToCheck)
                ? filePathToCheck
                : null;

            return filePath != null;
        }

        /// <summary>
        /// Network starts from traffic not tied to a repository, with Inbound from received bytes
        /// and Outbound from sent bytes. Metadata size starts from RepositoriesDatabaseSize, and
        /// each active repository's DatabaseSize is added to it. For example, 100 non-repository
        /// received bytes plus tracked repositories receiving 40 and 60 give Inbound 200, whatever
        /// those repositories' status.
        /// </summary>
        static Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationUsageInfo
            GetGlobalUsage(uint organizationId)
        {
            var usage = UsagePerRepositoryFile.GetOrganizationUsage(organizationId);

            var ret = new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationUsageInfo
            {
                Network = new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.NetworkTraffic
                {
                    Inbound = usage.NoRepositoryRelatedReceivedBytes,
                    Outbound = usage.NoRepositoryRelatedSentBytes
                },
                ObjectsCount = new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.ObjectsCount(),
                OperationsCount = new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.OperationsCount(),
                Size = new Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.OrganizationSize
                {
                    Metadata = usage.RepositoriesDatabaseSize
                }
            };

            foreach (var repoUsage in usage.RepositoryUsages)
            {
                if (!repoUsage.HasToTrackUsage)
                    continue;

                ret.Network.Inbound += repoUsage.ReceivedBytes;
                ret.Network.Outbound += repoUsage.SentBytes;

                ret.OperationsCount.BranchExplorer += repoUsage.BranchExplorersCount;
                ret.OperationsCount.Checkin += repoUsage.CheckinsCount;
                ret.OperationsCount.DeleteChangeset += repoUsage.DeletedChangesetsCount;
                ret.OperationsCount.Diff += repoUsage.DiffsCount;
                ret.OperationsCount.Merge += repoUsage.MergesCount;
                ret.OperationsCount.Pull += repoUsage.PullsCount;
                ret.OperationsCount.Push += repoUsage.PushesCount;

                // Moved or deleted repositories still count toward the traffic and operations
                // above, but not toward object counts or sizes.
                if (repoUsage.Status != ACTIVE_REPOSITORY_STATUS)
                    continue;

                ret.ObjectsCount.Branches += repoUsage.BranchesCount;
                ret.ObjectsCount.Changesets += repoUsage.ChangesetsCount;
                ret.ObjectsCount.FilesOver100Mb += repoUsage.FilesOver100MBCount;
                ret.ObjectsCount.Revisions += repoUsage.RevisionsCount;

                ret.Size.Data += repoUsage.DataSize;
                ret.Size.Metadata += repoUsage.DatabaseSize;
            }

            return ret;
        }

        /// <summary>
        /// Users and UserUsages are parallel lists read by the same index, so UserUsages must have
        /// at least as many entries as Users. The email at position i is paired with the usage at
        /// position i. Every user is included, with no tracking or status filter.
        /// </summary>
        static List<Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo>
            GetUsagePerUser(uint organizationId)
        {
            OrganizationUsagePerUser organizationUsage = UsagePerUserFile.GetOrganizationUsage(organizationId);

            List<Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo> ret =
                new List<Models.Responses.CalculateOrganizationsUsageResponse.OrganizationUsage.UserInfo>(organizationUsage.Users.Count);

            for (int i = 0; i < organizationUsage.Users.Count; i++)
            {
                var userInfo = new Models.Responses
                                         .CalculateOrganizationsUsageResponse
                                         .OrganizationUsage
                                         .UserInfo
                {
                    Email = organizationUsage.Users[i],
                    Network = new Models.Responses
                                        .CalculateOrganizationsUsageResponse
                                        .OrganizationUsage
                                        .NetworkTraffic
                    {
                        Inbound = organizationUsage.UserUsages[i].ReceivedBytes,
                        Outbound = organizationUsage.UserUsages[i].SentBytes
                    },
                    OperationsCount = new Models.Responses
                                                .CalculateOrganizationsUsageResponse
                                                .OrganizationUsage
                                                .OperationsCount
                    {
                        BranchExplorer = organizationUsage.UserUsages[i].BranchExplorersCount,
                        Checkin = organizationUsage.UserUsages[i].CheckinsCount,
                        DeleteChangeset = organizationUsage.UserUsages[i].DeletedChangesetsCount,
                        Diff = organizationUsage.UserUsages[i].DiffsCount,
                        Merge = organizationUsage.UserUsages[i].MergesCount,
                        Pull = organizationUsage.UserUsages[i].PullsCount,
                        Push = organizationUsage.UserUsages[i].PushesCount
                    }
                };

                ret.Add(userInfo);
            }

            return ret;
        }

        /// <summary>
        /// Adds each tracked repository's traffic and operation counts, plus sizes and object
        /// counts for active ones, into baseData.OrganizationUsage. It changes the passed object
        /// and returns that same object.
        /// </summary>
        WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject GetUsagePerProjectForCloudOrg(
            WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject baseData,
            OrganizationUsagePerRepository usage)
        {
            foreach (RepositoryUsage repoUsage in usage.RepositoryUsages)
            {
                if (!repoUsage.HasToTrackUsage)
                    continue;

                baseData.OrganizationUsage.SentBytes += repoUsage.SentBytes;
                baseData.OrganizationUsage.ReceivedBytes += repoUsage.ReceivedBytes;
                baseData.OrganizationUsage.CheckinsCount += repoUsage.CheckinsCount;
                baseData.OrganizationUsage.PushesCount += repoUsage.PushesCount;
                baseData.OrganizationUsage.PullsCount += repoUsage.PullsCount;
                baseData.OrganizationUsage.DiffsCount += repoUsage.DiffsCount;
                baseData.OrganizationUsage.MergesCount += repoUsage.MergesCount;
                baseData.OrganizationUsage.BranchExplorersCount += repoUsage.BranchExplorersCount;
                baseData.OrganizationUsage.DeletedChangesetsCount += repoUsage.DeletedChangesetsCount;

                if (repoUsage.Status != ACTIVE_REPOSITORY_STATUS)
                    continue;

                baseData.OrganizationUsage.DatabaseSizeInBytes += repoUsage.DatabaseSize;
                baseData.OrganizationUsage.DataSizeInBytes += repoUsage.DataSize;
                baseData.OrganizationUsage.ObjectsCount += repoUsage.ObjectsCount;
                baseData.OrganizationUsage.ChangesetsCount += repoUsage.ChangesetsCount;
                baseData.OrganizationUsage.BranchesCount += repoUsage.BranchesCount;
                baseData.OrganizationUsage.RevisionsCount += repoUsage.RevisionsCount;
                baseData.OrganizationUsage.FilesOver100MBCount += repoUsage.FilesOver100MBCount;
            }

            return baseData;
        }

        /// <summary>
        /// Groups tracked repositories by project id, adding a new UsageData entry the first time
        /// an id is seen. Repositories without a project all land under the Guid.Empty key. The
        /// same traffic-versus-size rule as the cloud branch applies to each project.
        /// </summary>
        static WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject GetUsagePerProjectForUnityOrg(
            WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject baseData,
            OrganizationUsagePerRepository usage)
        {
            foreach (RepositoryUsage repoUsage in usage.RepositoryUsages)
            {
                if (!repoUsage.HasToTrackUsage)
                    continue;

                var projectId = repoUsage.GetProjectId();

                WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject.UsageData projectUsage;
                if (!baseData.ProjectUsages.TryGetValue(projectId, out projectUsage))
                {
                    projectUsage = new WebAdmin.CloudApi.Models.Responses.OrganizationUsagePerProject.UsageData();
                    projectUsage.ProjectId = projectId;
                    baseData.ProjectUsages.Add(projectId, projectUsage);
                }

                projectUsage.SentBytes += repoUsage.SentBytes;
                projectUsage.ReceivedBytes += repoUsage.ReceivedBytes;
                projectUsage.CheckinsCount += repoUsage.CheckinsCount;
                projectUsage.PushesCount += repoUsage.PushesCount;
                projectUsage.PullsCount += repoUsage.PullsCount;
                projectUsage.DiffsCount += repoUsage.DiffsCount;
                projectUsage.MergesCount += repoUsage.MergesCount;
                projectUsage.BranchExplorersCount += repoUsage.BranchExplorersCount;
                projectUsage.DeletedChangesetsCount += repoUsage.DeletedChangesetsCount;

                if (repoUsage.Status != ACTIVE_REPOSITORY_STATUS)
                    continue;

                projectUsage.DatabaseSizeInBytes += repoUsage.DatabaseSize;
                projectUsage.DataSizeInBytes += repoUsage.DataSize;
                projectUsage.ObjectsCount += repoUsage.ObjectsCount;
                projectUsage.ChangesetsCount += repoUsage.ChangesetsCount;
                projectUsage.BranchesCount += repoUsage.BranchesCount;
                projectUsage.RevisionsCount += repoUsage.RevisionsCount;
                projectUsage.FilesOver100MBCount += repoUsage.FilesOver100MBCount;
            }

            return baseData;
        }

        /// <summary>
        /// mRepositoriesQuery is used only to resolve repository names in GroupedByRepo.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Status bytes of repository usage records. Only the active value passes the active-only
        /// filters; moved and deleted are used only by the response status mapping.
        /// </summary>
        const byte ACTIVE_REPOSITORY_STATUS = 0;
        const byte MOVED_REPOSITORY_STATUS = 1;
        const byte DELETED_REPOSITORY_STATUS = 2;
    }
}
