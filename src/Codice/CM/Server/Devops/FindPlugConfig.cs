/*
 * Returns the earliest plug config whose name matches ignoring case, so with duplicate names the
 * first wins; null means no match.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindPlugConfig
    {
        public static PlugConfig Find(string name, List<PlugConfig> plugs)
        {
            foreach (PlugConfig plug in plugs)
            {
                if (plug.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return plug;
            }
            return null;
        }
    }
}
