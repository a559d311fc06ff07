/*
 * Fills a repository's map from workspace revision id to UvcsBlob when
 * RepositoryCacheInitializationLoader first initializes it.
 * WorkspaceUvcsBlobMappingLoader.FillIndexCache reads the mappings file and resolves each row
 * against the target repositories file. The build time is reported through BlobPerformance.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.PerfCounters;

namespace DatalayerFs.Caches.Loaders
{
    internal class WorkspaceUvcsBlobMappingInitializationLoader :
        RepositoryCacheInitializationLoader<int, UvcsBlob>.IUpdateCache
    {
        internal WorkspaceUvcsBlobMappingInitializationLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, UvcsBlob>.IUpdateCache.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, UvcsBlob> cache)
        {
            int before = Environment.TickCount;

            WorkspaceUvcsBlobMappingLoader.FillIndexCache(
                mStorageFiles.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                mStorageFiles.GetWorkspaceUvcsBlobTargetRepositoriesFile(orgId, repId),
                cache);

            // The start tick is passed to the counter, which measures the elapsed time from it.
            BlobPerformance.Counter.LogIndexBuildingTime(before);
        }

        StorageFiles mStorageFiles;
    }
}
