/*
 * Serves a repository's changeset list and single changesets as JSON over HTTP GET. Each route
 * without an organization segment forwards to its organization-scoped overload with an empty
 * organization name. The scoped overloads authenticate the caller, resolve the repository id and,
 * for the list, validate an optional branch before calling the changeset query service. The
 * per-request PlasticMethodCall read from HttpContext and the SEID returned by authentication are
 * passed to every query call. Any exception is turned into an error result instead of propagating.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController][Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ChangesetsController : ControllerBase
    {
        /// <summary>
        /// Injected services, assigned only in the constructor; every query takes the organization
        /// name, SEID and method call of the current request.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;

        public ChangesetsController(
            IRepositoriesQuery repositoriesQuery,
            IChangesetsQuery changesetsQuery,
            IBranchesQuery branchesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mChangesetsQuery = changesetsQuery;
            mBranchesQuery = branchesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet("repos/{repoName}/changesets")]
        [ProducesResponseType(typeof(IEnumerable<ChangesetModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] long? branchId,
            [FromQuery] string branchName,
            [FromQuery] bool includeCanBeDeleted = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            // An empty organization name gives the same handling as a null one in the scoped
            // overload, which coalesces null to empty.
            return GetAll(
                string.Empty,
                repoName,
                start,
                end,
                branchId,
                branchName,
                includeCanBeDeleted,
                includeMergeInfo);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/changesets")]
        [ProducesResponseType(typeof(IEnumerable<ChangesetModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] long? branchId,
            [FromQuery] string branchName,
            [FromQuery] bool includeCanBeDeleted = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            try
            {
                // Normalising null keeps every downstream call on the same empty-string convention
                // the unscoped routes pass.
                orgName = orgName ?? string.Empty;

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);
                // A null SEID means the request failed authentication, so nothing about the
                // repository is queried or revealed.
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                // A missing repository is signalled by the RepId.Invalid sentinel rather than by
                // an exception, so it is checked explicitly.
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // A branch name takes priority over branchId: with branchName=main&branchId=5,
                // branchId is overwritten by the id resolved for main, and the 5 is ignored.
                if (!string.IsNullOrEmpty(branchName))
                {
                    if (!mBranchesQuery.Exists(orgName, repId, branchName, seid, methodCall))
                    {
                        return Errors.BuildBranchNotFoundError(branchName);
                    }

                    branchId = mBranchesQuery.GetBranchId(orgName, repId, branchName, seid, methodCall);
                }

                // This check also runs for an id just resolved from a name, repeating the
                // existence lookup; for a caller-supplied id it yields a not-found error quoting
                // the numeric id.
                if (branchId != null && !mBranchesQuery.Exists(orgName, repId, branchId, seid, methodCall))
                {
                    return Errors.BuildBranchNotFoundError(branchId.ToString());
                }

                // Both date bounds go through UtcDate.GetFromOffset before querying; branchId is
                // still null here when neither branch parameter was given.
                return Ok(
                    mChangesetsQuery.GetAll(
                        orgName,
                        repId,
                        UtcDate.GetFromOffset(start),
                        UtcDate.GetFromOffset(end),
                        branchId,
                        includeCanBeDeleted,
                        includeMergeInfo,
                        seid,
                        methodCall));
            }
            catch (Exception ex)
            {
                // Also catches failures from authentication and repository lookup, not just the
                // changeset query.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// The int route constraint means a non-numeric changeset segment does not match this
        /// action at all.
        /// </summary>
        [HttpGet("repos/{repoName}/changesets/{changesetId:int}")]
        [ProducesResponseType(typeof(ChangesetModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string repoName,
            [FromRoute] int changesetId)
        {
            // This route declares none of the option flags, so all four are always false here,
            // whatever the query string contains.
            return Get(
                string.Empty,
                repoName,
                changesetId,
                false,
                false,
                false,
                false);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/changesets/{changesetId:int}")]
        [ProducesResponseType(typeof(ChangesetModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int changesetId,
            [FromQuery] bool includeCanBeDeleted = false,
            [FromQuery] bool includeMergeInfo = false,
            [FromQuery] bool includeAttributeValues = false,
            [FromQuery] bool hidden = false)
        {
            try
            {
                orgName = orgName ?? string.Empty;

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                ChangesetModel changesetModel = mChangesetsQuery.GetChangeset(
                    orgName,
                    repId,
                    changesetId,
                    includeCanBeDeleted,
                    includeMergeInfo,
                    includeAttributeValues,
                    hidden,
                    seid,
                    methodCall);

                // The query returns null for an unknown changeset id, which becomes a
                // changeset-not-found error instead of an empty 200 response.
                return changesetModel == null ?
                    Errors.BuildChangesetNotFoundError(changesetId) :
                    Ok(changesetModel);
            }
            catch (Exception ex)
            {
                // Same catch-all as the list action, so every failure returns the shared error
                // response shape.
                return Errors.BuildExceptionError(ex);
            }
        }
    }
}
