/*
 * Appends ACL rows and rewrites the creator of an existing ACL found by id.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes AclRow rows.
    /// </summary>
    internal static class AclWriter
    {
        internal static void Write(ref AclRow row, IMemoryMappedStorageFile file)
        {
            RowFile<AclRow>.Append(ref row, file);
        }

        internal static void UpdateCreator(int aclId, int creatorId, IMemoryMappedStorageFile file)
        {
            // Live rows with that id get the new creator. If no row has it, nothing is written and
            // no error is raised.
            RowFile<AclRow>.Update(
                new PredicateCondition<AclRow>((ref AclRow r) => r.Id == aclId),
                file,
                AclReader.IsLive,
                (ref AclRow r) => r.CreatorId = creatorId);
        }
    }
}
