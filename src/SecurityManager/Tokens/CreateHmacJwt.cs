/*
 * Creates HMAC-SHA256 signed JWTs from a claim dictionary through one shared JsonWebTokenHandler,
 * with an expiry only when one is given.
 */
using System;
using System.Collections.Generic;

using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SecurityManager.Tokens
{
    public static class CreateHmacJwt
    {
        /// <summary>
        /// Wraps the raw key bytes as a symmetric key paired with HMAC-SHA256.
        /// </summary>
        public static SigningCredentials BuildKeylessCredentials(byte[] key)
        {
            return new SigningCredentials(
                new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256);
        }

        public static string Create(
            IDictionary<string, object> claims,
            SigningCredentials credentials,
            DateTimeOffset? expiresAt)
        {
            var descriptor = new SecurityTokenDescriptor
            {
                Claims = claims,
                SigningCredentials = credentials,
            };

            // A null expiresAt leaves Expires unset, and the offset is converted to UTC.
            if (expiresAt.HasValue)
                descriptor.Expires = expiresAt.Value.UtcDateTime;

            return _handler.CreateToken(descriptor);
        }

        static CreateHmacJwt()
        {
            var handler = new JsonWebTokenHandler();
            // Turning off default times stops the handler from adding its own iat, nbf and exp
            // values, so a token without expiresAt carries no exp claim.
            handler.SetDefaultTimesOnTokenCreation = false;
            _handler = handler;
        }

        static readonly JsonWebTokenHandler _handler;
    }
}
