/*
 * Byte-backed merge-to source kinds with fixed values 0 to 3.
 */
namespace WebAdmin.WebApi.Requests
{
    public enum MergeToSourceType : byte
    {
        Branch = 0,
        Shelve = 1,
        Label = 2,
        Changeset = 3,
    }
}
