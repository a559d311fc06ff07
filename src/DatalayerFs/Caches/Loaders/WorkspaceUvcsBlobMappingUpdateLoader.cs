/*
 * Decodes 12-byte workspace-to-version-control mapping rows from memory-mapped data into a map
 * from workspace revision id to UvcsBlob. The update class plugs into CacheUpdateLoader and
 * decodes only the appended bytes, while FillIndexCache decodes a whole file from byte 10. Both
 * paths use UpdateCache, which reads the target repositories file to resolve each row's repository
 * offset into a RepIdSpecRow. Rows with an id of -1 and rows with an unknown offset are skipped.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers.Workspaces.UvcsConnection;

using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    internal unsafe class WorkspaceUvcsBlobMappingUpdateLoader :
        CacheUpdateLoader<int, UvcsBlob>.IUpdateCache
    {
        internal WorkspaceUvcsBlobMappingUpdateLoader(
            LockedStorageFile repsFile)
        {
            // The repositories file is kept so that every incremental update can resolve the
            // target repository offsets again.
            mRepsFile = repsFile;
        }

        void CacheUpdateLoader<int, UvcsBlob>.IUpdateCache.Update(
            byte* pData,
            long startOffset,
            long length,
            Dictionary<int, UvcsBlob> cache)
        {
            WorkspaceUvcsBlobMappingLoader.UpdateCache(
                pData, startOffset, length, mRepsFile, cache);
        }

        LockedStorageFile mRepsFile;
    }

    internal static class WorkspaceUvcsBlobMappingLoader
    {
        internal static unsafe void FillIndexCache(
            IMemoryMappedStorageFile mappingsfile,
            LockedStorageFile reposFile,
            Dictionary<int, UvcsBlob> cache)
        {
            long length;
            // The pointer stays acquired only while UpdateCache runs and is released in finally.
            byte* pData = mappingsfile.AcquireReadPointer(out length);

            try
            {
                UpdateCache(
                    pData,
                    10, //first 10 bytes have to be excluded in all files 
                    length,
                    reposFile,
                    cache);
            }
            finally
            {
                mappingsfile.ReleaseReadPointer();
            }
        }

        internal static unsafe void UpdateCache(
            byte* pData,
            long startOffset,
            long length,
            LockedStorageFile repsFile,
            Dictionary<int, UvcsBlob> cache)
        {
            // The whole repositories file is reread on every call, so rows appended to it since
            // the last call are found as well.
            Dictionary<int, RepIdSpecRow> repIdSpecsByOffset =
                BlobMappingReader.ReadRepIdSpecByOffsets(repsFile);

            // For example, length 130 and start 10 give (130 - 10) / 12 = 10 mappings, which are
            // used only to size the cache.
            int mappingsCount = (int)((length - startOffset) / 12);

            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                mappingsCount, cache);

            for (long i = startOffset; i < length; i += 12)
            {
                BlobMappingRow mapRow = *(BlobMappingRow*)(pData + i);

                RepIdSpecRow spec;

                // A row with WorkspaceRevId -1 is skipped and adds no entry.
                if (mapRow.WorkspaceRevId == -1)
                    continue;

                // A row whose target repository offset is not in the repositories file is skipped
                // instead of being stored without a spec.
                if (!repIdSpecsByOffset.TryGetValue(mapRow.VcsTargetRepOffset, out spec))
                    continue;

                // The indexer lets a later row for the same workspace revision replace the earlier
                // mapping.
                cache[mapRow.WorkspaceRevId] = new UvcsBlob(spec, mapRow.VcsRevId);
            }
        }
    }
}
