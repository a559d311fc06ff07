/*
 * Turns an incoming HTTP request into a session id (SEID). It reads credentials from the
 * Authorization header, and for general calls also from a "token" query parameter. The header and
 * query parsers classify the credentials into a small AuthToken pair of kind and raw text, and
 * Authenticate dispatches on that kind to the matching IAuthentication method. The download and
 * upload paths accept only the two Bearer-style header kinds and otherwise fall back to a content
 * token supplied by the caller. Refresh requests skip header parsing and split the refresh string
 * themselves. Failure is reported as null, or as a pair of empty strings for refresh.
 */
using System;

using Microsoft.AspNetCore.Http;

using Codice.CM.Common;
using PlasticPipe.Server;


namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class AuthenticateRequest : IAuthenticateRequest
    {
        public AuthenticateRequest(IAuthentication authentication)
        {
            mAuthentication = authentication;
        }
        SEID IAuthenticateRequest.Authenticate(
            HttpContext context,
            string orgName,
            PlasticMethodCall methodCall)
        {
            string header = (string)context.Request.Headers["Authorization"];
            // The header wins: the query string is read only when the header is missing or has no
            // recognized prefix, and the query path yields only the legacy email-and-token kind.
            AuthToken authToken = GetTokenFromHeader(header) ?? GetTokenFromQuery(context);

            // No usable credentials anywhere means no session: null is returned without calling
            // IAuthentication.
            if (authToken == null)
                return null;

            switch (authToken.Type)
            {
                case AuthToken.AuthType.Bearer:
                    return mAuthentication.AuthenticateFromToken(
                        orgName,
                        authToken.Token,
                        methodCall);
                case AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth:
                    // Splits at the first colon, so a token "name:abc:def" gives the user "name"
                    // and the secret "abc:def". Both parsers create this kind only when a colon is
                    // present.
                    int indexOf = authToken.Token.IndexOf(':');

                    return mAuthentication.AuthenticateFromUserAndPassword(
                        orgName,
                        authToken.Token.Substring(0, indexOf),
                        authToken.Token.Substring(indexOf + 1),
                        methodCall);
                case AuthToken.AuthType.Impersonation:
                    return mAuthentication.AuthenticateFromImpersonation(
                        orgName,
                        authToken.Token,
                        methodCall);
                case AuthToken.AuthType.ApiKey:
                    return mAuthentication.AuthenticateFromApiKey(
                        orgName,
                        authToken.Token,
                        methodCall);
            }

            // Reached only for an AuthType value that has no case above.
            return null;
        }
        (string, string) IAuthenticateRequest.RefreshToken(
            string refreshToken,
            string orgName,
            PlasticMethodCall methodCall)
        {
            // A colon marks a user-and-token refresh string, split at the first colon like the
            // legacy access header. Without a colon, the whole string is treated as a refresh
            // token.
            int indexOf = refreshToken.IndexOf(':');
            if (indexOf > -1)
            {
                (string, string)? credentials = mAuthentication.RefreshFromUserAndToken(
                    orgName,
                    refreshToken.Substring(0, indexOf),
                    refreshToken.Substring(indexOf + 1),
                    methodCall);

                // Failure is mapped to two empty strings rather than null, so callers must test
                // for empty values.
                return !credentials.HasValue ? (string.Empty, string.Empty) : credentials.Value;
            }

            (string, string)? result = mAuthentication.RefreshFromToken(orgName, refreshToken, methodCall);

            return !result.HasValue
                ? (string.Empty, string.Empty)
                : result.Value;
        }
        SEID IAuthenticateRequest.AuthenticateDownload(
            HttpContext context,
            string orgName,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            string header = (string)context.Request.Headers["Authorization"];
            AuthToken authToken = GetTokenFromHeader(header);

            // Only the header is consulted here, not the query string. An ApiKey or Basic header
            // is ignored, and control falls through to the explicit token argument.
            if (authToken != null && authToken.Type == AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth)
            {
                int indexOf = authToken.Token.IndexOf(':');

                return mAuthentication.AuthenticateFromUserAndPassword(
                    orgName,
                    authToken.Token.Substring(0, indexOf),
                    authToken.Token.Substring(indexOf + 1),
                    methodCall);
            }

            if (authToken != null && authToken.Type == AuthToken.AuthType.Bearer)
                return mAuthentication.AuthenticateFromToken(orgName, authToken.Token, methodCall);

            // The content token argument is the last resort; if it is null or empty there are no
            // credentials, so the result is null.
            if (string.IsNullOrEmpty(token))
                return null;

            return mAuthentication.AuthenticateFromTokenForDownload(
                orgName,
                repoName,
                contentId,
                token,
                methodCall);
        }
        SEID IAuthenticateRequest.AuthenticateUpload(
            HttpContext context,
            string orgName,
            string repoName,
            string contentId,
            string token,
            PlasticMethodCall methodCall)
        {
            string header = (string)context.Request.Headers["Authorization"];
            AuthToken authToken = GetTokenFromHeader(header);

            // Same order as AuthenticateDownload: the legacy email header first, then a plain
            // Bearer header, then the upload-scoped token.
            if (authToken != null && authToken.Type == AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth)
            {
                int indexOf = authToken.Token.IndexOf(':');

                return mAuthentication.AuthenticateFromUserAndPassword(
                    orgName,
                    authToken.Token.Substring(0, indexOf),
                    authToken.Token.Substring(indexOf + 1),
                    methodCall);
            }

            if (authToken != null && authToken.Type == AuthToken.AuthType.Bearer)
                return mAuthentication.AuthenticateFromToken(orgName, authToken.Token, methodCall);

            if (string.IsNullOrEmpty(token))
                return null;

            return mAuthentication.AuthenticateFromTokenForUpload(
                orgName,
                repoName,
                contentId,
                token,
                methodCall);
        }

        static AuthToken GetTokenFromHeader(string header)
        {
            // The scheme word and its trailing space are matched case-sensitively, so "bearer x"
            // or a bare "Bearer" is not recognized and yields null.
            if (string.IsNullOrEmpty(header))
                return null;

            string headerValue = header.Trim();

            if (headerValue.StartsWith("Bearer "))
            {
                // Any colon after the Bearer scheme marks the legacy email:token form; a plain
                // bearer token is expected to contain none.
                if (headerValue.Contains(":"))
                {
                    // short-live tokens with the format email:authToken v4 or jwt (legacy clients)
                    return new AuthToken(AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth,
                        header.Substring("Bearer ".Length));
                }

                return new AuthToken(AuthToken.AuthType.Bearer, header.Substring("Bearer ".Length));
            }

            if (headerValue.StartsWith("ApiKey "))
                return new AuthToken(AuthToken.AuthType.ApiKey, header.Substring("ApiKey ".Length));

            // Basic credentials are passed on unparsed, as impersonation input.
            if (headerValue.StartsWith("Basic "))
                return new AuthToken(AuthToken.AuthType.Impersonation, header.Substring("Basic ".Length));

            return null;
        }

        static AuthToken GetTokenFromQuery(HttpContext context)
        {
            string token = (string)context.Request.Query["token"];
            if (string.IsNullOrEmpty(token))
                return null;

            string tokenValue = token.Trim();

            // The query form uses "Bearer~" in place of the header's space. For example,
            // token=Bearer~name:abc becomes Token "name:abc".
            if (!tokenValue.StartsWith("Bearer~"))
                return null;

            // short-live tokens with the format email:authToken v4 or jwt (legacy clients)
            if (!tokenValue.Contains(':'))
                return null;

            return new AuthToken(AuthToken.AuthType.EmailWithAuthTokenV4OrJwtAuth,
                token.Substring("Bearer~".Length));
        }

        /// <summary>
        /// Immutable pair of the credential kind and the raw text that follows the scheme prefix.
        /// </summary>
        class AuthToken
        {
            internal enum AuthType
            {
                Bearer = 0,
                ApiKey = 1,
                EmailWithAuthTokenV4OrJwtAuth = 2,
                Impersonation = 3
            }

            internal AuthToken(AuthType type, string token)
            {
                Type = type;
                Token = token;
            }

            internal readonly AuthType Type;
            internal readonly string Token;
        }

        readonly IAuthentication mAuthentication;
    }
}
