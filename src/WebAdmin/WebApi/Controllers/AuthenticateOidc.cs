/*
 * Wraps the server's default auth provider, fetched from SecurityFactory with an empty name,
 * behind IAuthenticateOidc. Authenticate and InvalidateState cast it directly to OidcProvider. The
 * validity checks use "as" instead and answer false when the configured provider is not OIDC.
 */
using Codice.CM.Server.Oidc;

namespace WebAdmin.WebApi.Controllers
{
    internal class AuthenticateOidc : IAuthenticateOidc
    {
        string IAuthenticateOidc.Authenticate(System.Guid state, string code)
        {
            return ((OidcProvider)SecurityManager.SecurityFactory.GetAuthProvider(string.Empty))
                .Authenticate(state, code);
        }

        void IAuthenticateOidc.InvalidateState(System.Guid state)
        {
            ((OidcProvider)SecurityManager.SecurityFactory.
                GetAuthProvider(string.Empty)).InvalidateState(state);
        }

        bool IAuthenticateOidc.IsValidProvider(string oidcProviderName)
        {
            // Null or empty names are rejected before the provider is looked up.
            if (string.IsNullOrEmpty(oidcProviderName))
                return false;

            OidcProvider provider =
                SecurityManager.SecurityFactory.GetAuthProvider(string.Empty) as OidcProvider;

            // The comparison ignores case, so "MyIdp" matches "myidp".
            return provider != null &&
                provider.ProviderName.Equals(oidcProviderName, System.StringComparison.InvariantCultureIgnoreCase);
        }

        bool IAuthenticateOidc.IsValidState(System.Guid state)
        {
            // Guid.Empty is never treated as a valid state.
            if (state == System.Guid.Empty)
                return false;

            OidcProvider provider =
                SecurityManager.SecurityFactory.GetAuthProvider(string.Empty) as OidcProvider;

            return provider != null && provider.IsStateValid(state);
        }
    }
}
