/*
 * Exposes version 1 HTTP endpoints that list, fetch and create labels in a repository, each
 * reachable with or without an organization segment in the URL. The routes without an organization
 * forward to the organization overloads with an empty organization name, so all the work happens
 * in one place. Each organization overload turns a null organization into an empty string, takes
 * the per-request PlasticMethodCall from HttpContext, authenticates, resolves the repository id
 * and only then calls the labels query. Any exception along that path is turned into an error
 * response by Errors.BuildExceptionError rather than left to propagate.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class LabelsController : ControllerBase
    {
        /// <summary>
        /// The three injected services are the controller's only state; they are assigned once here
        /// and never replaced.
        /// </summary>
        public LabelsController(
            IRepositoriesQuery repositoriesQuery,
            ILabelsQuery labelsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mLabelsQuery = labelsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Repository-only route: passing string.Empty as the organization makes it share the
        /// validation, authentication and error handling of the organization overload below.
        /// </summary>
        [HttpGet("repos/{repoName}/labels")]
        [ProducesResponseType(typeof(IEnumerable<LabelModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end)
        {
            return GetAll(
                string.Empty,
                repoName,
                start,
                end);
        }

        /// <summary>
        /// The steps run in a fixed order (authenticate, resolve the repository, query), and each
        /// one returns early with its own error, so a later step never sees a null session id or an
        /// invalid repository id.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/labels")]
        [ProducesResponseType(typeof(IEnumerable<LabelModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end)
        {
            try
            {
                // Keeps downstream calls from receiving a null organization; the repository-only
                // overloads already pass string.Empty, so both routes end up on the same value.
                if (orgName == null)
                {
                    orgName = string.Empty;
                }

                // The same PlasticMethodCall is handed to authentication, repository lookup and
                // the labels query, so every backend call in this request uses one call context.
                PlasticPipe.Server.PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, orgName, plasticCall);

                // A null session id means authentication failed; returning here keeps
                // unauthenticated requests away from the repository and label queries.
                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                Codice.CM.Common.RepId repId = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticCall);

                // An unknown repository comes back as the RepId.Invalid sentinel rather than as an
                // exception, so it is tested explicitly and reported as a 404 naming the
                // repository.
                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // start and end are optional; each goes through UtcDate.GetFromOffset before
                // reaching the query, and the query result is returned as the 200 body.
                return Ok(mLabelsQuery.GetAll(
                    orgName,
                    repId,
                    UtcDate.GetFromOffset(start),
                    UtcDate.GetFromOffset(end),
                    seid,
                    plasticCall));
            }
            catch (Exception ex)
            {
                // Failures from authentication, repository lookup or the query all end up here and
                // become an error response.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// This short route has no includeAttributeValues parameter, so the forwarded call uses its
        /// default of false.
        /// </summary>
        [HttpGet("repos/{repoName}/labels/{labelName}")]
        [ProducesResponseType(typeof(LabelModel), 200)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string repoName,
            [FromRoute] string labelName)
        {
            return Get(
                string.Empty,
                repoName,
                labelName);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/labels/{labelName}")]
        [ProducesResponseType(typeof(LabelModel), 200)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string labelName,
            [FromQuery] bool includeAttributeValues = false)
        {
            try
            {
                if (orgName == null)
                {
                    orgName = string.Empty;
                }

                PlasticPipe.Server.PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, orgName, plasticCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                Codice.CM.Common.RepId repId = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                LabelModel label = mLabelsQuery.Get(
                    orgName, repId, labelName, includeAttributeValues, seid, plasticCall);

                // A null result means the repository exists but holds no label with that name, so
                // a label-specific not-found error is returned instead of the repository one.
                return label != null
                    ? Ok(label)
                    : Errors.BuildLabelNotFoundError(labelName);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost("repos/{repoName}/labels")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string repoName,
            [FromBody] CreateLabelRequest request)
        {
            // Forwards with an empty organization, exactly like the other repository-only routes.
            return Create(
                string.Empty,
                repoName,
                request);
        }

        [HttpPost("organizations/{orgName}/repos/{repoName}/labels")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateLabelRequest request)
        {
            try
            {
                if (orgName == null)
                {
                    orgName = string.Empty;
                }

                // Model validation runs before authentication, so a malformed body gets a
                // validation error even when the token is invalid.
                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                PlasticPipe.Server.PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, orgName, plasticCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                Codice.CM.Common.RepId repId = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The created label is not read back; the 200 response below has no body.
                mLabelsQuery.Create(orgName, repId, request, seid, plasticCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Injected collaborators, set only in the constructor.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
