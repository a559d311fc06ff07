/*
 * Writes value rows to a namespace's values file and marks rows deleted by zeroing their id. Write
 * appends all rows under one append lock and reports where each row landed. Delete holds the file
 * lock across two passes: a read pass through the memory map picks the live rows, then an edit
 * pass overwrites only their Id field, so Size and Hash stay in place.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Accelerator.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Appends and deletes ValueRow rows in a namespace's values file.
    /// </summary>
    internal static unsafe class ValueWriter
    {
        /// <summary>
        /// Returns the file position of each written row, paired by index with values.
        /// </summary>
        internal static List<long> Write(List<ValueInfo> values, StreamWriteMemoryMappedFile valuesFile)
        {
            List<long> result = new List<long>(values.Count);

            // Space for every row is requested up front as rows times sizeof(ValueRow); with Pack
            // = 1 that size is 4 + 8 + 8 = 20, matching the three fields written below, so 3
            // values reserve 60 bytes.
            PlasticBinaryWriter writer = valuesFile.AcquireBinaryWriterForAppendWithLock(
                (long)values.Count * sizeof(ValueRow));

            try
            {
                foreach (ValueInfo value in values)
                {
                    // The position is taken before the fields are written, so it points at the
                    // row's Id, which is the field Delete later overwrites.
                    result.Add(writer.Position);

                    writer.WriteUInt32(value.Id);
                    writer.WriteInt64(value.Size);
                    writer.WriteUInt64(value.Hash);
                }
            }
            finally
            {
                valuesFile.ReleaseBinaryWriterForAppendWithLock(writer);
            }

            return result;
        }

        /// <summary>
        /// Marks the rows at the given positions deleted and returns the ids they held. A row
        /// already deleted, or a position past the data, adds nothing.
        /// </summary>
        internal static List<uint> Delete(List<long> valueFilePositions, StreamWriteMemoryMappedFile valuesFile)
        {
            List<uint> result = new List<uint>(valueFilePositions.Count);

            if (valueFilePositions.Count == 0)
                return result;

            valuesFile.AcquireLock();

            try
            {
                List<long> positionsToDelete = new List<long>(valueFilePositions.Count);

                try
                {
                    byte* ptr = valuesFile.OpenMemoryMappedFileForRead();
                    long length = global::DatalayerFs.MemoryMappedStorageFile.GetLength(ptr);

                    foreach (long position in valueFilePositions)
                    {
                        // Positions before DataOffset, or whose 20-byte row would end past the
                        // stored length, are skipped without reading.
                        if (position < global::DatalayerFs.MemoryMappedStorageFile.DataOffset
                            || position + sizeof(ValueRow) > length)
                            continue;

                        uint id = ((ValueRow*)(ptr + position))->Id;

                        if (id == ValueRow.DeletedId)
                            continue;

                        // The map is not changed during this pass, so a position listed twice
                        // passes the check twice and its id is returned twice.
                        positionsToDelete.Add(position);
                        result.Add(id);
                    }
                }
                finally
                {
                    // The read mapping is closed before the edit writer is opened; the lock is
                    // still held, so the ids read above stay current until they are zeroed.
                    valuesFile.CloseMemoryMappedFile();
                }

                if (positionsToDelete.Count == 0)
                    return result;

                PlasticBinaryWriter writer = valuesFile.GetPlasticBinaryWriterForEdit();

                try
                {
                    foreach (long position in positionsToDelete)
                    {
                        writer.Seek(position, SeekOrigin.Begin);
                        writer.WriteUInt32(ValueRow.DeletedId);
                    }
                }
                finally
                {
                    valuesFile.ClosePlasticBinaryWriterForEdit(writer);
                }

                return result;
            }
            finally
            {
                valuesFile.ReleaseLock();
            }
        }
    }
}
