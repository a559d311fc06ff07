/*
 * Manages a caller's own API keys within one organization over HTTP: listing them, creating one
 * and deleting one. Each action reads the caller's SEID from the HTTP context, turns the route's
 * organization name into a numeric id, and then works on the user section of the injected key
 * storage. Ownership is decided by comparing the SEID data with a key's stored user field,
 * ignoring case, while names from the resolver appear only in requests and responses.
 */
using Codice.CM.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net;
using Codice.CM.Server;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using UserApiKey = WebAdmin.WebApi.Models.UserApiKey;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller and binds orgName from this route template, so
    /// each call works on one organization.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Microsoft.AspNetCore.Mvc.Route("api/v2/organizations/{orgName}/api-keys/")]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class ApiKeysControllerV2 : ControllerBase
    {
        private readonly Authentication.Storage.ApiKeys.ApiKeyStorage mApiKeyStorage;
        private readonly ISeidNameResolver mSeidNameResolver;

        public ApiKeysControllerV2(
            Authentication.Storage.ApiKeys.ApiKeyStorage apiKeyStorage,
            ISeidNameResolver seidNameResolver)
        {
            mApiKeyStorage = apiKeyStorage;
            mSeidNameResolver = seidNameResolver;
        }

        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<UserApiKey>), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAllApiKeys(string orgName)
        {
            SEID executorSeid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            List<UserApiKey> result = new List<UserApiKey>();
            // Storage returns every user key of the organization, and the filter below keeps only
            // the caller's, so the loop runs over all of them.
            foreach (UserApiKey userApiKey in mApiKeyStorage.User.GetAll(orgId))
            {
                // only return the user's keys
                if (!executorSeid.Data.Equals(userApiKey.User, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // translate the seid into an actual name
                userApiKey.User = mSeidNameResolver.ResolveSeidName(orgName, new SEID(userApiKey.User, false));
                // User now holds the resolved name, not the SEID data compared above, so the check
                // must come before the overwrite.
                result.Add(userApiKey);
            }

            // A caller with no keys gets 200 with an empty array.
            return Ok(result);
        }

        [HttpPost]
        [ProducesResponseType(typeof(ApiKeyModel), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(string orgName, [FromBody] CreateApiKeyRequest request)
        {
            SEID executorSeid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            // The resolved name is needed because request.User is a user name, not SEID data.
            string executorName = mSeidNameResolver.ResolveSeidName(orgName, executorSeid);
            // A null or empty User means the caller's own key, and the case is ignored, so an
            // executor "alice" may send "ALICE".
            if (!String.IsNullOrEmpty(request.User) &&
                !executorName.Equals(request.User, StringComparison.InvariantCultureIgnoreCase))
            {
                return BuildProblemResult.FromForbiddenMessage("You cannot create an api key on behalf of another user");
            }

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            string apiKey = Authentication.GenerateApiKey.Generate(orgId, mApiKeyStorage);
            // The owner is stored as raw SEID data, which is what the listing and Delete compare
            // against.
            mApiKeyStorage.User.Write(orgId, apiKey, request.Description, executorSeid.Data);
            // The response echoes the resolved name and the new key.
            return Ok(new ApiKeyModel(executorName, request.Description, apiKey));
        }

        [HttpDelete]
        [Microsoft.AspNetCore.Mvc.Route("{apiKey}")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(string orgName, string apiKey)
        {
            SEID executorSeid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            UserApiKey userApiKey = mApiKeyStorage.User.Get(orgId, apiKey);
            // An unknown key gives 404 before any ownership check.
            if (userApiKey == null)
                return NotFound();

            // Another user's key gives 403, using the same comparison as the listing.
            if (!executorSeid.Data.Equals(userApiKey.User, StringComparison.InvariantCultureIgnoreCase))
            {
                return BuildProblemResult.FromForbiddenMessage("You cannot delete an api key that belongs to another user");
            }

            mApiKeyStorage.User.Delete(orgId, apiKey);
            // A successful delete returns 204 with no body.
            return NoContent();
        }

        /// <summary>
        /// User is optional and only checked against the caller, and the key is always stored for
        /// the caller.
        /// </summary>
        public record CreateApiKeyRequest(string User, string Description);

        /// <summary>
        /// Create's response body, holding the new key.
        /// </summary>
        public record ApiKeyModel(string User, string Description, string Key);
    }
}
