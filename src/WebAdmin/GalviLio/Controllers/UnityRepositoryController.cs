/*
 * Exposes HTTP endpoints for the repositories nested under one project repository in a Unity-type
 * organization: listing, creating, deleting, renaming, reactivating, moving between projects and
 * setting permissions. Every action first calls ValidateEndpoint, which authenticates the request,
 * checks that the organization is registered and of the unity type, builds a five-minute token for
 * the acting user and loads the project repository by its GUID. Any failure there comes back as an
 * ActionResult and is returned unchanged. Actions on a single repository then load the target by
 * GUID and require IsVcsRepoInsideProject before delegating to IRepositoryControl. Exceptions are
 * logged with their stack trace and turned into problem responses by
 * BuildProblemResult.FromException.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using SecurityManager;
using WebAdmin.CloudApi.Controllers;
using WebAdmin.GalviLio.Models.Requests;
using WebAdmin.GalviLio.Models.Responses;

namespace WebAdmin.GalviLio.Controllers
{
    /// <summary>
    /// IgnoreApi keeps these actions out of ASP.NET Core's API explorer descriptions; routing and
    /// request handling are unaffected.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]

    [ApiController]
    [Area("GalviLio")]
    [Route("unity/api/v1/organizations/{genesisOrganizationId}/projects/{projectId:guid}/repositories")]
    public class UnityRepositoryController : ControllerBase
    {
        /// <summary>
        /// Request header naming the acting user. The delete, update and permission endpoints read
        /// it and require it to be non-blank.
        /// </summary>
        const string PLASTIC_USER_HEADER = "PlasticSCM-User";

        /// <summary>
        /// The three dependencies are stored in readonly fields and used unchanged for the
        /// controller's lifetime.
        /// </summary>
        public UnityRepositoryController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            ICloudSEIDProviderFactory cloudSeidProviderFactory,
            IRepositoryControl repositoryControl)
        {
            mRequestAuthentication = requestAuthentication;
            mCloudSeidProviderFactory = cloudSeidProviderFactory;
            mRepositoryControl = repositoryControl;
        }

        /// <summary>
        /// Listing validates as the system SEID with validateUser false, so it needs no user
        /// header; deleted repositories are left out unless includeDeleted is true in the query
        /// string.
        /// </summary>
        [HttpGet]
        [Route("")]
        public ActionResult<ProjectRepositoriesResponse> GetRepositories(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromQuery] bool includeDeleted = false)
        {
            ActionResult<EndpointValidation> validationResult = ValidateEndpoint(
                genesisOrganizationId,
                projectId,
                SEIDConsts.SYSTEM_SEID.Data,
                validateUser: false);

            // An ActionResult<T> holds either an error Result or a Value; a non-null Result means
            // validation stopped early and that response is passed straight back.
            if (validationResult.Result != null)
                return validationResult.Result;

            EndpointValidation context = validationResult.Value;

            try
            {
                // The token built during validation is used for the listing, so the list is
                // produced under that identity.
                return new ProjectRepositoriesResponse
                {
                    Repositories = mRepositoryControl.GetProjectRepositories(
                        context.MethodCall,
                        genesisOrganizationId,
                        context.ProjectRepo,
                        includeDeleted,
                        context.PlasticUser)
                };
            }
            catch (Exception ex)
            {
                // Message and stack trace are joined with a newline so the whole trace lands in a
                // single log entry.
                mLog.ErrorFormat(
                    "Unable to list repositories of project '{0}' in Unity organization '{1}': {2}{3}{4}",
                    projectId,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Creation takes the acting user from request.Owner in the body instead of the header,
        /// with validateUser false, so a blank owner is not rejected at this level.
        /// </summary>
        [HttpPost]
        [Route("")]
        public ActionResult<RepositoryResponse> CreateRepository(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromBody] CreateUnityVcsRepositoryRequest request)
        {
            ActionResult<EndpointValidation> validationResult = ValidateEndpoint(
                genesisOrganizationId,
                projectId,
                request.Owner,
                validateUser: false);

            if (validationResult.Result != null)
                return validationResult.Result;

            EndpointValidation context = validationResult.Value;

            RepositoryType repositoryType;
            // The parse ignores case, so "vcs" or "VCS" both give RepositoryType.VCS. A null Type
            // becomes an empty string, which fails to parse, and so does any unknown text; both
            // fall back to VCS.
            if (!Enum.TryParse(
                request.Type ?? string.Empty,
                true,
                out repositoryType))
            {
                repositoryType = RepositoryType.VCS;
            }

            try
            {
                // Only the project's name is passed as the parent, and the returned
                // RepositoryResponse converts implicitly to the ActionResult.
                return mRepositoryControl.CreateRepository(
                    context.MethodCall,
                    genesisOrganizationId,
                    context.ProjectRepo.Name,
                    request.Name,
                    repositoryType,
                    context.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to create new repository '{0}' in Unity organization '{1}', project '{2}': {3}{4}{5}",
                    request.Name,
                    genesisOrganizationId,
                    projectId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Permission changes need the user header. The target must be a VCS repository inside the
        /// route's project, and the user or group must resolve to a SEID through the organization's
        /// auth provider before the allow and deny masks are applied.
        /// </summary>
        [HttpPost]
        [Route("{repositoryGuid:guid}/permissions")]
        public ActionResult<PlasticPermissionResponse> SetRepositoryPermissions(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromRoute] Guid repositoryGuid,
            [FromBody] SetPlasticPermissionsRequest request)
        {
            ActionResult<EndpointValidation> validationResult = ValidateEndpoint(
                genesisOrganizationId,
                projectId,
                GetPlasticUserFromHeader(),
                validateUser: true);

            if (validationResult.Result != null)
                return validationResult.Result;

            EndpointValidation context = validationResult.Value;

            RepositoryInfo repoInfo;
            ICloudSEIDProvider seidProvider;
            SEID seid;

            try
            {
                // Lookup uses the caller's token; an exception becomes a problem response, while a
                // null result is caught by the containment check below.
                repoInfo = mRepositoryControl.GetRepositoryByGuid(
                    context.MethodCall,
                    genesisOrganizationId,
                    repositoryGuid,
                    context.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve repository '{0}' in Unity organization '{1}': {2}{3}{4}",
                    repositoryGuid,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }

            // A repository that is missing, is not VCS or lives under another project gives the
            // same 404, so these cases look alike to the client.
            if (!IsVcsRepoInsideProject(context.ProjectRepo, repoInfo))
            {
                return NotFound();
            }

            // Identity resolution is scoped per organization, so the same identifier may resolve
            // differently in another organization.
            seidProvider = mCloudSeidProviderFactory.GetAuthProvider(
                genesisOrganizationId);
            seid = seidProvider.GetSeidFromName(request.UserOrGroupIdentifier);
            // A null SEID means the name is unknown to the provider; the 400 message repeats the
            // identifier as given.
            if (seid == null)
            {
                return BuildProblemResult.FromBadRequestMessage(
                    "User or group '" + request.UserOrGroupIdentifier + "' not found");
            }

            try
            {
                // A request without a Permissions object sends NO_PERMISSIONS for both the allowed
                // and the denied mask.
                return mRepositoryControl.SetRepositoryPermissions(
                    context.MethodCall,
                    genesisOrganizationId,
                    repoInfo,
                    seid,
                    request.Permissions?.GetAllowed() ?? Permissions.NO_PERMISSIONS,
                    request.Permissions?.GetDenied() ?? Permissions.NO_PERMISSIONS,
                    context.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to set permissions for repository '{0}' in Unity organization '{1}', project '{2}': {3}{4}{5}",
                    repositoryGuid,
                    genesisOrganizationId,
                    context.ProjectRepo.Name,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Deletion follows the same path: validate with the header user, load the target, confirm
        /// it sits in this project, then delegate.
        /// </summary>
        [HttpDelete]
        [Route("{repositoryGuid:guid}")]
        public ActionResult<RepositoryResponse> DeleteVcsRepository(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromRoute] Guid repositoryGuid)
        {
            ActionResult<EndpointValidation> validationResult = ValidateEndpoint(
                genesisOrganizationId,
                projectId,
                GetPlasticUserFromHeader(),
                validateUser: true);

            if (validationResult.Result != null)
                return validationResult.Result;

            EndpointValidation settings = validationResult.Value;

            RepositoryInfo targetRepo;
            try
            {
                targetRepo = mRepositoryControl.GetRepositoryByGuid(
                    settings.MethodCall,
                    genesisOrganizationId,
                    repositoryGuid,
                    settings.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve repository '{0}' in Unity organization '{1}': {2}{3}{4}",
                    repositoryGuid,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }

            // Containment is checked before deleting, so a GUID from another project cannot be
            // deleted through this project's route.
            if (!IsVcsRepoInsideProject(settings.ProjectRepo, targetRepo))
            {
                return NotFound();
            }

            try
            {
                // Deletion runs under the caller's token, not the system token.
                return mRepositoryControl.DeleteRepository(
                    settings.MethodCall,
                    genesisOrganizationId,
                    targetRepo,
                    settings.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to delete repository '{0}' in Unity organization '{1}', project '{2}': {3}{4}{5}",
                    repositoryGuid,
                    genesisOrganizationId,
                    settings.ProjectRepo.Name,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// The update fields are handled by priority and only one operation runs: Reactivate, then
        /// NewName, then NewProjectGuid. For example, a body with Reactivate true and
        /// NewProjectGuid set only reactivates, and NewName then serves as the restored name.
        /// </summary>
        [HttpPatch]
        [Route("{repositoryGuid:guid}")]
        public ActionResult<RepositoryResponse> UpdateVcsRepository(
            [FromRoute] string genesisOrganizationId,
            [FromRoute] Guid projectId,
            [FromRoute] Guid repositoryGuid,
            [FromBody] UpdateUnityVcsRepositoryRequest request)
        {
            ActionResult<EndpointValidation> validationResult = ValidateEndpoint(
                genesisOrganizationId,
                projectId,
                GetPlasticUserFromHeader(),
                validateUser: true);

            if (validationResult.Result != null)
                return validationResult.Result;

            EndpointValidation context = validationResult.Value;

            // Reactivate is a nullable bool, so a value of null or false both skip this branch.
            if (request.Reactivate == true)
            {
                return ReactivateRepository(
                    genesisOrganizationId,
                    context.ProjectRepo,
                    repositoryGuid,
                    request.NewName,
                    context.MethodCall,
                    context.PlasticUser);
            }

            // A rename is chosen whenever NewName is non-empty, even if NewProjectGuid is also
            // present.
            if (!string.IsNullOrEmpty(request.NewName))
            {
                return RenameRepository(
                    genesisOrganizationId,
                    context.ProjectRepo,
                    repositoryGuid,
                    request.NewName,
                    context.MethodCall,
                    context.PlasticUser);
            }

            // A body with none of the three fields set gets a 400.
            if (!request.NewProjectGuid.HasValue)
            {
                return BuildProblemResult.FromBadRequestMessage("No operation specified");
            }

            // A separate five-minute system token is created only for moves; it is used for the
            // permission reset and the rename, while the caller's token is still used for the
            // lookups.
            SEID systemUser = SecurityFactory.CreateTokenForInternalManagementCall(
                SEIDConsts.SYSTEM_SEID.Data,
                genesisOrganizationId,
                TimeSpan.FromMinutes(5));

            // ResetPermissionOverride defaults to false when omitted.
            return MoveRepositoryToAnotherProject(
                genesisOrganizationId,
                context.ProjectRepo,
                repositoryGuid,
                request.NewProjectGuid.Value,
                request.ResetPermissionOverride ?? false,
                context.MethodCall,
                context.PlasticUser,
                systemUser);
        }

        /// <summary>
        /// Returns the header value. An absent header casts to null, which ValidateEndpoint rejects
        /// when validateUser is true.
        /// </summary>
        string GetPlasticUserFromHeader()
        {
            return (string)Request.Headers[PLASTIC_USER_HEADER];
        }

        /// <summary>
        /// The checks run in a fixed order (authentication, organization registration, non-zero id,
        /// unity type, user presence, project lookup), so each step may assume the earlier ones
        /// passed. It returns either an error result or a context holding the method call, the user
        /// token and the project repository.
        /// </summary>
        ActionResult<EndpointValidation> ValidateEndpoint(
            string genesisOrganizationId,
            Guid projectId,
            string plasticUser,
            bool validateUser)
        {
            // The method call object comes from the current HttpContext and is passed into every
            // later repository call.
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.
                GetPlasticMethodCallFromHttpContext(HttpContext);

            // Authentication is tied to the organization in the route; a failure returns 403
            // before the organization is even looked up.
            if (!mRequestAuthentication.FromContextForOrganization(
                    HttpContext, genesisOrganizationId, methodCall))
            {
                return BuildProblemResult.FromForbiddenMessage("Invalid token");
            }

            // GetIfConfigured can return null, and that case also becomes 404 rather than an
            // exception.
            Organizations registeredOrganizations = Organizations.GetIfConfigured();

            uint organizationId;
            if (registeredOrganizations == null ||
                !((IGetOrganizationId)registeredOrganizations).TryGetOrganizationId(
                    genesisOrganizationId,
                    out organizationId))
            {
                return NotFound();
            }

            // An organization id of 0 is treated the same as an unregistered organization.
            if (organizationId == 0)
                return NotFound();

            bool hasOrganizationType = ((IGetOrganizationType)registeredOrganizations).TryGetOrganizationType(
                organizationId,
                out Organizations.Type organizationType);

            // A missing organization type is rejected exactly like a non-unity type, with the same
            // 400 message.
            if (!hasOrganizationType ||
                organizationType != Organizations.Type.unity)
            {
                return BuildProblemResult.FromBadRequestMessage(
                    "Only Unity Organizations are allowed");
            }

            // The token is created before the blank-user check. Endpoints with validateUser false
            // get a token for whatever name was passed in, such as the system SEID data or the
            // request owner.
            EndpointValidation context = new()
            {
                MethodCall = methodCall,
                PlasticUser = SecurityFactory.CreateTokenForInternalManagementCall(
                    plasticUser,
                    genesisOrganizationId,
                    TimeSpan.FromMinutes(5))
            };

            // Only the header-driven endpoints ask for this check; for them a missing, empty or
            // whitespace header gives 400.
            if (validateUser &&
                string.IsNullOrWhiteSpace(plasticUser))
            {
                return BuildProblemResult.FromBadRequestMessage("Plastic user was missing");
            }

            RepositoryInfo projectRepo;
            try
            {
                // The project is loaded with the token just built; an exception is logged with the
                // exception object and converted to a problem response.
                projectRepo = mRepositoryControl.GetRepositoryByGuid(
                    methodCall,
                    genesisOrganizationId,
                    projectId,
                    context.PlasticUser);
            }
            catch (Exception ex)
            {
                mLog.Error($"Unable to retrieve project '{projectId}' in Unity organization " +
                    $"'{genesisOrganizationId}'", ex);
                return BuildProblemResult.FromException(ex);
            }

            // projectId must name a repository of type Project; a null result or any other type
            // gives 404.
            if (projectRepo == null ||
                projectRepo.Type != RepositoryType.Project)
            {
                return NotFound();
            }

            // ProjectRepo is set last, so a returned context always holds a verified project
            // repository.
            context.ProjectRepo = projectRepo;
            return context;
        }

        /// <summary>
        /// Renames a VCS repository while keeping it under its current project: the new full name
        /// is the project name, a slash and newName.
        /// </summary>
        ActionResult<RepositoryResponse> RenameRepository(
            string genesisOrganizationId,
            RepositoryInfo projectRepo,
            Guid targetRepoGuid,
            string newName,
            PlasticMethodCall methodCall,
            SEID plasticUser)
        {
            RepositoryInfo targetRepo;
            try
            {
                targetRepo = mRepositoryControl.GetRepositoryByGuid(
                    methodCall,
                    genesisOrganizationId,
                    targetRepoGuid,
                    plasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve repository '{0}' in Unity organization '{1}': {2}{3}{4}",
                    targetRepoGuid,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }

            if (!IsVcsRepoInsideProject(projectRepo, targetRepo))
            {
                return NotFound();
            }

            try
            {
                // AltDirectorySeparatorChar is '/', which matches the prefix tested by
                // IsVcsRepoInsideProject. For example, project "Game" and newName "Art" give
                // "Game/Art", which still passes the containment check.
                RepositoryResponse result = mRepositoryControl.RenameRepository(
                    methodCall,
                    genesisOrganizationId,
                    targetRepo,
                    $"{projectRepo.Name}{System.IO.Path.AltDirectorySeparatorChar}{newName}",
                    plasticUser);

                // A null response from the repository layer is reported as 404.
                if (result == null)
                {
                    return NotFound();
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to rename VCS repository '{0}' in Unity organization '{1}', project '{2}', to '{3}': {4}{5}{6}",
                    targetRepo,
                    genesisOrganizationId,
                    projectRepo.Name,
                    newName,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Moves a repository to another project by renaming it under the destination project's
        /// name, and can first clear its permission override. The source must pass the containment
        /// check and the destination must be a Project-type repository.
        /// </summary>
        ActionResult<RepositoryResponse> MoveRepositoryToAnotherProject(
            string genesisOrganizationId,
            RepositoryInfo projectRepo,
            Guid repositoryGuid,
            Guid newProjectGuid,
            bool resetPermissionOverride,
            PlasticMethodCall methodCall,
            SEID plasticUser,
            SEID systemUser)
        {
            RepositoryInfo repo;
            RepositoryInfo destinationProject;
            try
            {
                repo = mRepositoryControl.GetRepositoryByGuid(
                    methodCall,
                    genesisOrganizationId,
                    repositoryGuid,
                    plasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve repository '{0}' in Unity organization '{1}': {2}{3}{4}",
                    repositoryGuid,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }

            if (!IsVcsRepoInsideProject(projectRepo, repo))
            {
                return NotFound();
            }

            try
            {
                // The destination is loaded with the caller's token; its Type is checked just
                // below because the GUID could name any repository.
                destinationProject = mRepositoryControl.GetRepositoryByGuid(
                    methodCall,
                    genesisOrganizationId,
                    newProjectGuid,
                    plasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve destination project '{0}' in Unity organization '{1}': {2}{3}{4}",
                    newProjectGuid,
                    genesisOrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }

            if (destinationProject == null ||
                destinationProject.Type != RepositoryType.Project)
            {
                return NotFound();
            }

            // Removes the source project prefix and the slash. For example, repo "Game/Art" in
            // project "Game" leaves "Art", and the new name becomes "Tools/Art". The containment
            // check above guarantees the prefix exists, so the substring index is in range.
            string repoName = repo.Name.Substring(projectRepo.Name.Length + 1);
            try
            {
                // The reset runs before the rename, under the system token. If the reset throws,
                // the rename is skipped and the catch below reports the error.
                if (resetPermissionOverride)
                {
                    mRepositoryControl.ResetPermissionOverride(
                        methodCall,
                        genesisOrganizationId,
                        repo,
                        systemUser);
                }

                // The rename runs as the system user, not the caller.
                RepositoryResponse result = mRepositoryControl.RenameRepository(
                    methodCall,
                    genesisOrganizationId,
                    repo,
                    $"{destinationProject.Name}{System.IO.Path.AltDirectorySeparatorChar}{repoName}",
                    systemUser);

                if (result == null)
                {
                    return NotFound();
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to move VCS repository '{0}' in Unity organization '{1}', from project '{2}', to '{3}': {4}{5}{6}",
                    repo,
                    genesisOrganizationId,
                    projectRepo.Name,
                    destinationProject.Name,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Reactivates a deleted repository by GUID as a VCS repository under the caller's token.
        /// The project is used only in the error message, and newName goes through as given,
        /// without the project prefix and possibly null.
        /// </summary>
        ActionResult<RepositoryResponse> ReactivateRepository(
            string genesisOrganizationId,
            RepositoryInfo projectRepo,
            Guid targetRepoGuid,
            string newName,
            PlasticMethodCall methodCall,
            SEID plasticUser)
        {
            try
            {
                return mRepositoryControl.ReactivateRepository(
                    methodCall,
                    genesisOrganizationId,
                    targetRepoGuid,
                    RepositoryType.VCS,
                    newName,
                    plasticUser);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to restore repository '{0}' in Unity organization '{1}', project '{2}' [new name: '{3}']: {4}{5}{6}",
                    targetRepoGuid,
                    genesisOrganizationId,
                    projectRepo.Name,
                    newName,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// The check is true only when both repositories are non-null, the project is of type
        /// Project, the target is VCS and the target name starts with the project name plus '/'.
        /// For example, with project "Game", "Game/Art" passes, while "GameX/Art" and "Game" itself
        /// do not.
        /// </summary>
        static bool IsVcsRepoInsideProject(
            RepositoryInfo projectRepo, RepositoryInfo vcsRepo)
        {
            return projectRepo != null &&
                vcsRepo != null &&
                vcsRepo.Name.StartsWith(projectRepo.Name + "/") &&
                projectRepo.Type == RepositoryType.Project &&
                vcsRepo.Type == RepositoryType.VCS;
        }

        /// <summary>
        /// One logger is shared by all instances of the controller.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("UnityRepositoryController");

        /// <summary>
        /// Carries the results of ValidateEndpoint to the actions; its properties are internal and
        /// only set there.
        /// </summary>
        class EndpointValidation
        {
            internal PlasticMethodCall MethodCall { get; set; }
            internal SEID PlasticUser { get; set; }
            internal RepositoryInfo ProjectRepo { get; set; }
        }

        /// <summary>
        /// These injected services are shared by every action and helper in the controller.
        /// </summary>
        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly ICloudSEIDProviderFactory mCloudSeidProviderFactory;
        readonly IRepositoryControl mRepositoryControl;
    }
}
