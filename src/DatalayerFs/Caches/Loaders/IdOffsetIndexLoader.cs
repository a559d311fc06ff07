/*
 * Decodes fixed 12-byte id/offset rows from a memory-mapped index file into a Dictionary<int,
 * long>. LoadAllIndexes reads a whole file from offset 10 for initial loading, while the
 * IUpdateCache implementation lets CacheUpdateLoader decode only the appended tail. Both paths end
 * in LoadIndexes.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    public unsafe class IdOffsetIndexLoader :
        CacheUpdateLoader<int, long>.IUpdateCache
    {
        internal static void LoadAllIndexes(
            IMemoryMappedStorageFile file,
            Dictionary<int, long> cache)
        {
            // A null file adds nothing and leaves the cache as it was.
            if (file == null)
                return;

            long length;
            byte* pData = file.AcquireReadPointer(out length);
            try
            {
                LoadIndexes(
                    pData,
                    10, //first 10 bytes have to be excluded in all files
                    length,
                    cache);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        void CacheUpdateLoader<int, long>.IUpdateCache.Update(
            byte* pData,
            long startOffset,
            long length,
            Dictionary<int, long> cache)
        {
            LoadIndexes(
                pData,
                startOffset,
                length,
                cache);
        }

        static void LoadIndexes(
            byte* pData,
            long startOffset,
            long length,
            Dictionary<int, long> cache)
        {
            // Capacity is sized from the row count; for example, length 130 and start 10 give (130
            // - 10) / 12 = 10 rows.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                (int)((length - startOffset) / 12), cache);

            for (long i = startOffset; i < length; i += 12)
            {
                IdOffsetIndexRow indexRow =
                    *(IdOffsetIndexRow*)(pData + i);

                // A row with Id -1 is skipped and adds no entry.
                if (indexRow.Id == -1)
                    continue;

                // The indexer lets a later row with the same Id replace the earlier offset instead
                // of throwing.
                cache[indexRow.Id] = indexRow.Offset;
            }
        }
    }
}
