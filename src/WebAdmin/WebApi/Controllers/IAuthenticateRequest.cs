/*
 * Authenticates web API requests to a SEID for an organization, with download and upload variants
 * that also take repository name, content id and token, and exchanges a refresh token for an
 * access token plus a new refresh token.
 */
#nullable enable

using Codice.CM.Common;
using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthenticateRequest
    {
        SEID Authenticate(HttpContext context, string orgName, PlasticMethodCall methodCall);
        SEID AuthenticateDownload(HttpContext context, string orgName, string repoName, string contentId, string token, PlasticMethodCall methodCall);
        SEID AuthenticateUpload(HttpContext context, string orgName, string repoName, string contentId, string token, PlasticMethodCall methodCall);
        (string AccessToken, string NewRefreshToken) RefreshToken(string refreshToken, string orgName, PlasticMethodCall methodCall);
    }
}
