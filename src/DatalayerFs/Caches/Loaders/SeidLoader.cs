/*
 * Fills the two SEID caches, one mapping int id to SEID and the other mapping SEID to int id, from
 * a SEID file on first initialization. The repository-level Update reads the repository's SEID
 * file and the organization-level Update reads the repositories SEID file. Both pass through
 * FillSeidsCaches, which reads all rows, presizes both dictionaries to the row count, and adds the
 * rows with FillSeidIdCaches.AddSeids.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    internal class SeidLoader :
        RepositoriesBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches,
        RepositoryBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches
    {
        internal SeidLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            // The repository variant reads the SEID file of one repository.
            FillSeidsCaches(
                mStorageFiles.GetRepositorySeidFile(orgId, repId),
                directCache,
                reverseCache);
        }

        void RepositoriesBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches.Update(
            uint orgId,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            // The organization variant reads the shared repositories SEID file.
            FillSeidsCaches(
                mStorageFiles.GetRepositoriesSeidFile(orgId),
                directCache,
                reverseCache);
        }

        static void FillSeidsCaches(
            LockedStorageFile seidFile,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            List<SeidRow> seids = SeidReader.ReadAll(seidFile);

            // Both dictionaries are sized from the same row count before any rows are added.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                seids.Count, directCache);

            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                seids.Count, reverseCache);

            // The same AddSeids helper fills both directions, and SeidUpdateLoader uses
            // FillSeidIdCaches for appended rows as well.
            FillSeidIdCaches.AddSeids(seids, directCache, reverseCache);
        }

        readonly StorageFiles mStorageFiles;
    }
}
