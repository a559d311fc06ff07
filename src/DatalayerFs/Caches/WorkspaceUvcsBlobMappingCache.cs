/*
 * Provides per-repository caches mapping int ids to UvcsBlob values, kept in CachesContainer under
 * the WorkspaceUvcsBlobMapping slot. The factory from Build picks a loader. Multi-instance servers
 * get a CacheUpdateLoader that reads the mappings file through
 * WorkspaceUvcsBlobMappingUpdateLoader. Other servers get a one-shot repository initialization
 * loader. Readers go through GetRepositoryCache, which refreshes before returning; writers use
 * GetRepositoryCacheToUpdate, which neither creates nor refreshes.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class WorkspaceUvcsBlobMappingCache
    {
        WorkspaceUvcsBlobMappingCache(
            Func<uint, RepId, ThreadSafeCache<int, UvcsBlob>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static WorkspaceUvcsBlobMappingCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new WorkspaceUvcsBlobMappingCache(
                delegate (uint orgId, RepId repId)
                {
                    // The loader is chosen for each org and repository when the container asks for
                    // a new cache.
                    return ThreadSafeCache<int, UvcsBlob>.Build(
                        GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer));
                },
                cachesContainer);
        }

        internal ThreadSafeCache<int, UvcsBlob> GetRepositoryCache(
            uint orgId, RepId repId)
        {
            ThreadSafeCache<int, UvcsBlob> cache =
                mCachesContainer.
                    GetRepositoryCache<ThreadSafeCache<int, UvcsBlob>>(
                        orgId, repId,
                        CachesContainer.RepositoryCache.WorkspaceUvcsBlobMapping, mBuildCache);

            // Called on every read, so the returned cache has had the chance to reload according
            // to its loader before use.
            cache.UpdateContentIfNeeded();

            return cache;
        }

        internal ThreadSafeCache<int, UvcsBlob>
            GetRepositoryCacheToUpdate(
                uint orgId, RepId repId)
        {
            ThreadSafeCache<int, UvcsBlob> result;
            if (mCachesContainer.
                TryGetRepositoryCache<ThreadSafeCache<int, UvcsBlob>>(
                    orgId, repId, CachesContainer.RepositoryCache.WorkspaceUvcsBlobMapping, out result))
                return result;

            // Null means the cache was never created, so there is nothing to update.
            return null;
        }

        static ThreadSafeCache<int, UvcsBlob>.ILoader GetCacheLoader(
             uint orgId, RepId repId, StorageFiles storageFiles, bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                return new CacheUpdateLoader<int, UvcsBlob>(
                    () => storageFiles.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                    new WorkspaceUvcsBlobMappingUpdateLoader(
                        storageFiles.GetWorkspaceUvcsBlobTargetRepositoriesFile(orgId, repId)));
            }

            return new RepositoryCacheInitializationLoader<int, UvcsBlob>(
                orgId, repId,
                new WorkspaceUvcsBlobMappingInitializationLoader(storageFiles));
        }

        readonly Func<uint, RepId, ThreadSafeCache<int, UvcsBlob>> mBuildCache;
        readonly CachesContainer mCachesContainer;
    }
}
