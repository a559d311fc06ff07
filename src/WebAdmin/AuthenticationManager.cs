/*
 * Plugs request authentication into ASP.NET Core: the scheme handler passes each request to the
 * shared AuthenticationManager. The manager reads the method call stored on the HttpContext and
 * any organization name in the route, then asks the injected authenticator for a SEID. It stores
 * that SEID back on the HttpContext and wraps its Data string in a one-claim principal. A rejected
 * request surfaces as a thrown CmInvalidCredentialsException, not as a failed result.
 */
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Codice.CM.Common;
using System.Text.Encodings.Web;
using WebAdmin.WebApi.Controllers;
using PlasticPipe.Server;

namespace WebAdmin
{
    public class PlasticAuthenticationRouteV2Options : AuthenticationSchemeOptions
    {
    }

    public class PlasticAuthenticationRouteV2Handler : AuthenticationHandler<PlasticAuthenticationRouteV2Options>
    {
        private readonly AuthenticationManager mAuthenticationManager;

        public PlasticAuthenticationRouteV2Handler(
            IOptionsMonitor<PlasticAuthenticationRouteV2Options> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            AuthenticationManager authenticationManager)
            : base(options, logger, encoder, clock)
        {
            mAuthenticationManager = authenticationManager;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            return mAuthenticationManager.Authenticate(Request.HttpContext);
        }
    }

    public class AuthenticationManager
    {
        public AuthenticationManager(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        public AuthenticateResult Authenticate(
            HttpContext httpContext)
        {
            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(
                    httpContext);

            // The returned flag is ignored, so when the route has no organization, whatever the
            // out value holds goes to the authenticator unchanged.
            GetOrganizationNameFromRoute.TryGet(
                httpContext.Request.RouteValues, out
                string organizationName);

            SEID seid = mAuthenticateRequest.Authenticate(
                httpContext, organizationName, methodCall);

            // A null SEID means the request was not accepted; the exception is thrown instead of
            // returning AuthenticateResult.Fail.
            if (seid == null)
                throw new CmInvalidCredentialsException();

            // Stored before the principal is built, so later code in the same request can read the
            // SEID back from the HttpContext.
            PlasticSeidHttpContextStorage.SetSeid(seid, httpContext);

            string plasticUser = seid.Data;
            Claim[] claims =
            [
                new Claim(ClaimTypes.Name, plasticUser),
            ];

            // The user string is both the Name claim and the authentication type; a non-empty
            // authentication type is what makes the identity report IsAuthenticated.
            var claimsIdentity = new ClaimsIdentity(claims, plasticUser);
            ClaimsPrincipal principal = new(claimsIdentity);

            AuthenticationTicket ticket = new(principal, plasticUser);

            return AuthenticateResult.Success(ticket);
        }

        private readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
