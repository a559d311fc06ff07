/*
 * Looks up a plug definition by name using ordinal case-insensitive comparison, returning the
 * first match in list order or null when none matches.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindPlugDefinition
    {
        public static PlugDefinition Find(
            string plug,
            List<PlugDefinition> definitions)
        {
            foreach (PlugDefinition definition in definitions)
            {
                if (definition.Name.Equals(plug, StringComparison.OrdinalIgnoreCase))
                    return definition;
            }
            return null;
        }
    }
}
