/*
 * Serves create, list, get, delete and promote requests for the branches of one workbench,
 * reachable through a short route or through an organization-and-project route. Every action runs
 * the same prefix: read the per-request PlasticMethodCall from the HttpContext, authenticate to
 * get a SEID (null means 401), then resolve the workbench to a repository id (RepId.Invalid means
 * 404). Only after these steps does an action record a feature-use event and call its operation
 * helper. Exceptions become problem responses through BuildProblemResult, and promote first maps
 * two known server error keys to 404 and 409.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Both routes share the workbenchGuid segment; on the shorter one organizationName and
    /// projectGuid are not in the path, so projectGuid binds as null there.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/branches")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/branches")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchBranchesController : ControllerBase
    {
        /// <summary>
        /// Injected through the constructor, shared by every action and never reassigned
        /// afterwards.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;

        public WorkbenchBranchesController(IAuthenticateRequest authenticateRequest)
        {
            this.mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Create a workbench branch.
        /// </summary>
        [HttpPost]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status201Created, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult CreateBranch(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] CreateWorkbenchBranchRequest request = null)
        {
            // Authentication sits inside the try as well, so its failures also come back as
            // problem responses.
            try
            {
                // On the short route there is no organization segment, so a null name is replaced
                // with an empty one before it reaches authentication and the lookups.
                organizationName ??= string.Empty;

                // The method call stored for this request is fetched once and passed along to
                // every helper called below.
                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                // A null SEID means the caller could not be authenticated for this organization,
                // and nothing else runs.
                Codice.CM.Common.SEID seid = mAuthenticateRequest
                    .Authenticate(HttpContext, organizationName, plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                // Resolves the workbench to its repository; projectGuid is null when the short
                // route was used.
                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                // An unknown workbench is answered with 404 before the request body is looked at.
                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // The event is recorded before the name and changeset checks, so requests rejected
                // below are still counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "create workbench branch",
                    string.Empty);

                // A missing body or an empty name skips the name checks, and CreateBranch then
                // receives a null name.
                if (!string.IsNullOrEmpty(request?.Name))
                {
                    // '/' is rejected first with its own message asking for the short name instead
                    // of a branch path.
                    if (request.Name.Contains('/'))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "Name cannot contain the '/' " +
                            "character. Provide the branch's short name, not a full branch path.");
                    }

                    // Then any character from the server's set of characters forbidden in object
                    // names is rejected.
                    if (request.Name.IndexOfAny(
                        Codice.CM.Common.InvalidChars.ForObjectsNames) != -1)
                    {
                        // The message lists the whole forbidden set joined by commas; for example
                        // a set of the characters a and b is shown as "a,b".
                        return BuildProblemResult.FromBadRequestMessage(
                            "Name cannot contain any of the following characters: "
                            + string.Join(
                                ',',
                                Codice.CM.Common.InvalidChars.ForObjectsNames));
                    }
                }

                // Stays null when no base changeset is requested, and CreateBranch receives null
                // in that case.
                Codice.CM.Common.ChangesetInfo changesetInfo = null;

                // Guid.Empty is treated the same as omitting the changeset.
                if (request != null && request.Changeset.HasValue &&
                    request.Changeset.Value != Guid.Empty)
                {
                    // Looks the changeset guid up in the resolved repository.
                    changesetInfo = GetChangesetInfo.Get(
                        organizationName,
                        repId,
                        request.Changeset.Value,
                        seid,
                        plasticMethodCall);

                    // An unknown changeset is reported as 400, not 404, because the value came
                    // from the request body.
                    if (changesetInfo == null)
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "Changeset '" + request.Changeset.Value + "' doesn't exist.");
                    }
                }

                // Fully qualified because this action is itself named CreateBranch, and the bare
                // name inside the class would refer to the method instead of the helper class.
                WorkbenchBranchModel result = WebAdmin.WorkbenchApi.Controllers.CreateBranch.Create(
                    organizationName,
                    repId,
                    request?.Name,
                    changesetInfo,
                    seid,
                    plasticMethodCall);

                // Answers 201 with the new branch as the body; no Location header is set.
                return StatusCode(StatusCodes.Status201Created, result);
            }
            catch (Exception ex)
            {
                // Any failure, from authentication through creation, becomes a problem response
                // built from the exception.
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// List the workbench branches.
        /// </summary>
        [HttpGet]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(WorkbenchBranchesResponse))]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListBranches(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest
                    .Authenticate(HttpContext, organizationName, plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "list workbench branches",
                    string.Empty);

                // The branches found by FindBranches are returned as the 200 body as they are.
                return Ok(FindBranches.List(
                    organizationName, repId, seid, plasticMethodCall));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Get a branch by guid.
        /// </summary>
        [HttpGet("{branchGuid:guid}")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult GetBranch(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest
                    .Authenticate(HttpContext, organizationName, plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // Here the event is recorded before the branch lookup, so requests for unknown
                // branches are counted too.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "get workbench branch",
                    string.Empty);

                // A null result means the guid did not resolve to a branch in this repository,
                // answered with the shared branch 404.
                WorkbenchBranchModel result = FindBranches.Get(
                    organizationName, repId, branchGuid, seid, plasticMethodCall);

                return result == null
                    ? BuildBranchNotFoundResult(branchGuid)
                    : Ok(result);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Delete a branch by guid.
        /// </summary>
        [HttpDelete("{branchGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteBranch(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest
                    .Authenticate(HttpContext, organizationName, plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // The branch guid is turned into the numeric branch id the delete helper needs; an
                // unknown guid is answered with 404 before the event is recorded.
                if (!FindBranches.TryGetId(
                    organizationName, repId, branchGuid, seid, plasticMethodCall, out long branchId))
                    return BuildBranchNotFoundResult(branchGuid);

                // Tracking happens only after the branch resolves, so 404s for unknown branches
                // are not counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "delete workbench branch",
                    string.Empty);

                // Fully qualified for the same reason as in CreateBranch, since this action is
                // named DeleteBranch.
                WebAdmin.WorkbenchApi.Controllers.DeleteBranch.Delete(
                    organizationName, repId, branchId, seid, plasticMethodCall);

                // 204 with no body once the helper returns without throwing.
                return NoContent();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Promote a branch.
        /// </summary>
        [HttpPost("{branchGuid:guid}/promote")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        public IActionResult PromoteBranch(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest
                    .Authenticate(HttpContext, organizationName, plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // Same guid-to-id resolution as delete; the numeric id is what the promote helper
                // takes.
                if (!FindBranches.TryGetId(
                    organizationName, repId, branchGuid, seid, plasticMethodCall, out long branchId))
                    return BuildBranchNotFoundResult(branchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "promote workbench branch",
                    string.Empty);

                // Fully qualified because this action is named PromoteBranch; the promoted branch
                // it returns is sent as the 200 body.
                WorkbenchBranchModel result = WebAdmin.WorkbenchApi.Controllers.PromoteBranch.Promote(
                    organizationName, repId, branchId, seid, plasticMethodCall);

                return Ok(result);
            }
            catch (Codice.CM.Common.CmException ex)
            {
                // This catch must stay before catch (Exception), as the compiler requires the more
                // specific type first; a server error with this key becomes 404 carrying the
                // server's message.
                if (ex.KeyMessage == "BR_NOT_FOUND")
                    return BuildProblemResult.FromNotFoundMessage(ex.Message);

                // A promote conflict becomes 409, and the key itself is placed in Type so clients
                // can tell this problem apart from others.
                if (ex.KeyMessage == "BRANCH_PROMOTE_CONFLICT")
                {
                    return BuildProblemResult.BuildFromProblemDetails(
                        new ProblemDetails
                        {
                            Status = StatusCodes.Status409Conflict,
                            Detail = ex.Message,
                            Title = "Promote conflict",
                            Type = ex.KeyMessage
                        });
                }

                // Any other CmException key falls back to the generic mapping, the same as the
                // catch below.
                return BuildProblemResult.FromException(ex);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Shared 404 for get, delete and promote when the branch guid does not resolve; the
        /// message quotes the guid.
        /// </summary>
        static ObjectResult BuildBranchNotFoundResult(Guid branchGuid)
        {
            return BuildProblemResult.FromNotFoundMessage(
                $"Branch '{branchGuid}' doesn't exist.");
        }
    }
}
