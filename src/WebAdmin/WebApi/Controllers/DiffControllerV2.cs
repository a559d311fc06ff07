/*
 * Exposes read-only diff endpoints for branches, changesets and labels under one organization and
 * repository route, and each returns an ExtendedDiffModel as JSON. Every action follows the same
 * path. It reads the method call, session id and repository id from the current HttpContext, and
 * it checks includeFields to decide whether extended diff info is wanted. It then calls the
 * injected IDiffQuery with either a single source id or a source and destination pair, depending
 * on whether the optional last route segment was given. BuildResult turns a null query result into
 * a 400 error and any other result into a 200.
 */
using System;

using Codice.CM.Server.Devops;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Every action requires an authorized caller and inherits this templated route, so orgName and
    /// repoName are bound from the path of each request.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/diff")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class DiffControllerV2 : ControllerBase
    {
        /// <summary>
        /// The injected IDiffQuery is the only state the controller holds, and every action
        /// delegates its diff work to it.
        /// </summary>
        public DiffControllerV2(IDiffQuery diffQuery)
        {
            mDiffQuery = diffQuery;
        }

        /// <summary>
        /// Two URL shapes reach this action: branches/5 diffs a single branch, while branches/5/9
        /// diffs branch 5 against branch 9. Both ids must parse as long, or the route does not
        /// match.
        /// </summary>
        [HttpGet]
        [Route("branches/{sourceBranchId:long}/{destinationBranchId:long?}")]
        [ProducesResponseType(typeof(ExtendedDiffModel), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffBranch(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long sourceBranchId,
            [FromRoute] long? destinationBranchId,
            [FromHeader(Name = "X-Encryption-Key")] string encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces,
            [FromQuery] bool pendingToIntegrate = false)
        {
            // The method call, seid and repository id come from the HttpContext rather than from
            // the request parameters. repoName is not passed to the query itself, only the value
            // FetchRepId returns for it.
            var plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    HttpContext);

            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            var repoId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // This is a case-sensitive substring test on the raw query value, so
            // includeFields=diffInfo and includeFields=name,diffInfo both enable extended info.
            // The null test keeps an unbound value from throwing.
            bool isExtendedDiff =
                includeFields != null &&
                includeFields.Contains("diffInfo");

            // An omitted optional segment binds as null and selects the single-branch query.
            // pendingToIntegrate reaches both branch queries but none of the changeset or label
            // ones.
            if (destinationBranchId == null)
            {
                return BuildResult(mDiffQuery.ExtendedDiffBranch(
                    orgName,
                    repoId,
                    sourceBranchId,
                    seid,
                    plasticMethodCall,
                    encryptionKey,
                    isExtendedDiff,
                    isSemantic,
                    comparisonType,
                    pendingToIntegrate));
            }

            return BuildResult(mDiffQuery.ExtendedDiffBranches(
                orgName,
                repoId,
                sourceBranchId,
                destinationBranchId.Value,
                seid,
                plasticMethodCall,
                encryptionKey,
                isExtendedDiff,
                isSemantic,
                comparisonType,
                pendingToIntegrate));
        }

        /// <summary>
        /// Follows the same flow as DiffBranch but has no pendingToIntegrate flag. For example,
        /// changesets/12 queries one changeset, and changesets/12/20 compares changeset 12 with
        /// changeset 20.
        /// </summary>
        [HttpGet]
        [Route("changesets/{source:long}/{destination:long?}")]
        [ProducesResponseType(typeof(ExtendedDiffModel), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffChangeset(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long source,
            [FromRoute] long? destination,
            [FromHeader(Name = "X-Encryption-Key")] string encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces)
        {
            var plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    HttpContext);

            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            var repoId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            bool isExtendedDiff =
                includeFields != null &&
                includeFields.Contains("diffInfo");

            if (destination == null)
            {
                return BuildResult(mDiffQuery.ExtendedDiffChangeset(
                    orgName,
                    repoId,
                    source,
                    seid,
                    plasticMethodCall,
                    encryptionKey,
                    isExtendedDiff,
                    isSemantic,
                    comparisonType));
            }

            return BuildResult(mDiffQuery.ExtendedDiffChangesets(
                orgName,
                repoId,
                source,
                destination.Value,
                seid,
                plasticMethodCall,
                encryptionKey,
                isExtendedDiff,
                isSemantic,
                comparisonType));
        }

        /// <summary>
        /// Labels follow the same pattern: labels/3 calls ExtendedDiffLabel, and labels/3/7 calls
        /// ExtendedDiffLabels with 3 as the source and 7 as the destination.
        /// </summary>
        [HttpGet]
        [Route("labels/{source:long}/{destination:long?}")]
        [ProducesResponseType(typeof(ExtendedDiffModel), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DiffLabels(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long source,
            [FromRoute] long? destination,
            [FromHeader(Name = "X-Encryption-Key")] string encryptionKey,
            [FromQuery] string includeFields = "",
            [FromQuery] bool isSemantic = false,
            [FromQuery] ComparisonType comparisonType = ComparisonType.IgnoreEolWhiteSpaces)
        {
            var plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    HttpContext);

            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            var repoId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            bool isExtendedDiff =
                includeFields != null &&
                includeFields.Contains("diffInfo");

            if (destination == null)
            {
                return BuildResult(mDiffQuery.ExtendedDiffLabel(
                    orgName,
                    repoId,
                    source,
                    seid,
                    plasticMethodCall,
                    encryptionKey,
                    isExtendedDiff,
                    isSemantic,
                    comparisonType));
            }

            return BuildResult(mDiffQuery.ExtendedDiffLabels(
                orgName,
                repoId,
                source,
                destination.Value,
                seid,
                plasticMethodCall,
                encryptionKey,
                isExtendedDiff,
                isSemantic,
                comparisonType));
        }

        /// <summary>
        /// A null model is the only failure handled here, and it becomes a 400 with an
        /// ErrorResponse body. Exceptions thrown by the query are not caught in this controller.
        /// </summary>
        IActionResult BuildResult(ExtendedDiffModel model)
        {
            if (model == null)
                return Errors.BuildBadRequestError("The diff could not be calculated.");

            return Ok(model);
        }

        readonly IDiffQuery mDiffQuery;
    }
}
