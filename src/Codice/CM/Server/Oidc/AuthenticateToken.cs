/*
 * Completes an OpenID Connect login on the server: it exchanges an authorization code or a refresh
 * token for tokens at the provider's token endpoint, validates the returned ID token, and builds a
 * Result with the subject, display name, refresh token, access token and expires_in value.
 * TryFromCode and TryFromRefreshToken follow the same path: a form POST authenticated with HTTP
 * Basic, then signature and claim checks through an IValidateToken, then the display name from the
 * ID token or the user-info endpoint. Failures are logged to the shared OIDC logger and reported
 * as false instead of being thrown. The state Guid serves both as the expected nonce and as a log
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Codice.LogWrapper;

namespace Codice.CM.Server.Oidc
{
    /// <summary>
    /// Stateless entry points: every call receives its endpoints, client credentials, keys,
    /// validator and HttpClient as arguments, so callers own configuration and connection reuse.
    /// </summary>
    public static class AuthenticateToken
    {
        /// <summary>
        /// Production IValidateToken that checks the ID token with one handler shared by all
        /// instances and calls.
        /// </summary>
        public class DefaultValidateToken : IValidateToken
        {
            JsonWebToken IValidateToken.ValidateToken(string idToken, TokenValidationParameters parameters)
            {
                // The handler checks signature, issuer and audience against the parameters built
                // in TryValidateOpenIdToken, and reports problems in the result instead of
                // throwing.
                TokenValidationResult validationResult = mHandler.ValidateToken(idToken, parameters);

                // Rethrowing the handler's exception lets TryValidateOpenIdToken log it and return
                // false.
                if (!validationResult.IsValid)
                    throw validationResult.Exception;

                return (JsonWebToken)validationResult.SecurityToken;
            }

            static readonly JsonWebTokenHandler mHandler = new JsonWebTokenHandler();
        }

        /// <summary>
        /// Authorization-code flow. It returns false with authenticatedToken null if the token
        /// request fails, the ID token is rejected, or any step throws. The state is passed to
        /// validation as the expected nonce.
        /// </summary>
        internal static bool TryFromCode(
            string accessTokenUrl,
            string userInfoUrl,
            string code,
            string redirectUrl,
            Guid state,
            string clientId,
            string clientSecret,
            string issuer,
            string acrValues,
            string userDisplayNameClaim,
            IList<JsonWebKey> signingKeys,
            IValidateToken validateToken,
            HttpClient httpClient,
            out Result authenticatedToken)
        {
            // Assigned first so the out value is null on every false return, including the one
            // from the catch block.
            authenticatedToken = null;

            try
            {
                if (!TryGetAccessTokenFromCode(
                        accessTokenUrl, code, redirectUrl, state,
                        clientId, clientSecret, httpClient, out JObject accessTokenResponse))
                {
                    return false;
                }

                if (!TryValidateOpenIdToken(
                        accessTokenResponse.GetValue("id_token").Value<string>(),
                        state, clientId, issuer, acrValues, signingKeys,
                        validateToken, out JsonWebToken openIdToken))
                {
                    return false;
                }

                string accessToken = accessTokenResponse.GetValue("access_token").Value<string>();
                // The display name may be null when neither the ID token nor the user-info
                // endpoint provides the configured claim, and that still counts as success.
                string userDisplayName = SolveUserDisplayName(
                    userInfoUrl, accessToken, openIdToken, userDisplayNameClaim, httpClient);

                // The user id is the ID token's sub claim. The refresh token is null when the
                // provider returns none.
                authenticatedToken = new Result(
                    openIdToken.Subject,
                    userDisplayName,
                    GetRefreshToken(accessTokenResponse),
                    accessToken,
                    accessTokenResponse.GetValue("expires_in").Value<int>());
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here. The state prefix lets the log
                // lines of one login be matched up.
                mLog.ErrorFormat(
                    "{0} authentication failed. Error:{1}{2}{3}",
                    state, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Refresh flow. It takes the same steps as TryFromCode but has no state, so the nonce
        /// check is skipped.
        /// </summary>
        internal static bool TryFromRefreshToken(
            string accessTokenUrl,
            string userInfoUrl,
            string refreshToken,
            string redirectUrl,
            string clientId,
            string clientSecret,
            string issuer,
            string acrValues,
            string userDisplayNameClaim,
            IList<JsonWebKey> signingKeys,
            IValidateToken validateToken,
            HttpClient httpClient,
            out Result authenticatedToken)
        {
            authenticatedToken = null;

            try
            {
                if (!TryGetAccessTokenFromRefreshToken(
                        accessTokenUrl, refreshToken, redirectUrl,
                        clientId, clientSecret, httpClient, out JObject accessTokenResponse))
                {
                    return false;
                }

                if (!TryValidateOpenIdToken(
                        accessTokenResponse.GetValue("id_token").Value<string>(),
                        Guid.Empty, clientId, issuer, acrValues,
                        signingKeys, validateToken, out JsonWebToken openIdToken))
                {
                    return false;
                }

                string accessToken = accessTokenResponse.GetValue("access_token").Value<string>();
                string userDisplayName = SolveUserDisplayName(
                    userInfoUrl, accessToken, openIdToken, userDisplayNameClaim, httpClient);

                // When the response carries no new refresh token, the one just used is kept so the
                // session can still be refreshed.
                authenticatedToken = new Result(
                    openIdToken.Subject,
                    userDisplayName,
                    GetRefreshToken(accessTokenResponse) ?? refreshToken,
                    accessToken,
                    accessTokenResponse.GetValue("expires_in").Value<int>());
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Refresh token failed . Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns the parsed JSON body on a 2xx status. On any other status it logs the code,
        /// reason and body and returns false. Transport and JSON errors propagate to
        /// TryFromRefreshToken's catch block.
        /// </summary>
        static bool TryGetAccessTokenFromRefreshToken(
            string accessTokenUrl,
            string refreshToken,
            string redirectUrl,
            string clientId,
            string clientSecret,
            HttpClient httpClient,
            out JObject accessToken)
        {
            HttpRequestMessage accessTokenRequest = BuildAccessTokenRequestFromRefreshToken(
                accessTokenUrl, refreshToken, redirectUrl, clientId, clientSecret);

            // Send blocks the calling thread, and the body read below is also waited on
            // synchronously.
            HttpResponseMessage response = httpClient.Send(accessTokenRequest);
            if (response.IsSuccessStatusCode)
            {
                accessToken = JsonConvert
                                .DeserializeObject<JObject>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                return true;
            }

            mLog.ErrorFormat(
                "Token cannot be refreshed (HttpStatusCode:{0}):{1}{2}{3}.",
                response.StatusCode, response.ReasonPhrase,
                Environment.NewLine, TryGetErrorContent(response));

            accessToken = null;
            return false;
        }

        /// <summary>
        /// Form body for grant_type=refresh_token. The redirect URL and the refresh token are
        /// URL-encoded so that characters such as '&amp;' or '=' inside them cannot split form
        /// fields.
        /// </summary>
        static HttpRequestMessage BuildAccessTokenRequestFromRefreshToken(
            string accessTokenUrl,
            string refreshToken,
            string redirectUrl,
            string clientId,
            string clientSecret)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, accessTokenUrl);
            request.Content = new StringContent(
                $"redirect_uri={Codice.Utils.HttpUtility.UrlEncode(redirectUrl)}&" +
                $"grant_type=refresh_token&refresh_token={Codice.Utils.HttpUtility.UrlEncode(refreshToken)}",
                Encoding.UTF8,
                "application/x-www-form-urlencoded");

            // Client credentials go in a Basic header, not in the form body.
            AddRequestAuthentication(clientId, clientSecret, request);

            return request;
        }

        /// <summary>
        /// Same contract as TryGetAccessTokenFromRefreshToken, with the state added to the failure
        /// log.
        /// </summary>
        static bool TryGetAccessTokenFromCode(
            string accessTokenUrl,
            string code,
            string redirectUrl,
            Guid state,
            string clientId,
            string clientSecret,
            HttpClient httpClient,
            out JObject accessToken)
        {
            HttpRequestMessage accessTokenRequest = BuildAccessTokenRequestFromCode(
                accessTokenUrl, code, redirectUrl, clientId, clientSecret);

            HttpResponseMessage response = httpClient.Send(accessTokenRequest);
            if (response.IsSuccessStatusCode)
            {
                accessToken = JsonConvert
                                .DeserializeObject<JObject>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                return true;
            }

            mLog.ErrorFormat(
                "{0} Access token cannot be retrieved (HttpStatusCode:{1}):{2}{3}{4}.",
                state, response.StatusCode, response.ReasonPhrase,
                Environment.NewLine, TryGetErrorContent(response));

            accessToken = null;
            return false;
        }

        /// <summary>
        /// Gets the body text for error logs on a best-effort basis: '{}' when there is no content
        /// and 'unavailable' when reading fails, so building a log message cannot throw here.
        /// </summary>
        static string TryGetErrorContent(HttpResponseMessage response)
        {
            if (response.Content == null)
                return "{}";

            try
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return "unavailable";
            }
        }

        /// <summary>
        /// Form body for grant_type=authorization_code, with the redirect URL URL-encoded.
        /// </summary>
        static HttpRequestMessage BuildAccessTokenRequestFromCode(
            string accessTokenUrl,
            string code,
            string redirectUrl,
            string clientId,
            string clientSecret)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, accessTokenUrl);
            request.Content = new StringContent(
                $"redirect_uri={Codice.Utils.HttpUtility.UrlEncode(redirectUrl)}&" +
                $"grant_type=authorization_code&code={code}",
                Encoding.UTF8,
                "application/x-www-form-urlencoded");

            AddRequestAuthentication(clientId, clientSecret, request);

            return request;
        }

        /// <summary>
        /// Builds a Basic header from the base64 of the ASCII bytes of 'clientId:clientSecret'. For
        /// example, id 'app' and secret 'pw' give 'app:pw', which encodes to 'YXBwOnB3'.
        /// </summary>
        static void AddRequestAuthentication(
            string clientId, string clientSecret, HttpRequestMessage request)
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(
                        Encoding.ASCII.GetBytes($"{clientId}:{clientSecret}")));
        }

        /// <summary>
        /// Validation has two stages. First the IValidateToken checks signature, issuer and
        /// audience with the given keys. Then IsValidOpenIdToken applies this file's own issuer and
        /// audience rules and adds the azp, expiry, nonce and acr checks.
        /// </summary>
        static bool TryValidateOpenIdToken(
            string idToken,
            Guid state,
            string clientId,
            string issuer,
            string acrValues,
            IList<JsonWebKey> signingKeys,
            IValidateToken validateToken,
            out JsonWebToken openIdToken)
        {
            try
            {
                var parameters = new TokenValidationParameters();
                parameters.ValidIssuer = issuer;
                parameters.IssuerSigningKeys = signingKeys;
                parameters.ValidAudience = clientId;

                // Throws when the validator rejects the token; the catch block turns that into
                // false with a null token.
                openIdToken = validateToken.ValidateToken(idToken, parameters);

                return IsValidOpenIdToken(openIdToken, state, clientId, issuer, acrValues);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "{0} OpenID token validation failed. Error:{1}{2}{3}",
                    state, ex.Message, Environment.NewLine, ex.StackTrace);

                openIdToken = null;
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Each failure logs at debug
        /// level, with the state prefix, which rule failed.
        /// </summary>
        static bool IsValidOpenIdToken(
            JsonWebToken openIdToken,
            Guid state,
            string clientId,
            string issuer,
            string acrValues)
        {
            if (!IsValidIssuer(issuer, openIdToken))
            {
                mLog.DebugFormat("{0} invalid OpenID token issuer.", state);
                return false;
            }

            if (!IsValidAudience(clientId, openIdToken))
            { 
                mLog.DebugFormat("{0} invalid OpenID the client is not on the audience.", state);
                return false;
            }

            if (!IsValidAuthorizedParty(clientId, openIdToken))
            {
                mLog.DebugFormat("{0} invalid OpenID the client is not on an authorized party.", state);
                return false;
            }

            if (!IsValidExpiration(openIdToken))
            {
                mLog.DebugFormat("{0} invalid OpenID expiration.", state);
                return false;
            }

            if (!IsValidNonce(state, openIdToken))
            {
                mLog.DebugFormat("{0} invalid OpenID token nonce.", state);
                return false;
            }

            if (!IsValidAcr(acrValues, openIdToken))
            {
                mLog.DebugFormat("{0} invalid OpenID acr.", state);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts when no acr_values are configured or the token has no acr claim. Otherwise it
        /// accepts when the acr matches the whole configured string or any one space-separated
        /// entry, ignoring case.
        /// </summary>
        static bool IsValidAcr(string acrValues, JsonWebToken openIdToken)
        {
            if (string.IsNullOrEmpty(acrValues))
                return true;

            string acr = openIdToken.TryGetPayloadValue("acr", out string acrByOpenId) ?
                                acrByOpenId : null;

            if (string.IsNullOrEmpty(acr))
                return true;

            if (acr.Equals(acrValues, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // Example: with acrValues 'silver gold' and acr 'gold', the whole string does not
            // match. The first slice is 'silver', then remaining becomes 'gold', which matches and
            // returns true.
            ReadOnlySpan<char> acrSpan = acr.AsSpan();

            // The acr_values can contain multiple values separated by spaces
            // https://openid.net/specs/openid-connect-basic-1_0.html#Authentication-Parameters
            ReadOnlySpan<char> remaining = acrValues.AsSpan();

            while (!remaining.IsEmpty)
            {
                int spaceIdx = remaining.IndexOf(' ');
                // Takes text up to the next space, or the rest when there is none. Two adjacent
                // spaces give an empty slice, which cannot equal the non-empty acr.
                ReadOnlySpan<char> single = remaining.Slice(
                    0,
                    spaceIdx == -1 ? remaining.Length : spaceIdx);

                if (acrSpan.Equals(single, StringComparison.InvariantCultureIgnoreCase))
                    return true;

                // Skips past the space. When there was no space, the whole span is consumed and
                // the loop ends.
                remaining = remaining.Slice(
                    spaceIdx == -1 ? remaining.Length : spaceIdx + 1);
            }

            return false;
        }

        /// <summary>
        /// Without an azp claim there is nothing to check. When the claim is present, it must equal
        /// the client id, ignoring case.
        /// </summary>
        static bool IsValidAuthorizedParty(
            string clientId, JsonWebToken openIdToken)
        {
            if (!openIdToken.TryGetPayloadValue("azp", out string authorizedParty))
                return true;

            return clientId.Equals(
                authorizedParty,
                StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// An empty audience list is accepted. Otherwise the client id must be among the audiences,
        /// ignoring case, and with more than one audience an azp claim must also exist;
        /// IsValidAuthorizedParty checks its value.
        /// </summary>
        static bool IsValidAudience(
            string clientId, JsonWebToken openIdToken)
        {
            List<string> audiences = openIdToken.Audiences.ToList();

            if (audiences.Count == 0)
                return true;

            if (!audiences.Contains(clientId, StringComparer.InvariantCultureIgnoreCase))
                return false;

            if (audiences.Count == 1)
                return true;

            // if there are multiple audiences the token must contain an "azp" (Authorized Party)
            // Ex: access token for Google OpenID Connect claims the ClientId is not part
            // of the audiences.
            // Specification:
            // https://openid.net/specs/openid-connect-core-1_0.html#IDToken

            return openIdToken.TryGetPayloadValue("azp", out string _);
        }

        /// <summary>
        /// An empty configured issuer turns this check off. Otherwise the comparison ignores case.
        /// </summary>
        static bool IsValidIssuer(
            string issuer, JsonWebToken openIdToken)
        {
            if (string.IsNullOrEmpty(issuer))
                return true;

            return issuer.Equals(
                openIdToken.Issuer, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The code flow expects the state Guid as the nonce. ToString gives the hyphenated 'D'
        /// format, compared ignoring case, so a missing nonce (null) fails.
        /// </summary>
        static bool IsValidNonce(Guid state, JsonWebToken openIdToken)
        {
            if (state == Guid.Empty)
                return true;

            string nonce = openIdToken.TryGetPayloadValue("nonce", out string openIdNonce) ?
                                openIdNonce : null;

            return state.ToString().Equals(
                nonce, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A token is still accepted at exactly its expiry instant.
        /// </summary>
        static bool IsValidExpiration(JsonWebToken openIdToken)
        {
            return DateTime.UtcNow <= openIdToken.ValidTo;
        }

        /// <summary>
        /// Returns null when the response has no refresh_token, which lets TryFromRefreshToken fall
        /// back to the old one.
        /// </summary>
        static string GetRefreshToken(JObject accessToken)
        {
            if (!accessToken.TryGetValue("refresh_token", out JToken refreshToken))
                return null;

            return refreshToken.Value<string>();
        }

        /// <summary>
        /// Prefers the claim from the validated ID token. Only when that claim is missing or empty
        /// and a user-info URL is set does it call the user-info endpoint with the access token. A
        /// non-success status is logged and yields null, while other errors propagate.
        /// </summary>
        static string SolveUserDisplayName(
            string userInfoUrl,
            string accessToken,
            JsonWebToken openIdToken,
            string userDisplayNameClaim,
            HttpClient httpClient)
        {
            string idTokenUserDisplayName = GetUserDisplayNameFromTokenId(
                openIdToken, userDisplayNameClaim);

            if (!string.IsNullOrEmpty(idTokenUserDisplayName))
                return idTokenUserDisplayName;

            if (string.IsNullOrEmpty(userInfoUrl))
                return null;

            var userInfoRequest = BuildUserInfoRequestFromAccessToken(userInfoUrl, accessToken);

            HttpResponseMessage response = httpClient.Send(userInfoRequest);
            if (!response.IsSuccessStatusCode)
            {
                mLog.ErrorFormat(
                    "Could not solve user display name using user info endpoint (HttpStatusCode:{0}):{1}{2}{3}.",
                    response.StatusCode, response.ReasonPhrase,
                    Environment.NewLine, TryGetErrorContent(response));
                return null;
            }
            var payLoad = JsonConvert
                                .DeserializeObject<JObject>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return GetUserDisplayNameFromUserInfo(payLoad, userDisplayNameClaim);
        }

        /// <summary>
        /// Null when the ID token has no such claim.
        /// </summary>
        static string GetUserDisplayNameFromTokenId(
            JsonWebToken openIdToken, string userDisplayNameClaim)
        {
            return openIdToken.TryGetPayloadValue(
                        userDisplayNameClaim, out string displayName) ?
                            displayName : null;
        }

        /// <summary>
        /// Reads the configured claim from the user-info JSON, giving null when it is absent.
        /// </summary>
        static string GetUserDisplayNameFromUserInfo(
            JObject openIdPayLoad, string userDisplayNameClaim)
        {
            if (!openIdPayLoad.TryGetValue(userDisplayNameClaim, out JToken displayName))
                return null;

            return displayName.Value<string>();
        }

        /// <summary>
        /// Sends a GET with the access token as Bearer and an Accept header for JSON, since the
        /// response is parsed with JsonConvert.
        /// </summary>
        static HttpRequestMessage BuildUserInfoRequestFromAccessToken(
            string userInfoUrl, string accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, userInfoUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return request;
        }

        /// <summary>
        /// Outcome of a successful authentication, handed back to the caller through the out
        /// parameter.
        /// </summary>
        internal class Result
        {
            internal Result(
                string userId,
                string userDisplayName,
                string refreshToken,
                string accessToken,
                int tokenExpirationMinutes)
            {
                UserId = userId;
                UserDisplayName = userDisplayName;
                RefreshToken = refreshToken;
                AccessToken = accessToken;
                // Holds the provider's expires_in value unchanged.
                TokenExpirationSeconds = tokenExpirationMinutes;
            }

            internal readonly string UserId;
            internal readonly string UserDisplayName;
            internal readonly string RefreshToken;
            internal readonly string AccessToken;
            internal readonly int TokenExpirationSeconds;
        }

        /// <summary>
        /// Shared by every method here, so all failures are logged under the OIDC logger name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("OIDC");

        /// <summary>
        /// Seam for checking the token signature. Implementations report an invalid token by
        /// throwing, because callers use the returned token directly.
        /// </summary>
        public interface IValidateToken
        {
            JsonWebToken ValidateToken(string idToken, TokenValidationParameters parameters);
        }
    }
}
