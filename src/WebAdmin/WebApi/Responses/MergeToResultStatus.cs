/*
 * Byte-backed merge-to outcomes; OK is 0 and thus the default value.
 */
namespace WebAdmin.WebApi.Responses
{
    public enum MergeToResultStatus : byte
    {
        OK = 0,
        AncestorNotFound = 1,
        MergeNotNeeded = 2,
        Conflicts = 3,
        DestinationChanges = 4,
        Error = 5,
        MultipleHeads = 6,
    }
}
