/*
 * Authenticates cloud API requests for an organization given by name or by id and reports only
 * success, or reads API token credentials from a request.
 */
#nullable enable

using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IAuthenticatePlasticCloudRequest
    {
        bool FromContextForOrganization(HttpContext httpContext, string orgName, PlasticMethodCall methodCall);
        bool FromContextForOrganizationId(HttpContext httpContext, uint orgId, PlasticMethodCall methodCall);
        /// <summary>
        /// Takes the HttpRequest alone rather than the whole context, and returns credentials
        /// instead of a bool.
        /// </summary>
        ApiTokenCredentials FromApiTokenRequest(HttpRequest httpRequest, string orgName, PlasticMethodCall methodCall);
    }
}
