/*
 * Adapts a per-repository IUpdateCache to the thread-safe cache's loader contract so that the
 * dictionary is filled exactly once. The first call clears the cache, has IUpdateCache fill it for
 * the stored organization and repository ids, and sets a flag; every later call returns false.
 */
using System.Collections.Generic;

namespace DatalayerFs.Caches.Loaders
{
    internal class RepositoryCacheInitializationLoader<T1, T2> :
        ThreadSafeCache<T1, T2>.ILoader
    {
        internal interface IUpdateCache
        {
            void Update(uint orgId,
                        Codice.CM.Common.RepId repId,
                        Dictionary<T1, T2> cache);
        }

        internal RepositoryCacheInitializationLoader(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IUpdateCache updateCache)
        {
            mOrgId = orgId;
            mRepId = repId;
            mUpdateCache = updateCache;
        }

        bool ThreadSafeCache<T1, T2>.ILoader.UpdateContentIfNeeded(
            Dictionary<T1, T2> cache)
        {
            if (mbIsInitialized)
                return false;

            // Clearing first means the filler always starts from an empty dictionary.
            cache.Clear();

            mUpdateCache.Update(mOrgId, mRepId, cache);

            // The flag is set only after Update returns, so a call that throws is retried by the
            // next call.
            mbIsInitialized = true;
            return true;
        }

        readonly uint mOrgId;
        readonly Codice.CM.Common.RepId mRepId;
        readonly IUpdateCache mUpdateCache;

        bool mbIsInitialized = false;
    }
}
