/*
 * Fixed layout of an upload row, packed to 1 byte so the fields follow one another with no padding
 * and match the bytes of the memory-mapped file. The helpers copy the id and the hash between the
 * fixed buffers and managed arrays, pinning the buffers with fixed while they do.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A file being uploaded in segments, with its final size and hash. The same layout as FileToUploadInfoRow_Version4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct FileToUploadInfoRow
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
        /// 16 + 32 + 1 + 8 + 8 + 4 + 4 = 73, the size of the packed fields above, so it must change
        /// whenever they change.
        /// </summary>
        internal const int StructSize = 73;
        internal const int SIZE_OF = 73;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;

        internal static readonly FileToUploadInfoRow Empty = new FileToUploadInfoRow { NewRevisionId = -1 };

        internal static bool IsEmpty(ref FileToUploadInfoRow row)
        {
            // Only NewRevisionId is compared, against the -1 set in Empty, so a live upload must
            // never have that revision id.
            return row.NewRevisionId == Empty.NewRevisionId;
        }

        internal static Guid GetId(ref FileToUploadInfoRow row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetIdArray(ref FileToUploadInfoRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Id)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }

        internal static byte[] GetHash(ref FileToUploadInfoRow row, int length)
        {
            byte[] result = new byte[length];
            fixed (byte* hashPointer = row.Hash)
                Marshal.Copy((IntPtr)hashPointer, result, 0, Math.Min(length, HASH_LENGTH));
            return result;
        }

        internal static void SetHash(ref FileToUploadInfoRow row, byte[] hash)
        {
            fixed (byte* hashPointer = row.Hash)
            {
                // All 32 bytes are zeroed first, so a shorter or null hash leaves none of the
                // previous hash's bytes behind.
                new Span<byte>(hashPointer, HASH_LENGTH).Clear();
                if (hash != null)
                    Marshal.Copy(hash, 0, (IntPtr)hashPointer, Math.Min(hash.Length, HASH_LENGTH));
            }
        }
    }
}
