/*
 * Helps views mark navigation entries as current. Each public extension compares a given area or
 * controller name, ignoring case, with the value in the current route data. It returns the CSS
 * class "active" on a match and an empty string otherwise. The private readers return an empty
 * string when the route holds no such value.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace WebAdmin.Helpers
{
    public static class LayoutHelpers
    {
        public static string ClassForArea(this ViewContext context, string areaName)
        {
            // With no area in the route both sides are empty, so passing an empty name yields
            // "active" on pages outside any area.
            if (areaName.Equals(
                GetCurrentAreaName(context), StringComparison.OrdinalIgnoreCase))
            {
                return "active";
            }

            return string.Empty;
        }

        public static string ClassForController(this ViewContext context, string controllerName)
        {
            if (controllerName.Equals(
                GetCurrentControllerName(context), StringComparison.OrdinalIgnoreCase))
            {
                return "active";
            }

            return string.Empty;
        }

        private static string GetCurrentAreaName(ViewContext context)
        {
            object currentArea;
            if (context.RouteData.Values.TryGetValue("area", out currentArea))
                return currentArea.ToString();
            return string.Empty;
        }

        private static string GetCurrentControllerName(ViewContext context)
        {
            object currentController;
            if (context.RouteData.Values.TryGetValue("controller", out currentController))
                return currentController.ToString();
            return string.Empty;
        }
    }
}
