/*
 * Exposes HTTP endpoints that list, create, reveal and revoke personal access tokens, and that
 * read and patch the allow list of users and groups for the feature. Each operation has a route
 * without an organization, which forwards an empty orgName to the overload that takes an orgName
 * route segment, where the work happens. Each of those full overloads runs in the same order: read
 * the PlasticMethodCall stored in the HttpContext, authenticate the caller for the organization,
 * answer 401 on a null SEID, then delegate to IPersonalAccessTokensQuery. CmException key messages
 * are turned into specific problem responses, and anything unmatched goes to the generic
 * FromException result.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

using ListAccessTokensOptions = WebAdmin.WebApi.Models.ListAccessTokensOptions;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// The class-level ProducesResponseType attributes only describe responses for API metadata;
    /// the status codes actually sent come from the results each action returns.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]

    // 401, 403 and 500, and 501 applies to all actions in this controller
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status501NotImplemented)]
    public class PersonalAccessTokenController : ControllerBase
    {
        /// <summary>
        /// Resolves the caller to an SEID for a given organization; a null result means the request
        /// is not authenticated, and every action then stops before calling the query.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
        /// <summary>
        /// Performs all token and allow-list work; the KeyMessage of the CmException values it
        /// throws decides which problem response an action returns.
        /// </summary>
        readonly IPersonalAccessTokensQuery mQuery;

        /// <summary>
        /// These keys are compared with CmException.KeyMessage by exact string equality, so a key
        /// that does not match falls through to the generic FromException result.
        /// </summary>
        const string NOT_ENABLED_EX_KEY = "ACCESS_TOKENS_NOT_ENABLED";
        const string ACCESS_TOKEN_NOT_FOUND_EX_KEY = "SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST";
        const string ACCESS_TOKEN_EXPIRED_EX_KEY = "SECURITY_ACCESS_TOKEN_EXPIRED";
        /// <summary>
        /// Checked only when creating a token, where it becomes a bad request.
        /// </summary>
        const string ACCESS_TOKEN_EXCEEDS_MAX_LIFETIME_EX_KEY = "ACCESS_TOKEN_LIFETIME_EXCEEDS_MAXIMUM";
        /// <summary>
        /// This key and the one below are checked only by the allow-list patch, where both become
        /// bad requests.
        /// </summary>
        const string FEATURE_ALLOWED_FOR_ALL_USERS_EX_KEY = "ACCESS_TOKENS_ALLOWED_FOR_ALL_USERS";
        const string SEID_NOT_IN_ALLOW_LIST_EX_KEY = "ACCESS_TOKENS_SEID_NOT_PRESENT_IN_ALLOWLIST";
        const string NO_SUCH_USER_EX_KEY = "NO_SUCH_USER";
        const string NO_SUCH_GROUP_EX_KEY = "NO_SUCH_GROUP";

        public PersonalAccessTokenController(
            IAuthenticateRequest authenticateRequest,
            IPersonalAccessTokensQuery query)
        {
            mAuthenticateRequest = authenticateRequest;
            mQuery = query;
        }

        [HttpGet("personal-access-tokens")]
        [ProducesResponseType(typeof(List<PersonalAccessTokenModel>), StatusCodes.Status200OK)]
        public IActionResult GetPersonalAccessTokens(
            [FromQuery] ListAccessTokensOptions? options = ListAccessTokensOptions.OnlyCurrentUser )
        {
            // An empty orgName is what the full overload uses for "no organization", and it also
            // keeps the created URL and the query calls on their org-less form.
            return GetPersonalAccessTokens(string.Empty, options);
        }

        [HttpGet("organizations/{orgName}/personal-access-tokens")]
        [ProducesResponseType(typeof(List<PersonalAccessTokenModel>), StatusCodes.Status200OK)]
        public IActionResult GetPersonalAccessTokens(
            [FromRoute] string orgName,
            [FromQuery] ListAccessTokensOptions? options = ListAccessTokensOptions.OnlyCurrentUser)
        {
            // A missing route value is normalized to empty so that authentication and the query
            // see the same value as on the org-less route.
            orgName ??= string.Empty;

            // Guarantees that options.Value below cannot throw when the bound value is null; the
            // caller's own tokens are the default scope.
            options ??= ListAccessTokensOptions.OnlyCurrentUser;

            // The same PlasticMethodCall instance is passed to both authentication and the query
            // call for this request.
            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            // Unauthorized returns a bare 401 with no ProblemDetails body, which matches the
            // untyped 401 attribute on the class.
            if (loggedUserSeid == null)
                return Unauthorized();

            try
            {
                return Ok(mQuery.GetTokens(
                    orgName, options.Value, loggedUserSeid, methodCall));
            }
            catch (CmException ex) when (ex.KeyMessage == NOT_ENABLED_EX_KEY)
            {
                return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost("personal-access-tokens")]
        [ProducesResponseType(typeof(PersonalAccessTokenModel), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        public IActionResult CreatePersonalAccessToken(
            [FromBody] CreatePersonalAccessTokenRequest request)
        {
            // Delegates with an empty organization, so the full overload builds the Location URL
            // without the organizations segment.
            return CreatePersonalAccessToken(string.Empty, request);
        }

        [HttpPost("organizations/{orgName}/personal-access-tokens")]
        [ProducesResponseType(typeof(PersonalAccessTokenModel), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        public IActionResult CreatePersonalAccessToken(
            [FromRoute] string orgName,
            [FromBody] CreatePersonalAccessTokenRequest request)
        {
            orgName ??= string.Empty;

            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            if (loggedUserSeid == null)
                return Unauthorized();

            try
            {
                // The description and lifetime are passed on as received; the lifetime limit is
                // enforced by the query, which reports a breach through the max-lifetime key.
                PersonalAccessTokenModel created = mQuery.CreateToken(
                    orgName,
                    request.Description,
                    request.Lifetime,
                    loggedUserSeid,
                    methodCall);

                // Builds the Location URL for the created token, pointing at the matching reveal
                // route. For example, with orgName "acme" it becomes
                // "/api/v1/organizations/acme/personal-access-tokens/{Id}", and with an empty
                // orgName it becomes "/api/v1/personal-access-tokens/{Id}".
                string url = string.IsNullOrEmpty(orgName) ?
                    $"/api/v1/personal-access-tokens/{created.Id}" :
                    $"/api/v1/" +
                    $"organizations/{orgName}/personal-access-tokens/{created.Id}";
                // Created answers 201 with that URL as the Location header and the model as the
                // body.
                return Created(url, created);
            }
            catch (CmException ex)
            {
                // The not-enabled key becomes the feature-not-available problem, and a lifetime
                // above the maximum becomes a 400. Any other key gets the generic problem.
                switch (ex.KeyMessage)
                {
                    case NOT_ENABLED_EX_KEY:
                        return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
                    case ACCESS_TOKEN_EXCEEDS_MAX_LIFETIME_EX_KEY:
                        return BuildProblemResult.FromBadRequestMessage(ex.Message);
                    default:
                        return BuildProblemResult.FromException(ex);
                }
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// The two reveal routes are named separately, because route names must be unique across
        /// the application.
        /// </summary>
        [HttpGet("personal-access-tokens/{tokenId}", Name = "RevealPersonalAccessToken_WithoutOrg")]
        [ProducesResponseType(typeof(RevealedTokenModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status410Gone)]
        public IActionResult RevealPersonalAccessToken(
            [FromRoute] string tokenId)
        {
            return RevealPersonalAccessToken(string.Empty, tokenId);
        }

        [HttpGet("organizations/{orgName}/personal-access-tokens/{tokenId}", Name = "RevealPersonalAccessToken_WithOrg")]
        [ProducesResponseType(typeof(RevealedTokenModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status410Gone)]
        public IActionResult RevealPersonalAccessToken(
            [FromRoute] string orgName,
            [FromRoute] string tokenId)
        {
            orgName ??= string.Empty;

            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            if (loggedUserSeid == null)
                return Unauthorized();

            // The id is parsed only after authentication, so an unauthenticated caller gets 401
            // even when the id is malformed. A value such as "abc" fails the parse and returns a
            // bad request without calling the query.
            if(!Guid.TryParse(tokenId, out Guid tokenIdGuid))
            {
                return BuildProblemResult.FromBadRequestMessage(
                    $"The tokenId '{tokenId}'");
            }

            try
            {
                string token = mQuery.RevealToken(
                    orgName, tokenIdGuid, loggedUserSeid, methodCall);
                return Ok(new RevealedTokenModel
                {
                    Token = token
                });
            }
            catch (CmSecurityException ex)
            {
                switch(ex.KeyMessage)
                {
                    case ACCESS_TOKEN_NOT_FOUND_EX_KEY:
                        return BuildProblemResult.FromNotFoundMessage(ex.Message);
                    case ACCESS_TOKEN_EXPIRED_EX_KEY:
                        return BuildProblemResult.FromResourceExpiredMessage(ex.Message);
                    default:
                        return BuildProblemResult.FromException(ex);
                }
            }
            catch (CmException ex) when (ex.KeyMessage == NOT_ENABLED_EX_KEY)
            {
                return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpDelete("personal-access-tokens/{tokenId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public IActionResult RevokePersonalAccessToken(
            [FromRoute] string tokenId)
        {
            return RevokePersonalAccessToken(string.Empty, tokenId);
        }

        [HttpDelete("organizations/{orgName}/personal-access-tokens/{tokenId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public IActionResult RevokePersonalAccessToken(
            [FromRoute] string orgName,
            [FromRoute] string tokenId)
        {
            orgName ??= string.Empty;

            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            if (loggedUserSeid == null)
                return Unauthorized();

            // This uses the same parse-after-authentication order as reveal, so a malformed id
            // returns 400 before any revoke is attempted.
            if (!Guid.TryParse(tokenId, out Guid tokenIdGuid))
            {
                return BuildProblemResult.FromBadRequestMessage(
                    $"The tokenId '{tokenId}'");
            }

            try
            {
                mQuery.RevokeToken(orgName, tokenIdGuid, loggedUserSeid, methodCall);
                // A successful revoke answers 204 with no body.
                return NoContent();
            }
            catch (CmSecurityException ex) when (ex.KeyMessage == ACCESS_TOKEN_NOT_FOUND_EX_KEY)
            {
                return BuildProblemResult.FromNotFoundMessage(ex.Message);
            }
            catch (CmException ex) when (ex.KeyMessage == NOT_ENABLED_EX_KEY)
            {
                return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet("personal-access-tokens/allow-list")]
        [ProducesResponseType(typeof(PersonalAccessTokensAllowList), StatusCodes.Status200OK)]
        public IActionResult GetPersonalAccessTokensAllowList()
        {
            // ASP.NET Core routing gives a literal segment precedence over a parameter, so
            // "allow-list" reaches this action and is not bound as a tokenId by the reveal route.
            return GetPersonalAccessTokensAllowList(string.Empty);
        }

        [HttpGet("organizations/{orgName}/personal-access-tokens/allow-list")]
        [ProducesResponseType(typeof(PersonalAccessTokensAllowList), StatusCodes.Status200OK)]
        public IActionResult GetPersonalAccessTokensAllowList(
            [FromRoute] string orgName)
        {
            orgName ??= string.Empty;

            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            if (loggedUserSeid == null)
                return Unauthorized();

            try
            {
                (List<string> users, List<string> groups) = mQuery.GetAllowlist(
                    orgName, loggedUserSeid, methodCall);

                // The users and groups lists returned by the query are placed in the response
                // model without changes.
                return Ok(new PersonalAccessTokensAllowList
                {
                    Users = users,
                    Groups = groups
                });
            }
            catch (CmException ex) when (ex.KeyMessage == NOT_ENABLED_EX_KEY)
            {
                return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPatch("personal-access-tokens/allow-list")]
        [ProducesResponseType(typeof(PersonalAccessTokensAllowList), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        public IActionResult ModifyPersonalAccessTokensAllowList(
            [FromBody] PatchPersonalAccessTokenAllowListRequest request)
        {
            // A PATCH body carries only the changes to make, and the full overload returns the
            // resulting allow list.
            return ModifyPersonalAccessTokensAllowList(string.Empty, request);
        }

        [HttpPatch("organizations/{orgName}/personal-access-tokens/allow-list")]
        [ProducesResponseType(typeof(PersonalAccessTokensAllowList), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        public IActionResult ModifyPersonalAccessTokensAllowList(
            [FromRoute] string orgName,
            [FromBody] PatchPersonalAccessTokenAllowListRequest request)
        {
            orgName ??= string.Empty;

            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID loggedUserSeid = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, methodCall);

            if (loggedUserSeid == null)
                return Unauthorized();

            // Any list missing from the body is replaced with an empty list, so the query always
            // gets four non-null lists. For example, a body that sets only usersToAdd sends three
            // empty lists with it.
            try
            {
                (List<string> users, List<string> groups) = mQuery.ModifyAllowlist(
                    orgName,
                    request.UsersToRemove ?? new(0),
                    request.GroupsToRemove ?? new(0),
                    request.UsersToAdd ?? new(0),
                    request.GroupsToAdd ?? new(0),
                    loggedUserSeid, methodCall);

                // The response holds the allow list as the query returns it after the change, not
                // an echo of the request.
                return Ok(new PersonalAccessTokensAllowList
                {
                    Users = users,
                    Groups = groups,
                });
            }
            catch (CmException ex)
            {
                // Unknown users or groups, a feature already allowed for all users, and an SEID
                // that is not in the allow list all become 400 with the exception message. The
                // not-enabled key becomes the feature-not-available problem, and other keys get
                // the generic problem.
                switch (ex.KeyMessage)
                {
                    case NOT_ENABLED_EX_KEY:
                        return BuildProblemResult.FromFeatureNotAvailableMessage(ex.Message);
                    case NO_SUCH_USER_EX_KEY:
                    case NO_SUCH_GROUP_EX_KEY:
                    case FEATURE_ALLOWED_FOR_ALL_USERS_EX_KEY:
                    case SEID_NOT_IN_ALLOW_LIST_EX_KEY:
                        return BuildProblemResult.FromBadRequestMessage(ex.Message);
                    default:
                        return BuildProblemResult.FromException(ex);
                }
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
    }
}
