using System.Security.Claims;

namespace Codice.CM.Server.Security
{
    /// <summary>
    /// Turns the principal built from a SAML response into the one the web admin signs in: the
    /// same claims, with the SAML name id read as the identity's name.
    /// </summary>
    public static class ClaimsTransform
    {
        public static ClaimsPrincipal Transform(ClaimsPrincipal incomingPrincipal)
        {
            if (incomingPrincipal?.Identity == null || !incomingPrincipal.Identity.IsAuthenticated)
                return incomingPrincipal;

            ClaimsIdentity identity = (ClaimsIdentity)incomingPrincipal.Identity;

            return new ClaimsPrincipal(new ClaimsIdentity(
                identity.Claims,
                identity.AuthenticationType,
                ClaimTypes.NameIdentifier,
                identity.RoleClaimType));
        }
    }
}
