/*
 * Builds HMAC-signed JWTs whose signing key is the ASCII bytes of a caller-supplied secret, and
 * GetSecurityKey exposes the same bytes for validation. Refresh and access tokens both carry the
 * organization, the user id as text and the seid. The refresh token adds a jti from the supplied
 * Guid and passes no expiry, while the access token expires 15 minutes after creation. Download
 * and upload tokens share one builder that adds the repository, the content id under the
 * revisionId claim and the operation name, and they expire after the caller's timespan.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.IdentityModel.Tokens;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class TokenBuilder : ITokenBuilder
    {
        string ITokenBuilder.BuildRefreshToken(
            Guid id,
            string orgName,
            int userId,
            string seid,
            string secretKey)
        {
            Dictionary<string, object> claims = new Dictionary<string, object>()
            {
                { "jti", id.ToString() },
                { "organization", orgName },
                { "id", userId.ToString() },
                { "seid", seid },
            };

            // A null expiry is passed here, unlike every other builder in this class.
            return SecurityManager.Tokens.CreateHmacJwt.Create(
                claims,
                SecurityManager.Tokens.CreateHmacJwt.BuildKeylessCredentials(
                    GetKeyBytes(secretKey)),
                null);
        }

        string ITokenBuilder.BuildAccessToken(
            string orgName,
            int userId,
            string seid,
            string secretKey)
        {
            Dictionary<string, object> claims = new Dictionary<string, object>
            {
                {"organization", orgName },
                {"id", userId.ToString() },
                {"seid", seid },
            };

            // The expiry is computed from UTC at build time, so each call gets a fresh 15-minute
            // window.
            return SecurityManager.Tokens.CreateHmacJwt.Create(
                claims,
                SecurityManager.Tokens.CreateHmacJwt.BuildKeylessCredentials(
                    GetKeyBytes(secretKey)),
                DateTimeOffset.UtcNow.AddMinutes(15));
        }

        string ITokenBuilder.BuildDownloadToken(
            string orgName,
            string seid,
            string repoName,
            string contentId,
            string secretKey,
            TimeSpan expiration)
        {
            return BuildContentToken(
                orgName,
                seid,
                repoName,
                contentId,
                "download",
                secretKey,
                expiration);
        }

        string ITokenBuilder.BuildUploadToken(
            string orgName,
            string seid,
            string repoName,
            string contentId,
            string secretKey,
            TimeSpan expiration)
        {
            return BuildContentToken(
                orgName,
                seid,
                repoName,
                contentId,
                "upload",
                secretKey,
                expiration);
        }
        static string BuildContentToken(
            string orgName,
            string seid,
            string repoName,
            string contentId,
            string operationType,
            string secretKey,
            TimeSpan expiration)
        {
            // Content tokens are not tied to a user: the id claim is always "0", and the
            // repository, content id and operation claims record what the token is for.
            Dictionary<string, object> claims = new Dictionary<string, object>
            {
                { "organization", orgName },
                { "id", "0" },
                { "seid", seid },
                { "repoName", repoName },
                { "revisionId", contentId },
                { "operation", operationType },
            };

            // For example, an expiration of 5 minutes gives an expiry 5 minutes after this call,
            // in UTC.
            return SecurityManager.Tokens.CreateHmacJwt.Create(
                claims,
                SecurityManager.Tokens.CreateHmacJwt.BuildKeylessCredentials(
                    GetKeyBytes(secretKey)),
                DateTimeOffset.UtcNow.Add(expiration));
        }

        /// <summary>
        /// The key that validates the tokens built here: the same secret bytes they are signed
        /// with.
        /// </summary>
        internal static SecurityKey GetSecurityKey(string secretKey)
        {
            return new SymmetricSecurityKey(GetKeyBytes(secretKey));
        }

        static byte[] GetKeyBytes(string secretKey)
        {
            // Signing and GetSecurityKey both use this conversion. Any change to the encoding must
            // keep the two in step, or built tokens will not match the key GetSecurityKey returns.
            return Encoding.ASCII.GetBytes(secretKey);
        }
    }
}
