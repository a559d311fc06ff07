using System;
using System.Collections.Generic;

using DatalayerFs;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Scans a mapped keys index file. A key may have several rows when it was written again; the
    /// last one is the current one.
    /// </summary>
    internal static unsafe class KeyReader
    {
        /// <summary>
        /// Returns, for each of the given keys found in the file, the file offset of its last row,
        /// deleted rows included.
        /// </summary>
        internal static Dictionary<UInt128, long> FindLastRowOffsets(
            HashSet<UInt128> keys, byte* ptr)
        {
            Dictionary<UInt128, long> result = new Dictionary<UInt128, long>(keys.Count);

            long length = MemoryMappedStorageFile.GetLength(ptr);
            int rowSize = sizeof(KeyRow);

            for (long offset = MemoryMappedStorageFile.DataOffset; offset + rowSize <= length; offset += rowSize)
            {
                UInt128 key = ((KeyRow*)(ptr + offset))->Key;

                if (keys.Contains(key))
                    result[key] = offset;
            }

            return result;
        }

        /// <summary>
        /// Returns the value file position of each key that is found and not deleted.
        /// </summary>
        internal static Dictionary<UInt128, long> FindValuePositions(
            HashSet<UInt128> keys, byte* ptr)
        {
            Dictionary<UInt128, long> result = new Dictionary<UInt128, long>(keys.Count);

            foreach (KeyValuePair<UInt128, long> rowOffset in FindLastRowOffsets(keys, ptr))
            {
                long valuePosition = ((KeyRow*)(ptr + rowOffset.Value))->ValuePosition;

                if (valuePosition == KeyRow.DeletedPosition)
                    continue;

                result.Add(rowOffset.Key, valuePosition);
            }

            return result;
        }
    }
}
