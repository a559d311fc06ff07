/*
 * Serves one ThreadSafeCache<int, long> per repository from the ChildItemIndex slot of
 * CachesContainer, building it through a factory fixed when the instance is constructed.
 * BuildWithoutLoader's factory passes a null loader, while Build chooses a loader based on whether
 * the server runs as multiple instances. GetRepositoryCache builds on demand and then asks the
 * cache to refresh itself, whereas GetRepositoryCacheToUpdate only returns a cache that already
 * exists.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class ChildItemIndexCache
    {
        readonly Func<uint, RepId, ThreadSafeCache<int, long>> mBuildCache;
        readonly CachesContainer mCachesContainer;

        /// <summary>
        /// Private, so instances come only from the two static factories.
        /// </summary>
        ChildItemIndexCache(
            Func<uint, RepId, ThreadSafeCache<int, long>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static ChildItemIndexCache BuildWithoutLoader(
            CachesContainer cachesContainer)
        {
            return new ChildItemIndexCache(
                (orgId, repId) =>
                    ThreadSafeCache<int, long>.Build(null),
                cachesContainer);
        }

        public static ChildItemIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new ChildItemIndexCache(
                (orgId, repId) =>
                    ThreadSafeCache<int, long>.Build(
                        GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        /// <summary>
        /// The slot is built if missing, and UpdateContentIfNeeded then runs on every call, after
        /// CachesContainer has released the container lock.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> cache = mCachesContainer.GetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.ChildItemIndex,
                mBuildCache);

            cache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Returns null when the slot is empty and never builds or refreshes the cache, though the
        /// lookup still creates the container and refreshes its LastUse.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> cache;
            if (mCachesContainer.TryGetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.ChildItemIndex,
                out cache))
            {
                return cache;
            }
            
            return null;
        }

        /// <summary>
        /// Multi-instance servers get a CacheUpdateLoader whose file lookup is wrapped in a lambda
        /// rather than done here; otherwise the loader initializes the cache for the repository
        /// through ChildItemIndexLoader.
        /// </summary>
        static ThreadSafeCache<int, long>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                return new CacheUpdateLoader<int, long>(
                    () => { return storageFiles.TryGetRepositoryChildItemIndexFile(orgId, repId); },
                    new IdOffsetIndexLoader());
            }
            else
            {
                return new RepositoryCacheInitializationLoader<int, long>(
                    orgId,
                    repId,
                    new ChildItemIndexLoader(storageFiles));
            }
        }
    }
}
