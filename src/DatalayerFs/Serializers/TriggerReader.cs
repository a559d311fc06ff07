/*
 * Reads trigger rows from a locked storage file through LockedRowFile. ReadRow decodes each
 * variable-length row and IsLive drops rows whose Id is -1. ReadFirst decodes every matching row
 * and keeps the first, or returns TriggerRow.Empty when there is none.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads TriggerRow rows from the repositories triggers file (see TriggerRow for the layout).
    /// </summary>
    internal static class TriggerReader
    {
        /// <summary>
        /// Reads the row at the reader's position and leaves the reader after it.
        /// </summary>
        internal static TriggerRow ReadNext(PlasticBinaryReader reader)
        {
            TriggerRow row = new TriggerRow();
            ReadRow(ref row, reader);
            return row;
        }

        internal static void ReadRow(ref TriggerRow row, PlasticBinaryReader reader)
        {
            // Fields come in a fixed order: four Int32 values, two bytes, three strings and a
            // final byte. A reader must follow this order exactly, because the rows carry no
            // length prefix.
            row.Id = reader.ReadInt32();
            row.OwnerId = reader.ReadInt32();
            row.AclId = reader.ReadInt32();
            row.Position = reader.ReadInt32();
            row.Type = reader.ReadByte();
            row.EventType = reader.ReadByte();
            row.Name = reader.ReadString();
            row.Path = reader.ReadString();
            row.Filter = reader.ReadString();
            row.RepositoryType = reader.ReadByte();
        }

        internal static List<TriggerRow> Read(IFindCondition<TriggerRow> condition, LockedStorageFile file)
        {
            return LockedRowFile<TriggerRow>.Read(condition, file, ReadRow, IsLive);
        }

        internal static List<TriggerRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static TriggerRow ReadFirst(IFindCondition<TriggerRow> condition, LockedStorageFile file)
        {
            List<TriggerRow> rows = Read(condition, file);
            return rows.Count == 0 ? TriggerRow.Empty : rows[0];
        }

        internal static bool IsLive(ref TriggerRow row)
        {
            // A row with Id -1 counts as deleted and is left out of every read.
            return row.Id != -1;
        }
    }
}
