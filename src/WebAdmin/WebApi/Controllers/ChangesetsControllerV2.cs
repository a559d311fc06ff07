/*
 * Serves the version 2 changeset endpoints under one organization and repository: a paged,
 * searchable, filtered and ordered list, deletion of a single changeset, and an edit of a
 * changeset's comment. Every action reads the method call, the session and the repository id from
 * per-request HttpContext storage, then passes those same three values to each query it makes.
 * Listing first turns branch names into ids, or checks the supplied ids, and stops with 404 on the
 * first branch that does not resolve. Update reads the changeset before it writes anything.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Version 2 endpoints. The actions do not authenticate: the session and repository id are read
    /// from per-request storage. There is no try/catch, so exceptions are not converted here.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/changesets")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ChangesetsControllerV2 : ControllerBase
    {
        /// <summary>
        /// Handles the list, single-read and delete operations. Update uses it only to fetch the
        /// current changeset.
        /// </summary>
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IBranchesQuery mBranchesQuery;
        /// <summary>
        /// Only Update uses this query, and only to write a new changeset comment.
        /// </summary>
        readonly IItemsQuery mItemsQuery;

        /// <summary>
        /// The three queries are stored as given, with no null checks, and every action shares
        /// them.
        /// </summary>
        public ChangesetsControllerV2(
            IChangesetsQuery changesetsQuery,
            IBranchesQuery branchesQuery,
            IItemsQuery itemsQuery)
        {
            mChangesetsQuery = changesetsQuery;
            mBranchesQuery = branchesQuery;
            mItemsQuery = itemsQuery;
        }

        /// <summary>
        /// Has no route segment of its own, so it answers GET on the class route. By default both
        /// offsets and the limit are 0, and results are ordered by Id descending.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<ChangesetModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] uint nextOffset = 0,
            [FromQuery] uint previousOffset = 0,
            [FromQuery] uint limit = 0,
            [FromQuery] string search = null,
            [FromQuery] DateTimeOffset? filterStartDate = null,
            [FromQuery] DateTimeOffset? filterEndDate = null,
            [FromQuery] long[] filterBranchIds = null,
            [FromQuery] string[] filterBranchName = null,
            [FromQuery] string[] filterAuthor = null,
            [FromQuery] ChangesetOrderByType orderByType = ChangesetOrderByType.Id,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.Desc,
            [FromQuery] bool includeCanBeDeleted = false,
            [FromQuery] bool includeMergeInfo = false,
            [FromQuery] bool hidden = false)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            // The session comes from request storage rather than from a check made here, so it
            // depends on whatever filled that storage earlier in the request.
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            // The repository id is fetched by name from request storage. This action performs no
            // RepId.Invalid check.
            RepId repId = PlasticRepIdHttpContextStorage
                .FetchRepId(HttpContext, repoName);

            // Branch names take precedence. Any filterBranchIds sent with them are replaced by the
            // resolved ids, in the same order as the names.
            if (filterBranchName != null && filterBranchName.Length > 0)
            {
                // The new array has one slot per name. For example, names ["main", "task1"]
                // produce an array of length 2, whatever ids the caller sent.
                filterBranchIds = new long[filterBranchName.Length];

                for (int index = 0; index < filterBranchIds.Length; index++)
                {
                    string branchName = filterBranchName[index];

                    // An empty name or the first unknown name fails the whole request. Ids already
                    // resolved are discarded.
                    if (string.IsNullOrEmpty(branchName) ||
                        !mBranchesQuery.Exists(orgName, repId, branchName, seid, methodCall))
                    {
                        return Errors.BuildBranchNotFoundError(branchName);
                    }

                    // Each resolved id goes into the same index as its name, so filterBranchIds[1]
                    // holds the id for filterBranchName[1].
                    filterBranchIds[index] =  mBranchesQuery.GetBranchId(orgName, repId, branchName, seid, methodCall);
                }
            }
            else if (filterBranchIds != null && filterBranchIds.Length > 0)
            {
                // Every supplied id is checked, duplicates included. The first id that does not
                // exist ends the request with 404, and that id is given as text.
                foreach (long branchId in filterBranchIds)
                {
                    if (!mBranchesQuery.Exists(
                            orgName,
                            repId,
                            branchId,
                            seid,
                            methodCall))
                    {
                        return Errors.BuildBranchNotFoundError(branchId.ToString());
                    }
                }
            }

            // The two dates are converted by UtcDate.GetFromOffset. The branch ids passed here are
            // either the resolved ones or the checked ones, and they stay null when neither filter
            // was sent. Authors and the search text are passed through unchecked.
            return Ok(
                mChangesetsQuery.GetAll(
                    orgName,
                    repId,
                    nextOffset,
                    previousOffset,
                    limit,
                    search,
                    UtcDate.GetFromOffset(filterStartDate),
                    UtcDate.GetFromOffset(filterEndDate),
                    filterBranchIds,
                    filterAuthor,
                    orderByType,
                    orderByDirection,
                    includeCanBeDeleted,
                    includeMergeInfo,
                    hidden,
                    seid,
                    methodCall));
        }

        /// <summary>
        /// The changeset id segment has no type constraint, so the action binds it to a long.
        /// Because of [ApiController], a value that does not bind is answered with 400 before this
        /// method runs.
        /// </summary>
        [HttpDelete]
        [Route("{changesetId}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long changesetId)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            RepId repId = PlasticRepIdHttpContextStorage
                .FetchRepId(HttpContext, repoName);

            // There is no existence check before deleting. A false result is answered with 400 and
            // a message.
            bool isDeleted = mChangesetsQuery.DeleteChangeset(
                orgName,
                repId,
                changesetId,
                seid,
                methodCall);

            // A successful delete returns 204 with no body.
            if (isDeleted)
            {
                return NoContent();
            }

            // The plain-text message names the id that was requested.
            return BadRequest($"The changeset {changesetId} could not be deleted");
        }

        [HttpPatch]
        [Route("{changesetId}")]
        [ProducesResponseType(typeof(ChangesetModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long changesetId,
            [FromBody] UpdateChangesetRequest updateChangesetRequest,
            [FromQuery] bool hidden = false)
        {
            // These are the same three per-request reads that GetAll and Delete use, so a PATCH
            // sees the same session and repository.
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            RepId repId = PlasticRepIdHttpContextStorage
                .FetchRepId(HttpContext, repoName);

            // The changeset is read first, so a missing id returns 404 before any write.
            // GetChangeset takes an int, so the route's long id is narrowed here.
            ChangesetModel changesetModel = mChangesetsQuery.GetChangeset(
                orgName,
                repId,
                (int)changesetId,
                false,
                false,
                false,
                hidden,
                seid,
                methodCall);

            // The id in the not-found error is the long from the route, not the narrowed int.
            if (changesetModel == null)
            {
                return Errors.BuildChangesetNotFoundError(changesetId);
            }

            // A null comment leaves the comment untouched. An empty string is not null and is
            // written.
            if (updateChangesetRequest.Comment != null)
            {
                // The write targets changesetModel.Id, the id of the changeset just fetched,
                // rather than the route value.
                mItemsQuery.UpdateObject(
                    orgName,
                    repId,
                    updateChangesetRequest.Comment,
                    changesetModel.Id,
                    seid,
                    methodCall);

                // The fetched model is patched in place so the response shows the new comment
                // without reading the changeset again.
                changesetModel.Comment = updateChangesetRequest.Comment;
            }

            // The returned model was read with every include flag set to false. Only hidden
            // follows the query string.
            return Ok(changesetModel);
        }
    }
}
