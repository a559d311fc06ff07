/*
 * Exposes version 2 label endpoints under an organization- and repository-scoped route: paged
 * listing, fetch by numeric id, create, partial update, single delete and batch delete. Unlike the
 * version 1 controller, no action authenticates or resolves the repository itself; each one reads
 * the session id and repository id from per-request HttpContext storage and passes them, together
 * with the PlasticMethodCall, to the query services. Labels go through ILabelsQuery, comment
 * updates through IItemsQuery, and xlink discovery for create through IXlinkQuery. There is no
 * try/catch except in the batch delete, so failures in the other actions propagate out of the
 * action.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Every action receives orgName and repoName from this class-level route template.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/labels")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Authorize]
    public class LabelsControllerV2 : ControllerBase
    {
        /// <summary>
        /// The three query services are stored once and are the controller's only state.
        /// </summary>
        public LabelsControllerV2(ILabelsQuery labelsQuery, IItemsQuery itemsQuery, IXlinkQuery xlinkQuery)
        {
            mLabelsQuery = labelsQuery;
            mItemsQuery = itemsQuery;
            mXlinkQuery = xlinkQuery;
        }

        /// <summary>
        /// The paging, search, ordering and date arguments are passed to the query without being
        /// checked here; defaults are zero offsets and limit, Date ordering and
        /// OrderByDirection.None.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(LabelModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] string search = null,
            [FromQuery] uint nextOffset = 0,
            [FromQuery] uint previousOffset = 0,
            [FromQuery] uint limit = 0,
            [FromQuery] DateTimeOffset? start = null,
            [FromQuery] DateTimeOffset? end = null,
            [FromQuery] LabelOrderByType orderByType = LabelOrderByType.Date,
            [FromQuery] OrderByDirection orderByDirection = OrderByDirection.None)
        {
            // The session id and repository id come from HttpContext storage keyed by this request
            // rather than from an authentication call, and the same pattern repeats in every
            // action below.
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            Queries.ModelWithOffset<LabelModel> labels = mLabelsQuery.GetAll(
                orgName,
                repId,
                search,
                nextOffset,
                previousOffset,
                limit,
                orderByType,
                orderByDirection,
                UtcDate.GetFromOffset(start),
                UtcDate.GetFromOffset(end),
                seid,
                plasticCall);

            return Ok(labels);
        }

        /// <summary>
        /// The long constraint means a non-numeric last segment does not match this action at all.
        /// </summary>
        [HttpGet("{labelId:long}")]
        [ProducesResponseType(typeof(LabelModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long labelId,
            [FromQuery] bool includeAttributeValues = false)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            LabelModel label = mLabelsQuery.Get(
                orgName, repId, labelId, includeAttributeValues, seid, plasticCall);

            // A null result is reported as not found by numeric id.
            return label != null
                ? Ok(label)
                : Errors.BuildLabelNotFoundError(labelId);
        }

        [HttpPost]
        [ProducesResponseType(typeof(LabelModel), 201)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateLabelRequest request)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // The primary label is created first, so if the xlink step below throws, this label
            // still exists.
            LabelModel label = mLabelsQuery.Create(orgName, repId, request, seid, plasticCall);

            // Comparing with true makes a missing value behave like false, so xlinked repositories
            // are labeled only when the client asks for it.
            if (request.ApplyLabelToXLinkRepositories == true)
            {
                // Xlinks are looked up in the tree of the changeset named in the request; when
                // none are found, no extra label creation is attempted.
                List<Codice.CM.Common.Tree.Xlink> xlinks = mXlinkQuery.GetXlinksInTree(
                    orgName, repId, request.Changeset, seid, plasticCall);

                if (xlinks.Count > 0)
                {
                    mLabelsQuery.CreateXLinkLabels(orgName, request.Name,
                        request.Comment, xlinks, seid, plasticCall);
                }
            }

            // Returns 201 whose location points at the Get action for the new label's id, with the
            // label as the body.
            return CreatedAtAction(
                "Get", new { orgName = orgName, repoName = repoName, labelId = label.Id }, label);
        }

        [HttpPatch("{labelId:long}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long labelId,
            [FromBody] UpdateLabelRequest request)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Each field is optional and a null field is left unchanged; a body with both fields
            // null changes nothing and still returns 200.
            if (request.Name != null)
            {
                mLabelsQuery.Rename(orgName, repId, labelId, request.Name, seid, plasticCall);
            }

            if (request.Comment != null)
            {
                // The comment is updated through the items query using the label id; if this call
                // throws, a rename made above has already taken effect.
                mItemsQuery.UpdateObject(orgName, repId, request.Comment, labelId, seid, plasticCall);
            }

            return Ok();
        }

        [HttpDelete("{labelId:long}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long labelId)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // Returns 204 with no body once the query returns.
            mLabelsQuery.Delete(orgName, repId, labelId, seid, plasticCall);

            return NoContent();
        }

        /// <summary>
        /// Deletes each listed id on its own, so one failure does not stop the others; the outcome
        /// is reported per id.
        /// </summary>
        [HttpDelete]
        [ProducesResponseType(typeof(BatchResponse), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DeleteMany(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] long[] ids)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            List<BatchFailure> failures = new List<BatchFailure>();

            // An empty or missing ids list runs no deletes and falls through to the 204 below.
            foreach (long id in ids)
            {
                try
                {
                    mLabelsQuery.Delete(orgName, repId, id, seid, plasticCall);
                }
                catch (CmSecurityAclException ex)
                {
                    // ACL failures are recorded as 403 and any other exception as 500, using the
                    // exception message; the loop then continues with the next id.
                    failures.Add(new BatchFailure(id, null, 403, ex.Message));
                }
                catch (Exception ex)
                {
                    failures.Add(new BatchFailure(id, null, 500, ex.Message));
                }
            }

            if (failures.Count == 0)
            {
                return NoContent();
            }

            // 207 lists only the failed ids; for ids 1, 2 and 3 where only 2 is refused by ACL,
            // the body holds one failure for id 2 with status 403.
            return StatusCode(207, new BatchResponse(failures));
        }

        /// <summary>
        /// Injected collaborators, set only in the constructor.
        /// </summary>
        readonly ILabelsQuery mLabelsQuery;
        readonly IItemsQuery mItemsQuery;
        readonly IXlinkQuery mXlinkQuery;
    }
}
