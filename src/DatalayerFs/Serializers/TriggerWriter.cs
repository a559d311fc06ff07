/*
 * Adds, changes and removes trigger rows in the repositories triggers file, and WriteRow fixes the
 * layout of every row. A new trigger is built from a TriggerInfo and appended. A full update
 * rebuilds the live row with the same id through Rewrite and keeps its stored owner and ACL. ACL
 * changes and deletion overwrite one Int32 at a fixed offset inside each matching live row, and
 * those offsets rely on the field order in WriteRow.
 */
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes TriggerRow rows to the repositories triggers file. A deleted trigger keeps its place
    /// with an Id of -1.
    /// </summary>
    internal static class TriggerWriter
    {
        /// <summary>
        /// Appends one row built from the trigger with the given owner and ACL, taking its id from
        /// trigger.Id.
        /// </summary>
        internal static void Write(TriggerInfo trigger, int ownerId, int aclId, LockedStorageFile file)
        {
            TriggerRow row = BuildRow(trigger, ownerId, aclId);
            LockedRowFile<TriggerRow>.Append(new[] { row }, file, WriteRow);
        }

        /// <summary>
        /// Writes the row at the writer's current position in the same layout as every other row
        /// here; it acquires, commits and releases nothing itself.
        /// </summary>
        internal static void WriteSingle(TriggerRow row, PlasticBinaryWriter writer)
        {
            WriteRow(ref row, writer);
        }

        /// <summary>
        /// Sets the name, type, event, position, script, filter and repository type of the
        /// trigger with the same id; its owner and ACL stay.
        /// </summary>
        internal static void Update(TriggerInfo trigger, LockedStorageFile file)
        {
            int id = (int)trigger.Id;

            // Name, path and filter may change length, so the row goes through Rewrite instead of
            // being patched in place as EditField does. Only rows accepted by TriggerReader.IsLive
            // are considered.
            LockedRowFile<TriggerRow>.Rewrite(
                new PredicateCondition<TriggerRow>((ref TriggerRow r) => r.Id == id),
                file, TriggerReader.ReadRow, WriteRow, TriggerReader.IsLive,
                (ref TriggerRow r) =>
                {
                    // Owner and ACL come from the stored row, so Update never changes them.
                    TriggerRow updated = BuildRow(trigger, r.OwnerId, r.AclId);
                    r = updated;
                });
        }

        internal static void UpdateAcl(int triggerId, int aclId, LockedStorageFile file)
        {
            // AclId is the third Int32 in WriteRow's order, after Id at 0 and OwnerId at 4, so it
            // sits sizeof(int) * 2 = 8 bytes from the row start.
            EditField(triggerId, sizeof(int) * 2, aclId, file);
        }

        internal static void DeleteTrigger(int triggerId, LockedStorageFile file)
        {
            // Offset 0 is the Id. Writing -1 there makes TriggerRow.IsEmpty true for the row,
            // while the rest of its bytes stay where they are.
            EditField(triggerId, 0, -1, file);
        }

        static void EditField(int triggerId, int fieldOffset, int value, LockedStorageFile file)
        {
            // Every live row whose Id matches is patched, so no match changes nothing and several
            // matches are all changed. Only the leading fixed-size fields can be edited this way,
            // because their offsets do not depend on the strings.
            foreach (RowWithOffset<TriggerRow> row in LockedRowFile<TriggerRow>.ReadWithOffsets(
                new PredicateCondition<TriggerRow>((ref TriggerRow r) => r.Id == triggerId),
                file, TriggerReader.ReadRow, TriggerReader.IsLive))
            {
                // The writer is released in the finally block even if Seek or WriteInt32 throws.
                PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
                try
                {
                    writer.GetInnerStream().Seek(row.Offset + fieldOffset, SeekOrigin.Begin);
                    writer.WriteInt32(value);
                }
                finally
                {
                    file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
                }
            }
        }

        /// <summary>
        /// Four Int32s and two bytes come first, so only the first 18 bytes have fixed offsets. The
        /// strings follow and RepositoryType comes last, and a null string is written as empty.
        /// </summary>
        static void WriteRow(ref TriggerRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.AclId);
            writer.WriteInt32(row.Position);
            writer.WriteByte(row.Type);
            writer.WriteByte(row.EventType);
            writer.WriteString(row.Name ?? string.Empty);
            writer.WriteString(row.Path ?? string.Empty);
            writer.WriteString(row.Filter ?? string.Empty);
            writer.WriteByte(row.RepositoryType);
        }

        static TriggerRow BuildRow(TriggerInfo trigger, int ownerId, int aclId)
        {
            TriggerRow row = new TriggerRow();
            row.Id = (int)trigger.Id;
            row.OwnerId = ownerId;
            row.AclId = aclId;
            row.Position = trigger.Position;
            row.Type = (byte)trigger.Type;
            row.EventType = (byte)trigger.EventType;
            row.Name = trigger.Name;
            row.Path = trigger.Path;
            row.Filter = trigger.Filter;
            row.RepositoryType = (byte)trigger.RepositoryType;
            return row;
        }
    }
}
