/*
 * Provides per-repository tree caches kept in the shared CachesContainer under the Tree slot. A
 * factory chosen at build time creates each RepositoryTreeCache. On a multi-instance server that
 * factory attaches a reset control file under the share folder; otherwise it passes null.
 */
using System;
using Codice.CM.Common;
using DatalayerFs.Caches.Loaders;
using DatalayerFs.Serializers;

using Codice.CM.Data;

namespace DatalayerFs.Caches
{
    internal class TreeCache
    {
        TreeCache(
            Func<uint, RepId, RepositoryTreeCache> buildCache, CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        internal static TreeCache Build(
            int maxCacheTrees,
            CachesContainer cachesContainer,
            Codice.CM.Server.ShareFolder shareFolder,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                // Each repository gets its own control file, built from its org and repository ids
                // plus the "tree" name.
                return new TreeCache(
                    (orgId, repId) =>
                    {
                        return new RepositoryTreeCache(
                            maxCacheTrees, GetControlFile(orgId, repId, shareFolder));
                    },
                    cachesContainer);
            }

            return new TreeCache(
                (orgId, repId) =>
                {
                    // No control file is given when the server is not multi-instance.
                    return new RepositoryTreeCache(maxCacheTrees, null);
                },
                cachesContainer);
        }

        internal RepositoryTreeCache GetRepositoryTreeCache(
            uint orgId, RepId repId)
        {
            // Get-or-create: mBuildCache is passed so the container can create the cache when it
            // has none for this org and repository.
            return mCachesContainer.GetRepositoryCache<RepositoryTreeCache>(
                orgId, repId, CachesContainer.RepositoryCache.Tree, mBuildCache);
        }

        static Codice.CM.Server.MultiInstanceResetControlFile GetControlFile(
            uint orgId, RepId repId, Codice.CM.Server.ShareFolder shareFolder)
        {
            return new Codice.CM.Server.MultiInstanceResetControlFile(
                shareFolder.GetControlPathForRepCache(orgId, repId, "tree"));
        }

        /// <summary>
        /// Unlike GetRepositoryTreeCache, this receives no factory; it returns false when the cache
        /// does not exist yet.
        /// </summary>
        internal bool TryGetRepositoryTreeCacheToUpdate(
            uint orgId, RepId repId, out RepositoryTreeCache treeCache)
        {
            return mCachesContainer.TryGetRepositoryCache<RepositoryTreeCache>(
                orgId, repId, CachesContainer.RepositoryCache.Tree, out treeCache);
        }

        readonly Func<uint, RepId, RepositoryTreeCache> mBuildCache;
        readonly CachesContainer mCachesContainer;

    }
}
