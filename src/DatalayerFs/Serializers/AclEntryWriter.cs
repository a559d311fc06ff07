/*
 * Turns AclEntry objects into AclEntryRow rows and appends them all in one call. The caller
 * supplies the first id and the SEID ids, and seidIds is read in step with entries, so it must
 * have at least entries.Length items. The permission flags are stored as their int values.
 */
using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes AclEntryRow rows: entries[i], for the SEID with id seidIds[i], gets the id
    /// firstId + i.
    /// </summary>
    internal static class AclEntryWriter
    {
        internal static void Write(
            int aclId, int firstId, AclEntry[] entries, int[] seidIds, IMemoryMappedStorageFile file)
        {
            AclEntryRow[] rows = new AclEntryRow[entries.Length];

            for (int i = 0; i < entries.Length; i++)
            {
                // Ids are consecutive: with firstId 10 and three entries, the rows get ids 10, 11
                // and 12.
                rows[i].Id = firstId + i;
                rows[i].AclId = aclId;
                rows[i].SeidId = seidIds[i];
                rows[i].Granted = (int)entries[i].Perm.Granted;
                rows[i].Denied = (int)entries[i].Perm.Denied;
                rows[i].OverrideGranted = (int)entries[i].Perm.OverrideGranted;
                rows[i].OverrideDenied = (int)entries[i].Perm.OverrideDenied;
            }

            RowFile<AclEntryRow>.Append(rows, file);
        }

        /// <summary>
        /// The override fields are left at 0, so this row has no override grants or denials.
        /// </summary>
        internal static void WriteSingleForTesting(
            int aclId, int entryId, int seidId, int granted, int denied, IMemoryMappedStorageFile file)
        {
            AclEntryRow row = new AclEntryRow();
            row.Id = entryId;
            row.AclId = aclId;
            row.SeidId = seidId;
            row.Granted = granted;
            row.Denied = denied;

            RowFile<AclEntryRow>.Append(ref row, file);
        }
    }
}
