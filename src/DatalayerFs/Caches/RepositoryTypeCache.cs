/*
 * Keeps a per-organization map from repository id to repository type, created on demand by
 * CachesContainer over that organization's repositories file. A miss reads the first matching row
 * in any state from the file and stores its type. A repository with no row returns Unknown, which
 * is not stored, so later calls read the file again. The map is a ConcurrentDictionary without
 * extra locking, so two threads may read the same row; AddOrUpdate then keeps the last value.
 */
using System.Collections.Concurrent;

using Codice.CM.Common;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches
{
    internal class RepositoryTypeCache
    {
        internal RepositoryTypeCache(StorageFiles storageFiles, CachesContainer container)
        {
            mStorageFiles = storageFiles;
            mCachesContainer = container;
        }

        /// <summary>
        /// BuildCache runs only when the container has no cache yet for this organization and this
        /// kind.
        /// </summary>
        internal Cache Get(uint orgId)
        {
            return mCachesContainer.GetOrganizationCache(orgId, CachesContainer.OrganizationCache.RepositoryType, BuildCache);
        }

        Cache BuildCache(uint orgId)
        {
            return new Cache(mStorageFiles.GetRepositoriesFile(orgId));
        }

        internal class Cache
        {
            internal Cache(IMemoryMappedStorageFile file)
            {
                mFile = file;
            }

            internal RepositoryType Get(RepId repId)
            {
                RepositoryType repositoryType;
                if (mCache.TryGetValue(repId, out repositoryType))
                    return repositoryType;

                RepositoryRow repository = RepositoryReader.ReadFirst(new FindByRepositoryIdAndAnyState(repId.Id,
                    repId.DeprecatedModuleId), mFile);
                if (RepositoryRow.IsEmpty(ref repository))
                    return RepositoryType.Unknown;

                repositoryType = (RepositoryType)repository.Type;
                // The update lambda replaces any value another thread stored first, and the stored
                // value is returned.
                return mCache.AddOrUpdate(repId, repositoryType, (key, oldValue) => repositoryType);
            }

            /// <summary>
            /// Evicts one entry so the next Get reads the repository row again. A missing key is
            /// ignored.
            /// </summary>
            internal void Remove(RepId repId)
            {
                RepositoryType repositoryType;
                mCache.TryRemove(repId, out repositoryType);
            }

            readonly IMemoryMappedStorageFile mFile;
            readonly ConcurrentDictionary<RepId, RepositoryType> mCache = new ConcurrentDictionary<RepId, RepositoryType>();
        }

        readonly StorageFiles mStorageFiles;
        readonly CachesContainer mCachesContainer;
    }
}
