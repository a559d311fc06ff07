/*
 * Exposes an HTTP API for Unity organizations to create a project, set or reset its permissions,
 * rename or reactivate it, and delete it. Every action first calls ValidateEndpoint, which
 * authenticates the request, requires a configured organization of type unity and, when given a
 * project id, loads that project's repository. The result is either an error response or an
 * EndpointValidation bundle holding the method call, the organization's system user and the
 * repository. Each action then delegates to IRepositoryControl as that system user, and turns any
 * exception into a logged problem result.
 */
using System;
using System.Net.Mime;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.CloudApi.Controllers;
using WebAdmin.GalviLio.Models.Requests;
using WebAdmin.GalviLio.Models.Responses;

namespace WebAdmin.GalviLio.Controllers
{
    /// <summary>
    /// IgnoreApi keeps these actions out of generated API descriptions; every route is scoped by
    /// the organization id taken from the URL.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    [Area("GalviLio")]
    [Route("unity/api/v1/organizations/{genesisOrganizationId}/projects")]
    public class UnityProjectController : ControllerBase
    {
        /// <summary>
        /// Dependencies arrive through constructor injection and are kept in readonly fields for
        /// the lifetime of the controller instance.
        /// </summary>
        public UnityProjectController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            ICloudSEIDProviderFactory cloudSeidProviderFactory,
            IRepositoryControl repositoryControl)
        {
            mRequestAuthentication = requestAuthentication;
            mCloudSeidProviderFactory = cloudSeidProviderFactory;
            mRepositoryControl = repositoryControl;
        }

        [HttpPost]
        [Route("")]
        public ActionResult<RepositoryResponse> CreateProject(
            [FromRoute] string genesisOrganizationId,
            [FromBody] CreateUnityProjectRequest request)
        {
            // The project id is null because the project does not exist yet, so only the token and
            // the organization are checked.
            ActionResult<EndpointValidation> endpoint = ValidateEndpoint(genesisOrganizationId, null);

            // A non-null Result means validation already produced an error response, which is
            // returned unchanged; otherwise Value holds the bundle.
            if (endpoint.Result != null)
                return endpoint.Result;

            EndpointValidation endpointValidation = endpoint.Value;

            try
            {
                // UnityProjectId is nullable and read with .Value inside the try, so a request
                // without it throws, and the catch below turns that into a problem result.
                mRepositoryControl.CreateProject(
                    endpointValidation.MethodCall,
                    genesisOrganizationId,
                    request.ProjectName,
                    request.UnityProjectId.Value,
                    endpointValidation.SystemUser,
                    new SEID(request.GroupNames.Admin, true),
                    new SEID(request.GroupNames.ReadWrite, true),
                    new SEID(request.GroupNames.Readonly, true));

                // Success returns an empty 200 rather than a RepositoryResponse body.
                return Ok();
            }
            catch (Exception ex)
            {
                // The log line puts the exception message, a newline and the stack trace after the
                // project and organization names.
                mLog.ErrorFormat("Unable to create new project '{0}' at Unity organization '{1}': {2}{3}{4}",
                    request.ProjectName, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("{projectId:guid}/permissions")]
        public ActionResult<PlasticPermissionResponse> SetProjectPermissions(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromBody] SetPlasticPermissionsRequest request)
        {
            ActionResult<EndpointValidation> endpoint = ValidateEndpoint(genesisOrganizationId, projectId);

            if (endpoint.Result != null)
                return endpoint.Result;

            EndpointValidation endpointValidation = endpoint.Value;

            // Name resolution goes through a provider chosen per organization; an unknown
            // identifier yields null and is rejected with 400 before any permission is changed.
            ICloudSEIDProvider authProvider =
                mCloudSeidProviderFactory.GetAuthProvider(genesisOrganizationId);

            SEID userOrGroupSeid =
                authProvider.GetSeidFromName(request.UserOrGroupIdentifier);

            if (userOrGroupSeid == null)
            {
                return BuildProblemResult.FromBadRequestMessage("User or group '" +
                    request.UserOrGroupIdentifier + "' not found");
            }

            try
            {
                // When the request carries no Permissions object, both the allowed and the denied
                // sets fall back to NO_PERMISSIONS.
                return mRepositoryControl.SetRepositoryPermissions(
                    endpointValidation.MethodCall,
                    genesisOrganizationId,
                    endpointValidation.ProjectRepo,
                    userOrGroupSeid,
                    request.Permissions?.GetAllowed() ?? Permissions.NO_PERMISSIONS,
                    request.Permissions?.GetDenied() ?? Permissions.NO_PERMISSIONS,
                    endpointValidation.SystemUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to set permissions to project '{0}' at Unity organization '{1}': {2}{3}{4}",
                    endpointValidation.ProjectRepo.Name, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("{projectId:guid}/reset-permissions")]
        public ActionResult<RepositoryResponse> ResetProjectPermissions(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromBody] ResetUnityProjectPermissionsRequest request)
        {
            ActionResult<EndpointValidation> endpoint = ValidateEndpoint(genesisOrganizationId, projectId);

            if (endpoint.Result != null)
                return endpoint.Result;

            EndpointValidation endpointValidation = endpoint.Value;

            try
            {
                // The reset takes the same three group names as creation, each wrapped in a SEID
                // with the same flag.
                return mRepositoryControl.ResetProjectPermissions(
                    endpointValidation.MethodCall,
                    genesisOrganizationId,
                    endpointValidation.ProjectRepo,
                    endpointValidation.SystemUser,
                    new SEID(request.GroupNames.Admin, true),
                    new SEID(request.GroupNames.ReadWrite, true),
                    new SEID(request.GroupNames.Readonly, true));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to reset permissions to project '{0}' to at Unity organization '{1}': {2}{3}{4}",
                    endpointValidation.ProjectRepo.Name, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPatch]
        [Route("{projectId:guid}")]
        public ActionResult<RepositoryResponse> UpdateProject(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromBody] UpdateUnityProjectRequest request)
        {
            // Reactivation takes precedence over renaming, and the project is loaded only for a
            // plain rename. With Reactivate=true and NewName="Game", the code reactivates under
            // that name. With only NewName="Game", it renames. With neither set, it returns 400.
            bool reactivate = request.Reactivate ?? false;
            bool rename = !string.IsNullOrEmpty(request.NewName);
            bool isRename = rename && !reactivate;

            // For reactivation, projectId goes straight to ReactivateRepository, so
            // ValidateEndpoint does not look it up and ProjectRepo stays null.
            ActionResult<EndpointValidation> endpoint = ValidateEndpoint(
                genesisOrganizationId, isRename ? projectId : null);

            if (endpoint.Result != null)
                return endpoint.Result;

            EndpointValidation endpointValidation = endpoint.Value;

            if (reactivate)
            {
                try
                {
                    // request.NewName is passed even when it is null or empty.
                    return mRepositoryControl.ReactivateRepository(
                        endpointValidation.MethodCall,
                        genesisOrganizationId,
                        projectId,
                        RepositoryType.Project,
                        request.NewName,
                        endpointValidation.SystemUser);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Unable to reactivate project '{0}' at Unity organization '{1}' [new name: '{2}']: {3}{4}{5}",
                        projectId, genesisOrganizationId, request.NewName,
                        ex.Message, Environment.NewLine, ex.StackTrace);
                    return BuildProblemResult.FromException(ex);
                }
            }

            // This is reached only when reactivate is false; no new name means there is nothing to
            // do, after the token and organization checks have already passed.
            if (!rename)
                return BuildProblemResult.FromBadRequestMessage("No operation specified");

            try
            {
                // Here isRename was true, so ValidateEndpoint loaded ProjectRepo and confirmed it
                // is a project.
                return mRepositoryControl.RenameRepository(
                    endpointValidation.MethodCall,
                    genesisOrganizationId,
                    endpointValidation.ProjectRepo,
                    request.NewName,
                    endpointValidation.SystemUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to rename project '{0}' to '{1}' at Unity organization '{2}': {3}{4}{5}",
                    endpointValidation.ProjectRepo.Name, request.NewName, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpDelete]
        [Route("{projectId:guid}")]
        public ActionResult<RepositoryResponse> DeleteProject(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId)
        {
            ActionResult<EndpointValidation> endpoint = ValidateEndpoint(genesisOrganizationId, projectId);

            if (endpoint.Result != null)
                return endpoint.Result;

            EndpointValidation endpointValidation = endpoint.Value;

            try
            {
                // The deletion acts on the repository found during validation, not on the raw
                // route id.
                return mRepositoryControl.DeleteRepository(
                    endpointValidation.MethodCall,
                    genesisOrganizationId,
                    endpointValidation.ProjectRepo,
                    endpointValidation.SystemUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to delete project '{0}' at Unity organization '{1}': {2}{3}{4}",
                    endpointValidation.ProjectRepo.Name, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Validates the endpoint by checking the request authentication, ensures the organization is valid
        /// and of type unity, and optionally checks if the project exists.
        /// </summary>
        /// <param name="projectGuid">If not null, validates the project exists</param>
        ActionResult<EndpointValidation> ValidateEndpoint(string genesisOrganizationId, Guid? projectGuid)
        {
            // The method call stored in the HttpContext is fetched once here and passed to
            // authentication and to every repository call the actions make.
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // Authentication is checked first, so a bad token gets 403 before the organization is
            // even looked up.
            if (!mRequestAuthentication.FromContextForOrganization(HttpContext, genesisOrganizationId, methodCall))
                return BuildProblemResult.FromForbiddenMessage("Invalid token");

            // GetIfConfigured can return null; both that and an organization whose type cannot be
            // resolved give 404.
            IGetOrganizationType cloudGetOrganizationType = Organizations.GetIfConfigured();

            if (cloudGetOrganizationType == null ||
                !cloudGetOrganizationType.TryGetOrganizationType(
                    genesisOrganizationId, out Organizations.Type organizationType))
            {
                return NotFound();
            }

            // Organizations of any other type are rejected with 400.
            if (organizationType != Organizations.Type.unity)
                return BuildProblemResult.FromBadRequestMessage("Only Unity Organizations are allowed");

            // The system user for this organization becomes the identity under which every
            // repository operation in this controller runs.
            EndpointValidation endpointValidation = new()
            {
                MethodCall = methodCall,
                SystemUser = SecuredSystemUser.Get(genesisOrganizationId)
            };

            // Without a project id, ProjectRepo is left null, so callers that pass null must not
            // read it.
            if (!projectGuid.HasValue)
                return endpointValidation;

            try
            {
                // A lookup failure is logged and returned as a problem result through
                // ActionResult.Result, which callers return unchanged.
                endpointValidation.ProjectRepo =
                        mRepositoryControl.GetRepositoryByGuid(
                            methodCall,
                            genesisOrganizationId,
                            projectGuid.Value,
                            endpointValidation.SystemUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to retrieve project '{0}' in Unity organization '{1}': {2}{3}{4}",
                    projectGuid, genesisOrganizationId,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return BuildProblemResult.FromException(ex);
            }

            // A missing repository, or one whose type is not Project, gets 404, so the actions act
            // only on project repositories.
            if (endpointValidation.ProjectRepo == null ||
                endpointValidation.ProjectRepo.Type != RepositoryType.Project)
            {
                return NotFound();
            }

            return endpointValidation;
        }

        /// <summary>
        /// Carries the validated per-request state from ValidateEndpoint to the action; ProjectRepo
        /// is set only when a project id was validated.
        /// </summary>
        class EndpointValidation
        {
            internal PlasticMethodCall MethodCall { get; set; }
            internal SEID SystemUser { get; set; }
            internal RepositoryInfo ProjectRepo { get; set; }
        }

        /// <summary>
        /// A single static logger is shared by all instances and named after the controller.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("UnityProjectController");

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly ICloudSEIDProviderFactory mCloudSeidProviderFactory;
        readonly IRepositoryControl mRepositoryControl;
    }
}
