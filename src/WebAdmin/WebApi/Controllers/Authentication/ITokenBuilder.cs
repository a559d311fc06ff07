/*
 * Declares string token builders that take an organization, an identity string and a secret key
 * supplied by the caller; download and upload tokens also take a repository, a revision and an
 * explicit expiration.
 */
using System;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public interface ITokenBuilder
    {
        /// <summary>
        /// Unlike the access token, the refresh token also takes a Guid.
        /// </summary>
        string BuildRefreshToken(Guid id, string orgName, int userId, string seid, string secretKey);
        string BuildAccessToken(string orgName, int userId, string seid, string secretKey);
        string BuildDownloadToken(
            string orgName,
            string seid,
            string repoName,
            string revisionId,
            string secretKey,
            TimeSpan expiration);
        string BuildUploadToken(
            string orgName,
            string seid,
            string repoName,
            string revisionId,
            string secretKey,
            TimeSpan expiration);
    }
}
