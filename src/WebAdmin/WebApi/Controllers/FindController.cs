/*
 * Exposes two GET endpoints that run find queries against a named repository and return the
 * results as a JSON array. Each action reads the method call from the HTTP context, authenticates
 * with it, and resolves the repository id for that user before running any query through
 * FindControl. The branches-with-reviews action runs one query for reviews that target branches
 * and one for branches, then joins them in memory by matching each review's TargetId to a branch
 * Id. Any exception becomes an error response instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using Newtonsoft.Json.Linq;

using PlasticPipe.Server;
using WebAdmin.WebApi.Models;

using WebAdmin.WebApi.Controllers.Find;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Routes sit under api/v1 and answer with JSON; the two injected services are set once in the
    /// constructor and shared by both actions.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class FindController : ControllerBase
    {
        public FindController(IRepositoriesQuery repositoriesQuery, IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Performs a query on a repository.
        /// </summary>
        /// <param name="repoName">Repository name.</param>
        /// <returns>The list of query's results.</returns>
        [HttpGet("repos/{repoName}/find")]
        [ProducesResponseType(typeof(object[]), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Find([FromRoute] string repoName, [FromQuery][BindRequired] string query, [FromQuery] string queryDateFormat, [FromQuery] string fields)
        {
            try
            {
                // The method call is taken first because the same object is passed to
                // authentication, to the repository lookup and to every query.
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    string.Empty,
                    methodCall);

                // A null identity means the API token was not accepted, so the repository name is
                // never looked up.
                if (authenticatedUser == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(repoName, authenticatedUser, methodCall);

                // A name that GetId cannot resolve comes back as RepId.Invalid and is answered
                // with a not-found error naming the repository.
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                List<string> fieldsToFilter = null;

                // Fields is a comma-separated list with empty entries dropped, so "name,,owner"
                // yields [name, owner]; when fields is missing or empty the filter stays null.
                if (!string.IsNullOrEmpty(fields))
                {
                    fieldsToFilter = new List<string>(fields.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }

                FindControl.Result result = FindControl.Find(
                    0,
                    repId,
                    repoName,
                    query,
                    queryDateFormat,
                    authenticatedUser,
                    methodCall);

                // A null result is answered with an empty JSON array and a 200, not with an error.
                if (result == null)
                {
                    return Ok(new JArray());
                }

                JArray jsonOutput = FindFormatter.GetJsonOutput(0, repId, result.Type, result.QueryResult, fieldsToFilter);

                return Ok(jsonOutput);
            }
            catch (Exception ex)
            {
                // Exceptions from authentication, lookup, querying or formatting all end here and
                // become an error response built from the exception.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Performs a query on a repository.
        /// </summary>
        /// <param name="repoName">Repository name.</param>
        /// <returns>The list of query's results.</returns>
        [HttpGet("repos/{repoName}/findbrancheswithreviews")]
        [ProducesResponseType(typeof(object[]), 200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult FindBranchesWithReviews(
            [FromRoute] string repoName,
            [FromQuery] string reviewConditions,
            [FromQuery] string branchConditions,
            [FromQuery] string queryDateFormat,
            [FromQuery] string fields)
        {
            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    string.Empty,
                    methodCall);

                if (authenticatedUser == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(repoName, authenticatedUser, methodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Each query is built from a fixed prefix plus the caller's conditions, then
                // URL-decoded as a whole before FindControl parses it. For example,
                // branchConditions "name%3D'main'" becomes "branch  where name='main'".
                string reviewsQuery = System.Net.WebUtility.UrlDecode(BuildReviewsQuery(reviewConditions));
                string branchesQuery = System.Net.WebUtility.UrlDecode(BuildBranchesQuery(branchConditions));

                FindControl.Result reviewsQueryResult = FindControl.Find(
                    0,
                    repId,
                    repoName,
                    reviewsQuery,
                    queryDateFormat,
                    authenticatedUser,
                    methodCall);

                // A null reviews result returns an empty array before the branches query is ever
                // run.
                if (reviewsQueryResult == null)
                {
                    return Ok(new JArray());
                }

                FindControl.Result branchesQueryResult = FindControl.Find(
                    0,
                    repId,
                    repoName,
                    branchesQuery,
                    queryDateFormat,
                    authenticatedUser,
                    methodCall);

                if (branchesQueryResult == null)
                {
                    return Ok(new JArray());
                }

                // BuildReviews casts every item, so a reviews query returning anything other than
                // ReviewInfo throws and ends in the catch below.
                IList<ReviewInfo> reviews = BuildReviews(reviewsQueryResult.QueryResult);

                if (reviews == null)
                    return Ok(new JArray());

                // OfType keeps only BranchInfo items, and the null-conditional passes null on when
                // the branches result list is null, which the join turns into an empty answer.
                IList<BranchWithReview> branchesWithReviews = JoinBranchesWithReviews(
                    reviews,
                    branchesQueryResult.QueryResult?.OfType<BranchInfo>().ToList());

                // Null stands for no reviews, no branches or a missing branches list, all answered
                // with an empty array; an empty but non-null join result is still sent to the
                // formatter.
                if (branchesWithReviews == null)
                    return Ok(new JArray());

                List<string> fieldsToFilter = null;

                if (!string.IsNullOrEmpty(fields))
                {
                    fieldsToFilter = new List<string>(fields.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }

                return Ok(FindFormatter.FindBranchWithReviewFormatter.GetJsonOutput(
                    branchesWithReviews, fieldsToFilter));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Pairs each review with the branch whose Id equals the review's TargetId, keeping the
        /// order of the reviews list. Reviews whose target is not among the queried branches are
        /// left out, so the branch conditions also filter reviews. Several reviews on one branch
        /// give several pairs sharing that branch.
        /// </summary>
        IList<BranchWithReview> JoinBranchesWithReviews(
            IList<ReviewInfo> reviews,
            IList branchesQueryResult)
        {
            if (branchesQueryResult == null)
                return null;

            // Returns null rather than an empty list when either side is empty; the caller maps
            // both cases to an empty JSON array.
            if (reviews.Count == 0 || branchesQueryResult.Count == 0)
                return null;

            Dictionary<long, BranchInfo> branchesIndexedById =
                BuildBranchesIndexedById(branchesQueryResult);

            IList<BranchWithReview> branchesWithReviews = new List<BranchWithReview>();

            foreach (ReviewInfo reviewInfo in reviews)
            {
                if (!branchesIndexedById.ContainsKey(reviewInfo.TargetId))
                    continue;

                branchesWithReviews.Add(new BranchWithReview
                {
                    Review = reviewInfo,
                    Branch = branchesIndexedById[reviewInfo.TargetId]
                });
            }

            return branchesWithReviews;
        }

        /// <summary>
        /// Copies the untyped query result into a typed list of the same capacity; null input gives
        /// null so the caller can answer with an empty array, and any item that is not a ReviewInfo
        /// makes the cast throw InvalidCastException.
        /// </summary>
        static IList<ReviewInfo> BuildReviews(IList queryResult)
        {
            if (queryResult == null)
                return null;

            IList<ReviewInfo> result = new List<ReviewInfo>(queryResult.Count);

            foreach (object queryResultItem in queryResult)
            {
                ReviewInfo reviewInfo = (ReviewInfo)queryResultItem;
                result.Add(reviewInfo);
            }

            return result;
        }

        /// <summary>
        /// Maps branch Id to BranchInfo so the join can find each review's branch by key; every
        /// item must be a BranchInfo, and because the indexer assigns, a repeated Id keeps the last
        /// branch seen instead of throwing.
        /// </summary>
        static Dictionary<long, BranchInfo> BuildBranchesIndexedById(IList branchesQueryResult)
        {
            Dictionary<long, BranchInfo> result = new Dictionary<long, BranchInfo>(
                branchesQueryResult.Count);

            foreach (object branchResultItem in branchesQueryResult)
            {
                BranchInfo branchInfo = (BranchInfo)branchResultItem;
                result[branchInfo.Id] = branchInfo;
            }

            return result;
        }

        /// <summary>
        /// Always limits reviews to those targeting branches and appends extra conditions with
        /// "and", so "status='open'" gives "review where TargetType='branch' and status='open'";
        /// null or empty conditions return the base query alone.
        /// </summary>
        static string BuildReviewsQuery(string reviewConditions)
        {
            string reviewsQuery = "review where TargetType='branch'";
            if (string.IsNullOrEmpty(reviewConditions))
                return reviewsQuery;

            return reviewsQuery + " and " + reviewConditions;
        }

        /// <summary>
        /// Without conditions the query is the bare branch keyword with a trailing space; with
        /// conditions a where clause follows it.
        /// </summary>
        static string BuildBranchesQuery(string branchConditions)
        {
            string branchesQuery = "branch ";
            if (string.IsNullOrEmpty(branchConditions))
                return branchesQuery;

            return branchesQuery + " where " + branchConditions;
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
