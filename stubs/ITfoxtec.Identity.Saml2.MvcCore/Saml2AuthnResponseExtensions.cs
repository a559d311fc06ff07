// Stand-in for the ITfoxtec.Identity.Saml2.MvcCore package, which no served registry has: builds
// the signed-in principal from the identity that the served ITfoxtec.Identity.Saml2 package read
// out of a validated SAML response.
using System;
using System.Security.Claims;

using Microsoft.AspNetCore.Http;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class Saml2AuthnResponseExtensions
    {
        /// <summary>
        /// The transform, when given, receives the principal and returns the one that is kept. The
        /// principal becomes the user of the request; lifetime and persistence are for the caller
        /// that signs it in.
        /// </summary>
        public static ClaimsPrincipal CreateAuthenticatedClaimsPrincipal(
            this Saml2AuthnResponse response,
            HttpContext context,
            TimeSpan? lifetime,
            bool isPersistent,
            Func<ClaimsPrincipal, ClaimsPrincipal> claimsTransform)
        {
            if (response.ClaimsIdentity == null)
                throw new InvalidOperationException("The SAML response holds no identity.");

            ClaimsPrincipal principal = new ClaimsPrincipal(response.ClaimsIdentity);

            if (claimsTransform != null)
                principal = claimsTransform(principal);

            context.User = principal;
            return principal;
        }
    }
}
