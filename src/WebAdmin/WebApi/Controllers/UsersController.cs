using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using PlasticPipe.Server;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Controllers.ConfigUi;
using Codice.CM.Server;
using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Handles the requests about users.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class UsersController : ControllerBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public UsersController(
            IUsersQuery usersQuery,
            IAuthenticateRequest authenticateRequest,
            ISeidNameResolver seidNameResolver)
        {
            mAuthenticateRequest = authenticateRequest;
            mUsersQuery = usersQuery;
            mSeidNameResolver = seidNameResolver;
        }

        /// <summary>
        /// Returns the user profile in JSON format.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/users/{name-of-current-user}/profile
        /// </remarks>
        /// <param name="userName">The name of the user.</param>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is returned.</response> 
        /// <response code="400">The user does not exist.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("users/{userName}/profile")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUserProfile(
            [FromRoute]string userName)
        {
            // An empty organization name selects the route without an organization, the same as a
            // missing orgName in the overload.
            return GetUserProfile(string.Empty, userName);
        }

        /// <summary>
        /// Returns the user profile in JSON format.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/organizations/org1/users/{name-of-current-user}/profile
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <param name="userName">The name of the user.</param>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is returned.</response> 
        /// <response code="400">The user does not exist.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("organizations/{orgName}/users/{userName}/profile")]
        [ProducesResponseType(200, Type = typeof(JObject))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUserProfile(
            [FromRoute]string orgName,
            [FromRoute]string userName)
        {
            // Every failure below, from authentication to profile lookup, ends in the catch and
            // becomes an error response instead of escaping the action.
            try
            {
                // Route binding may leave orgName null. Every lookup below takes the empty name as
                // "no organization", so null is mapped to it.
                orgName = orgName ?? string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                // Authentication runs before the target user is resolved, so an unauthenticated
                // caller gets the token error and learns nothing about whether the user exists.
                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The target user is resolved in the same organization the caller was
                // authenticated against. A null result means no such user there.
                SEID seid = mSeidNameResolver.ResolveSeidFromName(orgName, userName);
                if (seid == null)
                    return Errors.BuildBadRequestError("The user '{0}' does not exist.", userName);

                if (caller_seid.Data != seid.Data)
                    return Errors.BuildUnauthorizedError("Cannot query profile for user '{0}'.", userName);

                // The organization id comes from the configured organizations plus the name. The
                // profile is keyed by the resolved SEID's Data, not by the user name.
                List<Config.ConfigEntry> result = UsersControl.GetUserProfile(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName),
                        seid.Data);

                // The config entries are turned into one JSON object, the same shape the PATCH
                // endpoint accepts and returns.
                return Ok(JsonConfig.BuildJsonObject(result));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns the JSON profile template.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/users/profiletemplate
        /// </remarks>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is updated and returned.</response> 
        /// <response code="400">Bad parameters. Either you have no permission to query the user or the user does not exist.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("users/profiletemplate")]
        [ProducesResponseType(200, Type = typeof(List<Template.TemplateEntry>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetProfileTemplate()
        {
            // An empty organization name selects the route without an organization.
            return GetProfileTemplate(string.Empty);
        }

        /// <summary>
        /// Returns the JSON profile template.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/organizations/org1/users/profiletemplate
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is updated and returned.</response> 
        /// <response code="400">Bad parameters. Either you have no permission to query the user or the user does not exist.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("organizations/{orgName}/users/profiletemplate")]
        [ProducesResponseType(200, Type = typeof(List<Template.TemplateEntry>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetProfileTemplate(
            [FromRoute]string orgName)
        {
            try
            {
                // A null route value is treated as "no organization", as in the other actions.
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The template depends only on the organization, so the caller's identity is used
                // just to gate access.
                return Ok(UsersControl.GetProfileTemplate(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), orgName)));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }


        /// <summary>
        /// Returns the users in JSON format.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/users
        /// </remarks>
        /// <returns>JSON users.</returns>
        /// <response code="200">The users are returned.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("users")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<SecurityMember>))]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUsers()
        {
            // An empty organization name selects the route without an organization.
            return GetUsers(string.Empty);
        }

        /// <summary>
        /// Returns the users in JSON format.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/organizations/org1/users
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <returns>JSON users.</returns>
        /// <response code="200">The users are returned.</response> 
        /// <response code="401">The authentication failed.</response> 
        [HttpGet("organizations/{orgName}/users")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<SecurityMember>))]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUsers(
            [FromRoute]string orgName)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The caller's SEID is passed along, so the member list is built in the caller's
                // context.
                return Ok(mUsersQuery.GetSecurityMembers(orgName, caller_seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns the list of groups the user belongs to.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/users/{name-of-current-user}/groups
        /// </remarks>
        /// <param name="userName">The name of the user.</param>
        /// <returns>User groups.</returns>
        /// <response code="200">User groups are returned.</response> 
        /// <response code="400">The user does not exist.</response> 
        /// <response code="401">The user is not authorized to query the groups.</response> 
        /// <response code="403">The authentication failed.</response>
        [HttpGet("users/{userName}/groups")]
        [ProducesResponseType(200, Type = typeof(IList<string>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUserGroups(
            [FromRoute]string userName)
        {
            // An empty organization name selects the route without an organization.
            return GetUserGroups(string.Empty, userName);
        }

        /// <summary>
        /// Returns the list of groups the user belongs to.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/organizations/org1/users/{name-of-current-user}/groups
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <param name="userName">The name of the user.</param>
        /// <returns>User groups.</returns>
        /// <response code="200">User groups are returned.</response> 
        /// <response code="400">The user does not exist.</response> 
        /// <response code="401">The user is not authorized to query the groups.</response> 
        /// <response code="403">The authentication failed.</response>
        [HttpGet("organizations/{orgName}/users/{userName}/groups")]
        [ProducesResponseType(200, Type = typeof(IList<string>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetUserGroups(
            [FromRoute]string orgName,
            [FromRoute]string userName)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // A name that does not resolve gives 400 before any ownership check.
                SEID seid = mSeidNameResolver.ResolveSeidFromName(orgName, userName);
                if (seid == null)
                    return Errors.BuildBadRequestError("The user '{0}' does not exist.", userName);

                // Callers may only query their own groups. Identity is compared by SEID Data, so
                // naming an existing other user still gives 401.
                if (caller_seid.Data != seid.Data)
                    return Errors.BuildUnauthorizedError("Cannot query groups for user '{0}'.", userName);

                // After the check above both SEIDs carry the same Data, so querying with
                // caller_seid returns the target user's groups.
                return Ok(mUsersQuery.GetUserGroups(orgName, caller_seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Updates the user profile using JSON Patch Operation.
        /// </summary>
        /// <remarks>
        /// <para>Example URL: http://localhost/plastic/api/v1/users/{name-of-current-user}/profile</para>
        /// <para>JSON patch payload:</para>
        /// <para>
        /// {
        ///   "fullname": "New Full Name"
        /// }
        /// </para>
        /// </remarks>
        /// <param name="userName">The name of the user.</param>
        /// <param name="userProfilePatchJson">The user profile as JSON patch operation.</param>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is updated and returned.</response> 
        /// <response code="400">Bad parameters. The user does not exist or the new user profile does not match the template. The admin may have changed the template and the client application is using a stale template.</response> 
        /// <response code="401">Either the user is not authorized to update the profile or the patch operation is invalid (you shouldn't see this error unless the client application has a bug).</response> 
        [HttpPatch("users/{userName}/profile")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<SecurityMember>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult PatchUserProfile(
            [FromRoute]string userName,
            [FromBody]JObject userProfilePatchJson)
        {
            // An empty organization name selects the route without an organization.
            return PatchUserProfile(string.Empty, userName, userProfilePatchJson);
        }

        /// <summary>
        /// Updates the user profile using JSON Patch Operation.
        /// </summary>
        /// <remarks>
        /// <para>Example URL: http://localhost/plastic/api/v1/organizations/org1/users/{name-of-current-user}/profile</para>
        /// <para>JSON patch payload:</para>
        /// <para>
        /// {
        ///   "fullname": "New Full Name"
        /// }
        /// </para>
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <param name="userName">The name of the user.</param>
        /// <param name="userProfilePatchJson">The user profile as JSON patch operation.</param>
        /// <returns>JSON profile of the user.</returns>
        /// <response code="200">The user profile is updated and returned.</response> 
        /// <response code="400">Bad parameters. The user does not exist or the new user profile does not match the template. The admin may have changed the template and the client application is using a stale template.</response> 
        /// <response code="401">Either the user is not authorized to update the profile or the patch operation is invalid (you shouldn't see this error unless the client application has a bug).</response> 
        [HttpPatch("organizations/{orgName}/users/{userName}/profile")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<SecurityMember>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult PatchUserProfile(
            [FromRoute]string orgName,
            [FromRoute]string userName,
            [FromBody]JObject userProfilePatchJson)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // Resolution and the ownership check below follow the same order as in
                // GetUserGroups: a 400 for an unknown user comes before the 401.
                SEID seid = mSeidNameResolver.ResolveSeidFromName(orgName, userName);
                if (seid == null)
                    return Errors.BuildBadRequestError("The user '{0}' does not exist.", userName);

                // Only the caller's own profile may be patched. Identity is compared by SEID Data.
                if (caller_seid.Data != seid.Data)
                    return Errors.BuildUnauthorizedError("Cannot apply operation on user '{0}'.", userName);

                // Parsing happens inside the try, so a malformed body ends in the exception error
                // response.
                List<Config.ConfigEntry> user_profile_entries =
                    ConfigUi.JsonConfig.ReadJsonObject(userProfilePatchJson);

                List<Config.ConfigEntry> result;

                // False means the submitted entries no longer match the current profile template.
                // result is used only on success.
                if (UsersControl.TryPatchUserProfile(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), orgName),
                        seid.Data, user_profile_entries, out result))
                    return Ok(JsonConfig.BuildJsonObject(result));

                // The admin just modified the profile template. There's a config mismatch between
                // what the user edited and what the admin modified.

                return Errors.BuildBadRequestError(
                    "The admin just modified the profile template. The profile you edited no " +
                    "longer matches the definition. You must edit your profile again.");
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Injected once through the constructor and never reassigned.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IUsersQuery mUsersQuery;
        readonly ISeidNameResolver mSeidNameResolver;
    }
}
