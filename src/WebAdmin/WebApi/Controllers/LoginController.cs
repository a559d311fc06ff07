/*
 * LoginController serves the login, token and logout endpoints. Every action has a second route
 * without an organization segment, and that route forwards to the organization-scoped overload
 * with string.Empty. Each scoped action reads the PlasticMethodCall from the HttpContext and gets
 * a SEID, either by checking a user and password through mAuthentication or by authenticating the
 * incoming request through mAuthenticateRequest. Tokens are built by a new TokenBuilder and signed
 * with SecretToken.Get(). Login and VerifyAuth register a new refresh token id in
 * mRefreshTokenStorage, and Logout removes it again. Exceptions are turned into error responses by
 * Errors.BuildExceptionError in every scoped action except GetDownloadToken.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// The class has no [Authorize] attribute, so the actions that need an existing session call
    /// mAuthenticateRequest.Authenticate themselves and return 401-style results when it yields
    /// null.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class LoginController : ControllerBase
    {
        /// <summary>
        /// All dependencies come from dependency injection and are only stored here.
        /// mRefreshTokenStorage is shared between StoreAuthenticatedUser.Store, StoreToken and
        /// RemoveToken.
        /// </summary>
        public LoginController(
            IUsersQuery usersQuery,
            IAuthentication authentication,
            IAuthenticateRequest authenticateRequest,
            RefreshTokenStorage refreshTokenStorage,
            StoreAuthenticatedUser storeAuthenticatedUser)
        {
            mUsersQuery = usersQuery;
            mAuthentication = authentication;
            mAuthenticateRequest = authenticateRequest;
            mRefreshTokenStorage = refreshTokenStorage;
            mStoreAuthenticatedUser = storeAuthenticatedUser;
        }

        /// <summary>Gets the current active user (if any).</summary>
        [HttpGet("user")]
        [ProducesResponseType(typeof(UserProfileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetCurrentUser()
        {
            // Forwards string.Empty as the organization, so both routes run the same
            // authentication and lookup code.
            return GetCurrentUser(string.Empty);
        }

        /// <summary>Gets the current active user (if any).</summary>
        [HttpGet("organizations/{orgName}/user")]
        [ProducesResponseType(typeof(UserProfileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetCurrentUser([FromRoute] string orgName)
        {
            try
            {
                // The route value is coalesced to string.Empty so that Authenticate and GetName
                // never receive null. Unlike the login actions, the name is not passed through
                // GetCanonicalOrgName here.
                orgName = orgName ?? string.Empty;
                var methodCall = PlasticMethodCallHttpContextStorage. 
                    GetPlasticMethodCallFromHttpContext(HttpContext);
                // A null SEID means the request carried no credentials that Authenticate accepts,
                // and the code reports it as an invalid API token rather than as invalid
                // credentials.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The user name is resolved from the session, not from the request, so it always
                // reflects the account that was authenticated.
                return Ok(new UserProfileResponse
                {
                    Name = mUsersQuery.GetName(orgName, seid)
                });
            }
            catch (Exception ex)
            {
                // Any failure in authentication or in the user lookup becomes an error response
                // here instead of propagating to the framework.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>Given the username and password, returns an access token to authenticate the user.</summary>
        [HttpPost("login/accesstoken")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult AccessToken([FromBody] LoginRequest request)
        {
            return AccessToken(string.Empty, request);
        }

        /// <summary>Given the username and password, returns an access token to authenticate the user.</summary>
        [HttpPost("organizations/{orgName}/login/accesstoken")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult AccessToken([FromRoute] string orgName, [FromBody] LoginRequest request)
        {
            try
            {
                // The organization name is resolved to its canonical form before authenticating,
                // so the same canonical name is embedded in the token that is returned.
                orgName = GetCanonicalOrgName(orgName);
                var methodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                // IsValidLoginData also rejects a missing request body, so a null request leads to
                // invalid credentials and not to an exception.
                if (!IsValidLoginData(mAuthentication, orgName, request, methodCall, out var seid))
                    return Errors.BuildInvalidCredentials();

                ITokenBuilder tokenBuilder = new TokenBuilder();

                // This endpoint stores no user and issues no refresh token, so the user id in the
                // access token is default(int), which is 0. Only the access token string is
                // returned.
                string accessToken = tokenBuilder.BuildAccessToken(orgName, default(int), seid.Data, SecretToken.Get());

                return Ok(accessToken);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }


        /// <summary>Given the username and password, returns the tokens to authenticate the user.</summary>
        [HttpPost("login")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Login([FromBody] LoginRequest request)
        {
            return Login(string.Empty, request);
        }
        
        /// <summary>Given the username and password, returns the tokens to authenticate the user.</summary>
        [HttpPost("organizations/{orgName}/login")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Login([FromRoute] string orgName, [FromBody] LoginRequest request)
        {
            try
            {
                orgName = GetCanonicalOrgName(orgName);
                var methodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!IsValidLoginData(mAuthentication, orgName, request, methodCall, out var seid))
                    return Errors.BuildInvalidCredentials();

                // Store records the user and password against mRefreshTokenStorage and returns the
                // user id that both tokens below embed.
                int userId = mStoreAuthenticatedUser.Store(
                    request.User, request.Password, mRefreshTokenStorage);

                ITokenBuilder tokenBuilder = new TokenBuilder();
                // A new Guid is created for each login. It is embedded in the refresh token and
                // registered under the user id at the end, so Logout can later find it and remove
                // it.
                Guid refreshTokenId = Guid.NewGuid();

                LoginResponse response = new LoginResponse()
                {
                    RefreshToken = tokenBuilder.BuildRefreshToken(
                        refreshTokenId,
                        orgName,
                        userId,
                        seid.Data,
                        SecretToken.Get()),
                    AccessToken = tokenBuilder.BuildAccessToken(orgName, userId, seid.Data, SecretToken.Get())
                };

                // The id is registered only after both tokens have been built, so a failure while
                // building the tokens leaves nothing stored.
                mRefreshTokenStorage.StoreToken(userId, refreshTokenId);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>Verifies the user authentication token and returns the tokens to authenticate the user.</summary>
        [HttpPost("login/verify")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult VerifyAuth([FromBody] TokenLoginRequest request)
        {
            return VerifyAuth(string.Empty, request);
        }

        /// <summary>Verifies the user authentication token and returns the tokens to authenticate the user.</summary>
        [HttpPost("organizations/{orgName}/login/verify")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult VerifyAuth([FromRoute] string orgName, [FromBody] TokenLoginRequest request)
        {
            try
            {
                orgName = GetCanonicalOrgName(orgName);
                var methodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                // The email and the auth token are passed to the same user-and-password check that
                // Login uses, with the token taking the place of the password.
                var seid = mAuthentication.AuthenticateFromUserAndPassword(
                    orgName,
                    request.Email,
                    request.AuthToken,
                    methodCall);

                if (seid == null)
                    return Errors.BuildInvalidCredentials();

                // Mirrors Login: the email and token are stored, and the returned id goes into
                // both tokens and into the refresh token registration.
                int userId = mStoreAuthenticatedUser.Store(
                    request.Email, request.AuthToken, mRefreshTokenStorage);

                ITokenBuilder tokenBuilder = new TokenBuilder();
                Guid refreshTokenId = Guid.NewGuid();

                LoginResponse response = new LoginResponse()
                {
                    RefreshToken = tokenBuilder.BuildRefreshToken(
                        refreshTokenId,
                        orgName,
                        userId,
                        seid.Data,
                        SecretToken.Get()),
                    AccessToken = tokenBuilder.BuildAccessToken(orgName, userId, seid.Data, SecretToken.Get())
                };

                mRefreshTokenStorage.StoreToken(userId, refreshTokenId);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>Returns new tokens for an authenticated user from its refresh token.</summary>
        [HttpPost("login/refresh")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RefreshToken([FromBody] RefreshTokenRequest refreshRequest)
        {
            return RefreshToken(string.Empty, refreshRequest);
        }

        /// <summary>Returns new tokens for an authenticated user from its refresh token.</summary>
        [HttpPost("organizations/{orgName}/login/refresh")]
        [ProducesResponseType(typeof(LoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RefreshToken([FromRoute] string orgName, [FromBody] RefreshTokenRequest refreshRequest)
        {
            try
            {
                orgName = GetCanonicalOrgName(orgName);
                var methodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                // RefreshToken returns an (access, refresh) tuple that is deconstructed straight
                // into the response fields.
                LoginResponse loginResponse = new LoginResponse();
                (loginResponse.AccessToken, loginResponse.RefreshToken) =
                    mAuthenticateRequest.RefreshToken(refreshRequest.RefreshToken, orgName, methodCall);

                // Only the access token is checked. A null or empty value is treated as a rejected
                // refresh token and answered with the invalid API token error.
                if (string.IsNullOrEmpty(loginResponse.AccessToken))
                    return Errors.BuildInvalidApiTokenError();

                return Ok(loginResponse);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>Creates a secret token for the user to download a revision through a GET.</summary>
        [HttpPost("repos/{repoName}/revisions/{revisionId:int}/raw/auth")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetDownloadToken(
            [FromRoute] string repoName, [FromRoute] int revisionId)
        {
            return GetDownloadToken(string.Empty, repoName, revisionId);
        }

        /// <summary>Creates a secret token for the user to download a revision through a GET.</summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}/raw/auth")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetDownloadToken(
            [FromRoute] string orgName,
            [FromRoute] string repoName, [FromRoute] int revisionId)
        {
            // This action has no try block, so exceptions reach the ASP.NET Core pipeline instead
            // of Errors.BuildExceptionError.
            orgName = orgName ?? string.Empty;
            var methodCall = PlasticMethodCallHttpContextStorage.
                GetPlasticMethodCallFromHttpContext(HttpContext);
            // Returns a bare Unauthorized result, which matches the void error response type
            // declared on this action.
            var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

            if (seid == null)
                return Unauthorized();

            ITokenBuilder tokenBuilder = new TokenBuilder();

            // The token binds the organization, the session, the repository and the revision id as
            // a string, and it expires after 15 seconds, so the client must issue its GET download
            // right away.
            string token = tokenBuilder.BuildDownloadToken(
                orgName,
                seid.Data,
                repoName,
                revisionId.ToString(),
                SecretToken.Get(),
                TimeSpan.FromSeconds(15));

            return Ok(token);
        }

        /// <summary>Deletes the refresh token from the user session (logs out).</summary>
        [HttpPost("logout")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Logout([FromBody] LoginResponse loginResponse)
        {
            return Logout(string.Empty, loginResponse);
        }

        /// <summary>Deletes the refresh token from the user session (logs out).</summary>
        [HttpPost("organizations/{orgName}/logout")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Logout([FromRoute] string orgName, [FromBody] LoginResponse loginResponse)
        {
            try
            {
                orgName = orgName ?? string.Empty;
                var methodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);
                // The caller must hold a valid session before any refresh token is removed, which
                // keeps unauthenticated requests from deleting stored ids.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // If the refresh token cannot be parsed into an id, nothing is removed but the
                // response is still Ok. A null body throws inside the try block and becomes an
                // error response.
                if (mAuthentication.TryGetRefreshTokenId(
                    orgName, loginResponse.RefreshToken, out Guid refreshTokenId))
                {
                    mRefreshTokenStorage.RemoveToken(refreshTokenId);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Wraps the user-and-password check for Login and AccessToken. Because seid is an out
        /// parameter it is set to null first, and a null request returns false without calling
        /// authentication at all.
        /// </summary>
        static bool IsValidLoginData(
            IAuthentication authentication,
            string organization,
            LoginRequest request,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            out Codice.CM.Common.SEID seid)
        {
            seid = null;

            if (request == null)
                return false;

            seid = authentication.AuthenticateFromUserAndPassword(
                organization, request.User, request.Password, methodCall);
            return seid != null;
        }

        /// <summary>
        /// GetIfConfigured's result is passed as both arguments to
        /// GetCanonicalOrganizationName.For, which returns the name used by every token-issuing
        /// action.
        /// </summary>
        static string GetCanonicalOrgName(string orgName)
        {
            Organizations organizationsSupport = Organizations.GetIfConfigured();
            return GetCanonicalOrganizationName.For(
                organizationsSupport, organizationsSupport, orgName);
        }

        /// <summary>
        /// All of these fields are assigned only in the constructor and are read-only afterwards.
        /// </summary>
        readonly IUsersQuery mUsersQuery;
        readonly IAuthentication mAuthentication;
        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly StoreAuthenticatedUser mStoreAuthenticatedUser;
        readonly WebAdmin.WebApi.Controllers.Authentication.Storage.RefreshTokenStorage mRefreshTokenStorage;
    }
}
