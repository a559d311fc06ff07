/*
 * Implements the Cloud request authentication interface so that every check passes. Both
 * organization checks return true for any context, organization or method call, and the API token
 * check returns valid credentials built for one fixed SEID, whatever the request holds.
 */
using Microsoft.AspNetCore.Http;

using Codice.CM.Common;

using WebAdmin.CloudApi.Models;

namespace WebAdmin.CloudApi.Controllers
{
    public class AuthenticatePlasticCloudRequestMock : IAuthenticatePlasticCloudRequest
    {
        bool IAuthenticatePlasticCloudRequest.FromContextForOrganization(
            HttpContext httpContext, string orgName, PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return true;
        }

        bool IAuthenticatePlasticCloudRequest.FromContextForOrganizationId(
            HttpContext httpContext, uint orgId, PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return true;
        }

        /// <summary>
        /// The request and organization name are never read, so every caller gets the same
        /// identity.
        /// </summary>
        ApiTokenCredentials IAuthenticatePlasticCloudRequest.FromApiTokenRequest(
            HttpRequest httpRequest, string orgName, PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return ApiTokenCredentials.BuildValid(new SEID("user@mail.example", false));
        }
    }
}
