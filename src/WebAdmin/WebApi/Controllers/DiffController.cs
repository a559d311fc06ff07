/*
 * Serves HTTP GET and POST endpoints that return diffs of branches, labels, changesets (by number
 * or by GUID), shelves, revision pairs and xlinks within a repository, each under a plain route
 * and an organization-scoped route. Every route without an organization segment forwards to its
 * organization overload with an empty organization name. Every organization overload then runs the
 * same chain: read the per-request call object from the HTTP context, authenticate it into a
 * session id, resolve the repository name to an id, optionally confirm the target exists, and ask
 * the diff query for a model. Each step can end the request early with an error response, and
 * BuildResult turns a null model into a bad-request error and a non-null one into 200 OK.
 * Exceptions raised anywhere in the chain are caught and converted into an error response instead
 * of leaving the action.
 */
#nullable enable

using System;
using System.Net.Mime;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Attribute routes under api/v1 map each URL shape to one action. The int and guid route
    /// constraints let the numeric and GUID changeset URLs share the same path shape without
    /// clashing.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes(MediaTypeNames.Application.Json)]
    [Produces(MediaTypeNames.Application.Json)]
    public class DiffController : ControllerBase
    {
        /// <summary>
        /// Receives the query and authentication services, which ASP.NET Core resolves when it
        /// constructs the controller. They are stored without null checks, so a missing service
        /// would only fail later, inside an action's try block, where it becomes the exception
        /// error response.
        /// </summary>
        public DiffController(
            IRepositoriesQuery repositoriesQuery,
            IBranchesQuery branchesQuery,
            ILabelsQuery labelsQuery,
            IChangesetsQuery changesetsQuery,
            IDiffQuery diffQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mBranchesQuery = branchesQuery;
            mLabelsQuery = labelsQuery;
            mChangesetsQuery = changesetsQuery;
            mDiffQuery = diffQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The catch-all {*branchName} lets a branch name span several segments, so
        /// repos/r/diff/branch/main/task1 binds branchName as main/task1.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/branch/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffBranch(
            [FromRoute] string repoName,
            [FromRoute] string? branchName)
        {
            // The empty organization passed here is the same value the organization overload
            // substitutes for a null orgName, so both routes reach the queries with identical
            // input.
            return DiffBranch(
                string.Empty,
                repoName,
                branchName);
        }

        /// <summary>
        /// Checks that the branch exists before diffing, so an unknown branch produces the
        /// branch-not-found error instead of reaching the diff query.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/branch/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffBranch(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string? branchName)
        {
            // All steps sit in one try block, so a failure in any of them, including
            // authentication, yields the exception error response.
            try
            {
                // Normalizes a null organization to empty, so the queries below always receive a
                // non-null organization string.
                if (orgName == null)
                    orgName = string.Empty;

                // The same call object is handed to authentication and to every query below.
                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authentication runs before any repository lookup, so an invalid token is
                // reported without touching the repository. The organization name is part of the
                // authentication input.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                // A null session id means the request could not be authenticated; no further query
                // runs.
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // Resolves the repository name within the organization under the caller's session.
                // RepId.Invalid signals that no repository matched.
                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The existence check uses the same session id as the diff, so both run under the
                // caller's identity.
                if (!mBranchesQuery.Exists(orgName, repId, branchName, seid, call))
                    return Errors.BuildBranchNotFoundError(branchName);

                // The diff query receives both the repository name and its resolved id.
                // BuildResult maps a null model to a bad-request error.
                return BuildResult(mDiffQuery.DiffBranch(orgName, repoName, repId, branchName, seid, call));
            }
            catch (Exception e)
            {
                // Converts any exception into an error response, so the action never throws to the
                // framework.
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// The label route has a single segment after label/, unlike the catch-all branch route, so
        /// it matches only one path segment.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/label/{labelName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffLabel(
            [FromRoute] string repoName,
            [FromRoute] string? labelName)
        {
            // Forwards with an empty organization, as the other organization-less routes do.
            return DiffLabel(
                string.Empty,
                repoName,
                labelName);
        }

        /// <summary>
        /// Same chain as the branch diff, with the label existence check in place of the branch
        /// check.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/label/{labelName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffLabel(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string? labelName)
        {
            // All lookups and the diff sit in one try block, so any exception yields the exception
            // error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // An unknown label ends the request with the label error naming the requested
                // label.
                if (!mLabelsQuery.Exists(orgName, repId, labelName, seid, call))
                    return Errors.BuildLabelNotFoundError(labelName);

                return BuildResult(mDiffQuery.DiffLabel(orgName, repoName, repId, labelName, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Single-changeset diff without an organization. The int constraint keeps GUID values off
        /// this route; they go to DiffChangesetGuid.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/changeset/{source:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangeset(
            [FromRoute] string repoName,
            [FromRoute] int source)
        {
            // Calls the three-argument organization overload, which in turn passes a null
            // destination.
            return DiffChangeset(
                string.Empty,
                repoName,
                source);
        }

        /// <summary>
        /// Two-changeset route without an organization; both trailing segments must parse as
        /// integers.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/changeset/{source:int}/{destination:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangeset(
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int? destination)
        {
            // The destination always has a value on this route, so the organization overload takes
            // its two-changeset path.
            return DiffChangeset(
                string.Empty,
                repoName,
                source,
                destination);
        }

        /// <summary>
        /// Organization route for a single changeset, with no destination segment.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/changeset/{source:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangeset(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int source)
        {
            // A null destination selects the single-changeset diff in the four-argument overload.
            return DiffChangeset(
                orgName,
                repoName,
                source,
                null);
        }

        /// <summary>
        /// Source 10 with destination 12 checks that both changesets exist and calls
        /// DiffChangesets. Source 10 alone checks only 10 and calls DiffChangeset.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/changeset/{source:int}/{destination:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangeset(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int? destination)
        {
            // The shared try block turns a failure in any step below into the exception error
            // response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The source is checked first, so when both changesets are missing the error names
                // the source.
                if (!mChangesetsQuery.Exists(orgName, repId, source, seid, call))
                    return Errors.BuildChangesetNotFoundError(source);

                // Without a destination, only the source changeset's own changes are diffed and
                // the destination check is skipped.
                if (!destination.HasValue)
                {
                    return BuildResult(mDiffQuery.DiffChangeset(orgName, repoName, repId, source, seid, call));
                }

                // The destination is validated only after the source has passed.
                if (!mChangesetsQuery.Exists(orgName, repId, destination.Value, seid, call))
                    return Errors.BuildChangesetNotFoundError(destination.Value);

                // Source and destination are passed in route order; this code does not compare or
                // reorder them.
                return BuildResult(mDiffQuery.DiffChangesets(orgName, repoName, repId, source, destination.Value, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Changeset identified by GUID. The guid constraint routes GUID-shaped segments here
        /// instead of to the int routes.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/changeset/{csetGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangesetGuid(
            [FromRoute] string repoName,
            [FromRoute] Guid csetGuid)
        {
            // Forwards with an empty organization.
            return DiffChangesetGuid(
                string.Empty,
                repoName,
                csetGuid);
        }

        /// <summary>
        /// Same chain as the numeric changeset diff, with the existence check and the diff both
        /// keyed by GUID. There is no two-changeset form for GUIDs.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/changeset/{csetGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangesetGuid(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] Guid csetGuid)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // A missing GUID produces the changeset-not-found error carrying that GUID.
                if (!mChangesetsQuery.Exists(orgName, repId, csetGuid, seid, call))
                    return Errors.BuildChangesetNotFoundError(csetGuid);

                return BuildResult(mDiffQuery.DiffChangeset(orgName, repoName, repId, csetGuid, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Shelve diff without an organization; shelveId must parse as an integer.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/shelve/{shelveId:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffShelve(
            [FromRoute] string repoName,
            [FromRoute] int shelveId)
        {
            // Forwards with an empty organization.
            return DiffShelve(
                string.Empty,
                repoName,
                shelveId);
        }

        /// <summary>
        /// Shelves go through the changeset queries rather than through a separate shelve query.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/shelve/{shelveId:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(DiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffShelve(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int shelveId)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The shelve is looked up as a changeset with the negated id. For example,
                // shelveId 5 is checked as changeset -5, while the not-found error still reports
                // 5. The int constraint also admits negatives, so shelveId -3 would be checked as
                // changeset 3.
                if (!mChangesetsQuery.Exists(orgName, repId, -shelveId, seid, call))
                    return Errors.BuildShelveNotFoundError(shelveId);

                // Reuses the single-changeset diff with the same negated id, so a shelve diff
                // returns the changeset diff's model.
                return BuildResult(mDiffQuery.DiffChangeset(orgName, repoName, repId, -shelveId, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// The key comes from the X-Encryption-Key header. This overload declares no query
        /// parameters, so includeFields, isSemantic, comparisonType and pendingToIntegrate are
        /// fixed on this route.
        /// </summary>
        [HttpGet("repos/{repoName}/extended-diff/branch/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffBranch(
            [FromRoute] string repoName,
            [FromRoute] string? branchName,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey)
        {
            // Passes the same values the organization overload uses as defaults: no extra fields,
            // non-semantic, IgnoreEolWhiteSpaces and pendingToIntegrate false.
            return ExtendedDiffBranch(
                string.Empty,
                repoName,
                branchName,
                encryptionKey,
                string.Empty,
                false,
                ComparisonType.IgnoreEolWhiteSpaces,
                false);
        }

        /// <summary>
        /// Options come from the query string, for example
        /// ?includeFields=diffInfo&amp;isSemantic=true. A missing header leaves encryptionKey null,
        /// and it is passed on unchanged.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/extended-diff/branch/{*branchName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffBranch(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string? branchName,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces,
            [FromQuery] bool pendingToIntegrate = false)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // No branch existence check runs here, unlike DiffBranch. The diff query's
                // handling of an unknown branch decides the response: a null model becomes a bad
                // request, and an exception becomes the exception error. includeFields is tested
                // with a case-sensitive substring match, so diffInfo,other enables diff info and
                // DiffInfo does not.
                return BuildResult(mDiffQuery.ExtendedDiffBranch(
                    orgName, repId, branchName, seid, call, encryptionKey,
                    includeFields.Contains("diffInfo"), isSemantic, comparisonType, pendingToIntegrate));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Like the extended branch diff, this route reads only the header; its query options are
        /// fixed.
        /// </summary>
        [HttpGet("repos/{repoName}/extended-diff/label/{labelName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffLabel(
            [FromRoute] string repoName,
            [FromRoute] string? labelName,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey)
        {
            // Uses the organization overload's defaults. Labels have no pendingToIntegrate option.
            return ExtendedDiffLabel(
                string.Empty,
                repoName,
                labelName,
                encryptionKey,
                string.Empty,
                false,
                ComparisonType.IgnoreEolWhiteSpaces);
        }

        /// <summary>
        /// Accepts the same query options as the extended branch diff, minus pendingToIntegrate.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/extended-diff/label/{labelName}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffLabel(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string? labelName,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // No label existence check precedes the call. The same substring test on
                // includeFields decides whether diff info is included.
                return BuildResult(mDiffQuery.ExtendedDiffLabel(
                    orgName, repId, labelName, seid, call, encryptionKey,
                    includeFields.Contains("diffInfo"), isSemantic, comparisonType));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// The optional {destination:int?} segment lets one route serve both the single-changeset
        /// and the two-changeset extended diff, whereas the plain diff uses separate routes.
        /// </summary>
        [HttpGet("repos/{repoName}/extended-diff/changeset/{source:int}/{destination:int?}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffChangeset(
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int? destination,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey)
        {
            // Forwards with an empty organization and the default options, passing the possibly
            // null destination through.
            return ExtendedDiffChangeset(
                string.Empty,
                repoName,
                source,
                destination,
                encryptionKey,
                string.Empty,
                false,
                ComparisonType.IgnoreEolWhiteSpaces);
        }

        /// <summary>
        /// Organization route for the extended changeset diff, with query options and the header
        /// key.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/extended-diff/changeset/{source:int}/{destination:int?}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffChangeset(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int? destination,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Computed once because both paths below need it.
                bool includeDiffInfo = includeFields.Contains("diffInfo");

                // Without a destination, the single-changeset extended diff runs. Neither
                // changeset is checked for existence first, unlike DiffChangeset.
                if (!destination.HasValue)
                {
                    return BuildResult(mDiffQuery.ExtendedDiffChangeset(
                        orgName, repId, source, seid, call, encryptionKey,
                        includeDiffInfo, isSemantic, comparisonType));
                }

                // For example, …/extended-diff/changeset/10/12 passes 10 as source and 12 as
                // destination.
                return BuildResult(mDiffQuery.ExtendedDiffChangesets(
                    orgName, repId, source, destination.Value, seid, call, encryptionKey,
                    includeDiffInfo, isSemantic, comparisonType));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// GUID variant of the extended changeset diff; neither of its routes declares query
        /// options.
        /// </summary>
        [HttpGet("repos/{repoName}/extended-diff/changeset/{csetGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffChangesetGuid(
            [FromRoute] string repoName,
            [FromRoute] Guid csetGuid,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey)
        {
            // Forwards with an empty organization and the header key.
            return ExtendedDiffChangesetGuid(
                string.Empty,
                repoName,
                csetGuid,
                encryptionKey);
        }

        /// <summary>
        /// The diff is called with diff info off, non-semantic and IgnoreEolWhiteSpaces, so only
        /// the header key varies between requests.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/extended-diff/changeset/{csetGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffChangesetGuid(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] Guid csetGuid,
            [FromHeader(Name = "X-Encryption-Key")] string? encryptionKey)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                // Same lookup as in the other actions, with the type written out.
                PlasticPipe.Server.PlasticMethodCall call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();
                // The repository is resolved only after authentication has succeeded.
                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // No existence check on the GUID precedes the diff; a null model becomes a bad
                // request.
                return BuildResult(mDiffQuery.ExtendedDiffChangeset(
                    orgName, repId, csetGuid, seid, call, encryptionKey, false, false, ComparisonType.IgnoreEolWhiteSpaces));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Reads neither the encryption-key header nor any query option.
        /// </summary>
        [HttpGet("repos/{repoName}/extended-diff/shelve/{shelveId:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffShelve(
            [FromRoute] string repoName,
            [FromRoute] int shelveId)
        {
            // Forwards with an empty organization.
            return ExtendedDiffShelve(
                string.Empty,
                repoName,
                shelveId);
        }

        /// <summary>
        /// Extended counterpart of DiffShelve, also routed through the changeset queries.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/extended-diff/shelve/{shelveId:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ExtendedDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ExtendedDiffShelve(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int shelveId)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Uses the same negated id as DiffShelve: shelveId 7 is checked as changeset -7,
                // and the error reports 7.
                if (!mChangesetsQuery.Exists(orgName, repId, -shelveId, seid, call))
                    return Errors.BuildShelveNotFoundError(shelveId);

                // Passes a null encryption key and fixed options, so the extended shelve diff has
                // no header or query controls.
                return BuildResult(mDiffQuery.ExtendedDiffChangeset(
                    orgName, repId, -shelveId, seid, call, null, false, false, ComparisonType.IgnoreEolWhiteSpaces));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// POST route whose encryption key arrives in the JSON request body as an
        /// EncryptionKeyModel rather than in a header.
        /// </summary>
        [HttpPost("repos/{repoName}/diff/revision/{source:int}/{destination:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(RevisionDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffRevisions(
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int destination,
            [FromQuery] bool isSemantic,
            [FromQuery] ComparisonType comparisonTypes,
            [FromBody] EncryptionKeyModel encryptionKeyModel)
        {
            // The organization overload takes encryptionKeyModel before the comparison type. This
            // route binds the comparison type from the comparisonTypes query key, while the
            // organization route binds it from comparisonType.
            return DiffRevisions(string.Empty, repoName, source, destination, isSemantic, encryptionKeyModel, comparisonTypes);
        }

        /// <summary>
        /// When the comparisonType query key is absent, the comparison defaults to
        /// IgnoreEolWhiteSpaces.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/diff/revision/{source:int}/{destination:int}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(RevisionDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffRevisions(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int source,
            [FromRoute] int destination,
            [FromQuery] bool isSemantic,
            [FromBody] EncryptionKeyModel encryptionKeyModel,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                // Unlike the other actions, the call object is fetched with a Try method. When
                // none is stored, call stays null and is passed on as null.
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(
                    HttpContext, out PlasticPipe.Server.PlasticMethodCall? call))
                {
                    // The method is updated before Authenticate, so the call object handed to
                    // authentication already carries InternalReadOnly.
                    call.UpdateMethod(PlasticPipe.PlasticProtocol.Messages.PlasticMethods.InternalReadOnly);
                }

                // Authentication receives the call object as it stands after the optional update.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The repository lookup also receives the possibly updated call object.
                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // No revision existence check runs. The key is read from the body model and handed
                // to the diff query with the semantic flag and the comparison type.
                return BuildResult(mDiffQuery.DiffRevisions(
                    orgName, repId, source, destination, isSemantic, comparisonType, encryptionKeyModel.EncryptionKey, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// The catch-all {*path} takes the rest of the URL, so a path with slashes such as
        /// lib/xlinked binds whole.
        /// </summary>
        [HttpGet("repos/{repoName}/diff/xlink/{srcCsetId:int}/{dstCsetId:int}/{*path}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(RevisionDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffXlinks(
            [FromRoute] string repoName,
            [FromRoute] int srcCsetId,
            [FromRoute] int dstCsetId,
            [FromRoute] string path)
        {
            // Forwards with an empty organization and the raw path.
            return DiffXlinks(
                string.Empty,
                repoName,
                srcCsetId,
                dstCsetId,
                path);
        }

        /// <summary>
        /// Organization route for the xlink diff between two changesets.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/diff/xlink/{srcCsetId:int}/{dstCsetId:int}/{*path}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(RevisionDiffModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffXlinks(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int srcCsetId,
            [FromRoute] int dstCsetId,
            [FromRoute] string path)
        {
            // The shared try block converts any failure into the exception error response.
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                var call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, call);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The route value has no leading slash, so one is prepended: lib/xlinked becomes
                // /lib/xlinked, and a null or empty path becomes just /. Neither changeset is
                // checked for existence here.
                return BuildResult(mDiffQuery.DiffXlinks(orgName, repId, srcCsetId, dstCsetId, "/" + path, seid, call));
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Every action ends here. A non-null model becomes 200 OK with the model as the JSON body.
        /// A null model becomes a bad-request error with a fixed message, the only way these
        /// actions report that a diff query returned nothing.
        /// </summary>
        IActionResult BuildResult(object? model)
        {
            if (model != null)
                return Ok(model);

            return Errors.BuildBadRequestError("The diff could not be calculated.");
        }

        /// <summary>
        /// These readonly references are set once in the constructor and shared by all actions of
        /// the controller instance.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IDiffQuery mDiffQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
