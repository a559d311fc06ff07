/*
 * Describes the 40-byte packed layout of a version 1 file-to-upload row: a 16-byte id followed by
 * the revision id, segment count, total size and timestamp. Whether a row is empty is decided by
 * NewRevisionId alone.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// File-to-upload row of version 1 files, with no hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct FileToUploadInfoRow_Version1
    {
        internal const Int16 VERSION = 1;

        /// <summary>
        /// With Pack = 1 the sizes add up to 16 + 4 + 4 + 8 + 8 = 40, matching SIZE_OF.
        /// </summary>
        internal fixed byte Id[16];
        internal int NewRevisionId;
        internal int NumSegments;
        internal long TotalSize;
        internal long Timestamp;

        internal const int SIZE_OF = 40;
        internal const int GUID_LENGTH = 16;

        /// <summary>
        /// Deletion is marked by NewRevisionId -1. IsEmpty checks only that field, so the id bytes
        /// play no part.
        /// </summary>
        internal static readonly FileToUploadInfoRow_Version1 Empty = new FileToUploadInfoRow_Version1 { NewRevisionId = -1 };

        internal static bool IsEmpty(ref FileToUploadInfoRow_Version1 row)
        {
            return row.NewRevisionId == Empty.NewRevisionId;
        }

        internal static Guid GetGuid(ref FileToUploadInfoRow_Version1 row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetIdArray(ref FileToUploadInfoRow_Version1 row)
        {
            // Copies the 16 raw id bytes exactly as they are stored.
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Id)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
