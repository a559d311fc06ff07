using System.Security.Authentication;
using System.Security.Claims;

using Microsoft.AspNetCore.Http;

using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Claims;

using Codice.CM.Server.Saml;
using Codice.CM.Server.Security;
using Codice.CM.Server;
using System;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Authorises user session callback for SAML.
    /// </summary>
    public class AuthorizeSamlSessionCallback : IAuthorizeSamlSessionCallback
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="samlConfigurationBuilder">The SAML configuration builder.</param>
        public AuthorizeSamlSessionCallback(SamlConfigurationBuilder samlConfigurationBuilder)
        {
            mSamlConfigurationBuilder = samlConfigurationBuilder;
        }

        /// <summary>
        /// Returns the claims principal after authorising the SAML HTTP request.
        /// </summary>
        /// <param name="httpRequest">The HTTP request</param>
        /// <param name="context">The HTTP context.</param>
        /// <returns>The authenticated claim principal</returns>
        public ClaimsPrincipal Authorize(HttpRequest httpRequest, HttpContext context)
        {
            // The configuration is rebuilt on every callback, which also downloads the IdP
            // metadata each time.
            Saml2Configuration conf = mSamlConfigurationBuilder.Build();

            var binding = new Saml2PostBinding();
            var saml2AuthnResponse = new Saml2AuthnResponse(conf);

            // The response is read before Unbind so that its InResponseTo value can be checked
            // against a known state first.
            binding.ReadSamlResponse(httpRequest.ToGenericHttpRequest(), saml2AuthnResponse);

            // Request ids carry a "req_" prefix in front of the state GUID. For example, "req_"
            // followed by a GUID leaves just the GUID to parse.
            string state_as_string = saml2AuthnResponse.InResponseToAsString.Replace(
                "req_", string.Empty);

            // A non-success status throws, unlike an unknown state, which returns null.
            if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
                throw new AuthenticationException($"SAML Response status: {saml2AuthnResponse.Status}");

            Guid state;

            // An unparsable GUID, a provider that is not SAML, and an unknown state all yield
            // false. The "== true" turns a null from ?. into false.
            bool is_state_valid = Guid.TryParse(state_as_string, out state) &&
                (SecurityManager.SecurityFactory.
                    GetAuthProvider(string.Empty) as SamlProvider)?.IsStateValid(state) == true;

            // Callers must handle a null principal for an unrecognised or expired state.
            if (!is_state_valid)
                return null;

            // The signature is validated before the user is handed to the waiting client.
            binding.Unbind(httpRequest.ToGenericHttpRequest(), saml2AuthnResponse);

            string seidWorkerData = ((SamlProvider)SecurityManager.SecurityFactory.
                    GetAuthProvider(string.Empty)).Authenticate(saml2AuthnResponse, state);

            // The claims pass through ClaimsTransform.Transform before the principal is created
            // for this HttpContext.
            return saml2AuthnResponse.CreateAuthenticatedClaimsPrincipal(
                context, null, false, ClaimsTransform.Transform);
        }

        readonly SamlConfigurationBuilder mSamlConfigurationBuilder;
    }
}
