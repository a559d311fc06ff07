/*
 * Passes issue-tracker operations from HTTP endpoints to the issue tracker plug service: checking
 * a tracker's connection, reading an issue's URL or one of its fields, writing a field, creating a
 * release and listing a release's tasks. Each action authenticates the request with the method
 * call stored in the HTTP context before touching the service, which is fetched from ServiceGarage
 * on every request through one helper. The PUT and POST actions switch the stored method call to
 * InternalReadOnly before authenticating. All exceptions, including those from awaited service
 * calls, become error responses.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Responses;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Devops;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// All routes live under api/v1/issues/{issueTrackerName}. A GET to
    /// .../{projectKey}/release/{releaseName} fits both the GetReleaseTasks and GetIssueFieldValue
    /// templates; ASP.NET Core routing ranks the literal release segment above a route parameter,
    /// so it reaches GetReleaseTasks.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class IssuesController : ControllerBase
    {
        /// <summary>
        /// Set only by the constructor; every action on this controller instance authenticates
        /// through it.
        /// </summary>
        private IAuthenticateRequest mAuthenticateRequest;

        public IssuesController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Get if external issue trackers is connected.
        /// </summary>
        [HttpGet("issues/{issueTrackerName}/checkconnection")]
        [ProducesResponseType(typeof(SingleResponse), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult IsConnected([FromRoute] string issueTrackerName)
        {
            try
            {
                // The read actions use Get here, while the PUT and POST actions use TryGet and
                // relabel the method call.
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    string.Empty,
                    methodCall);

                // A null identity means the token was rejected, so the issue tracker is never
                // contacted.
                if (authenticatedUser == null)
                    return Errors.BuildInvalidApiTokenError();

                // IsIssueTrackerConnected returns a bool, which ToString renders as "True" or
                // "False" in the single-value response.
                SingleResponse singleResponse = new SingleResponse
                {
                    Value = GetIssueTrackerPlugService().IsIssueTrackerConnected(issueTrackerName).ToString()
                };

                return Ok(singleResponse);
            }
            catch (Exception ex)
            {
                // Exceptions from the method-call lookup, authentication or the service all end
                // here as an error response.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Get issue URL.
        /// </summary>
        [HttpGet("issues/{issueTrackerName}/{projectKey}/{taskNumber}")]
        [ProducesResponseType(typeof(SingleResponse), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> GetIssueUrl(
            [FromRoute] string issueTrackerName,
            [FromRoute] string projectKey,
            [FromRoute] string taskNumber)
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

                // The service call is awaited inside the try, so a faulted task is caught below
                // just like a synchronous exception.
                SingleResponse singleResponse = new SingleResponse
                {
                    Value = await GetIssueTrackerPlugService().GetIssueUrl(issueTrackerName, projectKey, taskNumber)
                };

                return Ok(singleResponse);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Get issue field value.
        /// </summary>
        [HttpGet("issues/{issueTrackerName}/{projectKey}/{taskNumber}/{fieldName}")]
        [ProducesResponseType(typeof(SingleResponse), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> GetIssueFieldValue(
            [FromRoute] string issueTrackerName,
            [FromRoute] string projectKey,
            [FromRoute] string taskNumber,
            [FromRoute] string fieldName)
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

                // Route values are passed as given in the order tracker, project, task, field, and
                // the field's value is returned as the single response value.
                SingleResponse singleResponse = new SingleResponse
                {
                    Value = await GetIssueTrackerPlugService().GetIssueFieldValue(
                        issueTrackerName,
                        projectKey,
                        taskNumber,
                        fieldName)
                };

                return Ok(singleResponse);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Set issue field value.
        /// </summary>
        [HttpPut("issues/{issueTrackerName}/{projectKey}/{taskNumber}/{fieldName}")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> SetIssueFieldValue(
            [FromRoute] string issueTrackerName,
            [FromRoute] string projectKey,
            [FromRoute] string taskNumber,
            [FromRoute] string fieldName,
            [FromBody] SetIssueFieldRequest request)
        {
            try
            {
                // Only a method call actually found in the context is relabelled as
                // InternalReadOnly, before authentication sees it; authentication runs either way
                // with whatever TryGet produced.
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(HttpContext, out PlasticMethodCall methodCall))
                {
                    methodCall.UpdateMethod(PlasticPipe.PlasticProtocol.Messages.PlasticMethods.InternalReadOnly);
                }

                SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    string.Empty,
                    methodCall);

                if (authenticatedUser == null)
                    return Errors.BuildInvalidApiTokenError();

                // The body supplies only the new value, while the issue and field come from the
                // route; since the call returns nothing, success is an empty 200.
                await GetIssueTrackerPlugService().SetIssueFieldValue(
                    issueTrackerName,
                    projectKey,
                    taskNumber,
                    fieldName,
                    request.NewValue);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Create a new release in the issue tracker.
        /// </summary>
        [HttpPost("issues/{issueTrackerName}/{projectKey}/release")]
        [ProducesResponseType(typeof(void), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> CreateRelease(
            [FromRoute] string issueTrackerName,
            [FromRoute] string projectKey,
            [FromBody] WebAdmin.WebApi.Requests.CreateReleaseRequest request)
        {
            try
            {
                // Same InternalReadOnly relabelling as in SetIssueFieldValue, done before
                // authentication.
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(HttpContext, out PlasticMethodCall methodCall))
                {
                    methodCall.UpdateMethod(PlasticPipe.PlasticProtocol.Messages.PlasticMethods.InternalReadOnly);
                }

                SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    string.Empty,
                    methodCall);

                if (authenticatedUser == null)
                    return Errors.BuildInvalidApiTokenError();

                // Release name, comment and task numbers come from the body and tracker and
                // project from the route; the empty 200 follows only if the awaited call completes
                // without throwing.
                await GetIssueTrackerPlugService().CreateRelease(
                    issueTrackerName,
                    projectKey,
                    request.ReleaseName,
                    request.ReleaseComment,
                    request.TaskNumbers);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Gets a release tasks in the issue tracker.
        /// </summary>
        [HttpGet("issues/{issueTrackerName}/{projectKey}/release/{releaseName}")]
        [ProducesResponseType(typeof(GetReleaseTasksResponse), 200)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> GetReleaseTasks(
            [FromRoute] string issueTrackerName,
            [FromRoute] string projectKey,
            [FromRoute] string releaseName)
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

                // The tasks the service returns for the release are wrapped in the IntegratedTasks
                // property of the response object.
                GetReleaseTasksResponse response = new GetReleaseTasksResponse
                {
                    IntegratedTasks = await GetIssueTrackerPlugService().GetReleaseTasks(
                            issueTrackerName,
                            projectKey,
                            releaseName)
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Looks the service up through ServiceGarage.Get on every call instead of keeping it in a
        /// field, so each action uses whatever instance is returned at that moment.
        /// </summary>
        private static IIssueTrackerPlugService GetIssueTrackerPlugService()
        {
            return ServiceGarage.Get().GetIssueTrackerPlugService(0);
        }
    }
}
