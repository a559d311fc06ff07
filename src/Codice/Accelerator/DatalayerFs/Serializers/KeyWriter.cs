/*
 * Writes key rows in two phases. UpdateExistingKeys holds the file lock while it maps the file to
 * find each key's last row, then closes the mapping and overwrites those rows in place. The keys
 * it could not find are then appended in one batch under the append lock. The two phases lock
 * separately.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Writes keys to a namespace's keys index file, each pointing at a value file position.
    /// </summary>
    internal static unsafe class KeyWriter
    {
        /// <summary>
        /// keys and valueFilePositions are paired by index. A key already in the file gets its row
        /// pointed at the new position; the others are appended.
        /// </summary>
        internal static void Write(
            List<UInt128> keys,
            List<long> valueFilePositions,
            StreamWriteMemoryMappedFile keysIndexFile)
        {
            // If a key repeats, its last position wins: keys [A, B, A] with positions [10, 20, 30]
            // give A→30 and B→20. Fewer positions than keys throws ArgumentOutOfRangeException.
            Dictionary<UInt128, long> newPositions = new Dictionary<UInt128, long>(keys.Count);
            for (int i = 0; i < keys.Count; i++)
                newPositions[keys[i]] = valueFilePositions[i];

            List<UInt128> keysToAppend = UpdateExistingKeys(newPositions, keysIndexFile);

            if (keysToAppend.Count == 0)
                return;

            // The reservation is the row count times the 24-byte packed KeyRow, for example 72
            // bytes for three keys.
            PlasticBinaryWriter writer = keysIndexFile.AcquireBinaryWriterForAppendWithLock(
                (long)keysToAppend.Count * sizeof(KeyRow));

            try
            {
                foreach (UInt128 key in keysToAppend)
                    WriteRow(writer, key, newPositions[key]);
            }
            finally
            {
                keysIndexFile.ReleaseBinaryWriterForAppendWithLock(writer);
            }
        }

        /// <summary>
        /// Returns the keys that have no row in the file yet, in their first order.
        /// </summary>
        static List<UInt128> UpdateExistingKeys(
            Dictionary<UInt128, long> newPositions,
            StreamWriteMemoryMappedFile keysIndexFile)
        {
            keysIndexFile.AcquireLock();

            try
            {
                Dictionary<UInt128, long> rowOffsets;

                try
                {
                    byte* ptr = keysIndexFile.OpenMemoryMappedFileForRead();
                    // FindLastRowOffsets includes deleted rows, so a deleted key has its existing
                    // row given the new position instead of a second row being appended.
                    rowOffsets = KeyReader.FindLastRowOffsets(
                        new HashSet<UInt128>(newPositions.Keys), ptr);
                }
                finally
                {
                    // The mapping is closed before the edit writer is opened, so reading and
                    // writing never overlap.
                    keysIndexFile.CloseMemoryMappedFile();
                }

                if (rowOffsets.Count > 0)
                {
                    PlasticBinaryWriter writer = keysIndexFile.GetPlasticBinaryWriterForEdit();

                    try
                    {
                        foreach (KeyValuePair<UInt128, long> rowOffset in rowOffsets)
                        {
                            // The seek goes to the row start, so the whole row is rewritten,
                            // including the unchanged key.
                            writer.Seek(rowOffset.Value, SeekOrigin.Begin);
                            WriteRow(writer, rowOffset.Key, newPositions[rowOffset.Key]);
                        }
                    }
                    finally
                    {
                        keysIndexFile.ClosePlasticBinaryWriterForEdit(writer);
                    }
                }

                List<UInt128> result = new List<UInt128>(newPositions.Count - rowOffsets.Count);
                foreach (UInt128 key in newPositions.Keys)
                {
                    if (!rowOffsets.ContainsKey(key))
                        result.Add(key);
                }

                return result;
            }
            finally
            {
                keysIndexFile.ReleaseLock();
            }
        }

        internal static void WriteRow(PlasticBinaryWriter writer, UInt128 key, long valuePosition)
        {
            // The layout matches KeyRow: low 64 bits, then high 64 bits, then the position. Key
            // 2^64 + 5 writes 5, then 1.
            writer.WriteUInt64((ulong)key);
            writer.WriteUInt64((ulong)(key >> 64));
            writer.WriteInt64(valuePosition);
        }
    }
}
