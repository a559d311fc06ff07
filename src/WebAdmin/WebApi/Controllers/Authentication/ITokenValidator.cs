/*
 * Declares four token checks that return a UserToken. Each takes the token string, organization
 * name, secret key and method call, and the download and upload checks also take a repository name
 * and content id.
 */
using System;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public interface ITokenValidator
    {
        UserToken ValidateAccessToken(string token, string orgName, string secretKey, PlasticMethodCall methodCall);
        /// <summary>
        /// Also yields a Guid through the tokenGuid out parameter.
        /// </summary>
        UserToken ValidateRefreshToken(string token, string orgName, string secretKey, PlasticMethodCall methodCall, out Guid tokenGuid);
        UserToken ValidateDownloadToken(string token, string orgName, string repoName, string contentId, string secretKey, PlasticMethodCall methodCall);
        UserToken ValidateUploadToken(string token, string orgName, string repoName, string contentId, string secretKey, PlasticMethodCall methodCall);
    }
}
