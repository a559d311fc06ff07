/*
 * Runs one queued update job the same way the publish job does: the request is stored as compact
 * JSON, read back inside WorkbenchJob.Run, and the Git or UVCS pull is chosen by whether the
 * workbench has a Git connection. The requested conflict resolution travels as the enum's name,
 * and GetResolution maps it onto a WorkbenchMergeResolution. For a non-empty pull,
 * GetHeadChangesetGuid queries the data layer again to report the head changeset by GUID.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Jobs;
using Codice.CM.Server.VcsAccess;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers.Jobs.Workbench
{
    /// <summary>
    /// The queued update of a workbench: the changes of its linked Git repository or, without one,
    /// of its first UVCS connection are pulled and merged into the workbench. The result is an
    /// UpdateChangesResponse, or no result (204) when there was nothing to pull.
    /// </summary>
    internal static class UpdateWorkbench
    {
        internal static string GetParametersString(
            Guid? projectGuid,
            RepId workbenchRepId,
            string vcsToken,
            UpdateChangesRequest.ResolutionType? resolution,
            bool bDiscardPendingPublish)
        {
            // The resolution is stored as its enum name, e.g. "KeepVcsChanges", which
            // GetResolution parses back; it is null when no resolution was requested.
            JObject parameters = new JObject
            {
                [PROJECT_GUID] = projectGuid?.ToString(),
                [WorkbenchJob.WORKBENCH_REP_ID] = workbenchRepId.ToString(),
                [VCS_TOKEN] = vcsToken,
                [RESOLUTION] = resolution?.ToString(),
                [DISCARD_PENDING_PUBLISH] = bDiscardPendingPublish
            };

            return parameters.ToString(Formatting.None);
        }

        internal static JobResult Execute(
            uint orgId, string parameters, SEID user, CancellationToken ct)
        {
            return WorkbenchJob.Run(() => DoExecute(orgId, parameters, user, ct), ct);
        }

        static JobResult DoExecute(
            uint orgId, string parametersString, SEID user, CancellationToken ct)
        {
            JObject parameters = JObject.Parse(parametersString);

            RepId repId = WorkbenchJob.GetWorkbenchRepId(parameters);
            // An unknown resolution name makes Enum.Parse throw, which Run turns into a failed job
            // before any pull starts.
            WorkbenchMergeResolution resolution =
                GetResolution(parameters.GetNullableString(RESOLUTION));
            // Absent or null means pending publishes are kept.
            bool bDiscardPendingPublish =
                parameters.Value<bool?>(DISCARD_PENDING_PUBLISH) ?? false;

            IServerCloudWorkspaceHandler handler = WorkbenchJob.GetCloudWorkspaceHandler();

            GitConnectionInfo gitConnection =
                WorkspaceQueryFactory.Get().GetGitConnection(orgId, repId);

            PullResult result;

            if (gitConnection == null)
            {
                result = handler.PullUvcsChanges(
                    orgId,
                    repId,
                    resolution,
                    bDiscardPendingPublish,
                    user,
                    CmEnvironment.MachineName,
                    ct);
            }
            else
            {
                // The request token is read under "vcsToken", not under the "token" key the
                // publish job uses; a failed token lookup ends the job with 422.
                if (!WorkbenchJob.TryGetGitToken(
                        orgId,
                        WorkbenchJob.GetGuid(parameters, PROJECT_GUID),
                        gitConnection,
                        parameters.GetNullableString(VCS_TOKEN),
                        out string gitToken,
                        out string errorMessage))
                {
                    return JobResult.BuildFailed(
                        WorkbenchJob.StatusCodes.UNPROCESSABLE, errorMessage);
                }

                result = handler.PullGitChanges(
                    orgId,
                    repId,
                    gitToken,
                    GetGitTokenUser.ForRepositoryUrl(gitConnection.RepositoryUrl),
                    resolution,
                    bDiscardPendingPublish,
                    user,
                    CmEnvironment.MachineName,
                    ct);
            }

            // Nothing pulled means there is no head to report, so no data-layer query is made.
            if (result.IsEmpty)
                return WorkbenchJob.Succeeded(WorkbenchJob.StatusCodes.NO_CONTENT, null);

            return WorkbenchJob.Succeeded(
                WorkbenchJob.StatusCodes.OK,
                new UpdateChangesResponse
                {
                    HeadChangeset = GetHeadChangesetGuid(orgId, repId, result),
                    VcsLoadedChangeset = result.VcsLoadedChangeset
                });
        }

        /// <summary>
        /// A pull with changes reports the changeset it created; without changes the head is the
        /// one of the main branch.
        /// </summary>
        static Guid GetHeadChangesetGuid(uint orgId, RepId repId, PullResult result)
        {
            IDataQuery dataQuery = DataQueryFactory.Get();

            // With changes, the pull's own changeset is the head; otherwise the main branch's
            // current changeset is. For example, a non-empty result whose HasChanges is false
            // reports the changeset the main branch already pointed at.
            long headChangesetId = result.HasChanges
                ? result.ChangesetId
                : dataQuery.GetBranchInfoFromGuid(
                    orgId, repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION)
                        .Changeset;

            // The changeset id is turned into its GUID, which is what the response carries.
            return dataQuery.FindChangesetByNumber(
                orgId, repId, headChangesetId, Constants.IMPLICIT_TRANSACTION).GUID;
        }

        /// <summary>
        /// Keeping the VCS changes keeps the pulled (source) side of the merge; keeping the
        /// workbench changes keeps the workbench (destination). No choice fails on conflicts.
        /// </summary>
        static WorkbenchMergeResolution GetResolution(string resolution)
        {
            // A job queued without a resolution fails on conflicts rather than picking a side.
            if (resolution == null)
                return WorkbenchMergeResolution.Fail;

            switch (Enum.Parse<UpdateChangesRequest.ResolutionType>(resolution))
            {
                case UpdateChangesRequest.ResolutionType.KeepVcsChanges:
                    return WorkbenchMergeResolution.KeepSource;
                case UpdateChangesRequest.ResolutionType.KeepWorkbenchChanges:
                    return WorkbenchMergeResolution.KeepDestination;
                // Reached by enum values that have no case, such as a numeric string like "7",
                // which Enum.Parse accepts without a matching member.
                default:
                    return WorkbenchMergeResolution.Fail;
            }
        }

        const string PROJECT_GUID = "projectGuid";
        /// <summary>
        /// These keys must stay as they are for jobs already queued with them.
        /// </summary>
        const string VCS_TOKEN = "vcsToken";
        const string RESOLUTION = "resolution";
        const string DISCARD_PENDING_PUBLISH = "discardPendingPublish";
    }
}
