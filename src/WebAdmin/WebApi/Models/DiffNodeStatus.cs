/*
 * Byte-backed change kinds for a diff node, numbered from 0 (Added) to 5.
 */
namespace WebAdmin.WebApi.Models
{
    public enum DiffNodeStatus : byte
    {
        Added,
        Deleted,
        Moved,
        Changed,
        Merged,
        FsProtectionChanged
    }
}
