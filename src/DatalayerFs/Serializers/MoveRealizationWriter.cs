/*
 * Serializes MoveRealizationRow rows field by field and appends them through LockedRowFile, either
 * one row or a batch.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends MoveRealizationRow rows (see MoveRealizationReader for the layout).
    /// </summary>
    internal static class MoveRealizationWriter
    {
        internal static void Write(MoveRealizationRow row, LockedStorageFile file)
        {
            // A single row goes through the batch path, so it gets the same commit and rollback.
            Write(new List<MoveRealizationRow> { row }, file);
        }

        internal static void Write(List<MoveRealizationRow> rows, LockedStorageFile file)
        {
            LockedRowFile<MoveRealizationRow>.Append(rows, file, WriteRow);
        }

        internal static void WriteRow(ref MoveRealizationRow row, PlasticBinaryWriter writer)
        {
            // The field order must match MoveRealizationReader.ReadRow exactly, or every later
            // field and row is misread.
            writer.WriteInt32(row.Id);
            // A null guid becomes a new 16-byte array, so the reader's fixed 16-byte read stays
            // aligned. Null paths are written as empty strings and read back as empty.
            writer.WriteBytes(row.Guid ?? new byte[16], 0, 16);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.ItemId);
            writer.WriteInt32(row.SrcRevId);
            writer.WriteInt32(row.DstRevId);
            writer.WriteInt64(row.Timestamp);
            writer.WriteString(row.SrcPath ?? string.Empty);
            writer.WriteString(row.DstPath ?? string.Empty);
        }
    }
}
