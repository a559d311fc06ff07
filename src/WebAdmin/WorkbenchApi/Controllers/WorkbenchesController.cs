/*
 * Exposes create, list, get and delete operations for workbenches. Each action authenticates the
 * caller to a SEID before doing any work. When a project GUID is in the route, each action
 * resolves the project first, except delete, which resolves the workbench repository directly.
 * Creation is asynchronous: it enqueues a job and returns 202 with the job model instead of the
 * workbench. Lookup failures become 404 results, and any other exception is turned into a
 * problem-details response.
 */
using System;
using System.Net.Mime;

using Codice.CM.Common;
using Codice.CM.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// The short route carries no organization or project segments, so organizationName is null
    /// there and projectGuid has no value. The project checks below are skipped in that case.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchesController : ControllerBase
    {
        /// <summary>
        /// Produces the SEID that scopes every query and operation in this controller to the
        /// caller.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;

        public WorkbenchesController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPost]
        [Consumes(MediaTypeNames.Application.Json)]
        [Produces(MediaTypeNames.Application.Json)]
        [ProducesResponseType(typeof(JobModel), StatusCodes.Status202Accepted)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult CreateWorkbench(
            string organizationName,
            Guid? projectGuid,
            [FromBody] CreateWorkbenchRequest request)
        {
            try
            {
                // Normalizes a missing route value from the short route to the empty string before
                // it reaches any lookup.
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                RepositoryInfo projectInfo = null;

                // Only a supplied project GUID is checked. Without one, projectInfo stays null and
                // null GUID and name flow into the job parameters.
                if (projectGuid.HasValue &&
                    !GetProjectInfo.TryGet(organizationName, projectGuid.Value,
                        seid, plasticMethodCall, out projectInfo))
                    return ProjectNotFoundResult.Build(projectGuid.Value);

                // Validation runs after the project check, so a request naming an unknown project
                // gets 404 even if its body is also invalid.
                if (!ValidateCreateWorkbenchRequest.IsValid(request, out string message))
                    return BuildProblemResult.FromBadRequestMessage(message);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "create workbench");

                // The class name is fully qualified because the action method CreateWorkbench
                // hides the class of the same name inside this controller. The job is queued with
                // the Night operation type, and Url is passed to the job enqueue step.
                JobModel job = EnqueueJob.Enqueue(
                    organizationName,
                    JobOperationType.Night,
                    WebAdmin.WorkbenchApi.Controllers.CreateWorkbench.GetParametersString(
                        projectInfo?.GUID,
                        projectInfo?.Name,
                        request),
                    seid, plasticMethodCall, Url);

                // Returns 202 with the job model because the workbench is created later by the
                // queued job.
                return StatusCode(StatusCodes.Status202Accepted, job);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet]
        [Produces(MediaTypeNames.Application.Json)]
        [ProducesResponseType(typeof(WorkbenchesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListWorkbenches(
            string organizationName, 
            Guid? projectGuid,
            [FromQuery] int? offset, 
            [FromQuery] int? limit,
            [FromQuery] FindWorkbenchesIncludeType? include = FindWorkbenchesIncludeType.Owned)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                RepositoryInfo projectInfo = null;

                if (projectGuid.HasValue &&
                    !GetProjectInfo.TryGet(organizationName, projectGuid.Value,
                        seid, plasticMethodCall, out projectInfo))
                    return ProjectNotFoundResult.Build(projectGuid.Value);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "list workbenches");

                // The project name, when known, is handed to the search together with the GUID.
                return Ok(FindWorkbenches.ForUser(organizationName,
                    projectGuid, projectInfo?.Name,
                    include, offset, limit,
                    seid, plasticMethodCall));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet("{workbenchGuid:guid}")]
        [Produces(MediaTypeNames.Application.Json)]
        [ProducesResponseType(typeof(WorkbenchModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult GetWorkbench(
            string organizationName, 
            Guid? projectGuid,
            Guid workbenchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                RepositoryInfo projectInfo = null;

                if (projectGuid.HasValue &&
                    !GetProjectInfo.TryGet(organizationName, projectGuid.Value,
                        seid, plasticMethodCall, out projectInfo))
                    return ProjectNotFoundResult.Build(projectGuid.Value);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid, "get workbench");

                // A null result means the workbench was not found for this user in this scope, and
                // it becomes a 404 below.
                WorkbenchModel workbenchModel = FindWorkbenches.FindByGuid(
                    organizationName,
                    projectGuid, projectInfo?.Name,
                    workbenchGuid,
                    seid, plasticMethodCall);

                return workbenchModel == null ?
                    WorkbenchNotFoundResult.Build(workbenchGuid) :
                    Ok(workbenchModel);
            }
            catch (CmException ex) when (ex.KeyMessage == "REP_NOT_FOUND")
            {
                return WorkbenchNotFoundResult.Build(workbenchGuid);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpDelete("{workbenchGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteWorkbench(
            string organizationName, 
            Guid? projectGuid, 
            Guid workbenchGuid)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                // Delete needs only the workbench repository, so it resolves the RepId directly,
                // and RepId.Invalid means the workbench is not reachable here.
                RepId repId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, seid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid, "delete workbench");

                // Qualified for the same reason as CreateWorkbench: the action method hides the
                // class name. A successful delete returns 204 with no body.
                WebAdmin.WorkbenchApi.Controllers.DeleteWorkbench.Delete(
                    organizationName, repId, seid, plasticMethodCall);

                return NoContent();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
    }
}
