/*
 * Gates access to the workspace Git LFS revisions cache. A repository's index is handed out only
 * when that cache was supplied and the repository type cache reports the repository as Workbench;
 * otherwise callers get null or false.
 */
using Codice.CM.Common;
using DatalayerFs.Caches;

using static DatalayerFs.Caches.WorkspaceGitLfsRevisionsCache;

namespace DatalayerFs
{
    internal class GetWorkspaceGitLfsRevisionsCache
    {
        internal GetWorkspaceGitLfsRevisionsCache(
            WorkspaceGitLfsRevisionsCache workspaceGitLfsRevisionsCache,
            RepositoryTypeCache repositoryTypeCache)
        {
            mWorkspaceGitLfsRevisionsCache = workspaceGitLfsRevisionsCache;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        internal RepositoryIndex GetRepositoryCache(
            uint orgId, RepId repId)
        {
            if (!UseCacheForWorkspace(orgId, repId))
                return null;

            return mWorkspaceGitLfsRevisionsCache
                .GetRepositoryCache(orgId, repId);
        }

        internal bool TryGetRepositoryCacheToUpdate(
            uint orgId, RepId repId, out RepositoryIndex index)
        {
            if (!UseCacheForWorkspace(orgId, repId))
            {
                // The out parameter must be assigned even when the cache is bypassed.
                index = null;
                return false;
            }

            return mWorkspaceGitLfsRevisionsCache
                .TryGetRepositoryCacheToUpdate(orgId, repId, out index);
        }

        bool UseCacheForWorkspace(uint orgId, RepId repId)
        {
            if (mWorkspaceGitLfsRevisionsCache == null)
                return false;

            // The type is read through the organization's entry in RepositoryTypeCache on every
            // call, and any type other than Workbench bypasses the cache.
            return mRepositoryTypeCache.Get(orgId).Get(repId)
                == RepositoryType.Workbench;
        }

        readonly WorkspaceGitLfsRevisionsCache mWorkspaceGitLfsRevisionsCache;
        readonly RepositoryTypeCache mRepositoryTypeCache;
    }
}
