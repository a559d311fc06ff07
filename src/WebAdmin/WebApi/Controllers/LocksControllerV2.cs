using System;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Lock endpoints for one repository, chosen by organization and repository name in the route.
    /// The class-level Authorize means every action needs an authenticated caller, and bodies are
    /// JSON both ways.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/locks/")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class LocksControllerV2 : ControllerBase
    {
        public LocksControllerV2(ILocksQuery locksQuery)
        {
            mLocksQuery = locksQuery;
        }

        /// <summary>Lists the locks in a repository with options to filter and sort.</summary>
        /// <param name="orgName">Name of the organization.</param>
        /// <param name="repoName">Name of the repository.</param>
        /// <param name="orderByType">Optional. Criteria for sorting the retrieved locks.</param>
        /// <param name="orderByDirection">Optional. Direction for sorting the retrieved locks.</param>
        /// <param name="offset">Optional. Lock offset. Default is 0.</param>
        /// <param name="limit">Optional. Number of locks to return per query. Default is 20.</param>
        /// <param name="search">Optional. String used to filter locks when searching for specific entries.</param>
        /// <param name="filterBranchIds">Optional. Restricts the list to locks on the specified branches.</param>
        /// <param name="filterOwners">Optional. Restricts the list to locks held by the specified owners.</param>
        /// <param name="filterStartDate">Optional. Only DateLocked &gt; FilterStartDate.</param>
        /// <param name="filterEndDate">Optional. Only DateLocked &lt; FilterEndDate.</param>
        [HttpGet]
        [ProducesResponseType(typeof(ModelWithTotal<LockModel>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetLocks(
            string orgName, string repoName,
            [FromQuery] LockOrder? orderByType,
            [FromQuery] OrderByDirection? orderByDirection,
            [FromQuery] string search,
            [FromQuery] long[] filterBranchIds,
            [FromQuery] string[] filterOwners,
            [FromQuery] DateTime? filterStartDate,
            [FromQuery] DateTime? filterEndDate,
            [FromQuery] int offset = 0, [FromQuery] int limit = 20)
        {
            // The session, call context and repository id come from the HttpContext, not from the
            // action's arguments, so the route's repoName only matters through FetchRepId.
            var methodCall = PlasticMethodCallHttpContextStorage.
                GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Offset, limit and every filter reach GetAll exactly as bound. Null filters and empty
            // arrays are not replaced with defaults here.
            return Ok(mLocksQuery.GetAll(
                orgName, repId, offset, limit,
                orderByType, orderByDirection, search,
                filterBranchIds, filterOwners,
                filterStartDate, filterEndDate,
                seid, methodCall));
        }

        /// <summary>Batch delete (or put identical lock) on objects.</summary>
        /// <param name="orgName">Name of the organization.</param>
        /// <param name="repoName">Name of the repository.</param>
        /// <param name="itemIds">Optional. Ids of items to edit locks on.</param>
        /// <param name="holderBranchIds">Id of branch holding the lock.</param>
        /// <param name="editLockType">Type of action to take on locks.</param>
        [HttpDelete]
        [ProducesResponseType(typeof(BatchResponse), StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DeleteMany(
            [FromRoute] string orgName, [FromRoute] string repoName,
            [FromQuery] long[] itemIds, [FromQuery] long[] holderBranchIds = null,
            [FromQuery] EditLockTypeModel editLockType = EditLockTypeModel.Delete)
        {
            // holderBranchIds is optional. Null or empty passes, but otherwise it must pair one to
            // one with itemIds. For example, three itemIds with two holderBranchIds returns 400
            // before any lock is touched.
            if (holderBranchIds != null && holderBranchIds.Length > 0
                && holderBranchIds.Length != itemIds.Length)
            {
                return BuildProblemResult.FromBadRequestMessage(
                    "holderBranchIds, when provided, must have the same length as itemIds.");
            }

            var methodCall = PlasticMethodCallHttpContextStorage.
                GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // When the query string has no editLockType, it defaults to Delete.
            mLocksQuery.EditLocks(orgName, repId, itemIds, holderBranchIds,
                editLockType, seid, methodCall);

            // On success the response is 204 with no body.
            return NoContent();
        }

        readonly ILocksQuery mLocksQuery;
    }
}
