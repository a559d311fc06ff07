/*
 * Lets the initialization loaders fill an ACL id cache once, either organization-wide or for one
 * repository. Both Update implementations forward to ObjectAclIdLoader with the stored
 * StorageFiles, which is the same filling logic ObjectAclIdUpdateLoader uses.
 */
using System.Collections.Generic;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;

namespace DatalayerFs.Caches.Loaders
{
    internal class ObjectAclIdInitializationLoader :
        RepositoriesCacheInitializationLoader<int, int>.IUpdateCache,
        RepositoryCacheInitializationLoader<int, int>.IUpdateCache
    {
        internal ObjectAclIdInitializationLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Used by the per-repository initialization loader, which clears the cache before calling
        /// this.
        /// </summary>
        void RepositoryCacheInitializationLoader<int, int>.IUpdateCache.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, int> cache)
        {
            ObjectAclIdLoader.FillRepositoryCache(
                orgId, repId, mStorageFiles, cache);
        }

        /// <summary>
        /// Used by the organization-wide initialization loader, which clears the cache before
        /// calling this.
        /// </summary>
        void RepositoriesCacheInitializationLoader<int, int>.IUpdateCache.Update(
            uint orgId,
            Dictionary<int, int> cache)
        {
            ObjectAclIdLoader.FillRepositoriesCache(
                orgId, mStorageFiles, cache);
        }

        readonly StorageFiles mStorageFiles;
    }
}
