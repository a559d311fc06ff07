/*
 * Fixes the byte layout of a version 2 revision row. Unused is gone and a one-byte HashAlgorithm
 * sits before the 16-byte Hash, so with Pack = 1 the fields add up to ROW_LENGTH, 58 bytes. Its
 * helpers copy the Guid and Hash fields to and from managed arrays through pinned pointers.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Revision row of version 2 files: a one-byte hash algorithm and a 16-byte hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct RevisionRow_Version2
    {
        internal int Id;
        internal fixed byte Guid[16];
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal byte Type;
        internal long Size;
        internal byte HashAlgorithm;
        internal fixed byte Hash[16];

        internal const int ROW_LENGTH = 58;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 16;

        internal static Guid GetGuid(ref RevisionRow_Version2 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref RevisionRow_Version2 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }

        /// <summary>
        /// Copies Math.Min(length, 16) bytes into a new array of length bytes; for a length of 32,
        /// the last 16 bytes stay zero.
        /// </summary>
        internal static byte[] GetHash(ref RevisionRow_Version2 row, int length)
        {
            byte[] result = new byte[length];
            fixed (byte* hashPointer = row.Hash)
                Marshal.Copy((IntPtr)hashPointer, result, 0, Math.Min(length, HASH_LENGTH));
            return result;
        }

        internal static void SetHash(ref RevisionRow_Version2 row, byte[] hash)
        {
            fixed (byte* hashPointer = row.Hash)
            {
                // Clearing first leaves zeroes after a shorter hash and all zeroes for null. A
                // 32-byte hash keeps only its first 16 bytes.
                new Span<byte>(hashPointer, HASH_LENGTH).Clear();
                if (hash != null)
                    Marshal.Copy(hash, 0, (IntPtr)hashPointer, Math.Min(hash.Length, HASH_LENGTH));
            }
        }
    }
}
