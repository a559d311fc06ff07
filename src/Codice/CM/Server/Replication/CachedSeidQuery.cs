/*
 * Caches the repository-level id of each SEID for one fixed organization and repository. Repeated
 * lookups of the same SEID reach the ISeidQuery backend only once per instance.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal class CachedSeidQuery
    {
        internal CachedSeidQuery(uint orgId, RepId repId, ISeidQuery seidQuery)
        {
            mOrgId = orgId;
            mRepId = repId;
            mSeidQuery = seidQuery;
        }

        internal long GetRepositorySeidId(SEID seid)
        {
            long result;
            if (mCache.TryGetValue(seid, out result))
            {
                return result;
            }

            result = mSeidQuery.GetRepositorySeidId(mOrgId, mRepId, seid);
            // Every result is cached, whatever value the query returned, so later calls never go
            // back to the backend for that SEID.
            mCache[seid] = result;

            return result;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly ISeidQuery mSeidQuery;

        readonly Dictionary<SEID, long> mCache = new Dictionary<SEID, long>();
    }
}
