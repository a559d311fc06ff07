/*
 * Appends attribute definition rows and changes them in place, finding rows by id or by guid with
 * AttributeReader.IsLive as the filter. Names live in a names file, and a row holds the offset
 * that NameWriter returns. Deleting sets Id to -1 and keeps the row's place.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes AttributeRow rows to an attributes data file; the names are in the attribute names
    /// file, which the rows point to by offset.
    /// </summary>
    internal static class AttributeWriter
    {
        internal static void Write(
            AttributeInfo attribute, long nameOffset, int ownerId, IMemoryMappedStorageFile file)
        {
            // The attribute's long ids are narrowed to int. The timestamp is stored as the ticks
            // of its UTC time.
            AttributeRow row = BuildRow(
                (int)attribute.Id, attribute.GUID, nameOffset, ownerId,
                (int)attribute.FIdAcl, attribute.UtcTimeStamp.Ticks);

            RowFile<AttributeRow>.Append(ref row, file);
        }

        /// <summary>
        /// Returns the id of the attribute with that guid, writing it with newId first if there is
        /// none.
        /// </summary>
        internal static long GetIdFromGuidOrWriteNew(
            int newId,
            Guid guid,
            long nameOffset,
            int ownerId,
            long aclId,
            long timestamp,
            IMemoryMappedStorageFile file)
        {
            // Looks among live rows for an existing row with that guid, so a deleted attribute
            // with the same guid is not reused.
            AttributeRow existing = RowFile<AttributeRow>.ReadFirst(
                ByGuid(guid), file, AttributeReader.IsLive, AttributeRow.Empty);

            // When a row is found, its stored id is returned, and newId, nameOffset and the other
            // arguments are ignored.
            if (!AttributeRow.IsEmpty(ref existing))
                return existing.Id;

            // aclId comes in as a long and is narrowed to int for the row.
            AttributeRow row = BuildRow(newId, guid, nameOffset, ownerId, (int)aclId, timestamp);
            RowFile<AttributeRow>.Append(ref row, file);
            return newId;
        }

        /// <summary>
        /// False when no attribute has that guid.
        /// </summary>
        internal static bool TryUpdateAttributeTimestamp(Guid guid, long timestamp, IMemoryMappedStorageFile file)
        {
            // Update returns the number of rows it changed, so a count above 0 means a row with
            // that guid was found.
            return RowFile<AttributeRow>.Update(
                ByGuid(guid), file, AttributeReader.IsLive,
                (ref AttributeRow r) => r.Timestamp = timestamp) > 0;
        }

        internal static void UpdateAttributeName(
            int attributeId, string newName, IMemoryMappedStorageFile file, LockedStorageFile namesFile)
        {
            // The name is written to the names file before the row is looked up. If no live row
            // has attributeId, the name is still appended.
            long nameOffset = NameWriter.Write(newName, namesFile);

            RowFile<AttributeRow>.Update(
                new PredicateCondition<AttributeRow>((ref AttributeRow r) => r.Id == attributeId),
                file,
                AttributeReader.IsLive,
                (ref AttributeRow r) => r.NameOffset = nameOffset);
        }

        /// <summary>
        /// The row keeps its place, with an Id of -1.
        /// </summary>
        internal static void DeleteAttribute(int attributeId, IMemoryMappedStorageFile file)
        {
            // After Id is set to -1 the row fails IsLive, so later reads and updates by id skip
            // it.
            RowFile<AttributeRow>.Update(
                new PredicateCondition<AttributeRow>((ref AttributeRow r) => r.Id == attributeId),
                file,
                AttributeReader.IsLive,
                (ref AttributeRow r) => r.Id = -1);
        }

        static IFindCondition<AttributeRow> ByGuid(Guid guid)
        {
            // Each row's guid is read out of its fixed field and compared, one row at a time.
            return new PredicateCondition<AttributeRow>(
                (ref AttributeRow r) => AttributeRow.GetGuid(ref r) == guid);
        }

        static AttributeRow BuildRow(int id, Guid guid, long nameOffset, int ownerId, int aclId, long timestamp)
        {
            AttributeRow row = new AttributeRow();
            row.Id = id;
            row.OwnerId = ownerId;
            row.AclId = aclId;
            row.Timestamp = timestamp;
            row.NameOffset = nameOffset;

            unsafe
            {
                WriteGuid.ToRowField(guid, row.Guid);
            }

            return row;
        }
    }
}
