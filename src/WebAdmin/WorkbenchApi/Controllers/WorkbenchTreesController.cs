/*
 * Serves a read-only view of a workbench's directory tree at a given path and changeset. The
 * request is authenticated and the workbench resolved. The optional branch or changeset query
 * parameters are reduced to one changeset id before GetWorkbenchTree builds the response. Unlike
 * the item write endpoints, any existing changeset may be requested, not only a branch head, and
 * with neither parameter the head of the main branch is used.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/trees")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/trees")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchTreesController : ControllerBase
    {
        public WorkbenchTreesController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The catch-all route parameter lets path contain slashes, so a request for trees/src/lib
        /// binds path to 'src/lib'.
        /// </summary>
        [HttpGet("{*path}")]
        [ProducesResponseType(typeof(WorkbenchTreeResponse), StatusCodes.Status200OK)]
        public IActionResult GetTree(
            [FromRoute] string organizationName,
            [FromRoute] Guid? projectGuid,
            [FromRoute] Guid workbenchGuid,
            [FromRoute] string path,
            [FromQuery(Name = "recurse")] bool? recurse,
            [FromQuery(Name = "ignoreCase")] bool? ignoreCase,
            [FromQuery(Name = "branch")] Guid? branch,
            [FromQuery(Name = "changeset")] Guid? changeset)
        {
            try
            {
                // A null organization from binding falls back to the raw route values, then to the
                // empty string used on the route without an organization segment.
                organizationName ??= Request.RouteValues["organizationName"]?.ToString()
                    ?? string.Empty;

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID user = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    methodCall);
                if (user == null)
                {
                    return Unauthorized();
                }

                RepId workbenchRepId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, user, methodCall);
                if (workbenchRepId.Equals(RepId.Invalid))
                {
                    return WorkbenchNotFoundResult.Build(workbenchGuid);
                }

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    user,
                    "workbenches get tree",
                    string.Empty);

                // This check runs after usage tracking, so a request rejected for sending both
                // parameters is still recorded.
                if (changeset.HasValue
                    && branch.HasValue)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Query parameters 'branch' and 'changeset' are mutually exclusive.");
                }

                long changesetId = TryResolveChangesetId(
                    organizationName,
                    workbenchRepId,
                    branch,
                    changeset,
                    user,
                    methodCall,
                    out string errorMessage);

                // -1 is the failure value of TryResolveChangesetId, and errorMessage is set only
                // in that case.
                if (changesetId == -1)
                {
                    return BuildProblemResult.FromNotFoundMessage(errorMessage);
                }

                // Omitted query flags default to false, and a missing path becomes the empty
                // string.
                WorkbenchTreeResponse tree = GetWorkbenchTree.GetTree(
                    organizationName,
                    workbenchRepId,
                    changesetId,
                    path ?? string.Empty,
                    recurse ?? false,
                    ignoreCase ?? false,
                    user,
                    methodCall);

                // A null tree means nothing was found for that path at that changeset. The message
                // quotes the numeric changeset id, not the requested GUID.
                if (tree == null)
                {
                    return BuildProblemResult.FromNotFoundMessage(
                        $"Could not find tree for path '{path}' on changeset '{changesetId}'");
                }

                return new OkObjectResult(tree);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Picks the changeset whose tree is read. An explicit changeset GUID wins, then the head
        /// of the given branch, then the head of the main branch as found by FindMainBranch.
        /// Returns -1 with errorMessage set when a lookup finds nothing. The caller has already
        /// rejected requests carrying both GUIDs.
        /// </summary>
        static long TryResolveChangesetId(
            string organizationName,
            RepId workbenchRepId,
            Guid? branch,
            Guid? changeset,
            SEID user,
            PlasticMethodCall methodCall,
            out string errorMessage)
        {
            errorMessage = null;

            // A changeset found by GUID is used as is; it need not be the head of any branch.
            if (changeset.HasValue)
            {
                ChangesetInfo changesetInfo = ObjectFinder.FindChangeset(
                    organizationName, workbenchRepId, changeset.Value, user, methodCall);

                if (changesetInfo != null)
                {
                    return changesetInfo.ChangesetId;
                }

                errorMessage = $"Could not find workbench changeset '{changeset.Value}'";
                return -1;
            }

            // Note: when no branch is supplied, use the head of the workbench main branch.
            if (!branch.HasValue)
            {
                BranchInfo mainBranch = ObjectFinder.FindMainBranch(
                    organizationName, workbenchRepId, user, methodCall);

                if (mainBranch != null)
                {
                    return mainBranch.Changeset;
                }

                errorMessage = "Could not find workbench main branch";
                return -1;
            }

            BranchInfo branchInfo = ObjectFinder.FindBranch(
                organizationName, workbenchRepId, branch.Value, user, methodCall);

            if (branchInfo != null)
            {
                return branchInfo.Changeset;
            }

            errorMessage = $"Could not find workbench branch '{branch}'";
            return -1;
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
