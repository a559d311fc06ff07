/*
 * Exposes HTTP endpoints for code reviews in a repository of an organization: creating one,
 * reading one, listing with filters and paging, org-wide summaries, marking a comment as applied,
 * and adding reviewers. Each action first reads the method-call context, the caller's SEID and,
 * for repository-scoped routes, the RepId from per-request storage on HttpContext. It then
 * forwards to the injected ICodeReviewsQuery and wraps the result in an HTTP response. Null filter
 * arrays are replaced by empty arrays before the query. A few filters get caller-specific defaults
 * instead. The POST "retrieve" action takes its filters from the body and delegates to GetAll, so
 * both share one parsing and counting path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Codice.CM.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Routes are relative to orgName/repoName. GetMostRecent and GetCodeReviewCountAssignedToMe
    /// override them with absolute routes starting with "/", which makes them organization-wide and
    /// leaves them without a repoName. [Authorize] applies to every action, so each one assumes an
    /// authenticated caller whose SEID can be fetched.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/code-reviews")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class CodeReviewsControllerV2 : ControllerBase
    {
        /// <summary>
        /// All reading and writing of code reviews goes through this service; the controller only
        /// shapes requests and responses.
        /// </summary>
        readonly ICodeReviewsQuery mCodeReviewsQuery;
        /// <summary>
        /// Built directly rather than injected, and used only by GetReviewerSeids to turn reviewer
        /// names into SEIDs.
        /// </summary>
        readonly ISeidNameResolver mSeidNameResolver = new SeidNameResolver();

        public CodeReviewsControllerV2(ICodeReviewsQuery codeReviewsQuery)
        {
            mCodeReviewsQuery = codeReviewsQuery;
        }

        [HttpPost]
        [ProducesResponseType(201, Type = typeof(CodeReviewModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateCodeReviewModelV2 model)
        {
            // These values come from the HttpContext rather than from action parameters; the RepId
            // lookup is keyed by the route's repoName.
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Names are resolved before anything is created, so one unknown reviewer throws and
            // Create is never called. A null reviewer list is passed on as null.
            var reviewers = GetReviewerSeids(orgName, model.Reviewers);

            // The Object part of the body identifies what is being reviewed through its type, id,
            // name and guid.
            CodeReviewModel result = mCodeReviewsQuery.Create(
                orgName,
                repId,
                repoName,
                model.Title,
                model.Description,
                model.Object.Type,
                model.Object.Id,
                model.Object.Name,
                model.Object.Guid,
                reviewers,
                seid,
                plasticMethodCall);

            // Returns 201 with a Location header built from the Get action. The anonymous member
            // must be named codeReviewId to match Get's route parameter.
            return CreatedAtAction("Get", new { orgName, repoName, codeReviewId = result.Id }, result);
        }

        [HttpGet("{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromQuery] bool includeMergeAllowed = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var result = mCodeReviewsQuery.Get(
                orgName,
                repId,
                repoName,
                codeReviewId,
                seid,
                plasticMethodCall,
                includeMergeAllowed,
                includeMergeInfo);

            // A null result from the query is the only not-found signal; it becomes a
            // problem-details 404 response.
            if (result == null)
            {
                return BuildProblemResult.FromNotFoundMessage($"Code review {codeReviewId} not found");
            }

            return Ok(result);
        }

        [HttpGet]
        [Route("/api/v2/organizations/{orgName}/code-reviews/latest")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewModel>))]
        public IActionResult GetMostRecent(
            [FromRoute] string orgName,
            [FromQuery] uint limit = 2,
            [FromQuery] string[] filterOwner = null,
            [FromQuery] string[] filterReviewer = null,
            [FromQuery] CodeReviewStatusEnum[] filterStatus = null,
            [FromQuery] CodeReviewStatusEnum[] filterReviewerStatus = null,
            [FromQuery] CodeReviewOrderByType orderByType = CodeReviewOrderByType.LastUpdated,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.Desc,
            [FromQuery] string[] filterRepoNames = null,
            [FromQuery] string[] filterProjectNames = null)
        {
            // No RepId is fetched here, because this route has no repository segment.
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            // When the reviewer filter is missing or empty, it defaults to the caller's own SEID
            // data. When the reviewer-status filter is missing or empty, it defaults to
            // UnderReview and ReworkRequired. For example, a request with only limit=5 asks for at
            // most 5 reviews where the caller is a reviewer in one of those two states, newest
            // LastUpdated first.
            var codeReviews = mCodeReviewsQuery.GetLatestCodeReviews(
                orgName,
                limit,
                filterOwner ?? System.Array.Empty<string>(),
                filterReviewer == null || filterReviewer.Length == 0 ? new[] { seid.Data } : filterReviewer,
                filterRepoNames ?? System.Array.Empty<string>(),
                filterProjectNames ?? System.Array.Empty<string>(),
                filterStatus ?? System.Array.Empty<CodeReviewStatusEnum>(),
                filterReviewerStatus == null || filterReviewerStatus.Length == 0
                    ? new[] { CodeReviewStatusEnum.UnderReview, CodeReviewStatusEnum.ReworkRequired }
                    : filterReviewerStatus,
                orderByType,
                orderByDirection,
                seid,
                plasticMethodCall);

            return Ok(codeReviews);
        }

        [HttpGet]
        [Route("/api/v2/organizations/{orgName}/code-reviews/assigned-to-me")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewCountModel>))]
        public IActionResult GetCodeReviewCountAssignedToMe(
            [FromRoute] string orgName,
            [FromQuery] uint limit = 2,
            [FromQuery] bool filterEmptyCounts = true)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            // filterEmptyCounts defaults to true and is forwarded unchanged. How it and limit
            // shape the counts is decided by the query service.
            var codeReviewCounts = mCodeReviewsQuery.GetCodeReviewCountAssignedToMe(
                orgName,
                limit,
                filterEmptyCounts,
                seid,
                plasticMethodCall);

            return Ok(codeReviewCounts);
        }

        [HttpGet]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] uint nextOffset = 0,
            [FromQuery] uint previousOffset = 0,
            [FromQuery] uint limit = 0,
            [FromQuery] string[] filterOwner = null,
            [FromQuery] string[] filterReviewer = null,
            [FromQuery] string search = null,
            [FromQuery] CodeReviewStatusEnum[] filterStatus = null,
            [FromQuery] CodeReviewStatusEnum[] filterReviewerStatus = null,
            [FromQuery] CodeReviewOrderByType orderByType = CodeReviewOrderByType.Id,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.None,
            [FromQuery] string filterTargets = null,
            [FromQuery] bool includeStatus = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            // limit defaults to 0 and both offsets default to 0; their meaning for paging is left
            // to the query service.
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            (CodeReviewTargetTypeEnum, long)[] codeReviewTargets = null;
            // filterTargets arrives as JSON text in the query string. A whitespace-only value is
            // treated like an absent one, and codeReviewTargets then stays null.
            if (!string.IsNullOrWhiteSpace(filterTargets))
            {
                try
                {
                    // The converter is registered for the exact array-of-tuples type, so it
                    // handles the whole value. It throws JsonException on any shape error, and
                    // that exception is caught below.
                    codeReviewTargets = JsonSerializer.Deserialize<(CodeReviewTargetTypeEnum, long)[]>(filterTargets,
                        new JsonSerializerOptions
                        {
                            Converters = { new TupleJsonConverter() }
                        });
                }
                catch (JsonException)
                {
                    // The 400 response quotes the expected pair format so the client can correct
                    // the request.
                    return BadRequest("Bad filterTargets format. Should be [[\"branch\", 1],[\"changeset\", 2],...]");
                }
            }

            // All five counters stay null unless includeStatus is true, so the response carries
            // nulls rather than zeros when counts are not requested.
            int? total = null;
            int? underReviewCount = null;
            int? reviewedCount = null;
            int? rejectedCount = null;
            int? assignedToMe = null;

            // Counting costs two extra queries. The status counts use the same search and filters
            // as the listing but no paging or ordering.
            if (includeStatus)
            {
                (int total, int underReviewCount, int reviewedCount, int rejectedCount) statusCount =
                    mCodeReviewsQuery.GetReviewsStatusCount(
                        orgName,
                        repId,
                        search,
                        filterOwner ?? Array.Empty<string>(),
                        filterReviewer ?? Array.Empty<string>(),
                        filterStatus ?? Array.Empty<CodeReviewStatusEnum>(),
                        filterReviewerStatus ?? Array.Empty<CodeReviewStatusEnum>(),
                        codeReviewTargets ?? Array.Empty<(CodeReviewTargetTypeEnum, long)>(),
                        seid,
                        plasticMethodCall);

                // rejectedCount is published as ReworkRequiredCount in the response model below.
                total = statusCount.total;
                underReviewCount = statusCount.underReviewCount;
                reviewedCount = statusCount.reviewedCount;
                rejectedCount = statusCount.rejectedCount;
                // This count ignores the request's filters and search. It always counts reviews
                // assigned to the caller that are ReworkRequired or UnderReview.
                assignedToMe = mCodeReviewsQuery.GetCodeReviewsAssignedToMe(
                    orgName,
                    repId,
                    new CodeReviewStatusEnum[]
                    {
                        CodeReviewStatusEnum.ReworkRequired,
                        CodeReviewStatusEnum.UnderReview
                    },
                    seid,
                    plasticMethodCall);
            }

            // The paged listing query. Its result carries the offsets and direction the client
            // needs to request the next or previous page.
            var result = mCodeReviewsQuery.GetAll(
                orgName,
                repId,
                repoName,
                search,
                nextOffset,
                previousOffset,
                limit,
                orderByType,
                orderByDirection,
                filterOwner ?? Array.Empty<string>(),
                filterReviewer ?? Array.Empty<string>(),
                filterStatus ?? Array.Empty<CodeReviewStatusEnum>(),
                filterReviewerStatus ?? Array.Empty<CodeReviewStatusEnum>(),
                codeReviewTargets ?? Array.Empty<(CodeReviewTargetTypeEnum, long)>(),
                includeMergeInfo,
                seid,
                plasticMethodCall);

            // Direction is sent as its enum name string.
            var codeReviewsModel = new CodeReviewsModel
            {
                Reviews = result.Result,
                NextOffset = result.NextOffset,
                PreviousOffset = result.PreviousOffset,
                Direction = result.Direction.ToString(),
                Total = total,
                UnderReviewCount = underReviewCount,
                ReviewedCount = reviewedCount,
                ReworkRequiredCount = rejectedCount,
                AssignedToMe = assignedToMe
            };

            return Ok(codeReviewsModel);
        }


        /// <summary>
        /// Also allow the post for the GetAll method. It is an alternative to allow the filters in the body
        /// </summary>
        [HttpPost("retrieve")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult RetrieveAllCodeReviews(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CodeReviewsFilter body,
            [FromQuery] uint nextOffset = 0,
            [FromQuery] uint previousOffset = 0,
            [FromQuery] uint limit = 0,
            [FromQuery] string search = null,
            [FromQuery] CodeReviewOrderByType orderByType = CodeReviewOrderByType.Id,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.None,
            [FromQuery] bool includeStatus = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            // Filters come from the body and paging, search and ordering come from the query
            // string. Passing body.filterTargets as text means it goes through the same JSON
            // parsing and 400 handling as in GetAll.
            return GetAll(
                orgName,
                repoName,
                nextOffset,
                previousOffset,
                limit,
                body.filterOwner,
                body.filterReviewer,
                search,
                body.filterStatus,
                body.filterReviewerStatus,
                orderByType,
                orderByDirection,
                body.filterTargets,
                includeStatus,
                includeMergeInfo);
        }

        [HttpPost("{codeReviewId:long}/comments/{commentId:long}/resolve")]
        [ProducesResponseType(204, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult SetCommentAppliedInChangeset(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long commentId,
            [FromBody] SetCommentAppliedInChangesetModel model)
        {
            // The comment is located by commentId alone within the repository, and the changeset
            // it was applied in comes from the body.
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            mCodeReviewsQuery.SetCommentAppliedInChangeset(orgName, repId, commentId, model.ChangesetId, seid, plasticMethodCall);
            return Ok();
        }

        [HttpPost("{codeReviewId:long}/reviewers")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult AddReviewers(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int codeReviewId,
            [FromBody] AddCodeReviewersModelV2 newReviewers)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var reviewersModel = new List<CodeReviewerModel>();

            // Each reviewer is added with a separate query call, in body order. If one call
            // throws, the earlier calls have already been made and their results are not returned.
            foreach (AddCodeReviewerModelV2 reviewer in newReviewers.Reviewers)
            {
                CodeReviewerModel newReviewer = mCodeReviewsQuery.AddReviewer(
                    orgName,
                    repId,
                    codeReviewId,
                    reviewer.Reviewer,
                    reviewer.IsGroup.GetValueOrDefault(),
                    seid,
                    plasticMethodCall);
                reviewersModel.Add(newReviewer);
            }

            return Ok(reviewersModel);
        }

        /// <summary>
        /// Single-reviewer variant of AddReviewers under PUT. It takes one reviewer object instead
        /// of a list and returns that one reviewer.
        /// </summary>
        [HttpPut("{codeReviewId:long}/reviewers")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult AddReviewer(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int codeReviewId,
            [FromBody] AddCodeReviewerModelV2 createCodeReviewerModel
        )
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var result = mCodeReviewsQuery.AddReviewer(
                orgName,
                repId,
                codeReviewId,
                createCodeReviewerModel.Reviewer,
                createCodeReviewerModel.IsGroup.GetValueOrDefault(),
                seid,
                plasticMethodCall);

            return Ok(result);
        }

        /// <summary>
        /// Maps reviewer names to SEIDs within the organization, keeping input order. A null input
        /// returns null instead of an empty list, so callers can tell "not given" from "empty". The
        /// list is sized up front to the input count.
        /// </summary>
        List<SEID> GetReviewerSeids(string orgName, IReadOnlyList<CreateReviewerModel> createReviewers)
        {
            if (createReviewers == null)
            {
                return null;
            }

            List<SEID> reviewers = new List<SEID>(createReviewers.Count);

            foreach (var reviewer in createReviewers)
            {
                var seid = mSeidNameResolver.ResolveSeidFromName(orgName, reviewer.Reviewer, reviewer.IsGroup.GetValueOrDefault());

                if (seid == null)
                {
                    // An unresolvable name stops the whole conversion; no partial list is
                    // returned.
                    throw new ArgumentException($"Reviewer {reviewer.Reviewer} not found");
                }

                reviewers.Add(seid);
            }

            return reviewers;
        }
    }
}
