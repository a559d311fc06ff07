/*
 * Hands out a per-repository blob reference cache only when a blob reference cache was supplied
 * and the repository's cached type is AssetsStorage. Otherwise callers get null.
 */
using Codice.CM.Common;
using DatalayerFs.Caches;

namespace DatalayerFs
{
    internal class GetBlobReferenceCache
    {
        private readonly BlobReferenceCache mBlobReferenceCache;
        private readonly RepositoryTypeCache mRepositoryTypeCache;

        internal GetBlobReferenceCache(BlobReferenceCache blobReferenceCache,
                                      RepositoryTypeCache repositoryTypeCache)
        {
            mBlobReferenceCache = blobReferenceCache;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        internal ThreadSafeCache<int, int> GetRepositoryCache(uint orgId, RepId repId)
        {
            // A null result means no caching for this repository, so callers must check for it.
            if (!UseCacheForRepository(orgId, repId))
                return null;

            return mBlobReferenceCache.GetRepositoryCache(orgId, repId);
        }

        internal bool UseCacheForRepository(uint orgId, RepId repId)
        {
            // With no blob reference cache, every repository is refused and the type lookup is
            // skipped.
            if (mBlobReferenceCache == null)
                return false;

            return mRepositoryTypeCache.Get(orgId).Get(repId) ==
                RepositoryType.AssetsStorage;
        }
    }
}
