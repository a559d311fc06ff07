/*
 * Checks whether the password in a SEID is an accepted token by trying each configured validator
 * in a fixed order: JWT first, then V4 auth token, then LDAP token. A null validator is skipped. A
 * JWT result ends the search unless it is UnknownFormat, so passwords in other formats fall
 * through to the later checks. The JWT and V4 paths can also check the token's renewal provider
 * with the supplied predicate, and passing null for the predicate skips that check.
 */
using System;

using Codice.CM.Common;

namespace SecurityManager.Tokens
{
    internal static class ValidateTokenCredentials
    {
        internal static TokenValidationResult FromSeid(
            SEID seid,
            JwtTokenValidator jwtTokenValidator,
            AuthTokenV4 authTokenV4,
            LdapTokensV1 ldapTokensV1,
            Func<string, bool> isValidRenewalProvider)
        {
            if (jwtTokenValidator != null)
            {
                TokenValidationResult result = ValidateJwtToken(
                    seid, jwtTokenValidator, isValidRenewalProvider);

                if (result != TokenValidationResult.UnknownFormat)
                    return result;
            }

            if (authTokenV4 != null &&
                authTokenV4.IsToken(seid.Password))
                return ValidateV4Token(seid, authTokenV4, isValidRenewalProvider);

            if (ldapTokensV1 != null && ldapTokensV1.IsValid(seid))
                return TokenValidationResult.Ok;

            // Returned when no configured validator recognises the password, including when an
            // LDAP token fails validation.
            return TokenValidationResult.UnknownFormat;
        }

        static TokenValidationResult ValidateJwtToken(
            SEID seid,
            JwtTokenValidator jwtTokenValidator,
            Func<string, bool> isValidRenewalProvider)
        {
            TokenValidationResult result = jwtTokenValidator.Validate(
                seid.Password,
                out var jwtToken);

            // Results whose payload cannot be trusted are returned unchanged, before any claim is
            // read.
            if (!JwtTokenValidator.CanPayloadBeTrusted(result))
                return result;

            if (jwtToken == null)
                return TokenValidationResult.Invalid;

            if (JwtTokenValidator.GetTokenType(jwtToken) !=
                JwtTokenValidator.TokenType.Plastic)
            {
                return TokenValidationResult.Invalid;
            }

            // Expired is only reported after the token is confirmed as a Plastic token, so an
            // expired token of another type reports Invalid.
            if (result == TokenValidationResult.Expired)
                return TokenValidationResult.Expired;

            // The subject claim must match the SEID data, ignoring case. For example, subject
            // "Alice" matches data "alice".
            if (!string.Equals(jwtToken.Subject, seid.Data,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                return TokenValidationResult.UserDoesNotMatch;
            }

            if (isValidRenewalProvider == null)
                return TokenValidationResult.Ok;

            string renewalProvider = JwtTokenValidator.GetClaimString(
                jwtToken,
                "prv");

            string renewal = JwtTokenValidator.GetClaimString(
                jwtToken,
                "rnw");

            string renewalEncoded = JwtTokenValidator.GetClaimString(
                jwtToken,
                "rnwe");

            // The predicate is called only when at least one of the three renewal claims is
            // non-empty, so a token with none of them passes.
            if (!string.IsNullOrEmpty(renewal) ||
                !string.IsNullOrEmpty(renewalEncoded) ||
                !string.IsNullOrEmpty(renewalProvider))
            {
                if (!isValidRenewalProvider(renewalProvider))
                    return TokenValidationResult.Invalid;
            }

            return TokenValidationResult.Ok;
        }

        static TokenValidationResult ValidateV4Token(
            SEID seid,
            AuthTokenV4 authTokenV4,
            Func<string, bool> isValidRenewalProvider)
        {
            TokenValidationResult result = authTokenV4.Validate(
                seid,
                DateTimeOffset.UtcNow);

            if (result != TokenValidationResult.Ok)
                return result;

            // The renewal provider is only checked once the V4 token has already validated as Ok.
            if (isValidRenewalProvider == null)
                return result;

            if (!isValidRenewalProvider(
                    GetRenewalProvider.FromV4Token(seid.Password, authTokenV4)))
            {
                return TokenValidationResult.Invalid;
            }

            return TokenValidationResult.Ok;
        }
    }
}
