using System;
using System.Globalization;
using SecurityManager.Tokens;
using static Codice.CM.Server.Saml.SamlProvider;

namespace Codice.CM.Server.Saml
{
    // We just need to validate that the token has not expired, signature is ok and the token type is SAML,
    // and what we need is to extract the session, token duration and creation date
    static class ValidateSamlToken
    {
        /// <summary>
        /// Returns the validator's result unchanged when it fails; samlToken stays null unless the
        /// result is Valid and the token is a session token.
        /// </summary>
        internal static TokenValidationResult TryValidate(
            JwtTokenValidator jwtTokenValidator,
            string encodedSamlToken,
            out SamlToken samlToken)
        {
            samlToken = null;

            TokenValidationResult result = jwtTokenValidator.Validate(
                encodedSamlToken,
                out Microsoft.IdentityModel.JsonWebTokens.JsonWebToken token);

            if (result != TokenValidationResult.Ok || token == null)
                return result;

            JwtTokenValidator.TokenType tokenType = JwtTokenValidator.GetTokenType(token);

            // A valid signature alone is not enough; other token types are rejected.
            if (tokenType != JwtTokenValidator.TokenType.Plastic)
                return TokenValidationResult.Invalid;

            // Parse throws on a missing or malformed claim instead of returning Invalid.
            samlToken = new SamlToken(
                JwtTokenValidator.GetClaimString(token, "sessionId"),
                new DateTime(
                    long.Parse(JwtTokenValidator.GetClaimString(token, "sessionExpirationDateUtcTicks")),
                    DateTimeKind.Utc),
                    int.Parse(JwtTokenValidator.GetClaimString(token, "tokenDurationInMinutes")))
            {
                // RoundtripKind keeps the Kind encoded in the string, so a "Z" suffix yields a Utc
                // value rather than converting to local time.
                TokenCreationDateUtc = DateTime.Parse(
                    JwtTokenValidator.GetClaimString(token, "tokenCreationDateUtc"),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            };

            return result;
        }
    }
}
