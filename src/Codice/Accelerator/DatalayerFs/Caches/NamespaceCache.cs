/*
 * Maps namespace names to namespace ids separately for each organization, building an
 * organization's cache lazily through a factory chosen once in Build. In single-instance mode each
 * cache loads the namespaces file and names file once and is never reloaded. In multi-instance
 * mode each organization cache also owns a reset control file in the share folder: Set and
 * ClearOrganizationCache signal a reset through it, and the update loader reloads whenever that
 * file reports a reset is needed. Every lookup and write goes through GetOrganizationCache, which
 * asks the loader to refresh before the cache is used.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Accelerator.DatalayerFs.Serializers;
using Codice.CM.Server;

using DatalayerFs;
using DatalayerFs.Caches;

namespace Codice.Accelerator.DatalayerFs.Caches
{
    internal class NamespaceCache
    {
        /// <summary>
        /// Per-organization factory; ConcurrentDictionary.GetOrAdd may call it more than once for
        /// the same id under contention, keeping only one result.
        /// </summary>
        private readonly Func<uint, Cache> mBuildCache;
        /// <summary>
        /// When null, clearing an organization that has no cached entry signals no reset.
        /// </summary>
        private readonly ShareFolder mShareFolder;
        private readonly ConcurrentDictionary<uint, Cache> mOrgCaches = new ConcurrentDictionary<uint, Cache>();

        private NamespaceCache(Func<uint, Cache> buildCache, ShareFolder shareFolder)
        {
            mBuildCache = buildCache;
            mShareFolder = shareFolder;
        }

        internal static NamespaceCache Build(
            StorageFiles storageFiles,
            ShareFolder shareFolder,
            bool bIsMultiInstanceServer)
        {
            // Single-instance caches get no control file, so Set and ClearOrganizationCache only
            // touch local memory.
            if (!bIsMultiInstanceServer)
            {
                return new NamespaceCache(
                    orgId =>
                    {
                        return new Cache(
                            ThreadSafeCache<string, uint>.Build(
                                new NamespaceCacheLoader(
                                    storageFiles.GetNamespacesFile(orgId),
                                    storageFiles.GetNamespaceNamesFile(orgId))),
                            null);
                    },
                    shareFolder);
            }

            // MULTI!

            return new NamespaceCache(
                orgId =>
                {
                    // The same control file instance is given to both the loader and the Cache, so
                    // resets notified by Set are seen by the file the loader checks.
                    MultiInstanceResetControlFile resetControlFile =
                        BuildMultiInstanceControlFileForOrg(orgId, shareFolder);

                    return new Cache(
                        ThreadSafeCache<string, uint>.Build(
                            new NamespaceCacheUpdateLoader(
                                storageFiles.GetNamespacesFile(orgId),
                                storageFiles.GetNamespaceNamesFile(orgId),
                                resetControlFile)),
                        resetControlFile);
                },
                shareFolder);
        }

        /// <summary>
        /// The cache is refreshed before the lookup, so in multi-instance mode a pending reset is
        /// loaded from disk first.
        /// </summary>
        internal bool TryGetId(uint orgId, string name, out uint namespaceId)
        {
            Cache orgCache = GetOrganizationCache(orgId);

            return orgCache.ThreadSafeCache.TryGet(name, out namespaceId);
        }

        /// <summary>
        /// Updates the in-memory map directly, then signals a reset when a control file exists so
        /// reloads pick up the new name.
        /// </summary>
        internal void Set(uint orgId, string namespaceName, uint namespaceId)
        {
            Cache orgCache = GetOrganizationCache(orgId);
            orgCache.ThreadSafeCache.Set(namespaceName, namespaceId);

            if (orgCache.ControlFile != null)
                orgCache.ControlFile.NotifyReset();
        }

        /// <summary>
        /// Drops the organization's cache so the next access rebuilds and reloads it from the
        /// files.
        /// </summary>
        internal void ClearOrganizationCache(uint orgId)
        {
            Cache orgCache;
            if (!mOrgCaches.TryRemove(orgId, out orgCache))
            {
                // With no local cache there is no control file to reuse, so one is built for the
                // organization just to signal the reset.
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForOrg(orgId, mShareFolder).NotifyReset();

                return;
            }

            if (orgCache.ControlFile != null)
                orgCache.ControlFile.NotifyReset();
        }

        internal void ClearAllForTesting()
        {
            mOrgCaches.Clear();
        }

        /// <summary>
        /// Refresh runs on every access, not only when the cache is first created, which is what
        /// makes reset checks happen per call.
        /// </summary>
        private Cache GetOrganizationCache(uint orgId)
        {
            Cache orgCache = mOrgCaches.GetOrAdd(orgId, mBuildCache);

            orgCache.ThreadSafeCache.UpdateContentIfNeeded();

            return orgCache;
        }

        /// <summary>
        /// Control file path is keyed by organization id and the "namespace" cache kind.
        /// </summary>
        private static MultiInstanceResetControlFile BuildMultiInstanceControlFileForOrg(
            uint orgId,
            ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForCache(orgId, "namespace"));
        }

        /// <summary>
        /// Pairs an organization's map with its control file; ControlFile is null in
        /// single-instance mode.
        /// </summary>
        private class Cache
        {
            internal readonly ThreadSafeCache<string, uint> ThreadSafeCache;
            internal readonly MultiInstanceResetControlFile ControlFile;

            internal Cache(
                ThreadSafeCache<string, uint> cache,
                MultiInstanceResetControlFile controlFile)
            {
                ThreadSafeCache = cache;
                ControlFile = controlFile;
            }
        }
    }

    /// <summary>
    /// Loads the map on the first refresh and reports no change on every later call.
    /// </summary>
    internal class NamespaceCacheLoader : ThreadSafeCache<string, uint>.ILoader
    {
        internal NamespaceCacheLoader(IMemoryMappedStorageFile namespacesFile, LockedStorageFile namesFile)
        {
            mNamespacesFile = namespacesFile;
            mNamesFile = namesFile;
        }

        bool ThreadSafeCache<string, uint>.ILoader.UpdateContentIfNeeded(
            Dictionary<string, uint> cache)
        {
            if (mbIsInitialized)
                return false;

            // Clearing first discards anything placed by Set before the first load.
            cache.Clear();

            NamespaceCacheLoad.Load(mNamespacesFile, mNamesFile, cache);

            mbIsInitialized = true;

            return true;
        }

        private readonly IMemoryMappedStorageFile mNamespacesFile;
        private readonly LockedStorageFile mNamesFile;

        private bool mbIsInitialized;
    }

    /// <summary>
    /// Reloads on the first refresh and again whenever the control file reports a reset, then
    /// records the local reset time through it.
    /// </summary>
    internal class NamespaceCacheUpdateLoader : ThreadSafeCache<string, uint>.ILoader
    {
        internal NamespaceCacheUpdateLoader(
            IMemoryMappedStorageFile namespacesFile,
            LockedStorageFile namesFile,
            MultiInstanceResetControlFile resetControlFile)
        {
            mNamespacesFile = namespacesFile;
            mNamesFile = namesFile;
            mResetControlFile = resetControlFile;
        }

        bool ThreadSafeCache<string, uint>.ILoader.UpdateContentIfNeeded(
            Dictionary<string, uint> cache)
        {
            if (mbIsInitialized && !mResetControlFile.IsResetNeeded())
                return false;

            // Clearing drops entries for names no longer present in the files before reloading.
            cache.Clear();

            NamespaceCacheLoad.Load(mNamespacesFile, mNamesFile, cache);

            mbIsInitialized = true;

            mResetControlFile.UpdateLocalResetTime();

            return true;
        }

        private readonly IMemoryMappedStorageFile mNamespacesFile;
        private readonly LockedStorageFile mNamesFile;
        private readonly MultiInstanceResetControlFile mResetControlFile;

        private bool mbIsInitialized;
    }

    internal static class NamespaceCacheLoad
    {
        /// <summary>
        /// Reads all namespace rows, then the names at each row's name offset, and pairs them by
        /// index, relying on names coming back in row order; for rows (id 3, offset 0) and (id 7,
        /// offset 12) with names "a" and "b" the map gets a→3 and b→7. A repeated name keeps the
        /// later row's id.
        /// </summary>
        internal static void Load(
            IMemoryMappedStorageFile namespacesFile,
            LockedStorageFile namesFile,
            Dictionary<string, uint> cache)
        {
            List<NamespaceRow> namespaceRows = Serializers.NamespaceReader.ReadAll(namespacesFile);

            // No rows means nothing to read from the names file; the map stays as the caller left
            // it.
            if (namespaceRows.Count == 0)
                return;

            List<string> names = global::DatalayerFs.Serializers.Names.NameReader.ReadNamesList(
                namespaceRows.Select(r => r.NameOffset), namesFile);

            for (int i = 0; i < namespaceRows.Count; i++)
                cache[names[i]] = namespaceRows[i].Id;
        }
    }
}
