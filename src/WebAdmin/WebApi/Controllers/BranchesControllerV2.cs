/*
 * Serves the version-2 branch endpoints under a single organization and repository route: get by
 * numeric id, a paged listing with search, filters and ordering, rename, delete, promote and
 * create. Unlike the version-1 controller, no action here authenticates the caller or resolves the
 * repository itself. Instead, each action reads the PlasticMethodCall, SEID and RepId from
 * HttpContext storage and passes them, together with the request data, to the injected
 * IBranchesQuery. Access is gated by the class-level [Authorize]. Only Promote turns exceptions
 * into responses; in the other actions, exceptions from the query leave the action.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Controllers.Queries;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/branches")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class BranchesControllerV2 : ControllerBase
    {
        public BranchesControllerV2(IBranchesQuery branchesQuery)
        {
            mBranchesQuery = branchesQuery;
        }

        /// <summary>
        /// The :long constraint keeps non-numeric segments from matching this action, so branchId
        /// is always a parsed number here.
        /// </summary>
        [HttpGet]
        [Route("{branchId:long}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long branchId,
            [FromQuery] bool includeMergeInfo = false,
            [FromQuery] bool includeAttributeValues = false)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // The SEID and RepId are expected to be stored on the HttpContext already; repoName is
            // passed to FetchRepId, and nothing here compares the result with RepId.Invalid.
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            BranchModel branch = mBranchesQuery.GetBranch(
                orgName, repository, branchId,
                includeMergeInfo, includeAttributeValues,
                seid, plasticMethodCall);

            // When GetBranch finds nothing, the error is built from the numeric id rather than
            // from a name.
            return branch != null
                ? Ok(branch)
                : Errors.BuildBranchNotFoundError(branchId);
        }

        /// <summary>
        /// The empty template maps a GET on the controller's base route to this listing.
        /// </summary>
        [HttpGet("")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IEnumerable<ChangesetModel>))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] uint nextOffset = 0,
            [FromQuery] uint previousOffset = 0,
            [FromQuery] uint limit = 0,
            [FromQuery] string search = null,
            [FromQuery] DateTimeOffset? filterCreationStartDate = null,
            [FromQuery] DateTimeOffset? filterCreationEndDate = null,
            [FromQuery] DateTimeOffset? filterActivityStartDate = null,
            [FromQuery] DateTimeOffset? filterActivityEndDate = null,
            [FromQuery] string[] filterOwner = null,
            [FromQuery] BranchOrderByType orderByType = BranchOrderByType.CreationDate,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.None,
            [FromQuery] bool includeMergeInfo = false,
            [FromQuery] bool hidden = false)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Paging values pass through unchanged. nextOffset, previousOffset and limit all
            // default to 0, and what 0 means is decided by the query. Each of the four date bounds
            // is converted separately by UtcDate.GetFromOffset. filterOwner is passed as names,
            // not resolved to SEIDs as in version 1.
            return Ok(mBranchesQuery.GetAll(
                orgName, repository,
                search, nextOffset, previousOffset, limit,
                orderByType, orderByDirection,
                UtcDate.GetFromOffset(filterCreationStartDate),
                UtcDate.GetFromOffset(filterCreationEndDate),
                UtcDate.GetFromOffset(filterActivityStartDate),
                UtcDate.GetFromOffset(filterActivityEndDate),
                filterOwner,
                includeMergeInfo,
                hidden,
                seid, plasticMethodCall));
        }

        [HttpPatch]
        [Route("{branchId:long}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IEnumerable<ChangesetModel>))]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long branchId,
            [FromBody] BranchRequest request)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Rename is the only change this PATCH applies, so a body without Name is rejected
            // with 400 before any query call; an empty but non-null name still reaches
            // RenameBranch.
            if (request.Name == null)
                return BadRequest("Name is null");

            mBranchesQuery.RenameBranch(orgName, repository, branchId, request.Name, seid, plasticMethodCall);

            // Success returns 200 with no body.
            return Ok();
        }

        [HttpDelete]
        [Route("{branchId:long}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long branchId,
            [FromQuery] bool? deleteChangesets)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Only an explicit true adds IncludeChangesets; false and an omitted parameter (null)
            // both leave None. For example, ?deleteChangesets=true gives None | IncludeChangesets.
            var options = DeleteBranchOptions.None;

            if (deleteChangesets == true)
                options |= DeleteBranchOptions.IncludeChangesets;

            mBranchesQuery.DeleteBranch(orgName, repository, branchId, options, seid, plasticMethodCall);

            // The outcome of DeleteBranch is not checked, so any failure has to arrive as an
            // exception; otherwise the action answers 204.
            return NoContent();
        }

        [HttpPost]
        [Route("{branchId:long}/promote")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(PromoteBranchResultModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Promote(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long branchId)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Only the query call is guarded, and only CmException is caught; other exception
            // types propagate out of the action.
            try
            {
                PromoteBranchResultModel result = mBranchesQuery.PromoteBranch(
                    orgName, repository, branchId,
                    seid, plasticMethodCall);

                return Ok(result);
            }
            catch (CmException cmException)
            {
                // KeyMessage selects the response. BR_NOT_FOUND becomes a not-found problem.
                // BRANCH_PROMOTE_CONFLICT becomes a 409 problem whose Type is that same key. Any
                // other key goes to the generic FromException mapping.
                switch (cmException.KeyMessage)
                {
                    case "BR_NOT_FOUND":
                        return BuildProblemResult.FromNotFoundMessage(cmException.Message);

                    case "BRANCH_PROMOTE_CONFLICT":
                        return BuildProblemResult.BuildFromProblemDetails(new ProblemDetails
                        {
                            Status = StatusCodes.Status409Conflict,
                            Detail = cmException.Message,
                            Title = "Promote conflict",
                            Type = cmException.KeyMessage
                        });

                    default:
                        return BuildProblemResult.FromException(cmException);
                }
            }
        }

        [HttpPost]
        [ProducesResponseType(StatusCodes.Status201Created, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateBranchRequest request)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repository = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            BranchModel branch = mBranchesQuery.CreateBranch(
                orgName, repository, request.Name, request.Changeset, request.Comment,
                seid, plasticMethodCall);

            // Responds 201 with a location built from the Get action's route values, using the new
            // branch's Id as branchId, and with the branch model as the body.
            return CreatedAtAction("Get", new { orgName, repoName, branchId = branch.Id }, branch);
        }

        readonly IBranchesQuery mBranchesQuery;
    }
}
