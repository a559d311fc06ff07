/*
 * Keeps ACL objects keyed by integer ACL id in two scopes: one cache per organization and one per
 * organization plus repository, both held in and looked up through the CachesContainer. Build
 * chooses how each scope's cache is created. On a single-instance server, caches load through one
 * shared AclInitializationLoader and have no control file. On a multi-instance server, each cache
 * gets a reset control file under the share folder and an update loader bound to that file. Every
 * get or update first refreshes the cache through UpdateContentIfNeeded, and updates and clears
 * call NotifyReset on the control file when there is one.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    internal class AclCache
    {
        /// <summary>
        /// Pairs a cache with its control file; ControlFile is null for caches built on a
        /// single-instance server, which is why every NotifyReset call checks it first.
        /// </summary>
        class Cache
        {
            internal readonly ThreadSafeCache<int, Acl> ThreadSafeCache;
            internal readonly MultiInstanceResetControlFile ControlFile;

            internal Cache(
                ThreadSafeCache<int, Acl> cache,
                MultiInstanceResetControlFile controlFile)
            {
                ThreadSafeCache = cache;
                ControlFile = controlFile;
            }
        }

        /// <summary>
        /// Private; instances come from Build, which supplies the factories handed to the
        /// CachesContainer whenever a scope's cache is fetched.
        /// </summary>
        AclCache(
            Func<uint, RepId, Cache> buildRepositoryCache,
            Func<uint, Cache> buildRepositoriesCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer)
        {
            mBuildRepositoryCache = buildRepositoryCache;
            mBuildRepositoriesCache = buildRepositoriesCache;
            mShareFolder = shareFolder;
            mCachesContainer = cachesContainer;
        }

        internal static AclCache Build(
            StorageFiles storageFiles,
            SeidCache seidCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // On the single-instance path null is passed instead of shareFolder, so the clear
            // methods skip the control-file notification when no cache was built for the scope.
            if (!bIsMultiInstanceServer)
            {
                var standardLoader = new AclInitializationLoader(
                    storageFiles, seidCache);

                return new AclCache(
                    (orgId, repId) => new Cache(
                        ThreadSafeCache<int, Acl>.Build(
                            new RepositoryCacheInitializationLoader<int, Acl>(
                                orgId, repId, standardLoader)), null),
                    orgId => new Cache(
                        ThreadSafeCache<int, Acl>.Build(
                            new RepositoriesCacheInitializationLoader<int, Acl>(
                                orgId, standardLoader)), null),
                    null,
                    cachesContainer);
            }

            // The control file is built before the loader so that the loader and the returned
            // Cache share the same control-file instance.
            return new AclCache(
                (orgId, repId) =>
                    {
                        var controlFile =
                            BuildMultiInstanceControlFileForRep(
                                orgId, repId, shareFolder);
                        var cache = ThreadSafeCache<int, Acl>.Build(
                            AclUpdateLoader.BuildForRepository(
                                orgId, repId, storageFiles, seidCache, controlFile));
                        return new Cache(cache, controlFile);
                    },
                orgId =>
                    {
                        var controlFile =
                            BuildMultiInstanceControlFileForOrg(
                                orgId, shareFolder);
                        var cache = ThreadSafeCache<int, Acl>.Build(
                            AclUpdateLoader.BuildForRepositories(
                                orgId, storageFiles, seidCache, controlFile));
                        return new Cache(cache, controlFile);
                    },
                shareFolder,
                cachesContainer);
        }

        /// <summary>
        /// Returns null when the id is not present after the refresh done by GetRepositoriesCache.
        /// </summary>
        internal Acl GetRepositoriesAcl(uint orgId, int aclId)
        {
            Cache cache = GetRepositoriesCache(orgId);
            return cache.ThreadSafeCache.TryGet(aclId, out Acl result) ? result : null;
        }

        internal Acl GetRepositoryAcl(uint orgId, RepId repId, int aclId)
        {
            Cache cache = GetRepositoryCache(orgId, repId);
            return cache.ThreadSafeCache.TryGet(aclId, out Acl result) ? result : null;
        }

        /// <summary>
        /// Stores the ACL under its AclId cast to int, replacing any entry with that id, and then
        /// signals a reset through the control file when one exists.
        /// </summary>
        internal void UpdateRepositoriesAcl(uint orgId, Acl acl)
        {
            Cache cache = GetRepositoriesCache(orgId);
            cache.ThreadSafeCache.Set(
                (int)acl.AclId, acl);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void UpdateRepositoryAcl(uint orgId, RepId repId, Acl acl)
        {
            Cache cache = GetRepositoryCache(orgId, repId);
            cache.ThreadSafeCache.Set(
                (int)acl.AclId, acl);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        /// <summary>
        /// When the container holds no ACL cache for the organization, a multi-instance server
        /// still signals a reset through a newly built control file at the same path. Otherwise the
        /// reset is signalled before the container entry is dropped.
        /// </summary>
        internal void ClearRepositoriesCache(uint orgId)
        {
            if (!mCachesContainer.TryGetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.Acl, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForOrg(
                        orgId, mShareFolder).NotifyReset();
                return;
            }

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Acl);
        }

        /// <summary>
        /// Same flow as ClearRepositoriesCache, scoped to one repository's cache and control file.
        /// </summary>
        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            if (!mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.Acl, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForRep(
                        orgId, repId, mShareFolder).NotifyReset();
                return;
            }

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Acl);
        }

        /// <summary>
        /// Clears only organization 0: all of its repository ACL caches and its organization ACL
        /// cache.
        /// </summary>
        internal void ClearAllForTesting()
        {
            mCachesContainer.ClearAllRepositoryCachesForOrganization(
                0, CachesContainer.RepositoryCache.Acl);

            mCachesContainer.ClearOrganizationCache(
                0, CachesContainer.OrganizationCache.Acl);
        }

        /// <summary>
        /// Fetches or builds the repository cache through the container and refreshes it before
        /// returning, so callers never read it without the UpdateContentIfNeeded check.
        /// </summary>
        private Cache GetRepositoryCache(uint orgId, RepId repId)
        {
            Cache cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Acl, mBuildRepositoryCache);
            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        private Cache GetRepositoriesCache(uint orgId)
        {
            Cache cache = mCachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Acl, mBuildRepositoriesCache);
            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Both control-file paths come from the share folder with the cache name "acl"; each call
        /// constructs a new control-file object rather than reusing the one stored in a Cache.
        /// </summary>
        private static MultiInstanceResetControlFile BuildMultiInstanceControlFileForOrg(
            uint orgId, ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForCache(
                    orgId, "acl"));
        }

        private static MultiInstanceResetControlFile BuildMultiInstanceControlFileForRep(
            uint orgId, RepId repId, ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForRepCache(
                    orgId, repId, "acl"));
        }

        readonly Func<uint, RepId, Cache> mBuildRepositoryCache;
        readonly Func<uint, Cache> mBuildRepositoriesCache;
        readonly ShareFolder mShareFolder;
        readonly CachesContainer mCachesContainer;
    }
}
