using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebAdmin
{
    /// <summary>
    /// Extension to retrieve the organization route value
    ///
    /// The purpose of this extension is to unify the way the differente parts of the
    /// application retrieve the route value from the HTTP Request, depending if the path
    /// uses orgName or organizationName.
    /// </summary>
    internal static class GetOrganizationNameFromRoute
    {
        /// <summary>
        /// Retrieve the organization/org route value defined by any of the portal configuration
        /// </summary>
        /// <param name="routeValues">Current HTTP Context route values</param>
        /// <param name="organizationName">The organization name mapped by orgName or organizationName, or empty if not found</param>
        /// <returns>True if it found the route value, otherwise false</returns>
        internal static bool TryGet(RouteValueDictionary routeValues, out string organizationName)
        {
            // A key that is present with a null or non-string value still counts as found, with an
            // empty name.
            if (TryGet(routeValues, out object organization))
            {
                organizationName = organization as string ?? string.Empty;
                return true;
            }
            // The out value is never null, so callers can pass it on without a check.
            organizationName = string.Empty;
            return false;
        }

        private static bool TryGet(RouteValueDictionary routeValues, out object organization)
        {
            // "orgName" wins when both keys exist. "organizationName" is only a fallback.
            if (routeValues.TryGetValue("orgName", out organization)) return true;
            return routeValues.TryGetValue("organizationName", out organization);
        }
    }
}
