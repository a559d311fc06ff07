/*
 * Runs workbench creation as a job in two phases. GetParametersString packs the project and
 * request into a compact JSON string when the job is queued. Execute later hands DoExecute to
 * WorkbenchJob.Run together with the cancellation token. DoExecute parses the JSON back with the
 * same key constants, creates the Workbench repository, and links it through TryLink. It deletes
 * the repository again if linking returns false or throws. The keys written and the keys read must
 * stay in step, because a renamed key reads back as null.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.CloudWorkspace;
using Codice.CM.Server.Jobs;
using Codice.CM.Server.VcsAccess;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebAdmin.WorkbenchApi.Controllers.Jobs;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// The queued creation of a workbench. The repository is named "project/name" when the
    /// workbench belongs to a project, and is linked to the requested Git or UVCS repository. The
    /// result is the WorkbenchModel of the new workbench (201).
    /// </summary>
    internal static class CreateWorkbench
    {
        internal static string GetParametersString(
            Guid? projectGuid,
            string projectName,
            CreateWorkbenchRequest request)
        {
            // Absent optional values are written as JSON nulls. VcsType is stored by its enum
            // name, so that Enum.Parse in DoExecute can read it back.
            JObject parameters = new JObject
            {
                [PROJECT_GUID] = projectGuid?.ToString(),
                [PROJECT_NAME] = projectName,
                [NAME] = request.Name,
                [VCS_CONNECTION_ID] = request.VcsConnectionId?.ToString(),
                [VCS_TYPE] = request.VcsType?.ToString(),
                [VCS_REPOSITORY] = request.VcsRepository,
                [VCS_BRANCH] = request.VcsBranch,
                [VCS_TOKEN] = request.VcsToken
            };

            // Formatting.None keeps the whole parameter string on a single line, with no
            // indentation.
            return parameters.ToString(Formatting.None);
        }

        internal static JobResult Execute(
            uint orgId, string parameters, SEID user, CancellationToken ct)
        {
            // The token goes only to WorkbenchJob.Run; DoExecute itself never receives it.
            return WorkbenchJob.Run(() => DoExecute(orgId, parameters, user), ct);
        }

        static JobResult DoExecute(uint orgId, string parametersString, SEID user)
        {
            JObject parameters = JObject.Parse(parametersString);

            Guid? projectGuid = WorkbenchJob.GetGuid(parameters, PROJECT_GUID);
            string projectName = parameters.GetNullableString(PROJECT_NAME);
            string name = parameters.GetNullableString(NAME);
            string vcsRepository = parameters.GetNullableString(VCS_REPOSITORY);
            string vcsTypeString = parameters.GetNullableString(VCS_TYPE);
            // A missing type defaults to Uvcs. Enum.Parse is case-sensitive and throws
            // ArgumentException on an unknown name, which is why the value must round-trip from
            // VcsType.ToString.
            VcsType vcsType = vcsTypeString == null
                ? VcsType.Uvcs
                : Enum.Parse<VcsType>(vcsTypeString);

            IServerRepositoryHandler repositoryHandler =
                (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                    "RepositoryHandler");

            // With project "games" and name "engine", the repository is named "games/engine".
            // Without a project it is named just "engine".
            RepositoryInfo workbenchInfo = repositoryHandler.CreateRepository(
                orgId,
                projectName == null ? name : projectName + "/" + name,
                RepositoryType.Workbench,
                user,
                user,
                CmEnvironment.MachineName);

            try
            {
                // A missing or empty repository skips linking, and the workbench is created
                // unlinked.
                if (!string.IsNullOrEmpty(vcsRepository)
                    && !TryLink(
                        orgId,
                        workbenchInfo.Id,
                        projectGuid,
                        vcsType,
                        vcsRepository,
                        parameters.GetNullableString(VCS_BRANCH),
                        WorkbenchJob.GetGuid(parameters, VCS_CONNECTION_ID),
                        parameters.GetNullableString(VCS_TOKEN),
                        user,
                        out string errorMessage))
                {
                    // A link that reports failure also removes the repository before the job fails
                    // with UNPROCESSABLE and the link's message.
                    DeleteWorkbenchRepository(repositoryHandler, orgId, workbenchInfo.Id, user);

                    return JobResult.BuildFailed(
                        WorkbenchJob.StatusCodes.UNPROCESSABLE, errorMessage);
                }
            }
            catch
            {
                // A workbench that couldn't be linked is removed, so a retry can use its name.
                DeleteWorkbenchRepository(repositoryHandler, orgId, workbenchInfo.Id, user);
                // The bare throw rethrows the original exception with its stack, after the cleanup
                // has run.
                throw;
            }

            // This point is reached only when linking succeeded or was skipped.
            return WorkbenchJob.Succeeded(
                WorkbenchJob.StatusCodes.CREATED,
                FindWorkbenches.FromRepository(orgId, projectGuid, workbenchInfo, user));
        }

        static bool TryLink(
            uint orgId,
            RepId workbenchRepId,
            Guid? projectGuid,
            VcsType vcsType,
            string vcsRepository,
            string vcsBranch,
            Guid? vcsConnectionId,
            string vcsToken,
            SEID user,
            out string errorMessage)
        {
            errorMessage = null;

            // The UVCS path always returns true. Its failures arrive as exceptions, which
            // DoExecute's catch turns into a deleted repository.
            if (vcsType == VcsType.Uvcs)
            {
                LinkUvcs(orgId, workbenchRepId, vcsRepository, vcsBranch, user);
                return true;
            }

            // Without a connection id, Guid.Empty is passed both to the token lookup and to the
            // new Git connection.
            Guid accessId = vcsConnectionId ?? Guid.Empty;

            // When the token can't be obtained, GetGitToken's error message is left in
            // errorMessage for DoExecute to report.
            if (!GetGitToken.TryGet(
                    orgId,
                    projectGuid,
                    new GitConnectionInfo(vcsRepository, null, vcsBranch, null, accessId),
                    vcsToken,
                    out string gitToken,
                    out errorMessage))
            {
                return false;
            }

            WorkbenchJob.GetCloudWorkspaceHandler().CreateGitConnection(
                orgId,
                workbenchRepId,
                vcsRepository,
                vcsBranch,
                gitToken,
                GetGitTokenUser.ForRepositoryUrl(vcsRepository),
                accessId,
                user,
                user,
                CmEnvironment.MachineName);

            return true;
        }

        /// <summary>
        /// Links the workbench root to a branch of a repository of this server (the main branch
        /// when none is given) and records the loaded changeset as the first sync point, which
        /// updates and change listings start from.
        /// </summary>
        static void LinkUvcs(
            uint orgId,
            RepId workbenchRepId,
            string vcsRepository,
            string vcsBranch,
            SEID user)
        {
            RepositoryInfo targetRepInfo =
                GetTargetHandler.GetRepositoryHandler(LOCAL_SERVER).GetRepositoryInfo(vcsRepository);

            // This exception, like the branch check below, propagates into DoExecute's catch,
            // which deletes the new workbench.
            if (targetRepInfo == null)
                throw new CmException("REP_NOT_FOUND", vcsRepository);

            // A null or empty branch falls back to MAIN_BRANCH.
            string branchName = string.IsNullOrEmpty(vcsBranch) ? MAIN_BRANCH : vcsBranch;

            BranchInfo targetBranch = GetTargetHandler.GetBranchHandler(LOCAL_SERVER)
                .GetBranchInfoByName(targetRepInfo.Id, branchName);

            if (targetBranch == null)
                throw new CmException("BR_NOT_FOUND", branchName);

            Guid connectionId = WorkbenchJob.GetCloudWorkspaceHandler().CreateUvcsConnection(
                orgId,
                workbenchRepId,
                vcsRepository,
                "/",
                LOCAL_SERVER,
                targetRepInfo.Id,
                (int)targetBranch.Id,
                UvcsConnectionTargetType.Branch,
                user,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);

            // The connections are read back to find the one just created, because its
            // LoadedChangesetId is needed below.
            UvcsConnectionInfo connection = WorkspaceQueryFactory.Get()
                .GetUvcsConnections(orgId, workbenchRepId)
                .Find(c => c.Id == connectionId);

            IDataQuery dataQuery = DataQueryFactory.Get();

            ChangesetInfo loadedChangeset = dataQuery.FindChangesetByNumber(
                orgId,
                connection.TargetRepId,
                connection.LoadedChangesetId,
                Constants.IMPLICIT_TRANSACTION);

            // The sync point is stored on the head changeset of the workbench's own main branch,
            // not on a changeset in the target repository.
            BranchInfo workbenchMainBranch = dataQuery.GetBranchInfoFromGuid(
                orgId,
                workbenchRepId,
                InternalGuids.MainBranch,
                Constants.IMPLICIT_TRANSACTION);

            // The value stored is the loaded changeset's guid as a string.
            WorkbenchSyncChangesetAttribute.Set(
                orgId,
                workbenchRepId,
                workbenchMainBranch.Changeset,
                loadedChangeset.GUID.ToString());
        }

        static void DeleteWorkbenchRepository(
            IServerRepositoryHandler repositoryHandler,
            uint orgId,
            RepId workbenchRepId,
            SEID user)
        {
            // Deletion errors are logged and swallowed, so they don't replace the failure that
            // triggered the cleanup.
            try
            {
                repositoryHandler.DeleteRepository(
                    orgId, workbenchRepId, user, CmEnvironment.MachineName);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot delete the workbench {0}@{1} after a failed creation: {2}",
                    workbenchRepId, orgId, ex.Message);
            }
        }

        /// <summary>
        /// These names are JSON keys shared by GetParametersString, which writes them, and
        /// DoExecute, which reads them.
        /// </summary>
        const string PROJECT_GUID = "projectGuid";
        const string PROJECT_NAME = "projectName";
        const string NAME = "name";
        const string VCS_CONNECTION_ID = "vcsConnectionId";
        const string VCS_TYPE = "vcsType";
        const string VCS_REPOSITORY = "vcsRepository";
        const string VCS_BRANCH = "vcsBranch";
        const string VCS_TOKEN = "vcsToken";

        // An empty server name stands for this server.
        const string LOCAL_SERVER = "";
        /// <summary>
        /// This branch is used when a UVCS link names no branch.
        /// </summary>
        const string MAIN_BRANCH = "/main";

        /// <summary>
        /// Failed cleanups are logged through the "jobs" logger.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("jobs");
    }
}
