/*
 * Turns AclInheritanceEntry objects, or a single caller-built link, into AclInheritanceEntryRow
 * rows and appends them to the file.
 */
using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes AclInheritanceEntryRow rows: the ACLs that an ACL inherits from.
    /// </summary>
    internal static class AclInheritanceEntryWriter
    {
        internal static void Write(
            int aclId, int firstId, AclInheritanceEntry[] entries, IMemoryMappedStorageFile file)
        {
            AclInheritanceEntryRow[] rows = new AclInheritanceEntryRow[entries.Length];

            for (int i = 0; i < entries.Length; i++)
            {
                // As with ACL entries, ids run from firstId: firstId 5 with two entries gives ids
                // 5 and 6.
                rows[i].Id = firstId + i;
                rows[i].AclId = aclId;
                // The entry's AclId is the inherited ACL, narrowed to int to fit the row.
                rows[i].InheritedId = (int)entries[i].AclId;
            }

            RowFile<AclInheritanceEntryRow>.Append(rows, file);
        }

        /// <summary>
        /// Appends one link with an id the caller chooses, and does no check for duplicates.
        /// </summary>
        internal static void WriteSingle(int aclId, int entryId, int inheritedAclId, IMemoryMappedStorageFile file)
        {
            AclInheritanceEntryRow row = new AclInheritanceEntryRow();
            row.Id = entryId;
            row.AclId = aclId;
            row.InheritedId = inheritedAclId;

            RowFile<AclInheritanceEntryRow>.Append(ref row, file);
        }
    }
}
