/*
 * Turns a password holding a token into a SEID. The JWT validator runs first, and the V4 format is
 * tried only when that validator is absent or reports UnknownFormat. Trusted JWTs are routed by
 * type: TokenType.Plastic tokens are accepted as they are or renewed through a personal access
 * token, a provider access token, or renewal info. TokenType.Unity tokens are mapped to a local
 * user and exchanged for a new token from CreatePlasticToken, and V4 tokens take their user from
 * the caller name. Every lookup and renewal is an injected delegate, and each path calls
 * validateUserId before producing a SEID.
 */
using System;
using Microsoft.IdentityModel.JsonWebTokens;

using Codice.CM.Common;

namespace SecurityManager.Tokens
{
    internal static class GetSeidFromToken
    {
        /// <summary>
        /// Of these delegates, ResolveUserIdFromUnityUser, RenewFromProviderToken and
        /// RenewFromRenewalInfo are null-checked before use; passing null closes that route, which
        /// then yields Invalid or falls through to the next check.
        /// </summary>
        internal delegate string ResolveUserIdFromCallingUser(string callingUser);
        internal delegate string ResolveUserIdFromUnityUser(string genesisId, string unityToken);
        internal delegate bool ValidateUserId(string userId);
        internal delegate SEID RenewFromProviderToken(string userId, string providerAccessToken);
        internal delegate SEID RenewFromRenewalInfo(
            string userId, string renewal, string renewalProvider);

        /// <summary>
        /// A validator result other than UnknownFormat is final, even Invalid, so the V4 check
        /// never runs for passwords the validator recognizes. seid stays null on every result other
        /// than Ok.
        /// </summary>
        internal static TokenValidationResult TryGet(
            uint organizationId,
            string callingUser,
            string password,
            JwtTokenValidator jwtTokenValidator,
            AuthTokenV4 authTokenV4,
            CreatePlasticToken createPlasticToken,
            ResolveUserIdFromCallingUser resolveUserIdFromCallingUser,
            ResolveUserIdFromUnityUser resolveUserIdFromUnityUser,
            ValidateUserId validateUserId,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            RenewFromRenewalInfo renewFromRenewalToken,
            RenewFromProviderToken renewFromProviderToken,
            out SEID seid)
        {
            seid = null;
            if (string.IsNullOrEmpty(password))
                return TokenValidationResult.UnknownFormat;

            if (jwtTokenValidator != null)
            {
                var result = jwtTokenValidator.Validate(
                    password, out JsonWebToken jwt);
                if (result != TokenValidationResult.UnknownFormat)
                    return FromJwtToken(
                        organizationId, callingUser, password, jwt,
                        result, createPlasticToken,
                        resolveUserIdFromCallingUser,
                        resolveUserIdFromUnityUser,
                        validateUserId,
                        renewPersonalAccessToken,
                        renewFromRenewalToken,
                        renewFromProviderToken,
                        out seid);
            }

            // This is reached only when the validator is null or did not recognize the format.
            if (authTokenV4 != null && authTokenV4.IsToken(password))
            {
                return FromV4Token(
                    callingUser, password,
                    authTokenV4,
                    resolveUserIdFromCallingUser,
                    validateUserId,
                    renewFromRenewalToken,
                    out seid);
            }

            return TokenValidationResult.UnknownFormat;
        }

        static TokenValidationResult FromJwtToken(
            uint organizationId,
            string callingUser,
            string token,
            JsonWebToken jwt,
            TokenValidationResult validationResult,
            CreatePlasticToken createPlasticToken,
            ResolveUserIdFromCallingUser resolveUserIdFromCallingUser,
            ResolveUserIdFromUnityUser resolveUserIdFromUnityUser,
            ValidateUserId validateUserId,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            RenewFromRenewalInfo renewFromRenewalToken,
            RenewFromProviderToken renewFromProviderToken,
            out SEID seid)
        {
            seid = null;

            // An untrusted payload returns the validator's own result unchanged, and no claim is
            // read before this check passes.
            if (jwt == null || !JwtTokenValidator.CanPayloadBeTrusted(validationResult))
                return validationResult;

            var tokenType = JwtTokenValidator.GetTokenType(jwt);

            if (tokenType == JwtTokenValidator.TokenType.Plastic)
                return FromPlasticToken(
                    organizationId, callingUser, token, jwt,
                    validationResult == TokenValidationResult.Expired,
                    resolveUserIdFromCallingUser,
                    validateUserId,
                    renewPersonalAccessToken,
                    renewFromRenewalToken,
                    renewFromProviderToken,
                    out seid);

            // A result that is still not Ok, such as Expired, is only tolerated on the
            // TokenType.Plastic path, which can renew. For other types it becomes Invalid.
            if (validationResult != TokenValidationResult.Ok)
                return TokenValidationResult.Invalid;

            if (tokenType != JwtTokenValidator.TokenType.Unity)
                return TokenValidationResult.Invalid;

            return FromUnityToken(
                callingUser, token, jwt, createPlasticToken,
                resolveUserIdFromCallingUser,
                resolveUserIdFromUnityUser, validateUserId, out seid);
        }

        static TokenValidationResult FromPlasticToken(
            uint organizationId,
            string callingUser,
            string token,
            JsonWebToken jwt,
            bool bIsExpired,
            ResolveUserIdFromCallingUser resolveUserIdFromCallingUser,
            ValidateUserId validateUserId,
            PersonalAccessToken.IRenew renewPersonalAccessToken,
            RenewFromRenewalInfo renewFromRenewalToken,
            RenewFromProviderToken renewFromProviderToken,
            out SEID seid)
        {
            seid = null;

            var userId = jwt.Subject;
            if (string.IsNullOrEmpty(userId))
                return TokenValidationResult.Invalid;

            // An empty caller name skips the match. Otherwise it must equal the subject
            // case-insensitively, either directly or after resolution; for example, "USER1"
            // matches a subject of "user1".
            if (!string.IsNullOrEmpty(callingUser) &&
                !AreEqual(callingUser, userId) &&
                !AreEqual(resolveUserIdFromCallingUser(callingUser), userId))
                return TokenValidationResult.UserDoesNotMatch;

            if (!validateUserId(userId))
                return TokenValidationResult.Invalid;

            string renewalProvider = JwtTokenValidator.GetClaimString(jwt, "prv");
            string renewal = JwtTokenValidator.GetClaimString(jwt, "rnw");
            string encryptedRenewal = JwtTokenValidator.GetClaimString(jwt, "rnwe");

            // With no renewal data and no provider, the token is either exchanged through its
            // "atk" claim when renewFromProviderToken is set, whether or not it has expired, or
            // used as is.
            if (string.IsNullOrEmpty(renewal) && string.IsNullOrEmpty(encryptedRenewal) && string.IsNullOrEmpty(renewalProvider))
            {
                if (renewFromProviderToken != null)
                {
                    string providerAccessToken = JwtTokenValidator.GetClaimString(
                        jwt, "atk");

                    if (!string.IsNullOrEmpty(providerAccessToken))
                    {
                        seid = renewFromProviderToken(userId, providerAccessToken);
                        return TokenValidationResult.Ok;
                    }
                }
                // Without a usable provider token, an expired token reports Expired, while a live
                // one is returned wrapped unchanged in a SEID.
                if (bIsExpired)
                    return TokenValidationResult.Expired;

                seid = new SEID(userId, false, token);
                return TokenValidationResult.Ok;
            }

            // An "rnwe" claim that fails to decrypt makes the token Invalid, and a successful
            // decrypt overwrites any plain "rnw" value.
            if (!string.IsNullOrEmpty(encryptedRenewal) &&
                !JwtTokenValidator.TryDecryptRenewal(jwt, encryptedRenewal, out renewal))
                return TokenValidationResult.Invalid;

            // This covers a "prv" claim present with neither "rnw" nor "rnwe", which leaves
            // nothing to renew with.
            if (string.IsNullOrEmpty(renewal))
                return TokenValidationResult.Invalid;

            // Personal access token renewal wins when its handler accepts the renewal; otherwise
            // renewal info is used. Either way, a token carrying renewal data gets a SEID from a
            // renewal call, even if it has not expired.
            if (renewPersonalAccessToken != null && renewPersonalAccessToken.CanHandleTokenRenewal(
                    renewalProvider, renewal, out Guid renewalId))
            {
                seid = renewPersonalAccessToken.Renew(organizationId, new SEID(userId, false), renewalId);
                return TokenValidationResult.Ok;
            }
            if (renewFromRenewalToken == null)
                return TokenValidationResult.Invalid;

            seid = renewFromRenewalToken(userId, renewal, renewalProvider);
            return TokenValidationResult.Ok;
        }

        static TokenValidationResult FromUnityToken(
            string callingUser,
            string token,
            JsonWebToken jwt,
            CreatePlasticToken createPlasticToken,
            ResolveUserIdFromCallingUser resolveUserIdFromCallingUser,
            ResolveUserIdFromUnityUser resolveUserIdFromUnityUser,
            ValidateUserId validateUserId,
            out SEID seid)
        {
            seid = null;

            if (resolveUserIdFromUnityUser == null)
                return TokenValidationResult.Invalid;

            // The genesis id claim, or the subject when that claim is absent, is mapped together
            // with the raw token to a local user id.
            string genesisId = GetGenesisId.FromUnityToken(jwt);
            if (string.IsNullOrEmpty(genesisId))
                return TokenValidationResult.Invalid;

            string userId = resolveUserIdFromUnityUser(genesisId, token);
            if (string.IsNullOrEmpty(userId))
                return TokenValidationResult.Invalid;

            // The caller name may equal the resolved user id or the genesis id, or it may resolve
            // to the user id.
            if (!string.IsNullOrEmpty(callingUser) &&
                !AreEqual(callingUser, userId) &&
                !AreEqual(callingUser, genesisId) &&
                !AreEqual(resolveUserIdFromCallingUser(callingUser), userId))
                return TokenValidationResult.UserDoesNotMatch;

            if (!validateUserId(userId))
                return TokenValidationResult.Invalid;

            // A new token replaces the incoming one, with no renewal, no provider and a "TOKEN"
            // prefix. It ends when the incoming jwt does, but never sooner than one minute later:
            // a ValidTo of 10:30 at 10:00 gives 30 minutes, and 10:00:20 gives one minute.
            DateTimeOffset utcNow = DateTimeOffset.UtcNow;

            seid = createPlasticToken.CreateWithCustomExpiration(
                userId,
                null,
                null,
                utcNow,
                GetInternalTokenExpiration.FromValidTo(jwt.ValidTo, utcNow),
                true,
                false);

            return TokenValidationResult.Ok;
        }

        static TokenValidationResult FromV4Token(
            string callingUser,
            string token,
            AuthTokenV4 authTokenV4,
            ResolveUserIdFromCallingUser resolveUserIdFromCallingUser,
            ValidateUserId validateUserId,
            RenewFromRenewalInfo renewFromRenewalToken,
            out SEID seid)
        {
            seid = null;
            // A V4 token carries no user of its own, so the caller name is mandatory and is
            // resolved to the user id the token is validated against.
            if (string.IsNullOrEmpty(callingUser))
                return TokenValidationResult.Invalid;

            var userId = resolveUserIdFromCallingUser(callingUser);
            if (string.IsNullOrEmpty(userId))
                return TokenValidationResult.Invalid;

            TokenValidationResult auth4Result = authTokenV4.Validate(
                new SEID(userId, false, token), DateTimeOffset.UtcNow);

            // Ok and Expired both continue because renewal data can replace an expired token; any
            // other result from Validate is returned as is.
            switch (auth4Result)
            {
                case TokenValidationResult.Ok:
                case TokenValidationResult.Expired:
                    if (!validateUserId(userId))
                        return TokenValidationResult.Invalid;

                    // Version-4 renewal data, a secret plus a provider, is tried before version-3
                    // data, a secret with a null provider; either one triggers renewal even while
                    // the token is still valid.
                    if (authTokenV4.TryGetVersion4RenewTokenAndProvider(
                            token, out string providerRenewal, out string provider))
                    {
                        if (renewFromRenewalToken == null)
                            return TokenValidationResult.Invalid;

                        seid = renewFromRenewalToken(userId, providerRenewal, provider);

                        return TokenValidationResult.Ok;
                    }
                    if (authTokenV4.TryGetVersion3RenewToken(token, out providerRenewal))
                    {
                        if (renewFromRenewalToken == null)
                            return TokenValidationResult.Invalid;
                        seid = renewFromRenewalToken(userId, providerRenewal, null);

                        return TokenValidationResult.Ok;
                    }
                    // With no renewal data, an expired token stays Expired and a valid one is
                    // returned unchanged.
                    if (auth4Result == TokenValidationResult.Expired)
                        return TokenValidationResult.Expired;

                    seid = new SEID(userId, false, token);
                    return TokenValidationResult.Ok;
            }
            return auth4Result;
        }

        /// <summary>
        /// The comparison ignores case under invariant culture rules; two nulls count as equal,
        /// while null against any string does not.
        /// </summary>
        static bool AreEqual(string x, string y)
        {
            return string.Equals(x, y, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
