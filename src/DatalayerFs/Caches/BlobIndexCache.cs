/*
 * Provides per-repository caches mapping DataRequest to long, stored in CachesContainer under
 * BlobIndex. Each cache is created on first request with a loader picked by server mode.
 * GetRepositoryCache builds the cache if needed and refreshes its content.
 * GetRepositoryCacheToUpdate only returns a cache already held, without building or refreshing it.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class BlobIndexCache
    {
        readonly Func<uint, RepId, ThreadSafeCache<DataRequest, long>> mBuildCache;
        readonly CachesContainer mCachesContainer;

        private BlobIndexCache(
            Func<uint, RepId, ThreadSafeCache<DataRequest, long>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static BlobIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new BlobIndexCache(
                buildCache: delegate (uint orgId, RepId repId)
                {
                    // Keys are compared with DataRequestEqualityComparer rather than DataRequest's
                    // default equality.
                    return ThreadSafeCache<DataRequest, long>.BuildWithComparer(
                        GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer),
                        DataRequestEqualityComparer.Comparer);
                },
                cachesContainer: cachesContainer);
        }

        internal ThreadSafeCache<DataRequest, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<DataRequest, long> cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.BlobIndex, mBuildCache);

            cache.UpdateContentIfNeeded();

            return cache;
        }

        /// <summary>
        /// Returns null when the repository has no stored cache, so callers must handle null and no
        /// cache is created just to apply an update.
        /// </summary>
        internal ThreadSafeCache<DataRequest, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            if (mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.BlobIndex, out ThreadSafeCache<DataRequest, long> cache))
                return cache;

            return null;
        }

        static ThreadSafeCache<DataRequest, long>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            // Multi-instance: the blob index file lookup is wrapped in a lambda and left to
            // CacheUpdateLoader, not done when the loader is built.
            if (bIsMultiInstanceServer)
            {
                return new CacheUpdateLoader<DataRequest, long>(
                    () => storageFiles.TryGetRepositoryBlobIndexFile(orgId, repId),
                    new BlobIndexUpdateLoader());
            }

            // Single-instance: the cache is initialized for this org and repository through
            // BlobIndexInitializationLoader over storageFiles.
            return new RepositoryCacheInitializationLoader<DataRequest, long>(
                orgId, repId, new BlobIndexInitializationLoader(storageFiles));
        }
    }
}
