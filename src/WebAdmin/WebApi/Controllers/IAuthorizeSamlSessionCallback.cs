/*
 * Turns a SAML session callback request and context into a ClaimsPrincipal.
 */
#nullable enable

using System.Security.Claims;

using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthorizeSamlSessionCallback
    {
        ClaimsPrincipal Authorize(HttpRequest httpRequest, HttpContext context);
    }
}
