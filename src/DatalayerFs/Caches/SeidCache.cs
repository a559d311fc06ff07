/*
 * Resolves SEIDs to small integer ids and back with bidirectional caches at two levels: one per
 * organization, read through the Repositories methods, and one per repository. Build picks the
 * loaders by mode. Multi-instance servers get SeidUpdateLoader instances over the SEID files;
 * otherwise initialization loaders share one SeidLoader. Lookups go through GetRepositoriesCache
 * or GetRepositoryCache, which create the cache through CachesContainer if needed and call
 * UpdateContentIfNeeded on every call. Set methods only write into caches that already exist and
 * never create one. The Initialize methods install caches filled from rows the caller has already
 * read.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    internal class SeidCache
    {
        /// <summary>
        /// The two factories are used only when CachesContainer has no cache of the requested kind
        /// yet.
        /// </summary>
        SeidCache(Func<uint, ThreadSafeBidirectionalCache<int, SEID>> buildRepositoriesCache,
            Func<uint, RepId, ThreadSafeBidirectionalCache<int, SEID>> buildRepositoryCache,
            CachesContainer cachesContainer,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            mBuildRepositoriesCache = buildRepositoriesCache;
            mBuildRepositoryCache = buildRepositoryCache;
            mCachesContainer = cachesContainer;
            mStorageFiles = storageFiles;
            mbIsMultInstanceServer = bIsMultiInstanceServer;
        }

        /// <summary>
        /// In multi-instance mode each new cache gets its own SeidUpdateLoader, bound to the
        /// organization-wide or the repository SEID file.
        /// </summary>
        public static SeidCache Build(StorageFiles storageFiles, CachesContainer cachesContainer, bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new SeidCache(
                    (orgId) =>
                        ThreadSafeBidirectionalCache<int, SEID>.Build(
                            new SeidUpdateLoader(storageFiles.GetRepositoriesSeidFile(orgId))),
                    (orgId, repId) =>
                        ThreadSafeBidirectionalCache<int, SEID>.Build(
                            new SeidUpdateLoader(storageFiles.GetRepositorySeidFile(orgId, repId))),
                    cachesContainer,
                    storageFiles,
                    bIsMultiInstanceServer);

            // One SeidLoader is shared by every cache this instance builds in single-instance
            // mode.
            SeidLoader seidLoader = new SeidLoader(storageFiles);

            return new SeidCache(
                orgId =>
                    ThreadSafeBidirectionalCache<int, SEID>.Build(
                        new RepositoriesBidirectionalCacheInitializationLoader<int, SEID>
                            (orgId, seidLoader)),
                (orgId, repId) =>
                    ThreadSafeBidirectionalCache<int, SEID>.Build(
                        new RepositoryBidirectionalCacheInitializationLoader<int, SEID>
                            (orgId, repId, seidLoader)),
                cachesContainer,
                storageFiles,
                bIsMultiInstanceServer);
        }

        /// <summary>
        /// The reverse map answers SEID-to-id queries. A miss returns false.
        /// </summary>
        internal bool TryGetRepositorySeidId(uint orgId, RepId repId, SEID seid, out int seidId)
        {
            return GetRepositoryCache(orgId, repId).TryGetReverse(seid, out seidId);
        }

        internal bool ExistsRepositorySeid(uint orgId, RepId repId, SEID seid)
        {
            return GetRepositoryCache(orgId, repId).ContainsReverseKey(seid);
        }

        internal IEnumerable<SEID> GetAllSeidsForRepository(uint orgId, RepId repId)
        {
            return GetRepositoryCache(orgId, repId).GetAllDirectValues();
        }

        /// <summary>
        /// In multi-instance mode an already built cache is checked first, without a refresh. For
        /// example, id 7 already present is returned without touching the file. Only on a miss does
        /// the usual path create or refresh the cache and look again. Returns null if the id is
        /// still unknown.
        /// </summary>
        internal SEID GetRepositorySeid(uint orgId, RepId repId, int seidId)
        {
            SEID seid;

            if (mbIsMultInstanceServer && TryGetRepositorySeidIfAlreadyCached(
                orgId, repId, seidId, out seid))
                return seid;

            if (GetRepositoryCache(orgId, repId).TryGetDirect(seidId, out seid))
                return seid;

            return null;
        }

        /// <summary>
        /// Does nothing if the repository cache was never built. A later load is then expected to
        /// read the value from storage.
        /// </summary>
        internal void SetRepositorySeid(uint orgId, RepId repId, int seidId, SEID seid)
        {
            ThreadSafeBidirectionalCache<int, SEID> seidCache;
            if (!mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, out seidCache))
                return;

            seidCache.Set(seidId, seid);
        }

        internal bool TryRepositoriesGetSeidId(uint orgId, SEID seid, out int seidId)
        {
            return GetRepositoriesCache(orgId).TryGetReverse(seid, out seidId);
        }

        internal List<SEID> GetAllSeidsForRepositories(uint orgId)
        {
            return GetRepositoriesCache(orgId).GetAllDirectValues();
        }

        internal SEID GetRepositoriesSeid(uint orgId, int seidId)
        {
            SEID seid;
            if (GetRepositoriesCache(orgId).TryGetDirect(seidId, out seid))
                return seid;

            return null;
        }

        internal void SetRepositoriesSeid(uint orgId, int seidId, SEID seid)
        {
            ThreadSafeBidirectionalCache<int, SEID> seidCache;
            if (!mCachesContainer.TryGetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Seid, out seidCache))
                return;

            seidCache.Set(seidId, seid);
        }

        /// <summary>
        /// Every call refreshes through the loader, so each lookup built on this may trigger a file
        /// read.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> GetRepositoriesCache(uint orgId)
        {
            ThreadSafeBidirectionalCache<int, SEID> cache = mCachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Seid, mBuildRepositoriesCache);
            cache.UpdateContentIfNeeded();
            return cache;
        }

        internal ThreadSafeBidirectionalCache<int, SEID> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeBidirectionalCache<int, SEID> cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, mBuildRepositoryCache);
            cache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Drops the repository's SEID cache from the container, so the next access builds a new
        /// one through the factory.
        /// </summary>
        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            mCachesContainer.ClearRepositoryCache(orgId, repId, CachesContainer.RepositoryCache.Seid);
        }

        internal void ClearRepositoriesCache(uint orgId)
        {
            mCachesContainer.ClearOrganizationCache(orgId, CachesContainer.OrganizationCache.Seid);
        }

        /// <summary>
        /// Both dictionaries are sized to the row count and filled by FillSeidIdCaches.AddSeids
        /// before the cache is built. In single-instance mode the cache has no loader, so later
        /// UpdateContentIfNeeded calls return false.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> InitializeRepositoriesSeidsCache(
            uint orgId, List<SeidRow> seidRows, long readOffset, DateTime readTime)
        {
            Dictionary<int, SEID> cache = new Dictionary<int, SEID>(seidRows.Count);
            Dictionary<SEID, int> reverseCache = new Dictionary<SEID, int>(seidRows.Count);
            FillSeidIdCaches.AddSeids(seidRows, cache, reverseCache);

            ThreadSafeBidirectionalCache<int, SEID> seidCache;
            if (!mbIsMultInstanceServer)
            {
                seidCache = ThreadSafeBidirectionalCache<int, SEID>.BuildWithContent(
                    cache,
                    reverseCache,
                    null);
            }
            else
            {
                // The loader is given the offset and time at which the caller's read ended,
                // through SetAlreadyReadContent.
                SeidUpdateLoader seidUpdateLoader = new SeidUpdateLoader(mStorageFiles.GetRepositoriesSeidFile(orgId));
                seidUpdateLoader.SetAlreadyReadContent(readOffset, readTime);

                seidCache = ThreadSafeBidirectionalCache<int, SEID>.BuildWithContent(
                    cache,
                    reverseCache,
                    seidUpdateLoader);
            }

            // This stores the new cache in the container under the organization's Seid slot.
            mCachesContainer.SetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Seid, seidCache);

            return seidCache;
        }

        /// <summary>
        /// Same steps as InitializeRepositoriesSeidsCache, but over the repository's SEID file and
        /// the repository slot of the container.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> InitializeRepositorySeidsCache(
            uint orgId, RepId repId, List<SeidRow> seidRows, long readOffset, DateTime readTime)
        {
            Dictionary<int, SEID> cache = new Dictionary<int, SEID>(seidRows.Count);
            Dictionary<SEID, int> reverseCache = new Dictionary<SEID, int>(seidRows.Count);
            FillSeidIdCaches.AddSeids(seidRows, cache, reverseCache);

            ThreadSafeBidirectionalCache<int, SEID> seidCache;
            if (!mbIsMultInstanceServer)
            {
                seidCache = ThreadSafeBidirectionalCache<int, SEID>.BuildWithContent(
                    cache,
                    reverseCache,
                    null);
            }
            else
            {
                SeidUpdateLoader seidUpdateLoader = new SeidUpdateLoader(mStorageFiles.GetRepositorySeidFile(orgId, repId));
                seidUpdateLoader.SetAlreadyReadContent(readOffset, readTime);

                seidCache = ThreadSafeBidirectionalCache<int, SEID>.BuildWithContent(
                    cache,
                    reverseCache,
                    seidUpdateLoader);
            }

            mCachesContainer.SetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, seidCache);

            return seidCache;
        }

        /// <summary>
        /// Looks only at a cache that already exists and never creates or refreshes one. A missing
        /// cache gives null and false.
        /// </summary>
        bool TryGetRepositorySeidIfAlreadyCached(uint orgId, RepId repId, int seidId, out SEID result)
        {
            ThreadSafeBidirectionalCache<int, SEID> seidCache;
            if (!mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, out seidCache))
            {
                result = null;
                return false;
            }

            return seidCache.TryGetDirect(seidId, out result);
        }

        readonly Func<uint, RepId, ThreadSafeBidirectionalCache<int, SEID>> mBuildRepositoryCache;
        readonly Func<uint, ThreadSafeBidirectionalCache<int, SEID>> mBuildRepositoriesCache;
        readonly CachesContainer mCachesContainer;
        readonly StorageFiles mStorageFiles;
        readonly bool mbIsMultInstanceServer;
    }
}
