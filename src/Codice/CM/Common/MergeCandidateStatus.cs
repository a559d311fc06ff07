/*
 * Lists the classification states a merge candidate can be given.
 */
namespace Codice.CM.Common
{
    /// <summary>
    /// The byte backing type caps the values at 0 to 255, which these fifteen implicit values (0 to
    /// 14) stay well within.
    /// </summary>
    public enum MergeCandidateStatus : byte
    {
        NotClassified,
        NotLoaded,
        SameRevision,
        ConnectedRevision,
        NotConnectedRevision,
        AlreadySubtracted,
        CopyMerge,
        Merge,
        SourceChanged,
        DestinationChanged,
        BothChanged,
        NoneChanged,
        CalculateConnected,
        CalculateConnectedSameRevision,
        CalculateCopyMerge,
    }
}
