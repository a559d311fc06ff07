/*
 * Classification of a merge candidate, stored in a byte; values run 0 to 14 without gaps, and
 * NotClassified is zero, the value of an unset field.
 */
namespace PlasticPipe5.Codice.CM.Common
{
    public enum MergeCandidateStatus : byte
    {
        NotClassified = 0,
        NotLoaded = 1,
        SameRevision = 2,
        ConnectedRevision = 3,
        NotConnectedRevision = 4,
        AlreadySubtracted = 5,
        CopyMerge = 6,
        Merge = 7,
        SourceChanged = 8,
        DestinationChanged = 9,
        BothChanged = 10,
        NoneChanged = 11,
        CalculateConnected = 12,
        CalculateConnectedSameRevision = 13,
        CalculateCopyMerge = 14
    }
}
