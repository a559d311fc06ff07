using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes SecuredItemRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class SecuredItemWriter
    {
        internal static void Write(ref SecuredItemRow row, IMemoryMappedStorageFile file)
        {
            RowFile<SecuredItemRow>.Append(ref row, file);
        }

        /// <summary>
        /// Returns the row that secures the item for the branch (-1: all branches), writing one
        /// with id and the given ACL, tag, owner and time when there is none.
        /// </summary>
        internal static SecuredItemRow GetExistingOrWriteNew(
            int id,
            int itemId,
            int aclId,
            int affectedBranchId,
            int tagOffset,
            int ownerId,
            long timestamp,
            IMemoryMappedStorageFile file)
        {
            SecuredItemRow existing = RowFile<SecuredItemRow>.ReadFirst(
                new PredicateCondition<SecuredItemRow>((ref SecuredItemRow r) =>
                    r.ItemId == itemId && r.AffectedBranchId == affectedBranchId),
                file,
                SecuredItemReader.IsLive,
                SecuredItemRow.Empty);

            if (!SecuredItemRow.IsEmpty(ref existing))
                return existing;

            SecuredItemRow row = new SecuredItemRow();
            row.Id = id;
            row.ItemId = itemId;
            row.AclId = aclId;
            row.AffectedBranchId = affectedBranchId;
            row.TagOffset = tagOffset;
            row.OwnerId = ownerId;
            row.Timestamp = timestamp;

            Write(ref row, file);
            return row;
        }

        internal static void UpdateTag(int id, int tagOffset, IMemoryMappedStorageFile file)
        {
            RowFile<SecuredItemRow>.Update(
                new PredicateCondition<SecuredItemRow>((ref SecuredItemRow r) => r.Id == id),
                file,
                SecuredItemReader.IsLive,
                (ref SecuredItemRow r) => r.TagOffset = tagOffset);
        }
    }
}
