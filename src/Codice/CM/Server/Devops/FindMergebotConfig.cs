/*
 * Looks up a merge bot configuration by name, ignoring case. The first match in list order wins,
 * and null means none matched.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public static class FindMergebotConfig
    {
        public static MergebotConfig Find(string name, List<MergebotConfig> mergebots)
        {
            foreach (MergebotConfig mergebot in mergebots)
            {
                if (mergebot.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return mergebot;
            }

            return null;
        }
    }
}
