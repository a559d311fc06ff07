/*
 * Registers the Support area routes on the Support controller: "support" and "support/index" both
 * reach Index, "support/bundle" reaches GetBundle and "support/bundle/create" reaches
 * CreateBundle.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class SupportRoutes
    {
        private const string AREA_NAME = "Support";
        private const string CONTROLLER_NAME = "Support";

        internal static void Build(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "default", string.Empty, CONTROLLER_NAME, "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "index", "index", CONTROLLER_NAME, "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "get-bundle", "bundle", CONTROLLER_NAME, "GetBundle");
            endpoints.MapAdminAreaRoute(AREA_NAME, "create-bundle", "bundle/create", CONTROLLER_NAME, "CreateBundle");
        }
    }
}
