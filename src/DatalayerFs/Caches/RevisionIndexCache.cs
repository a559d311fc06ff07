/*
 * Gives each repository a ThreadSafeCache from revision id to a long value, owned by
 * CachesContainer and created on demand through the stored factory. Build picks the loader for
 * that factory. In multi-instance mode a CacheUpdateLoader reads the repository's revisions index
 * file with IdOffsetIndexLoader; otherwise a RepositoryCacheInitializationLoader uses
 * RevisionIndexLoader. GetRepositoryCache refreshes the cache through its loader on each access.
 * GetRepositoryCacheToUpdate only returns a cache that already exists, without refreshing it.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    internal class RevisionIndexCache
    {
        private RevisionIndexCache(Func<uint, RepId, ThreadSafeCache<int, long>> buildCache, CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        /// <summary>
        /// The lambda captures storageFiles and the mode, so each repository cache built later gets
        /// its own loader for its orgId and repId.
        /// </summary>
        internal static RevisionIndexCache Build(StorageFiles storageFiles, CachesContainer cachesContainer, bool bIsMultiInstanceServer)
        {
            return new RevisionIndexCache(
                (orgId, repId) =>
                    ThreadSafeCache<int, long>.Build(GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        internal ThreadSafeCache<int, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.RevisionIndex, mBuildCache);
            cache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Returns null when the cache was never built, so callers updating entries do not force a
        /// load. No refresh is made here.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> cache;
            if (mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.RevisionIndex, out cache))
                return cache;

            return null;
        }

        /// <summary>
        /// The file getter is passed as a lambda, so the index file is fetched by the loader rather
        /// than when the loader is built.
        /// </summary>
        static ThreadSafeCache<int, long>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new CacheUpdateLoader<int, long>(
                    () => storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId), new IdOffsetIndexLoader());

            return new RepositoryCacheInitializationLoader<int, long>(
                orgId, repId, new RevisionIndexLoader(storageFiles));
        }

        readonly Func<uint, RepId, ThreadSafeCache<int, long>> mBuildCache;
        readonly CachesContainer mCachesContainer;
    }
}
