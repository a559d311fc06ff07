/*
 * Loads a repository's blob references file into an int-to-int map from object id to referenced
 * id. It reads the same way as the blob index: a 10-byte header, then 8-byte records, with
 * ObjectId -1 marking a record to skip. The initialization loader maps the file and times the
 * build, while the update loader parses a byte range supplied by CacheUpdateLoader.
 */
using System;
using System.Collections.Generic;
using Codice.Utils;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class BlobReferenceInitializationLoader :
        RepositoryCacheInitializationLoader<int, int>.IUpdateCache
    {
        internal BlobReferenceInitializationLoader(
            StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, int>.IUpdateCache.Update(
            uint orgId, Codice.CM.Common.RepId repId, Dictionary<int, int> cache)
        {
            int startTime = Environment.TickCount;
            BlobReferenceLoader.FillIndexCache(
                mStorageFiles.TryGetRepositoryBlobReferencesFile(orgId, repId), cache);
            Codice.CM.Server.PerfCounters.BlobPerformance.
                Counter.LogIndexBuildingTime(startTime);
        }

        readonly StorageFiles mStorageFiles;
    }

    internal class BlobReferenceUpdateLoader :
        CacheUpdateLoader<int, int>.IUpdateCache
    {
        unsafe void CacheUpdateLoader<int, int>.IUpdateCache.Update(
            byte* pData, long startOffset, long length,
            Dictionary<int, int> cache)
        {
            BlobReferenceLoader.UpdateCache(pData, startOffset, length, cache);
        }
    }

    internal static class BlobReferenceLoader
    {
        const long HEADER_SIZE = 10;
        const long STRUCT_SIZE = 8;

        internal static unsafe void FillIndexCache(
            IMemoryMappedStorageFile mappingsFile,
            Dictionary<int, int> cache)
        {
            if (mappingsFile == null)
                return;

            long fileSize;
            // The read pointer must be released after use; the finally block does this even when
            // UpdateCache throws.
            byte* pData = mappingsFile.AcquireReadPointer(out fileSize);

            long startOffset =
                HEADER_SIZE;

            try
            {
                UpdateCache(pData,
                    startOffset, fileSize, cache);
            }
            finally
            {
                mappingsFile.ReleaseReadPointer();
            }
        }

        internal static unsafe void UpdateCache(
            byte* pData, long startOffset, long length,
            Dictionary<int, int> cache)
        {
            // Example: length 34 with the 10-byte header gives (34 - 10) / 8 = 3 mappings, read at
            // offsets 10, 18 and 26.
            int numberOfMappings =
                (int)((length - startOffset) /
                STRUCT_SIZE);

            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                numberOfMappings, cache);

            for (long i = startOffset; i < length; i += STRUCT_SIZE)
            {
                BlobReferenceRow row = *(BlobReferenceRow*)(pData + i);

                // Records with ObjectId -1 are skipped and add nothing to the cache.
                if (row.ObjectId == -1)
                    continue;

                // A repeated ObjectId keeps the ReferencedId of the last record read.
                cache[row.ObjectId] = row.ReferencedId;
            }
        }
    }
}
