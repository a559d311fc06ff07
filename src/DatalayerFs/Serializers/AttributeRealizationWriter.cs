/*
 * Builds attribute realization rows and appends them, or changes existing rows in place through
 * RowFile.Update with the live filter. Values are stored apart in a values file, and rows point to
 * them by offset. A caller gets the offset from GetValueOffset first and then passes it to Write,
 * WriteManyWithSameValueOffset or UpdateValueOrWriteNew. Deleting sets Id to -1, and the row keeps
 * its place.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes AttributeRealizationRow rows; the values are in the attribute values file, which the
    /// rows point to by offset (-1: no value).
    /// </summary>
    internal static class AttributeRealizationWriter
    {
        /// <summary>
        /// A null value gives -1 and writes nothing to the values file. Otherwise the offset is the
        /// one NameWriter.Write returns.
        /// </summary>
        internal static long GetValueOffset(string value, LockedStorageFile valuesFile)
        {
            if (value == null)
                return -1;

            return NameWriter.Write(value, valuesFile);
        }

        internal static void Write(
            int id,
            Guid guid,
            int ownerId,
            long timestamp,
            int attributeId,
            int sourceObjectId,
            long valueOffset,
            IMemoryMappedStorageFile file)
        {
            // BuildRow fills every field and sets the ACL to -1.
            AttributeRealizationRow row = BuildRow(
                id, guid, ownerId, timestamp, attributeId, sourceObjectId, valueOffset);

            RowFile<AttributeRealizationRow>.Append(ref row, file);
        }

        /// <summary>
        /// One row per source object, with consecutive ids from startingId and new guids.
        /// </summary>
        internal static void WriteManyWithSameValueOffset(
            int startingId,
            int ownerId,
            long timestamp,
            int attributeId,
            List<int> sourceObjectIds,
            long valueOffset,
            IMemoryMappedStorageFile file)
        {
            // One value offset serves all the rows, so the value is stored only once. For example,
            // startingId 100 with source objects 7, 8 and 9 gives ids 100, 101 and 102, each with
            // its own new guid.
            AttributeRealizationRow[] rows = new AttributeRealizationRow[sourceObjectIds.Count];

            for (int i = 0; i < sourceObjectIds.Count; i++)
            {
                rows[i] = BuildRow(
                    startingId + i, Guid.NewGuid(), ownerId, timestamp,
                    attributeId, sourceObjectIds[i], valueOffset);
            }

            RowFile<AttributeRealizationRow>.Append(rows, file);
        }

        /// <summary>
        /// Sets the value of the attribute on the object, or writes a new realization (with newId)
        /// when the object does not have the attribute yet.
        /// </summary>
        internal static void UpdateValueOrWriteNew(
            int newId,
            Guid guid,
            int ownerId,
            long timestamp,
            int attributeId,
            int sourceObjectId,
            long valueOffset,
            IMemoryMappedStorageFile file)
        {
            // Live rows with this attribute on this source object get the new value offset and
            // timestamp. Their Id, guid and owner stay as they are.
            int updated = RowFile<AttributeRealizationRow>.Update(
                new PredicateCondition<AttributeRealizationRow>(
                    (ref AttributeRealizationRow r) =>
                        r.AttributeId == attributeId && r.SourceObject == sourceObjectId),
                file,
                AttributeRealizationReader.IsLive,
                (ref AttributeRealizationRow r) =>
                {
                    r.ValueOffset = valueOffset;
                    r.Timestamp = timestamp;
                });

            // Only when Update changed no row is a new row written. newId, guid and ownerId are
            // used only in that case.
            if (updated > 0)
                return;

            Write(newId, guid, ownerId, timestamp, attributeId, sourceObjectId, valueOffset, file);
        }

        internal static void UpdateAttributeRealization(
            int id, long valueOffset, long timestamp, IMemoryMappedStorageFile file)
        {
            // Finds the row by realization id, not by attribute and object. If no live row has
            // that id, nothing changes.
            RowFile<AttributeRealizationRow>.Update(
                new PredicateCondition<AttributeRealizationRow>((ref AttributeRealizationRow r) => r.Id == id),
                file,
                AttributeRealizationReader.IsLive,
                (ref AttributeRealizationRow r) =>
                {
                    r.ValueOffset = valueOffset;
                    r.Timestamp = timestamp;
                });
        }

        internal static void DeleteAttributeRealization(int id, IMemoryMappedStorageFile file)
        {
            DeleteForCondition(
                new PredicateCondition<AttributeRealizationRow>((ref AttributeRealizationRow r) => r.Id == id),
                file);
        }

        /// <summary>
        /// Deleted rows keep their place, with an Id of -1.
        /// </summary>
        internal static void DeleteForCondition(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            // Only live rows can match, so rows already at -1 are not touched again. After this,
            // matched rows fail IsLive and disappear from reads.
            RowFile<AttributeRealizationRow>.Update(
                condition, file, AttributeRealizationReader.IsLive,
                (ref AttributeRealizationRow r) => r.Id = -1);
        }

        static AttributeRealizationRow BuildRow(
            int id, Guid guid, int ownerId, long timestamp, int attributeId, int sourceObjectId, long valueOffset)
        {
            AttributeRealizationRow row = new AttributeRealizationRow();
            row.Id = id;
            row.OwnerId = ownerId;
            // New realizations start with no ACL (-1). AclObjectWriter can set one later at byte
            // offset 24.
            row.AclId = -1;
            row.Timestamp = timestamp;
            row.AttributeId = attributeId;
            row.SourceObject = sourceObjectId;
            row.ValueOffset = valueOffset;

            unsafe
            {
                // row is a local, so its fixed Guid buffer can be passed straight to WriteGuid
                // without pinning.
                WriteGuid.ToRowField(guid, row.Guid);
            }

            return row;
        }
    }
}
