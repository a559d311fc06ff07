/*
 * Runs one queued publish job. GetParametersString turns the request into compact JSON when the
 * job is queued, and Execute later hands that same string to DoExecute inside WorkbenchJob.Run, so
 * any exception becomes a failed JobResult while a requested cancellation still propagates.
 * DoExecute chooses the Git or the UVCS publish by whether a Git connection is found for the
 * workbench, then maps the PublishResult onto a 204 or a 200 result.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Jobs;
using Codice.CM.Server.VcsAccess;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers.Jobs.Workbench
{
    /// <summary>
    /// The queued publish of a workbench: its pending changes go to the linked Git repository or,
    /// without one, to the first UVCS connection. The result is a PublishChangesResponse, or no
    /// result (204) when there was nothing to publish.
    /// </summary>
    internal static class PublishWorkbench
    {
        internal static string GetParametersString(
            Guid? projectGuid,
            RepId workbenchRepId,
            string token,
            string comment,
            bool bPublishOnBranch,
            string branchName)
        {
            // Keys come from the constants at the end of the class, the same ones DoExecute reads
            // back; a null projectGuid is stored as a JSON null.
            JObject parameters = new JObject
            {
                [PROJECT_GUID] = projectGuid?.ToString(),
                [WorkbenchJob.WORKBENCH_REP_ID] = workbenchRepId.ToString(),
                [TOKEN] = token,
                [COMMENT] = comment,
                [PUBLISH_ON_BRANCH] = bPublishOnBranch,
                [BRANCH_NAME] = branchName
            };

            return parameters.ToString(Formatting.None);
        }

        internal static JobResult Execute(
            uint orgId, string parameters, SEID user, CancellationToken ct)
        {
            // A missing or unparsable workbench rep id, a malformed project guid or a handler
            // failure all throw inside DoExecute and come back as a failed result instead of
            // escaping the queue.
            return WorkbenchJob.Run(() => DoExecute(orgId, parameters, user, ct), ct);
        }

        static JobResult DoExecute(
            uint orgId, string parametersString, SEID user, CancellationToken ct)
        {
            JObject parameters = JObject.Parse(parametersString);

            RepId repId = WorkbenchJob.GetWorkbenchRepId(parameters);
            string comment = parameters.GetNullableString(COMMENT);
            // A missing or null flag reads as false, so publishing on a branch has to be asked for
            // explicitly.
            bool bPublishOnBranch = parameters.Value<bool?>(PUBLISH_ON_BRANCH) ?? false;
            string branchName = parameters.GetNullableString(BRANCH_NAME);

            IServerCloudWorkspaceHandler handler = WorkbenchJob.GetCloudWorkspaceHandler();

            // This lookup alone decides the path: null means the workbench has no Git link, and
            // the UVCS publish runs.
            GitConnectionInfo gitConnection =
                WorkspaceQueryFactory.Get().GetGitConnection(orgId, repId);

            PublishResult result;

            if (gitConnection == null)
            {
                result = handler.PublishUvcsChanges(
                    orgId,
                    repId,
                    comment,
                    bPublishOnBranch,
                    branchName,
                    user,
                    CmEnvironment.MachineName,
                    ct);
            }
            else
            {
                // A non-empty token from the request is tried before the one stored with the
                // connection; when no token can be had, the job fails with 422 and nothing is
                // published.
                if (!WorkbenchJob.TryGetGitToken(
                        orgId,
                        WorkbenchJob.GetGuid(parameters, PROJECT_GUID),
                        gitConnection,
                        parameters.GetNullableString(TOKEN),
                        out string gitToken,
                        out string errorMessage))
                {
                    return JobResult.BuildFailed(
                        WorkbenchJob.StatusCodes.UNPROCESSABLE, errorMessage);
                }

                result = handler.PublishGitChanges(
                    orgId,
                    repId,
                    gitToken,
                    GetGitTokenUser.ForRepositoryUrl(gitConnection.RepositoryUrl),
                    comment,
                    bPublishOnBranch,
                    branchName,
                    user,
                    CmEnvironment.MachineName,
                    ct);
            }

            // An empty result stores no payload at all, since Succeeded skips serialization for
            // null.
            if (result.IsEmpty)
                return WorkbenchJob.Succeeded(WorkbenchJob.StatusCodes.NO_CONTENT, null);

            return WorkbenchJob.Succeeded(
                WorkbenchJob.StatusCodes.OK,
                new PublishChangesResponse
                {
                    Changeset = result.NewChangeset,
                    BranchName = result.Subbranch
                });
        }

        /// <summary>
        /// Renaming a key would leave parameter strings already waiting in the queue unreadable by
        /// DoExecute.
        /// </summary>
        const string PROJECT_GUID = "projectGuid";
        const string TOKEN = "token";
        const string COMMENT = "comment";
        const string PUBLISH_ON_BRANCH = "publishOnBranch";
        const string BRANCH_NAME = "branchName";
    }
}
