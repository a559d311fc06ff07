/*
 * Describes the 73-byte packed version 4 file-to-upload row, with the same field order as version
 * 3 but a 32-byte hash. GetHash and SetHash copy through the pinned Hash buffer and never go past
 * HASH_LENGTH bytes.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// File-to-upload row of version 4 files: a 32-byte hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct FileToUploadInfoRow_Version4
    {
        internal const Int16 VERSION = 4;

        internal fixed byte Id[16];
        internal fixed byte Hash[32];
        internal byte HashAlgorithm;
        internal long TotalSize;
        internal long Timestamp;
        internal int NewRevisionId;
        internal int NumSegments;

        /// <summary>
        /// 16 + 32 + 1 + 8 + 8 + 4 + 4 = 73 bytes.
        /// </summary>
        internal const int SIZE_OF = 73;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;

        /// <summary>
        /// As in the earlier versions, IsEmpty checks only NewRevisionId.
        /// </summary>
        internal static readonly FileToUploadInfoRow_Version4 Empty = new FileToUploadInfoRow_Version4 { NewRevisionId = -1 };

        internal static bool IsEmpty(ref FileToUploadInfoRow_Version4 row)
        {
            return row.NewRevisionId == Empty.NewRevisionId;
        }

        internal static Guid GetId(ref FileToUploadInfoRow_Version4 row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetIdArray(ref FileToUploadInfoRow_Version4 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Id)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }

        internal static byte[] GetHash(ref FileToUploadInfoRow_Version4 row, int length)
        {
            // A 20-byte request returns just the first 20 of the 32 stored bytes; a request for
            // more than 32 is padded with zeros.
            byte[] result = new byte[length];
            fixed (byte* hashPointer = row.Hash)
                Marshal.Copy((IntPtr)hashPointer, result, 0, Math.Min(length, HASH_LENGTH));
            return result;
        }

        internal static void SetHash(ref FileToUploadInfoRow_Version4 row, byte[] hash)
        {
            fixed (byte* hashPointer = row.Hash)
            {
                // The buffer is cleared first, so a 20-byte hash fills bytes 0 to 19 and leaves
                // bytes 20 to 31 zero, and a null hash leaves all 32 bytes zero.
                new Span<byte>(hashPointer, HASH_LENGTH).Clear();
                if (hash != null)
                    Marshal.Copy(hash, 0, (IntPtr)hashPointer, Math.Min(hash.Length, HASH_LENGTH));
            }
        }
    }
}
