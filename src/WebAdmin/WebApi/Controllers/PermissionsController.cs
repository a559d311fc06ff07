using System;
using System.Linq;
using System.Net;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1/organizations/{orgName}")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class PermissionsController : ControllerBase
    {
        public PermissionsController(
            IPermissionsQuery permissionsQuery,
            IUsersQuery usersQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mPermissionsQuery = permissionsQuery;
            mUsersQuery = usersQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Checks a specific permission on an organization and all of its repositories and branches.
        /// When the response is an HTTP 200 OK response, the user has permission.
        /// </summary>
        [HttpGet("permissions/check/{permissionName}")]
        [ProducesResponseType(typeof(PermissionSet), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult GetPermissions(
            [FromRoute] string orgName,
            [FromRoute] string permissionName)
        {
            try
            {
                // The same method call object is passed to both authentication and the query, so
                // both work against one per-request context taken from HttpContext.
                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUserSEID = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                // A null SEID means the caller could not be authenticated. The request ends here
                // before any permission query runs.
                if (authenticatedUserSEID == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // No result is read from this call. A denied permission has to surface as an
                // exception, so reaching Ok() is what signals that the caller holds the
                // permission.
                mPermissionsQuery.CheckPermissions(
                    orgName,
                    permissionName,
                    authenticatedUserSEID,
                    plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns a set of default permissions or grouped by user or group permissions for a specified organization.
        /// </summary>
        [HttpPost("permissions")]
        [ProducesResponseType(typeof(PermissionSet), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult GetPermissions(
            [FromRoute] string orgName,
            [FromBody] PermissionsRequest request,
            [FromQuery] string groupName,
            [FromQuery] string userName)
        {
            // The name lookup is handed to GetPermission, which runs it inside its try block once
            // the caller is authenticated, so a BadHttpRequestException thrown by GetTargetSeid
            // goes through Errors.BuildExceptionError.
            Func<SEID> targetSeid = null;
            // userName wins when both query values are present. With neither, targetSeid stays
            // null and the default permissions are listed.
            if (userName != null)
            {
                targetSeid = () => GetTargetSeid(orgName, userName, false);
            }
            else if (groupName != null)
            {
                 targetSeid = () => GetTargetSeid(orgName, groupName, true);
            }
            return GetPermission(orgName, request, targetSeid);
        }

        /// <summary>
        /// Returns a set of permissions for a specific group (v7 and above).
        /// </summary>
        [HttpPost("groups/{groupName}/permissions")]
        [ProducesResponseType(typeof(PermissionSet), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult GetGroupPermissions(
            [FromRoute] string orgName,
            [FromRoute] string groupName,
            [FromBody] PermissionsRequest request)
        {
            // The route always names a group, so the response is a single permission set, not an
            // array.
            Func<SEID> targetSeid = () => GetTargetSeid(orgName, groupName, true);
            return GetPermission(orgName, request, targetSeid);
        }

        /// <summary>
        /// Returns the set of permissions for a specific user (v7 and above).
        /// </summary>
        [HttpPost("users/{userName}/permissions")]
        [ProducesResponseType(typeof(PermissionSet), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult GetUserPermissions(
            [FromRoute] string orgName,
            [FromRoute] string userName,
            [FromBody] PermissionsRequest request)
        {
            // The route always names a user, so the response is a single permission set, not an
            // array.
            Func<SEID> targetSeid = () => GetTargetSeid(orgName, userName, false);
            return GetPermission(orgName, request, targetSeid);
        }

        /// <summary>
        /// Replaces a set of permissions for a specific user or group, you can create multiple users or groups at once.
        /// </summary>
        [HttpPut("permissions")]
        [ProducesResponseType(typeof(void), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult ReplacePermissions(
            [FromRoute] string orgName,
            [FromBody] PermissionsRequest request)
        {
            try
            {
                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUserSEID = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (authenticatedUserSEID == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // The caller's SEID goes to the query, which applies the whole request. This
                // action only reports success or maps the thrown exception.
                mPermissionsQuery.ReplacePermissions(orgName, request, authenticatedUserSEID, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Adds new permissions for the target users or groups. You can create multiple users or groups at once.
        /// </summary>
        [HttpPatch("permissions")]
        [ProducesResponseType(typeof(void), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.InternalServerError)]
        public IActionResult UpdatePermissions(
            [FromRoute] string orgName,
            [FromBody] PermissionsRequest request)
        {
            try
            {
                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUserSEID = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (authenticatedUserSEID == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // Same flow as ReplacePermissions, but the query adds to existing permissions
                // instead of replacing them.
                mPermissionsQuery.UpdatePermissions(orgName, request, authenticatedUserSEID, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Shared by the three POST endpoints. It authenticates the caller on every call before
        /// getTargetSeid runs, and the target only decides whose permissions are listed and the
        /// shape of the response.
        /// </summary>
        IActionResult GetPermission(string orgName, PermissionsRequest request, Func<SEID> getTargetSeid)
        {
            try
            {
                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedUserSEID = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (authenticatedUserSEID == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                SEID targetSeid = getTargetSeid?.Invoke();

                PermissionsModel[] permissions = mPermissionsQuery.GetPermissions(
                    orgName,
                    request,
                    authenticatedUserSEID,
                    plasticMethodCall,
                    targetSeid);

                // With a target, only the first model is returned as a single object. Without one,
                // the whole array is returned. If the array is empty, First() throws
                // InvalidOperationException, which the catch below maps to an error.
                return Ok(targetSeid != null ? permissions.First() : permissions);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Resolves a user or group name within the organization. It never returns null, because an
        /// unknown name throws instead. It does not authenticate the caller; GetPermission runs it
        /// after authenticating.
        /// </summary>
        SEID GetTargetSeid(string orgName, string targetValue, bool isGroup)
        {
            SEID targetSeid = mUsersQuery.GetSeidFromName(orgName, targetValue, isGroup);

            if (targetSeid != null)
            {
                return targetSeid;
            }

            // For example, isGroup true and targetValue devs gives the message: Could not find the
            // group "devs".
            throw new BadHttpRequestException($"Could not find the {(isGroup ? "group" : "user")} \"{targetValue}\"");
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IPermissionsQuery mPermissionsQuery;
        readonly IUsersQuery mUsersQuery;
    }
}
