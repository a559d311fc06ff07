/*
 * Registers the Monitor area routes. The bare "monitor" URL opens the performance page, and each
 * of the three monitor pages gets an index route plus a "refresh" route that reaches that
 * controller's RefreshMonitor action.
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class MonitorRoutes
    {
        private const string AREA_NAME = "Monitor";

        internal static void Build(IEndpointRouteBuilder endpoints)
        {
            // Maps to the same action as "monitor/performance", so both URLs show the same page
            // under different route names.
            endpoints.MapAdminAreaRoute(AREA_NAME, "default", string.Empty, "Performance", "Index");
            BuildActiveMethodCallsRoutes(endpoints);
            BuildPerformanceRoutes(endpoints);
            BuildPerformanceCountersRoutes(endpoints);
        }

        /// <summary>
        /// For example, "active-method-calls/refresh" becomes the URL
        /// "monitor/active-method-calls/refresh" with the name
        /// "monitor-active-method-calls-refresh".
        /// </summary>
        private static void BuildActiveMethodCallsRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "active-method-calls-index", "active-method-calls", "ActiveMethodCalls", "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "active-method-calls-refresh", "active-method-calls/refresh", "ActiveMethodCalls", "RefreshMonitor");
        }

        private static void BuildPerformanceRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "performance-index", "performance", "Performance", "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "performance-refresh", "performance/refresh", "Performance", "RefreshMonitor");
        }

        private static void BuildPerformanceCountersRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "performance-counters-index", "performance-counters", "PerformanceCounters", "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "performance-counters-refresh", "performance-counters/refresh", "PerformanceCounters", "RefreshMonitor");
        }
    }
}
