/*
 * Serves one bidirectional string-to-uint cache per repository from the ItemName slot of
 * CachesContainer. The factory chosen at construction builds it with no loader, or with a loader
 * chosen by the multi-instance flag. GetRepositoryCache builds it on first use and calls
 * UpdateContentIfNeeded on each request.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class ItemNameCache
    {
        readonly Func<uint, RepId, ThreadSafeBidirectionalCache<string, uint>> mBuildCache;
        readonly CachesContainer mCachesContainer;

        /// <summary>
        /// Private, so instances come only from BuildWithoutLoader and Build.
        /// </summary>
        ItemNameCache(
            Func<uint, RepId, ThreadSafeBidirectionalCache<string, uint>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static ItemNameCache BuildWithoutLoader(CachesContainer cachesContainer)
        {
            return new ItemNameCache(
                (orgId, repId) =>
                    ThreadSafeBidirectionalCache<string, uint>.Build(null),
                cachesContainer);
        }

        public static ItemNameCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new ItemNameCache(
                (orgId, repId) =>
                    ThreadSafeBidirectionalCache<string, uint>.Build(
                        GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        /// <summary>
        /// Building happens under the container lock inside CachesContainer; the refresh runs
        /// afterwards, outside that lock.
        /// </summary>
        public ThreadSafeBidirectionalCache<string, uint> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeBidirectionalCache<string, uint> cache = mCachesContainer.GetRepositoryCache(
                orgId,
                repId,
                CachesContainer.RepositoryCache.ItemName,
                mBuildCache);

            cache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// For multi-instance servers the item name file is looked up once, when the loader is
        /// built, which happens when the slot is first filled for a repository; otherwise an
        /// initialization loader wraps ItemNameLoader.
        /// </summary>
        static ThreadSafeBidirectionalCache<string, uint>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                return new ItemNameUpdateLoader(
                    storageFiles.GetRepositoryItemNameFile(orgId, repId));
            }
            else
            {
                return new RepositoryBidirectionalCacheInitializationLoader<string, uint>(
                    orgId,
                    repId,
                    new ItemNameLoader(storageFiles));
            }
        }
    }
}
