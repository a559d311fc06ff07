/*
 * Fixed-size, one-byte-packed record of one revision a purge selected. It holds the purge guid
 * inline, the path and extension offsets, the revision and changeset ids, the stored size and a
 * purged flag. PurgeRevisionWriter marks a deleted row with a RevisionId of -1 and sets IsPurged;
 * there is no Empty row.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A revision selected by a purge, with its storage size and whether it is already purged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct PurgeRevisionRow
    {
        internal const Int16 VERSION = 1;

        internal fixed byte PurgeId[16];
        internal long PathOffset;
        internal uint ExtensionOffset;
        internal int RevisionId;
        internal int ChangesetId;
        internal long StorageSize;
        internal bool IsPurged;

        /// <summary>
        /// 16 guid bytes + 8 PathOffset + 4 ExtensionOffset + 4 RevisionId + 4 ChangesetId + 8
        /// StorageSize + 1 for the bool = 45 with Pack = 1.
        /// </summary>
        internal const int StructSize = 45;
        internal const int GUID_LENGTH = 16;

        internal PurgeRevisionRow(
            Guid purgeId,
            long pathOffset,
            uint extensionOffset,
            int revisionId,
            int changesetId,
            long storageSize,
            bool isPurged)
        {
            // Zeroes the struct, guid buffer included, before the fields are set.
            this = default(PurgeRevisionRow);
            fixed (byte* guidPointer = PurgeId)
                WriteGuid.ToRowField(purgeId, guidPointer);
            PathOffset = pathOffset;
            ExtensionOffset = extensionOffset;
            RevisionId = revisionId;
            ChangesetId = changesetId;
            StorageSize = storageSize;
            IsPurged = isPurged;
        }

        internal static Guid GetPurgeId(ref PurgeRevisionRow row)
        {
            fixed (byte* guidPointer = row.PurgeId)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetPurgeIdArray(ref PurgeRevisionRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.PurgeId)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
