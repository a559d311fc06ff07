/*
 * Writes an owner id or an ACL id straight into the mapped bytes of an object row, at fixed
 * offsets from the row start. The row start usually comes from AclObjectReader.ReadOffset.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Edits the owner or the ACL of the object whose row starts at offset (see AclObjectRow).
    /// </summary>
    internal static unsafe class AclObjectWriter
    {
        /// <summary>
        /// 20 is the 4-byte Id plus the 16-byte field block in AclObjectRow. 24 adds the 4-byte
        /// OwnerId.
        /// </summary>
        const int OwnerIdOffset = 20;
        const int AclIdOffset = 24;

        internal static void UpdateObjectAcl(long offset, int aclId, IMemoryMappedStorageFile file)
        {
            WriteInt(offset + AclIdOffset, aclId, file);
        }

        internal static void UpdateObjectOwner(long offset, int ownerId, IMemoryMappedStorageFile file)
        {
            WriteInt(offset + OwnerIdOffset, ownerId, file);
        }

        static void WriteInt(long position, int value, IMemoryMappedStorageFile file)
        {
            long length;
            byte* start = file.AcquireEditPointer(out length);
            try
            {
                // The check covers only the file length. A position inside the file but not at a
                // row start is still written.
                if (position + sizeof(int) > length)
                    throw new System.ArgumentOutOfRangeException(nameof(position), position, "No row at that offset");

                *(int*)(start + position) = value;
            }
            finally
            {
                // The edit pointer is released in finally, also when the range check throws.
                file.ReleaseEditPointer();
            }
        }
    }
}
