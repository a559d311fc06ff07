/*
 * Builds a path Filter from rule lines read out of a tree. A loader interface lets callers choose
 * where the lines come from, and LoadFilterRules provides a version that calls
 * RulesLoader.LoadRulesFromTree.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class BuildFilter
    {
        /// <summary>
        /// A source of rule lines, read from a named rules file within a tree.
        /// </summary>
        public interface ILoadFilterRules
        {
            List<string> FromTree(
                uint orgId,
                RepId repId,
                TreeNode tree,
                string rulesFileName,
                StringComparison nameComparison,
                SEID user);
        }

        /// <summary>
        /// A null loader, or a loader that returns null, gives an empty filter that still has the
        /// chosen case mode.
        /// </summary>
        internal static Filter ForRules(
            ILoadFilterRules loadFilterRules,
            uint orgId,
            RepId repId,
            TreeNode tree,
            string rulesFileName,
            StringComparison nameComparison,
            bool bIgnoreCase,
            SEID user)
        {
            List<string> rulesLines = loadFilterRules?.FromTree(
                orgId, repId, tree, rulesFileName, nameComparison, user);

            // Ignore-case mode uses OrdinalIgnoreCase for both the comparer and the comparison and
            // sets the flag to true. Otherwise Ordinal is used and the flag is false.
            Filter filter = bIgnoreCase
                ? new Filter(StringComparer.OrdinalIgnoreCase, StringComparison.OrdinalIgnoreCase, true)
                : new Filter(StringComparer.Ordinal, StringComparison.Ordinal, false);

            if (rulesLines == null)
                return filter;

            // Rules are added in the order the loader returned them.
            foreach (string rule in rulesLines)
                filter.AddRule(rule);

            return filter;
        }
    }

    /// <summary>
    /// Default loader that passes every argument straight to RulesLoader.
    /// </summary>
    class LoadFilterRules : BuildFilter.ILoadFilterRules
    {
        List<string> BuildFilter.ILoadFilterRules.FromTree(
            uint orgId,
            RepId repId,
            TreeNode tree,
            string rulesFileName,
            StringComparison nameComparison,
            SEID user)
        {
            return RulesLoader.LoadRulesFromTree(
                orgId, repId, tree, rulesFileName, nameComparison, user);
        }
    }
}
