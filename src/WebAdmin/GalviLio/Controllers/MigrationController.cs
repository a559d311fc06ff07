/*
 * Exposes HTTP endpoints that list an organization's repositories before a migration, convert a
 * cloud organization to the unity type, and roll a unity organization back to cloud. Each action
 * first takes the PlasticMethodCall stored on the HttpContext and authenticates the request for
 * the organization named in the route. It then checks the organization and hands the work to an
 * injected service. The two actions that change the organization share ValidateMigration, which
 * returns null when the change may go ahead. Exceptions raised inside each action's try block are
 * logged with their stack trace and turned into a problem response.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Controllers;
using WebAdmin.GalviLio.Models.Requests;
using WebAdmin.GalviLio.Models.Responses;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Server;
using PlasticPipe.Server;

namespace WebAdmin.GalviLio.Controllers
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Area("GalviLio")]
    [Route("unity/api/v1/migration/{organizationName}")]
    public class MigrationController : ControllerBase
    {
        [HttpGet]
        [Route("repositories")]
        public ActionResult<MigrationRepositoriesResponse> GetRepositories(
            [FromRoute] string organizationName)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // Authentication runs before any organization lookup, so an unauthorized caller gets
            // 403 without learning whether the organization exists.
            if (!mRequestAuthentication.FromContextForOrganization(
                HttpContext, organizationName, methodCall))
                return BuildProblemResult.FromForbiddenMessage("Invalid token");

            // Three cases all return 404: organizations are not configured, the name does not
            // resolve to an id, or it resolves to id 0.
            Organizations organizations = Organizations.GetIfConfigured();
            if (organizations == null ||
                !((IGetOrganizationId)organizations).TryGetOrganizationId(organizationName, out uint uOrgId) ||
                uOrgId == 0)
                return NotFound();

            bool result = ((IGetOrganizationType)organizations).TryGetOrganizationType(uOrgId, out Organizations.Type orgType);

            // Only organizations of type cloud pass; a failed type lookup or any other type
            // returns 400.
            if (!result || orgType != Organizations.Type.cloud)
                return BuildProblemResult.FromBadRequestMessage(
                    $"Only Legacy organizations are allowed");

            try
            {
                // The repository list is read with a system token that SecuredSystemUser scopes to
                // this organization, not with the caller's own identity.
                return new MigrationRepositoriesResponse()
                {
                    Repositories = mRepositoryControl.GetRepositories(
                        methodCall,
                        organizationName,
                        SecuredSystemUser.Get(organizationName))
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve the list of repositories for '{0}@cloud' for migration: {1}{2}{3}",
                    organizationName, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("convert-to-unity")]
        public ActionResult<UnityOrganizationResponse> ConvertToUnity(
            [FromRoute] string organizationName,
            [FromBody] ConvertToUnityRequest request)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            // The route name is the current organization and GenesisOrgId is the name it must
            // take, with unity as the target type.
            ActionResult migrationValidation = ValidateMigration(methodCall, organizationName, request.GenesisOrgId, Organizations.Type.unity);

            if (migrationValidation != null)
            {
                return migrationValidation;
            }

            try
            {
                // ToUnity returns the numeric id of the migrated organization; the response echoes
                // GenesisOrgId and always reports the fixed owner "organization-admins".
                uint unityOrgId = mMigrateOrganization.ToUnity(
                    organizationName, request, methodCall);

                return new UnityOrganizationResponse()
                {
                    Id = unityOrgId,
                    UnityOrgId = request.GenesisOrgId,
                    Owner = "organization-admins"
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to migrate organization '{0}' to Unity Org ID {1}: {2}{3}{4}",
                    organizationName, request.GenesisOrgId, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("rollback-to-cloud")]
        public ActionResult<CloudOrganizationResponse> RollbackToCloud(
            [FromRoute(Name = "organizationName")] string genesisOrgId,
            [FromBody] RollbackToCloudRequest request)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            // The arguments are reversed compared with ConvertToUnity: the genesis id is the
            // current name, and request.OrganizationName is the target name of type cloud.
            ActionResult migrationValidation = ValidateMigration(methodCall, genesisOrgId, request.OrganizationName, Organizations.Type.cloud);

            if (migrationValidation != null)
            {
                return migrationValidation;
            }

            try
            {
                uint cloudOrgId = mMigrateOrganization.RollbackToCloud(
                    genesisOrgId, request, methodCall);

                return new CloudOrganizationResponse()
                {
                    Id = cloudOrgId,
                    UnityOrgId = genesisOrgId,
                    Owner = request.Owner,
                    OrganizationName = request.OrganizationName
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to rollback migration of '{0}' to Cloud Org name {1}: {2}{3}{4}",
                    genesisOrgId, request.OrganizationName, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Returns null when the migration may proceed, otherwise the result to send. Checks run in
        /// order: token (403), current type lookup (404), already the target type (400), then
        /// target name taken (400).
        /// </summary>
        ActionResult ValidateMigration(
            PlasticMethodCall methodCall,
            string currentName,
            string newName,
            Organizations.Type newType)
        {
            if (!mRequestAuthentication.FromContextForOrganization(HttpContext, currentName, methodCall))
            {
                return BuildProblemResult.FromForbiddenMessage("Invalid token");
            }

            Organizations organizations = Organizations.GetIfConfigured();
            // This is an implicit conversion of the same object, so the null check below also
            // covers an unconfigured Organizations.
            IGetOrganizationType getOrganizationType = organizations;

            if (getOrganizationType == null || !getOrganizationType.TryGetOrganizationType(currentName, out Organizations.Type currentType))
            {
                return NotFound();
            }

            // For example, converting an organization that is already unity to unity is rejected
            // with "Organization is already a unity organization".
            if (currentType == newType)
            {
                return BuildProblemResult.FromBadRequestMessage($"Organization is already a {newType} organization");
            }

            // No null check is needed here, because reaching this line means the same object
            // already passed the check above.
            IOrganizationExists organizationExists = organizations;
            IOrganizationMigrated organizationMigrated = organizations;

            // An existing organization with the target name blocks the change only if it has not
            // been migrated; a migrated organization's name may be taken.
            if (organizationExists.ExistsWithName(newName) && !organizationMigrated.IsMigrated(newName))
            {
                return BuildProblemResult.FromBadRequestMessage($"{newType} organization with name '{newName}' already exists");
            }

            return null;
        }

        static readonly ILog mLog = LogManager.GetLogger("MigrationController");

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IRepositoryControl mRepositoryControl;
        readonly IMigrateOrganization mMigrateOrganization;

        public MigrationController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IRepositoryControl repositoryControl,
            IMigrateOrganization migrateOrganization)
        {
            mRequestAuthentication = requestAuthentication;
            mRepositoryControl = repositoryControl;
            mMigrateOrganization = migrateOrganization;
        }
    }

    static class SecuredSystemUser
    {
        /// <summary>
        /// Issues a token for the system SEID, scoped to the given organization and valid for five
        /// minutes; both controllers use it for internal calls.
        /// </summary>
        internal static SEID Get(string genesisOrganizationId)
        {
            return SecurityManager.SecurityFactory.CreateTokenForInternalManagementCall(
                SEIDConsts.SYSTEM_SEID.Data,
                genesisOrganizationId,
                TimeSpan.FromMinutes(5));
        }
    }
}
