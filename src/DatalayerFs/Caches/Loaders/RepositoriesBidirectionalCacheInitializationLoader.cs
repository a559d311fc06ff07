/*
 * Adapts an organization-wide IUpdateCaches to the bidirectional cache's loader contract so that
 * both dictionaries are filled exactly once. The first UpdateContentIfNeeded call clears both
 * caches, has IUpdateCaches fill them for the stored organization id, and sets a flag. Every later
 * call returns false without reading anything.
 */
using System.Collections.Generic;

namespace DatalayerFs.Caches.Loaders
{
    internal class RepositoriesBidirectionalCacheInitializationLoader<T1, T2> :
        ThreadSafeBidirectionalCache<T1, T2>.ILoader
    {
        internal interface IUpdateCaches
        {
            void Update(
                uint orgId,
                Dictionary<T1, T2> directCache,
                Dictionary<T2, T1> reverseCache);
        }

        internal RepositoriesBidirectionalCacheInitializationLoader(
            uint orgId,
            IUpdateCaches updateCaches)
        {
            mOrgId = orgId;
            mUpdateCaches = updateCaches;
        }

        bool ThreadSafeBidirectionalCache<T1, T2>.ILoader.UpdateContentIfNeeded(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache)
        {
            // Once the caches are initialized this loader never reloads them, so a false result
            // means nothing changed.
            if (mbIsInitialized)
                return false;

            // Clearing first means the IUpdateCaches implementation starts from two empty
            // dictionaries.
            directCache.Clear();
            reverseCache.Clear();

            mUpdateCaches.Update(mOrgId, directCache, reverseCache);

            // The flag is set only after Update returns, so a call that throws is retried by the
            // next call.
            mbIsInitialized = true;
            return true;
        }

        readonly uint mOrgId;
        readonly IUpdateCaches mUpdateCaches;

        bool mbIsInitialized = false;
    }
}
