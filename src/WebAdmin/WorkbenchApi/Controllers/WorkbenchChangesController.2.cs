/*
 * Serves the changes side of a workbench: reading its changes in one of three modes, and starting
 * publish or update operations as background jobs that answer 202 with the job model. Each action
 * reads the server method call from the HTTP context, authenticates the caller for the
 * organization, and resolves the workbench GUID to a repository before doing its work. Publish and
 * update build a parameter string for their operation type and pass it to EnqueueJob.Enqueue
 * together with the URL helper. Exceptions become problem-details responses.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using System;
using System.Net;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// As with the branch endpoints, only the longer route binds organizationName and projectGuid;
    /// under the short route they arrive null.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/changes")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/changes")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchChangesController : ControllerBase
    {
        public WorkbenchChangesController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Returns the changes of the whole workbench, of one branch, or between two changesets,
        /// depending on which query parameters are present.
        /// </summary>
        [HttpGet("")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.OK, Type = typeof(ChangesModel))]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        public IActionResult GetWorkbenchChanges(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromQuery] Guid? branch,
            [FromQuery] Guid? srcChangeset,
            [FromQuery] Guid? dstChangeset)
        {
            try
            {
                // The null from the short route is replaced by an empty string before
                // authentication.
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // The three query parameters select one mode: branch alone, both changesets, or
                // none. For example, ?branch=X&srcChangeset=Y is rejected here, and
                // ?srcChangeset=Y alone is rejected by the next check.
                if (branch.HasValue && (srcChangeset.HasValue || dstChangeset.HasValue))
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Cannot combine 'branch' with 'srcChangeset' or 'dstChangeset'.");
                }

                // Differing HasValue results mean only one end of the interval was given.
                if (srcChangeset.HasValue != dstChangeset.HasValue)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Both 'srcChangeset' and 'dstChangeset' are required when using an explicit interval.");
                }

                // Tracking happens only after the query parameters pass, so rejected combinations
                // are not counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "get workbench changes",
                    string.Empty);

                // Given the checks above, a present branch means both changesets are absent.
                if (branch.HasValue)
                    return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForBranch(organizationName, repId, branch.Value, sePid, serverMethodCall));

                // Reached with either both changesets or neither, so this holds whenever
                // srcChangeset was given.
                if (srcChangeset.HasValue && dstChangeset.HasValue)
                {
                    return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForChangesets(
                        organizationName, repId, srcChangeset.Value, dstChangeset.Value,
                        sePid, serverMethodCall));
                }

                // With no query parameter at all, the request falls through to the whole-workbench
                // changes.
                return Ok(WebAdmin.WorkbenchApi.Controllers.GetWorkbenchChanges.ForWorkbench(organizationName, repId, sePid, serverMethodCall));
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Queues a publish of the workbench's changes and answers 202 with the job model instead
        /// of waiting for the publish to finish.
        /// </summary>
        [HttpPost("publish")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.Accepted, Type = typeof(JobModel))]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult PublishChanges(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] PublishChangesRequest request)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                // The body is validated before the workbench is looked up, so a bad branch name
                // gives 400 even when the workbench GUID is unknown; NotNullWhen(false) on IsValid
                // lets errorMessage be passed as non-null.
                if (!ValidatePublishChangesRequest.IsValid(
                    request,
                    out string? errorMessage))
                {
                    return BuildProblemResult.FromBadRequestMessage(errorMessage);
                }

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "publish workbench",
                    string.Empty);

                // Token, comment, publish-on-branch flag and branch name are packed by
                // PublishWorkbench.GetParametersString into one string, together with the possibly
                // null project GUID and the repository id, and queued as a PublishWorkbench job
                // for the organization.
                JobModel job = EnqueueJob.Enqueue(
                    organizationName,
                    JobOperationType.PublishWorkbench,
                    PublishWorkbench.GetParametersString(
                        projectGuid, repId, request.Token, request.Comment,
                        request.PublishOnBranch, request.BranchName),
                    sePid,
                    serverMethodCall,
                    Url);

                // 202 signals that the publish was queued; the body is the JobModel returned by
                // EnqueueJob.Enqueue.
                return StatusCode((int)HttpStatusCode.Accepted, job);
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Queues an update of the workbench and answers 202 with the job model. Unlike publish,
        /// the request body gets no extra validation here before the workbench is resolved.
        /// </summary>
        [HttpPost("update")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.Accepted, Type = typeof(JobModel))]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult UpdateChanges(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] UpdateChangesRequest request)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "update workbench",
                    string.Empty);

                // The VCS token, the resolution choice and the flag for discarding a pending
                // publish travel in the parameter string built by
                // UpdateWorkbench.GetParametersString, queued as an UpdateWorkbench job.
                JobModel job = EnqueueJob.Enqueue(
                    organizationName,
                    JobOperationType.UpdateWorkbench,
                    UpdateWorkbench.GetParametersString(
                        projectGuid, repId,
                        request.VcsToken, request.Resolution, request.DiscardPendingPublish),
                    sePid,
                    serverMethodCall,
                    Url);

                return StatusCode((int)HttpStatusCode.Accepted, job);
            }
            catch (Exception e)
            {
                // Errors from building the parameters or from enqueueing become a problem-details
                // response, as in the other actions.
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Injected authenticator used by all three actions; it is set only in the constructor.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
