/*
 * Serves one bidirectional string-to-uint cache per organization from the PurgeExtension slot of
 * the organization containers in CachesContainer. Unlike the repository caches, it offers only a
 * loader-backed factory. The cache is built on first use and calls UpdateContentIfNeeded on every
 * request.
 */
using System;

using Codice.Utils;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class PurgeExtensionCache
    {
        readonly Func<uint, ThreadSafeBidirectionalCache<string, uint>> mBuildCache;
        readonly CachesContainer mCachesContainer;

        PurgeExtensionCache(
            Func<uint, ThreadSafeBidirectionalCache<string, uint>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        /// <summary>
        /// The factory runs at most once per organization while the slot stays filled, and it runs
        /// again after ClearOrganizationCache or any removal of the organization container.
        /// </summary>
        public static PurgeExtensionCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new PurgeExtensionCache(
                (orgId) =>
                    ThreadSafeBidirectionalCache<string, uint>.Build(
                        GetCacheLoader(
                            orgId,
                            storageFiles,
                            bIsMultiInstanceServer)),
                cachesContainer);
        }

        public ThreadSafeBidirectionalCache<string, uint> GetOrganizationCache(uint orgId)
        {
            ThreadSafeBidirectionalCache<string, uint> cache =
                mCachesContainer.GetOrganizationCache(
                    orgId,
                    CachesContainer.OrganizationCache.PurgeExtension,
                    mBuildCache);

            cache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Multi-instance servers read the purge extensions file fixed when the loader is built;
        /// otherwise an initialization loader keyed only by orgId wraps PurgeExtensionLoader.
        /// </summary>
        static ThreadSafeBidirectionalCache<string, uint>.ILoader GetCacheLoader(
            uint orgId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                return new PurgeExtensionUpdateLoader(
                    storageFiles.GetPurgeExtensionsFile(orgId));
            }
            else
            {
                return new RepositoriesBidirectionalCacheInitializationLoader<string, uint>(
                    orgId,
                    new PurgeExtensionLoader(storageFiles));
            }
        }
    }
}
