/*
 * Serves the changes of one workbench: a GET that reads them in one of three modes, and two POSTs
 * that queue background publish or update jobs and answer 202 with the queued job. Each action
 * authenticates the caller to a SEID, resolves the workbench to a RepId and records a feature-use
 * event before doing its work, and turns exceptions into problem responses. Publish and update do
 * not run the operation inline; they build a parameters string from the request body and hand it
 * to EnqueueJob together with the controller's Url helper.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WorkbenchApi.Controllers.Jobs.Workbench;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Both routes share the workbenchGuid segment; the short one has no organization or project
    /// segment, so projectGuid binds as null there.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/changes")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/changes")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchChangesController : ControllerBase
    {
        /// <summary>
        /// Injected through the constructor and used by every action to turn the request into a
        /// SEID.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;

        public WorkbenchChangesController(IAuthenticateRequest authenticateRequest)
        {
            this.mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Get the workbench changes.
        /// </summary>
        [HttpGet("")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ChangesModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult GetWorkbenchChanges(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromQuery] Guid? branch,
            [FromQuery] Guid? srcChangeset,
            [FromQuery] Guid? dstChangeset,
            [FromQuery] bool includeSyncExcludedItems = false)
        {
            try
            {
                // A null organization name from the short route is replaced with an empty one
                // before authentication and lookups.
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    plasticMethodCall);

                // A null SEID means authentication failed, and no lookup runs.
                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                // The workbench is resolved before the query parameters are checked, so an unknown
                // workbench gives 404 even when the parameters are invalid.
                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // Branch mode and interval mode cannot be mixed; a branch together with either
                // changeset gives 400.
                if (branch != null && (srcChangeset != null || dstChangeset != null))
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Cannot combine 'branch' with 'srcChangeset' or 'dstChangeset'.");
                }

                // True when exactly one bound is given: src set and dst missing gives false !=
                // true, hence 400, while both set or both missing pass.
                if ((srcChangeset == null) != (dstChangeset == null))
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Both 'srcChangeset' and 'dstChangeset' are required when using an explicit interval.");
                }

                // Recorded only once the parameters are valid, so rejected combinations are not
                // counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "get workbench changes",
                    string.Empty);

                if (branch != null)
                {
                    // Branch mode. Fully qualified because this action shares the helper's name
                    // GetWorkbenchChanges; includeSyncExcludedItems is passed through in every
                    // mode.
                    return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForBranch(
                        organizationName,
                        repId,
                        (Guid)branch,
                        includeSyncExcludedItems,
                        seid,
                        plasticMethodCall));
                }

                // After the check above both bounds are set or both are missing, so this branch is
                // the explicit-interval mode.
                if (srcChangeset != null && dstChangeset != null)
                {
                    return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForChangesets(
                        organizationName,
                        repId,
                        (Guid)srcChangeset,
                        (Guid)dstChangeset,
                        includeSyncExcludedItems,
                        seid,
                        plasticMethodCall));
                }

                // With neither filter given, the changes of the whole workbench are returned.
                return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForWorkbench(
                    organizationName,
                    repId,
                    includeSyncExcludedItems,
                    seid,
                    plasticMethodCall));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Publish the workbench changes.
        /// </summary>
        [HttpPost("publish")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status202Accepted, Type = typeof(JobModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult PublishChanges(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] PublishChangesRequest request)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                // The body is validated right after authentication and before the workbench
                // lookup, so a bad branch name gives 400 even for an unknown workbench.
                if (!ValidatePublishChangesRequest.IsValid(
                    request, out string requestError))
                    return BuildProblemResult.FromBadRequestMessage(requestError);

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "publish workbench",
                    string.Empty);

                // Only the job is queued here; the publish itself runs later, so the 202 body
                // describes the queued job, not a publish result.
                JobModel job = EnqueueJob.Enqueue(
                    organizationName,
                    JobOperationType.PublishWorkbench,
                    PublishWorkbench.GetParametersString(
                        projectGuid,
                        repId,
                        request.Token,
                        request.Comment,
                        request.PublishOnBranch,
                        request.BranchName),
                    seid,
                    plasticMethodCall,
                    Url);

                // 202 signals the job was accepted for later processing.
                return StatusCode(StatusCodes.Status202Accepted, job);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Update the workbench changes.
        /// </summary>
        [HttpPost("update")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(StatusCodes.Status202Accepted, Type = typeof(JobModel))]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult UpdateChanges(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] UpdateChangesRequest request)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticPipe.Server.PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                Codice.CM.Common.SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    seid,
                    plasticMethodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "update workbench",
                    string.Empty);

                // The update job is queued the same way as publish, under its own operation type.
                JobModel job = EnqueueJob.Enqueue(
                    organizationName,
                    JobOperationType.UpdateWorkbench,
                    UpdateWorkbench.GetParametersString(
                        projectGuid,
                        repId,
                        request.VcsToken,
                        request.Resolution,
                        request.DiscardPendingPublish),
                    seid,
                    plasticMethodCall,
                    Url);

                return StatusCode(StatusCodes.Status202Accepted, job);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
    }
}
