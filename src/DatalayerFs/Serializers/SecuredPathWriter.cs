using System.Linq;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes SecuredPathRow rows (see SecuredPathReader for the layout). Rows have different
    /// lengths, so changes write the file again.
    /// </summary>
    internal static class SecuredPathWriter
    {
        internal static void Write(ref SecuredPathRow row, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Append(new[] { row }, file, WriteRow);
        }

        /// <summary>
        /// Replaces the row with the same id.
        /// </summary>
        internal static void Update(ref SecuredPathRow row, LockedStorageFile file)
        {
            SecuredPathRow updated = row;

            LockedRowFile<SecuredPathRow>.Rewrite(
                new PredicateCondition<SecuredPathRow>((ref SecuredPathRow r) => r.Id == updated.Id),
                file, SecuredPathReader.ReadRow, WriteRow, SecuredPathReader.IsLive,
                (ref SecuredPathRow r) => r = updated);
        }

        /// <summary>
        /// Drops the row of the secured path.
        /// </summary>
        internal static void Delete(int id, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Rewrite(
                new PredicateCondition<SecuredPathRow>((ref SecuredPathRow r) => r.Id == id),
                file, SecuredPathReader.ReadRow, WriteRow, SecuredPathReader.IsLive,
                (ref SecuredPathRow r) => r.Id = SecuredPathRow.Empty.Id);
        }

        /// <summary>
        /// A deleted branch is no longer among the branches any secured path applies to.
        /// </summary>
        internal static void DeleteBranchReferences(int branchId, LockedStorageFile file)
        {
            LockedRowFile<SecuredPathRow>.Rewrite(
                new PredicateCondition<SecuredPathRow>(
                    (ref SecuredPathRow r) => r.AffectedBranches != null && r.AffectedBranches.Contains(branchId)),
                file, SecuredPathReader.ReadRow, WriteRow, SecuredPathReader.IsLive,
                (ref SecuredPathRow r) => r.AffectedBranches = r.AffectedBranches.Where(b => b != branchId).ToArray());
        }

        static void WriteRow(ref SecuredPathRow row, PlasticBinaryWriter writer)
        {
            if (SecuredPathRow.IsEmpty(ref row))
                return;

            writer.WriteInt32(row.Id);
            writer.WriteInt32(row.OwnerId);
            writer.WriteInt32(row.AclId);
            writer.WriteInt64(row.Timestamp);
            writer.WriteString(row.Path ?? string.Empty);
            writer.WriteString(row.Tag ?? string.Empty);

            int[] branches = row.AffectedBranches ?? new int[0];
            writer.WriteInt32(branches.Length);
            foreach (int branch in branches)
                writer.WriteInt32(branch);
        }
    }
}
