/*
 * Serves the change history of a repository path, read at a changeset, at a branch head or at a
 * label, over routes with and without an organization prefix. Each route without an organization
 * forwards to its organization overload with an empty organization. Each organization overload
 * reads the method call from the HTTP context and hands Get a lambda that turns its route selector
 * into a changeset id. Get then normalizes the path, authenticates, resolves the repository, runs
 * the lambda and queries history, treating -1 from the lambda as not found. Failures come back as
 * 401 or 404 with no body.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class HistoryController : ControllerBase
    {
        public HistoryController(
            IRepositoriesQuery repositoriesQuery,
            IHistoryQuery historyQuery,
            IChangesetsQuery changesetsQuery,
            IBranchesQuery branchesQuery,
            ILabelsQuery labelsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mHistoryQuery = historyQuery;
            mChangesetsQuery = changesetsQuery;
            mBranchesQuery = branchesQuery;
            mLabelsQuery = labelsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet("repos/{repoName}/changeset/{changesetId:int}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromChangeset(
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "changesetId")] int changesetId,
            [FromRoute(Name = "path")] string path)
        {
            // The empty organization marks the route without an organization prefix and is passed
            // unchanged to authentication and to every query.
            return GetFromChangeset(string.Empty, repoName, changesetId, path);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/changeset/{changesetId:int}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromChangeset(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "changesetId")] int changesetId,
            [FromRoute(Name = "path")] string path)
        {
            // The method call is read once here and handed to Get, which passes it back into the
            // lambda as innerMethodCall, so both name the same object.
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            return Get(
                orgName, repoName,
                (String organization, RepId repId, SEID user, PlasticMethodCall innerMethodCall) => {
                    // An unknown changeset id becomes -1, the value Get maps to 404; a known id is
                    // returned exactly as it came in the route.
                    if (!mChangesetsQuery.Exists(organization, repId, changesetId, user, innerMethodCall))
                        return -1;
                    return changesetId;
                },
                path, methodCall);
        }

        [HttpGet("repos/{repoName}/branch/{branchName}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromBranch(
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "branchName")] string branchName,
            [FromRoute(Name = "path")] string path)
        {
            return GetFromBranch(string.Empty, repoName, branchName, path);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/branch/{branchName}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromBranch(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "branchName")] string branchName,
            [FromRoute(Name = "path")] string path)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            return Get(
                orgName, repoName,
                (String organization, RepId repId, SEID user, PlasticMethodCall innerMethodCall) => {
                    // The lambda can only run after Get has resolved repId, which is why branch
                    // lookup is deferred to it instead of done here.
                    return GetBranchHeadChangeset(organization, repId, branchName, user, innerMethodCall);
                },
                path, methodCall);
        }

        [HttpGet("repos/{repoName}/label/{labelName}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromLabel(
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "labelName")] string labelName,
            [FromRoute(Name = "path")] string path)
        {
            return GetFromLabel(string.Empty, repoName, labelName, path);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/label/{labelName}/history/{*path}")]
        [ProducesResponseType(typeof(IEnumerable<HistoryModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetFromLabel(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "labelName")] string labelName,
            [FromRoute(Name = "path")] string path)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            return Get(
                orgName, repoName,
                (String organization, RepId repId, SEID user, PlasticMethodCall innerMethodCall) => {
                    return GetLabelChangeset(organization, repId, labelName, user, innerMethodCall);
                },
                path, methodCall);
        }

        /// <summary>
        /// The order of steps matters: authentication comes first, so a caller without valid
        /// credentials gets 401 even for a repository that does not exist; the repository must be
        /// resolved before getCsetId runs, because the lambda needs repId.
        /// </summary>
        IActionResult Get(
            string organization,
            string repoName,
            Func<string, RepId, SEID, PlasticMethodCall, int> getCsetId,
            string path,
            PlasticMethodCall methodCall)
        {
            // A missing catch-all segment gives a null path, which becomes "" and then "/", the
            // repository root; "src/a.cs" becomes "/src/a.cs".
            path = path ?? string.Empty;
            path = path.StartsWith("/") ? path : '/' + path;

            SEID user = mAuthenticateRequest.Authenticate(HttpContext, organization, methodCall);
            if (user == null)
                return Unauthorized();

            RepId repId = mRepositoriesQuery.GetId(organization, repoName, user, methodCall);
            if (repId.Equals(RepId.Invalid))
                return NotFound();

            // All three callers return -1 for a changeset, branch or label that cannot be found.
            int csetId = getCsetId.Invoke(organization, repId, user, methodCall);

            if (csetId == -1)
                return NotFound();

            // The history query runs only with a resolved changeset; a null result from it is also
            // turned into 404 by GetResult.
            return GetResult(mHistoryQuery.Get(organization, repId, csetId, path, user, methodCall));
        }

        int GetBranchHeadChangeset(
            string organization,
            RepId repId,
            string branchName,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The route carries the branch name without a leading slash, so one is prepended:
            // "main" is looked up as "/main".
            BranchModel branch = mBranchesQuery.GetBranch(
                organization, repId, '/' + branchName, false, false, user, methodCall);
            // A branch that is not found gives -1, which Get turns into 404.
            return branch?.HeadChangeset ?? -1;
        }

        int GetLabelChangeset(
            string organization,
            RepId repId,
            string labelName,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // Unlike branches, the label name is passed exactly as it came from the route.
            LabelModel label = mLabelsQuery.Get(organization, repId, labelName, false, user, methodCall);
            // A label that is not found gives -1, which Get turns into 404.
            return label?.Changeset ?? -1;
        }

        IActionResult GetResult(IEnumerable<HistoryModel> result)
        {
            // Only a null result means not found; an empty sequence is returned as 200 with an
            // empty JSON array.
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IHistoryQuery mHistoryQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
