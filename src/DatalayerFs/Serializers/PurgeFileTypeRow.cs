/*
 * Fixed-size, one-byte-packed record that ties a purge's guid to a file extension offset and a
 * cutoff timestamp. It has no Empty row; PurgeFileTypeReader treats a BeforeTimeStamp of -1 as
 * deleted.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A file extension a purge applies to, and the date before which its revisions are purged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct PurgeFileTypeRow
    {
        internal const Int16 VERSION = 1;

        internal fixed byte PurgeId[16];
        internal uint ExtensionOffset;
        internal long BeforeTimeStamp;

        /// <summary>
        /// 16 guid bytes, a 4-byte ExtensionOffset and an 8-byte BeforeTimeStamp make 28 bytes with
        /// Pack = 1.
        /// </summary>
        internal const int StructSize = 28;
        internal const int GUID_LENGTH = 16;

        internal PurgeFileTypeRow(
            Guid purgeId,
            uint extensionOffset,
            long beforeTimeStamp)
        {
            // Zeroes the struct, guid buffer included, before it is filled in.
            this = default(PurgeFileTypeRow);
            fixed (byte* guidPointer = PurgeId)
                WriteGuid.ToRowField(purgeId, guidPointer);
            ExtensionOffset = extensionOffset;
            BeforeTimeStamp = beforeTimeStamp;
        }

        internal static Guid GetPurgeId(ref PurgeFileTypeRow row)
        {
            fixed (byte* guidPointer = row.PurgeId)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Returns the raw 16 bytes of the field, while GetPurgeId converts them through ReadGuid.
        /// </summary>
        internal static byte[] GetPurgeIdArray(ref PurgeFileTypeRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.PurgeId)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
