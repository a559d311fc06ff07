using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Deletes keys from a namespace's keys index file; their rows stay with a deleted position.
    /// </summary>
    internal static unsafe class KeyDeleter
    {
        /// <summary>
        /// Returns the value file positions the deleted keys pointed at. Keys not in the file, or
        /// already deleted, add nothing.
        /// </summary>
        internal static List<long> Delete(List<UInt128> keys, StreamWriteMemoryMappedFile keysIndexFile)
        {
            List<long> result = new List<long>(keys.Count);

            keysIndexFile.AcquireLock();

            try
            {
                List<long> rowOffsets = new List<long>(keys.Count);

                try
                {
                    byte* ptr = keysIndexFile.OpenMemoryMappedFileForRead();

                    foreach (long rowOffset in KeyReader.FindLastRowOffsets(
                        new HashSet<UInt128>(keys), ptr).Values)
                    {
                        long valuePosition = ((KeyRow*)(ptr + rowOffset))->ValuePosition;

                        if (valuePosition == KeyRow.DeletedPosition)
                            continue;

                        rowOffsets.Add(rowOffset);
                        result.Add(valuePosition);
                    }
                }
                finally
                {
                    keysIndexFile.CloseMemoryMappedFile();
                }

                if (rowOffsets.Count == 0)
                    return result;

                PlasticBinaryWriter writer = keysIndexFile.GetPlasticBinaryWriterForEdit();

                try
                {
                    // Only the position field, after the 16 bytes of the key, is overwritten.
                    foreach (long rowOffset in rowOffsets)
                    {
                        writer.Seek(rowOffset + 2 * sizeof(ulong), SeekOrigin.Begin);
                        writer.WriteInt64(KeyRow.DeletedPosition);
                    }
                }
                finally
                {
                    keysIndexFile.ClosePlasticBinaryWriterForEdit(writer);
                }

                return result;
            }
            finally
            {
                keysIndexFile.ReleaseLock();
            }
        }
    }
}
