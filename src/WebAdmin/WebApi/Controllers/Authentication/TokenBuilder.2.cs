/*
 * Builds HMAC-signed JWTs through CreateHmacJwt: each method fills a claims dictionary and signs
 * it with a key made from the ASCII bytes of the secret string. Refresh tokens add a "jti" claim
 * and pass no expiry, and access tokens expire 15 minutes after they are built. Download and
 * upload tokens share BuildContentToken, which binds the repository, content id and operation name
 * and takes its lifetime from the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;

using SecurityManager.Tokens;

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
            // "jti" carries the Guid in its string form; the user id is also stored as a string.
            var payload = new Dictionary<string, object>
            {
                { "jti", id.ToString() },
                { "organization", orgName },
                { "id", userId.ToString() },
                { "seid", seid }
            };

            return CreateHmacJwt.Create(
                payload, CreateHmacJwt.BuildKeylessCredentials(GetKeyBytes(secretKey)));
        }

        string ITokenBuilder.BuildAccessToken(
            string orgName,
            int userId,
            string seid,
            string secretKey)
        {
            var payload = new Dictionary<string, object>
            {
                { "organization", orgName },
                { "id", userId.ToString() },
                { "seid", seid }
            };

            // The expiry is measured from the moment of building, so a token built at 10:00 UTC
            // expires at 10:15 UTC.
            return CreateHmacJwt.Create(
                payload,
                CreateHmacJwt.BuildKeylessCredentials(GetKeyBytes(secretKey)),
                DateTimeOffset.UtcNow.AddMinutes(15));
        }

        /// <summary>
        /// The only difference from BuildUploadToken is the "download" value written to the
        /// "operation" claim.
        /// </summary>
        string ITokenBuilder.BuildDownloadToken(
            string orgName,
            string seid,
            string repoName,
            string contentId,
            string secretKey,
            TimeSpan expiration)
        {
            return BuildContentToken(
                orgName, seid, repoName, contentId, "download", secretKey, expiration);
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
                orgName, seid, repoName, contentId, "upload", secretKey, expiration);
        }

        private static string BuildContentToken(
            string orgName,
            string seid,
            string repoName,
            string contentId,
            string operationType,
            string secretKey,
            TimeSpan expiration)
        {
            // The "id" claim is fixed at "0" because content tokens carry no user id, and
            // contentId is stored under the "revisionId" key.
            var payload = new Dictionary<string, object>
            {
                { "organization", orgName },
                { "id", "0" },
                { "seid", seid },
                { "repoName", repoName },
                { "revisionId", contentId },
                { "operation", operationType }
            };

            // Expiry is now plus the given span, so a 30-minute span on a token built at 10:00 UTC
            // gives 10:30 UTC.
            return CreateHmacJwt.Create(
                payload,
                CreateHmacJwt.BuildKeylessCredentials(GetKeyBytes(secretKey)),
                DateTimeOffset.UtcNow.Add(expiration));
        }

        /// <summary>
        /// Encoding.ASCII replaces any character outside ASCII with '?', so secrets that differ
        /// only in non-ASCII characters produce the same key bytes.
        /// </summary>
        private static byte[] GetKeyBytes(string secretKey)
        {
            return Encoding.ASCII.GetBytes(secretKey);
        }
    }
}
