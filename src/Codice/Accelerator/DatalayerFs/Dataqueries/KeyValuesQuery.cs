/*
 * Resolves keys to their stored values in two steps, each reading one file under its read lock.
 * FindValuePositions scans the keys index, through KeyReader, to map each live key to a position
 * in the values file. ReadValues reads the rows at those positions. FindValuesInfosFromKeys then
 * lays the results out in the order of the input keys.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.Accelerator.DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs.Dataqueries
{
    /// <summary>
    /// Resolves keys to the values they point at, through the namespace keys index and values
    /// files.
    /// </summary>
    internal static unsafe class KeyValuesQuery
    {
        /// <summary>
        /// The result is paired by index with keys; a key that is missing or deleted gives null.
        /// </summary>
        internal static List<ValueInfo> FindValuesInfosFromKeys(
            uint orgId,
            uint namespaceId,
            List<UInt128> keys,
            StorageFiles storageFiles)
        {
            List<ValueInfo> result = new List<ValueInfo>(keys.Count);

            // Returning here avoids opening either namespace file for an empty request.
            if (keys.Count == 0)
                return result;

            // Duplicate keys collapse in the HashSet, but the loop below still adds one entry per
            // input key, so each duplicate gets the same ValueInfo.
            Dictionary<UInt128, long> valuePositions = FindValuePositions(
                keys, storageFiles.GetNamespaceKeysIndexFile(orgId, namespaceId));

            Dictionary<long, ValueInfo> values = ReadValues(
                valuePositions.Values, storageFiles.GetNamespaceValuesFile(orgId, namespaceId));

            foreach (UInt128 key in keys)
            {
                long position;
                ValueInfo value;

                // A key gives null if its index row is missing or deleted, or if the row at its
                // position was skipped by ReadValues.
                if (valuePositions.TryGetValue(key, out position)
                    && values.TryGetValue(position, out value))
                {
                    result.Add(value);
                    continue;
                }

                result.Add(null);
            }

            return result;
        }

        static Dictionary<UInt128, long> FindValuePositions(
            List<UInt128> keys, StreamWriteMemoryMappedFile keysIndexFile)
        {
            // The pointer is only valid until the release below, so the scan must finish before
            // leaving the try.
            byte* ptr = keysIndexFile.AcquireReadPointerWithLock();

            try
            {
                return KeyReader.FindValuePositions(new HashSet<UInt128>(keys), ptr);
            }
            finally
            {
                keysIndexFile.ReleaseReadPointerWithLock();
            }
        }

        /// <summary>
        /// Deleted rows and positions past the data are left out.
        /// </summary>
        static Dictionary<long, ValueInfo> ReadValues(
            IEnumerable<long> positions, StreamWriteMemoryMappedFile valuesFile)
        {
            Dictionary<long, ValueInfo> result = new Dictionary<long, ValueInfo>();

            byte* ptr = valuesFile.AcquireReadPointerWithLock();

            try
            {
                long length = global::DatalayerFs.MemoryMappedStorageFile.GetLength(ptr);

                foreach (long position in positions)
                {
                    // A position must lie at or past the data start, and the whole row must fit
                    // within the stored length; anything else is skipped rather than read.
                    if (position < global::DatalayerFs.MemoryMappedStorageFile.DataOffset
                        || position + sizeof(ValueRow) > length)
                        continue;

                    // The row is copied out of mapped memory, so the ValueInfo stays usable after
                    // the lock is released.
                    ValueRow row = *(ValueRow*)(ptr + position);

                    if (row.Id == ValueRow.DeletedId)
                        continue;

                    // Assigning by index absorbs two keys that point at the same position.
                    result[position] = new ValueInfo(row.Id, row.Size, row.Hash);
                }
            }
            finally
            {
                valuesFile.ReleaseReadPointerWithLock();
            }

            return result;
        }
    }
}
