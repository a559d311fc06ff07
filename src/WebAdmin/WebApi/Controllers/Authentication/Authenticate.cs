/*
 * Turns each kind of client credential (legacy token, user and password, impersonation key, API
 * key, JWT refresh token, and per-content download or upload JWT) into a SEID for an organization,
 * returning null when it cannot. Every successful path resolves the organization name to an id
 * through Organizations and obtains the SEID from SecurityFactory. It then calls
 * SetAuthenticationInfoOnMethodCall so the current PlasticMethodCall carries the user, the
 * organization and the authenticated state. Web JWTs pass the validator and then
 * ValidateWebTokenClaims. Refresh tokens are also checked against RefreshTokenStorage and the user
 * is re-authenticated from StoreAuthenticatedUser before a new access token is built.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using Microsoft.IdentityModel.JsonWebTokens;

using PlasticPipe.Server;

using SecurityManager;
using SecurityManager.Tokens;

using WebAdmin.WebApi.Controllers.Authentication.Storage;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    /// <summary>
    /// Implements IAuthentication explicitly, so these methods are reachable only through the
    /// interface; the four collaborators are injected once and shared by every call.
    /// </summary>
    public class Authenticate : IAuthentication
    {
        public Authenticate(
            ITokenBuilder tokenBuilder,
            ApiKeyStorage apiKeyStorage,
            RefreshTokenStorage refreshTokenStorage,
            StoreAuthenticatedUser storeAuthenticatedUser)
        {
            mTokenBuilder = tokenBuilder;
            mApiKeyStorage = apiKeyStorage;
            mRefreshTokenStorage = refreshTokenStorage;
            mStoreAuthenticatedUser = storeAuthenticatedUser;
        }

        /// <summary>
        /// SecurityFactory checks the token against the resolved organization id; a failed check
        /// returns null and leaves methodCall untouched.
        /// </summary>
        SEID IAuthentication.AuthenticateFromToken(
            string organization, string token, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            if (!SecurityFactory.TryAuthenticateFromToken(orgId, token, out SEID result))
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
            return result;
        }

        /// <summary>
        /// Same shape as the token path, but the credential is a user name and password checked by
        /// SecurityFactory.
        /// </summary>
        SEID IAuthentication.AuthenticateFromUserAndPassword(
            string organization, string user, string password, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            if (!SecurityFactory.TryAuthenticateFromUserAndPassword(
                    orgId, user, password, out SEID result))
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
            return result;
        }

        /// <summary>
        /// The token yields a user name only when its secret matches the server's configured key;
        /// the SEID is then issued for that user as an internal call lasting five minutes, with no
        /// password check.
        /// </summary>
        SEID IAuthentication.AuthenticateFromImpersonation(
            string organization, string token, PlasticMethodCall methodCall)
        {
            string user = AuthenticateRequestFromImpersonationKey.GetAuthenticatedUser(token);

            if (user == null)
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            SEID result = SecurityFactory.GetUser(orgId).UserInfoLoader
                .GetSEIDForInternalCall(user, TimeSpan.FromMinutes(5));

            if (result == null)
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
            return result;
        }

        SEID IAuthentication.AuthenticateFromApiKey(
            string organization, string apiKey, PlasticMethodCall methodCall)
        {
            // API keys are refused outright when IsCloud2 is true, before any organization or key
            // lookup.
            if (ServerConf.Get().IsCloud2())
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string user = AuthenticateRequestFromApiKey.GetAuthenticatedUser(
                orgId, apiKey, mApiKeyStorage);

            if (user == null)
                return null;

            // The key only identifies the user; the SEID comes from the user loader with a fixed
            // five-minute lifetime, as in the impersonation path.
            SEID result = SecurityFactory.GetUser(orgId).UserInfoLoader
                .GetSEIDForInternalCall(user, TimeSpan.FromMinutes(5));

            if (result == null)
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
            return result;
        }

        (string newAccessToken, string refreshToken)? IAuthentication.RefreshFromUserAndToken(
            string organization, string user, string token, PlasticMethodCall methodCall)
        {
            // Only token-based SEID modes can refresh this way; in AD and NameID modes the method
            // returns null immediately.
            if (!IsTokenBasedAuthMode(ServerConf.Get().GetSEIDWorkingMode()))
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // GetSeid turns any provider exception into null, so a bad token ends here instead of
            // throwing.
            SEID result = GetSeid(orgId, user, token);

            if (result == null)
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);

            // the "acess" token in this case is actually a SEID
            string seidAccessToken = user + ":" + result.Password;
            // The same user:password string is returned as both the access token and the refresh
            // token.
            return (seidAccessToken, seidAccessToken);
        }

        (string newAccessToken, string refreshToken)? IAuthentication.RefreshFromToken(
            string organization, string token, PlasticMethodCall methodCall)
        {
            // A refresh token is either a non-web JWT, handled like the user-and-token refresh, or
            // a web JWT whose id must be a stored refresh token; an empty token or an unconfigured
            // validator yields null.
            if (string.IsNullOrEmpty(token))
                return null;

            JwtTokenValidator tokenValidator = SecurityFactory.GetJwtTokenValidator();
            if (tokenValidator == null)
                return null;

            TokenValidationResult valResult = tokenValidator.Validate(
                token, out JsonWebToken jwt);

            // Which validation results are accepted is decided by CanPayloadBeTrusted rather than
            // by requiring Ok; TryGetRefreshTokenId uses the same test.
            if (!JwtTokenValidator.CanPayloadBeTrusted(valResult))
                return null;

            if (jwt == null)
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            SEID result;

            // Non-web tokens skip the refresh-token store and are resolved directly by the
            // security provider, with no user name passed.
            if (JwtTokenValidator.GetTokenType(jwt) != JwtTokenValidator.TokenType.Web)
            {
                if (!IsTokenBasedAuthMode(ServerConf.Get().GetSEIDWorkingMode()))
                    return null;

                result = GetSeid(orgId, null, token);

                if (result == null)
                    return null;

                SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
                // Here the SEID password alone is returned as both tokens, unlike the
                // user:password pair built by RefreshFromUserAndToken.
                return (result.Password, result.Password);
            }

            // The web token must name this organization (ignoring case), carry an integer id claim
            // for the user, and have a GUID as its token id.
            if (!ValidateWebTokenClaims.TryValidateRefreshToken(organization, jwt,
                    out Guid refreshTokenGuid, out int userId))
                return null;

            // A GUID that is no longer stored has been revoked, for example by RemoveUserTokens
            // below, and is refused even though the JWT itself still validated.
            if (!mRefreshTokenStorage.ExistToken(refreshTokenGuid))
                return null;

            // NOTE: Use the password stored in the database, rather than
            // the password contained in the token,
            // because the token might have been invalidated on the server.
            // This allows both for account disabling and invalidating old tokens.
            StoreAuthenticatedUser.Data userData = mStoreAuthenticatedUser.GetUserById(userId);
            // A user id with no stored record ends the refresh with null.
            if (userData == null)
                return null;

            if (!SecurityFactory.TryAuthenticateFromUserAndPassword(
                    orgId, userData.Name, userData.PlainPassword, out result))
            {
                // NOTE: we could selectively revoke this particular refresh token here
                // but the client would be none the wiser
                // so instead we simply remove all refresh tokens for this particular
                // user; this assumes that a valid token is not being deemed invalid,
                // in which case we would be invalidating any legit sessions the
                // user had and would be forcing them to login again, which is a
                // fair compromise to make.
                // Note that this will only affect the particular user and not
                // act on any other
                mRefreshTokenStorage.RemoveUserTokens(userId);
                return null;
            }

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);

            // The new access token reuses the refresh token's seid claim and the current secret;
            // the incoming refresh token is returned unchanged, so it is not rotated.
            string accessToken = mTokenBuilder.BuildAccessToken(
                organization,
                userId,
                JwtTokenValidator.GetClaimString(jwt, "seid"),
                SecretToken.Get()
            );

            return (accessToken, token);
        }

        SEID IAuthentication.AuthenticateFromTokenForDownload(
            string organization,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            // Download tokens must validate as exactly Ok and be web tokens. They must then match
            // the organization, repository and content id, plus the download operation if that
            // claim is present.
            if (string.IsNullOrEmpty(token))
                return null;

            JwtTokenValidator jwtTokenValidator = SecurityFactory.GetJwtTokenValidator();

            if (jwtTokenValidator == null)
                return null;

            TokenValidationResult valResult = jwtTokenValidator.Validate(
                token, out JsonWebToken jsonWebToken);

            if (valResult != TokenValidationResult.Ok)
                return null;

            if (jsonWebToken == null)
                return null;

            if (JwtTokenValidator.GetTokenType(jsonWebToken) != JwtTokenValidator.TokenType.Web)
                return null;

            if (!ValidateWebTokenClaims.TryValidateDownloadToken(organization,
                    repoName, contentId, jsonWebToken, out string user))
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The SEID lifetime is derived from the token's ValidTo relative to the current UTC
            // time, not the fixed five minutes used by the key paths.
            SEID result = SecurityFactory.GetUser(orgId).UserInfoLoader
                .GetSEIDForInternalCall(user, GetInternalTokenExpiration.FromValidTo(
                    jsonWebToken.ValidTo, DateTime.UtcNow));

            if (result == null)
                return null;

            SetAuthenticationInfoOnMethodCall(organization, orgId, result, methodCall);
            return result;
        }

        SEID IAuthentication.AuthenticateFromTokenForUpload(
            string orgName,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            // Follows the download path step for step, except that the claims check requires an
            // explicit upload operation claim.
            if (string.IsNullOrEmpty(token))
                return null;

            JwtTokenValidator jwtTokenValidator = SecurityFactory.GetJwtTokenValidator();

            if (jwtTokenValidator == null)
                return null;

            TokenValidationResult valResult = jwtTokenValidator.Validate(
                token, out JsonWebToken jsonWebToken);

            if (valResult != TokenValidationResult.Ok)
                return null;

            if (jsonWebToken == null)
                return null;

            if (JwtTokenValidator.GetTokenType(jsonWebToken) != JwtTokenValidator.TokenType.Web)
                return null;

            if (!ValidateWebTokenClaims.TryValidateUploadToken(
                    orgName, repoName, contentId, jsonWebToken, out string user))
                return null;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), orgName);

            SEID result = SecurityFactory.GetUser(orgId).UserInfoLoader
                .GetSEIDForInternalCall(user, GetInternalTokenExpiration.FromValidTo(
                    jsonWebToken.ValidTo, DateTime.UtcNow));

            if (result == null)
                return null;

            SetAuthenticationInfoOnMethodCall(orgName, orgId, result, methodCall);
            return result;
        }

        /// <summary>
        /// Extracts the refresh token's GUID without consulting storage or the user store; on every
        /// failure the out value stays Guid.Empty.
        /// </summary>
        bool IAuthentication.TryGetRefreshTokenId(
            string organization, string refreshToken, out Guid refreshTokenId)
        {
            refreshTokenId = Guid.Empty;

            if (string.IsNullOrEmpty(refreshToken))
                return false;

            JwtTokenValidator tokenValidator = SecurityFactory.GetJwtTokenValidator();
            if (tokenValidator == null)
                return false;

            TokenValidationResult valResult = tokenValidator.Validate(
                refreshToken, out JsonWebToken jwt);

            if (!JwtTokenValidator.CanPayloadBeTrusted(valResult))
                return false;

            if (jwt == null)
                return false;

            if (JwtTokenValidator.GetTokenType(jwt) != JwtTokenValidator.TokenType.Web)
                return false;

            return ValidateWebTokenClaims.TryValidateRefreshToken(
                organization, jwt, out refreshTokenId, out _);
        }

        /// <summary>
        /// Catches every exception from the provider's GetSeid, logs only its message at info
        /// level, and returns null; RefreshFromToken passes a null user here.
        /// </summary>
        static SEID GetSeid(uint orgId, string user, string token)
        {
            try
            {
                return SecurityFactory.GetUser(orgId).GetSeid(user, token, 0);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Wrong token validation. Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null methodCall is accepted and simply skipped; otherwise the user, the organization
        /// and the authenticated flag are set in that order.
        /// </summary>
        static void SetAuthenticationInfoOnMethodCall(
            string organization, uint orgId, SEID result, PlasticMethodCall methodCall)
        {
            if (methodCall == null)
                return;

            methodCall.SetCurrentUserFromSeid(result);
            methodCall.SetOrganization(organization, orgId);
            methodCall.SetAsAuthenticated();
        }

        static bool IsTokenBasedAuthMode(SEIDWorkingMode workingMode)
        {
            // Every mode other than Windows (AD) and NameID counts as token based, including any added
            // later.
            return workingMode != SEIDWorkingMode.ADWorkingMode &&
                   workingMode != SEIDWorkingMode.NameIDWorkingMode;
        }

        /// <summary>
        /// mRefreshTokenStorage and mStoreAuthenticatedUser are used only by RefreshFromToken,
        /// mApiKeyStorage only by the API key path.
        /// </summary>
        readonly ITokenBuilder mTokenBuilder;
        readonly ApiKeyStorage mApiKeyStorage;
        readonly RefreshTokenStorage mRefreshTokenStorage;
        readonly StoreAuthenticatedUser mStoreAuthenticatedUser;

        /// <summary>
        /// Logger for the webui category, used only by GetSeid.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
