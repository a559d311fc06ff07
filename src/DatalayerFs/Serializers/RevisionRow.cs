/*
 * Defines the packed revision row: 4 + 16 + 4 + 4 + 4 + 1 + 8 + 1 + 32 = 74 bytes, which matches
 * StructSize and the step RowFile uses. The hash sits in a fixed 32-byte buffer whatever the
 * algorithm, and the helpers copy it in and out through pinned pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One revision of the revisions data file: 74 bytes, as the integrity check and jettool read
    /// it, the hash algorithm in one byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct RevisionRow
    {
        internal const Int16 VERSION = 3;

        internal int Id;
        internal fixed byte Guid[16];
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal byte Type;
        internal long Size;
        internal byte HashAlgorithm;
        internal fixed byte Hash[32];

        internal const int StructSize = 74;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;

        internal static readonly RevisionRow Empty = new RevisionRow { Id = -1 };

        internal static bool IsEmpty(ref RevisionRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref RevisionRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref RevisionRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }

        internal static byte[] GetHash(ref RevisionRow row, int length)
        {
            // The result always has the requested length. With length 20 the first 20 stored bytes
            // are copied. With length 40 only 32 are copied, and bytes 32 to 39 stay zero.
            byte[] result = new byte[length];
            fixed (byte* hashPointer = row.Hash)
                Marshal.Copy((IntPtr)hashPointer, result, 0, Math.Min(length, HASH_LENGTH));
            return result;
        }

        internal static void SetHash(ref RevisionRow row, byte[] hash)
        {
            fixed (byte* hashPointer = row.Hash)
            {
                // Clearing first means a shorter hash is followed by zeros, not by the tail of the
                // previous hash. A null hash leaves all 32 bytes zero, and bytes past 32 are
                // dropped.
                new Span<byte>(hashPointer, HASH_LENGTH).Clear();
                if (hash != null)
                    Marshal.Copy(hash, 0, (IntPtr)hashPointer, Math.Min(hash.Length, HASH_LENGTH));
            }
        }
    }
}
