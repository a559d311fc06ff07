/*
 * Maps a list of SEIDs to their numeric ids within one repository of the organization given at
 * construction. Each SEID is looked up in the shared SeidCache.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;

namespace DatalayerFs.DataQueries.Replication
{
    internal class FsSeidIdResolver : ISeidIdResolver
    {
        public FsSeidIdResolver(
            uint orgId,
            SeidCache seidCache)
        {
            mOrgId = orgId;
            mSeidCache = seidCache;
        }

        List<long> ISeidIdResolver.ResolveSeidIds(
            RepId repId,
            List<SEID> seids)
        {
            List<long> seidIds = new List<long>(seids.Count);

            foreach (SEID seid in seids)
            {
                // Unknown SEIDs yield -1 instead of being dropped, so the output keeps the input's
                // count and order.
                if (!mSeidCache.TryGetRepositorySeidId(mOrgId, repId, seid, out int seidId))
                {
                    seidIds.Add(-1);
                    continue;
                }

                seidIds.Add(seidId);
            }

            return seidIds;
        }

        uint mOrgId;
        SeidCache mSeidCache;
    }
}
