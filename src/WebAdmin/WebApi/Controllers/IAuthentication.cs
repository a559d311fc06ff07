/*
 * Declares the authentication entry points. Each one produces a SEID for an organization from one
 * of these: a token, a token scoped to a repository and content id for download or upload, a user
 * and password, an API key, or impersonation. Each takes the PlasticMethodCall in progress. The
 * two refresh methods return a nullable pair holding a new access token and a refresh token.
 * TryGetRefreshTokenId extracts a Guid id from a refresh token.
 */
using System;
using Codice.CM.Common;
using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthentication
    {
        Codice.CM.Common.SEID AuthenticateFromToken(string organization, string token, PlasticMethodCall methodCall);
        Codice.CM.Common.SEID AuthenticateFromTokenForDownload(string organization, string repoName, string contentId, string token, PlasticMethodCall methodCall);
        Codice.CM.Common.SEID AuthenticateFromTokenForUpload(string orgName, string repoName, string contentId, string token, PlasticMethodCall methodCall);
        Codice.CM.Common.SEID AuthenticateFromUserAndPassword(string organization, string user, string password, PlasticMethodCall methodCall);
        Codice.CM.Common.SEID AuthenticateFromApiKey(string organization, string apiKey, PlasticMethodCall methodCall);
        Codice.CM.Common.SEID AuthenticateFromImpersonation(string organization, string token, PlasticMethodCall methodCall);
        (string newAccessToken, string refreshToken)? RefreshFromUserAndToken(string organization, string user, string token, PlasticMethodCall methodCall);
        (string newAccessToken, string refreshToken)? RefreshFromToken(string organization, string token, PlasticMethodCall methodCall);

        /// <summary>
        /// Follows the Try pattern: the bool reports success and refreshTokenId carries the
        /// extracted Guid.
        /// </summary>
        bool TryGetRefreshTokenId(string organization, string refreshToken, out Guid refreshTokenId);
    }
}
