/*
 * Reads variable-length SecuredPathRow rows from a locked storage file through LockedRowFile.
 * ReadRow decodes each row and IsLive drops rows whose Id is -1. ReadFirst builds on Read, so it
 * decodes every matching row and then keeps the first.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads SecuredPathRow rows: Int32 Id, OwnerId and AclId, Int64 Timestamp, strings Path and
    /// Tag, then the count and the ids of the affected branches.
    /// </summary>
    internal static class SecuredPathReader
    {
        internal static void ReadRow(ref SecuredPathRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.OwnerId = reader.ReadInt32();
            row.AclId = reader.ReadInt32();
            row.Timestamp = reader.ReadInt64();
            row.Path = reader.ReadString();
            row.Tag = reader.ReadString();

            // The branch list is prefixed by its length. A count of 0 gives an empty array, never
            // null, which in SecuredPathRow means the path applies to all branches.
            int count = reader.ReadInt32();
            row.AffectedBranches = new int[count];
            for (int i = 0; i < count; i++)
                row.AffectedBranches[i] = reader.ReadInt32();
        }

        internal static List<SecuredPathRow> Read(IFindCondition<SecuredPathRow> condition, LockedStorageFile file)
        {
            // A missing file reads as no rows, so Read, ReadAll and ReadFirst all work without
            // one.
            if (file == null)
                return new List<SecuredPathRow>();

            return LockedRowFile<SecuredPathRow>.Read(condition, file, ReadRow, IsLive);
        }

        internal static List<SecuredPathRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static SecuredPathRow ReadFirst(IFindCondition<SecuredPathRow> condition, LockedStorageFile file)
        {
            List<SecuredPathRow> rows = Read(condition, file);
            return rows.Count == 0 ? SecuredPathRow.Empty : rows[0];
        }

        internal static bool IsLive(ref SecuredPathRow row)
        {
            return !SecuredPathRow.IsEmpty(ref row);
        }
    }
}
