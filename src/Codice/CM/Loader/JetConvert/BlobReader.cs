/*
 * Reads fixed-size blob index rows straight from a memory-mapped index file and groups them by the
 * data file that holds each blob. Both readers pin the mapping with AcquireReadPointer and release
 * it in a finally block, so the pointer is valid only inside the loop. Rows are copied out by
 * value before the pointer is released, which keeps the returned lists usable afterwards.
 * GroupByFileNumber then turns each row's global data offset into a data file number by integer
 * division by the configured data file size.
 */
using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal static class BlobReader
    {
        /// <summary>
        /// Keeps only the rows whose ObjectId is in objIds, in file order; an empty set yields an
        /// empty list, and a duplicate row is added once per occurrence.
        /// </summary>
        unsafe internal static List<BlobIndex> ReadOffsetsFromIndexByObjectId(
            HashSet<int> objIds, IMemoryMappedStorageFile file)
        {
            long size;
            byte* blobFilePtr = file.AcquireReadPointer(out size);

            try
            {
                List<BlobIndex> result = new List<BlobIndex>();
                // Rows start after the first 10 bytes and are BLOB_INDEX_SIZE bytes apart; the
                // bound only checks where a row starts.
                for (long i = 10; i < size; i += BLOB_INDEX_SIZE)
                {
                    BlobIndex row = *((BlobIndex*)(blobFilePtr + i));
                    if (!objIds.Contains(row.ObjectId))
                        continue;

                    result.Add(row);
                }
                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Same scan as ReadOffsetsFromIndexByObjectId but without the object id filter.
        /// </summary>
        unsafe internal static List<BlobIndex> ReadAll(IMemoryMappedStorageFile file)
        {
            long size;
            byte* blobFilePtr = file.AcquireReadPointer(out size);

            try
            {
                List<BlobIndex> result = new List<BlobIndex>();

                for (long i = 10; i < size; i += BLOB_INDEX_SIZE)
                {
                    BlobIndex row = *((BlobIndex*)(blobFilePtr + i));
                    result.Add(row);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Rows with MISSING_DATA_OFFSET are dropped; the rest keep their input order inside each
        /// group, and a file number appears as a key only if at least one row maps to it.
        /// </summary>
        internal static Dictionary<uint, List<BlobIndex>> GroupByFileNumber(
            List<BlobIndex> blobIndexes, long fileSize)
        {
            Dictionary<uint, List<BlobIndex>> indexesByFile = new Dictionary<uint, List<BlobIndex>>();

            foreach (BlobIndex blob in blobIndexes)
            {
                if (blob.Offset == MISSING_DATA_OFFSET)
                    continue;

                uint fileNumber = GetFileNumber(blob.Offset, fileSize);
                List<BlobIndex> indexes;
                if (!indexesByFile.TryGetValue(fileNumber, out indexes))
                {
                    indexes = new List<BlobIndex>();
                    indexesByFile[fileNumber] = indexes;
                }

                indexes.Add(blob);
            }

            return indexesByFile;
        }

        /// <summary>
        /// Example: with fileSize 1000, offset 2500 gives file 2 and offset 999 gives file 0; a
        /// fileSize of zero throws DivideByZeroException.
        /// </summary>
        static uint GetFileNumber(long dataOffset, long fileSize)
        {
            return (uint)(dataOffset / fileSize);
        }

        const long BLOB_INDEX_SIZE = 21;
        const long MISSING_DATA_OFFSET = -1;
    }
}
