/*
 * Fixed-size, one-byte-packed record of one link between a source and a destination object. It
 * holds the owner, the timestamp and a 16-byte guid inline, so the whole struct can be stored as
 * raw bytes. A row whose Id is -1 counts as empty. The static helpers take the row by ref and pin
 * its guid buffer to turn it into a Guid or a byte array.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One link realization (a link such as a merge between two objects); the owner sits where
    /// AclObjectRow reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct LinkRealizationRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal long Timestamp;
        internal int LinkId;
        internal int SrcId;
        internal int DstId;

        /// <summary>
        /// 4-byte Id, 16 guid bytes, 4-byte OwnerId, 8-byte Timestamp, then 4 bytes each for
        /// LinkId, SrcId and DstId: 4+16+4+8+4+4+4 = 44 with Pack = 1.
        /// </summary>
        internal const int StructSize = 44;
        internal const int GUID_LENGTH = 16;

        internal LinkRealizationRow(
            int id,
            int linkId,
            int srcId,
            int dstId,
            int ownerId,
            long timestamp,
            Guid guid)
        {
            // Zeroes every field, the fixed guid buffer included, before the assignments, so no
            // field is left unassigned.
            this = default(LinkRealizationRow);
            Id = id;
            LinkId = linkId;
            SrcId = srcId;
            DstId = dstId;
            OwnerId = ownerId;
            Timestamp = timestamp;
            fixed (byte* guidPointer = Guid)
                WriteGuid.ToRowField(guid, guidPointer);
        }

        internal static readonly LinkRealizationRow Empty = new LinkRealizationRow { Id = -1 };

        internal static bool IsEmpty(ref LinkRealizationRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref LinkRealizationRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref LinkRealizationRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
