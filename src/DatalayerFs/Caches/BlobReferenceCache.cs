/*
 * Provides per-repository int-to-int caches stored in CachesContainer under BlobReference. Each is
 * built on first request with a loader picked by server mode. Every GetRepositoryCache call also
 * runs UpdateContentIfNeeded before returning the cache.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class BlobReferenceCache
    {
        readonly Func<uint, RepId, ThreadSafeCache<int, int>> mBuildCache;
        readonly CachesContainer mCachesContainer;

        private BlobReferenceCache(
            Func<uint, RepId, ThreadSafeCache<int, int>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static BlobReferenceCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new BlobReferenceCache(
                buildCache: delegate (uint orgId, RepId repId)
                {
                    return ThreadSafeCache<int, int>.Build(
                        GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer));
                },
                cachesContainer: cachesContainer);
        }

        internal ThreadSafeCache<int, int> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, int> cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.BlobReference, mBuildCache);

            cache.UpdateContentIfNeeded();

            return cache;
        }

        static ThreadSafeCache<int, int>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            // Multi-instance: the blob references file lookup is deferred in a lambda for
            // CacheUpdateLoader, with BlobReferenceUpdateLoader applying its content.
            if (bIsMultiInstanceServer)
            {
                return new CacheUpdateLoader<int, int>(
                    () => storageFiles.TryGetRepositoryBlobReferencesFile(orgId, repId),
                    new BlobReferenceUpdateLoader());
            }

            // Single-instance: the cache is initialized for this org and repository through
            // BlobReferenceInitializationLoader over storageFiles.
            return new RepositoryCacheInitializationLoader<int, int>(
                orgId, repId, new BlobReferenceInitializationLoader(storageFiles));
        }
    }
}
