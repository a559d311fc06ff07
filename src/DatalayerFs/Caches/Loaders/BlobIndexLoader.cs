/*
 * Loads a repository's blob index file into a map from DataRequest (object id, segment, data type)
 * to a long offset. The initialization path maps the whole file, skips the header and times the
 * build. The update path receives a raw byte range from CacheUpdateLoader. Both paths end in
 * UpdateCache, which walks fixed-size records and skips records whose object id is -1.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Data;
using DatalayerFs.Serializers;

using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    internal class BlobIndexInitializationLoader :
        RepositoryCacheInitializationLoader<DataRequest, long>.IUpdateCache
    {
        internal BlobIndexInitializationLoader(
            StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<DataRequest, long>.IUpdateCache.Update(
            uint orgId, Codice.CM.Common.RepId repId, Dictionary<DataRequest, long> cache)
        {
            // Environment.TickCount is captured before the fill so the perf counter can log how
            // long the index took to build.
            int startTime = Environment.TickCount;
            BlobIndexLoader.FillIndexCache(
                mStorageFiles.TryGetRepositoryBlobIndexFile(orgId, repId), cache);
            Codice.CM.Server.PerfCounters.BlobPerformance.
                Counter.LogIndexBuildingTime(startTime);
        }

        readonly StorageFiles mStorageFiles;
    }

    internal class BlobIndexUpdateLoader :
        CacheUpdateLoader<DataRequest, long>.IUpdateCache
    {
        /// <summary>
        /// Forwards the byte range as given; here the caller decides where parsing starts instead
        /// of HEADER_SIZE.
        /// </summary>
        unsafe void CacheUpdateLoader<DataRequest, long>.IUpdateCache.Update(
            byte* pData, long startOffset, long length,
            Dictionary<DataRequest, long> cache)
        {
            BlobIndexLoader.UpdateCache(pData, startOffset, length, cache);
        }
    }

    internal static class BlobIndexLoader
    {
        const long HEADER_SIZE = 10;
        const long STRUCT_SIZE = 21;

        internal static unsafe void FillIndexCache(
            IMemoryMappedStorageFile file,
            Dictionary<DataRequest, long> cache)
        {
            if (file == null)
                return;

            long fileSize;
            // ReleaseReadPointer sits in a finally so the pointer is released even if parsing
            // throws.
            byte* pData = file.AcquireReadPointer(out fileSize);

            long startOffset =
                HEADER_SIZE;

            try
            {
                UpdateCache(pData,
                    startOffset, fileSize, cache);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe void UpdateCache(
            byte* pData, long startOffset, long length,
            Dictionary<DataRequest, long> cache)
        {
            // Record count used for presizing: with a 10-byte header and length 73, (73 - 10) / 21
            // = 3 records, read at offsets 10, 31 and 52.
            int numberOfEntries =
                (int)((length - startOffset) /
                STRUCT_SIZE);

            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                numberOfEntries, cache);

            for (long i = startOffset; i < length; i += STRUCT_SIZE)
            {
                // Reinterprets the bytes at offset i as a BlobIndex and copies the struct out of
                // the mapped memory.
                BlobIndex index = *(BlobIndex*)(pData + i);

                if (index.ObjectId == -1)
                    continue;

                // Indexer assignment, so a later record with the same DataRequest replaces the
                // offset of an earlier one.
                cache[BuildDataRequest(ref index)] = index.Offset;
            }
        }

        static DataRequest BuildDataRequest(
            ref BlobIndex index)
        {
            var request = new DataRequest();

            request.objId = index.ObjectId;
            request.segment = (ulong)index.Segment;
            // The stored numeric type is cast to RevisionDataType and converted to the enum used
            // by DataRequest.
            request.type =
                RevisionDataTypeConverter.GetEnumDataType(
                    (RevisionDataType)index.Type);

            return request;
        }
    }
}
