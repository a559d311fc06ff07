/*
 * Lists or looks up workbench repositories and builds their API models, including VCS connection
 * details and a sync status. ForUser and FindByGuid resolve the organization id and run
 * ListWorkbenches or GetWorkbenchByGuid inside AuthenticatedCall.RunForOrganization, while
 * FromRepository is called directly. Every path ends in TryResolveWorkbenchModel, which reads the
 * UVCS or Git connection, the main branch head and two changeset attributes. It then hands off to
 * FillUvcsVcsInfo or FillGitVcsInfo for the connection-specific fields. A workbench with no
 * connection of either kind yields no model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Microsoft.AspNetCore.Mvc;

using Codice;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server.CloudWorkspace;
using Codice.CM.Server;
using Codice.CM.Interfaces;
using SecurityManager;

using Codice.LogWrapper;

using PlasticPipe.Server;

using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class FindWorkbenches
    {
        /// <summary>
        /// offset and limit page the filtered, name-sorted list; the organization id is resolved
        /// before the wrapped call runs.
        /// </summary>
        internal static WorkbenchesResponse ForUser(
            string organization,
            Guid? projectGuid,
            string projectName,
            FindWorkbenchesIncludeType? include,
            int? offset,
            int? limit,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => ListWorkbenches(orgId, projectGuid, projectName,
                    include, offset, limit, user),
                /* isWrite */ false);
        }

        /// <summary>
        /// Returns null when the GUID is unknown, names a non-workbench repository, falls outside
        /// projectName, or has no VCS connection.
        /// </summary>
        internal static WorkbenchModel FindByGuid(
            string organization,
            Guid? projectGuid,
            string projectName,
            Guid workbenchGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => GetWorkbenchByGuid(
                    orgId, projectGuid, projectName, workbenchGuid, user),
                /* isWrite */ false);
        }

        /// <summary>
        /// For callers already inside the organization's call context, such as the creation job.
        /// Null when the workbench has no VCS connection.
        /// </summary>
        internal static WorkbenchModel FromRepository(
            uint orgId,
            Guid? projectGuid,
            RepositoryInfo workbenchInfo,
            SEID user)
        {
            TryResolveWorkbenchModel(orgId, projectGuid, workbenchInfo, user, out WorkbenchModel workbench);
            return workbench;
        }

        static WorkbenchesResponse ListWorkbenches(
            uint orgId,
            Guid? projectGuid,
            string projectName,
            FindWorkbenchesIncludeType? include,
            int? offset,
            int? limit,
            SEID user)
        {
            bool includeAllWorkbenches = include == FindWorkbenchesIncludeType.All;

            List<RepositoryInfo> accessibleWorkbenches = new List<RepositoryInfo>();

            RepositoryInfo[] workbenchList = GetRepositoryHandler().GetRepositoryList(
                orgId,
                RepositoryType.Workbench,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            foreach (RepositoryInfo repositoryInfo in workbenchList)
            {
                // Only include set to All skips this check; with null or any other value, Owner is
                // compared with the caller's SEID by Equals and workbenches owned by anyone else
                // are dropped.
                if (!includeAllWorkbenches && !repositoryInfo.Owner.Equals(user))
                    continue;

                if (RepositoryInfo.IsDeleted(repositoryInfo))
                    continue;

                // A null projectName skips the project check; projectGuid is never used for
                // filtering and is only copied into each model.
                if (projectName != null &&
                    !WorkbenchBelongsToProject.Check(repositoryInfo.Name, projectName))
                    continue;

                accessibleWorkbenches.Add(repositoryInfo);
            }

            // Ordinal sorting by name gives a fixed order across requests, which keeps offset and
            // limit paging consistent; for example, 'B' sorts before 'a'.
            accessibleWorkbenches.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));

            int effectiveOffset = offset ?? 0;
            // A missing limit becomes int.MaxValue, meaning no cap; a missing offset starts at the
            // first workbench.
            int effectiveLimit = limit ?? int.MaxValue;

            // Offset and Limit echo the request's nullable values, not the defaults, and Count is
            // the total after filtering, before paging.
            WorkbenchesResponse response = new WorkbenchesResponse
            {
                Offset = offset,
                Limit = limit,
                Count = accessibleWorkbenches.Count,
                Workbenches = new List<WorkbenchModel>()
            };

            // The page covers the indexes from offset up to offset plus limit. For example, with
            // offset 10 and limit 5, a workbench at index 12 with no VCS connection is skipped and
            // its slot stays empty.
            for (int i = effectiveOffset;
                 i < accessibleWorkbenches.Count && i - effectiveOffset < effectiveLimit;
                 i++)
            {
                // The loop bound compares i minus offset with the limit, not i with offset plus
                // limit, so the default int.MaxValue limit cannot overflow; with offset 10 and no
                // limit, 10 + int.MaxValue would wrap negative and end the loop at once.
                RepositoryInfo repInfo = accessibleWorkbenches[i];

                if (!TryResolveWorkbenchModel(orgId, projectGuid, repInfo, user, out WorkbenchModel model))
                {
                    // A workbench with no VCS connection is left out of this page; Count stays
                    // the same for every page.
                    continue;
                }

                response.Workbenches.Add(model);
            }

            return response;
        }

        static WorkbenchModel GetWorkbenchByGuid(
            uint orgId,
            Guid? projectGuid,
            string projectName,
            Guid workbenchGuid,
            SEID user)
        {
            // The GUID lookup is not limited to workbenches, hence the type check below.
            RepositoryInfo workbenchInfo = GetRepositoryHandler().GetRepositoryInfo(
                orgId,
                workbenchGuid,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            if (workbenchInfo == null)
                return null;

            if (workbenchInfo.Type != RepositoryType.Workbench)
                return null;

            if (projectName != null &&
                !WorkbenchBelongsToProject.Check(workbenchInfo.Name, projectName))
                return null;

            if (!TryResolveWorkbenchModel(orgId, projectGuid, workbenchInfo, user, out WorkbenchModel workbench))
                return null;

            return workbench;
        }

        /// <summary>
        /// Returns false, with a null model, only when the workbench has neither a UVCS nor a Git
        /// connection; otherwise it builds a model.
        /// </summary>
        static bool TryResolveWorkbenchModel(
            uint orgId,
            Guid? projectGuid,
            RepositoryInfo workbenchInfo,
            SEID user,
            [NotNullWhen(true)] out WorkbenchModel workbench)
        {
            workbench = null;

            // Retrieve the VCS connection info
            List<UvcsConnectionInfo> workbenchUvcsConnectionInfos =
                WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, workbenchInfo.Id);

            // Git is queried only when no UVCS connection exists, so a workbench with both is
            // reported as UVCS, and only the first UVCS connection is used.
            GitConnectionInfo workbenchGitConnectionInfo = (workbenchUvcsConnectionInfos.Count == 0) ?
                WorkspaceQueryFactory.Get().GetGitConnection(orgId, workbenchInfo.Id) : null;

            if (workbenchUvcsConnectionInfos.Count == 0 && workbenchGitConnectionInfo == null)
                return false;

            IDataQuery dataQuery = DataQueryFactory.Get();

            // The main branch is found by its fixed internal GUID; its Changeset is the head
            // changeset number used both for the head lookup and for the sync check.
            BranchInfo mainBranchInfo = dataQuery.GetBranchInfoFromGuid(
                orgId,
                workbenchInfo.Id,
                InternalGuids.MainBranch,
                Constants.IMPLICIT_TRANSACTION);

            ChangesetInfo headChangesetInfo = dataQuery.FindChangesetByNumber(
                orgId,
                workbenchInfo.Id,
                mainBranchInfo.Changeset,
                Constants.IMPLICIT_TRANSACTION);

            long cloudChangesetId = mainBranchInfo.Changeset;

            // Syncing needs the sync attribute to exist and equal the main branch head number; for
            // example, an attribute of 42 with head 42 is Syncing, while 41 with head 42 falls
            // through to the verified check.
            bool hasTotalEdhChangesets = WorkbenchSyncChangesetAttribute
                .TryGetCsetId(orgId, workbenchInfo.Id, out long totalEdhChangesets)
                && totalEdhChangesets == cloudChangesetId;

            bool hasVerifiedChangeset = WorkbenchVerifiedChangesetAttribute
                .TryGetChangesetGuid(orgId, workbenchInfo.Id, out Guid verifiedChangesetGuid);

            // Syncing wins over everything. Otherwise Ready needs the verified changeset GUID to
            // match the head changeset's GUID, and every other case, including a missing verified
            // attribute, is PendingChanges.
            WorkbenchModel.WorkbenchStatus status =
                hasTotalEdhChangesets ? WorkbenchModel.WorkbenchStatus.Syncing
                    : hasVerifiedChangeset && verifiedChangesetGuid == headChangesetInfo.GUID
                        ? WorkbenchModel.WorkbenchStatus.Ready
                        : WorkbenchModel.WorkbenchStatus.PendingChanges;

            Guid verifiedChangesetGuidOrEmpty = hasVerifiedChangeset
                ? verifiedChangesetGuid
                : Guid.Empty;

            // Owner is turned from a SEID into a user name, and LastActivityDate is the head
            // changeset's UTC timestamp, so activity tracks the main branch only.
            workbench = new WorkbenchModel
            {
                ProjectGuid = projectGuid,
                WorkbenchGuid = workbenchInfo.GUID,
                WorkbenchName = workbenchInfo.Name,
                Owner = SecurityFactory.GetUser(orgId).GetNameFromSeid(workbenchInfo.Owner),
                HeadChangeset = headChangesetInfo.GUID,
                LastActivityDate = headChangesetInfo.UtcTimeStamp,
                Status = status,
                VerifiedChangeset = verifiedChangesetGuidOrEmpty
            };

            // Null Git info here means the UVCS path was taken, which guarantees at least one UVCS
            // connection for the [0] index.
            if (workbenchGitConnectionInfo == null)
            {
                FillUvcsVcsInfo(orgId, workbench, workbenchInfo, workbenchUvcsConnectionInfos[0], user);
                return true;
            }

            FillGitVcsInfo(workbench, workbenchGitConnectionInfo);
            return true;
        }

        /// <summary>
        /// Copies the stored Git connection onto the model; unlike the UVCS path, it makes no
        /// further lookups, and the loaded commit SHA goes in as text.
        /// </summary>
        static void FillGitVcsInfo(WorkbenchModel workbench, GitConnectionInfo gitConnectionInfo)
        {
            workbench.VcsType = VcsType.Git;
            workbench.VcsConnectionId = gitConnectionInfo.AccessId == Guid.Empty
                ? null
                : gitConnectionInfo.AccessId;
            workbench.VcsRepository = gitConnectionInfo.RepositoryUrl;
            workbench.VcsBranch = gitConnectionInfo.Branch;
            workbench.VcsLoadedChangeset = gitConnectionInfo.LoadedCommitSha;
        }

        /// <summary>
        /// Resolves the UVCS repository name, then the branch name, then the loaded changeset GUID,
        /// and each lookup needs the previous one to succeed. A failed lookup logs a warning,
        /// writes a placeholder into that field and returns, leaving later fields unset. For
        /// example, a missing branch gives a real VcsRepository, the branch placeholder and no
        /// VcsLoadedChangeset.
        /// </summary>
        static void FillUvcsVcsInfo(
            uint orgId,
            WorkbenchModel workbench,
            RepositoryInfo workbenchInfo,
            UvcsConnectionInfo uvcsConnectionInfo,
            SEID user)
        {
            workbench.VcsType = VcsType.Uvcs;

            RepositoryInfo uvcsRepository = GetRepositoryHandler().GetRepositoryInfo(
                orgId,
                uvcsConnectionInfo.TargetRepId,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            if (uvcsRepository == null)
            {
                mLog.WarnFormat(
                    "The UVCS repository {0} for workbench '{1}' cannot be resolved.",
                    uvcsConnectionInfo.TargetRepId,
                    workbenchInfo.GUID);

                workbench.VcsRepository = "<unsolved-uvcs-repository>";
                return;
            }

            workbench.VcsRepository = uvcsRepository.Name;

            BranchInfo uvcsBranch = GetBranchHandler().GetBranchInfo(
                orgId,
                uvcsConnectionInfo.TargetRepId,
                uvcsConnectionInfo.TargetId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            if (uvcsBranch == null)
            {
                mLog.WarnFormat(
                    "The UVCS branch {0} in repository {1} for workbench '{2}' cannot be resolved.",
                    uvcsConnectionInfo.TargetId,
                    uvcsConnectionInfo.TargetRepId,
                    workbenchInfo.GUID);

                workbench.VcsBranch = "<unsolved-uvcs-branch>";
                return;
            }

            workbench.VcsBranch = uvcsBranch.Name;

            // The changeset is found by its numeric LoadedChangesetId and reported by its GUID
            // string, matching how HeadChangeset uses GUIDs.
            ChangesetInfo uvcsChangesetInfo = GetItemHandler().GetChangesetInfo(
                orgId,
                uvcsConnectionInfo.TargetRepId,
                uvcsConnectionInfo.LoadedChangesetId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            if (uvcsChangesetInfo == null)
            {
                mLog.WarnFormat(
                    "The UVCS changeset {0} in repository {1} for workbench '{2}' cannot be resolved.",
                    uvcsConnectionInfo.LoadedChangesetId,
                    uvcsConnectionInfo.TargetRepId,
                    workbenchInfo.GUID);

                workbench.VcsLoadedChangeset = "<unsolved-uvcs-changeset>";
                return;
            }

            workbench.VcsLoadedChangeset = uvcsChangesetInfo.GUID.ToString();
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            // Each handler getter looks up ServiceGarage by name on every call; a service of
            // another type makes the cast throw.
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// Shared logger for the unresolved UVCS warnings.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("web");
    }
}
