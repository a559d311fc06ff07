/*
 * Turns the credentials on a web request into a SEID by reading the Authorization header or, if
 * that gives nothing, a "token" query parameter, and passing them to the injected IAuthentication.
 * GetTokenFromHeader and GetTokenFromQuery sort the raw text into an AuthToken, and its type picks
 * which IAuthentication method runs. Download and upload checks read only the header, then fall
 * back to a content token the caller passes in. RefreshToken checks for a colon to choose between
 * two refresh calls. A request with no usable credential yields null, and a failed refresh yields
 * a pair of empty strings.
 */
using Codice.CM.Common;
using Microsoft.AspNetCore.Http;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class AuthenticateRequest : IAuthenticateRequest
    {
        /// <summary>
        /// The only collaborator; every outcome here comes from one of its methods, and this class
        /// just parses the credentials and routes them.
        /// </summary>
        private readonly IAuthentication mAuthentication;

        public AuthenticateRequest(IAuthentication authentication)
        {
            mAuthentication = authentication;
        }

        SEID IAuthenticateRequest.Authenticate(
                HttpContext context,
                string orgName,
                PlasticMethodCall methodCall)
        {
            // The query string is read only when the header gives null, for example when there is
            // no header or its scheme is not one of the recognised prefixes.
            AuthToken token = GetTokenFromHeader(context.Request.Headers["Authorization"]) ??
                GetTokenFromQuery(context);

            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case AuthToken.AuthType.Bearer:
                    return mAuthentication.AuthenticateFromToken(
                            orgName, token.Token, methodCall);
                case AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth:
                    int colonPos = token.Token.IndexOf(':');

                    return mAuthentication.AuthenticateFromUserAndPassword(
                        orgName,
                        token.Token[..colonPos],
                        token.Token[(colonPos + 1)..],
                        methodCall);
                case AuthToken.AuthType.Impersonation:
                    // A header starting with "Basic " is routed here, with the text after that
                    // prefix passed through unparsed.
                    return mAuthentication.AuthenticateFromImpersonation(
                        orgName,
                        token.Token,
                        methodCall);
                case AuthToken.AuthType.ApiKey:
                    return mAuthentication.AuthenticateFromApiKey(
                        orgName,
                        token.Token,
                        methodCall);
                default:
                    return null;
            }
        }

        (string AccessToken, string RefreshToken) IAuthenticateRequest.RefreshToken(
                string refreshToken,
                string orgName,
                PlasticMethodCall methodCall)
        {
            // A colon marks a user and token pair, so "u:t" goes to RefreshFromUserAndToken with
            // "u" and "t", while a value without a colon is passed whole to RefreshFromToken; a
            // null result from either becomes two empty strings.
            int indexColon = refreshToken.IndexOf(':');

            if (indexColon > -1)
            {
                return mAuthentication.RefreshFromUserAndToken(
                    orgName,
                    refreshToken[..indexColon],
                    refreshToken[(indexColon + 1)..],
                    methodCall) ?? (string.Empty, string.Empty);
            }

            return mAuthentication.RefreshFromToken(
                orgName, refreshToken, methodCall) ?? (string.Empty, string.Empty);
        }

        SEID IAuthenticateRequest.AuthenticateDownload(
            HttpContext context,
            string orgName,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            // The query parameter is not read here; a header credential wins, and the explicit
            // token argument is used only when the header gives neither of the two handled types.
            AuthToken authToken = GetTokenFromHeader(context.Request.Headers["Authorization"]);

            if (authToken != null &&
                authToken.Type == AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth)
            {
                int colonPos = authToken.Token.IndexOf(':');

                return mAuthentication.AuthenticateFromUserAndPassword(
                    orgName,
                    authToken.Token[..colonPos],
                    authToken.Token[(colonPos + 1)..],
                    methodCall);
            }

            if (authToken != null && authToken.Type == AuthToken.AuthType.Bearer)
            {
                return mAuthentication.AuthenticateFromToken(
                    orgName, authToken.Token, methodCall);
            }

            // ApiKey and Basic headers also fall through to this point, so they are not accepted
            // for downloads; with no token either, the result is null.
            if (string.IsNullOrEmpty(token))
                return null;

            return mAuthentication.AuthenticateFromTokenForDownload(
                orgName, repoName, contentId, token, methodCall);
        }

        /// <summary>
        /// Same order of checks as AuthenticateDownload; only the final content-token call differs.
        /// </summary>
        SEID IAuthenticateRequest.AuthenticateUpload(
            HttpContext context,
            string orgName,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            AuthToken authToken = GetTokenFromHeader(context.Request.Headers["Authorization"]);

            if (authToken != null &&
                authToken.Type == AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth)
            {
                int colonPos = authToken.Token.IndexOf(':');

                return mAuthentication.AuthenticateFromUserAndPassword(
                    orgName,
                    authToken.Token[..colonPos],
                    authToken.Token[(colonPos + 1)..],
                    methodCall);
            }

            if (authToken != null && authToken.Type == AuthToken.AuthType.Bearer)
            {
                return mAuthentication.AuthenticateFromToken(
                    orgName, authToken.Token, methodCall);
            }

            if (string.IsNullOrEmpty(token))
                return null;

            return mAuthentication.AuthenticateFromTokenForUpload(
                orgName, repoName, contentId, token, methodCall);
        }

        /// <summary>
        /// Prefixes are matched case-sensitively after trimming surrounding whitespace, and the
        /// token is the text after the prefix: "Bearer abc" gives Bearer with "abc", "Bearer u:p"
        /// gives the user-and-password type with "u:p", and "ApiKey k" gives ApiKey with "k".
        /// </summary>
        private static AuthToken GetTokenFromHeader(string header)
        {
            if (string.IsNullOrEmpty(header))
                return null;

            string headerTrimmed = header.Trim();

            if (headerTrimmed.StartsWith("Bearer "))
            {
                // Any colon in the header selects the user-and-password form, which the callers
                // later split at its first colon.
                if (headerTrimmed.Contains(":"))
                    return new AuthToken(
                        AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth,
                        header["Bearer ".Length..]);

                return new AuthToken(
                    AuthToken.AuthType.Bearer,
                    header["Bearer ".Length..]);
            }

            if (headerTrimmed.StartsWith("ApiKey "))
                return new AuthToken(
                    AuthToken.AuthType.ApiKey,
                    header["ApiKey ".Length..]);

            if (headerTrimmed.StartsWith("Basic "))
                return new AuthToken(
                    AuthToken.AuthType.Impersonation,
                    header["Basic ".Length..]);

            return null;
        }

        /// <summary>
        /// The query form uses "~" in place of the space after "Bearer" and accepts only the colon
        /// form, so token=Bearer~u:p yields "u:p"; any other value yields null.
        /// </summary>
        private static AuthToken GetTokenFromQuery(HttpContext context)
        {
            string query = context.Request.Query["token"];

            if (string.IsNullOrEmpty(query))
                return null;

            string queryTrimmed = query.Trim();

            if (!queryTrimmed.StartsWith("Bearer~"))
                return null;

            if (!queryTrimmed.Contains(':'))
                return null;

            return new AuthToken(
                AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth,
                query["Bearer~".Length..]);
        }

        /// <summary>
        /// Holds the scheme found and the text after its prefix.
        /// </summary>
        private class AuthToken
        {
            internal readonly AuthType Type;
            internal readonly string Token;

            internal AuthToken(AuthType type, string token)
            {
                Type = type;
                Token = token;
            }

            internal enum AuthType
            {
                Bearer,
                ApiKey,
                EmailWithAuthTokenV4OrJwtAuth,
                Impersonation
            }
        }
    }
}
