/*
 * Classifies incoming requests by path prefix and builds the top-level route sets. The Is...
 * checks use StartsWithSegments, which matches whole segments and ignores case, so "/api" matches
 * "/api/v1/x" but not "/apis". The Build methods register the single-page app route and hand admin
 * and Cloud API registration to their own classes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class Router
    {
        internal static bool IsGalviLioRouteV1(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments("/unity/api/v1");
        }

        internal static bool IsApiRoute(HttpContext context)
        {
            // Also true for every path IsApiRouteV2 accepts, since "/api/v2" starts with the
            // "/api" segment.
            return context.Request.Path.StartsWithSegments("/api");
        }

        internal static bool IsApiRouteV2(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments("/api/v2");
        }

        internal static bool IsCloudApiRoute(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments("/cloudapi");
        }

        internal static bool IsSpaRoute(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments("/webui");
        }

        internal static bool IsSwaggerRoute(HttpContext context)
        {
            return context.Request.Path.StartsWithSegments("/swagger");
        }

        internal static bool IsWebSocketRoute(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
                return false;

            // An exact, case-sensitive string comparison: only a WebSocket request to "/plug"
            // itself qualifies, not "/plug/" or "/Plug".
            return context.Request.Path.Value == "/plug";
        }

        internal static void BuildSpaRoutes(IEndpointRouteBuilder endpoints, bool useOrganizations)
        {
            // Exactly one route is mapped. With organizations the org name comes from the URL;
            // otherwise orgName defaults to an empty string. {*url} catches the rest of the path
            // for the App controller's Index.
            if (useOrganizations)
            {
                endpoints.MapAreaControllerRoute(
                    "org-webui",
                    "WebUI",
                    "webui/organizations/{orgName}/{*url}",
                    new { controller = "App", action = "Index" });
                return;
            }

            endpoints.MapAreaControllerRoute(
                "webui",
                "WebUI",
                "webui/{*url}",
                new { controller = "App", action = "Index", orgName = string.Empty });
        }

        internal static void BuildAdminRoutes(IEndpointRouteBuilder endpoints)
        {
            WebAdminRoutes.Build(endpoints);
        }

        internal static void BuildCloudApiRoutes(IEndpointRouteBuilder endpoints)
        {
            CloudApiRoutes.Build(endpoints);
        }
    }
}
