/*
 * Serializes replication sources into a locked row file. Appending builds a row from the
 * ReplicationSource and writes it through WriteRow. Update rewrites the matching rows by reading
 * each with ReplicationSourceReader.Read and writing it back with WriteRow, so reader and writer
 * must keep the same field order.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes ReplicationSourceRow rows (see ReplicationSourceReader for the layout).
    /// </summary>
    internal static class ReplicationSourceWriter
    {
        internal static void Write(ReplicationSource source, LockedStorageFile file)
        {
            // Append takes an array, so the single row is wrapped in one.
            LockedRowFile<ReplicationSourceRow>.Append(new[] { BuildRow(source) }, file, WriteRow);
        }

        internal static void Write(ReplicationSourceRow row, PlasticBinaryWriter writer)
        {
            WriteRow(ref row, writer);
        }

        /// <summary>
        /// Sets the server and repository of the source with the same id.
        /// </summary>
        internal static void Update(ReplicationSource source, LockedStorageFile file)
        {
            int id = (int)source.ObjId;
            ReplicationSourceRow updated = BuildRow(source);

            LockedRowFile<ReplicationSourceRow>.Rewrite(
                new PredicateCondition<ReplicationSourceRow>((ref ReplicationSourceRow r) => r.Id == id),
                file, ReplicationSourceReader.Read, WriteRow, ReplicationSourceReader.IsLive,
                (ref ReplicationSourceRow r) =>
                {
                    // Only the repository and server change; the stored Id and Guid are kept.
                    r.Repository = updated.Repository;
                    r.Server = updated.Server;
                });
        }

        static ReplicationSourceRow BuildRow(ReplicationSource source)
        {
            ReplicationSourceRow row = new ReplicationSourceRow();
            row.Id = (int)source.ObjId;
            row.Guid = source.GUID.ToByteArray();
            // Nulls become empty strings, so the row always has strings to write.
            row.Repository = source.Repository ?? string.Empty;
            row.Server = source.Server ?? string.Empty;
            return row;
        }

        static void WriteRow(ref ReplicationSourceRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            // Exactly 16 bytes, the count ReplicationSourceReader reads back; a null guid writes
            // 16 zero bytes.
            writer.WriteBytes(row.Guid ?? new byte[16], 0, 16);
            writer.WriteString(row.Repository ?? string.Empty);
            writer.WriteString(row.Server ?? string.Empty);
        }
    }
}
