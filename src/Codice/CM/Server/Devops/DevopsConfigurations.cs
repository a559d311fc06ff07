/*
 * Looks up entries by name in lists of plug definitions, plug configurations and mergebot
 * definitions, and checks an organization name against a comma-separated allow-list. Every name
 * comparison is ordinal and ignores case.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops {
    //Halbots
    public static class FindMergebotDefinition
    {
        public static PlugDefinition Find(
            string mergebot,
            List<PlugDefinition> definitions)
        {
            // Linear scan, so with duplicate names the earliest entry wins; null comes back when
            // nothing matches or the list is empty.
            foreach (PlugDefinition definition in definitions)
            {
                if (definition.Name.Equals(mergebot,
                        StringComparison.OrdinalIgnoreCase))
                    return definition;
            }

            return null;
        }
    }

    //Plug configuration
    public static class FindPlugConfig
    {
        public static PlugConfig Find(
            string name,
            List<PlugConfig> plugs)
        {
            // Same first-match rule as the mergebot lookup; null means no configuration with that
            // name was found.
            foreach (PlugConfig plugConfig in plugs)
            {
                if (plugConfig.Name.Equals(name,
                    StringComparison.OrdinalIgnoreCase))
                    return plugConfig;
            }

            return null;
        }
    }
    //Plug
    public static class FindPlugDefinition
    {
        public static PlugDefinition Find(
            string plug,
            List<PlugDefinition> definitions)
        {
            // Same lookup as for mergebots, over the same definition type.
            foreach (PlugDefinition plugDefinition in definitions)
            {
                if (plugDefinition.Name.Equals(plug,
                    StringComparison.OrdinalIgnoreCase))
                    return plugDefinition;
            }

            return null;
        }
    }

    // Allow-list lookup for the halbot `organizations` field. Tokens are
    // compared whole, so `foo` does not match `foobar`, and null or empty
    // inputs return `false`.
    internal static class HalbotOrganizationsAllowList
    {
        // Reserved value meaning that no organization is allowed.
        internal const string NO_ORGANIZATIONS_KEY = "@NO_ORGANIZATIONS@";

        internal static bool Contains(string allowedOrganizations, string orgName)
        {
            if (string.IsNullOrEmpty(allowedOrganizations) || string.IsNullOrEmpty(orgName))
                return false;

            // Example: "alpha, Beta" splits into "alpha" and " Beta"; after trimming, "beta"
            // matches the second token. Empty tokens from ",," never match, because orgName is
            // non-empty here.
            string[] tokens = allowedOrganizations.Split(',');
            foreach (string token in tokens)
            {
                if (string.Equals(token.Trim(), orgName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
