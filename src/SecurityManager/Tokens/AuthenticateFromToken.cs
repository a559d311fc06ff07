/*
 * Authenticates a caller from a token string, returning a TokenValidationResult and, only on Ok, a
 * SEID through the out parameter. FromJwtToken and FromUserAndJwtToken try the JWT path alone,
 * while FromUserAndToken tries JWT first and falls back to the V4 format only when the JWT path
 * reports UnknownFormat. The JWT path validates the token, may renew an expired Plastic token,
 * then dispatches on token type. Plastic tokens yield a SEID carrying the original string, while
 * Web and Unity tokens are exchanged for a newly created internal token. A null or empty user
 * skips the subject match.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using Microsoft.IdentityModel.JsonWebTokens;

namespace SecurityManager.Tokens
{
    internal static class AuthenticateFromToken
    {
        /// <summary>
        /// Passes user as null, so any subject or resolved user is accepted.
        /// </summary>
        internal static TokenValidationResult FromJwtToken(
            uint organizationId,
            string organizationName,
            string token,
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            GetUserFromGenesisId getUserFromGenesisId,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            return AuthenticateFromJwtToken(
                organizationId,
                organizationName,
                user: null,
                token,
                jwtTokenValidator,
                createPlasticToken,
                renewPersonalAccessToken,
                getUserFromGenesisId,
                isValidRenewalProvider,
                out seid);
        }

        /// <summary>
        /// The JWT path runs only when jwtTokenValidator and createPlasticToken are both non-null,
        /// and V4 runs only when authTokenV4 is non-null.
        /// </summary>
        internal static TokenValidationResult FromUserAndToken(
            uint organizationId,
            string organizationName,
            string user,
            string token,
            JwtTokenValidator jwtTokenValidator,
            AuthTokenV4 authTokenV4,
            CreatePlasticToken createPlasticToken,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            GetUserFromGenesisId getUserFromGenesisId,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            seid = null;

            // Starting at UnknownFormat makes a skipped JWT attempt look the same as a token that
            // is not a JWT, so the fallback below still runs.
            TokenValidationResult result = TokenValidationResult.UnknownFormat;

            if (jwtTokenValidator != null &&
                createPlasticToken != null)
            {
                result = AuthenticateFromJwtToken(
                    organizationId,
                    organizationName,
                    user,
                    token,
                    jwtTokenValidator,
                    createPlasticToken,
                    renewPersonalAccessToken,
                    getUserFromGenesisId,
                    isValidRenewalProvider,
                    out seid);
            }

            // Any JWT verdict other than UnknownFormat is final, including Expired or
            // UserDoesNotMatch, so a recognised JWT is never retried as V4.
            if (result != TokenValidationResult.UnknownFormat ||
                authTokenV4 == null)
            {
                return result;
            }

            return AuthenticateFromV4Token(
                user, token, authTokenV4, isValidRenewalProvider, out seid);
        }

        /// <summary>
        /// Unlike FromUserAndToken, nothing checks jwtTokenValidator for null before it is
        /// dereferenced. createPlasticToken is needed only for Web and Unity tokens.
        /// </summary>
        internal static TokenValidationResult FromUserAndJwtToken(
            uint organizationId,
            string organizationName,
            string user,
            string token,
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            GetUserFromGenesisId getUserFromGenesisId,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            return AuthenticateFromJwtToken(
                organizationId,
                organizationName,
                user,
                token,
                jwtTokenValidator,
                createPlasticToken,
                renewPersonalAccessToken,
                getUserFromGenesisId,
                isValidRenewalProvider,
                out seid);
        }

        private static TokenValidationResult AuthenticateFromV4Token(
            string user,
            string token,
            AuthTokenV4 authTokenV4,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            // Strings that are not V4 tokens report UnknownFormat rather than Invalid, so a caller
            // can tell "wrong format" from "bad token".
            if (!authTokenV4.IsToken(token))
            {
                seid = null;
                return TokenValidationResult.UnknownFormat;
            }

            // The SEID is built before validation because Validate takes it. Its user is the
            // caller-supplied one, not one read from the token.
            seid = new SEID(user, false, token);

            TokenValidationResult result = authTokenV4.Validate(seid, DateTimeOffset.UtcNow);

            if (result != TokenValidationResult.Ok)
            {
                seid = null;
                return result;
            }

            // A null predicate means no provider restriction.
            if (isValidRenewalProvider == null)
                return result;

            // The provider is read from the V4 token itself, and a rejected provider turns an Ok
            // into Invalid with seid cleared.
            string renewalProvider = GetRenewalProvider.FromV4Token(token, authTokenV4);

            if (isValidRenewalProvider(renewalProvider))
                return result;

            seid = null;
            return TokenValidationResult.Invalid;
        }

        private static TokenValidationResult AuthenticateFromJwtToken(
            uint organizationId,
            string organizationName,
            string user,
            string token,
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            GetUserFromGenesisId getUserFromGenesisId,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            seid = null;

            TokenValidationResult result = jwtTokenValidator.Validate(token, out JsonWebToken jwt);

            // When the payload can't be trusted, the validator's result is returned unchanged and
            // no claims are read.
            if (!JwtTokenValidator.CanPayloadBeTrusted(result))
                return result;

            if (jwt == null)
                return TokenValidationResult.Invalid;

            // This is the renewal path: an expired Plastic token whose prv and rnw claims the
            // renewer accepts, which also yields keyId. It still requires a non-empty subject, a
            // user match and an allowed provider, then returns Ok with a fresh SEID despite the
            // Expired verdict.
            if (result == TokenValidationResult.Expired &&
                renewPersonalAccessToken != null &&
                JwtTokenValidator.GetTokenType(jwt) == JwtTokenValidator.TokenType.Plastic &&
                renewPersonalAccessToken.CanHandleTokenRenewal(
                    JwtTokenValidator.GetClaimString(jwt, "prv"),
                    JwtTokenValidator.GetClaimString(jwt, "rnw"),
                    out Guid keyId))
            {
                if (string.IsNullOrEmpty(jwt.Subject))
                    return TokenValidationResult.Invalid;

                if (!MatchesUser(user, jwt.Subject))
                    return TokenValidationResult.UserDoesNotMatch;

                if (isValidRenewalProvider != null &&
                    !isValidRenewalProvider(JwtTokenValidator.GetClaimString(jwt, "prv")))
                    return TokenValidationResult.Invalid;

                // The renewed SEID is built from the subject only, with no token, so Renew
                // supplies the new credential.
                seid = renewPersonalAccessToken.Renew(
                    organizationId, new SEID(jwt.Subject, false), keyId);

                return TokenValidationResult.Ok;
            }

            // Any other non-Ok verdict is returned as is, for example Expired on a Web or Unity
            // token, or on a Plastic token the renewer can't handle.
            if (result != TokenValidationResult.Ok)
                return result;

            switch (JwtTokenValidator.GetTokenType(jwt))
            {
                case JwtTokenValidator.TokenType.Plastic:
                    return AuthenticateFromPlasticToken(
                        jwt, token, user, isValidRenewalProvider, out seid);

                case JwtTokenValidator.TokenType.Web:
                    return AuthenticateFromWebToken(
                        organizationName, jwt, user, createPlasticToken, out seid);

                case JwtTokenValidator.TokenType.Unity:
                    // Without a genesis lookup a Unity token is rejected as Invalid instead of
                    // reaching a null delegate call.
                    if (getUserFromGenesisId == null)
                        return TokenValidationResult.Invalid;

                    return AuthenticateFromUnityToken(
                        jwt, token, user, getUserFromGenesisId, createPlasticToken, out seid);

                default:
                    return TokenValidationResult.Invalid;
            }
        }

        /// <summary>
        /// A null or empty user acts as a wildcard. Otherwise the comparison is invariant and
        /// case-insensitive, so "Alice" matches "alice".
        /// </summary>
        private static bool MatchesUser(string user, string resolvedUser)
        {
            return string.IsNullOrEmpty(user) ||
                   string.Equals(user, resolvedUser, StringComparison.InvariantCultureIgnoreCase);
        }

        private static TokenValidationResult AuthenticateFromPlasticToken(
            JsonWebToken jwt,
            string token,
            string user,
            Func<string, bool> isValidRenewalProvider,
            out SEID seid)
        {
            seid = null;

            if (!MatchesUser(user, jwt.Subject))
                return TokenValidationResult.UserDoesNotMatch;

            // The provider check runs only when the token carries at least one of prv, rnw or
            // rnwe. A token with none passes without calling the predicate. With only rnw set, the
            // predicate still receives the prv claim's value.
            if (isValidRenewalProvider != null)
            {
                var renewalProvider = JwtTokenValidator.GetClaimString(jwt, "prv");
                var renewalKeyId = JwtTokenValidator.GetClaimString(jwt, "rnw");
                var renewalKeyName = JwtTokenValidator.GetClaimString(jwt, "rnwe");

                if (!string.IsNullOrEmpty(renewalKeyId) ||
                    !string.IsNullOrEmpty(renewalKeyName) ||
                    !string.IsNullOrEmpty(renewalProvider))
                {

                    if (!isValidRenewalProvider(renewalProvider))
                        return TokenValidationResult.Invalid;
                }
            }

            // The SEID keeps the original JWT string as its token.
            seid = new SEID(jwt.Subject, false, token);
            return TokenValidationResult.Ok;
        }

        private static TokenValidationResult AuthenticateFromWebToken(
            string organizationName,
            JsonWebToken jwt,
            string user,
            CreatePlasticToken createPlasticToken,
            out SEID seid)
        {
            seid = null;

            // The organization claim is checked only when organizationName is given, and string
            // inequality here is ordinal and case-sensitive.
            if (!string.IsNullOrEmpty(organizationName) &&
                organizationName != JwtTokenValidator.GetClaimString(jwt, "organization"))
            {
                return TokenValidationResult.Invalid;
            }

            // The user comes from the "seid" claim rather than the JWT subject, and a missing
            // claim makes the token Invalid.
            if (!JwtTokenValidator.TryGetClaimString(jwt, "seid", out string resolvedUser))
                return TokenValidationResult.Invalid;

            if (!MatchesUser(user, resolvedUser))
                return TokenValidationResult.UserDoesNotMatch;

            // The JWT is exchanged for an internal token with no renewal or provider, whose expiry
            // is derived from jwt.ValidTo relative to the same createdAt instant.
            var createdAt = DateTimeOffset.UtcNow;
            seid = createPlasticToken.CreateWithCustomExpiration(
                resolvedUser,
                renewal: null,
                provider: null,
                createdAt,
                GetInternalTokenExpiration.FromValidTo(jwt.ValidTo, createdAt),
                includeTokenHeader: false,
                bEncryptRenewal: false);

            return TokenValidationResult.Ok;
        }

        private static TokenValidationResult AuthenticateFromUnityToken(
            JsonWebToken jwt,
            string token,
            string user,
            GetUserFromGenesisId getUserFromGenesisId,
            CreatePlasticToken createPlasticToken,
            out SEID seid)
        {
            seid = null;

            // The genesis id is read from the token and resolved to a user through the delegate,
            // which also receives the raw token string. An empty result at either step gives
            // Invalid.
            string genesisId = GetGenesisId.FromUnityToken(jwt);
            if (string.IsNullOrEmpty(genesisId))
                return TokenValidationResult.Invalid;

            string resolvedUser = getUserFromGenesisId(genesisId, token);
            if (string.IsNullOrEmpty(resolvedUser))
                return TokenValidationResult.Invalid;

            if (!MatchesUser(user, resolvedUser))
                return TokenValidationResult.UserDoesNotMatch;

            var createdAt = DateTimeOffset.UtcNow;
            seid = createPlasticToken.CreateWithCustomExpiration(
                resolvedUser,
                renewal: null,
                provider: null,
                createdAt,
                GetInternalTokenExpiration.FromValidTo(jwt.ValidTo, createdAt),
                includeTokenHeader: false,
                bEncryptRenewal: false);

            return TokenValidationResult.Ok;
        }

        /// <summary>
        /// Returning null or empty means no user was found, which callers above treat as Invalid.
        /// </summary>
        internal delegate string GetUserFromGenesisId(string genesisId, string unityToken);
    }
}
