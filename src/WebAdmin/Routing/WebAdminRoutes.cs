/*
 * Builds the whole admin route table. The area route sets are delegated to their own classes,
 * while the account and home routes are mapped here without an area through MapAdminRoute, so
 * their templates are used as written.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class WebAdminRoutes
    {
        internal static void Build(IEndpointRouteBuilder routes)
        {
            BuildConfigurationRoutes(routes);
            BuildDevopsRoutes(routes);
            BuildLicenseRoutes(routes);
            BuildMonitorRoutes(routes);
            BuildSupportRoutes(routes);
            BuildAccountRoutes(routes);
            BuildHomeRoutes(routes);
        }

        private static void BuildConfigurationRoutes(IEndpointRouteBuilder routes)
        {
            ConfigurationRoutes.Build(routes);
        }

        private static void BuildDevopsRoutes(IEndpointRouteBuilder routes)
        {
            DevOpsAdminRoutes.Build(routes);
        }

        private static void BuildLicenseRoutes(IEndpointRouteBuilder routes)
        {
            LicenseRoutes.Build(routes);
        }

        private static void BuildMonitorRoutes(IEndpointRouteBuilder routes)
        {
            MonitorRoutes.Build(routes);
        }

        private static void BuildSupportRoutes(IEndpointRouteBuilder routes)
        {
            SupportRoutes.Build(routes);
        }

        private static void BuildAccountRoutes(IEndpointRouteBuilder routes)
        {
            // Names such as "account-login" get no area prefix, so they must be unique among all
            // routes mapped through MapAdminRoute.
            routes.MapAdminRoute("account-index", "account", "Account", "Index");
            routes.MapAdminRoute("account-login", "account/login", "Account", "Login");
            routes.MapAdminRoute("account-logout", "account/logout", "Account", "Logout");
            routes.MapAdminRoute("account-register", "account/register", "Account", "Register");
            // The provider segment lets one callback route serve each OAuth provider;
            // "account/oauth/x/callback" sets providerName to "x".
            routes.MapAdminRoute("account-openid", "account/oauth/{providerName}/callback", "Account", "AuthorizeSessionCallback");
            routes.MapAdminRoute("account-saml", "account/saml-callback", "Account", "AuthorizeSamlSessionCallback");
        }

        private static void BuildHomeRoutes(IEndpointRouteBuilder routes)
        {
            // Maps the "error" URL, and the site root through an empty template, to the Home
            // controller.
            routes.MapAdminRoute("error", "error", "Home", "Error");
            routes.MapAdminRoute("home", string.Empty, "Home", "Index");
        }
    }
}
