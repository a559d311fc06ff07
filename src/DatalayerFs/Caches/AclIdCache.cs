/*
 * Keeps ACL ids in int-to-int caches held by a CachesContainer. There is one cache per repository,
 * keyed by object id, and one per organization, keyed by trigger id; each also has a reserved key
 * for the repository or server ACL. Every read and write first fetches its cache through
 * GetRepositoryCache or GetRepositoriesCache. These build the cache on first use with the
 * delegates chosen in Build, then call UpdateContentIfNeeded. On a multi-instance server each
 * cache carries a reset control file under the share folder, and changes and clears call
 * NotifyReset on it. Otherwise the control file is null and only memory changes.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Caches.Loaders;

using CmServerShareFolder = Codice.CM.Server.ShareFolder;
using MultiInstanceResetControlFile = Codice.CM.Server.MultiInstanceResetControlFile;

namespace DatalayerFs.Caches
{
    internal class AclIdCache
    {
        /// <summary>
        /// Reserved key under which a repository cache stores the repository's own ACL id. It has
        /// the same value, -2, as REPOSITORIES_ACL_ID, but the two keys live in different caches:
        /// one per repository, the other per organization.
        /// </summary>
        const int REP_ACL_ID = -2;
        const int REPOSITORIES_ACL_ID = -2;

        /// <summary>
        /// Factories handed to CachesContainer, which calls them to create a cache for an org or
        /// repository; Build picks the variant from the server mode.
        /// </summary>
        readonly Func<uint, RepId, Cache> mBuildRepositoryCache;
        readonly Func<uint, Cache> mBuildRepositoriesCache;
        /// <summary>
        /// Null on a single-instance server. The Clear methods test it to decide whether a control
        /// file can still be built for a cache that is not in memory.
        /// </summary>
        readonly CmServerShareFolder mShareFolder;
        readonly CachesContainer mCachesContainer;

        private AclIdCache(
            Func<uint, RepId, Cache> buildRepositoryCache,
            Func<uint, Cache> buildRepositoriesCache,
            CmServerShareFolder shareFolder,
            CachesContainer cachesContainer)
        {
            mBuildRepositoryCache = buildRepositoryCache;
            mBuildRepositoriesCache = buildRepositoriesCache;
            mShareFolder = shareFolder;
            mCachesContainer = cachesContainer;
        }

        internal static AclIdCache Build(
            StorageFiles storageFiles,
            CmServerShareFolder shareFolder,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // On a single-instance server all built caches share one
            // ObjectAclIdInitializationLoader over storageFiles and get a null control file, so
            // the Update and Clear methods skip NotifyReset.
            if (!bIsMultiInstanceServer)
            {
                ObjectAclIdInitializationLoader standardLoader =
                    new ObjectAclIdInitializationLoader(storageFiles);

                return new AclIdCache(
                    buildRepositoryCache: delegate (
                        uint orgId,
                        RepId repId)
                    {
                        return new Cache(
                            ThreadSafeCache<int, int>.Build(
                                new RepositoryCacheInitializationLoader<int, int>(
                                    orgId, repId, standardLoader)),
                            null);
                    },
                    buildRepositoriesCache: delegate (uint orgId)
                    {
                        return new Cache(
                            ThreadSafeCache<int, int>.Build(
                                new RepositoriesCacheInitializationLoader<int, int>(
                                    orgId, standardLoader)),
                            null);
                    },
                    shareFolder: null,
                    cachesContainer: cachesContainer);
            }

            // On a multi-instance server each cache builds its control file first and passes that
            // same instance both to ObjectAclIdUpdateLoader and to the Cache wrapper. The loader
            // and the NotifyReset calls therefore go through one object.
            return new AclIdCache(
                buildRepositoryCache: delegate (
                    uint orgId,
                    RepId repId)
                {
                    MultiInstanceResetControlFile controlFile =
                        BuildMultiInstanceControlFileForRep(orgId, repId, shareFolder);

                    ThreadSafeCache<int, int> cache =
                        ThreadSafeCache<int, int>.Build(
                            ObjectAclIdUpdateLoader.BuildForRepository(
                                orgId, repId, storageFiles, controlFile));

                    return new Cache(cache, controlFile);
                },
                buildRepositoriesCache: delegate (uint orgId)
                {
                    MultiInstanceResetControlFile controlFile =
                        BuildMultiInstanceControlFileForOrg(orgId, shareFolder);

                    ThreadSafeCache<int, int> cache =
                        ThreadSafeCache<int, int>.Build(
                            ObjectAclIdUpdateLoader.BuildForRepositories(
                                orgId, storageFiles, controlFile));

                    return new Cache(cache, controlFile);
                },
                shareFolder: shareFolder,
                cachesContainer: cachesContainer);
        }

        /// <summary>
        /// Returns -1 when the reserved repository key has no entry.
        /// </summary>
        internal int GetRepositoryAclId(uint orgId, RepId repId)
        {
            Cache cache = GetRepositoryCache(orgId, repId, mBuildRepositoryCache, mCachesContainer);

            if (cache.ThreadSafeCache.TryGet(REP_ACL_ID, out int value))
                return value;

            return -1;
        }

        /// <summary>
        /// Falls back to the repository ACL when the object has no entry of its own. For example,
        /// object 12 with no entry in a repository whose ACL is 7 yields 7; the result is -1 only
        /// if the repository entry is missing too.
        /// </summary>
        internal int GetRepositoryObjectAclId(uint orgId, RepId repId, int objId)
        {
            Cache cache = GetRepositoryCache(orgId, repId, mBuildRepositoryCache, mCachesContainer);

            if (cache.ThreadSafeCache.TryGet(objId, out int value))
                return value;

            return GetRepositoryAclId(orgId, repId);
        }

        internal int GetRepositoryServerAclId(uint orgId)
        {
            Cache cache = GetRepositoriesCache(orgId, mBuildRepositoriesCache, mCachesContainer);

            if (cache.ThreadSafeCache.TryGet(
                    REPOSITORIES_ACL_ID, out int value))
                return value;

            return -1;
        }

        /// <summary>
        /// Trigger ids share the organization cache with the reserved server key; a trigger without
        /// an entry gives -1.
        /// </summary>
        internal int GetTriggerAclId(uint orgId, int triggerId)
        {
            Cache cache = GetRepositoriesCache(orgId, mBuildRepositoriesCache, mCachesContainer);

            if (cache.ThreadSafeCache.TryGet(triggerId, out int value))
                return value;

            return -1;
        }

        /// <summary>
        /// The memory write comes first, then NotifyReset when a control file exists, which happens
        /// only in multi-instance mode.
        /// </summary>
        internal void UpdateRepositoryAclId(uint orgId, RepId repId, int aclId)
        {
            Cache cache = GetRepositoryCache(orgId, repId, mBuildRepositoryCache, mCachesContainer);

            cache.ThreadSafeCache.Set(REP_ACL_ID, aclId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void AddNewRepositoryObjectAclId(
            uint orgId,
            RepId repId,
            int objId,
            int aclId)
        {
            Cache cache = GetRepositoryCache(orgId, repId, mBuildRepositoryCache, mCachesContainer);

            cache.ThreadSafeCache.Set(objId, aclId);

            // Resets only when the new ACL differs from the repository ACL. A cache lacking this
            // object's entry already answers with the repository ACL through
            // GetRepositoryObjectAclId's fallback. Example: with repository ACL 7, adding an
            // object with ACL 7 sends no reset, while ACL 9 does.
            if (cache.ControlFile != null &&
                aclId != GetRepositoryAclId(orgId, repId))
                cache.ControlFile.NotifyReset();
        }

        internal void UpdateRepositoryObjectAclId(uint orgId, RepId repId, int objId, int aclId)
        {
            Cache cache = GetRepositoryCache(orgId, repId, mBuildRepositoryCache, mCachesContainer);

            cache.ThreadSafeCache.Set(objId, aclId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void UpdateRepositoryServerAclId(uint orgId, int aclId)
        {
            Cache cache = GetRepositoriesCache(orgId, mBuildRepositoriesCache, mCachesContainer);

            cache.ThreadSafeCache.Set(
                REPOSITORIES_ACL_ID, aclId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void UpdateTriggerAclId(uint orgId, int triggerId, int aclId)
        {
            Cache cache = GetRepositoriesCache(orgId, mBuildRepositoriesCache, mCachesContainer);

            cache.ThreadSafeCache.Set(triggerId, aclId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        /// <summary>
        /// After removal GetTriggerAclId returns -1 for this trigger until it is set again.
        /// </summary>
        internal void RemoveTriggerAclId(uint orgId, int triggerId)
        {
            Cache cache = GetRepositoriesCache(orgId, mBuildRepositoriesCache, mCachesContainer);

            cache.ThreadSafeCache.Remove(triggerId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        /// <summary>
        /// If the cache is not in memory there is nothing to drop locally. In multi-instance mode a
        /// control file is still built from the share folder and notified, so the reset is recorded
        /// anyway.
        /// </summary>
        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            if (!mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.AclId, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForRep(orgId, repId, mShareFolder).NotifyReset();

                return;
            }

            // When the cache is held, it is notified before being removed from the container.
            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.AclId);
        }

        /// <summary>
        /// Same flow as ClearRepositoryCache, applied to the organization-level cache.
        /// </summary>
        internal void ClearRepositoriesCache(uint orgId)
        {
            if (!mCachesContainer.TryGetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.AclId, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForOrg(orgId, mShareFolder).NotifyReset();

                return;
            }

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.AclId);
        }

        /// <summary>
        /// Clears only organization id uint.MinValue (0): all of its repository ACL caches and its
        /// organization ACL cache.
        /// </summary>
        internal void ClearAllForTesting()
        {
            mCachesContainer.ClearAllRepositoryCachesForOrganization(
                uint.MinValue, CachesContainer.RepositoryCache.AclId);

            mCachesContainer.ClearOrganizationCache(
                uint.MinValue, CachesContainer.OrganizationCache.AclId);
        }

        /// <summary>
        /// Both fetch helpers call UpdateContentIfNeeded on every access, so reads and writes run
        /// against content the loader has brought in.
        /// </summary>
        static Cache GetRepositoriesCache(
            uint orgId,
            Func<uint, Cache> buildCache,
            CachesContainer cachesContainer)
        {
            Cache cache = cachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.AclId, buildCache);

            cache.ThreadSafeCache.UpdateContentIfNeeded();

            return cache;
        }

        static Cache GetRepositoryCache(
            uint orgId,
            RepId repId,
            Func<uint, RepId, Cache> buildCache,
            CachesContainer cachesContainer)
        {
            Cache cache = cachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.AclId, buildCache);

            cache.ThreadSafeCache.UpdateContentIfNeeded();

            return cache;
        }

        /// <summary>
        /// Built with the same org, repository and "aclid" arguments that the cache factories use,
        /// so Clear on an unloaded cache targets the same control path.
        /// </summary>
        static MultiInstanceResetControlFile BuildMultiInstanceControlFileForOrg(
            uint orgId,
            CmServerShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForCache(orgId, "aclid"));
        }

        static MultiInstanceResetControlFile BuildMultiInstanceControlFileForRep(
            uint orgId,
            RepId repId,
            CmServerShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForRepCache(orgId, repId, "aclid"));
        }

        /// <summary>
        /// Pairs a cache with its control file; the control file is null on a single-instance
        /// server.
        /// </summary>
        class Cache
        {
            internal readonly ThreadSafeCache<int, int> ThreadSafeCache;
            internal readonly MultiInstanceResetControlFile ControlFile;

            internal Cache(
                ThreadSafeCache<int, int> cache,
                MultiInstanceResetControlFile controlFile)
            {
                ThreadSafeCache = cache;
                ControlFile = controlFile;
            }
        }
    }
}
