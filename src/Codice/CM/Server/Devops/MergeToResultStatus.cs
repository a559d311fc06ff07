/*
 * Enumerates the outcomes of a merge-to operation, stored as a byte, with OK as zero.
 */
namespace Codice.CM.Server.Devops
{
    public enum MergeToResultStatus : byte {
        OK,
        AncestorNotFound,
        MergeNotNeeded,
        Conflicts,
        DestinationChanges,
        Error,
        MultipleHeads
    }
}
