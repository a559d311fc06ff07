/*
 * Extension methods that register conventional controller routes in four families. Web API and
 * Cloud API routes go under fixed versioned prefixes in their own areas, admin area routes go
 * under a prefix taken from the area name, and plain admin routes have no area. Each method builds
 * a route name and a URL pattern from its arguments and puts the controller and action in the
 * route defaults, so templates only describe the URL.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal static class RouteExtensions
    {
        private const string WEBAPI_V1_ROOT = "api/v1";
        private const string WEBAPI_AREA = "WebApi";

        private const string CLOUDAPI_V1_ROOT = "cloudapi/v1";
        private const string CLOUDAPI_V2_ROOT = "cloudapi/v2";
        private const string CLOUDAPI_AREA = "CloudApi";

        internal static void MapWebApiRoute(
            this IEndpointRouteBuilder endpoints,
            string routeName,
            string template,
            string controller,
            string action)
        {
            // For routeName "users" and template "users/{id}" this yields the name "WebApi-users"
            // and the pattern "api/v1/users/{id}". orgName defaults to an empty string, so the
            // route always carries that value.
            endpoints.MapAreaControllerRoute(
                name: $"{WEBAPI_AREA}-{routeName}",
                areaName: WEBAPI_AREA,
                pattern: $"{WEBAPI_V1_ROOT}/{template}",
                defaults: new { controller = controller, action = action, orgName = string.Empty });
        }

        /// <summary>
        /// The two Cloud API methods differ only in the version prefix, and both return the builder
        /// so calls can be chained. Both use the "CloudApi-" name prefix, so a routeName given to
        /// one version yields the same full name as in the other.
        /// </summary>
        internal static IEndpointRouteBuilder MapCloudApiRouteV2(
            this IEndpointRouteBuilder endpoints,
            string routeName,
            string template,
            string controller,
            string action)
        {
            endpoints.MapAreaControllerRoute(
                name: $"{CLOUDAPI_AREA}-{routeName}",
                areaName: CLOUDAPI_AREA,
                pattern: $"{CLOUDAPI_V2_ROOT}/{template}",
                defaults: new { controller = controller, action = action });

            return endpoints;
        }

        internal static IEndpointRouteBuilder MapCloudApiRoute(
            this IEndpointRouteBuilder endpoints,
            string routeName,
            string template,
            string controller,
            string action)
        {
            endpoints.MapAreaControllerRoute(
                name: $"{CLOUDAPI_AREA}-{routeName}",
                areaName: CLOUDAPI_AREA,
                pattern: $"{CLOUDAPI_V1_ROOT}/{template}",
                defaults: new { controller = controller, action = action });

            return endpoints;
        }

        internal static void MapAdminAreaRoute(
            this IEndpointRouteBuilder routes,
            string areaName,
            string routeName,
            string template,
            string controller,
            string action)
        {
            // For example, area "Monitor" with template "performance" gives "monitor/performance",
            // and an empty or null template gives just "monitor", mapping the area root.
            string currentTemplateLowerFormat = areaName.ToLowerInvariant();
            string routeTemplate = string.IsNullOrEmpty(template)
                ? currentTemplateLowerFormat : currentTemplateLowerFormat + "/" + template;
            MapPrefixAreaRoute(routes, areaName, routeName, routeTemplate, controller, action);
        }

        private static void MapPrefixAreaRoute(
            this IEndpointRouteBuilder routes,
            string areaName,
            string routeName,
            string template,
            string controller,
            string action)
        {
            // The name is the lowercased area, a dash and routeName, such as "devops-default", so
            // short names like "default" can repeat across areas; the area name itself is passed
            // unchanged.
            routes.MapAreaControllerRoute(
                areaName.ToLowerInvariant() + "-" + routeName,
                areaName,
                template,
                new { controller = controller, action = action });
        }

        internal static void MapAdminRoute(
            this IEndpointRouteBuilder routes,
            string routeName,
            string template,
            string controller,
            string action)
        {
            // With no area and no prefix, the name and pattern are used as given, so names passed
            // here must differ from each other on their own.
            routes.MapControllerRoute(
                name: routeName,
                pattern: template,
                defaults: new { controller = controller, action = action }
            );
        }
    }
}
