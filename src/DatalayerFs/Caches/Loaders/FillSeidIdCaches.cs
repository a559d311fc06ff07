/*
 * Fills a pair of SEID dictionaries, id to SEID and SEID to id, from SEID rows, keeping both
 * directions in step for every row.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal static class FillSeidIdCaches
    {
        internal static void AddSeids(
            List<SeidRow> seidRows,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            foreach (SeidRow seidRow in seidRows)
            {
                AddSeid(seidRow, directCache, reverseCache);
            }
        }

        internal static void AddSeid(
            SeidRow seidRow,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            SEID seid = SeidRow.BuildSeid(seidRow);

            directCache[seidRow.Id] = seid;
            // Both maps use indexer assignment, so repeated ids or SEIDs keep the last row's
            // mapping instead of throwing.
            reverseCache[seid] = seidRow.Id;
        }
    }
}
