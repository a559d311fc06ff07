/*
 * Provides endpoints that create unity organizations and set or reset their permissions. Each
 * action authenticates the request for the target unity organization id before it touches any
 * state. Creation goes through INewOrganization; permission changes first confirm that the
 * organization exists, then call IResetOrganizationPermissions. Exceptions inside the try blocks
 * are logged and returned as problem responses.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Controllers;
using WebAdmin.GalviLio.Models.Requests;
using WebAdmin.GalviLio.Models.Responses;

using Codice.LogWrapper;
using Codice.CM.Common;
using PlasticPipe.Server;
using Codice.CM.Server;

namespace WebAdmin.GalviLio.Controllers
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Area("GalviLio")]
    [Route("unity/api/v1/organizations")]
    public class UnityOrganizationController : ControllerBase
    {
        [HttpPost]
        public ActionResult<UnityOrganizationResponse> CreateOrganization(
            [FromBody] CreateUnityOrganizationRequest request)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // The null-conditional hands a null org id to authentication when the body is missing,
            // instead of throwing at this line.
            if (!mRequestAuthentication.FromContextForOrganization(HttpContext, request?.UnityOrgId, methodCall))
                return BuildProblemResult.FromForbiddenMessage("Invalid token");

            try
            {
                // UnityOrgId is passed in both the second and the fourth argument positions, with
                // the type fixed to unity.
                mNewOrganization.CreateNew(
                    request.Id,
                    request.UnityOrgId,
                    request.Owner,
                    request.UnityOrgId,
                    Organizations.Type.unity,
                    request.OrganizationInfo);

                // The response echoes the request's values and does not read them back from
                // storage.
                return new UnityOrganizationResponse()
                {
                    Id = request.Id,
                    UnityOrgId = request.UnityOrgId,
                    Owner = request.Owner
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to create Unity organization '{0}' with ID {1} and owner '{2}': {3}{4}{5}",
                    request.UnityOrgId, request.Id, request.Owner, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("{unityOrgId}/permissions")]
        public ActionResult<PlasticPermissionResponse> SetOrganizationPermissions(
            [FromRoute] string unityOrgId,
            [FromBody] SetPlasticPermissionsRequest request)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            if (!mRequestAuthentication.FromContextForOrganization(HttpContext, unityOrgId, methodCall))
                return BuildProblemResult.FromForbiddenMessage("Invalid token");

            // The provider lookup and the name resolution run outside the try block, so any
            // exception they throw escapes the action rather than becoming a logged problem
            // result.
            ICloudSEIDProvider authProvider = mCloudSeidProviderFactory.GetAuthProvider(unityOrgId);

            SEID userGroupSeid = authProvider.GetSeidFromName(request.UserOrGroupIdentifier);

            // An unknown user or group returns 400 before the code checks whether the organization
            // exists.
            if (userGroupSeid == null)
            {
                return BuildProblemResult.FromBadRequestMessage(
                    "User or group '" + request.UserOrGroupIdentifier + "' not found");
            }

            try
            {
                // The existence check sits inside the try block, so a failure while checking is
                // logged and returned like any other error.
                if (!mNewOrganization.Exists(unityOrgId))
                    return NotFound();

                SEID systemSeid = SecuredSystemUser.Get(unityOrgId);

                // The service's ActionResult is returned as-is. A null Permissions object sends
                // NO_PERMISSIONS as both the allowed and the denied set.
                return mResetOrganizationPermissions.SetOrganizationPermissions(
                    unityOrgId,
                    userGroupSeid,
                    request.Permissions?.GetAllowed() ?? Permissions.NO_PERMISSIONS,
                    request.Permissions?.GetDenied() ?? Permissions.NO_PERMISSIONS,
                    systemSeid,
                    methodCall);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to set permissions in Unity organization '{0}': {1}{2}{3}",
                    unityOrgId, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        [Route("{unityOrgId}/reset-permissions")]
        public IActionResult ResetOrganizationPermissions(
            [FromRoute] string unityOrgId)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            if (!mRequestAuthentication.FromContextForOrganization(HttpContext, unityOrgId, methodCall))
                return BuildProblemResult.FromForbiddenMessage("Invalid token");

            try
            {
                if (!mNewOrganization.Exists(unityOrgId))
                    return NotFound();

                // Resetting takes no body; success returns 200 with no content.
                mResetOrganizationPermissions.ResetUnityOrganizationPermissions(unityOrgId);
                return Ok();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to reset permissions in Unity organization '{0}': {1}{2}{3}",
                    unityOrgId, ex.Message, Environment.NewLine, ex.StackTrace);

                return BuildProblemResult.FromException(ex);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("UnityOrganizationController");

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly ICloudSEIDProviderFactory mCloudSeidProviderFactory;
        readonly INewOrganization mNewOrganization;
        readonly IResetOrganizationPermissions mResetOrganizationPermissions;

        public UnityOrganizationController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            ICloudSEIDProviderFactory cloudSeidProviderFactory,
            INewOrganization newOrganization,
            IResetOrganizationPermissions resetOrganizationPermissions)
        {
            mRequestAuthentication = requestAuthentication;
            mCloudSeidProviderFactory = cloudSeidProviderFactory;
            mNewOrganization = newOrganization;
            mResetOrganizationPermissions = resetOrganizationPermissions;
        }
    }
}
