/*
 * Lists the progress states a replication reports, grouped by numeric range.
 */
namespace Codice.CM.Common.Replication
{
    /// <summary>
    /// The enum is serializable, so these numbers are what gets stored or sent; changing one would
    /// misread existing values.
    /// </summary>
    [System.Serializable]
    public enum EnumReplicationStatus
    {
        /// <summary>
        /// Values 0 to 17 cover the fetch side, ending with FetchingFinished.
        /// </summary>
        OperationStartingFetch = 0,
        CalculatingInitialChangeset = 1,
        FetchingRevisions = 2,
        FetchingBranches = 4,
        FetchingItems = 5,
        FetchingLabels = 6,
        FetchingLinks = 7,
        FetchingChildren = 8,
        FetchingChangeSets = 9,
        FetchingMoveRealizations = 11,
        FetchingReviews = 12,
        FetchingAttributes = 13,
        FetchingACLs = 14,
        FetchingReferences = 15,
        FetchingSEIDs = 16,
        FetchingFinished = 17,
        /// <summary>
        /// Values 20 to 37 cover the push side, ending with PushingFinished.
        /// </summary>
        OperationStartingPush = 20,
        ReconcilingObjects = 21,
        PushingReferences = 22,
        ReconcilingACLs = 23,
        PushingBranches = 24,
        PushingItems = 25,
        PushingLinks = 26,
        PushingLabels = 27,
        PushingAttributes = 28,
        ProcessingBranches = 29,
        PushingChangeSets = 30,
        PushingRevisions = 31,
        PushingMoveRealizations = 33,
        PushingChildren = 34,
        PushingACLs = 36,
        PushingFinished = 37,
        /// <summary>
        /// 38 and 39 cover writing the data.
        /// </summary>
        IntroducingData = 38,
        DataWritten = 39,
        /// <summary>
        /// 50 to 52 are end states: abandoned, failed or finished.
        /// </summary>
        OperationAbandoned = 50,
        Error = 51,
        OperationFinished = 52
    }
}
