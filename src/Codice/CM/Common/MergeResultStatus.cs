/*
 * Lists the outcomes of a merge calculation, from an ancestor being found to the merge needing no
 * work.
 */
namespace Codice.CM.Common
{
    public enum MergeResultStatus
    {
        AncestorCalculated,
        AncestorNotFound,
        MergeNotNeeded,
        AlreadySubtracted,
        MergeNotNeededAlreadyConnected,
        NotConnected,
        InvalidInterval,
        MergeToResultMergeNeeded,
    }
}
