/*
 * Exposes JwtAuth through the IJwtAuthWrapper interface by forwarding each call to the single
 * JwtAuth given at construction. Callers can then depend on the interface rather than the concrete
 * class. Results and out tokens come back exactly as JwtAuth produced them.
 */
using System;

using SecurityManager.Tokens;
using Codice.CM.Common;
using static Codice.CM.Server.Saml.SamlProvider;

namespace Codice.CM.Server.Saml
{
    public class JwtAuthWrapper : IJwtAuthWrapper
    {
        public JwtAuthWrapper(JwtAuth jwtAuth)
        {
            mJwtAuth = jwtAuth;
        }

        public bool IsToken(string password)
        {
            return mJwtAuth.IsToken(password);
        }

        public SEID CreateForSaml(
            string id, string userId,
            DateTime absoluteSessionExpirationDateUtc,
            TimeSpan tokenValidityInMinutes)
        {
            return mJwtAuth.CreateForSaml(
                id, userId, absoluteSessionExpirationDateUtc, tokenValidityInMinutes);
        }

        public SEID CreateWithCustomExpiration(
            string name, DateTimeOffset utcNow, TimeSpan expiration)
        {
            // Renewal and provider are passed as null, so the token carries only the subject
            // claim. The header flag keeps its default of false, so the JWT has no TOKEN prefix.
            // JwtAuth also caps the expiration at its default.
            return mJwtAuth.CreateWithCustomExpiration(
                name, null, null, utcNow, expiration);
        }

        public TokenValidationResult TryValidateSeid(
                SEID seid, out JwtAuth.Token token)
        {
            return mJwtAuth.TryValidateSeid(seid, out token);
        }

        public TokenValidationResult TryValidateUserToken(
                string user, string encodedToken, out JwtAuth.Token token)
        {
            return mJwtAuth.TryValidateUserToken(
                user, encodedToken, out token);
        }

        public TokenValidationResult TryValidateSamlToken(
            string encodedSamlToken, out SamlToken samlToken)
        {
            return mJwtAuth.TryValidateSamlToken(
                encodedSamlToken, out samlToken);
        }

        readonly JwtAuth mJwtAuth;
    }
}
