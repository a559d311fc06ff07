/*
 * Adapts a per-repository IUpdateCaches to the bidirectional cache's loader contract so that both
 * dictionaries are filled exactly once. The first UpdateContentIfNeeded call clears both caches,
 * has IUpdateCaches fill them for the stored organization and repository ids, and sets a flag.
 * Every later call returns false without reading anything.
 */
using System.Collections.Generic;

namespace DatalayerFs.Caches.Loaders
{
    internal class RepositoryBidirectionalCacheInitializationLoader<T1, T2> :
        ThreadSafeBidirectionalCache<T1, T2>.ILoader
    {
        internal interface IUpdateCaches
        {
            void Update(
                uint orgId,
                Codice.CM.Common.RepId repId,
                Dictionary<T1, T2> directCache,
                Dictionary<T2, T1> reverseCache);
        }

        internal RepositoryBidirectionalCacheInitializationLoader(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IUpdateCaches updateCaches)
        {
            mOrgId = orgId;
            mRepId = repId;
            mUpdateCaches = updateCaches;
        }

        bool ThreadSafeBidirectionalCache<T1, T2>.ILoader.UpdateContentIfNeeded(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache)
        {
            if (mbIsInitialized)
                return false;

            // Clearing both dictionaries first means the filler starts from empty maps.
            directCache.Clear();
            reverseCache.Clear();

            mUpdateCaches.Update(mOrgId, mRepId, directCache, reverseCache);

            // The flag is set only after Update returns, so a call that throws is retried by the
            // next call.
            mbIsInitialized = true;
            return true;
        }

        readonly uint mOrgId;
        readonly Codice.CM.Common.RepId mRepId;
        readonly IUpdateCaches mUpdateCaches;
        bool mbIsInitialized = false;
    }
}
