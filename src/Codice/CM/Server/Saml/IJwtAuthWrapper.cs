/*
 * Declares an interface for JWT handling. Two methods build an SEID from identity and expiry
 * inputs, and one says whether a password string is a token. Three validators each return a
 * TokenValidationResult and pass the parsed token out.
 */
using System;
using Codice.CM.Common;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.JwtAuth;

namespace Codice.CM.Server.Saml
{
    public interface IJwtAuthWrapper
    {
        bool IsToken(string password);

        SEID CreateForSaml(
            string id,
            string userId,
            DateTime absoluteSessionExpirationDateUtc,
            TimeSpan tokenValidityInMinutes);

        SEID CreateWithCustomExpiration(
            string name,
            DateTimeOffset utcNow,
            TimeSpan expiration);

        TokenValidationResult TryValidateSeid(
            SEID seid,
            out Token token);

        TokenValidationResult TryValidateUserToken(
            string user,
            string encodedToken,
            out Token token);

        /// <summary>
        /// Hands back a SamlProvider.SamlToken, not the Token type that the other two validators
        /// give.
        /// </summary>
        TokenValidationResult TryValidateSamlToken(
            string encodedSamlToken,
            out SamlProvider.SamlToken samlToken);
    }
}
