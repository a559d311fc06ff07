/*
 * Sorts a set of changed paths into a product plan. It returns Devops when every path starts with
 * a Devops prefix, otherwise WebAdmin when every path starts with a WebAdmin prefix, otherwise
 * Plastic. Matching is an ordinal, case-insensitive prefix test. Devops is checked first, so paths
 * that satisfy both lists give Devops.
 */
using System.Collections.Generic;

namespace HalBot
{
    static class ProductPlan
    {
        internal static ProductPlanType GetPlan(List<string> involvedPaths)
        {
            if (ContainsOnlyRelatedChanges(FilterPaths.Devops, involvedPaths))
                return ProductPlanType.Devops;

            if (ContainsOnlyRelatedChanges(FilterPaths.WebAdmin, involvedPaths))
                return ProductPlanType.WebAdmin;

            return ProductPlanType.Plastic;
        }

        static bool ContainsOnlyRelatedChanges(
            string[] filterPaths,
            List<string> involvedServerPaths)
        {
            // A null or empty path list returns false for both lists, so GetPlan then returns
            // Plastic.
            if (involvedServerPaths == null || involvedServerPaths.Count == 0)
                return false;

            if (filterPaths == null || filterPaths.Length == 0)
                return false;

            foreach (string involvedPaths in involvedServerPaths)
            {
                if (!IsChangedPathInsideFilteredPath(involvedPaths, filterPaths))
                    return false;
            }

            return true;
        }

        static bool IsChangedPathInsideFilteredPath(
            string involvedPaths,
            string[] filterPaths)
        {
            foreach (string filterPath in filterPaths)
            {
                if (involvedPaths.StartsWith(
                    filterPath,
                    System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        static class FilterPaths
        {
            /// <summary>
            /// Some entries have no trailing slash and match any path that begins with that text.
            /// For example, ["/devops/a", "/03pnunit/b"] fails the Devops list but passes this one,
            /// giving WebAdmin.
            /// </summary>
            internal static readonly string[] WebAdmin = new string[]
            {
                "/01plastic/nunit/nunitserver/webadmin/",
                "/01plastic/src/server/webadmin-netcoreapp/",
                "/01plastic/src/server/webadmin-netframework/",
                "/02nervathirdparty",
                "/03pnunit",
                "/04licensetools",
                "/devops",
                "/taskdocumentation",
                "/01plastic/install/osc",
                "/01plastic/src/client/plugins/bamboo-plasticscm-plugin",
                "/01plastic/src/client/plugins/maven-plasticscm-plugin",
                "/01plastic/src/client/plugins/unity3D-4",
            };

            internal static readonly string[] Devops = new string[]
            {
                "/devops/",
                "/01plastic/bin/pnunit/performancetests/results/",
                "/01plastic/build/mapall.xml",
                "/01plastic/install/releasenotes/",
            };
        }
    }
}
