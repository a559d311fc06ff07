/*
 * Each file kind gets a single-offset Delete that wraps the offset in a list for DeleteMany.
 * DeleteMany takes the file's edit access once for all offsets and releases it in a finally block,
 * even when a write throws. Memory-mapped files are written through a raw pointer, and locked
 * storage files through a binary writer.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs
{
    /// <summary>
    /// Deletes rows of a data file in place: the row keeps its place and its first field (its id)
    /// becomes -1, which every reader skips.
    /// </summary>
    internal static class ObjectRemover
    {
        internal static void Delete(long offset, IMemoryMappedStorageFile file)
        {
            DeleteMany(new List<long> { offset }, file);
        }

        internal static unsafe void DeleteMany(List<long> offsets, IMemoryMappedStorageFile file)
        {
            // An empty list returns without acquiring the edit pointer.
            if (offsets.Count == 0)
                return;

            long length;
            byte* start = file.AcquireEditPointer(out length);
            try
            {
                foreach (long offset in offsets)
                {
                    // An offset inside the 10-byte header, or whose 4-byte id would run past the
                    // length, is skipped silently. For example, with length 100, offset 96 writes
                    // bytes 96 to 99, but offset 97 is skipped.
                    if (offset < MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE ||
                        offset + sizeof(int) > length)
                        continue;

                    *(int*)(start + offset) = -1;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        internal static void DeleteMany(List<int> offsets, IMemoryMappedStorageFile file)
        {
            // Int offsets are widened to long, which loses nothing, and are then handled by the
            // memory-mapped long overload.
            DeleteMany(offsets.ConvertAll(o => (long)o), file);
        }

        internal static void Delete(long offset, LockedStorageFile file)
        {
            DeleteMany(new List<long> { offset }, file);
        }

        internal static void DeleteMany(List<long> offsets, LockedStorageFile file)
        {
            if (offsets.Count == 0)
                return;

            // The writer is acquired once and reused for every offset in the list.
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
            try
            {
                foreach (long offset in offsets)
                {
                    // Each offset is a seek from the start of the file, so it counts the file
                    // header.
                    writer.GetInnerStream().Seek(offset, SeekOrigin.Begin);
                    writer.WriteInt32(-1);
                }
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }
    }
}
