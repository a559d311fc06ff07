namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Merge response options.
    /// </summary>
    public enum MergeResultStatus : int
    {
        /// <summary>
        /// Ancestor has been identified.
        /// </summary>
        AncestorCalculated = 0,
        /// <summary>
        /// AncestorCalculated is the only status that is 0.
        /// </summary>
        AncestorNotFound = 1,
        MergeNotNeeded = 2,
        AlreadySubtracted = 3,
        MergeNotNeededAlreadyConnected = 4,
        NotConnected = 5,
        InvalidInterval = 6,
    };
}
