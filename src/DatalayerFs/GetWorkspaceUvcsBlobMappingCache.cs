/*
 * Gives out the per-repository map from int keys to UvcsBlob values, but only when a mapping cache
 * was supplied and the repository's cached type is WorkspaceStorage or Workbench. In every other
 * case it returns null.
 */
using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs
{
    internal class GetWorkspaceUvcsBlobMappingCache
    {
        private readonly WorkspaceUvcsBlobMappingCache mWorkspaceUvcsBlobMappingCache;
        private readonly RepositoryTypeCache mRepositoryTypeCache;

        internal GetWorkspaceUvcsBlobMappingCache(
            WorkspaceUvcsBlobMappingCache workspaceUvcsBlobMappingCache,
            RepositoryTypeCache repositoryTypeCache)
        {
            mWorkspaceUvcsBlobMappingCache = workspaceUvcsBlobMappingCache;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        internal ThreadSafeCache<int, UvcsBlob> GetRepositoryCache(uint orgId, RepId repId)
        {
            // Callers must treat null as "do not cache" for this repository.
            if (!UseCacheForWorkspace(orgId, repId))
                return null;

            return mWorkspaceUvcsBlobMappingCache.GetRepositoryCache(
                orgId, repId);
        }

        private bool UseCacheForWorkspace(uint orgId, RepId repId)
        {
            // With no mapping cache, the type lookup is never made.
            if (mWorkspaceUvcsBlobMappingCache == null)
                return false;

            // The type is looked up first by organization, then by repository.
            RepositoryType repType = mRepositoryTypeCache.Get(orgId).Get(repId);
            return repType == RepositoryType.WorkspaceStorage ||
                repType == RepositoryType.Workbench;
        }
    }
}
