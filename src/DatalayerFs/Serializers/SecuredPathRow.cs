/*
 * Holds one secured path entry in memory. SecuredPathReader fills its fields and SecuredPathWriter
 * writes them in the same order.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A path secured with its own ACL, with the tag and the branches it applies to (none: all).
    /// </summary>
    internal struct SecuredPathRow
    {
        internal int Id;
        internal int OwnerId;
        internal int AclId;
        internal long Timestamp;
        internal string Path;
        internal string Tag;
        /// <summary>
        /// A null array and an empty array both write as a count of 0, so after a round trip null
        /// comes back as empty.
        /// </summary>
        internal int[] AffectedBranches;

        internal SecuredPathRow(
            int id,
            int ownerId,
            int aclId,
            long timestamp,
            string path,
            string tag,
            int[] affectedBranches)
        {
            Id = id;
            OwnerId = ownerId;
            AclId = aclId;
            Timestamp = timestamp;
            Path = path;
            Tag = tag;
            AffectedBranches = affectedBranches;
        }

        /// <summary>
        /// Empty sets every field, including an empty branch array, but only its Id of -1 marks a
        /// row as empty or deleted.
        /// </summary>
        internal static readonly SecuredPathRow Empty =
            new SecuredPathRow(-1, -1, -1, 0, string.Empty, string.Empty, new int[0]);

        internal static bool IsEmpty(ref SecuredPathRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
