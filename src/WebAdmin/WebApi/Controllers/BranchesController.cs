/*
 * Serves the version-1 branch endpoints over HTTP: reading a repository's main branch, listing
 * branches with date and owner filters, reading one branch by name, and creating a branch. Every
 * action is reachable both through a route with an organization segment and through one without.
 * The shorter routes either forward to the longer overload with an empty organization name or, for
 * Create, share one action where the `??=` line turns a missing orgName into an empty string. Each
 * full action follows the same chain: take the PlasticMethodCall stored on the HttpContext,
 * authenticate to obtain an SEID, resolve the repository name to a RepId, then hand these to the
 * injected branch query object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlasticPipe.Server;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;
using Codice.CM.Common;
using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class BranchesController : ControllerBase
    {
        [HttpGet]
        [Route("repos/{repoName}/main-branch")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetMain(
            [FromRoute] string repoName)
        {
            // Forwards with an empty organization name, the same value the full overload
            // substitutes for a null orgName, so both routes follow one code path.
            return GetMain(string.Empty, repoName);
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}/main-branch")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetMain(
            [FromRoute] string orgName,
            [FromRoute] string repoName)
        {
            // Normalizes a missing organization to an empty string before it is passed to
            // authentication and to the repository lookup.
            orgName ??= string.Empty;

            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // A null SEID means the request could not be authenticated. Unlike the other actions
            // here, this one answers with a bare 401 or 404 rather than an Errors response. It
            // also has no try/catch, so exceptions from the queries are not converted into error
            // responses by this action.
            SEID seid = mAuthenticateRequest.Authenticate(
                HttpContext,
                orgName, plasticMethodCall);

            if (seid == null)
                return Unauthorized();

            // The branch query takes the RepId rather than the name, so the repository must be
            // resolved first; RepId.Invalid signals that no repository matched.
            RepId repository = mRepositoriesQuery.GetId(
                orgName, repoName, seid,
                plasticMethodCall);

            if (repository.Equals(RepId.Invalid))
                return NotFound();

            BranchModel branch = mBranchesQuery.GetMainBranch(
                orgName, repository, seid,
                plasticMethodCall);

            // A null model from GetMainBranch is reported as 404, the same response as an unknown
            // repository.
            if (branch == null)
                return NotFound();

            return Ok(branch);
        }

        [HttpGet]
        [Route("repos/{repoName}/branches")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IEnumerable<BranchModel>))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] string[] filterOwners,
            [FromQuery] BranchQueryDateTarget dateTarget = BranchQueryDateTarget.Branch)
        {
            // Forwards the query values unchanged with an empty organization name; dateTarget is
            // Branch when the query omits it.
            return GetAll(
                string.Empty,
                repoName,
                start,
                end,
                filterOwners,
                dateTarget);
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}/branches")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IEnumerable<BranchModel>))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] string[] filterOwner,
            [FromQuery] BranchQueryDateTarget dateTarget = BranchQueryDateTarget.Branch)
        {
            // The whole action runs inside the try, so any exception, including one raised while
            // resolving owner names, becomes an Errors.BuildExceptionError response instead of
            // escaping.
            try
            {
                orgName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repository = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticMethodCall);

                if (repository.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Each owner name is resolved to an SEID, within the same organization, before the
                // query runs, so the branch query filters by identity rather than by name; the
                // resulting array keeps the order of the query values.
                SEID[] resolvedSeidFilterOwners =
                    filterOwner.Select(name => mSeidNameResolver.ResolveSeidFromName(orgName, name)).ToArray();

                // The nullable start and end bounds are converted by UtcDate.GetFromOffset and
                // handed to the query together with dateTarget, which says which date the bounds
                // apply to.
                return Ok(mBranchesQuery.GetAll(
                    orgName, repository,
                    UtcDate.GetFromOffset(start), UtcDate.GetFromOffset(end),
                    dateTarget,
                    seid, resolvedSeidFilterOwners, plasticMethodCall));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// The catch-all {*branchName} segment lets branch names contain slashes:
        /// repos/r/branches/main/task1 binds branchName as main/task1.
        /// </summary>
        [HttpGet]
        [Route("repos/{repoName}/branches/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string repoName,
            [FromRoute] string branchName)
        {
            // This route exposes no query options, so merge information and attribute values are
            // never included through it.
            return Get(string.Empty, repoName, branchName, false, false);
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}/branches/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string branchName,
            [FromQuery] bool includeMergeInfo = false,
            [FromQuery] bool includeAttributeValues = false)
        {
            try
            {
                orgName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repository = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticMethodCall);

                if (repository.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                BranchModel branch = mBranchesQuery.GetBranch(
                    orgName, repository, branchName,
                    includeMergeInfo, includeAttributeValues,
                    seid, plasticMethodCall);

                // A missing branch yields an error naming the requested branch; this is reached
                // only after the authentication and repository checks have passed.
                return branch != null
                    ? Ok(branch)
                    : Errors.BuildBranchNotFoundError(branchName);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Both routes bind to this one action; on the shorter route orgName has no route value,
        /// and the `??=` below turns it into an empty string.
        /// </summary>
        [HttpPost]
        [Route("repos/{repoName}/branches")]
        [Route("organizations/{orgName}/repos/{repoName}/branches")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(BranchModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateBranchRequest request)
        {
            try
            {
                orgName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repository = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticMethodCall);

                if (repository.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Name, starting changeset and comment come straight from the body, and the
                // created branch model is returned with 200 rather than 201.
                BranchModel branch = mBranchesQuery.CreateBranch(
                    orgName, repository, request.Name, request.Changeset, request.Comment,
                    seid, plasticMethodCall);

                return Ok(branch);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Three collaborators are injected; the owner-name resolver is not, because it is
        /// constructed by the field initializer below.
        /// </summary>
        public BranchesController(
            IRepositoriesQuery repositoriesQuery,
            IBranchesQuery branchesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mBranchesQuery = branchesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
        /// <summary>
        /// Created once per controller instance and used only by GetAll, to turn owner names into
        /// SEIDs.
        /// </summary>
        readonly ISeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
