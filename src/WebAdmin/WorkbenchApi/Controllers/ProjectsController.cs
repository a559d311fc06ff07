/*
 * Serves the HTTP endpoints that create a project, list projects and fetch one project by GUID.
 * Every action runs the same steps in order: it turns a null organization into an empty string,
 * takes the method call stored on the HttpContext, authenticates to get the caller's SEID, and
 * returns 401 when there is none. It then records a feature-use event and hands the work to
 * CreateProject or FindProjects. Any exception is turned into a problem response by
 * BuildProblemResult. The injected authenticator is the only state the actions share.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Reachable with or without an organization segment; without it organizationName is null and
    /// is treated as empty.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/projects")]
    [Route("api/v1/organizations/{organizationName}/projects")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class ProjectsController : ControllerBase
    {
        public ProjectsController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPost]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(201, Type = typeof(ProjectModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(409)]
        public IActionResult CreateProject(
            string organizationName,
            [FromBody] CreateProjectRequest request)
        {
            // Every exception, including ones from authentication, is turned into a problem
            // response instead of escaping the action.
            try
            {
                organizationName = organizationName ?? string.Empty;

                // The same method call object goes to authentication and to the work done
                // afterwards, so both belong to one call.
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                // Authentication comes before request validation, so an unauthenticated caller
                // gets 401 even with an invalid body.
                if (seid == null)
                    return Unauthorized();

                // HasError fills errorMessage only for a request it rejects. That message becomes
                // the body of the 400 response.
                if (ValidateCreateProjectRequest.HasError(request, out string errorMessage))
                {
                    return BuildProblemResult.FromBadRequestMessage(errorMessage);
                }

                // The event is tracked only after validation passes, so rejected requests aren't
                // counted.
                TrackEvent.TrackPlasticFeatureUseEvent(organizationName, seid, "create project", string.Empty);

                // The namespace is written out because inside this class the bare name
                // CreateProject would resolve to this action method, not to the class that has
                // Create.
                ProjectModel createdProject = WebAdmin.WorkbenchApi.Controllers.CreateProject.Create(
                    organizationName, request, seid, methodCall);

                // The status code is set directly to send 201 with the new project as the body. No
                // Location header is added.
                return StatusCode(StatusCodes.Status201Created, createdProject);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet]
        [Produces("application/json")]
        [ProducesResponseType(200, Type = typeof(ProjectsResponse))]
        public IActionResult ListProjects(string organizationName)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (seid == null)
                    return Unauthorized();

                TrackEvent.TrackPlasticFeatureUseEvent(organizationName, seid, "list projects", string.Empty);

                // Listing takes no input beyond the organization, so there is no validation step
                // between authentication and tracking.
                return Ok(FindProjects.ForUser(organizationName, seid, methodCall));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Because of the guid route constraint, a segment that isn't a GUID never matches this
        /// action. Such a request doesn't reach the lookup.
        /// </summary>
        [HttpGet("{projectGuid:guid}")]
        [Produces("application/json")]
        [ProducesResponseType(200, Type = typeof(ProjectModel))]
        [ProducesResponseType(404)]
        public IActionResult GetProject(string organizationName, Guid projectGuid)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (seid == null)
                    return Unauthorized();

                TrackEvent.TrackPlasticFeatureUseEvent(organizationName, seid, "get project", string.Empty);

                // FindByGuid returns null when there is no match, and the line below handles that
                // case.
                ProjectModel project = FindProjects.FindByGuid(organizationName, projectGuid, seid, methodCall);

                // An unknown project GUID, or one the caller can't see, gives 404.
                return project == null ? ProjectNotFoundResult.Build(projectGuid) : Ok(project);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Set once by the constructor from dependency injection. Each action uses it to get the
        /// caller's SEID.
        /// </summary>
        private readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
