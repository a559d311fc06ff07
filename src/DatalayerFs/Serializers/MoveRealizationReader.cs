using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads MoveRealizationRow rows from a move realizations file: Int32 Id, 16 guid bytes, Int32
    /// OwnerId, ItemId, SrcRevId and DstRevId, Int64 Timestamp, then strings SrcPath and DstPath.
    /// </summary>
    internal static class MoveRealizationReader
    {
        /// <summary>
        /// Reads the row at the reader's position and leaves the reader after it.
        /// </summary>
        internal static MoveRealizationRow ReadNext(PlasticBinaryReader reader)
        {
            MoveRealizationRow row = new MoveRealizationRow();
            ReadRow(ref row, reader);
            return row;
        }

        internal static void ReadRow(ref MoveRealizationRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.OwnerId = reader.ReadInt32();
            row.ItemId = reader.ReadInt32();
            row.SrcRevId = reader.ReadInt32();
            row.DstRevId = reader.ReadInt32();
            row.Timestamp = reader.ReadInt64();
            row.SrcPath = reader.ReadString();
            row.DstPath = reader.ReadString();
        }

        internal static List<MoveRealizationRow> Read(IFindCondition<MoveRealizationRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<MoveRealizationRow>.Read(condition, file, ReadRow, IsLive);
        }

        internal static List<MoveRealizationRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<long> ReadOffsets(IFindCondition<MoveRealizationRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<MoveRealizationRow>.ReadWithOffsets(condition, file, ReadRow, IsLive)
                .Select(r => r.Offset).ToList();
        }

        internal static bool IsLive(ref MoveRealizationRow row)
        {
            return row.Id != -1;
        }
    }
}
