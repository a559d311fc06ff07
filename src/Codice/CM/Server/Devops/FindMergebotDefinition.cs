/*
 * Returns the first definition in list order whose name matches the mergebot name under ordinal
 * case-insensitive comparison, or null when none does.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindMergebotDefinition
    {
        public static PlugDefinition Find(
            string mergebot,
            List<PlugDefinition> definitions)
        {
            foreach (PlugDefinition definition in definitions)
            {
                if (definition.Name.Equals(
                        mergebot,
                        StringComparison.OrdinalIgnoreCase))
                    return definition;
            }
            // An empty list also ends here with null.
            return null;
        }
    }
}
